/*
 * Runs a step-by-step laser alignment session, one laser at a time. Run subscribes to the
 * emitter's raw blobs, forces LASER mode and waits on a background thread until IsFinished is set;
 * Dispose then restores the mode and saves the calibration. Continue advances a Step counter
 * through the red laser, vertical, horizontal check, horizontal and auto correction views. Each
 * view picks the active dots and sets State, and some rebuild the 3 by 3 grid of alignment dots
 * through SetDots. Emitter_Blob reads State to score touches against the nearest active dot, and
 * in the horizontal check and auto correction states it calls Continue itself once the step is
 * met. With multiple lasers the whole sequence repeats for each ScreenIndex before a final step
 * ends the session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

using TELVAREN.Tools.Maths;
using log4net;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Controller;

namespace TELVAREN.EyeRIS.UI.Facades
{
    /// <summary>
    /// Wrapper for the alignment with traditional projector based EyeRIS system.
    /// </summary>
    public class LaserAlignmentFacadeTelvarenSingleLaser: ILaserAlignmentFacade
    {
       /// <summary>
       /// Shared log4net logger for every instance; step progress is written here, while caught
       /// exceptions go to the console.
       /// </summary>
       protected static readonly ILog log = LogManager.GetLogger(typeof(LaserAlignmentFacadeTelvarenSingleLaser));

        /// <summary>
        /// Capture radius for scoring: a touch only counts when its distance, as Emitter_Blob
        /// measures it, is below one twelfth of the screen height; with a height of 1080 that is
        /// 90.
        /// </summary>
        private double MaxDistance = QtInterface.Instance.ScreenSize.Y / 12;
        /// <summary>
        /// Laser curtain mode found when Run starts, kept so Dispose can put it back after LASER
        /// mode was forced.
        /// </summary>
        private LaserCurtainMode ModeBuffer = LaserCurtainMode.Finger;
        private IBlobEmitter Emitter;
        /// <summary>
        /// Dot positions as last built by SetDots; indices into this list serve as dot ids
        /// throughout, in ActiveDots, DotProgress and the UI calls.
        /// </summary>
        private IList<EVector> AlignDots;
        /// <summary>
        /// Dot ids the current step still scores; auto correction removes an id once its dot meets
        /// the threshold, and the blob handler ignores ids past the end of AlignDots.
        /// </summary>
        private List<int> ActiveDots;
        private List<int> DotProgress;
        /// <summary>
        /// Copies of AlignDots handed to the UI with them, with dots 2 and 8 moved by the
        /// configured physical alignment shift.
        /// </summary>
        private IList<EVector> DebugPoints;
        private List<List<int>> Accuracies;
        /// <summary>
        /// Continue increments this before dispatching, so it is set to -1 wherever the next
        /// Continue must show step 0.
        /// </summary>
        private int Step = 0;
        /// <summary>
        /// Dots compared in the horizontal check, which sets them to 2 and 8; the better one ends
        /// up in HorizontalAlignDotIdx for the horizontal step, and equal values make that step
        /// show its right-hand variant.
        /// </summary>
        private int HorizontalAlignDotIdx = 2;
        private int HorizontalAlignDotIdx2 = 6;
        /// <summary>
        /// Threshold last pushed to the UI, taken from the physical or the auto correction setting
        /// depending on the step.
        /// </summary>
        private int CurrentAlignmentThreshold;
        /// <summary>
        /// A 3 by 3 grid, so nine dots; the constructor also sizes each sensor's FingerTouchShift
        /// from H*V.
        /// </summary>
        private int H = 3, V = 3;
        private double MarginXLeft, MarginXRight, MarginY, MarginX;
        private bool FlippedLaser = false;
        /// <summary>
        /// Phase the blob handler reads to decide how to score a touch; set to None when a step is
        /// done so late blobs are ignored until the next view sets it.
        /// </summary>
        private AlignState State = AlignState.None;
        /// <summary>
        /// Number of lasers to align: SensorNum when MultipleLasers is set, otherwise one. SetDots
        /// divides the screen width by it.
        /// </summary>
        private int ScreenNum = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().MultipleLasers ? EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().SensorNum : 1;
        /// <summary>
        /// Laser being aligned, 0 to ScreenNum - 1; blobs whose sensor's ShiftXRatio differs from
        /// it are skipped.
        /// </summary>
        private int ScreenIndex = 0;
        private double DefaultMargin = 10;
        /// <summary>
        /// Starts true, so a Dispose before Run only sets IsFinished; Run clears it.
        /// </summary>
        private bool IsDisposed = true;
        /// <summary>
        /// Polled by Run's worker every 10 ms; setting it true ends the session and leads to
        /// Dispose.
        /// </summary>
        private bool IsFinished = false;
        private DisturbanceChecker DistCheck;
        /// <summary>
        /// Ring radius as a fraction of the screen height, chosen by SetSurfaceFlatness and
        /// multiplied by ScreenSize.Y wherever it is used.
        /// </summary>
        private double DotValidRadius;

	/// <summary>
	/// Horizontal check running sums of per-sample accuracy (0 to 1) and sample counts for the left
	/// and right dot; each count stops at 100 and all four reset once both are full.
	/// </summary>
	private double LeftAcc=0;
	private double RightAcc=0;
	private int AccumulatedCountLeft=0;
	private int AccumulatedCountRight=0;


      /// <summary>
      /// Initialize the facade.
      /// </summary>
      /// <param name="emitter">Communication object to EyeRIS facade to use.</param>
      /// <param name="con">Communication object to EyeRIS facade used for Controller.</param>
      public LaserAlignmentFacadeTelvarenSingleLaser(IBlobEmitter emitter, IController con) 
      {
          // The toolbar hidden here is shown again by Run's worker after Dispose.
          UI.Helper.SDKHelper.HideIntelliSpaceAnnotationToolbar();
          Thread.Sleep(10);
          log.Info("Init LaserAlignmentFacade - start");
         // Checker sized to the full screen, consulted by IsDisturbance before auto correction and
         // before the session finishes.
         DistCheck = new DisturbanceChecker(emitter, (int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
         Emitter = emitter;
         
           // Covers every sensor, not just the one ScreenIndex points to, so all lasers start from
           // zeroed touch shifts.
           for (int i = 0; i < EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().SensorNum; i++)
           {
               // A sensor without a calibration is skipped. Each sensor's FingerTouchShift is
               // reset to H*V zero vectors, one for each alignment dot.
               if(Emitter.GetCalibration(i) != null)
               {	
                   Emitter.GetCalibration(i).FingerTouchShift.Clear();
                   for (int x = 0; x < H * V; x++)
                   {
                       Emitter.GetCalibration(i).FingerTouchShift.Add(new EVector());
                   }
                   // Pushes the cleared shifts to the engine for sensor i right away.
                   Emitter.UpdateEngineParams(true, i);
               }

           }
         log.Info("Init LaserAlignmentFacade - done");
      }

       /// <summary>
       /// Go to next alignment step
       /// </summary>
      public void Continue()
      {
         // The work runs on a BackgroundWorker so callers, including the blob handler, return at
         // once while the next view is built on another thread.
         BackgroundWorker bgw=new BackgroundWorker();
         bgw.DoWork+=delegate
         {
            Emitter.IsSwapBlobIds = true;
            // Incremented first: Step -1 leads to case 0, the red laser view, and so on up to case
            // 4, auto correction.
            Step++;
            switch (Step)
            {
               case 0:
                  ShowPhysicalAlignmentRedLaser();
                  break;
               case 1:
                  ShowPhysicalAlignmentVertical();
                  break;
               case 2:
                  ShowPhysicalAlignHorizontalCheck();
                  break;
               case 3:
                  ShowPhysicalAlignHorizontal();
                  break;
               case 4:
                  ShowAutoCorrection();
                  break;
               case 5:
                  // Lasers remain: clears the active dots, moves ScreenIndex on and restarts at
                  // step -1 through NextLaserRun, which rebuilds the dots for the new index. With
                  // ScreenNum 2 this runs once, from index 0 to 1; at index 1 the else branch is
                  // taken.
                  if (EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().MultipleLasers && ScreenIndex < ScreenNum - 1)
                  {
                     ActiveDots.Clear();
                     QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);

                     ScreenIndex++;
                     Console.WriteLine("Running for "+ScreenIndex+" of laser "+ScreenNum) ;
                     State = AlignState.None;
                     Step = -1;
                     NextLaserRun();
                  }
                  else
                  {
                     // Last laser done. With several lasers the UI asks to switch all lasers on
                     // and a later Continue reaches case 6; with one laser the session finishes
                     // here.
                     if (EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
                     {
                        ResetAccuracies();
                        QtInterface.Instance.ShowHandOnDots(null);
                        QtInterface.Instance.SetActiveLaserAlignDots(null);
                        QtInterface.Instance.ShowAlignState(AlignState.SwitchOnAllLasers);
                     }
                     else {
                        Thread.Sleep(300);
                        // A disturbance leaves IsFinished false with the retry view shown, so the
                        // session stays open for Retry or Dispose.
                        if (IsDisturbance())
                            return;
                            IsFinished = true;
			}
                  }
                  
                  break;
                  // Final step of a multi-laser session: the same disturbance check as the
                  // single-laser finish, then ends Run's wait loop.
                  case 6:
                    Thread.Sleep(300);
                    if (IsDisturbance())
                        return;
                    IsFinished = true;
                    break;
            }
         };
         bgw.RunWorkerAsync();
      }

      /// <summary>
      /// Hides the retry view and restarts the current laser from the red laser step, since Step -1
      /// then Continue gives case 0; ScreenIndex is left as it is.
      /// </summary>
      public void Retry()
      {
         log.Info("LaserAlignmentFacade - retry");
         QtInterface.Instance.ShowLaserAlignRetryCancelView(false);
         Step = -1;
         Continue();
      }

       /// <summary>
       /// Flip the orientation of the laser between "normal" and "flipped"
       /// </summary>
      public void FlipOrientation()
      {
         FlippedLaser = !FlippedLaser;
      }

       /// <summary>
       /// Sets the orientation of the laser to be "normal" between "normal" and "flipped"
       /// </summary>
      public void ResetOrientation()
      {
         FlippedLaser = false;
      }

       /// <summary>
       /// Initialize the align progress.
       /// </summary>
       public void InitAlign()
      {
         // Flatness Even first, so DotValidRadius and the parallax skip factor start from the
         // first configured entry; SetSurfaceFlatness pushes the existing AlignDots to the UI
         // before SetDots rebuilds them.
         SetSurfaceFlatness(SurfaceFlatness.Even);
         SetDots();
         // One entry per dot, so DotProgress[nearestId] in the blob handler stays in range; Run
         // must have created these lists first.
         DotProgress.Clear();
         for (int i = 0; i < AlignDots.Count; i++)
            DotProgress.Add(0);

         Accuracies.Clear();
         for (int i = 0; i < AlignDots.Count; i++)
            Accuracies.Add(new List<int>());

         // Zeroes the accuracy shown on every dot.
         ResetAccuracies();
      }

       /// <summary>
       /// Set the distance of the dots, depending on the scene surface structure
       /// </summary>
       /// <param name="closeness">Distance of the dots.</param>
      public void SetDotDistance(LaserDistance closeness)
      {
         // The chosen value is the vertical divisor, MarginY = ScreenSize.Y / MarginDot: with a
         // height of 1080 that is 108 by default, 216 for Medium and 360 for Close. The horizontal
         // divisor stays DefaultMargin.
         double MarginDot=0;
         switch (closeness)
         {
            case LaserDistance.Medium:
               MarginDot= 5;
               break;
            case LaserDistance.Close:
               MarginDot= 3;
               break;
            default:
               MarginDot = DefaultMargin;
               break;
         }
         SetDots(DefaultMargin, MarginDot, false);
 
         // Refreshes the vertical view only when it is current, so the new positions show without
         // changing step.
         if (State == AlignState.PhysicalAlignOneDot_VerticalAlign) ShowPhysicalAlignmentVertical();
      }

      /// <summary>
      /// Maps the flatness level to index 0, 1 or 2, which selects both the ring radius and the
      /// parallax skip factor, then pushes the dots to the UI.
      /// </summary>
      public void SetSurfaceFlatness(SurfaceFlatness flatness)
      {
            try
            {
                // Needs one entry per flatness level; with fewer than three nothing changes and
                // the previous radius stays.
                if (EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Count >= 3)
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
                    // Picked by position in the Values sequence, so the order of the configured
                    // entries decides which shift belongs to Even, Moderate and Uneven.
                    DotValidRadius = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().PhysicalAlignmentDotShift.Values.ToArray()[index];
                    EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().ParallaxSkipFactor = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().ParallaxSkipFactors[index];
                    // Radius passed to the UI in pixels: a fraction of 0.05 on a height of 1080
                    // gives 54.
                    QtInterface.Instance.SetLaserAlignDots(AlignDots, DebugPoints, DotValidRadius * QtInterface.Instance.ScreenSize.Y);
                    if (State == AlignState.PhysicalAlignOneDot_VerticalAlign) ShowPhysicalAlignmentVertical();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are printed and swallowed, so the calling step goes on with the old
                // settings.
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
      }
    /// <summary>
    /// AutoCorrection
    /// </summary>
      public void ShowAutoCorrection()
      {
          // Continue sets blob id swapping on for every step; auto correction turns it off.
          Emitter.IsSwapBlobIds = false;
         log.Info("LaserAlignmentFacade ShowAutoCorrection - start");
         // Dot 8 is hidden, and the blended grid uses a twelfth of this laser's share of the width
         // and a tenth of the height as margins.
         QtInterface.Instance.SetDotVisible(8, false);
         SetDots(12, 10, true);
         State = AlignState.AutoCorrection;
         // On a disturbance the retry view is shown and no dots are activated; State is already
         // AutoCorrection at that point.
         if (IsDisturbance()) return;
         // All nine dots start active; the blob handler removes each one as its touch reaches the
         // threshold, and once the list is empty the next lift moves on.
         ActiveDots = new List<int> { 0,1,2,3,4,5,6,7,8 };
         foreach (int active in ActiveDots)
         {
            QtInterface.Instance.ShowLaserAlignInfo(active, DotInfoType.None);
            QtInterface.Instance.SetCustomAccuracyText(active, "");
         }
         ResetAccuracies();
         QtInterface.Instance.ShowHandOnDot(5);
         QtInterface.Instance.SetLeftAlignInfoOnDot(-1);
         QtInterface.Instance.SetRightAlignDot(-1);
         // The threshold is a percentage; the handler compares acc with it divided by 100.
         CurrentAlignmentThreshold = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold;
         QtInterface.Instance.SetLaserAlignAccuracyThreshold(CurrentAlignmentThreshold);
         QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
         QtInterface.Instance.ShowAlignState(AlignState.AutoCorrectionOneDot);
         log.Info("LaserAlignmentFacade ShowAutoCorrection - done");
      }

      /// <summary>
      /// Shows the laser while aligned herizontally
      /// </summary>
      /// <param name="closer">should be set to false</param>
      public void ShowPhysicalAlignHorizontalCheck(bool closer = false)
      {
         log.Info("LaserAlignmentFacade ShowPhysicalAlignHorizontalOff - start");
         // Unblended grid with margins of a sixth of this laser's share of the width and a third
         // of the height.
         SetDots(6, 3, false);
         QtInterface.Instance.ShowHandOnDots(null);
         // Clears the accuracy left on dot 5 by the vertical step.
         QtInterface.Instance.SetLaserAlignAccuracy(0, 5);

         HorizontalAlignDotIdx = 2;
	 QtInterface.Instance.ShowHandOnDot(HorizontalAlignDotIdx, false);
	 // The second candidate becomes 8 here, overriding the field's starting value of 6; the blob
	 // handler then collects 100 samples on each of dots 2 and 8.
	 HorizontalAlignDotIdx2 = 8;

	 // Both dots get a hand.
	 QtInterface.Instance.ShowHandOnDots(new List<int> { HorizontalAlignDotIdx, HorizontalAlignDotIdx2 }, false);
         ActiveDots = new List<int> { HorizontalAlignDotIdx,HorizontalAlignDotIdx2 };
         QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
         QtInterface.Instance.SetLaserAlignAccuracy(0, HorizontalAlignDotIdx);
	 QtInterface.Instance.SetLaserAlignAccuracy(0, HorizontalAlignDotIdx2);

         QtInterface.Instance.SetCustomAccuracyText(HorizontalAlignDotIdx, "");
         // In this state the blob handler advances by itself once both dots hold 100 samples.
         State = AlignState.PhysicalAlignOneDot_HorizontalCheck;
         QtInterface.Instance.ShowAlignState(State);
         log.Info("LaserAlignmentFacade ShowPhysicalAlignHorizontal - done");
      }

       /// <summary>
       /// Shows the laser while aligned herizontally
       /// </summary>
       /// <param name="closer">should be set to false</param>
      public void ShowPhysicalAlignHorizontal(bool closer=false)
      {
         log.Info("LaserAlignmentFacade ShowPhysicalAlignHorizontal - start");
         // Same grid as the horizontal check, so the dot id chosen there refers to the same
         // position.
         SetDots(6, 3, false);
         QtInterface.Instance.ShowHandOnDots(null);
         QtInterface.Instance.SetLaserAlignAccuracy(0, 5);

         QtInterface.Instance.ShowHandOnDot(HorizontalAlignDotIdx, false);
         // Only the dot that won the horizontal check is scored.
         ActiveDots = new List<int> { HorizontalAlignDotIdx};
         QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
         QtInterface.Instance.SetLaserAlignAccuracy(0, HorizontalAlignDotIdx);
         QtInterface.Instance.SetCustomAccuracyText(HorizontalAlignDotIdx, "");
         State = AlignState.PhysicalAlignOneDot_HorizontalAlign;

	// Equal indices mean the right dot won the check; the UI then shows the counter-clockwise hint
	// and the right-hand state, while State stays PhysicalAlignOneDot_HorizontalAlign for the blob
	// handler.
	if(HorizontalAlignDotIdx==HorizontalAlignDotIdx2)
	{
	 QtInterface.Instance.ShowLaserAlignInfo(HorizontalAlignDotIdx, DotInfoType.HorizontalCCW);


        QtInterface.Instance.ShowAlignState(AlignState.PhysicalAlignHorizontalAlignRight);
	}
	else
	{ QtInterface.Instance.ShowLaserAlignInfo(HorizontalAlignDotIdx, DotInfoType.HorizontalCW);
         QtInterface.Instance.ShowAlignState(State);
	}


         log.Info("LaserAlignmentFacade ShowPhysicalAlignHorizontal - done");

      }

      /// <summary>
      /// Initial steps for laser alignment
      /// </summary>
      public void ShowPhysicalAlignmentRedLaser()
      {
         log.Info("LaserAlignmentFacade ShowPhysicalAlignmentRedLaser - start");
         // The blob handler does not score this state, and no dots are active; the step ends only
         // through Continue.
         State = AlignState.PhysicalAlignRedLaser;
         QtInterface.Instance.ShowAlignState(State);
         ActiveDots=new List<int>();
         // Physical threshold for the physical steps; auto correction later replaces it.
         CurrentAlignmentThreshold = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().LaserAlignPhysicalThreshold;
         QtInterface.Instance.SetLaserAlignAccuracyThreshold(CurrentAlignmentThreshold);
         QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
         // Clears the info on dots 5, 2 and 8, the ones later steps annotate.
         QtInterface.Instance.ShowLaserAlignInfo(5, DotInfoType.None);
         QtInterface.Instance.ShowLaserAlignInfo(2, DotInfoType.None);
         QtInterface.Instance.ShowLaserAlignInfo(8, DotInfoType.None);
         log.Info("LaserAlignmentFacade ShowPhysicalAlignmentRedLaser - done");
      }
       
       /// <summary>
      /// Initial vertical alignment
      /// </summary>
      public void ShowPhysicalAlignmentVertical()
      {
         log.Info("LaserAlignmentFacade ShowPhysicalAlignmentVertical - start");
         // Only dot 5 is scored, by how far the touch lies from a ring of radius DotValidRadius
         // around it.
         State = AlignState.PhysicalAlignOneDot_VerticalAlign;
         QtInterface.Instance.ShowAlignState(State);
         ActiveDots = new List<int> { 5 };
         QtInterface.Instance.ShowHandOnDot(5);
         CurrentAlignmentThreshold = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().LaserAlignPhysicalThreshold;
         QtInterface.Instance.SetLaserAlignAccuracyThreshold(CurrentAlignmentThreshold);
         QtInterface.Instance.SetActiveLaserAlignDots(ActiveDots);
         QtInterface.Instance.ShowLaserAlignInfo(5, DotInfoType.Vertical);
         QtInterface.Instance.ShowLaserAlignInfo(2, DotInfoType.None);
         QtInterface.Instance.ShowLaserAlignInfo(8, DotInfoType.None);
         log.Info("LaserAlignmentFacade ShowPhysicalAlignmentVertical - done");
      }

       /// <summary>
       /// start the next laser in the alignment procedure
       /// </summary>
      public void NextLaserRun()
      {
         // Rebuilds the dots for the current ScreenIndex before either screen is shown.
         InitAlign();
         if (EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
         {
            // Step -1, so the Continue after the multi-laser screen starts at the red laser step.
            Step = -1;
		Console.WriteLine("Show multi laser screen");
            QtInterface.Instance.ShowMultiLaserScreen(ScreenNum, ScreenIndex, (int)QtInterface.Instance.ScreenSize.X);
         }
         else{ 
		ShowPhysicalAlignmentRedLaser();
}
      }
       /// <summary>
       /// Start the alignment Procedure
       /// </summary>
       public void Run()
      {
         BackgroundWorker bgw = new BackgroundWorker();
         bgw.DoWork += delegate
         {
            log.Info("LaserAlignmentFacade Run - start");
            // The calibration controller is stopped for the session; Dispose starts it again only
            // when calibrated.
            StartFacade.Instance.CalibController.Stop();
            // Subscribed before the first view, so touches are scored as soon as a step accepts
            // them; Dispose unsubscribes.
            Emitter.RawBlobs += Emitter_Blob;
            QtInterface.Instance.ShowLaserAlignWindow(true);
            QtInterface.Instance.SetText(); 
            // Created here because InitAlign clears and fills these lists and would fail on null.
            DotProgress = new List<int>();
            AlignDots = new List<EVector>();
            Accuracies = new List<List<int>>();
            EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().IsAlignProgress = false;
            Emitter.UpdateEngineParams(true);
            // The mode is saved before it is forced, so Dispose can restore it.
            ModeBuffer = Emitter.LCMode;
            if (ModeBuffer != LaserCurtainMode.LASER) Emitter.LCMode = LaserCurtainMode.LASER;
            NextLaserRun();
            // Flags are cleared after the first view is shown; the loop below then waits for
            // Continue or Dispose to set IsFinished.
            IsDisposed = false;
            IsFinished = false;
            log.Info("LaserAlignmentFacade Run - done");
            while (!IsFinished) Thread.Sleep(10);
            // Dispose runs on this worker thread; if it already ran from elsewhere, the IsDisposed
            // guard limits this call to setting IsFinished again.
            Dispose();
            UI.Helper.SDKHelper.ShowIntelliSpaceAnnotationToolbar();
         };
         bgw.RunWorkerAsync();
      }

      /// <summary>
      /// Ends the session: stops Run's wait loop, restores the mode and UI, and saves the
      /// calibration.
      /// </summary>
      public void Dispose()
      {
         // Set first so Run's wait loop ends even when this instance is already disposed.
         IsFinished = true;
         // The guard limits the teardown to one pass for each Run.
         if (!IsDisposed)
         {
            IsDisposed = true;
            QtInterface.Instance.IsLoadedLaserUI = false;
            QtInterface.Instance.ShowLaserAlignRetryCancelView(false);
            EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().IsAlignProgress = false;
            Emitter.UpdateEngineParams(true);
            Emitter.LCMode = ModeBuffer;
            // Waits about 70 ms in 10 ms steps after restoring the mode, before unsubscribing from
            // blobs.
            for (int i = 0; i < 7; i++) Thread.Sleep(10);
            Emitter.RawBlobs -= Emitter_Blob;
            // Restarts the controller only when there is a calibration and the UI reports being
            // calibrated.
            if (Emitter.Calibration != null && QtInterface.Instance.IsCalibrated) StartFacade.Instance.CalibController.Start();
            // Saved on every teardown, whether or not the session reached its last step.
            Emitter.SaveCalibration((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
            QtInterface.Instance.IsLoadedLaserUI = true;
            Console.WriteLine("Closing alignment window.");
            QtInterface.Instance.ShowLaserAlignWindow(false);
            
         }
      }

      #region Private Methods

      /// <summary>
      /// Loops over AlignDots.Count, so SetDots must have run for the dots to exist.
      /// </summary>
      private void ResetAccuracies()
      {
         for (int i = 0; i < AlignDots.Count; i++)
         {
            QtInterface.Instance.SetLaserAlignAccuracy(0, i);
         }
         
      }

      private void SetDots()
      {
         // Default grid with a tenth of this laser's width share and a tenth of the height as
         // margins.
         SetDots(DefaultMargin, DefaultMargin, false);
      }

      private void SetDots(double marginx, double marginy,bool blended)
      {
         // Margins in pixels: this laser's share of the width divided by marginx, and the height
         // divided by marginy.
         MarginX = (QtInterface.Instance.ScreenSize.X / ScreenNum) / marginx;
         MarginY = (QtInterface.Instance.ScreenSize.Y) / marginy;
         if (EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().MultipleLasers && ScreenNum > 1)
         {
            // Example with width 3840, ScreenNum 2 and marginx 10: MarginX is 192; at ScreenIndex
            // 0 MarginXLeft is 192 and MarginXRight is 192 + 1920 = 2112, and at ScreenIndex 1 the
            // two swap. Each laser on one side adds a full share to that side's margin.
            MarginXLeft = MarginX + ScreenIndex * ((QtInterface.Instance.ScreenSize.X ) / ScreenNum);
            MarginXRight = MarginX + (ScreenNum-ScreenIndex-1) * ((QtInterface.Instance.ScreenSize.X) / ScreenNum);
            // Blended grids replace the outer margin of the first and last laser: in the example,
            // index 0 gets MarginXRight 1920 and the last index gets MarginXLeft 1920; middle
            // lasers keep the unblended values.
            if (blended)
            {
               if (ScreenIndex == 0)
               {
                  MarginXRight =(ScreenNum - 1) * QtInterface.Instance.ScreenSize.X / ScreenNum;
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

 	  // H by V points computed from the margins over the full screen; dot ids are indices into
 	  // this list.
 	  AlignDots = EyeRIS.Facade.CalibrationPointsHelper.CalcVerticesNormal(H, V, MarginXLeft,MarginXRight, MarginY, 0, 0, QtInterface.Instance.ScreenSize.X, QtInterface.Instance.ScreenSize.Y);
         DebugPoints = new List<EVector>();
         foreach (var dot in AlignDots)
         {
            DebugPoints.Add(dot.Clone);
         }

         // Debug dots 2 and 8 move apart on X, 2 to the left and 8 to the right, and both move the
         // same way on Y, each shift being a fraction of the screen size; this needs at least nine
         // grid points.
         DebugPoints[2].X -= EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
         DebugPoints[8].X += EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().PhysicalAlignmentDotShiftX * QtInterface.Instance.ScreenSize.X;
         DebugPoints[2].Y += EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;
         DebugPoints[8].Y += EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().PhysicalAlignmentDotShiftY * QtInterface.Instance.ScreenSize.Y;

         // Sends both lists and the ring radius in pixels to the UI, using whatever DotValidRadius
         // SetSurfaceFlatness last set.
         QtInterface.Instance.SetLaserAlignDots(AlignDots, DebugPoints, DotValidRadius * QtInterface.Instance.ScreenSize.Y);
      }

      



      /// <summary>
      /// Returns true when the checker sees a disturbance on screen, and shows the retry view in
      /// that case.
      /// </summary>
      private bool IsDisturbance()
      {
         // The UI flag is cleared while the checker runs and set back in both outcomes.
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
       /// Monitors the progress and progresses to the next alignment steps
       /// </summary>
       /// <param name="sender">blob emitter</param>
       /// <param name="args">detected blobs</param>
       private void Emitter_Blob(object sender, BlobEventArgs args)
      {
   	try
	{
         // Only the four scoring states are handled, and only non-empty batches with dots already
         // built.
         if (   (State == AlignState.PhysicalAlignOneDot_HorizontalAlign ||   State == AlignState.PhysicalAlignOneDot_VerticalAlign || State == AlignState.PhysicalAlignOneDot_HorizontalCheck || State == AlignState.AutoCorrection)
               && args != null
               && args.BlobList != null
               && args.BlobList.Count > 0
               && AlignDots.Count > 0)
         {
            for (int i = 0; i < args.BlobList.Count; i++)
            {
               Blob blob = args.BlobList[i];
               // In auto correction the list of active dots empties as each dot meets the
               // threshold. Once it is empty, the next touch that ends (BlobAction.Up) moves on
               // to the next step, once: the state is left at once, so further touches that end
               // start nothing.
               if (ActiveDots.Count == 0 && State == AlignState.AutoCorrection)
               {
		
                  if (blob.Action == BlobAction.Up)
                  {
                      State = AlignState.None;
                      System.Threading.Thread.Sleep(200);
                      // Continue works on its own worker and moves Step from 4 to 5; the 200 ms
                      // pause comes before it.
                      Continue();
                     ResetAccuracies();
                  }

               }

               if (ActiveDots.Count > 0)
               {
                     // Blobs from a sensor whose ShiftXRatio does not match the laser being
                     // aligned are skipped; the rest of the batch still counts.
                     if(Emitter.GetCalibration(blob.SensorID).ShiftXRatio!=ScreenIndex) continue;
                  // Sentinel far from the screen, so the first active dot checked normally
                  // replaces it; ids past the end of AlignDots are skipped.
                  EVector nearest = new EVector(9999, 9999);
                  int nearestId = -1;
                  int nearestIndex = -1;
                  for (int dots = 0; dots < ActiveDots.Count; dots++)
                  {
                     if (ActiveDots[dots] < AlignDots.Count)
                     {
                        EVector activedot = AlignDots[ActiveDots[dots]];
                        if ((blob.FilteredCenter - activedot).Length < (blob.FilteredCenter - nearest).Length)
                        {
                           nearest = activedot;
                           nearestId = ActiveDots[dots];
                           nearestIndex = dots;
                        }
                     }
                  }
                  // Nothing is scored when no active id fell inside AlignDots.
                  if (nearestId >= 0 && nearestIndex >= 0)
                  {
                     double dist = (blob.FilteredCenter - nearest).Length;
                     // Physical steps score the distance from a ring of radius DotValidRadius
                     // around the dot, auto correction the distance from the dot itself. Example:
                     // height 1080, a ring of 54 px and a touch 60 px away give dist 6.
                     if (State != AlignState.AutoCorrection) dist = Math.Abs(dist - DotValidRadius * QtInterface.Instance.ScreenSize.Y);
                     if (dist < MaxDistance)
                     {
                        // Because dist is below MaxDistance, acc = 1 - dist/MaxDistance lies
                        // between 0 and 1; with MaxDistance 90 and dist 6 it is about 0.933.
                        double acc = dist / MaxDistance;
                        if (acc > 1) acc = 1; else acc = 1 - acc;



                        if (State == AlignState.PhysicalAlignOneDot_HorizontalAlign)
                        {
                            // The horizontal step divides by 0.965, so 0.96 becomes about 0.995,
                            // which the next line snaps to 1.
                            acc /= 0.965;
                  	}
                        if (acc > 0.99) acc = 1;
                        // Stored as a whole percent under the dot id.
                        DotProgress[nearestId] = (int)Math.Round(acc * 100);

                        if (State == AlignState.AutoCorrection)
                        {
                           // Below the threshold, the finger shift of this dot on the blob's
                           // sensor moves by AutoCorrectionSteps on each axis, with the sign
                           // opposite to the touch's offset from the dot and zero on an axis where
                           // they are within 1 px. With a step of 2, dot (100,100) and touch
                           // (105,99.5) this gives xShift -2 and yShift 0. Each scored touch below
                           // the threshold adds another step.
                           if (acc < EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().LaserAlignAutoCorrectionThreshold / 100.0)
                           {
                              List<double> xShifts = Emitter.GetCalibration(blob.SensorID).FingerXShift;
                              List<double> yShifts = Emitter.GetCalibration(blob.SensorID).FingerYShift;
                              double xShift = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().AutoCorrectionSteps;
                              double yShift = EyeRIS.Facade.Helpers.GlobalSettings.GetInstance().AutoCorrectionSteps;

                              if (Math.Abs(nearest.Y - blob.FilteredCenter.Y) < 1) yShift = 0;
                              if (Math.Abs(nearest.X - blob.FilteredCenter.X) < 1) xShift = 0;
                              if (nearest.X < blob.FilteredCenter.X) xShift *= -1;
                              if (nearest.Y < blob.FilteredCenter.Y) yShift *= -1;
                              // Entries change only when the lists are long enough for the dot id.
                              if (xShifts.Count > nearestId) xShifts[nearestId] += xShift;
                              if (yShifts.Count > nearestId) yShifts[nearestId] += yShift;
                              Emitter.GetCalibration(blob.SensorID).FingerXShift = xShifts;
                              Emitter.GetCalibration(blob.SensorID).FingerYShift = yShifts;
                              // Pushes the changed shifts to the engine for that sensor straight
                              // away.
                              Emitter.UpdateEngineParams(true,blob.SensorID);

                              QtInterface.Instance.SetLaserAlignAccuracy((int)(acc * 100), nearestId, blob.FilteredCenter);
                              string debug = "";
                              // The debug text assumes xShifts.Count is a perfect square, which matches
                              // the H*V grid of 9 set up in the constructor, and that yShifts is at
                              // least as long as xShifts.
                              for (int _y = 0, it = 0; _y < Math.Sqrt(xShifts.Count); _y++)
                              {
                                 for (int _x = 0; _x < Math.Sqrt(xShifts.Count); _x++, it++)
                                 {
                                    debug += xShifts[it] + "/" + yShifts[it] + "  ";
                                 }
                                 debug += "    ;    ";
                              }
                              QtInterface.Instance.SetLaserAlignDebugText(debug);
                           }
                           else
                           {
                              // At or above the threshold the dot is done: it leaves ActiveDots,
                              // shows 100 and the hands are cleared.
                              ActiveDots.RemoveAt(nearestIndex);
                              QtInterface.Instance.SetLaserAlignAccuracy(100, nearestId);
                              QtInterface.Instance.ShowHandOnDots(null);
                           }
                        }
                        else if(State == AlignState.PhysicalAlignOneDot_HorizontalCheck)
                        {
				
				// Rounded to one decimal, then truncated to a whole percent: 0.9348 gives 93.48,
				// then 93.5, then 93. The value shown on the dot is the sample count, its progress
				// toward 100.
				int percent = (int)(Math.Round(acc * 100.0, 1));

	                        if(nearestId == HorizontalAlignDotIdx && AccumulatedCountLeft<100)
				{
					LeftAcc+=percent/100.0;
				        AccumulatedCountLeft++;
				        QtInterface.Instance.SetLaserAlignAccuracy(AccumulatedCountLeft, nearestId, blob.FilteredCenter);
				}
	                        else if(nearestId == HorizontalAlignDotIdx2 && AccumulatedCountRight<100)
				{
					RightAcc+=percent/100.0;
	                                AccumulatedCountRight++;
                                  	QtInterface.Instance.SetLaserAlignAccuracy(AccumulatedCountRight, nearestId, blob.FilteredCenter);

				}

				// When both dots have 100 samples, the one with the higher summed accuracy is kept
				// for the horizontal step. HorizontalAlignDotIdx becomes HorizontalAlignDotIdx2
				// only when the right dot scored strictly higher. The sums and counts start again
				// from 0, so a retry or the next laser takes its own 100 samples.
				if(AccumulatedCountRight>=100 && AccumulatedCountLeft>=100)
				{
					Console.WriteLine("Accuracies Left: "+LeftAcc+" Right: "+RightAcc);

					if(RightAcc>LeftAcc)
					{
						HorizontalAlignDotIdx=HorizontalAlignDotIdx2;
					}
					LeftAcc = RightAcc = AccumulatedCountLeft = AccumulatedCountRight = 0;
					// Left at once, so blobs before the next step shows count nothing more.
					State = AlignState.None;
					Continue();
				}
                                  // Hands are cleared on every scored sample.
                                  QtInterface.Instance.ShowHandOnDots(null);
				

			
                        }
                        else
                        {

                            // The vertical and horizontal steps only show the accuracy; they
                            // advance through Continue called from outside.
                            int value = (int)(Math.Round(acc * 100.0, 1));
                            QtInterface.Instance.SetLaserAlignAccuracy(value, nearestId, blob.FilteredCenter);
                           QtInterface.Instance.ShowHandOnDots(null);

                        }

                     }
                  }
               }
            }
         }
		}
		catch(Exception ex)
            	{

                // Exceptions are printed and swallowed, so a failing batch does not reach the
                // emitter that raised the event.
                Console.WriteLine("[EyeRIS Laser Alignment]");
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);

		}
      }

   }


    #endregion
}
