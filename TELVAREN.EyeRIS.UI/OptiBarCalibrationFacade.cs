/*
 * Records four touch points for the OptiBar calibration and saves them into emitter calibration
 * slot 0. Run works on a background thread. It opens the calibration window and subscribes to raw
 * blobs. It saves the emitter's blob priority and mode, switches to center priority, Run mode and
 * the calibration anti-flicker value, clicks to focus the window, then polls IsFinished. The blob
 * handler adds one point per Down event and moves the numbered crosshair forward; the fourth point
 * saves the calibration and ends the loop. Run then calls the finished callback and Dispose, which
 * restores the emitter settings.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;

using TELVAREN.Tools.Maths;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.MouseDev;

namespace TELVAREN.EyeRIS.UI
{
    public class OptiBarCalibrationFacade
    {
        private IBlobEmitter Emitter;
        private IList<EVector> OutputPoints;
        public bool IsSuccessful;

        /// <summary>
        /// Captured in Run before they are changed and written back in Dispose.
        /// </summary>
        private Modes PrevBlobMode;
        private Priority PrevBlobPriority;
        /// <summary>
        /// Shared between the polling loop and the blob handler or Dispose, either of which can set
        /// it to end Run.
        /// </summary>
        bool IsFinished;
        private EVector ScreenSize;
        
        public OptiBarCalibrationFacade(IBlobEmitter emitter)
        {  
            OutputPoints = new List<EVector>();
            IsSuccessful = false;

            Emitter = emitter;
        }

        public void Run(Action finished)
        {
            // Both flags are reset so one instance can be run again.
            IsFinished = false;            
            IsSuccessful = false;
            BackgroundWorker w = new BackgroundWorker();
            w.DoWork += delegate
            {
                ScreenSize = QtInterface.Instance.ScreenSize;
                QtInterface.Instance.ShowOptiBarCalibrationWindow(true);
                Emitter.RawBlobs += Emitter_RawBlobs;
                QtInterface.Instance.SetOptiBarCrossHairNo(1);
                OutputPoints.Clear();
                PrevBlobPriority = Emitter.BlobPriority;
                PrevBlobMode = Emitter.Mode;
                Emitter.BlobPriority = Priority.Center_Priority;
                Emitter.Mode = Modes.Run;
                Emitter.AntiFlickerRepeat = GlobalSettings.GetInstance().AntiFlickerRepeatCalibration;
                FocusWindow();
                
                // Polls every 10 ms until four points are collected or Dispose is called from
                // elsewhere.
                while (!IsFinished)
                    Thread.Sleep(10);

                // The callback runs on the worker thread while the emitter settings are still the
                // calibration ones. Dispose restores them right after.
                finished();
                Dispose();
            };
            w.RunWorkerAsync();
        }

        private void FocusWindow()
        {
            // Waits 200 ms for the window to appear, then clicks at the current pointer position
            // to give it focus.
            Thread.Sleep(200);
            Mouse.Instance.LeftPress();
            Mouse.Instance.LeftRelease();
        }

        public void Dispose()
        {
            Emitter.RawBlobs -= Emitter_RawBlobs;
            Emitter.BlobPriority = PrevBlobPriority;
            Emitter.Mode = PrevBlobMode;
            // Anti-flicker returns to the normal global setting, not to the emitter's earlier
            // value. If Dispose is called while Run is waiting, it ends the loop, and Run then
            // calls finished and Dispose again.
            Emitter.AntiFlickerRepeat = GlobalSettings.GetInstance().AntiFlickerRepeat;
            QtInterface.Instance.ShowOptiBarCalibrationWindow(false); 
            IsFinished = true;
        }

        void Emitter_RawBlobs(object sender, BlobEventArgs args)
        {
            if (args.BlobList.Count > 0)
            {               
                // Only the first blob of an event counts, and only when it is going down, so moves
                // and releases add no points.
                if(args.BlobList[0].Action==BlobAction.Down)
                {
                    if (OutputPoints.Count < 4)
                    {
                        Blob b = args.BlobList[0];
                        // Normalize.
                        OutputPoints.Add(b.FilteredCenter / ScreenSize);
                        // Shows the crosshair for the next target, numbered 2 to 4. No fifth
                        // crosshair is shown after the fourth point.
                        if (OutputPoints.Count + 1 <= 4)
                            QtInterface.Instance.SetOptiBarCrossHairNo(OutputPoints.Count + 1);
                    }
                    
                    // At four points, slot 0 of the calibration gets the list, the window is
                    // hidden, and the calibration is saved for the current screen size.
                    if (OutputPoints.Count == 4)
                    {
                        ECalibration c = Emitter.GetCalibration(0);
                        c.OptiBarSourcePoints = OutputPoints;
                        QtInterface.Instance.ShowOptiBarCalibrationWindow(false);
                        Emitter.SetCalibration(0, c);
                        Emitter.SaveCalibration((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);    
                        IsSuccessful = true;
                        IsFinished = true;
                    }
                }
            }            
        }

        public void StepBack()
        {
            // Removes the last point and shows its crosshair again. For example, with two points
            // left it drops the second and shows crosshair 2. An empty list is left unchanged.
            if (OutputPoints.Count > 0)
            {
                OutputPoints.RemoveAt(OutputPoints.Count - 1);
                QtInterface.Instance.SetOptiBarCrossHairNo(OutputPoints.Count + 1);
            }
        }
    }
}
