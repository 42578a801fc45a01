/*
 * Combines several controllers behind one IController so they start and stop together. Start first
 * disables the blob emitter, calls Unshift, waits 300 ms and restores the enabled flag. It can
 * then check the screen for disturbance and only start the inner controllers if none is found.
 * Started and CouldNotStart are raised only on that checked path. Stop and Dispose pass straight
 * through to every inner controller.
 */
using System;
using System.Collections.Generic;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Controller;

namespace TELVAREN.EyeRIS.UI
{
    public class MultiController : IController
    {
        /// <summary>
        /// AddController skips a controller that is already listed, so each Start, Stop and Dispose
        /// reaches every entry once.
        /// </summary>
        private List<IController> InnerControllers;
        private IBlobEmitter Emitter;

        public event EventHandler CouldNotStart;

        public event EventHandler Started;

        public event EventHandler Stopped;

        private bool _isRunning = false;
        public bool IsRunning
        {
            get { return _isRunning; }
            set { _isRunning = value; }
        }
        
        public MultiController(IBlobEmitter emitter)
        {
            Emitter = emitter;
            InnerControllers = new List<IController>();
        }

        public void AddController(IController c)
        {
            if (!InnerControllers.Contains(c))
                InnerControllers.Add(c);
        }

        public void RemoveController(IController c)
        {
            InnerControllers.Remove(c);
        }

        public void Stop()
        {
            // IsRunning is cleared before the inner controllers stop, and Stopped is raised only
            // after all of them have stopped.
            IsRunning = false;
            foreach (IController c in InnerControllers)
                c.Stop();
            
            if(Stopped!=null)
                Stopped(this, null);
        }

        public void Start()
        {
            Start(true);
        }

        public void FastStart()
        {
            Start(false);
        }

        /// <summary>
        /// Returns false only when the check finds disturbance. FastStart passes false, which skips
        /// the check and raises no Started event.
        /// </summary>
        public bool Start(bool check)
        { 
            bool isEnabled = Emitter.IsEnabled;
            // The emitter stays disabled across Unshift and the pause, then gets back whatever
            // enabled state it had.
            Emitter.IsEnabled = false;
            Emitter.Unshift();
            System.Threading.Thread.Sleep(300);
            Emitter.IsEnabled = isEnabled;

            // Check disturbance before starting the controllers.
            if (check)
            {
                Console.WriteLine("Checking disturbance before starting the controllers: " + check);
                // The screen size is cast to int, so fractional parts are dropped before the
                // check.
                DisturbanceChecker dc = new DisturbanceChecker(Emitter,(int)QtInterface.Instance.ScreenSize.X,(int)QtInterface.Instance.ScreenSize.Y);

                if (!dc.CheckIsDisturbanceOnScreen())
                {
                    Console.WriteLine("[Controller] No disturbance on screen.");
                    DoStart();
                    if (Started != null)
                        Started(this, null);
                    return true;
                }
                else
                {
                    Console.WriteLine("[Controller] Disturbance is on screen.");
                    if (CouldNotStart != null)
                        CouldNotStart(this, null);
                    return false;
                }
            }
            else
            {
                DoStart();
                return true;
            }
        }

        private void DoStart()
        {
            Console.WriteLine("[Controller] Starting the controller.");
            IsRunning = true;           
            // Inner controllers get false so they skip their own disturbance check, since it
            // already ran once here.
            foreach (IController c in InnerControllers)
                c.Start(false);
        }

        public void Dispose()
        {
            foreach (IController c in InnerControllers)
                c.Dispose();
        }
    }
}
