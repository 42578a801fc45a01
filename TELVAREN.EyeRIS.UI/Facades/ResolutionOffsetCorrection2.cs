/*
 * Measures how far emulated clicks land from where they were sent on this display, and turns the
 * difference into per-side scale ratios stored in GlobalSettings. StartAsync switches the HID
 * mode, disables the emitter and opens the correction window. OnWindowOpened then starts a thread
 * running EmulateTouchEvents, which emits clicks stepping inward from each edge, then one at the
 * center, and, if the center misses, searches for the emitted position that lands on the middle.
 * Positions reported to OnTouchEvent are compared with the emitted points, and the thread paces
 * itself by polling the shared TouchState, ProcessState and TouchHappened fields. Dispose computes
 * the ratios, writes those that differ from 1 and restores the saved state.
 */
using System;
using TELVAREN.EyeRIS.Facade;
using log4net;
using TELVAREN.EyeRIS.Facade.Helpers;
using System.Threading;
using System.ComponentModel;
using TELVAREN.EyeRIS.UI.Helper;

namespace TELVAREN.EyeRIS.UI.Facades
{
    public class ResolutionOffsetCorrection2
    {
        protected static readonly log4net.ILog log = LogManager.GetLogger(typeof(LaserAlignmentFacadeNec));

        /// <summary>
        /// Per-side ratio distance / (distance + shift), computed by Dispose; 1 means no correction
        /// and is the value Reset restores.
        /// </summary>
        private double ShiftXRatioLeft = 1;
        private double ShiftYRatioTop = 1;

        private double ShiftXRatioRight = 1;
        private double ShiftYRatioBottom = 1;

        /// <summary>
        /// Pixel shift per side, signed so a positive value means the click arrived farther toward
        /// that screen edge than it was emitted: left and top use emitted minus received, right and
        /// bottom use received minus emitted.
        /// </summary>
        private int ShiftXLeft = 0;
        private int ShiftYTop = 0;

        private int ShiftXRight = 0;
        private int ShiftYBottom = 0;

        /// <summary>
        /// ProcessState tells OnTouchEvent which measurement the current report belongs to;
        /// OnTouchEvent sets ActualCenterXFound and ActualCenterYFound itself, which ends the
        /// thread's center search loops.
        /// </summary>
        private enum CorrectionStages { Left, Right, Top, Bottom, Center, ActualCenterX, ActualCenterXFound, ActualCenterY, ActualCenterYFound };
        /// <summary>
        /// A point counts only after two reports: the first moves InProgress to FirstClick, a
        /// matching second moves it to Finished, and after that reports are ignored until the
        /// sender sets InProgress again.
        /// </summary>
        private enum TouchConfirmationStages { InProgress, FirstClick, Finished}

        private CorrectionStages ProcessState = CorrectionStages.Left;
        private TouchConfirmationStages TouchState = TouchConfirmationStages.InProgress;

        /// <summary>
        /// Step in pixels between emitted points in the edge scans and the center search; the
        /// center search halves it on each overshoot, and Reset and the Y search put it back to 30.
        /// </summary>
        private int offset = 30;

        private IBlobEmitter Emitter;

        /// <summary>
        /// Points last emitted in each stage, written by the calibration thread and read by
        /// OnTouchEvent when a report arrives.
        /// </summary>
        private Point EmulateXLeft;
        private Point EmulateYTop;
        private Point EmulateXRight;
        private Point EmulateYBottom;
        private Point EmulateCenter;

        /// <summary>
        /// Emitted points of the stages that were confirmed, kept for the ratio calculation in
        /// Dispose; FinalEmulateCenter holds the emitted position that landed on the screen middle.
        /// </summary>
        private Point FinalEmulateCenter;
        private Point FinalEmulateXLeft;
        private Point FinalEmulateYTop;
        private Point FinalEmulateXRight;
        private Point FinalEmulateYBottom;

        /// <summary>
        /// Previous accepted report, compared with the next one to confirm a point.
        /// </summary>
        private Point LastClick;

