/*
 * Turns button presses and mouse clicks into actions on the shared emitter, the calibration
 * controller and the global settings. Handle subscribes the Qt interface and, when asked, a
 * named-pipe client to one handler, which switches on the button type. Long-running work, such as
 * manual calibration, automatic calibration, OptiBar calibration and update downloads, reports
 * back through completion delegates. Fields hold the facade of whichever calibration, alignment or
 * offset session is active, plus flags that link calibration runs to laser alignment. A LaserAlign
 * request on an uncalibrated system first runs a calibration, and that calibration's callback
 * sends LaserAlign back into the handler. Most cases assume Emitter has been assigned before any
 * event arrives.
 */
using System;
using log4net;
using TELVAREN.Update;
using System.ComponentModel;
using TELVAREN.EyeRIS.UI.Facades;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.EyeRIS.Facade;
using TELVAREN_AutoType;
using AutoStarter;
using System.Threading;
using System.IO;
using System.Diagnostics;

namespace TELVAREN.EyeRIS.UI
{
	public class QtEventHandler
	{
		/// <summary>
		/// One logger shared by every instance of the handler.
		/// </summary>
		protected static readonly ILog log = LogManager.GetLogger (typeof(QtEventHandler));

        /// <summary>
        /// Outcome of the last automatic calibration or disturbance re-check. The
        /// automatic-calibration callback reads it to decide whether to mark the system calibrated
        /// and save the calibration.
        /// </summary>
        bool WasLastACSuccessful = true;
        /// <summary>
        /// Chooses which calibration a LaserAlign request on an uncalibrated system starts: true
        /// starts automatic calibration, false starts manual. It begins true, so the first attempt
        /// is automatic. It turns false only when an automatic run made for laser alignment fails.
        /// </summary>
        bool WasLastACSuccessfulForLaserAlign = true;

        /// <summary>
        /// Toggled by DebugPressed and copied to Emitter.IsDebug each time.
        /// </summary>
        bool IsDebug = false;

		bool isWhiteBoard = true;

        // Emitter will be shared amongst other modules (which are part
        // of EyeRIS.UI).
        public IBlobEmitter Emitter;


        public TELVAREN.EyeRIS.Facade.Facades.ECalibration Calib;
        /// <summary>
        /// Non-null only while a manual calibration is in progress. The ManualCalibration case uses
        /// it as a guard against starting a second run.
        /// </summary>
        public CalibrationFacade ManualCalibration;
        /// <summary>
        /// Set by the OptiBarCalibration case. Its escape and step-back cases use it without
        /// checking for null.
        /// </summary>
        public OptiBarCalibrationFacade OptiBarCalibration;
		public bool HasCalibrated;
		/// <summary>
		/// Created on first use by TroubleShootingContent, reused after that, and stopped on Exit.
		/// </summary>
		private MonitorControl Monitor;
		/// <summary>
		/// Replaced on each StartUpdate. CancelUpdate sets its cancel flag.
		/// </summary>
		private TELVAREN.Update.Updater updater;
        /// <summary>
        /// True from a LaserAlign request on an uncalibrated system until the calibration it
        /// started finishes. While true, the calibration callbacks skip the on-screen disturbance
        /// check and do not restart the calibration controller.
        /// </summary>
        private bool IsCalibrationForLaserAlign = false;
        /// <summary>
        /// Rebuilt on every calibrated LaserAlign request, with the class chosen by the configured
        /// laser brand. The alignment cases that follow act on whichever instance was built last.
        /// </summary>
        public ILaserAlignmentFacade LaserAlign;
        /// <summary>
        /// Created by TroubleShootOffset and fed touch coordinates by the mouse handler.
        /// </summary>
        public ResolutionOffsetCorrection2 OffsetCorr;
        

        /// <summary>
        /// Connects the event sources. Qt button and mouse events are always subscribed. With
        /// servePipe false, no pipe client is created, so messages can only arrive from Qt.
        /// </summary>
        public void Handle(QtInterface qt, bool servePipe = true){
            qt.ButtonClickedUpdate += new ButtonClickedEventHandler(HandleQtButtonClickedUpdate);
            // Under Mono the pipe is one socket file ($TMPDIR/CoreFxPipe_EyeRIS) that the last
            // server made takes over, so an EyeRIS that is "already running" leaves it alone.
            if (servePipe)
            {
            // Pipe messages are raised with the same event type as Qt buttons, so they take
            // exactly the same path through HandleQtButtonClickedUpdate.
            NamedPipeClient client = new NamedPipeClient();
            client.PipeMessageReceived += new ButtonClickedEventHandler(HandleQtButtonClickedUpdate);
            }
            qt.MouseClickedUpdate += new MouseClickedEventHandler(HandleQtMouseClickedUpdate);
		}
        /// <summary>
        /// Clicks go only to an active offset-correction session. With no session they are dropped.
        /// </summary>
        private void HandleQtMouseClickedUpdate(object source, MouseClickedEventArgs args)
        {
            
            if (OffsetCorr != null)
                OffsetCorr.OnTouchEvent(args.X,args.Y);
        }

