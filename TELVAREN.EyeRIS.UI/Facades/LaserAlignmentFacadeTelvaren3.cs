/*
 * Runs a guided, multi-step alignment of a laser curtain against an on-screen grid of H×V dots,
 * for one laser or for several lasers side by side. Run subscribes Emitter_Blob to the emitter's
 * raw blobs and switches the curtain to HT4 mode. It then builds the dots and the per-dot lists
 * and waits on a worker until IsFinished is set, at which point Dispose restores the mode,
 * unsubscribes and saves the calibration. Each Continue call advances Step on its own worker:
 * attach markers, left and right physical-alignment dots, detach markers, auto correction, and
 * then either the next laser or the end. Emitter_Blob reads State and ActiveDots to match each
 * blob to the nearest active dot; it colours that dot through a signed frame counter in the
 * physical steps and nudges that dot's finger shift in auto correction, and the workers and the
 * blob handler share these fields directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Controller;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using System.Threading;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.UI.Facades
{
	/// <summary>
	/// A single instance carries one whole run: ScreenIndex is only ever incremented in this class,
	/// and Run, NextLaserRun, Continue and Emitter_Blob all work on the same fields.
	/// </summary>
	public class LaserAlignmentFacadeTelvaren3 : ILaserAlignmentFacade
	{
		IBlobEmitter Emitter;
		/// <summary>
		/// Screen-pixel positions of the H*V dots, rebuilt by each SetDots call; the
		/// physical-alignment steps move some of these vectors in place. DotProgress,
		/// DotMaxIntensity and AvgIntensities use the same indices.
		/// </summary>
		IList<EVector> AlignDots = null;
        /// <summary>
        /// Indices into AlignDots that Emitter_Blob may match blobs against; an empty list makes it
        /// skip matching. In the physical steps ActiveDots[0] is the dot whose colour the frame
        /// counter drives.
        /// </summary>
        private List<int> ActiveDots = null;
        private List<int> ActiveDotsCounter = null;

		/// <summary>
		/// Per-dot progress from 0 to 100, derived from how close the blob lies to the dot and,
		/// optionally, from its intensity.
		/// </summary>
		private List<int> DotProgress;
		/// <summary>
		/// Highest averaged blob intensity seen so far for each dot, used as the reference for
		/// intensity progress.
		/// </summary>
		private List<double> DotMaxIntensity;
        /// <summary>
        /// Computed once, when the instance is made; for a 1920-pixel-wide screen it is 240. A blob
        /// farther than this from its nearest dot adds no progress.
        /// </summary>
        private double MaxDistance = QtInterface.Instance.ScreenSize.X / 8; //to snap on other dots or ignore falsely classified blobs outside our main area

        /// <summary>
        /// Clones of AlignDots with the two attach-marker dots shifted, sent to the UI next to the
        /// unshifted dots.
        /// </summary>
        IList<EVector> DebugPoints = null;
		/// <summary>
		/// Sliding window of recent blob intensities per dot; it holds at most 61 samples, since
		/// one is dropped only when more than 60 are already queued.
		/// </summary>
		private List<Queue<double>> AvgIntensities = null;
		//Physical alignment step and status
		private int Step = 0; //status for step by step
		/// <summary>
		/// Emitter_Blob acts only in AutoCorrection and the four physical-alignment states; this
		/// initial value and None make it ignore blobs.
		/// </summary>
		AlignState State = AlignState.PhysicalAlign; //status for important anchors and actions to run which needs a tool signal exactly

		/// <summary>
		/// Sent to the UI only in ShowAutoCorrection; the auto-correction check in Emitter_Blob
		/// reads the GlobalSettings threshold itself.
		/// </summary>
		private int CurrentAlignmentThreshold;
        /// <summary>
        /// First key of PhysicalAlignmentDotShift; its value times the screen height is the offset
        /// subtracted from blob distances outside auto correction.
        /// </summary>
        string SelectedDotShift = GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Keys.First();
        int H = 3; //horizontal resolution
        int V = 3; //vertical resolution
		/// <summary>
		/// Pixel insets passed to CalcVerticesNormal; MarginX is one laser segment's width divided
		/// by the margin divisor given to SetDots.
		/// </summary>
		double MarginXLeft, MarginXRight, MarginY;
		double MarginX; //pixel X/Y multiplier
        LaserCurtainMode ModeBuffer = LaserCurtainMode.EyeEngine;
        private DisturbanceChecker DistCheck;
        /// <summary>
        /// Fraction of the screen height, set by SetSurfaceFlatness and zero until then; the UI
        /// receives it multiplied by the height.
        /// </summary>
        private double DotValidRadius = 0;
        /// <summary>
        /// Number of segments the screen width is split into; it is 1 unless MultipleLasers is set,
        /// in which case it is SensorNum.
        /// </summary>
        int ScreenNum = GlobalSettings.GetInstance().MultipleLasers ? GlobalSettings.GetInstance().SensorNum : 1;
        /// <summary>
        /// Zero-based laser currently being aligned; case 7 of Continue advances it.
        /// </summary>
        int ScreenIndex = 0;
        double DefaultMargin = 16;
        /// <summary>
        /// Starting values only: InitAlign recomputes all four marker indices from H and V.
        /// </summary>
        int AttachMarkerLeftDotIndex = 2;
        int AttachMarkerRightDotIndex = 8;

        int AttachMarkerLeftDotIndexFlipped = 0;
        int AttachMarkerRightDotIndexFlipped = 6;

        bool FlippedLaser = false;

        bool PhysicalAlignLeftDotSeen = false; //to show dot with white and change it to blue
        /// <summary>
        /// Signed run counter: positive values count consecutive frames in which the active dot's
        /// blob was found, negative values count consecutive frames without it, and each change of
        /// sign first resets it to zero.
        /// </summary>
        int FrameWaitBeforeChangingColour = 0; //Need to wait some frames when we miss the blob
        bool FrameWithoutActiveBlob = true; //Check if this frame the correct blob was there
        int MaxFrameWaitBeforeChangingColour = 7; //Wait 7 frames ~ 300ms before changing colour

		/// <summary>
		/// Starts true, so a Dispose before Run only sets the flags; Run clears it once the first
		/// screen is up.
		/// </summary>
		bool IsDisposed = true;
		bool IsFinished = false;

		/// <summary>
		/// Leaves each calibrated sensor with H*V zero finger-touch shifts and turns UseCbgs off
		/// until ShowAutoCorrection or Dispose turns it back on.
		/// </summary>
		public LaserAlignmentFacadeTelvaren3(IBlobEmitter emitter, IController con)
		{
            // The disturbance checker is built on the same emitter and covers the whole screen
            // area in pixels.
            DistCheck = new DisturbanceChecker(emitter, (int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
            Emitter = emitter;
            GlobalSettings.GetInstance().UseCbgs = false;

            // Every calibrated sensor's FingerTouchShift is rebuilt as H*V zero vectors, one per
            // alignment dot, and pushed to the engine so alignment starts from an unshifted state.
            for (int i = 0; i < GlobalSettings.GetInstance().SensorNum; i++)
            {
                if (Emitter.GetCalibration(i) != null)
                {
                    Emitter.GetCalibration(i).FingerTouchShift.Clear();
                    for (int j = 0; j < H * V; j++)
                    {
                        Emitter.GetCalibration(i).FingerTouchShift.Add(new EVector());
                    }
                    Emitter.UpdateEngineParams(true, i);
                }
            }
		}

		/// <summary>
		/// Returns at once; the step runs on a fresh BackgroundWorker, so callers in the UI and in
		/// Emitter_Blob do not wait for it.
		/// </summary>
		public void Continue()
		{
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += (sender, e) =>
			{
				// Step is advanced before the switch, so afterwards Step holds the number of the
				// case that ran last.
				Step++;
				switch (Step)
				{
                    // Reached only after Retry, NextLaserRun for several lasers, or case 7 has set
                    // Step to -1.
                    case 0:
                        #region case 0 attach Markers
                        State = AlignState.AttachMarker;
                        ShowAttachMarkers();
                        #endregion
                        break;
					case 1:
                        #region case 1 physical alignment left dot visible
                        State = AlignState.PhysicalAlignLeftDotVisible;
                        // Each physical step starts its counter at zero, so runs counted in the
                        // previous step do not carry over.
                        FrameWaitBeforeChangingColour = 0;
						ResetAccuracies();
						ShowPhysicalAlignmentLeftDot();
                        #endregion
						break;
					case 2:
                        #region case 2 physical alignment right dot visible
                        State = AlignState.PhysicalAlignRightDotVisible;
                        FrameWaitBeforeChangingColour = 0;
						ShowPhysicalAlignmentRightDot();
                        #endregion
						break;
                    case 3:
                        #region case 3 physical alignment left dot visible
                        // Same dot as in case 1, but in this state Emitter_Blob turns the dot
                        // green when its blob disappears after having been seen.
                        State = AlignState.PhysicalAlignLeftDotInVisible;
                        FrameWaitBeforeChangingColour = 0;
                        ShowPhysicalAlignmentLeftDot();
                        #endregion
                        break;
                    case 4:
                        #region case 4 physical alignment right dot visible
                        // In this state the dot turns green only after more than seven consecutive
                        // frames with its blob, and loses the green after more than seven frames
                        // without it.
                        State = AlignState.PhysicalAlignRightDotVisibleLast;
                        FrameWaitBeforeChangingColour = 0;
                        ShowPhysicalAlignmentRightDot();
                        #endregion
                        break;
                    case 5:
                        #region case 5 detach markers
                        State = AlignState.DetachMarker;
                        ShowDetachMarkers();
                        #endregion
                        break;
                    case 6:
                        #region case 6 auto correcting 9 points
                        State = AlignState.AutoCorrection;
                        ShowAutoCorrection();
                        #endregion
                        break;
                    case 7:
                        #region case 7 setting next laser ?
                        // With ScreenNum 3, this branch runs for ScreenIndex 0 and 1; at index 2
                        // the else branch ends the run.
                        if (GlobalSettings.GetInstance().MultipleLasers && ScreenIndex < (ScreenNum - 1))
                        {
                            ActiveDots.Clear();
                            QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);

                            ScreenIndex++;
                            Console.WriteLine("Running for " + ScreenIndex + " of laser " + ScreenNum);
                            State = AlignState.None;
                            // Step -1 makes the next Continue run case 0, the attach markers for
                            // the new laser; NextLaserRun sets the same value again.
                            Step = -1;

                            NextLaserRun();
                        }
                        else
                        {
                            // After the last of several lasers no flag is set here; the next
                            // Continue reaches the default case and finishes.
                            if (GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
                            {
                                ResetAccuracies();
                                QtInterface.Instance.ShowHandOnDots(null);
                                QtInterface.Instance.SetActiveLaserAlignDots(null);
                                QtInterface.Instance.ShowAlignState(AlignState.SwitchOnAllLasers);
                            }
                            else
                            {
                                // A single laser finishes only if no disturbance is found.
                                // Otherwise the retry view is shown, the step returns without
                                // finishing, and Retry can restart from case 0.
                                Thread.Sleep(300);
                                if (IsDisturbance()) return;
                                IsFinished = true;
                            }
                        }
                        #endregion
                        break;
					default:
                        #region default case
                        // Any Step beyond 7 ends the run, which lets the waiting loop in Run call
                        // Dispose.
                        IsFinished = true;
                        #endregion
						break;
				}
			};
			bw.RunWorkerAsync();
		}

        //if the reach-out is disturbed
        public void Retry()
        {
            Console.WriteLine("Ask user to retry after changing zig");
            QtInterface.Instance.ShowLaserAlignRetryCancelView(false);
            Step = -1;
            Continue();     //continue from last step again
        }

        /// <summary>
        /// Passing changed=true redraws the markers without stopping the calibration controller; in
        /// the non-flipped branch it also clears the angles on the flipped markers.
        /// </summary>
        public void FlipOrientation()
        {
            FlippedLaser = !FlippedLaser;

            Console.WriteLine("Laser orientation flipped " + FlippedLaser);

            QtInterface.Instance.SetLaserFlippedVertically(FlippedLaser);

            ShowAttachMarkers(true);
        }

        public void ResetOrientation()
        {
            Console.WriteLine("Laser orientation reset");
            FlippedLaser = false;
            QtInterface.Instance.SetLaserFlippedVertically(FlippedLaser);

            ShowAttachMarkers(true);
        }
        /// <summary>
        /// Requires the per-dot lists that Run creates. It rebuilds the dot grid with divisor 20
        /// and gives every dot a zero entry in each per-dot list.
        /// </summary>
        public void InitAlign()
		{
            // With H = V = 3 this gives left 2, right 8, flipped left 1 and flipped right 7.
            AttachMarkerLeftDotIndex = V - 1;
            AttachMarkerRightDotIndex = (H * V) - 1;

            AttachMarkerLeftDotIndexFlipped = 1;
            AttachMarkerRightDotIndexFlipped = (H * V) - V + 1;

            // The marker indices must be set first, because SetDots shifts DebugPoints at these
            // indices.
            SetDots(20, 20, false);

			DotMaxIntensity.Clear();
			for (int i = 0; i < AlignDots.Count; i++)
			{
				DotMaxIntensity.Add(0);
			}
			DotProgress.Clear();
			for (int i = 0; i < AlignDots.Count; i++)
			{
				DotProgress.Add(0);
			}
			AvgIntensities.Clear();
			for (int i = 0; i < AlignDots.Count; i++)
			{
				AvgIntensities.Add(new Queue<double>());
			}

            GlobalSettings.GetInstance().UseCbgs = false;
            ResetAccuracies();
		}
		/// <summary>
		/// Lays out the dots for auto correction with divisors 22 and 17 and blended edges, then
		/// makes every dot active.
		/// </summary>
		public void ShowAutoCorrection()
		{
            GlobalSettings.GetInstance().UseCbgs = true;

            QtInterface.Instance.SetDotVisible(AttachMarkerRightDotIndex, false);

            // AlignDots is rebuilt here, which also drops the in-place shifts made during the
            // physical steps.
            SetDots(22, 17, true);
            // On a disturbance the method stops before any dot is made active, and the retry view
            // is left showing.
            if (IsDisturbance()) return;

            QtInterface.Instance.ShowAlignState(AlignState.AutoCorrection);

			ActiveDots = new List<int>();
            ActiveDotsCounter = new List<int>();
			// All H*V dots start active. A dot leaves ActiveDots once its accuracy reaches the
			// threshold, and an empty list plus a Down advances the wizard.
			for (int i = 0; i < (H * V); i++)
			{
                ActiveDots.Add(i);
                ActiveDotsCounter.Add(0);
			}

			ResetAccuracies();
			// With H = V = 3 this is dot 5: ((3 - 1) / 2 + 1) * 3 - 1.
			QtInterface.Instance.SetDotVisible(((H - 1) / 2 + 1) * V - 1, true);
			QtInterface.Instance.ShowHandOnDot(((H - 1) / 2 + 1) * V - 1);
			QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
            QtInterface.Instance.SetRightAlignDot(-1);
			CurrentAlignmentThreshold = GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold;
			QtInterface.Instance.SetLaserAlignAccuracyThreshold(CurrentAlignmentThreshold);
			Console.WriteLine("All dots: " + (H*V) + " active dots size: " + ActiveDots.Count);
            QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
		}
		/// <summary>
		/// Stops the calibration controller and empties ActiveDots, so Emitter_Blob matches no
		/// blobs while the markers are removed.
		/// </summary>
		public void ShowDetachMarkers()
		{
            StartFacade.Instance.CalibController.Stop();
            ActiveDots.Clear();
			QtInterface.Instance.ShowAlignState(AlignState.DetachMarker);
			QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
            QtInterface.Instance.SetRightAlignDot(-1);
			QtInterface.Instance.ShowHandOnDot(-1);
            ResetAccuracies();
			QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
		}
        /// <summary>
        /// changed is true only when FlipOrientation or ResetOrientation redraws the markers, and
        /// in that case the calibration controller is not stopped again.
        /// </summary>
        public void ShowAttachMarkers(bool changed = false)
		{
            if (!changed)
            {
                StartFacade.Instance.CalibController.Stop();
            }
			QtInterface.Instance.ShowAlignState(AlignState.AttachMarker);

            if (!FlippedLaser)
            {
                // After InitAlign the non-flipped markers sit on dots 2 and 8 and are drawn at
                // angles 45 and -45.
                ActiveDots = new List<int>() { AttachMarkerRightDotIndex, AttachMarkerLeftDotIndex };
                QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
                QtInterface.Instance.SetRightAlignDot(-1);
                QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);

                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerLeftDotIndex, 45);
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerRightDotIndex, -45);

                if (changed)
                {
                    QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerRightDotIndexFlipped, -1);
                    QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerLeftDotIndexFlipped, -1);
                }

                // Emptied after being sent to the UI, so Emitter_Blob matches no blob during the
                // attach step.
                ActiveDots.Clear();
            }
            else
            {
                // After InitAlign the flipped markers sit on dots 1 and 7 and are drawn at angles
                // 135 and 225.
                ActiveDots = new List<int>() { AttachMarkerLeftDotIndexFlipped, AttachMarkerRightDotIndexFlipped };
                QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
                QtInterface.Instance.SetRightAlignDot(-1);
                QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);

                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerLeftDotIndexFlipped, 135);
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerRightDotIndexFlipped, 225);

                ActiveDots.Clear();
            }
		}
        /// <summary>
        /// Without flip only the right marker dot is active; with flip both flipped marker dots
        /// stay active, as in the left-dot step. The UI always receives the RightDotVisible state,
        /// also in case 4, while State keeps the value Continue set.
        /// </summary>
        public void ShowPhysicalAlignmentRightDot()
        {
            StartFacade.Instance.CalibController.Stop();
            QtInterface.Instance.ShowAlignState(AlignState.PhysicalAlignRightDotVisible);
            // Replaces the HorizontalCCW info that the invisible left step put on the left marker.
            QtInterface.Instance.ShowLaserAlignInfo(AttachMarkerLeftDotIndex, DotInfoType.None);

            if (!FlippedLaser)
            {
                QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
                QtInterface.Instance.SetRightAlignDot(-1);
                ActiveDots = new List<int>() { AttachMarkerRightDotIndex };
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerRightDotIndex, -1);
                QtInterface.Instance.SetRightAlignDot(AttachMarkerRightDotIndex);
            }
            else
            {
                ActiveDots = new List<int>() { AttachMarkerLeftDotIndexFlipped, AttachMarkerRightDotIndexFlipped };
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerLeftDotIndexFlipped, -1);
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerRightDotIndexFlipped, -1);
                QtInterface.Instance.SetLeftAlignInfoOnDot(AttachMarkerLeftDotIndexFlipped);
                QtInterface.Instance.SetRightAlignDot(AttachMarkerRightDotIndexFlipped);
            }

            CurrentAlignmentThreshold = GlobalSettings.GetInstance().LaserAlignPhysicalThreshold;

            // The vectors are changed in place, so each call to this method or to
            // ShowPhysicalAlignmentLeftDot adds the shift again until SetDots rebuilds AlignDots.
            // Without flip, dots 1 and 7 move; with flip, dots 2 and 8 move. A ShiftX of 0.01 on a
            // 1920-pixel screen moves each dot 19.2 pixels outward.
            if (FlippedLaser)
            {
                AlignDots[AttachMarkerLeftDotIndex].X -= GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
                AlignDots[AttachMarkerRightDotIndex].X += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;

                AlignDots[AttachMarkerLeftDotIndex].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
                AlignDots[AttachMarkerRightDotIndex].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
            }
            else
            {
                AlignDots[AttachMarkerLeftDotIndexFlipped].X -= GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
                AlignDots[AttachMarkerRightDotIndexFlipped].X += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;

                AlignDots[AttachMarkerLeftDotIndexFlipped].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
                AlignDots[AttachMarkerRightDotIndexFlipped].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
            }

            QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
            ResetAccuracies();
        }
		/// <summary>
		/// Shows whichever left-dot state Continue set, so it serves both case 1 and case 3; the
		/// dot setup matches ShowPhysicalAlignmentRightDot, with the left marker active.
		/// </summary>
		public void ShowPhysicalAlignmentLeftDot()
		{
            StartFacade.Instance.CalibController.Stop();
			QtInterface.Instance.ShowAlignState(State);

            if (!FlippedLaser)
            {
                QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
                QtInterface.Instance.SetRightAlignDot(-1);
                ActiveDots = new List<int>() { AttachMarkerLeftDotIndex };
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerLeftDotIndex, -1);
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerRightDotIndex, -1);
                QtInterface.Instance.SetLeftAlignInfoOnDot(AttachMarkerLeftDotIndex);
            }
            else
            {
                ActiveDots = new List<int>() { AttachMarkerLeftDotIndexFlipped, AttachMarkerRightDotIndexFlipped };
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerLeftDotIndexFlipped, -1);
                QtInterface.Instance.SetAttachMarkerAngleOnDot(AttachMarkerRightDotIndexFlipped, -1);
                QtInterface.Instance.SetLeftAlignInfoOnDot(AttachMarkerLeftDotIndexFlipped);
                QtInterface.Instance.SetRightAlignDot(AttachMarkerRightDotIndexFlipped);
            }

			CurrentAlignmentThreshold = GlobalSettings.GetInstance().LaserAlignPhysicalThreshold;

            if (FlippedLaser)
            {
                AlignDots[AttachMarkerLeftDotIndex].X -= GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
                AlignDots[AttachMarkerRightDotIndex].X += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;

                AlignDots[AttachMarkerLeftDotIndex].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
                AlignDots[AttachMarkerRightDotIndex].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
            }
            else
            {
                AlignDots[AttachMarkerLeftDotIndexFlipped].X -= GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
                AlignDots[AttachMarkerRightDotIndexFlipped].X += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;

                AlignDots[AttachMarkerLeftDotIndexFlipped].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
                AlignDots[AttachMarkerRightDotIndexFlipped].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
            }

            QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
            ResetAccuracies();

            // Only in the invisible variant are the align-info dots cleared again and a
            // HorizontalCCW hint shown on the left marker.
            if (State == AlignState.PhysicalAlignLeftDotInVisible)
            {
                QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
                QtInterface.Instance.SetRightAlignDot(-1);
                QtInterface.Instance.ShowLaserAlignInfo(AttachMarkerLeftDotIndex, DotInfoType.HorizontalCCW);
            }
		}
		/// <summary>
		/// Called from Run and from case 7; it resets the dots for the current ScreenIndex before
		/// the first screen of that laser.
		/// </summary>
		public void NextLaserRun()
		{
			InitAlign();
            if (GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
            {
                // For several lasers the multi-laser screen comes first, and Step -1 makes the
                // next Continue show the attach markers. A single laser shows them at once with
                // Step untouched, so after a fresh Run the next Continue goes to case 1.
                Step = -1;
                Console.WriteLine("Show multi laser screen");
                QtInterface.Instance.ShowMultiLaserScreen(ScreenNum, ScreenIndex, (int)QtInterface.Instance.ScreenSize.X);
            }
            else
            {
                ShowAttachMarkers();
            }
		}
		/// <summary>
		/// Starts the whole run on a worker that stays busy until IsFinished is set and then calls
		/// Dispose itself.
		/// </summary>
		public void Run()
		{
			BackgroundWorker bw = new BackgroundWorker();
			bw.DoWork += (sender, e) =>
			{
				// Subscribed before the lists exist; the initial State makes the handler ignore
				// blobs until a step sets an active state.
				Emitter.RawBlobs += Emitter_Blob;
                QtInterface.Instance.ShowLaserAlignWindow(true);
				DotMaxIntensity = new List<double>();
				DotProgress = new List<int>();
				AlignDots = new List<EVector>();
				AvgIntensities = new List<Queue<double>>();
				GlobalSettings.GetInstance().IsAlignProgress = true;
				Emitter.UpdateEngineParams(true);

                // The current mode is kept so that Dispose can restore it.
                ModeBuffer = Emitter.LCMode;
                if(ModeBuffer != LaserCurtainMode.HT4)
                   Emitter.LCMode = LaserCurtainMode.HT4;
				NextLaserRun();

				IsDisposed = false;
				IsFinished = false;
				// Polls every 10 ms; IsFinished is set by the default case of Continue, by a
				// single laser's case 7, or by an outside call to Dispose.
				while (!IsFinished)
					Thread.Sleep(10);
				Dispose();
			};
			bw.RunWorkerAsync();
		}
		/// <summary>
		/// May be called from outside or from the loop in Run. IsFinished and UseCbgs are set on
		/// every call, and the rest runs once per Run.
		/// </summary>
		public void Dispose()
		{
			IsFinished = true;
            GlobalSettings.GetInstance().UseCbgs = true;
			if (!IsDisposed)
			{
				IsDisposed = true;
                QtInterface.Instance.IsLoadedLaserUI = false;
                GlobalSettings.GetInstance().IsAlignProgress = false;
				Emitter.UpdateEngineParams(true);
                Console.WriteLine("Dispose laser alignment");
                QtInterface.Instance.SetLaserFlippedVertically(false);
				QtInterface.Instance.ShowLaserAlignRetryCancelView(false);
				Emitter.LCMode = ModeBuffer;
                // Waits 70 ms in seven steps after restoring the mode, before the blob handler is
                // removed.
                for (int i = 0; i < 7; i++)
                {
                    Thread.Sleep(10);
                }
				Emitter.RawBlobs -= Emitter_Blob;
                // The calibration controller, stopped by the marker and physical steps, restarts
                // only when a calibration exists and the screen counts as calibrated.
                if (Emitter.Calibration != null && QtInterface.Instance.IsCalibrated)
                    StartFacade.Instance.CalibController.Start();
                Emitter.SaveCalibration((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
				QtInterface.Instance.ShowLaserAlignWindow(false);
                QtInterface.Instance.IsLoadedLaserUI = true;
			}
		}
		/// <summary>
		/// Clears the accuracy and the green state for every index in AlignDots, so it needs the
		/// list that Run creates.
		/// </summary>
		private void ResetAccuracies()
		{
			for (int i = 0; i < AlignDots.Count; i++)
			{
				QtInterface.Instance.SetLaserAlignAccuracy(0, i);
				QtInterface.Instance.SetGreenDot(false, i);
			}
		}

		private void SetDots()
		{
            SetDots(DefaultMargin, DefaultMargin, false);
        }
		/// <summary>
		/// Splits the screen width by ScreenNum and places the H×V grid inside the current laser's
		/// segment; marginx and marginy are divisors, not pixels.
		/// </summary>
		private void SetDots(double marginx, double marginy, bool blended)
		{
			// For a 1920×1080 single-laser screen with divisors of 20, MarginX is 96 and MarginY
			// is 54.
			MarginX = QtInterface.Instance.ScreenSize.X / ScreenNum / marginx;
			MarginY = QtInterface.Instance.ScreenSize.Y / marginy;

            if (GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
            {
                // With two lasers on 3840 pixels and divisor 20, ScreenIndex 0 gets a left margin
                // of 96 and a right margin of 96 + 1920 = 2016, which keeps the grid in the left
                // half; ScreenIndex 1 gets the mirror values.
                MarginXRight = MarginX + (ScreenNum - ScreenIndex - 1) * (QtInterface.Instance.ScreenSize.X / ScreenNum);
                MarginXLeft = MarginX + (ScreenIndex) * (QtInterface.Instance.ScreenSize.X / ScreenNum);

                // When blended, each outer laser sets the margin facing its neighbour to exactly
                // one segment width, 1920 in that example; middle lasers keep both insets.
                if (blended)
                {
                    if (ScreenIndex == 0)
                    {
                        MarginXRight = (QtInterface.Instance.ScreenSize.X / ScreenNum);
                    }
                    else if(ScreenIndex == (ScreenNum - 1))
                    {
                        MarginXLeft = (QtInterface.Instance.ScreenSize.X / ScreenNum);
                    }
                }
            }
            else
            {
                MarginXLeft = MarginX;
                MarginXRight = MarginX;
            }

            AlignDots = CalibrationPointsHelper.CalcVerticesNormal(H, V, MarginXLeft, MarginXRight, MarginY, 0, 0, QtInterface.Instance.ScreenSize.X, QtInterface.Instance.ScreenSize.Y); 
            
            DebugPoints = new List<EVector>();

            foreach(var dot in AlignDots){
                DebugPoints.Add(dot.Clone);
            }

            // Only the non-flipped marker dots are shifted for this view, whatever the
            // orientation.
            DebugPoints[AttachMarkerLeftDotIndex].X -= GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
            DebugPoints[AttachMarkerRightDotIndex].X += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;

            DebugPoints[AttachMarkerLeftDotIndex].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
            DebugPoints[AttachMarkerRightDotIndex].Y += GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;

            // The valid radius goes to the UI in pixels; while DotValidRadius is 0 it is 0.
            QtInterface.Instance.SetLaserAlignDots(AlignDots, DebugPoints, DotValidRadius * QtInterface.Instance.ScreenSize.Y);
		}

		public void SetDotDistance(LaserDistance closeness)
		{

		}

		/// <summary>
		/// Picks entry 0, 1 or 2 of PhysicalAlignmentDotShift and ParallaxSkipFactors for Even,
		/// Moderate or Uneven; any other value uses entry 0. Exceptions are logged and the values
		/// keep their previous state.
		/// </summary>
		public void SetSurfaceFlatness(SurfaceFlatness flatness)
		{
            try
            {
                // With fewer than three configured shifts nothing changes.
                if (GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Count >= 3)
                {
                    int i = 0;
                    switch (flatness)
                    {
                        case SurfaceFlatness.Even:
                            i = 0;
                            break;
                        case SurfaceFlatness.Moderate:
                            i = 1;
                            break;
                        case SurfaceFlatness.Uneven:
                            i = 2;
                            break;
                    }

                    // The values are taken in their enumeration order, so the order of the
                    // setting's entries decides which flatness gets which radius.
                    DotValidRadius = GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Values.ToArray<double>()[i];
                    GlobalSettings.GetInstance().ParallaxSkipFactor = GlobalSettings.GetInstance().ParallaxSkipFactors[i];

                    QtInterface.Instance.SetLaserAlignDots(AlignDots, DebugPoints, DotValidRadius * QtInterface.Instance.ScreenSize.Y);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
		}

        /// <summary>
        /// Clears the laser-UI flag for the duration of the check and sets it again on both
        /// outcomes; a null checker counts as no disturbance, and a disturbance shows the
        /// retry/cancel view.
        /// </summary>
        private bool IsDisturbance()
        {
            QtInterface.Instance.IsLoadedLaserUI = false;
            if (DistCheck != null && DistCheck.CheckIsDisturbanceOnScreen())
            {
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
        /// Handles each raw blob frame in two passes. The first pass covers frames without blobs.
        /// The second matches each blob to the nearest active dot and updates colour, progress and,
        /// in auto correction, the finger shifts.
        /// </summary>
        private void Emitter_Blob(object sender, BlobEventArgs args)
		{
			try
			{
				// In the two visible states an empty frame clears the active dot's green at once,
				// with no frame wait.
				if ((State == AlignState.PhysicalAlignLeftDotVisible || State == AlignState.PhysicalAlignRightDotVisible) && (args == null || args.BlobList == null || args.BlobList.Count <= 0))
				{
					QtInterface.Instance.SetGreenDot(false, ActiveDots[0]);
				}
                else
                    if ((State == AlignState.PhysicalAlignLeftDotInVisible) && (args.BlobList.Count <= 0))
                    {
                        ///////////////////// This piece made green dot if no blob was found several frames in a row //////
                        if (PhysicalAlignLeftDotSeen)
                        {
                            // Counter trace: starting from 0, empty frames take it to -1, -2 and
                            // so on; on the eighth it reaches -8, which is below -7, and the dot
                            // turns green. Nothing is counted until the left dot has been seen.
                            if (FrameWaitBeforeChangingColour > 0) FrameWaitBeforeChangingColour = 0;
                            FrameWaitBeforeChangingColour--;
                            if (FrameWaitBeforeChangingColour < -MaxFrameWaitBeforeChangingColour) QtInterface.Instance.SetGreenDot(true, ActiveDots[0]);
                        }
                        FrameWithoutActiveBlob = true;
                    }
                    else
                        if ((State == AlignState.PhysicalAlignRightDotVisibleLast) && (args.BlobList.Count <= 0))
                        {
                            ///////////////////// This piece made blue dot if no blob was found several frames in a row //////
                            FrameWithoutActiveBlob = true;
                            // Same count as in the invisible state, but here the eighth empty
                            // frame removes the green.
                            if (FrameWaitBeforeChangingColour > 0) FrameWaitBeforeChangingColour = 0;
                            FrameWaitBeforeChangingColour--;
                            if (FrameWaitBeforeChangingColour < -MaxFrameWaitBeforeChangingColour) QtInterface.Instance.SetGreenDot(false, ActiveDots[0]);
                        }
			}
			catch (Exception e)
			{
                Console.WriteLine("[EyeRIS Laser Alignment]");
				Console.WriteLine(e.Message);
				Console.WriteLine(e.StackTrace);
			}

            // Reset before the scan; a match on the active dot clears it, and if none does, the
            // block after the loop counts the frame as missed.
            FrameWithoutActiveBlob = true;

			try
			{
				if ((State == AlignState.AutoCorrection || State == AlignState.PhysicalAlignLeftDotVisible || State == AlignState.PhysicalAlignRightDotVisible 
                    || State == AlignState.PhysicalAlignLeftDotInVisible || State == AlignState.PhysicalAlignRightDotVisibleLast) 
                     && args != null && args.BlobList != null && args.BlobList.Count > 0 && AlignDots.Count > 0)
				{
					for (int j = 0; j < args.BlobList.Count; j++)
					{
						Blob blob = args.BlobList[j];


						EVector nearestDot = null;
						int dotIndex = -1;
                        int activeIndex = -1;

                        // When all dots are done, the next Down advances the wizard from auto
                        // correction, once: the state is left at once.
                        if (ActiveDots.Count == 0 && State == AlignState.AutoCorrection)
                        {
                            if (blob.Action == BlobAction.Down)
                            {
                                State = AlignState.None;
                                Thread.Sleep(200);
                                Continue();
                                ResetAccuracies();
                            }
                        }

                        // A blob is matched only while dots are active and its filtered center
                        // passes IsPointInside with 5 on its own sensor's calibration.
                        if (ActiveDots.Count > 0 && Emitter.GetCalibration(blob.SensorID).IsPointInside(blob.FilteredCenter, 5))
						{
							// The far sentinel makes the first valid active dot the initial
							// nearest. Indices beyond AlignDots are skipped; if all are skipped,
							// dotIndex stays -1 and the progress code below does not run.
							nearestDot = new EVector(9999.0, 9999.0);
							for (int k = 0; k < ActiveDots.Count; k++)
							{
								if (ActiveDots[k] < AlignDots.Count)
								{
									EVector candidate = AlignDots[ActiveDots[k]];
									if ((blob.FilteredCenter - candidate).Length < (blob.FilteredCenter - nearestDot).Length)
									{
										nearestDot = candidate;
										dotIndex = ActiveDots[k];
										activeIndex = k;
									}
								}
							}
               
                            // A near match on ActiveDots[0] turns that dot green at once and
                            // extends the run of found frames. The break then ends the scan of
                            // this frame's blobs, so the progress code below is not reached for
                            // the matching blob.
                            if (State == AlignState.PhysicalAlignLeftDotVisible || State == AlignState.PhysicalAlignRightDotVisible)
                            {
                                if ((blob.FilteredCenter - nearestDot).Length < MaxDistance)
                                {
                                    if (dotIndex == ActiveDots[0])
                                    {
                                        QtInterface.Instance.SetGreenDot(true, dotIndex);
                                        FrameWithoutActiveBlob = false;
                                        if (FrameWaitBeforeChangingColour < 0) FrameWaitBeforeChangingColour = 0;
                                        FrameWaitBeforeChangingColour++;
                                        break;
                                    }
                                }
                                else
                                {
                                    // A far blob clears the green only after more than seven
                                    // missed frames.
                                    if (FrameWaitBeforeChangingColour < -MaxFrameWaitBeforeChangingColour)
                                        QtInterface.Instance.SetGreenDot(false, dotIndex);
                                }
                            }

                            if (State == AlignState.PhysicalAlignLeftDotInVisible)
                            {
                                if ((blob.FilteredCenter - nearestDot).Length < MaxDistance && dotIndex == ActiveDots[0])
                                {
                                    // The left dot counts as seen from the fifth consecutive found
                                    // frame: the counter is checked before it is raised, so it
                                    // must already be 4.
                                    if (FrameWaitBeforeChangingColour > 3) PhysicalAlignLeftDotSeen = true;
                                    QtInterface.Instance.SetGreenDot(false, ActiveDots[0]);
                                    FrameWithoutActiveBlob = false;
                                    if (FrameWaitBeforeChangingColour < 0) FrameWaitBeforeChangingColour = 0;
                                    FrameWaitBeforeChangingColour++;
                                    break;
                                }
                                // Once the left dot has been seen, a far blob also turns it green
                                // after more than seven missed frames.
                                if (PhysicalAlignLeftDotSeen)
                                {
                                    if (FrameWaitBeforeChangingColour < -MaxFrameWaitBeforeChangingColour)
                                        QtInterface.Instance.SetGreenDot(true, ActiveDots[0]);
                                }
                            }

                            if (State == AlignState.PhysicalAlignRightDotVisibleLast)
                            {
                                // The dot turns green on the eighth consecutive found frame, when
                                // the counter goes from 7 to 8; a far blob clears the green after
                                // more than seven missed frames.
                                if ((blob.FilteredCenter - nearestDot).Length < MaxDistance && dotIndex == ActiveDots[0])
                                {
                                    FrameWithoutActiveBlob = false;
                                    if (FrameWaitBeforeChangingColour < 0) FrameWaitBeforeChangingColour = 0;
                                    FrameWaitBeforeChangingColour++;
                                    if (FrameWaitBeforeChangingColour > MaxFrameWaitBeforeChangingColour)
                                        QtInterface.Instance.SetGreenDot(true, dotIndex);
                                    break;
                                }
                                if (FrameWaitBeforeChangingColour < -MaxFrameWaitBeforeChangingColour)
                                    QtInterface.Instance.SetGreenDot(false, dotIndex);
                            }

                            if (dotIndex >= 0 && activeIndex >= 0)
                            {
                                double distance = (blob.FilteredCenter - nearestDot).Length;
                                // Outside auto correction the target is a ring around the dot,
                                // because the expected shift in pixels is subtracted. A shift of
                                // 0.05 on a 1080-pixel height is 54, so a blob 60 pixels away
                                // gives a distance of 6.
                                if (State != AlignState.AutoCorrection)
                                    distance = Math.Abs(distance - GlobalSettings.GetInstance().PhysicalAlignmentDotShift[SelectedDotShift] * QtInterface.Instance.ScreenSize.Y);

                                if (distance < MaxDistance)
                                {
                                    // For example, with MaxDistance 240 and distance 60,
                                    // closeness = 1 - 0.25 = 0.75, which gives a progress of 75.
                                    double ratio = distance / MaxDistance;
                                    double closeness;
                                    if (ratio > 1.0)
                                    {
                                        closeness = 1.0;
                                    }
                                    else
                                    {
                                        closeness = 1.0 - ratio;
                                    }
                                    DotProgress[dotIndex] = (int)(closeness * 100.0);
                                    double avgIntensity;
                                    // The average uses the samples queued before this blob is
                                    // added, and only that average can raise DotMaxIntensity.
                                    if (AvgIntensities[dotIndex].Count > 0)
                                    {
                                        avgIntensity = AvgIntensities[dotIndex].Average();
                                        if (avgIntensity > DotMaxIntensity[dotIndex])
                                        {
                                            DotMaxIntensity[dotIndex] = avgIntensity;
                                        }
                                    }
                                    // Keeps the window at no more than 61 samples.
                                    if (AvgIntensities[dotIndex].Count > 60)
                                    {
                                        AvgIntensities[dotIndex].Dequeue();
                                    }
                                    AvgIntensities[dotIndex].Enqueue(blob.Intensity);

                                    if (State == AlignState.AutoCorrection)
                                    {
                                        // Below the threshold, each frame nudges this dot's finger
                                        // shift by AutoCorrectionSteps toward the dot. An axis
                                        // within 1 pixel gets no step. Once closeness reaches the
                                        // threshold, the dot is removed from ActiveDots and shown
                                        // as 100.
                                        if (closeness < GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold / 100.0)
                                        {
                                            List<double> xShifts = Emitter.GetCalibration(blob.SensorID).FingerXShift;
                                            List<double> yShifts = Emitter.GetCalibration(blob.SensorID).FingerYShift;

                                            double stepX = GlobalSettings.GetInstance().AutoCorrectionSteps;
                                            double stepY = GlobalSettings.GetInstance().AutoCorrectionSteps;

                                            if (Math.Abs(nearestDot.Y - blob.FilteredCenter.Y) < 1) stepY = 0;
                                            if (Math.Abs(nearestDot.X - blob.FilteredCenter.X) < 1) stepX = 0;

                                            // Worked step with AutoCorrectionSteps 0.5, dot (960,
                                            // 540) and blob (970, 538): dot.X is smaller than
                                            // blob.X, so stepX becomes -0.5; dot.Y is larger than
                                            // blob.Y, so stepY stays +0.5.
                                            if (nearestDot.X < blob.FilteredCenter.X) stepX *= -1;
                                            if (nearestDot.Y < blob.FilteredCenter.Y) stepY *= -1;

                                            if (xShifts.Count > dotIndex)
                                                xShifts[dotIndex] += stepX;
                                            if (yShifts.Count > dotIndex)
                                                yShifts[dotIndex] += stepY;

                                            // The updated lists are written back and sent to the
                                            // engine for the blob's sensor only.
                                            Emitter.GetCalibration(blob.SensorID).FingerXShift = xShifts;
                                            Emitter.GetCalibration(blob.SensorID).FingerYShift = yShifts;

                                            Emitter.UpdateEngineParams(true, blob.SensorID);


                                            QtInterface.Instance.SetLaserAlignAccuracy((int)(closeness * 100.0), dotIndex, blob.FilteredCenter);
                                            string text = "";
                                            int shiftIndex = 0;
                                            // The debug text lays the shifts out as a square grid
                                            // whose side is the square root of the count, 3×3 for
                                            // 9 shifts, with X/Y pairs and rows separated by
                                            // semicolons.
                                            for (int ii = 0; ii < Math.Sqrt(xShifts.Count); ii++)
                                            {
                                                for (int jj = 0; jj < Math.Sqrt(xShifts.Count); jj++)
                                                {
                                                    text = text + xShifts[shiftIndex] + "/" + yShifts[shiftIndex] + "  ";
                                                    shiftIndex++;
                                                }
                                                text += "    ;    ";
                                            }
                                            QtInterface.Instance.SetLaserAlignDebugText(text);
                                        }
                                        else
                                        {
                                            // activeIndex is the position within ActiveDots, not
                                            // the dot index, so RemoveAt drops exactly the matched
                                            // dot.
                                            ActiveDots.RemoveAt(activeIndex);
                                            QtInterface.Instance.SetLaserAlignAccuracy(100, dotIndex);
                                            QtInterface.Instance.ShowHandOnDots(null);
                                        }
                                    }
                                    else
                                    {
                                        int progress = (int)(closeness * 100.0);
                                        // Intensity can only lower physical progress, and only
                                        // when progress is above 30. A DotMaxIntensity of 500
                                        // gives a reference of 400; an average of 300 then gives
                                        // 75, so a distance progress of 90 drops to 75, while an
                                        // average of 450 is capped at 100 and changes nothing.
                                        if (GlobalSettings.GetInstance().UseIntensityInPhysicalAlign && progress > 30 && AvgIntensities[dotIndex].Count > 0)
                                        {
                                            int intensityProgress = (int)(AvgIntensities[dotIndex].Average() / (DotMaxIntensity[dotIndex] * 0.8) * 100.0);
                                            if (intensityProgress > 100)
                                            {
                                                intensityProgress = 100;
                                            }
                                            if (intensityProgress < progress)
                                            {
                                                progress = intensityProgress;
                                                DotProgress[dotIndex] = progress;
                                            }
                                        }
                                        QtInterface.Instance.SetLaserAlignDotIntensity(blob.Intensity, DotMaxIntensity[dotIndex], dotIndex);
                                        QtInterface.Instance.ShowHandOnDots(null);
                                    }
                                }
                            }
						}
					}

                    ///////////////////// This piece counts frames in which the active dot's blob was not found //////
                    if ((State == AlignState.PhysicalAlignRightDotVisibleLast || State == AlignState.PhysicalAlignLeftDotInVisible
                       || State == AlignState.PhysicalAlignLeftDotVisible || State == AlignState.PhysicalAlignRightDotVisible) && FrameWithoutActiveBlob)
                    {
                        // Only non-empty frames reach this point, so an empty frame is counted
                        // once, in the first pass.
                        if (FrameWaitBeforeChangingColour > 0) FrameWaitBeforeChangingColour = 0;
                        FrameWaitBeforeChangingColour--;                        
                    }
				}
			}
			catch (Exception e)
			{
                Console.WriteLine("[EyeRIS Laser Alignment]");
                Console.WriteLine(e.Message);
				Console.WriteLine(e.StackTrace);
			}
		}
	}
}
