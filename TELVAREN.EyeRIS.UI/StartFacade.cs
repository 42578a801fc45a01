/*
 * Builds and runs the process-wide input pipeline from the global settings. It adjusts the Qt
 * interface, creates a multi-sensor blob emitter with a reconnect watcher, picks an HID output
 * controller by OS, driver install and settings, and wraps it in a MultiController together with
 * the optibar controller when input is stylus. It then loads the saved calibration. The
 * HID-switching and optibar methods cast CalibController and use the emitter, so they depend on
 * state that Run sets up. The current and previous HID controllers are kept in fields so
 * ChangeHidMode can swap them and the on-screen keyboard events can trade the driver mouse and
 * touch injection controllers.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.EyeRIS.Facade.Controller;
using TELVAREN.EyeRIS.UI.Controller;
using EyeRIS.Driver.Installer;
using VirtualHID;
using System.Threading;
using TELVAREN_AutoType;
namespace TELVAREN.EyeRIS.UI
{
    public class StartFacade
    {
        /// <summary>
        /// Created on the first read of Instance and reused after that; the private constructor
        /// makes this property the only way to get an instance.
        /// </summary>
        private static StartFacade _Instance;
        public static StartFacade Instance
        {
            get
            {
                if (_Instance == null) _Instance = new StartFacade();
                return _Instance;
            }
        }

        /// <summary>
        /// Set once, when the emitter reports bright ambient light after Run has finished, so the
        /// too-bright notice is shown a single time; nothing in this class resets it.
        /// </summary>
        public bool IsTooBright;
        /// <summary>
        /// Set true only as the last step of Run, so bright-ambient mode changes raised during
        /// startup do not show the notice.
        /// </summary>
        private bool IsDone;
        /// <summary>
        /// Counts RawBlobs events only during the frame-check window opened by AsyncCheckFrames.
        /// </summary>
        private int FrameCount;
        /// <summary>
        /// Created only on the Windows 8+ touch-injection path; keyboardState is the thread that
        /// runs its checkState loop, which raises the visible and minimized events handled below.
        /// </summary>
        private TabTipKeyboard TTK;
        private Thread keyboardState;
	protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(StartFacade));
        private IBlobEmitter emitter;

        public IBlobEmitter Emitter
        {
            get { return emitter; }
            private set { emitter = value; }
        }

        private ECalibration calib;
        public ECalibration Calib
        {
            get { return calib; }
            private set { calib = value; }
        }
	
        /// <summary>
        /// Holds the MultiController built in Run; the other methods cast it back to
        /// MultiController to add, remove and restart member controllers.
        /// </summary>
        private IController calibController;
        public IController CalibController
        {
            get { return calibController; }
            private set { calibController = value; }
        }

        private OptiBarController optiController;
        public OptiBarController OptiController
        {
            get { return optiController; }
            private set { optiController = value; }
        }

        private DeviceReconnector connectionTester; 
        public DeviceReconnector ConnectionTester
        { 
            get { return connectionTester; } 
            set { connectionTester = value; }
        }

        /// <summary>
        /// Mirrors the last successful LoadCalibration result; the ModeChanged handler shows
        /// laser-curtain tooltips only while this is true.
        /// </summary>
        public bool IsCalibrated = false;
        /// <summary>
        /// Set by the CouldNotStart handler and cleared when the controller later raises Started.
        /// </summary>
        public bool DisturbanceDetected = false;
        /// <summary>
        /// The HID controller currently inside the MultiController; ChangeHidMode and the keyboard
        /// handlers remove exactly this one before adding another.
        /// </summary>
        private IController currentSpecificController = null;
        /// <summary>
        /// The controller replaced by the last ChangeHidMode that built a new one, kept so the next
        /// switch can swap it back in instead of creating another.
        /// </summary>
        private IController oldSpecificController = null;
        /// <summary>
        /// Both are set only on the Windows 8+ touch-injection path; the keyboard handlers do
        /// nothing unless the needed controllers exist.
        /// </summary>
        private IController driverMouseController = null;
        private IController touchInjectionController = null;

        private StartFacade() { }

        /// <summary>
        /// While the on-screen keyboard is visible in touch mode on Windows 8+, the touch injection
        /// controller is replaced by the driver mouse controller. The controller is restarted only
        /// if the UI is calibrated, otherwise it stays stopped until a later start.
        /// </summary>
        void TabtipKeyboardOn(object sender, EventArgs e)
        {
            Console.WriteLine("Keyboard is visible now. Switch HID mode from Touch injection to Driver's mouse mode.");
            if (OSInfo.Instance.IsWin8AndAbove && GlobalSettings.GetInstance().CurrentHidMode == HidMode.Touch)
            {
                Console.WriteLine(" stopping calib controller. Switching to Driver's Mouse");
                // A null CalibController casts to null, which the check below handles by doing
                // nothing.
                MultiController mController = (MultiController)CalibController;
                if (driverMouseController != null && mController != null)
                {
                    // Stopping first means no member controller is running while the set of
                    // members changes.
                    mController.Stop();
                    mController.RemoveController(touchInjectionController);
                    mController.AddController(driverMouseController);
                    // Tracking the swap here keeps ChangeHidMode removing whichever controller is
                    // actually active.
                    currentSpecificController = driverMouseController;
                    if (QtInterface.Instance.IsCalibrated)
                    {
                        mController.FastStart();
                    }
                }
            }

        }

        /// <summary>
        /// Undoes TabtipKeyboardOn when the keyboard is minimized, putting touch injection back in
        /// place of the driver mouse under the same OS, mode and calibration conditions.
        /// </summary>
        void TabtipKeyboardOff(object sender, EventArgs e)
        {
            Console.WriteLine("Keyboard is hidden now. If in HID mouse mode change to touch injection mode.");
            if (OSInfo.Instance.IsWin8AndAbove && GlobalSettings.GetInstance().CurrentHidMode == HidMode.Touch)
            {
                Console.WriteLine(" stopping calib controller. Switching to Touch injection");
                MultiController mController = (MultiController)CalibController;
                if (touchInjectionController != null && driverMouseController != null)
                {
                    mController.Stop();
                    mController.RemoveController(driverMouseController);
                    mController.AddController(touchInjectionController);
                    currentSpecificController = touchInjectionController;
                    if (QtInterface.Instance.IsCalibrated)
                    {
                        mController.FastStart();
                    }
                }
            }
        }

        /// <summary>
        /// Sets up the UI, the emitter, the reconnect handling and the HID controller, then loads
        /// the saved calibration. Returns false when no sensor is configured. Any exception in the
        /// setup part is logged and ends the process with exit code 1.
        /// </summary>
        public bool Run(QtEventHandler handler)
        {
            log.Debug ("Run in StartFacade");
	    
            try
            {
                // The optibar is hidden with more than one sensor, when settings ask for it, or
                // for finger input.
                if (GlobalSettings.GetInstance().SensorNum > 1 || GlobalSettings.GetInstance().HideOptibar || GlobalSettings.GetInstance().Input == EInputType.Finger)
                {
                    QtInterface.Instance.HideOptibar();
                }
                
                if (!GlobalSettings.GetInstance().HideOptibar && OSInfo.Instance.IsWin8AndAbove)
                {
                    Console.WriteLine("win 10 specific tabTip keyboard registry setting");
                    // The key is opened writable under the current user; if it does not exist
                    // nothing is written and setup goes on.
                    RegistryKey myreg = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\TabletTip\1.7", true);
                    if (myreg != null)
                    {
                        myreg.SetValue("EnableDesktopModeAutoInvoke", 1, RegistryValueKind.DWord);
                        myreg.Close();
                        myreg.Dispose();
                    }
                }

                // The interface selector appears only for this splash brand, and its checkbox
                // reflects whether the extra interface setting matches the selector's option.
                if (GlobalSettings.GetInstance().Splash == Brand.Mivolix) 
                {
                	QtInterface.Instance.ShowInterfaceSelector();
                    if (GlobalSettings.GetInstance().ExtraInterface == InterfaceSelector.Wii)
                        QtInterface.Instance.SetInterfaceSelectorCheckbox(true);
                    else
                        QtInterface.Instance.SetInterfaceSelectorCheckbox(false);

                }

                if (GlobalSettings.GetInstance().DemoLaserAlignMode)
                {
                    QtInterface.Instance.SetLaserAlignDemoMode();
                }
                else
                {
                    QtInterface.Instance.SetLaserAlignNormalMode();
                }
                
                if (GlobalSettings.GetInstance().DemoAcMode)
                {
                    QtInterface.Instance.SetAcDemoMode();
                }
                else
                {
                    QtInterface.Instance.SetAcNormalMode();
                }

                // The offset correction button needs the setting, Windows 8+, and at most one
                // sensor.
                if (GlobalSettings.GetInstance().AllowOffsetCorrection && OSInfo.Instance.IsWin8AndAbove && 
                        GlobalSettings.GetInstance().SensorNum <= 1)
                    {
                        QtInterface.Instance.ShowOffsetCorrectionBtn();
                    }

                if (GlobalSettings.GetInstance().CpuModeVisible) QtInterface.Instance.SetCpuState();

                // With no sensors configured Run returns false before any controller exists; this
                // also keeps LoadCalibration from dividing the screen width by a zero sensor
                // count.
                if (GlobalSettings.GetInstance().SensorNum > 0)
                {                    
                    emitter = new MultiSensorFacade();
			                // Forwards each processing-details event from the emitter straight to
			                // the UI.
			                emitter.ProcessingTime += (object sender, ProcessingDetails args) =>
			                {
			                    QtInterface.Instance.ShowProcessingDetails(args);
			                };

                    // The sender argument carries the new LaserCurtainMode boxed as object;
                    // tooltips appear only for laser-curtain devices that are already calibrated.
                    emitter.ModeChanged += (object mode, EventArgs args) => 
                    {
                        if (GlobalSettings.GetInstance().IsLC && IsCalibrated)
                        {
                            switch ((LaserCurtainMode)mode)
                            {
                                case LaserCurtainMode.Stylus:
                                    QtInterface.Instance.ShowTooltip(LangSource.Get("stylusModeActive"));
                                    break;
                                case LaserCurtainMode.Finger:
                                    QtInterface.Instance.ShowTooltip(LangSource.Get("fingerModeActive"));
                                    break;
                                case LaserCurtainMode.BrightAmbient:
                                    if (IsDone && !IsTooBright)
                                    {
                                        QtInterface.Instance.ShowTooBrightForTouchInfo();
                                        IsTooBright = true;
                                    }
                                    break;
                            }
                        }
                    };
				
		                // The reconnector watches this emitter and is started before the emitter
		                // itself.
		                connectionTester = new DeviceReconnector(emitter);
                    connectionTester.Start();
                    
                    emitter.Start();
                    emitter.AntiFlickerRepeat = GlobalSettings.GetInstance().AntiFlickerRepeat;
                    connectionTester.DeviceDisconnected += delegate(object sender, EventArgs e) 
                    { 
                        handler.OnDisconnect();
                        QtInterface.Instance.ShowNoDeviceConnected(true);
                    };

                    // The signal controller is started here and kept only as a local variable.
                    var sc = new UI.Controller.SignalController(emitter);
                    sc.Start();

                    // With more than one sensor, the executable relaunches itself with the
                    // restart_ac argument and this UI exits through the Exit button. Otherwise the
                    // emitter is restarted in Run mode and the calibration is reloaded. In both
                    // cases the main UI is marked loaded again, and an automatic calibration that
                    // a disconnect interrupted is resumed by simulating its button.
                    connectionTester.DeviceReConnected += delegate(object sender, EventArgs e)
                    {
                        QtInterface.Instance.IsLoadedMainUI = false;
                        QtInterface.Instance.ShowNoDeviceConnected(false);
                        // restart AC app if sensors > 1, then exit this ui.
                        if (GlobalSettings.GetInstance().SensorNum > 1)
                        {
                            ProcessStartInfo start = new ProcessStartInfo();
                            // For the default application domain FriendlyName is the executable's
                            // file name, so this path points to the running program.
                            start.FileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
                            start.Arguments = "restart_ac";
                            Process proc = new Process();
                            proc.StartInfo = start;
                            proc.Start();
                            QtInterface.Instance.TriggerButtonPress(ButtonType.Exit);                                
                        }
                        else
                        {
                            emitter.Start();
                            emitter.AntiFlickerRepeat = GlobalSettings.GetInstance().AntiFlickerRepeat;
                            emitter.Mode = Facade.Modes.Run;
                            // Assigning the property to itself runs its setter again on the
                            // restarted emitter.
                            emitter.LCMode = emitter.LCMode;
                            LoadCalibration();
                            // LoadCalibration has just set IsEnabled to true in both of its
                            // branches, so the emitter is switched off only around Unshift and the
                            // 200 ms pause, then restored.
                            bool prevState = emitter.IsEnabled;
                            emitter.IsEnabled = false;
                            emitter.Unshift();
                            System.Threading.Thread.Sleep(200);
                            emitter.IsEnabled = prevState;
                        }
                        QtInterface.Instance.IsLoadedMainUI = true;
                        if (QtInterface.Instance.IsCalibrated)
                            QtInterface.Instance.HideWindow();
                        if (AutoCalibration2.EmitterStoppedWhileAC)
                        {
                            AutoCalibration2.EmitterStoppedWhileAC = false;
                            handler.HandleQtButtonClickedUpdate(this, new ButtonClickedEventArgs(ButtonType.AutomaticCalibration, ""));
                        }
                    };
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Errors during setup are logged before exiting with code 1.
                log.Error (e.Message); log.Error (e.StackTrace);
                // Environment.Exit ends the process, so the code after this block runs only when
                // setup succeeded.
                Environment.Exit(1);
            }

            if (emitter != null)
            {
                optiController = new OptiBarController(emitter);

                IController hidController = null;
                // With permanent multi-touch input on Windows, the choice goes as follows. Windows
                // 7 with the driver installed and a mode other than mouse uses the simple HID
                // touch-mouse controller. Windows 8+ uses touch injection or multi-HID touch.
                // Anything else uses the mouse controller. Without permanent input, Linux and Mac
                // are handled below and other systems get the hybrid controller.
                if (GlobalSettings.GetInstance().UsePermanentMTInput && OSHelper.GetCurrentOS().Equals(OS.Windows))
                {
                    if (DriverInstaller.IsInstalled() && GlobalSettings.GetInstance().CurrentHidMode != HidMode.Mouse && OSInfo.Instance.IsWin7)
                    {
                        // Tap-and-hold is switched off and there is a 100 ms pause before the
                        // touch-mouse controller is created.
                        MultiHidController.TurnOffTapAndHold();
                        System.Threading.Thread.Sleep(100);
                        hidController = new SimpleHidTouchMouseController(emitter);

                        GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                        QtInterface.Instance.SetTouchMode();
                    }
                    else if (OSInfo.Instance.IsWin8AndAbove)
                    {
                        // For example, two sensors with the driver installed gives touch injection
                        // plus a standby driver mouse controller for the keyboard swap. One sensor
                        // without the driver gives touch injection only, so the keyboard handlers
                        // find driverMouseController null and do nothing.
                        if (GlobalSettings.GetInstance().SensorNum > 1 || !DriverInstaller.IsInstalled())
                        {
                            if(DriverInstaller.IsInstalled())
                            {
                                MultiHidController.TurnOnTapAndHold(80);
                                driverMouseController = new MultiHidController(emitter, InputType.Mouse);
                            }
                            hidController = new TouchInjectionController(emitter);
                            touchInjectionController = hidController;

                            GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                            QtInterface.Instance.SetTouchMode();

                            TTK = new TabTipKeyboard();
                            TTK.KeyboardVisible += new KeyboardEventHandler(TabtipKeyboardOn);
                            TTK.KeyboardMinimized += new KeyboardEventHandler(TabtipKeyboardOff);

                            keyboardState = new Thread(TTK.checkState);
                            keyboardState.Start();

                        }
                        else
                        {
                            // A single sensor with the driver installed sends touch through the
                            // driver's multi-HID controller, and no keyboard watcher is started.
                            MultiHidController.TurnOnTapAndHold(80);
                            hidController = new MultiHidController(emitter, InputType.Touch);
                            
                            GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                            QtInterface.Instance.SetTouchMode();
                        }
                    }
                    else
                    {
                        hidController = new MouseController(emitter);

                        QtInterface.Instance.SetMouseMode();
                        GlobalSettings.GetInstance().CurrentHidMode = HidMode.Mouse;
                        // Example: Windows 7 with the driver installed but mode set to mouse
                        // reaches this branch and keeps the touch option visible. With no driver
                        // installed, the option is hidden.
                        if (!DriverInstaller.IsInstalled() ||  (
                            !OSInfo.Instance.IsWin7 && !OSInfo.Instance.IsWin8AndAbove))
                        {
                            Console.WriteLine(" mouse only button");
                            QtInterface.Instance.HideTouchMode();
                        }
                    }
                }
                else
                {
                    if (OSHelper.GetCurrentOS().Equals(OS.Mac) || OSHelper.GetCurrentOS().Equals(OS.Linux))
                    {
                        if (OSHelper.GetCurrentOS().Equals(OS.Linux))
                        {
                            // On Linux touch is used only if multi-touch is supported; otherwise
                            // mouse mode is used and the HID mode option is hidden.
                            hidController = new HidTouchControllerUnix(emitter);
                            // The cast succeeds because the controller was just created as
                            // HidTouchControllerUnix.
                            if (!((HidTouchControllerUnix)hidController).SupportMultiTouch())
                            {
                                hidController = new MouseController(emitter);

                                QtInterface.Instance.SetMouseMode();
                                QtInterface.Instance.HideHidModeOption();

                                GlobalSettings.GetInstance().CurrentHidMode = HidMode.Mouse;
                            }
                            else
                            {
                                GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                                QtInterface.Instance.SetTouchMode();
                            }
                        }
                        else
                        {
                            hidController = new MouseController(emitter);

                            QtInterface.Instance.SetMouseMode();
                            QtInterface.Instance.HideHidModeOption();

                            GlobalSettings.GetInstance().CurrentHidMode = HidMode.Mouse;
                        }
                    }
                    else
                        hidController = new HybridController(emitter);
                }

                // For stylus input the optibar controller is added before the HID controller; for
                // other input only the HID controller is a member.
                var mController = new MultiController(emitter);
                if (GlobalSettings.GetInstance().Input == EInputType.Stylus) 
                {
                    mController.AddController(optiController);
                }
                mController.AddController(hidController);
                currentSpecificController = hidController;
                CalibController = mController;
                
                // A failed start clears both calibrated flags in the UI, shows the disturbance
                // info and stops the controller.
                CalibController.CouldNotStart += (sender, e) => 
                { 
                    Console.WriteLine("Disturbance detected while starting calibcontroller");
                    QtInterface.Instance.IsCalibrated = false;
                    QtInterface.Instance.IsOptibar = false;
                    QtInterface.Instance.ShowDisturbanceInfo();
                    DisturbanceDetected = true;
                    CalibController.Stop();
                };

                // This handler unsubscribes itself the first time it runs, so it reacts to only
                // one start.
                CalibController.Started += new EventHandler(CalibController_Started);
                Console.WriteLine("Setting LC Modes");
                if (GlobalSettings.GetInstance().Input == EInputType.Finger)
                {
                    QtInterface.Instance.SetFingerOnlyModeBtn();
                }
                else {
                    QtInterface.Instance.setStylusOnlyModeBtn();
                }

                // Laser-curtain devices take their mode from the input type and then wait 200 ms;
                // other devices always use stylus mode.
                if (GlobalSettings.GetInstance().IsLC)
                {
                    emitter.LCMode = GlobalSettings.GetInstance().Input == EInputType.Finger ? LaserCurtainMode.Finger : LaserCurtainMode.Stylus;
                    System.Threading.Thread.Sleep(200);
                }
                else
                {
                    emitter.LCMode = LaserCurtainMode.Stylus;
                }
                
                System.Console.WriteLine("Loading Calibration...");
                // This must come after CalibController is assigned, because LoadCalibration starts
                // it.
                LoadCalibration();

                AsyncCheckFrames();
            }
            else
            {
                return false;
            }

            QtInterface.Instance.IsLoadedMainUI = true;
            IsDone = true;
            return true;
        }

        /// <summary>
        /// Switching to the mode already in use does nothing. If a previous controller is saved, it
        /// is swapped with the current one. Otherwise a new controller is built for the mode and
        /// the current one is saved. Example: starting on touch injection and switching to mouse
        /// saves touch injection and adds a new MouseController. Switching back to touch then just
        /// swaps the two, with no new controller.
        /// </summary>
        public void ChangeHidMode(HidMode mode)
        {
            Console.WriteLine("in func change hid mode from " + GlobalSettings.GetInstance().CurrentHidMode + " to " + mode);
            if (mode == GlobalSettings.GetInstance().CurrentHidMode)
                return;

            Console.WriteLine(" stopping calib controller");
            MultiController mController = (MultiController)CalibController;
            mController.Stop();
            // This removes whichever controller is active, including one that a keyboard handler
            // put in place.
            mController.RemoveController(currentSpecificController);
            if (oldSpecificController != null)
            {
                mController.AddController(oldSpecificController);

                IController temp = oldSpecificController;
                oldSpecificController = currentSpecificController;
                currentSpecificController = temp;

                Console.WriteLine(" assigning from old saved controller");
                if(QtInterface.Instance.IsCalibrated) { 
                    mController.FastStart();
                }
                if (mode == HidMode.Touch) 
                {
                    QtInterface.Instance.ShowTooltip(LangSource.Get("touchInputActive"));
                } 
                else {
                    QtInterface.Instance.ShowTooltip(LangSource.Get("mouseInputActive"));
                }
                GlobalSettings.GetInstance().CurrentHidMode = mode;
            }
            else
            {
                Console.WriteLine("Save old controller ");
                oldSpecificController = currentSpecificController;

                IController hidController = null;

                Console.WriteLine(" change hid mode");
                if (GlobalSettings.GetInstance().UsePermanentMTInput)
                {
                    // A branch that leaves hidController null (an OS not covered here) keeps the
                    // current controller, below.
                    if (mode == HidMode.Touch)
                    {
                        if (OSInfo.Instance.IsWin7)
                        {
                            Console.WriteLine(" Activate touch mode");
                            MultiHidController.TurnOffTapAndHold();
                            System.Threading.Thread.Sleep(100);
                            hidController = new HidTouchMouseController(emitter);

                            QtInterface.Instance.ShowTooltip(LangSource.Get("touchInputActive"));
                            GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                        }
                        else if (OSInfo.Instance.IsWin8AndAbove)
                        {
                            if (GlobalSettings.GetInstance().SensorNum > 1 || !DriverInstaller.IsInstalled())
                            {
                                Console.WriteLine(" Activate touch mode");
                                if (DriverInstaller.IsInstalled())
                                {
                                    MultiHidController.TurnOnTapAndHold(80);
                                    driverMouseController = new MultiHidController(emitter, InputType.Mouse);
                                }
                                hidController = new TouchInjectionController(emitter);
                                touchInjectionController = hidController;

                                QtInterface.Instance.ShowTooltip(LangSource.Get("touchInputActive"));
                                GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                            }
                            else
                            {
                                Console.WriteLine(" Activate touch mode");
                                MultiHidController.TurnOnTapAndHold(80);
                                hidController = new MultiHidController(emitter, InputType.Touch);

                                QtInterface.Instance.ShowTooltip(LangSource.Get("touchInputActive"));
                                GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                            }
                        }
                        else if (OSHelper.GetCurrentOS().Equals(OS.Linux))
                        {
                            hidController = new HidTouchControllerUnix(emitter);
                            if (!((HidTouchControllerUnix)hidController).SupportMultiTouch())
                            {
                                hidController = new MouseController(emitter);

                                QtInterface.Instance.SetMouseMode();
                                QtInterface.Instance.HideHidModeOption();

                                GlobalSettings.GetInstance().CurrentHidMode = HidMode.Mouse;
                            }
                            else
                            {
                                GlobalSettings.GetInstance().CurrentHidMode = HidMode.Touch;
                                QtInterface.Instance.SetTouchMode();
                            }
                        }

                    }
                    else
                    {
                        Console.WriteLine(" Activate mouse only mode");
                        hidController = new MouseController(emitter);

                        GlobalSettings.GetInstance().CurrentHidMode = HidMode.Mouse;
                        QtInterface.Instance.SetMouseMode();
                        QtInterface.Instance.ShowTooltip(LangSource.Get("mouseInputActive"));
                    }
                }
                else
                {
                    // Without permanent multi-touch input this branch does not look at mode:
                    // Windows 7 gets the hybrid controller, and Windows 8+ gets touch injection,
                    // plus a driver mouse controller when the driver is installed.
                    if (OSInfo.Instance.IsWin7)
                    {
                        hidController = new HybridController(emitter);
                    }
                    else if (OSInfo.Instance.IsWin8AndAbove)
                    {
                        if (DriverInstaller.IsInstalled())
                        {
                            MultiHidController.TurnOnTapAndHold(80);
                            driverMouseController = new MultiHidController(emitter, InputType.Mouse);
                        }
                        hidController = new TouchInjectionController(emitter);
                        touchInjectionController = hidController;
                    }
                }

                // Falling back reinstates the saved controller and clears the slot, so the next
                // switch builds a new controller rather than swapping.
                if (hidController == null)
                {
                    hidController = oldSpecificController;
                    oldSpecificController = null;
                }
                mController.AddController(hidController);
                currentSpecificController = hidController;
                CalibController = mController;

                // As in the swap branch, the controller is restarted only when calibrated;
                // otherwise it stays stopped.
                if(QtInterface.Instance.IsCalibrated) { 
                    mController.FastStart();
                }
            }
        }

        /// <summary>
        /// Removing a new delegate for the same method and target matches the subscribed one, so
        /// this handler runs once. The UI is marked as having an optibar only when the first
        /// calibration has exactly four optibar source points.
        /// </summary>
        void CalibController_Started(object sender, EventArgs e)
        {
            Console.WriteLine("Calib Controller is started, stylus/fingers should be working now");
            CalibController.Started -= new EventHandler(CalibController_Started);
			if (emitter.GetCalibration(0).OptiBarSourcePoints != null && emitter.GetCalibration(0).OptiBarSourcePoints.Count == 4)
                QtInterface.Instance.IsOptibar = true;
            QtInterface.Instance.IsCalibrated = true;
            DisturbanceDetected = false;
        }

        private void LoadCalibration()
        {
            // Each sensor gets an equal share of the screen width and the full height. For
            // example, a 3840 by 1080 screen with two sensors loads each calibration at 1920 by
            // 1080.
            if (emitter.LoadCalibration((int)(QtInterface.Instance.ScreenSize.X / GlobalSettings.GetInstance().SensorNum), (int)QtInterface.Instance.ScreenSize.Y, ResolutionChangeNotifier.Instance))
            {
                Console.WriteLine("Calibration is successfully loaded!");
                emitter.IsEnabled = true;
                emitter.ResetBackgroundTable();
                // The result of starting with true sets both calibrated flags. The loaded tooltip,
                // with a separate text on Linux, appears only on success.
                bool success = CalibController.Start(true);
                Console.WriteLine("CalibController start result: " + success);

                QtInterface.Instance.IsCalibrated = success;
                this.IsCalibrated = success;  
                if (success)
                {
                    Console.WriteLine("[StartFacade] Show started tooltips.");
                    if (TELVAREN_AutoType.OSHelper.GetCurrentOS() == TELVAREN_AutoType.OS.Linux)
                        QtInterface.Instance.ShowTooltip(LangSource.Get("calibLoadedLinux"));
                    else
                        QtInterface.Instance.ShowTooltip(LangSource.Get("calibLoaded"));
                }
            }
            else
            {
                // On failure only the UI flag is cleared; this.IsCalibrated keeps its earlier
                // value, and the emitter is enabled anyway.
                QtInterface.Instance.IsCalibrated = false;
                emitter.IsEnabled = true;
            }
        }

        /// <summary>
        /// Stops the controller, adds the optibar controller and restarts it whether or not it had
        /// been running.
        /// </summary>
        public void AddOptibarController()
        {
            Console.WriteLine("in func AddOptibarController");
            Console.WriteLine(" stopping calib controller");
            MultiController mController = (MultiController)CalibController;
            mController.Stop();
            mController.AddController(optiController);
            mController.FastStart();
        }

        /// <summary>
        /// Restarts after removing the optibar controller only if the controller was running
        /// beforehand.
        /// </summary>
        public void RemoveOptibarController()
        {
            Console.WriteLine("in func RemoveOptibarController");
            Console.WriteLine(" stopping calib controller");
            MultiController mController = (MultiController)CalibController; ;
            bool startAgain = false;
            if (mController.IsRunning)
            {
                mController.Stop();
                startAgain = true;
            }
            mController.RemoveController(optiController);
            if (startAgain)
                mController.FastStart();
        }

        /// <summary>
        /// Counts raw blob events for 50000 ms (50 s). The timer stops itself and detaches the
        /// counter in its Elapsed handler, so the check runs once. Fewer than 20 frames, say 12,
        /// brings the window up with the bad-USB info.
        /// </summary>
        private void AsyncCheckFrames()
        {
            emitter.RawBlobs += new BlobEventHandler(this.CountFrames);
            System.Timers.Timer sensorRunningTimer = new System.Timers.Timer();
            sensorRunningTimer.Interval = 50000;
            sensorRunningTimer.Start();

            Console.WriteLine(" start sensor timer");
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not on the UI thread.
            sensorRunningTimer.Elapsed += delegate(object sender, System.Timers.ElapsedEventArgs e) 
            { 
                sensorRunningTimer.Stop();
                emitter.RawBlobs -= new BlobEventHandler(this.CountFrames);
                if (FrameCount < 20)
                {
                    QtInterface.Instance.ShowWindow();
                    QtInterface.Instance.ShowBadUSBInfo();
                    Console.WriteLine("Not enough frames received since start:" + FrameCount);
                    log.Debug ("Not enough frames received since start:" + FrameCount);
                }
                else
                {
                    Console.WriteLine("Frames received since startup: " + FrameCount);
                    log.Debug ("Frames received since startup: " + FrameCount);
                }
            };
        }

        private void CountFrames(object sender, BlobEventArgs args)
        {
            FrameCount++;
        }

        /// <summary>
        /// Resets touch injection only while it is the active HID controller; otherwise the call
        /// does nothing.
        /// </summary>
        public void ResetTouchInjection()
        {
            if(touchInjectionController != null && touchInjectionController == currentSpecificController)
            {
                (touchInjectionController as TouchInjectionController).Reset();
            }
        }
    }
}