		/// <summary>
		/// This methods handles any button clicked updates received via events
		/// and carries out the associated actions.
		/// </summary>
		/// <param name="args">
		/// Gives information about the source of the event and the type
		/// of button that was clicked (ButtonType).
		/// </param>
		public void HandleQtButtonClickedUpdate (object source, ButtonClickedEventArgs args) {

			// The same value is later cast directly to the laser-distance and surface-flatness
			// enums.
			ButtonType type = args.Type;

			switch(type) {
				case ButtonType.ManualCalibration:
                    {
                        // Starting a manual calibration re-arms automatic calibration for the next
                        // LaserAlign request made on an uncalibrated system.
                        WasLastACSuccessfulForLaserAlign = true;

                        // The whole manual flow runs on a BackgroundWorker, so the handler returns
                        // at once. The steps inside the Run delegate happen later, when the
                        // calibration ends.
                        BackgroundWorker worker = new BackgroundWorker();
                        worker.DoWork += delegate
                        {
                            // A second press while a run is active does nothing. The field is
                            // cleared again only in the completion delegate or in the disturbance
                            // branch.
                            if (ManualCalibration == null)
                            {
                                log.Debug("Manual Calibration activated.");
                                // The laser curtain is forced to Automatic for the calibration.
                                // prevMode is restored both in the completion delegate and in the
                                // early-disturbance branch.
                                var prevMode = Emitter.LCMode;
                                if (prevMode != LaserCurtainMode.Automatic)
                                    Emitter.LCMode = LaserCurtainMode.Automatic;
                                // The first snapshot of whether tracking was running. It is
                                // overwritten by the outcome: true after a clean success, false
                                // after a disturbance.
                                var wasRunning = StartFacade.Instance.CalibController.IsRunning;
                                bool isDisturbance = false;
                                StartFacade.Instance.CalibController.Stop();
                                // Kept so the previous calibration can be put back if the run
                                // fails or never starts.
                                var oldCalibration = Emitter.Calibration;
                                ManualCalibration = new CalibrationFacade(Emitter);

                                // Marks the main UI as not loaded while calibrating. It is set
                                // back at the end unless disturbance info is showing.
                                QtInterface.Instance.IsLoadedMainUI = false;

                                Emitter.ResetBackgroundTable();
                                DisturbanceChecker checker = new DisturbanceChecker(Emitter,
                                    (int)QtInterface.Instance.ScreenSize.X,
                                    (int)QtInterface.Instance.ScreenSize.Y);
                                // Checks for disturbance anywhere before calibrating. If any is
                                // found, the calibration never runs. After a successful run, only
                                // the on-screen area is checked again.
                                if (!checker.CheckIsDisturbanceAnywhere())
                                {
                                    // The delegate runs once, when the calibration ends, whether
                                    // it succeeded or failed.
                                    ManualCalibration.Run(delegate
                                    {
                                        Emitter.LCMode = prevMode;
                                        if (ManualCalibration.Success)
                                        {
                                            // Calibrations made for laser alignment skip this
                                            // check. A success then goes straight to the
                                            // calibrated state.
                                            if (!IsCalibrationForLaserAlign && checker.CheckIsDisturbanceOnScreen())
                                            {
                                                Console.WriteLine("Disturbance detected");
                                                QtInterface.Instance.IsLoadedMainUI = true;
                                                QtInterface.Instance.ShowDisturbanceInfo();
                                                QtInterface.Instance.IsCalibrated = false;
                                                QtInterface.Instance.IsOptibar = false;
                                                StartFacade.Instance.IsCalibrated = false;
                                                // Prevents the controller from restarting while the
                                                // screen is disturbed.
                                                wasRunning = false;
                                                isDisturbance = true;
                                            }
                                            else
                                            {
                                                // After a clean success the controller is restarted
                                                // even if it was stopped before the calibration
                                                // began.
                                                wasRunning = true;

                                                // The OptiBar flag is raised only when the
                                                // calibration holds exactly four OptiBar source
                                                // points. Any other count leaves the flag unchanged.
                                                if (Emitter.Calibration != null && Emitter.Calibration.OptiBarSourcePoints.Count == 4)
                                                    QtInterface.Instance.IsOptibar = true;
                                                QtInterface.Instance.ShowTooltip(LangSource.Get("calibLoaded"));
                                                QtInterface.Instance.IsCalibrated = true;
                                                StartFacade.Instance.IsCalibrated = true;
                                                QtInterface.Instance.HideWindow();
                                            }
                                            
                                        }
                                        else
                                        {
                                            // Revert to old calibration.
                                            Console.WriteLine("Manual failed");
                                            Emitter.Calibration = oldCalibration;
                                            QtInterface.Instance.ShowWindow();
                                        }
                                        // No restart happens during a laser-align request. The
                                        // alignment flow that follows handles the controller
                                        // itself.
                                        if (wasRunning && !IsCalibrationForLaserAlign)
                                            StartFacade.Instance.CalibController.Start(false);
                                        // The field is disposed and nulled before LaserAlign is
                                        // re-sent, which reopens the guard for later manual runs.
                                        ManualCalibration.Dispose();
                                        ManualCalibration = null;
                                        // IsCalibrated is true here after a successful laser-align
                                        // run, because that path skips the disturbance check.
                                        // LaserAlign then sees a calibrated system and builds the
                                        // alignment facade. After a failure, no alignment is
                                        // started.
                                        if (QtInterface.Instance.IsCalibrated && IsCalibrationForLaserAlign)
                                        {
                                            IsCalibrationForLaserAlign = false;
                                            HandleQtButtonClickedUpdate(this, new ButtonClickedEventArgs(ButtonType.LaserAlign, ""));
                                            
                                        }
                                        // A failed or cancelled one ends the request as well.
                                        IsCalibrationForLaserAlign = false;
                                        if(!isDisturbance)
                                        QtInterface.Instance.IsLoadedMainUI = true;
                                    });
                                }
                                else
                                {
                                    // The early-disturbance path restores the old calibration,
                                    // ends any laser-align request, and tears down the facade
                                    // without running it. The calibration controller is not
                                    // restarted here.
                                    Emitter.Calibration = oldCalibration;
                                    IsCalibrationForLaserAlign = false;
                                    QtInterface.Instance.IsLoadedMainUI = true;
                                    QtInterface.Instance.ShowDisturbanceInfo();
                                    Console.WriteLine("Disturbance detected");
                                    QtInterface.Instance.IsCalibrated = false;
                                    QtInterface.Instance.IsOptibar = false;
                                    ManualCalibration.Dispose();
                                    ManualCalibration = null;
                                    Emitter.LCMode = prevMode;
                                }
                            }
                        };
                        worker.RunWorkerAsync();
                        break;}
                    
                case ButtonType.AutomaticCalibration:
                    // The thread id is logged because this case runs on the caller's thread, not
                    // on a BackgroundWorker.
                    Console.WriteLine("trigger  AC from user thread id:  "+Thread.CurrentThread.ManagedThreadId);
                    // AutoCalibration2.IsRunning is static, so any request made while a run is
                    // active is ignored.
                    if (AutoCalibration2.IsRunning)
                        break;
                    QtInterface.Instance.IsLoadedMainUI = false;
					 // Whether tracking was running, so it can be restarted afterwards. Like
					 // wasRunning, it is overwritten by the outcome.
					 Boolean wasRunning2 = StartFacade.Instance.CalibController.IsRunning;
                    log.Debug("AutoCalibration activated");
                    var ac = new AutoCalibration2(Emitter);
                    StartFacade.Instance.CalibController.Stop();
					// Everything in this delegate runs when the automatic calibration completes.
					ac.Start(delegate
                    {
						// A laser-align run that succeeds sets both success flags and skips the
						// disturbance check. It then falls through to the commit block below.
						if (ac.Successful && IsCalibrationForLaserAlign)
						{
							WasLastACSuccessfulForLaserAlign = true;
							WasLastACSuccessful = true;
						}
						else if (ac.Successful)
						{
							
                            log.Debug("AC successfully finished, checking for ambient light disturbance");
                            DisturbanceChecker checker = new DisturbanceChecker(Emitter, 
                                (int)QtInterface.Instance.ScreenSize.X,
                                (int)QtInterface.Instance.ScreenSize.Y);
                            
                            if (!checker.CheckIsDisturbanceOnScreen())
                            {
                                log.Debug("Ambient light is ok");
                                WasLastACSuccessful = true;
                                
                            }
                            else
                            {
                                log.Debug("Ambient light is NOT ok, disturbance detected");
								QtInterface.Instance.IsLoadedMainUI = true;
                                QtInterface.Instance.ShowDisturbanceInfo();
                                QtInterface.Instance.IsCalibrated = false;
                                QtInterface.Instance.IsOptibar = false;
                                WasLastACSuccessful = false;
                                wasRunning2 = false;
		                    }
							
						} else
                        {
							WasLastACSuccessful = false;
							QtInterface.Instance.IsLoadedMainUI = true;
							if (IsCalibrationForLaserAlign)
							WasLastACSuccessfulForLaserAlign = false;
						 }

						// Commits on success: sets the UI and facade flags, shows a tooltip whose
						// text depends on the OS, and saves the calibration at the current screen
						// size. For example, a 1920×1080 screen saves with those two integers.
						if (WasLastACSuccessful)
						{
							wasRunning2 = true;
							
                            if (Emitter.Calibration != null 
                                && Emitter.Calibration.OptiBarSourcePoints.Count == 4) 
                                QtInterface.Instance.IsOptibar = true;
							QtInterface.Instance.IsCalibrated = true;
	                   
							QtInterface.Instance.HideWindow();
                            if (OSHelper.GetCurrentOS() == OS.Linux)
                                QtInterface.Instance.ShowTooltip(LangSource.Get("calibLoadedLinux"));
                            else
                                QtInterface.Instance.ShowTooltip(LangSource.Get("calibLoaded"));

							StartFacade.Instance.IsCalibrated = true;
							QtInterface.Instance.IsLoadedMainUI = true;
                            
							// Calibration is saved to storage only on this path. A failed or
							// disturbed run leaves the stored calibration untouched.
							Emitter.SaveCalibration((int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
						}	
                        // Restarts tracking when it was running before, or when a clean success
                        // has forced wasRunning2 to true.
                        if (wasRunning2 && !IsCalibrationForLaserAlign)
                            StartFacade.Instance.CalibController.Start(false);
						// LaserAlign is re-sent whatever the outcome. The flag is cleared first,
						// so the re-dispatch starts from a clean state.
						if (IsCalibrationForLaserAlign)
						{
							IsCalibrationForLaserAlign = false;
							HandleQtButtonClickedUpdate(this, new ButtonClickedEventArgs(ButtonType.LaserAlign,""));
						}
                    });
                    break;
					

                // Shutdown order: laser off, connection tester disposed, monitor stopped, emitter
                // stopped (macOS only), settings saved, tray icon hidden, Qt exited, and finally
                // the process ends. Settings must be saved before the process-ending call, because
                // nothing after it runs.
                case ButtonType.Exit:
                    Console.WriteLine("button pressed Exit Switch off laser");
                    if(Emitter!=null)
                        Emitter.SetLaser (false);
                    if (StartFacade.Instance != null)
                    {
                        if (StartFacade.Instance.ConnectionTester != null)
                            StartFacade.Instance.ConnectionTester.Dispose();

                    }
					if (Monitor != null)
						Monitor.Stop();
                    if (OSHelper.GetCurrentOS() == OS.Mac)
                    {
                        if (Emitter != null)
                            Emitter.Stop();
                    }


                    GlobalSettings.GetInstance().Save();
					
                    QtInterface.Instance.HideIcon();
                    QtInterface.Instance.Exit();
                    if (OSHelper.GetCurrentOS() == OS.Mac)
                    {
                        // On macOS the process is killed outright. Other systems use
                        // Environment.Exit(0), which does not return.
                        Process.GetCurrentProcess().Kill();
                    }
                    else
                    {
                        Environment.Exit(0);
                    }

				  break;
              
                case ButtonType.CalibrationWindowEscape:
                    // Cancels any manual calibration and disposes any laser alignment. Exceptions
                    // are written to the console and swallowed, so the handler keeps running.
                    try
                    {

                        if (ManualCalibration != null)
                            ManualCalibration.Cancel();
                        if (LaserAlign != null)
                            LaserAlign.Dispose();

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Console.WriteLine(ex.StackTrace);
                    }
                    break;

                case ButtonType.CalibrationStepBack:
                    // Expects a manual calibration to be running, so that ManualCalibration is
                    // set.
                    ManualCalibration.StepBack();
                    break;

                case ButtonType.ShowUI:
                    QtInterface.Instance.ShowWindow();
                    break;

                case ButtonType.HideUI:
                    QtInterface.Instance.HideWindow();
                    break;

                case ButtonType.Reconnect:
                    break;
                case ButtonType.TroubleShootingContent:
                    // Syncs the autostart checkbox with the stored setting, then runs the monitor,
                    // creating it only on first use.
                    GlobalSettings settings = GlobalSettings.GetInstance();
                    QtInterface.Instance.SetAutoStartCheckbox(settings.IsAutoStart);
                    if (Monitor == null)
                        Monitor = new MonitorControl(Emitter);
                    Monitor.Run();
                    break;

                // Stops tracking and clears the UI flags, but keeps the emitter's calibration.
                // CalibrationReset, by contrast, deletes it.
                case ButtonType.PauseCalibration:
                    StartFacade.Instance.CalibController.Stop();
                    QtInterface.Instance.IsCalibrated = false;
                    QtInterface.Instance.IsOptibar = false;
                    break;

                case ButtonType.StartCalibration:
                    // Resumes only when the emitter already holds a calibration. Unlike the
                    // callbacks, this calls Start with no argument.
                    if (Emitter.IsCalibrated)
                    {
                        if (Emitter.Calibration != null 
                            && Emitter.Calibration.OptiBarSourcePoints.Count == 4) 
                            QtInterface.Instance.IsOptibar = true;
                        QtInterface.Instance.IsCalibrated = true;
                        StartFacade.Instance.CalibController.Start();
                    }
                    break;

                // Clears the calibrated state on the UI, the emitter and the facade, then deletes
                // the stored calibration.
                case ButtonType.CalibrationReset:
                    StartFacade.Instance.CalibController.Stop();
                    QtInterface.Instance.IsCalibrated = false;
                    QtInterface.Instance.IsOptibar = false;
                    Emitter.IsCalibrated = false;
                    StartFacade.Instance.IsCalibrated = false;
                    Emitter.DeleteCalibration();
                    break;

                case ButtonType.OptiBarCalibration:
                    // OptiBar calibration needs a completed screen calibration. Otherwise the
                    // not-calibrated info is shown instead.
                    if (StartFacade.Instance.IsCalibrated)
                    {
                        StartFacade.Instance.CalibController.Stop();

                        OptiBarCalibration = new OptiBarCalibrationFacade(Emitter);
                        QtInterface.Instance.IsLoadedMainUI = false;
                        // A command to be sent to QT to hide main UI
                        QtInterface.Instance.HideWindow();

                        // When the OptiBar run completes, tracking restarts whether or not it
                        // succeeded. Only a success raises the OptiBar flag.
                        OptiBarCalibration.Run(delegate
                        {
                            if (OptiBarCalibration.IsSuccessful)
                            {
                                QtInterface.Instance.IsOptibar = true;
                                QtInterface.Instance.HideWindow();
                            }

                            StartFacade.Instance.CalibController.Start(false);
                            QtInterface.Instance.IsLoadedMainUI = true;
                        });
                    }//not calibrated error
                    else
                    {
                        Console.WriteLine("Not calibrated");
                        QtInterface.Instance.ShowNotCalibratedInfo();
                        QtInterface.Instance.IsLoadedMainUI = true;
                    }
                    break;

                case ButtonType.OptiBarCalibrationWindowEscape:
                    // Expects an OptiBar calibration to have been started. The field is disposed
                    // but not cleared.
                    OptiBarCalibration.Dispose();
                    break;

                case ButtonType.OptiBarCalibrationStepBack:
                    OptiBarCalibration.StepBack();
                    break;

                case ButtonType.IntelliSpaceContent:
                    break;
                case ButtonType.StylusMode:

                    
                    // Touch injection is reset before the input mode changes.
                    StartFacade.Instance.ResetTouchInjection();
                    
                    log.Info("Switched to Stylus Mode");
                    // Stylus mode uses the automatic laser curtain and persists the input type.
                    // The OptiBar controller is added only when HideOptibar is off.
                    Emitter.LCMode = LaserCurtainMode.Automatic;
                    QtInterface.Instance.setStylusOnlyModeBtn();
                    GlobalSettings.GetInstance().Input = EInputType.Stylus;
                    GlobalSettings.GetInstance().Save();
                    if (!GlobalSettings.GetInstance().HideOptibar)
                    {
                        StartFacade.Instance.AddOptibarController();
                        QtInterface.Instance.ShowOptibar();
                        Emitter.UpdateCroppingPoly(false, true);
                    }
                    break;

                case ButtonType.TouchMode:

                    // Mirror of stylus mode: it removes the OptiBar controller, uses the manual
                    // curtain, and persists finger input.
                    StartFacade.Instance.ResetTouchInjection();
                    
                    log.Info("Switched to Finger Mode");
                    if (!GlobalSettings.GetInstance().HideOptibar)
                    {
                        StartFacade.Instance.RemoveOptibarController();
                        QtInterface.Instance.HideOptibar();
                        Emitter.UpdateCroppingPoly(false, true);
                    }
                    Emitter.LCMode = LaserCurtainMode.Manual;
                    QtInterface.Instance.SetFingerOnlyModeBtn();
                    GlobalSettings.GetInstance().Input = EInputType.Finger;
                    GlobalSettings.GetInstance().Save();
                    break;

                case ButtonType.AutoSensing:
                    // Turns the laser curtain off. Unlike stylus and touch mode, this choice is
                    // not written to the settings.
                    Emitter.LCMode = LaserCurtainMode.NoLaser;
                    QtInterface.Instance.setAutoSensingOnlyModeBtn();
                    break;

                case ButtonType.HidMouseMode:
                    log.Info("Switched to Hid Mouse Mode");
                    QtInterface.Instance.SetMouseMode();
                    StartFacade.Instance.ChangeHidMode(HidMode.Mouse);
                    break;

                case ButtonType.HidTouchMode:
                    log.Info("Switched to Hid Touch Mode");
                    QtInterface.Instance.SetTouchMode();
                    StartFacade.Instance.ChangeHidMode(HidMode.Touch);
                    break;

                case ButtonType.NormalAcBtn:
                    Console.WriteLine(" user inp normal AC");
                    QtInterface.Instance.SetAcNormalMode();
                    // Sets the demo flag without calling Save. The value reaches storage only when
                    // another case, such as Exit, saves the settings.
                    GlobalSettings.GetInstance().DemoAcMode = false;
                    break;

                case ButtonType.DemoAcBtn:
                    Console.WriteLine(" user inp Demo AC");
                    QtInterface.Instance.SetAcDemoMode();
                    GlobalSettings.GetInstance().DemoAcMode = true;
                    break;
                case ButtonType.demoLaserAlignBtn:
                    Console.WriteLine(" user inp demo Laser Alignment");
                    QtInterface.Instance.SetLaserAlignDemoMode();
                    // The LaserAlign case reads this setting to start with a flipped orientation.
                    GlobalSettings.GetInstance().DemoLaserAlignMode = true;

                    Emitter.SetLaserDemoMode(true);
                    break;

                case ButtonType.normalLaserAlignmentBtn:
                    Console.WriteLine(" user inp normal Laser Alignment");
                    QtInterface.Instance.SetLaserAlignNormalMode();
                    GlobalSettings.GetInstance().DemoLaserAlignMode = false;
                    Emitter.SetLaserDemoMode(false);
                    break;

                case ButtonType.ShowTroubleShootDocBtn:
                    Console.WriteLine("Opening troubleshoot document");
                    QtInterface.Instance.openTroubleShootDoc();
                    break;

                case ButtonType.HelpMeBtn:
                    Console.WriteLine("Opening troubleshoot document");
                    QtInterface.Instance.openTroubleShootDocSection();
                    break;

                case ButtonType.LaserAlign:
                    // Without a calibration, this request becomes a calibration request. The
                    // choice between manual and automatic comes from
                    // WasLastACSuccessfulForLaserAlign, and the calibration's callback sends
                    // LaserAlign back here once it finishes.
                    if (!QtInterface.Instance.IsCalibrated)
                    {
                        QtInterface.Instance.RemoveErrorUi();
                        IsCalibrationForLaserAlign = true;
						if (!WasLastACSuccessfulForLaserAlign)
							HandleQtButtonClickedUpdate(this, new ButtonClickedEventArgs(ButtonType.ManualCalibration, ""));
						else
							HandleQtButtonClickedUpdate(this, new ButtonClickedEventArgs(ButtonType.AutomaticCalibration, ""));
						return;
                        
                    }
					// Builds a new facade for the configured brand. A brand not listed here leaves
					// LaserAlign as it was.
					switch (GlobalSettings.GetInstance().LaserAlign)
				
                    {
						case LaserBrand.TELVAREN3:
							LaserAlign = new LaserAlignmentFacadeTelvaren3(Emitter,
							StartFacade.Instance.CalibController);
							break;
						case LaserBrand.NEC:
							LaserAlign = new LaserAlignmentFacadeNec(Emitter,
							StartFacade.Instance.CalibController);
							break;
						case LaserBrand.TELVAREN4:
							LaserAlign = new LaserAlignmentFacadeTelvarenSingleLaser(Emitter,
							StartFacade.Instance.CalibController);
							break;
					}
                    


                    // Demo mode starts the alignment flipped. Normal mode resets the orientation.
                    if (GlobalSettings.GetInstance().DemoLaserAlignMode)
                    {
                       LaserAlign.FlipOrientation();

                    }
                    else
                    {
                       LaserAlign.ResetOrientation();
                    }

                    QtInterface.Instance.ShowWindow();
                    // Tracking is stopped for the alignment. The facade is given the same
                    // controller instance.
                    StartFacade.Instance.CalibController.Stop();


                    // Alignment runs in finger mode. The OptiBar controller is removed, the
                    // curtain is set to manual, and finger input is persisted, just as TouchMode
                    // does.
                    if (!GlobalSettings.GetInstance().HideOptibar)
                    {
                        StartFacade.Instance.RemoveOptibarController();
                        QtInterface.Instance.HideOptibar();
                        Emitter.UpdateCroppingPoly(false, true);
                    }
                    if (Emitter.LCMode != LaserCurtainMode.Manual)
                        Emitter.LCMode = LaserCurtainMode.Manual;
                    QtInterface.Instance.SetFingerOnlyModeBtn();
                    GlobalSettings.GetInstance().Input = EInputType.Finger;
                    GlobalSettings.GetInstance().Save();

                    // The alignment runs only when the emitter holds a calibration. Otherwise the
                    // new facade is disposed straight away.
                    if(Emitter.Calibration!=null && QtInterface.Instance.IsCalibrated)
                        LaserAlign.Run();
                    else
                        LaserAlign.Dispose();
                    break;

                case ButtonType.LaserAlignmentSuccessful:
                    if (LaserAlign != null)
                    {
                        Console.WriteLine("Finish received, closing the Alignment.");
                        LaserAlign.Dispose();

                        //Force it to reload main UI. It should also fix linux window loading issues
                        QtInterface.Instance.IsLoadedMainUI = false;
                        QtInterface.Instance.IsLoadedMainUI = true;
                    }
                    break;

                case ButtonType.LaserAlignmentContinue:
                    // The remaining alignment cases act on the facade built by the last LaserAlign
                    // request. Only Continue checks it for null.
                    if(LaserAlign!=null)
                        LaserAlign.Continue();
                    break;

                case ButtonType.LaserPosFlip:
                    LaserAlign.FlipOrientation();
                    break;

                case ButtonType.LaserPosReset:
                    Console.WriteLine("Reset laser pos");
                    LaserAlign.ResetOrientation();
                    break;

                case ButtonType.LaserRetry:
                    Console.WriteLine("Retry btn pressed");
                    LaserAlign.Retry();
                    break;

                case ButtonType.LaserDistanceFar:
                case ButtonType.LaserDistanceMedium:
                case ButtonType.LaserDistanceClose:
                    // The button type is cast straight to LaserDistance, so the numeric values of
                    // the three distance buttons must equal the matching LaserDistance values.
                    LaserAlign.SetDotDistance((LaserDistance)args.Type);
                    break;

                case ButtonType.SurfaceEven:
                case ButtonType.SurfaceModerate:
                case ButtonType.SurfaceUneven:
                    // Same direct cast, to SurfaceFlatness. The values must match in the same way.
                    LaserAlign.SetSurfaceFlatness((SurfaceFlatness)args.Type);
                    break;

                case ButtonType.CheckDisturbanceAgain:
                    // Re-runs the on-screen disturbance check after a disturbance message. A pass
                    // marks the system calibrated, as a clean automatic calibration would, but
                    // does not save the calibration.
                    var disturbanceChecker = new DisturbanceChecker(Emitter, (int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
                    QtInterface.Instance.IsLoadedMainUI = false;
                    if (!disturbanceChecker.CheckIsDisturbanceOnScreen())
                    {
                        if (Emitter.Calibration != null && Emitter.Calibration.OptiBarSourcePoints.Count == 4)
                            QtInterface.Instance.IsOptibar = true;
                        QtInterface.Instance.IsCalibrated = true;
                        QtInterface.Instance.HideWindow();
                        if (OSHelper.GetCurrentOS() == OS.Linux)
                            QtInterface.Instance.ShowTooltip(LangSource.Get("calibLoadedLinux"));
                        else
                            QtInterface.Instance.ShowTooltip(LangSource.Get("calibLoaded"));
                        
						StartFacade.Instance.IsCalibrated = true;
                        WasLastACSuccessful = true;
                    }
                    else
                    {
                        QtInterface.Instance.ShowDisturbanceInfo();
                        QtInterface.Instance.IsCalibrated = false;
                        QtInterface.Instance.IsOptibar = false;
                        StartFacade.Instance.IsCalibrated = false;
                        WasLastACSuccessful = false;
                    }

                    // Tracking is restarted whether or not the check passed.
                    StartFacade.Instance.CalibController.Start(false);
                    QtInterface.Instance.IsLoadedMainUI = true;
                    break;

                case ButtonType.DebugPressed:
                    // Each press flips the flag, shows the new state in a tooltip, and pushes it
                    // to the emitter.
                    IsDebug = !IsDebug;
                    QtInterface.Instance.ShowTooltip("Debug status: " + ((IsDebug) ? "active" : "inactive"));
                    Emitter.IsDebug = IsDebug;
                    break;

                case ButtonType.UndistortionDebugPressed:
                    // Stops tracking and turns the emitter filter off before showing the
                    // undistortion debug view. The exposure value is chosen by device model.
                    StartFacade.Instance.CalibController.Stop();
                    Emitter.SwitchFilter(false);
                    Emitter.Exposure = VideoDev.VideoSource.Model == VideoDev.DeviceModel.Nec
                        ? 300000 : 300;
                    Emitter.ShowUndistortionDebug();
                    break;

                case ButtonType.EnableAutoStart:
                    GlobalSettings.GetInstance().IsAutoStart = true;
                    
                    ////(Windows-Specific + Common) Write to registry key
                   
                    if (OSHelper.GetCurrentOS() == OS.Windows)
                    {
                        // On Windows, autostart is handled by AutoStartManager.
                        var autoStarter = new AutoStartManager();
                        autoStarter.SetAutoStart(true);
                    }

                    ////(Linux Only) Create autostart on file
                    if (OSHelper.GetCurrentOS() == OS.Linux)
                    {
                        // The Linux autostart is toggled by rewriting the desktop entry with
                        // X-GNOME-Autostart-enabled set to true or false, not by deleting the
                        // file. Like the Windows Run key of the current user, the entry is the
                        // user's own ($XDG_CONFIG_HOME/autostart): /etc/xdg/autostart needs root.
                        var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "autostart", "EyeRIS.desktop");
                        var fileContents = new string[]
                            {
                                "[Desktop Entry]",
                                "Type=Application",
                                "Exec=/usr/local/bin/EyeRIS/EyeRIS.sh",
                                "Hidden=false",
                                "NoDisplay=false",
                                "X-GNOME-Autostart-enabled=true",
                                "Name=EyeRIS",
                                "Comment="
                            };
                        // Creates the autostart folder if it is missing. WriteAllLines then
                        // replaces any existing entry.
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        File.WriteAllLines(filePath, fileContents);
                    }

                    break;

                case ButtonType.DisableAutoStart:
                    GlobalSettings.GetInstance().IsAutoStart = false;
                    
                    ////(Windows-Specific + Common) Remove registry key
                   
                    if (OSHelper.GetCurrentOS() == OS.Windows)
                    {
                        var autoStarter = new AutoStartManager();
                        autoStarter.SetAutoStart(false);
                    }

                    ////(Linux Only) Remove autostart file
                    if (OSHelper.GetCurrentOS() == OS.Linux)
                    {
                        // Writes the same entry as EnableAutoStart, differing only in the enabled
                        // line, which is false here.
                        var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "autostart", "EyeRIS.desktop");
                        var fileContents = new string[]
                            {
                                "[Desktop Entry]",
                                "Type=Application",
                                "Exec=/usr/local/bin/EyeRIS/EyeRIS.sh",
                                "Hidden=false",
                                "NoDisplay=false",
                                "X-GNOME-Autostart-enabled=false",
                                "Name=EyeRIS",
                                "Comment="
                            };
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        File.WriteAllLines(filePath, fileContents);
                    }

                    break;

                case ButtonType.DisableStressMode:
                    // The CPU mode is stored in settings and then applied through the Qt
                    // interface. EnableStressMode does the same with the stress value.
                    GlobalSettings.GetInstance().CpuState = CpuMode.Normal;
                    QtInterface.Instance.SetCpuState();
                    break;

                case ButtonType.EnableStressMode:
                    GlobalSettings.GetInstance().CpuState = CpuMode.Stress;
                    QtInterface.Instance.SetCpuState();
                    break;

                case ButtonType.ShowProcessingTime:
                    // Each press toggles the measure-processing setting.
                    GlobalSettings.GetInstance().IsMeasureProcessing = !(GlobalSettings.GetInstance().IsMeasureProcessing);
                    break;
                case ButtonType.ApplyUpdates:
                    // Both branches pass the same arguments. Only the executable differs by OS.
                    Process process = new Process();
                    process.StartInfo.Arguments = "-apply -restartapp";
                    if (OSHelper.GetCurrentOS() == OS.Linux || OSHelper.GetCurrentOS() == OS.Mac)
                    {
                        process.StartInfo.FileName = "update-script";
                    }
                    else
                    {
                        process.StartInfo.FileName = "updater.exe";
                        process.StartInfo.Arguments = "-apply -restartapp";
                    }
                    process.StartInfo.CreateNoWindow = true;
                    
                    try
                    {
                        process.Start();
                        Console.WriteLine("Applying updates");
                        // The app exits only after the updater process has started. If Start
                        // throws, the stack trace is printed and the app keeps running.
                        Environment.Exit(0);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.StackTrace);
                    }
                    break;

                case ButtonType.CancelUpdate:
                    if (updater != null)
                    {
                        Console.WriteLine("Cancelling update");
                        // Sets the updater's cancel flag if an update was started. The progress
                        // display is hidden either way.
                        updater.CancelDownloading = true;
                    }
                    QtInterface.Instance.HideProgress();
                    break;

                case ButtonType.FailedUpdateOk:
                    QtInterface.Instance.HideProgress();
                    break;

                case ButtonType.StartUpdate:
                    // A new Updater is created for each request, and its progress events are
                    // forwarded to the Qt progress display.
                    updater = new TELVAREN.Update.Updater();
                    updater.ProgressChanged += delegate(object upsource, int progress)
                    {
                        QtInterface.Instance.ShowProgress(progress);
                    };
                    BackgroundWorker updaterWorker = new BackgroundWorker(); 
                    // The download runs on a BackgroundWorker. When it finishes, the Qt interface
                    // is told whether files are ready to apply.
                    updaterWorker.DoWork += delegate(object sender, DoWorkEventArgs e)
                    {
                        bool downloadSuccess = updater.DownloadUpdatedFiles();
                        if (downloadSuccess)
                        {
                            QtInterface.Instance.ShowTooltip(LangSource.Get("updatesReadyTooltip"));
                            QtInterface.Instance.ShowUpdatesDownloaded(true);
                        }
                        else
                        {
                            QtInterface.Instance.ShowUpdatesDownloaded(false);
                        }
                    };
                    QtInterface.Instance.ShowProgress(0);
                    updaterWorker.RunWorkerAsync();
                    break;

                case ButtonType.OffsetCorrectionWindowOpened:
                    if(OffsetCorr!=null)
                        OffsetCorr.OnWindowOpened();

                    break;

                case ButtonType.TroubleShootOffset:
                    // Offset correction needs a calibration. On systems below Windows 8 the
                    // request does nothing.
                    if (!QtInterface.Instance.IsCalibrated)
                    {
                        QtInterface.Instance.ShowTooltip(LangSource.Get("calibrateFirstText"));
                    }
                    else if (global::EyeRIS.Driver.Installer.OSInfo.Instance.IsWin8AndAbove)
                    {
                        // Each request replaces any earlier session. The mouse handler then sends
                        // touches to the new one.
                        OffsetCorr = new ResolutionOffsetCorrection2(Emitter);
                        OffsetCorr.StartAsync();
                    }
                    break;
                case ButtonType.EnableInterfaceSelector:
                    { 
                     // The interface selector can be changed only under the Telvaren splash brand.
                     if(GlobalSettings.GetInstance().Splash==Brand.Telvaren)
                     {
                         GlobalSettings.GetInstance().ExtraInterface = InterfaceSelector.Dynamic;
                         QtInterface.Instance.SetInterfaceSelectorCheckbox(true);
                     }
                        break;
                    }
                case ButtonType.DisableInterfaceSelector:
                    { 
                       if(GlobalSettings.GetInstance().Splash==Brand.Telvaren)
                     {
                         // Under any other splash brand, this request leaves the setting
                         // unchanged.
                         GlobalSettings.GetInstance().ExtraInterface = InterfaceSelector.Standard;
                     }
                        break;
                    }
			}
		}
        /// <summary>
        /// Use this to free unmanaged resources.
        /// </summary>
        public void OnDisconnect()
        {
            // Disposes any active manual calibration and laser alignment. Both fields stay set
            // afterwards.
            if(ManualCalibration!=null)
                ManualCalibration.Dispose();
            if(LaserAlign!=null)
                LaserAlign.Dispose();
        }
	}
}
