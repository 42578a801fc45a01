/*
 * Runs a multi-step laser-curtain alignment screen: it lays out a 3x3 grid of target dots through
 * QtInterface, listens to raw blobs from an IBlobEmitter, and scores how close each touch lands to
 * the nearest active dot. Run starts the session on a background worker, forces the emitter into
 * finger mode and waits until IsFinished is set; Dispose then restores the mode, unsubscribes and
 * saves the calibration. Continue advances the shared Step counter through vertical physical
 * alignment, horizontal physical alignment and automatic correction, then either starts the next
 * laser's run or finishes. During automatic correction, Emitter_Blob moves the per-dot finger X/Y
 * shifts in the sensor calibration until each dot reaches the threshold. Step, State, ActiveDots
 * and the dot lists are read and written both by the blob callback and by the background workers.
 */
using System.Collections.Generic;
using System;
using TELVAREN.Tools.Maths;
using System.Linq;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Controller;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using System.Windows.Forms;
using System.ComponentModel;
using log4net;
using System.Threading;

namespace TELVAREN.EyeRIS.UI.Facades
{
    /// <summary>
    /// Given a IBlobEmitter, check if EyeRIS has been moved from its initial position.
    /// </summary>
    public class LaserAlignmentFacadeNec : ILaserAlignmentFacade
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(LaserAlignmentFacadeNec));
        /// <summary>
        /// Max distance from a point to be counted towards filling the circle.
        /// </summary>
        double MaxDistance = QtInterface.Instance.ScreenSize.Y / 12;
        /// <summary>
        /// Laser curtain mode before opening the UI.
        /// </summary>
        LaserCurtainMode ModeBuffer = LaserCurtainMode.LaserConvergence;
        /// <summary>
        /// Emitter of Blobs.
        /// </summary>
        IBlobEmitter Emitter;
        /// <summary>
        /// Alignment dot positions in the form of a list of the collumns of dots.
        /// </summary>
        IList<EVector> AlignDots;
        /// <summary>
        /// The index of the currently active dot. 
        /// </summary>
        List<int> ActiveDots;
        /// <summary>
        /// The progress of filling the target circle.
        /// </summary>
        List<int> DotProgress;
        /// <summary>
        /// Copies of AlignDots in which dots 2 and 8 are moved by the configured physical shift;
        /// both lists are passed to the UI together.
        /// </summary>
        IList<EVector> DebugPoints;
        /// <summary>
        /// One empty list per alignment dot, rebuilt by InitAlign.
        /// </summary>
        List<List<int>> Accuracies;
        /// <summary>
        /// The current step in the process.
        /// </summary>
        int Step = 0;
        /// <summary>
        /// Index of the single dot used in the horizontal step; ShowPhysicalAlignHorizontal sets it
        /// to 2.
        /// </summary>
        int HorizontalAlignDotIdx = 1;
        /// <summary>
        /// Height of the grid.
        /// </summary>
        int H = 3;
        /// <summary>
        /// Width of the grid.
        /// </summary>
        int V = 3;
        /// <summary>
        /// Only toggled or cleared by FlipOrientation and ResetOrientation.
        /// </summary>
        bool FlippedLaser = false;
        AlignState State = AlignState.None;
        /// <summary>
        /// Number of laser runs: the sensor count when several lasers are configured, otherwise 1.
        /// Each run covers an equal-width slice of the screen.
        /// </summary>
        int ScreenNum = GlobalSettings.GetInstance().MultipleLasers ? GlobalSettings.GetInstance().SensorNum : 1;
        /// <summary>
        /// Zero-based laser run in progress; Emitter_Blob keeps only blobs whose sensor calibration
        /// has ShiftXRatio equal to this value.
        /// </summary>
        int ScreenIndex = 0;
        /// <summary>
        /// Copied from the physical or auto-correction threshold setting and sent to the UI by the
        /// step that uses it.
        /// </summary>
        int CurrentAlignmentThreshold;
        /// <summary>
        /// Default distance of dots from the screen edges.
        /// </summary>
        double DefaultMargin = 10;
        double MarginXLeft;
        double MarginXRight;
        double MarginY;
        double MarginX;
        /// <summary>
        /// Starts true, so a Dispose before Run only sets IsFinished; Run clears it once the
        /// session is up.
        /// </summary>
        bool IsDisposed = true;
        /// <summary>
        /// Polled by Run's worker every 10 ms; setting it true ends the session and triggers
        /// Dispose.
        /// </summary>
        bool IsFinished = false;
        DisturbanceChecker DistCheck;
        /// <summary>
        /// Fraction of the screen height; multiplied by ScreenSize.Y it gives the ring radius in
        /// pixels that physical-alignment touches are measured against.
        /// </summary>
        double DotValidRadius;
        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="emitter"></param>
        /// <param name="con"></param>
        public LaserAlignmentFacadeNec(IBlobEmitter emitter, IController con)
        {
            log.Info("Init LaserAlignmentFacade - start");
            // Built with the screen size in whole pixels; used by IsDisturbance before the steps
            // that can end the session.
            DistCheck = new DisturbanceChecker(emitter, (int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
            Emitter = emitter;
            // Runs over every sensor index, not ScreenNum, so with several lasers every
            // calibration is reset even when MultipleLasers is off.
            for (int i = 0; i < GlobalSettings.GetInstance().SensorNum; i++)
            {
                // A sensor without a calibration is skipped. Each FingerTouchShift is reset to H*V
                // zero vectors, one per grid dot (9 for 3x3).
                if (Emitter.GetCalibration(i) != null)
                {
                    Emitter.GetCalibration(i).FingerTouchShift.Clear();
                    for (int j = 0; j < this.H * this.V; j++)
                        Emitter.GetCalibration(i).FingerTouchShift.Add(new EVector());
                    Emitter.UpdateEngineParams(true, i);
                }
            }
            log.Info("Init LaserAlignmentFacade - done");
        }
        /// <summary>
        /// Callback when an alignment dot is filled on the screen. Then starts the next step.
        /// </summary>
        public void Continue()
        {
            // Each call does its work on a new worker thread, so the blob callback that calls
            // Continue returns before the next step is shown.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
				// Turned on for every step; ShowAutoCorrection turns it off again for the
				// correction step.
				Emitter.IsSwapBlobIds = true;
                // Step is incremented before the switch, so callers set it to one less than the
                // step they want: Retry and NextLaserRun set -1 to land on 0 (vertical), and the
                // initial value 0 makes the first Continue open the horizontal step.
                Step++;
                switch (Step)
                {
                    case 0:
                        ShowPhysicalAlignmentVertical();
                        break;
                    case 1:
                        ShowPhysicalAlignHorizontal();
                        break;
                    case 2:
                        ShowAutoCorrection();
                        break;
                    case 3:
                        // With several lasers, a run that is not the last clears its active dots,
                        // moves to the next screen slice and resets Step to -1 so that the next
                        // Continue starts again at the vertical step.
                        if (GlobalSettings.GetInstance().MultipleLasers && ScreenIndex < ScreenNum - 1)
                        {
                            this.ActiveDots.Clear();
                            QtInterface.Instance.SetActiveLaserAlignDots(this.ActiveDots);
                            ScreenIndex++;
                            Console.WriteLine("Running for " + ScreenIndex + " of laser " + ScreenNum);
                            this.State = AlignState.None;
                            Step = -1;
                            this.NextLaserRun();
                        }
                        else
                        {
                            // After the last of several lasers, the user is asked to switch on all
                            // lasers; Step stays 3, so the next Continue reaches case 4.
                            if (GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
                            {
                                this.ResetAccuracies();
                                QtInterface.Instance.ShowHandOnDots(null);
                                QtInterface.Instance.SetActiveLaserAlignDots(null);
                                QtInterface.Instance.ShowAlignState(AlignState.SwitchOnAllLasers);
                            }
                            else
                            {
                                // A short pause before the disturbance check; on a disturbance the
                                // retry/cancel view is shown and the session stays open.
                                Thread.Sleep(300);
                                if (IsDisturbance())
                                    return;
                                IsFinished = true;
                            }
                        }
                        break;
                    // Reached only after the switch-on-all-lasers screen; same disturbance check
                    // and finish as the single-laser path.
                    case 4:
                        Thread.Sleep(300);
                        if (IsDisturbance())
                            return;
                        IsFinished = true;
                        break;
                }
            };
            worker.RunWorkerAsync();
        }

        public void Retry()
        {
            log.Info("LaserAlignmentFacade - retry");
            QtInterface.Instance.ShowLaserAlignRetryCancelView(false);
            // Set to -1 so that the Continue below lands on step 0, the vertical alignment.
            Step = -1;
            Continue();
        }

        public void FlipOrientation()
        {
            this.FlippedLaser = !this.FlippedLaser;
        }

        public void ResetOrientation()
        {
            this.FlippedLaser = false;
        }

        public void InitAlign()
        {
            // Called before SetDots, so the UI first gets the previous dot layout with the Even
            // radius, and then the new layout.
            this.SetSurfaceFlatness(SurfaceFlatness.Even);
            SetDots();
            // One progress value per dot, so DotProgress can be indexed by dot id in Emitter_Blob;
            // needs the lists created by Run.
            this.DotProgress.Clear();
            for (int i = 0; i < this.AlignDots.Count; i++)
                this.DotProgress.Add(0);
            this.Accuracies.Clear();
            for (int k = 0; k < this.AlignDots.Count; k++)
                this.Accuracies.Add(new List<int>());
            ResetAccuracies();
        }

        public void SetDotDistance(LaserDistance closeness)
        {
            // The value divides the screen height, so a smaller number means a larger margin: on a
            // 1080-high screen Far gives 108 px, Medium 216 px and Close 360 px from the top and
            // bottom edges.
            double yMargin = 0;
            switch (closeness)
            {
                case LaserDistance.Medium:
                    yMargin = 5;
                    break;
                case LaserDistance.Close:
                    yMargin = 3;
                    break;
                case LaserDistance.Far:
                default:
                    yMargin = this.DefaultMargin;
                    break;
            }
            // The horizontal margin stays at the default; only the vertical one follows the
            // distance.
            this.SetDots(this.DefaultMargin, yMargin, false);
            if (this.State == AlignState.PhysicalAlignOneDot_VerticalAlign)
                this.ShowPhysicalAlignmentVertical();
        }

        public void SetSurfaceFlatness(SurfaceFlatness flatness)
        {
            try
            {
                // Needs at least three configured radii, one per flatness level; with fewer,
                // DotValidRadius and the parallax factor are left unchanged.
                if (GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Count >= 3)
                {
                    int index = 0;
                    switch (flatness)
                    {
                        case SurfaceFlatness.Even:
                            index = 0;
                            break;
                        case SurfaceFlatness.Moderate:
                            index = 1;
                            break;
                        case SurfaceFlatness.Uneven:
                            index = 2;
                            break;
                    }

                    // Picks the index-th entry of the collection's Values in their enumeration
                    // order.
                    this.DotValidRadius = GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Values.ToArray()[index];
                    GlobalSettings.GetInstance().ParallaxSkipFactor = GlobalSettings.GetInstance().ParallaxSkipFactors[index];
                    // The dots are sent again so the UI redraws them with the new ring radius in
                    // pixels.
                    QtInterface.Instance.SetLaserAlignDots(this.AlignDots, this.DebugPoints, this.DotValidRadius * QtInterface.Instance.ScreenSize.Y);
                    if (this.State == AlignState.PhysicalAlignOneDot_VerticalAlign)
                        this.ShowPhysicalAlignmentVertical();
                }
            }
            catch(Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
        }

        public void ShowAutoCorrection()
        {
            this.Emitter.IsSwapBlobIds = false;
            log.Info("LaserAlignmentFacade ShowAutoCorrection - start");
            // Dot 8 is hidden before the dots are recomputed for this step.
            QtInterface.Instance.SetDotVisible(8, false);
            // Narrower margins (width/22, height/17) push the dots toward the edges, and blending
            // lets the outer laser slices reach their shared boundary.
            this.SetDots(22, 17, true);
            this.State = AlignState.AutoCorrection;
            // On a disturbance the step stops here, with State already AutoCorrection but the
            // active dot list left as it was.
            if (IsDisturbance())
                return;
            // All nine dots must each be brought to the threshold; Emitter_Blob removes each one
            // when it is reached.
            this.ActiveDots = new List<int>() { 0, 1, 2, 3, 4, 5, 6, 7, 8 };
            foreach (int i in this.ActiveDots)
            {
                QtInterface.Instance.ShowLaserAlignInfo(i, DotInfoType.None);
                QtInterface.Instance.SetCustomAccuracyText(i, "");
            }
            ResetAccuracies();
            QtInterface.Instance.ShowHandOnDot(5);
            QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
            QtInterface.Instance.SetRightAlignDot(-1);

            // The same setting that Emitter_Blob compares against when it decides whether to nudge
            // a shift or accept a dot.
            CurrentAlignmentThreshold = GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold;
            QtInterface.Instance.SetLaserAlignAccuracyThreshold(CurrentAlignmentThreshold);
            QtInterface.Instance.SetActiveLaserAlignDots(this.ActiveDots);
            QtInterface.Instance.ShowAlignState(AlignState.AutoCorrectionOneDot);
            log.Info("LaserAlignmentFacade ShowAutoCorrection - done");
        }

        public void ShowPhysicalAlignHorizontal(bool closer = false)
        {
            log.Info("LaserAlignmentFacade ShowPhysicalAlignHorizontal - start");
            // Margins of width/6 and height/3 gather the grid toward the centre for this step.
            SetDots(6, 3, false);
            QtInterface.Instance.ShowHandOnDots(null);
            QtInterface.Instance.SetLaserAlignAccuracy(0, 5);
            // Only dot 2 is active, so every touch in this step is scored against that dot.
            this.HorizontalAlignDotIdx = 2;
            QtInterface.Instance.ShowLaserAlignInfo(HorizontalAlignDotIdx, DotInfoType.HorizontalCW);
            QtInterface.Instance.ShowHandOnDot(HorizontalAlignDotIdx, false);
            ActiveDots = new List<int>() { this.HorizontalAlignDotIdx };
            QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
            QtInterface.Instance.SetLaserAlignAccuracy(0, this.HorizontalAlignDotIdx);
            QtInterface.Instance.SetCustomAccuracyText(this.HorizontalAlignDotIdx, "");

            State = AlignState.PhysicalAlignOneDot_HorizontalAlign;
            QtInterface.Instance.ShowAlignState(this.State);
            log.Info("LaserAlignmentFacade ShowPhysicalAlignHorizontal - done");
        }

        public void ShowPhysicalAlignmentVertical()
        {
            log.Info("LaserAlignmentFacade ShowPhysicalAlignmentVertical - start");
            this.State = AlignState.PhysicalAlignOneDot_VerticalAlign;
            QtInterface.Instance.ShowAlignState(this.State);
            // Only the centre-right dot (index 5) is active in the vertical step.
            ActiveDots = new List<int>() { 5 };
            QtInterface.Instance.ShowHandOnDot(5);
            // Uses the physical threshold, unlike the auto-correction step.
            CurrentAlignmentThreshold = GlobalSettings.GetInstance().LaserAlignPhysicalThreshold;
            QtInterface.Instance.SetLaserAlignAccuracyThreshold(CurrentAlignmentThreshold);
            QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
            QtInterface.Instance.ShowLaserAlignInfo(5, DotInfoType.Vertical);
            QtInterface.Instance.ShowLaserAlignInfo(2, DotInfoType.None);
            QtInterface.Instance.ShowLaserAlignInfo(8, DotInfoType.None);
            log.Info("LaserAlignmentFacade ShowPhysicalAlignmentVertical - done");
        }

        public void NextLaserRun()
        {
            // Rebuilds dots, progress and accuracy lists for the current ScreenIndex before
            // anything is shown.
            this.InitAlign();
            if (GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
            {
                // With several lasers the run first shows an intermediate screen; the Continue
                // that follows turns -1 into step 0, the vertical alignment.
                Step = -1;
                Console.WriteLine("Show multi laser screen");
                QtInterface.Instance.ShowMultiLaserScreen(ScreenNum, ScreenIndex, (int)QtInterface.Instance.ScreenSize.X);
            }
            else
            {
                ShowPhysicalAlignmentVertical();
            }
        }
        public void Run()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                log.Info("LaserAlignmentFacade Run - start");
                // The regular calibration controller is paused for the session; Dispose restarts
                // it only when calibrated.
                StartFacade.Instance.CalibController.Stop();
                // From here on every raw blob reaches Emitter_Blob on the emitter's thread;
                // Dispose removes this handler.
                Emitter.RawBlobs += Emitter_Blob;
                QtInterface.Instance.ShowLaserAlignWindow(true);
                QtInterface.Instance.SetText();
                DotProgress = new List<int>();
                AlignDots = new List<EVector>();
                Accuracies = new List<List<int>>();
                GlobalSettings.GetInstance().IsAlignProgress = false;
                Emitter.UpdateEngineParams(true);
                // The previous mode is kept so Dispose can restore it.
                ModeBuffer = Emitter.LCMode;
                if (ModeBuffer != LaserCurtainMode.Finger)
                    Emitter.LCMode = LaserCurtainMode.Finger;
                // The lists created just above must exist before this call, since InitAlign fills
                // them.
                this.NextLaserRun();
                // Set only after the first step is shown, so a Dispose during start-up does no
                // cleanup.
                IsDisposed = false;
                IsFinished = false;
                log.Info("LaserAlignmentFacade Run - done");                
                // Keeps this worker alive until Continue, Dispose or a caller sets IsFinished.
                while (!IsFinished)
                    Thread.Sleep(10);
                Dispose();
            };
            worker.RunWorkerAsync();
        }

        public void Dispose()
        {
            // Setting the flag first also ends Run's polling loop, which then calls Dispose again;
            // the IsDisposed check makes that second call do nothing.
            IsFinished = true;
            if (!IsDisposed)
            {
                IsDisposed = true;
                QtInterface.Instance.IsLoadedLaserUI = false;
                QtInterface.Instance.ShowLaserAlignRetryCancelView(false);
                GlobalSettings.GetInstance().IsAlignProgress = false;
                Emitter.UpdateEngineParams(true);
                // Restores the laser curtain mode saved by Run.
                Emitter.LCMode = ModeBuffer;
                // Waits about 70 ms in 10 ms steps after the engine update and mode switch, before
                // the blob handler is removed.
                for (int i = 0; i < 7; i++)
                    Thread.Sleep(10);
                // After this, no further blobs reach the alignment logic.
                Emitter.RawBlobs -= Emitter_Blob;
                // The calibration controller is restarted only if the emitter has a calibration
                // and the UI reports being calibrated.
                if (Emitter.Calibration != null && QtInterface.Instance.IsCalibrated)
                    StartFacade.Instance.CalibController.Start();
                // Saves the calibration, including any finger shifts changed during
                // auto-correction.
                Emitter.SaveCalibration((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
                Console.WriteLine("Closing alignment window.");
                QtInterface.Instance.ShowLaserAlignWindow(false);
                QtInterface.Instance.IsLoadedLaserUI = true;
            }
        }

        private void ResetAccuracies()
        {
            for (int i = 0; i < this.AlignDots.Count; i++)
            {
                QtInterface.Instance.SetLaserAlignAccuracy(0, i);
            }
        }

        private void SetDots()
        {
            SetDots(this.DefaultMargin, this.DefaultMargin, false);
        }

        private void SetDots(double marginx, double marginy, bool blended)
        {
            // The horizontal margin is a fraction of one laser's slice: width 1920, two lasers and
            // marginx 10 give 1920/2/10 = 96 px.
            MarginX = QtInterface.Instance.ScreenSize.X / ScreenNum / marginx;
            MarginY = QtInterface.Instance.ScreenSize.Y / marginy;
            if (GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
            {
                // Each margin adds the width of the slices on that side; for run 0 of 2 on a 1920
                // screen: left 96, right 96 + 960 = 1056, so the dots stay inside the first half.
                MarginXLeft = MarginX + (ScreenIndex) * (QtInterface.Instance.ScreenSize.X / ScreenNum);
                MarginXRight = MarginX + (ScreenNum - ScreenIndex - 1) * (QtInterface.Instance.ScreenSize.X / ScreenNum);
                // When blended, the inner margin of an outer slice is set to the slice boundary
                // itself: run 0 of 2 gets a right margin of exactly 960, so its dots reach the
                // middle line.
                if (blended)
                {
                    if (ScreenIndex == 0)
                    {
                        MarginXRight = (ScreenNum - 1) * QtInterface.Instance.ScreenSize.X / ScreenNum;
                    }
                    else if (ScreenIndex == ScreenNum - 1)
                    {
                        MarginXLeft = ScreenIndex * QtInterface.Instance.ScreenSize.X / ScreenNum;
                    }
                }
            }
            else
            {
                MarginXLeft = MarginX;
                MarginXRight = MarginX;
            }
            // The grid comes from the shared helper using H by V dots, the four margins and the
            // full screen rectangle.
            this.AlignDots = CalibrationPointsHelper.CalcVerticesNormal(H, V, MarginXLeft, MarginXRight, MarginY, 0, 0, QtInterface.Instance.ScreenSize.X, QtInterface.Instance.ScreenSize.Y);
            this.DebugPoints = new List<EVector>();
            foreach (var v in this.AlignDots)
            {
                this.DebugPoints.Add(v.Clone);
            }
            // Dot 2 is moved left and dot 8 right by a fraction of the screen width, and both get
            // Y increased by a fraction of the height; this needs at least nine dots.
            this.DebugPoints[2].X -= GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
            this.DebugPoints[8].X += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
            this.DebugPoints[2].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
            this.DebugPoints[8].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
            QtInterface.Instance.SetLaserAlignDots(this.AlignDots, this.DebugPoints, this.DotValidRadius * QtInterface.Instance.ScreenSize.Y);
        }

        private bool IsDisturbance()
        {
            // The flag is cleared during the check and set again on both outcomes.
            QtInterface.Instance.IsLoadedLaserUI = false;
            if (this.DistCheck != null && this.DistCheck.CheckIsDisturbanceOnScreen())
            {
                // Shows the retry/cancel choice; Retry restarts from the vertical step.
                QtInterface.Instance.ShowLaserAlignRetryCancelView(true);
                QtInterface.Instance.IsLoadedLaserUI = true;
                return true;
            }
            else
            {
                QtInterface.Instance.IsLoadedLaserUI = true;
                return false;
            }
        }

        /// <summary>
        /// Callback when a new Blob is emitted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Emitter_Blob(object sender, BlobEventArgs args)
        {
            try
            {
                // Blobs are scored only in the three alignment states and when dots exist; in
                // every other state, including None, the batch is ignored.
                if ((State == AlignState.PhysicalAlignOneDot_HorizontalAlign
                    || State == AlignState.PhysicalAlignOneDot_VerticalAlign
                    || State == AlignState.AutoCorrection) &&
                    args != null && args.BlobList != null &&
                    args.BlobList.Count > 0 && AlignDots.Count > 0)
                {
                    for (int i = 0; i < args.BlobList.Count; i++)
                    {
                        Blob blob = args.BlobList[i];
                        // In auto-correction, once every dot is done, the next touch-down moves to
                        // the next step, once: the state is left at once, so further touches before
                        // the next step shows start nothing.
                        if (this.ActiveDots.Count == 0 && this.State == AlignState.AutoCorrection)
                        {
                            if (blob.Action == BlobAction.Down)
                            {
                                this.State = AlignState.None;
                                Thread.Sleep(200);
                                Continue();
                                this.ResetAccuracies();
                            }
                        }
                        // Covers both the physical steps and auto-correction while dots remain.
                        if (ActiveDots.Count > 0)
                        {
                            // Blobs from sensors that do not belong to the current laser are
                            // skipped; the rest of the batch still counts.
                            if (this.Emitter.GetCalibration(blob.SensorID).ShiftXRatio != this.ScreenIndex) continue;
                            // A far-off starting point so the first valid active dot always wins
                            // the nearest-dot search; ids outside AlignDots are skipped.
                            EVector best = new EVector(9999, 9999);
                            int bestID = -1;
                            int bestActiveID = -1;
                            for (int j = 0; j < ActiveDots.Count; j++)
                            {
                                if (ActiveDots[j] < AlignDots.Count)
                                {
                                    var current = AlignDots[ActiveDots[j]];
                                    // Plain Euclidean distance in screen pixels from the filtered
                                    // blob centre.
                                    if ((blob.FilteredCenter - current).Length < (blob.FilteredCenter - best).Length)
                                    {
                                        best = current;
                                        bestID = ActiveDots[j];
                                        bestActiveID = j;
                                    }
                                }
                            }
                            if (bestID >= 0 && bestActiveID >= 0)
                            {
                                double blobDistanceFromDot = (blob.FilteredCenter - best).Length;
                                // In the physical steps the score is the distance from the ring of
                                // radius DotValidRadius × screen height, not from the centre: with
                                // a 54 px ring, a touch 60 px from the centre counts as 6 px off.
                                if (this.State != AlignState.AutoCorrection)
                                    blobDistanceFromDot = Math.Abs(blobDistanceFromDot - (this.DotValidRadius * QtInterface.Instance.ScreenSize.Y));
                                if (blobDistanceFromDot < MaxDistance)
                                {
                                    // The score falls linearly from 1 at the target to 0 at
                                    // MaxDistance; 45 px off with MaxDistance 90 gives 0.5.
                                    double close = blobDistanceFromDot / MaxDistance;
                                    if (close > 1) close = 1;
                                    else close = 1 - close;
                                    if (State == AlignState.PhysicalAlignOneDot_HorizontalAlign)
                                    {
                                        // The horizontal step scales the score up, so a raw 0.96
                                        // becomes about 0.995 and is rounded to full below.
                                        close /= 0.965;
                                    }
                                    // Scores above 0.99 count as a full 100 %.
                                    if (close > 0.99)
                                        close = 1;
                                    DotProgress[bestID] = (int)Math.Round(close * 100);

                                    if (this.State == AlignState.AutoCorrection)
                                    {
                                        // Below the threshold, the dot's finger shift is moved by
                                        // one fixed step per blob; once a touch reaches the
                                        // threshold, the dot is accepted.
                                        if (close < GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold / 100.0)
                                        {
                                            List<double> xShifts = this.Emitter.GetCalibration(blob.SensorID).FingerXShift;
                                            List<double> yShifts = this.Emitter.GetCalibration(blob.SensorID).FingerYShift;
                                            double XStep = GlobalSettings.GetInstance().AutoCorrectionSteps;
                                            double YStep = GlobalSettings.GetInstance().AutoCorrectionSteps;

                                            // An axis within 1 px of the target gets no
                                            // correction, so the shift stops changing on that
                                            // axis.
                                            if (Math.Abs(best.Y - blob.FilteredCenter.Y) < 1)
                                                YStep = 0;
                                            if (Math.Abs(best.X - blob.FilteredCenter.X) < 1)
                                                XStep = 0;

                                            // The step's sign follows the target's side: if the
                                            // dot lies left of or above the touch, the shift is
                                            // decreased, otherwise increased.
                                            if (best.X < blob.FilteredCenter.X)
                                                XStep *= -1;
                                            if (best.Y < blob.FilteredCenter.Y)
                                                YStep *= -1;

                                            if (xShifts.Count > bestID)
                                                xShifts[bestID] += XStep;
                                            if (yShifts.Count > bestID)
                                                yShifts[bestID] += YStep;

                                            // The changed lists are written back and the engine is
                                            // updated for that sensor only, so the next blob
                                            // already reflects the new shift.
                                            this.Emitter.GetCalibration(blob.SensorID).FingerXShift = xShifts;
                                            this.Emitter.GetCalibration(blob.SensorID).FingerYShift = yShifts;
                                            Emitter.UpdateEngineParams(true, blob.SensorID);

                                            QtInterface.Instance.SetLaserAlignAccuracy((int)(close * 100), bestID, blob.FilteredCenter);
                                            string s = "";
                                            int shiftIndex = 0;
                                            // Prints the shifts as a square grid whose side is the
                                            // square root of the list length, row by row, as debug
                                            // text.
                                            for (int k = 0; k < Math.Sqrt(xShifts.Count); k++)
                                            {
                                                for (int l = 0; l < Math.Sqrt(xShifts.Count); l++)
                                                {
                                                    s += xShifts[shiftIndex] + "/" + yShifts[shiftIndex] + "  ";
                                                    shiftIndex++;
                                                }
                                                s += "    ;    ";
                                            }
                                            QtInterface.Instance.SetLaserAlignDebugText(s);
                                        }
                                        else
                                        {
                                            // Accepting a dot removes it from the active list;
                                            // when the list is empty, the next touch-down above
                                            // calls Continue.
                                            ActiveDots.RemoveAt(bestActiveID);
                                            QtInterface.Instance.SetLaserAlignAccuracy(100, bestID);
                                            QtInterface.Instance.ShowHandOnDots(null);
                                        }
                                    }
                                    else
                                    {
                                        // In the physical steps the score is only shown; this
                                        // method never removes dots there.
                                        int accuracyInPercentage = (int)Math.Round(close * 100, 1);
                                        QtInterface.Instance.SetLaserAlignAccuracy(accuracyInPercentage, bestID, blob.FilteredCenter);
                                        QtInterface.Instance.ShowHandOnDots(null);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine("[EyeRIS Laser Alignment]");
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
        }
    }
}