        /// <summary>
        /// Direction of the next center search step: true moves the point toward smaller X (or
        /// smaller Y for CenterInTop).
        /// </summary>
        private bool CenterInLeft = false;
        private bool CenterInTop = false;

        private Thread SendTouchEvents;
        /// <summary>
        /// Set by OnTouchEvent and cleared by SendTouchEvent; Wait polls it so it can return as
        /// soon as a report arrives.
        /// </summary>
        private bool TouchHappened = false;
        /// <summary>
        /// Set at the end of StartAsync's worker and cleared by Dispose; OnWindowOpened starts the
        /// thread only while it is true.
        /// </summary>
        private bool Started;

        /// <summary>
        /// HID mode and emitter enabled flag saved by StartAsync and restored by Dispose.
        /// </summary>
        private HidMode CurrentHidMode;
        private bool TempIsEnabled = false;

        /// <summary>
        /// True when the center click landed more than 3 pixels off on that axis, which makes the
        /// thread search for the emitted position that lands on the middle.
        /// </summary>
        private bool CenterOffsetX = false;
        private bool CenterOffsetY = false;

        /// <summary>
        /// Calls Reset first, so GlobalSettings holds ratios of 1 and centers of 0; a run that
        /// measures no shift then leaves neutral values, not those of an earlier run. The thread is
        /// only created here and is started by OnWindowOpened.
        /// </summary>
        public ResolutionOffsetCorrection2(IBlobEmitter emitter)
        {
            // The annotation toolbar is hidden for the whole run and shown again by Dispose.
            SDKHelper.HideIntelliSpaceAnnotationToolbar();

            Started = false;

            log.Info("Init ResolutionOffsetCorrection2 - start");

            Emitter = emitter;

            offset = 30;

            Reset();

            QtInterface.Instance.SetMouseCallback();

            SendTouchEvents = new Thread(new ThreadStart(EmulateTouchEvents));
            EmulateXLeft = new Point();
            EmulateXRight = new Point();
            EmulateYTop = new Point();
            EmulateYBottom = new Point();
            EmulateCenter = new Point();
            FinalEmulateCenter = new Point();
            FinalEmulateXLeft = new Point();
            FinalEmulateXRight = new Point();
            FinalEmulateYTop = new Point();
            FinalEmulateYBottom = new Point();
            LastClick = new Point();
        }
        /// <summary>
        /// Ends a run and turns the measured shifts into ratios; it returns at once because the
        /// work runs on a BackgroundWorker. The calibration thread calls it at its end and when the
        /// center click fails.
        /// </summary>
        public void Dispose()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate
            {
                Started = false;

                // The work runs on a BackgroundWorker, so aborting the calibration thread does not
                // end the code that writes the results. The toolbar is shown again here, as the
                // aborted thread may not reach its own call.
                SendTouchEvents.Abort();
                Thread.Sleep(100);
                SDKHelper.ShowIntelliSpaceAnnotationToolbar();

                // StartAsync switched VirtualDesktop to Multicursor, so only that case is switched
                // back; any other mode was never changed.
                if (CurrentHidMode == HidMode.VirtualDesktop)
                {
                    StartFacade.Instance.ChangeHidMode(CurrentHidMode);
                }

                Console.WriteLine("ShiftXLeft: " + ShiftXLeft + " ShiftXRight: " + ShiftXRight + " ShiftYTop: " + ShiftYTop + " ShiftYBottom: " + ShiftYBottom);
                log.Debug("ShiftXLeft: " + ShiftXLeft + " ShiftXRight: " + ShiftXRight + " ShiftYTop: " + ShiftYTop + " ShiftYBottom: " + ShiftYBottom);

                Console.WriteLine("FinalEmulateXLeft.X: " + FinalEmulateXLeft.X + " FinalEmulateXRight.X: " + FinalEmulateXRight.X);
                log.Debug("FinalEmulateXLeft.X: " + FinalEmulateXLeft.X + " FinalEmulateXRight.X: " + FinalEmulateXRight.X);
                Console.WriteLine("FinalEmulateYTop.Y: " + FinalEmulateYTop.Y + " FinalEmulateYBottom.Y: " + FinalEmulateYBottom.Y);
                log.Debug("FinalEmulateYTop.Y: " + FinalEmulateYTop.Y + " FinalEmulateYBottom.Y: " + FinalEmulateYBottom.Y);

                Console.WriteLine("ActualCenterX: " + FinalEmulateCenter.X + " ActualCenterY: " + FinalEmulateCenter.Y);
                log.Debug("ActualCenterX: " + FinalEmulateCenter.X + " ActualCenterY: " + FinalEmulateCenter.Y);

                // Distances from each edge point to the center in emitted coordinates. Example:
                // FinalEmulateCenter.X 960 and FinalEmulateXLeft.X 60 give StartToCenterLeft 900.
                double StartToCenterLeft = FinalEmulateCenter.X - FinalEmulateXLeft.X;
                double StartToCenterRight = FinalEmulateXRight.X - FinalEmulateCenter.X;
                double StartToCenterTop = FinalEmulateCenter.Y - FinalEmulateYTop.Y;
                double StartToCenterBottom = FinalEmulateYBottom.Y - FinalEmulateCenter.Y;

                // Ratio of the emitted distance to the distance the click actually covered: 900
                // and ShiftXLeft 8 give 900 / 908 ≈ 0.9912. A side whose stage never confirmed a
                // point keeps a shift of 0, so its ratio is 1 whenever the distance is nonzero.
                ShiftXRatioLeft = StartToCenterLeft / (StartToCenterLeft + ShiftXLeft);
                ShiftXRatioRight = StartToCenterRight / (StartToCenterRight + ShiftXRight);

                ShiftYRatioTop = StartToCenterTop / (StartToCenterTop + ShiftYTop);
                ShiftYRatioBottom = StartToCenterBottom / (StartToCenterBottom + ShiftYBottom);

                // Only ratios outside 0.999 to 1.001 are written, each with the center it was
                // measured against; the others keep the 1 that Reset set. The 0.9912 from the
                // example is written, and left and right write the same center X.
                if (ShiftXRatioLeft < 0.999 || ShiftXRatioLeft > 1.001)
                {
                    GlobalSettings.GetInstance().OffSetCorrXShiftRatioLeft = ShiftXRatioLeft;
                    GlobalSettings.GetInstance().OffSetCorrCenterX = FinalEmulateCenter.X;
                }
                if (ShiftXRatioRight < 0.999 || ShiftXRatioRight > 1.001)
                {
                    GlobalSettings.GetInstance().OffSetCorrXShiftRatioRight = ShiftXRatioRight;
                    GlobalSettings.GetInstance().OffSetCorrCenterX = FinalEmulateCenter.X;
                }
                if (ShiftYRatioTop < 0.999 || ShiftYRatioTop > 1.001)
                {
                    GlobalSettings.GetInstance().OffSetCorrYShiftRatioTop = ShiftYRatioTop;
                    GlobalSettings.GetInstance().OffSetCorrCenterY = FinalEmulateCenter.Y;
                }
                if (ShiftYRatioBottom < 0.999 || ShiftYRatioBottom > 1.001)
                {
                    GlobalSettings.GetInstance().OffSetCorrYShiftRatioBottom = ShiftYRatioBottom;
                    GlobalSettings.GetInstance().OffSetCorrCenterY = FinalEmulateCenter.Y;
                }

                // Closes the correction window that StartAsync opened.
                QtInterface.Instance.ShowOffsetCorrectionWindow(false);

                // Restores the emitter state saved by StartAsync.
                Emitter.IsEnabled = TempIsEnabled;
            };
            bw.RunWorkerAsync();



        }
        /// <summary>
        /// Puts the GlobalSettings ratios back to 1 and the centers to 0, zeroes the shifts,
        /// restores the step and clears the center flags. Emitted points, the stage and the
        /// confirmation state are left as they are.
        /// </summary>
        public void Reset()
        {
            GlobalSettings.GetInstance().OffSetCorrXShiftRatioLeft = 1;
            GlobalSettings.GetInstance().OffSetCorrXShiftRatioRight = 1;
            GlobalSettings.GetInstance().OffSetCorrYShiftRatioTop = 1;
            GlobalSettings.GetInstance().OffSetCorrYShiftRatioBottom = 1;

            GlobalSettings.GetInstance().OffSetCorrCenterX = 0;
            GlobalSettings.GetInstance().OffSetCorrCenterY = 0;

            ShiftXLeft = 0;
            ShiftYTop = 0;

            ShiftXRight = 0;
            ShiftYBottom = 0;

            ShiftXRatioLeft = 1;
            ShiftYRatioTop = 1;

            ShiftXRatioRight = 1;
            ShiftYRatioBottom = 1;

            offset = 30;

            CenterOffsetX = false;
            CenterOffsetY = false;
        }

