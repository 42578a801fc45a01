/*
 * Polls the screen size reported by QtInterface once a second on a background thread and raises
 * ResolutionChanged whenever width or height differs from the last seen values. A single lazily
 * created instance holds the current and previous dimensions. The constructor copies the initial
 * size into both pairs before starting the thread, so the first poll compares against the starting
 * resolution. Dispose sets the stop flag and then aborts the thread.
 */
using System;

using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.UI;
using System.Threading;

namespace TELVAREN.EyeRIS.UI
{
    public class ResolutionChangeNotifier : IResolutionChangeNotifier
    {
        public double PrevScreenWidth
        {
            get;
            set;
            
        }
        public double PrevScreenHeight
        {
            get;
            set;
        }
        public double DPIx
        {
            get;
            set;
        }
        public double DPIy
        {
            get;
            set;
        }
        public double ScreenWidth
        {
            get;
            set;

        }
        public double ScreenHeight
        {
            get;
            set;
        }

        public event ResolutionChangedHandler ResolutionChanged;
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ResolutionChangeNotifier));
        private static ResolutionChangeNotifier _Instance = null;

        /// <summary>
        /// The first read creates the instance, and construction starts the polling thread, so
        /// monitoring begins on first access.
        /// </summary>
        public static ResolutionChangeNotifier Instance
        {
            get
            {
                if (_Instance == null)
                    _Instance = new ResolutionChangeNotifier();
                return _Instance;
            }
        }

        private Thread th = null;
        private bool Stop = false;
        public bool HasRatioChanged = false;

        private ResolutionChangeNotifier()
        {
            //get initial resolution
            TELVAREN.Tools.Maths.EVector res = QtInterface.Instance.ScreenSize;
            this.ScreenWidth = res.X;
            this.ScreenHeight = res.Y;
            this.PrevScreenWidth = res.X;
            this.PrevScreenHeight = res.Y;
            
            //start background thread
            th = new Thread(new ThreadStart(CheckResolution));
            // As a background thread it does not keep the process alive when the application
            // exits.
            th.IsBackground = true;
            th.Start();
        }

        private void CheckResolution()
        {
            // Stop is only checked after each one-second sleep and poll has finished.
            while (!this.Stop)
            {
                Thread.Sleep(1000);
                try
                {
                    TELVAREN.Tools.Maths.EVector res = QtInterface.Instance.ScreenSize;
                    // Exact double comparison, so any difference in either dimension counts as a
                    // change.
                    if (res.X != this.ScreenWidth || res.Y != this.ScreenHeight)
                    {
                        this.PrevScreenWidth = this.ScreenWidth;
                        this.PrevScreenHeight = this.ScreenHeight;
                        this.ScreenWidth = res.X;
                        this.ScreenHeight = res.Y;
                        // Example: 1920x1080 to 1280x720 gives 1.777… both times, so
                        // HasRatioChanged is false; 1920x1080 to 1280x1024 gives 1.25 and sets it
                        // true.
                        double ratioNow = (this.ScreenWidth / this.ScreenHeight);
                        double ratioPrev = (this.PrevScreenWidth / this.PrevScreenHeight);
                        if(ratioNow!=ratioPrev)
                            this.HasRatioChanged = true;
                        else
                            this.HasRatioChanged = false;
                        log.Info("Resolution changed from " + this.PrevScreenWidth + "x" + this.PrevScreenHeight + " to: " + this.ScreenWidth + "x" + this.ScreenHeight + " the ratio changed: " + this.HasRatioChanged + " from " + ratioPrev + " to " + ratioNow);
                        if (this.HasRatioChanged == true)
                            log.Warn("Ratio of screen-resolution has changed, the cursor might have an offset, try to recalibrate");

                        // Handlers run on the polling thread and receive the new size truncated to
                        // int; with no subscribers nothing is raised.
                        this.ResolutionChanged?.Invoke(this, new ResolutionChangedEventArgs((int)this.ScreenWidth, (int)this.ScreenHeight));
                    }
                }
                catch (Exception e)
                {
                    // Failures from reading the size or from a handler are logged at debug level,
                    // and polling continues.
                    log.Debug(e.Message);
                    log.Debug(e.StackTrace);
                }
            }
        }

        public void Dispose()
        {
            // Setting the flag first ends the loop even if the thread reaches its next check
            // before the abort takes effect.
            this.Stop = true;
            this.th.Abort();
        }
    }
}