        /// <summary>
        /// Handles one reported position for the stage in ProcessState. Edge and center stages
        /// confirm a point only when two reports in a row agree on the measured axis (both axes for
        /// Center). The center search stages evaluate the second report wherever it lands.
        /// </summary>
        public void OnTouchEvent(int posX, int posY)
        {
            Console.WriteLine("touch evet ProcessStage: " + ProcessState + " posX/posY:" + posX + " / " + posY);
            log.Debug("touch evet ProcessStage: " + ProcessState + " posX/posY:" + posX + " / " + posY);

            // Reports within 3 pixels of any screen border are dropped entirely: they neither
            // update LastClick nor wake Wait, so the edge scan times out and moves to its next
            // point.
            if (posX < 3 || posY < 3 || posX > QtInterface.Instance.ScreenSize.X - 3 || posY > QtInterface.Instance.ScreenSize.Y - 3)
            {
                return;
            }

            try
            {
                if (TouchState == TouchConfirmationStages.InProgress || TouchState == TouchConfirmationStages.FirstClick)
                {
                    switch (ProcessState)
                    {
                        case CorrectionStages.Left:
                            // A second report at the same X confirms the point, and the shift is
                            // emitted minus received: emitted 60 and received 52 give ShiftXLeft
                            // 8. A differing report restarts confirmation from itself.
                            if (TouchState == TouchConfirmationStages.FirstClick && LastClick.X == posX)
                            {
                                FinalEmulateXLeft = EmulateXLeft;
                                ShiftXLeft = EmulateXLeft.X - posX;
                                Console.WriteLine("ShiftXLeft: " + ShiftXLeft);
                                log.Debug("ShiftXLeft: " + ShiftXLeft);
                                TouchState = TouchConfirmationStages.Finished;
                            }
                            else
                                TouchState = TouchConfirmationStages.FirstClick;
                            break;
                        case CorrectionStages.Right:
                            if (TouchState == TouchConfirmationStages.FirstClick && LastClick.X == posX)
                            {
                                FinalEmulateXRight = EmulateXRight;
                                // Received minus emitted: with width 1920 and i = 2 the point is
                                // 1860, and a report at 1868 gives ShiftXRight 8.
                                ShiftXRight = posX - EmulateXRight.X;
                                Console.WriteLine("ShiftXRight: " + ShiftXRight);
                                log.Debug("ShiftXRight: " + ShiftXRight);
                                TouchState = TouchConfirmationStages.Finished;
                            }
                            else
                                TouchState = TouchConfirmationStages.FirstClick;
                            break;
                        case CorrectionStages.Top:
                            if (TouchState == TouchConfirmationStages.FirstClick && LastClick.Y == posY)
                            {
                                FinalEmulateYTop = EmulateYTop;
                                ShiftYTop = EmulateYTop.Y - posY;
                                Console.WriteLine("ShiftYTop: " + ShiftYTop);
                                log.Debug("ShiftYTop: " + ShiftYTop);
                                TouchState = TouchConfirmationStages.Finished;
                            }
                            else
                                TouchState = TouchConfirmationStages.FirstClick;
                            break;
                        case CorrectionStages.Bottom:
                            if (TouchState == TouchConfirmationStages.FirstClick && LastClick.Y == posY)
                            {
                                FinalEmulateYBottom = EmulateYBottom;
                                ShiftYBottom = posY - EmulateYBottom.Y;
                                Console.WriteLine("ShiftYBottom: " + ShiftYBottom);
                                log.Debug("ShiftYBottom: " + ShiftYBottom);
                                TouchState = TouchConfirmationStages.Finished;
                            }
                            else
                                TouchState = TouchConfirmationStages.FirstClick;
                            break;
                        case CorrectionStages.Center:
                            // The center must be reported at the same X and Y twice.
                            if (TouchState == TouchConfirmationStages.FirstClick && LastClick.X == posX && LastClick.Y == posY)
                            {
                                // A miss of up to 3 pixels counts as centered and the screen
                                // middle is used directly; a larger miss leaves the axis to the
                                // search below.
                                if (Math.Abs(EmulateCenter.X - posX) > 3)
                                {
                                    CenterOffsetX = true;
                                }
                                else
                                {
                                    CenterOffsetX = false;

                                    FinalEmulateCenter.X = (int)QtInterface.Instance.ScreenSize.X / 2;
                                }
                                // CenterInLeft is false when the center miss has the same sign as
                                // the left edge shift, and true otherwise, including when
                                // ShiftXLeft is 0. Example: ShiftXLeft 8, emitted 960, reported
                                // 950 gives 960 - 950 = 10 > 0, so CenterInLeft is false and the
                                // search steps right.
                                if ((ShiftXLeft < 0 && (EmulateCenter.X - posX) < 0) ||
                                    (ShiftXLeft > 0 && (EmulateCenter.X - posX) > 0))
                                {
                                    CenterInLeft = false;
                                }
                                else
                                {
                                    CenterInLeft = true;
                                }
                                Console.WriteLine("CenterOffsetX: " + CenterOffsetX);
                                log.Debug("CenterOffsetX: " + CenterOffsetX);

                                // The Y axis follows the same rules, using ShiftYTop and
                                // CenterInTop.
                                if (Math.Abs(EmulateCenter.Y - posY) > 3)
                                {
                                    CenterOffsetY = true;
                                }
                                else
                                {
                                    CenterOffsetY = false;

                                    FinalEmulateCenter.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
                                }
                                if ((ShiftYTop < 0 && (EmulateCenter.Y - posY) < 0) ||
                                    (ShiftYTop > 0 && (EmulateCenter.Y - posY) > 0))
                                {
                                    CenterInTop = false;
                                }
                                else
                                {
                                    CenterInTop = true;
                                }
                                Console.WriteLine("CenterOffsetY: " + CenterOffsetY);
                                log.Debug("CenterOffsetY: " + CenterOffsetY);
                                TouchState = TouchConfirmationStages.Finished;
                            }
                            else
                                TouchState = TouchConfirmationStages.FirstClick;
                            Console.WriteLine("centerinleft: " + CenterInLeft + " centerintop: " + CenterInTop);
                            log.Debug("centerinleft: " + CenterInLeft + " centerintop: " + CenterInTop);
                            break;
                        // Any second report is evaluated. When the miss changes side from the
                        // previous step, the point has overshot and offset is halved by integer
                        // division: 30, 15, 7, 3, 1, 0. At 0 the point stops moving and only the
                        // thread's counter ends the search.
                        case CorrectionStages.ActualCenterX:
                            if (TouchState == TouchConfirmationStages.FirstClick)
                            {
                                if ((ShiftXLeft < 0 && (EmulateCenter.X - posX) < 0) ||
                                    (ShiftXLeft > 0 && (EmulateCenter.X - posX) > 0))
                                {
                                    if (CenterInLeft)
                                        offset = offset / 2;
                                    CenterInLeft = false;
                                }
                                else
                                {
                                    if (!CenterInLeft)
                                        offset = offset / 2;
                                    CenterInLeft = true;
                                }
                                // A miss of at most 2 pixels ends the search: switching
                                // ProcessState is the exit condition of the thread's loop.
                                if (Math.Abs(EmulateCenter.X - posX) <= 2)
                                {
                                    FinalEmulateCenter.X = EmulateCenter.X;
                                    ProcessState = CorrectionStages.ActualCenterXFound;
                                }
                                TouchState = TouchConfirmationStages.Finished;
                            }
                            else
                                TouchState = TouchConfirmationStages.FirstClick;
                            break;

                        // The same search on Y, using ShiftYTop and CenterInTop.
                        case CorrectionStages.ActualCenterY:
                            if (TouchState == TouchConfirmationStages.FirstClick)
                            {
                                if ((ShiftYTop < 0 && (EmulateCenter.Y - posY) < 0) ||
                                    (ShiftYTop > 0 && (EmulateCenter.Y - posY) > 0))
                                {
                                    if (CenterInTop)
                                        offset = offset / 2;
                                    CenterInTop = false;
                                }
                                else
                                {
                                    if (!CenterInTop)
                                        offset = offset / 2;
                                    CenterInTop = true;
                                }
                                if (Math.Abs(EmulateCenter.Y - posY) <= 2)
                                {
                                    FinalEmulateCenter.Y = EmulateCenter.Y;
                                    ProcessState = CorrectionStages.ActualCenterYFound;
                                }
                                TouchState = TouchConfirmationStages.Finished;
                            }
                            else
                                TouchState = TouchConfirmationStages.FirstClick;
                            break;
                    }
                }
                // Updated for every report that passed the border filter, including reports for a
                // point that is already finished.
                LastClick.X = posX;
                LastClick.Y = posY;
                TouchHappened = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// Clears TouchHappened before emitting, so the following Wait waits for a report that
        /// comes after this click.
        /// </summary>
        private void SendTouchEvent(Point p)
        {
            TouchHappened = false;

            Console.WriteLine("Sending click X/Y: " + p.X + " / " + p.Y);
            log.Debug("Sending click X/Y: " + p.X + " / " + p.Y);

            Emitter.EmulateClick(p.X, p.Y);
        }
        /// <summary>
        /// Emits the point in up to three attempts and returns as soon as it is Finished. Each
        /// attempt sends a second click only if the first was registered. Each Wait lasts at most
        /// 10 × 40 = 400 ms, so the worst case is about 2.4 s.
        /// </summary>
        private void SendTouchUntilReceived(Point p)
        {
            TouchState = TouchConfirmationStages.InProgress;
            for (int i = 0; i < 3; i++)
            {
                SendTouchEvent(p);
                Wait(40);
                if (TouchState == TouchConfirmationStages.FirstClick)
                {
                    SendTouchEvent(p);
                    Wait(40);
                }
                if (TouchState == TouchConfirmationStages.Finished)
                    return;
            }
        }
        /// <summary>
        /// One attempt: a click, then an identical click only if the first was registered, because
        /// two matching reports are needed. If the first click is dropped, no second one is sent.
        /// </summary>
        private void SendSingleTouch(Point p)
        {
            SendTouchEvent(p);
            Wait(40);
            if (TouchState == TouchConfirmationStages.FirstClick)
            {
                SendTouchEvent(p);
                Wait(40);
            }
        }
        /// <summary>
        /// Runs the whole calibration on its own thread. The stages run in the order Left, Right,
        /// Top, Bottom, Center, and that order matters because the center stage reads ShiftXLeft
        /// and ShiftYTop. Each edge scan emits at most 14 points, 1 to 14 steps of offset in from
        /// the edge at the middle of the other axis, and stops at the first confirmed point.
        /// </summary>
        private void EmulateTouchEvents()
        {
            Thread.Sleep(200);
            ProcessState = CorrectionStages.Left;
            // Each stage starts at InProgress, because a leftover Finished would make OnTouchEvent
            // ignore every report.
            TouchState = TouchConfirmationStages.InProgress;
            for (int i = 1; i < 15; i++)
            {
                Console.WriteLine(" Left correction i : " + i);
                log.Debug(" Left correction i : " + i);

                // With offset 30 the left scan tries X = 30, 60, … 420.
                EmulateXLeft.X = i * offset;
                EmulateXLeft.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
                SendSingleTouch(EmulateXLeft);
                // A scan that never finishes leaves its shift at 0 and its Final point unchanged.
                if (TouchState == TouchConfirmationStages.Finished)
                {
                    break;
                }
            }

            ProcessState = CorrectionStages.Right;
            TouchState = TouchConfirmationStages.InProgress;
            for (int i = 1; i < 15; i++)
            {
                Console.WriteLine(" Right correction i : " + i);
                log.Debug(" Right correction i : " + i);

                // Mirrors the left scan from the right edge: width 1920 gives 1890, 1860, … 1500.
                EmulateXRight.X = (int)(QtInterface.Instance.ScreenSize.X - i * offset);
                EmulateXRight.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
                SendSingleTouch(EmulateXRight);

                if (TouchState == TouchConfirmationStages.Finished)
                {
                    break;
                }
            }

            ProcessState = CorrectionStages.Top;
            TouchState = TouchConfirmationStages.InProgress;
            for (int i = 1; i < 15; i++)
            {
                Console.WriteLine(" Top correction i : " + i);
                log.Debug(" Top correction i : " + i);

                EmulateYTop.Y = i * offset;
                EmulateYTop.X = (int)QtInterface.Instance.ScreenSize.X / 2;
                SendSingleTouch(EmulateYTop);


                if (TouchState == TouchConfirmationStages.Finished)
                {
                    break;
                }
            }

            ProcessState = CorrectionStages.Bottom;
            TouchState = TouchConfirmationStages.InProgress;
            for (int i = 1; i < 15; i++)
            {
                Console.WriteLine(" Bottom correction i : " + i);
                log.Debug(" Bottom correction i : " + i);

                // Mirrors the top scan from the bottom edge, at the horizontal middle.
                EmulateYBottom.Y = (int)(QtInterface.Instance.ScreenSize.Y - i * offset);
                EmulateYBottom.X = (int)QtInterface.Instance.ScreenSize.X / 2;
                SendSingleTouch(EmulateYBottom);

                if (TouchState == TouchConfirmationStages.Finished)
                {
                    break;
                }
            }

            Console.WriteLine("Center point");
            log.Debug("Center point");

            ProcessState = CorrectionStages.Center;
            TouchState = TouchConfirmationStages.InProgress;
            // The center stage starts from the screen middle, and the search below continues from
            // where this point is left.
            EmulateCenter.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
            EmulateCenter.X = (int)QtInterface.Instance.ScreenSize.X / 2;

            // The center is retried up to three times. If no report confirms it, the run is reset
            // to neutral settings and closed, and the search is skipped.
            SendTouchUntilReceived(EmulateCenter);
            bool termonate = false;
            if (TouchState != TouchConfirmationStages.Finished)
            {
                Console.WriteLine("Center point click didn't go through abort");
                log.Debug("Center point click didn't go through abort");
                // Reset zeroes the shifts, so Dispose computes ratios of 1 for nonzero distances
                // and stores nothing new.
                Reset();
                Dispose();
                termonate = true;
            }

            if (!termonate)
            {
                // The search on each axis takes at most 50 steps.
                int counter = 50;
                if (CenterOffsetX)
                {
                    ProcessState = CorrectionStages.ActualCenterX;
                    TouchState = TouchConfirmationStages.InProgress;
                    while (ProcessState != CorrectionStages.ActualCenterXFound && counter > 0)
                    {
                        Console.WriteLine("Finding Actual CenterX counter: " + counter);
                        log.Debug("Finding Actual CenterX counter: " + counter);

                        // Each step moves the point by offset in the direction that OnTouchEvent
                        // set in CenterInLeft after the previous report.
                        if (CenterInLeft)
                        {
                            EmulateCenter.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
                            EmulateCenter.X = EmulateCenter.X - offset;

                            // Running off the screen abandons the search and falls back to the
                            // middle.
                            if (EmulateCenter.X <= 0)
                            {
                                Console.WriteLine("Error no logical center X found reset it to middle");
                                log.Debug("Error no logical center X found reset it to middle");
                                EmulateCenter.X = (int)QtInterface.Instance.ScreenSize.X / 2;
                                break;
                            }

                            SendTouchUntilReceived(EmulateCenter);
                        }
                        else
                        {
                            EmulateCenter.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
                            EmulateCenter.X = EmulateCenter.X + offset;

                            if (EmulateCenter.X >= QtInterface.Instance.ScreenSize.X)
                            {
                                Console.WriteLine("Error no logical center X found reset it to middle");
                                log.Debug("Error no logical center X found reset it to middle");
                                EmulateCenter.X = (int)QtInterface.Instance.ScreenSize.X / 2;
                                break;
                            }

                            SendTouchUntilReceived(EmulateCenter);
                        }

                        counter--;
                    }

                    // Holds the found position, the middle after an off-screen break, or the last
                    // tried point when the 50 steps run out.
                    FinalEmulateCenter.X = EmulateCenter.X;
                }

                if (CenterOffsetY)
                {
                    // offset is restored because the X search may have halved it.
                    counter = 50;
                    offset = 30;
                    ProcessState = CorrectionStages.ActualCenterY;
                    TouchState = TouchConfirmationStages.InProgress;

                    while (ProcessState != CorrectionStages.ActualCenterYFound && counter > 0)
                    {
                        Console.WriteLine("Finding actual center Y counter: " + counter);
                        log.Debug("Finding actual center Y counter: " + counter);
                        // Same stepping on Y, steered by CenterInTop.
                        if (CenterInTop)
                        {
                            EmulateCenter.Y = EmulateCenter.Y - offset;
                            EmulateCenter.X = (int)QtInterface.Instance.ScreenSize.X / 2;

                            if (EmulateCenter.Y <= 0)
                            {
                                Console.WriteLine("Error no logical center Y found reset it to middle");
                                log.Debug("Error no logical center Y found reset it to middle");
                                EmulateCenter.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
                                break;
                            }

                            SendTouchUntilReceived(EmulateCenter);
                        }
                        else
                        {
                            EmulateCenter.Y = EmulateCenter.Y + offset;
                            EmulateCenter.X = (int)QtInterface.Instance.ScreenSize.X / 2;

                            if (EmulateCenter.Y >= QtInterface.Instance.ScreenSize.Y)
                            {
                                Console.WriteLine("Error no logical center Y found reset it to middle");
                                log.Debug("Error no logical center Y found reset it to middle");
                                EmulateCenter.Y = (int)QtInterface.Instance.ScreenSize.Y / 2;
                                break;
                            }

                            SendTouchUntilReceived(EmulateCenter);
                        }
                        counter--;
                    }
                    // As for X: the found, middle or last tried Y.
                    FinalEmulateCenter.Y = EmulateCenter.Y;
                }
            }

            Dispose();

            SDKHelper.ShowIntelliSpaceAnnotationToolbar();
        }
        /// <summary>
        /// Polls every ms milliseconds, at most 10 times, and returns early once a report has set
        /// TouchHappened; with 40 ms the longest wait is 400 ms.
        /// </summary>
        private void Wait(int ms)
        {
            int counter = 0;
            while (!TouchHappened && counter < 10)
            {
                Thread.Sleep(ms);
                counter++;
            }
        }

        /// <summary>
        /// Prepares the run on a BackgroundWorker and returns at once. The worker saves the HID
        /// mode and switches VirtualDesktop to Multicursor, saves and disables the emitter, waits
        /// 200 ms, sets Started and opens the correction window.
        /// </summary>
        public void StartAsync()
        {
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += delegate
            {
                CurrentHidMode = GlobalSettings.GetInstance().CurrentHidMode;
                if (CurrentHidMode == HidMode.VirtualDesktop)
                {
                    StartFacade.Instance.ChangeHidMode(HidMode.Multicursor);
                }

                TempIsEnabled = Emitter.IsEnabled;
                Emitter.IsEnabled = false;

                Thread.Sleep(200);
                Started = true;

                QtInterface.Instance.ShowOffsetCorrectionWindow(true);
            };
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Starts the calibration only after StartAsync's worker has set Started; a call before
        /// that does nothing. A Thread can be started only once, so starting it again throws
        /// ThreadStateException.
        /// </summary>
        public void OnWindowOpened()
        {
            if (Started)
                SendTouchEvents.Start();
        }

    }
}
