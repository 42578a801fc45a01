/*
 * Wraps a native Qt UI library ("QtUI") behind a singleton that is created on first use. Each
 * public method or property turns managed values into the flat arguments the exported cdecl
 * functions take, and forwards them. Strings cross as UTF-8 byte arrays, sent either with their
 * byte count or ending in a zero byte. Point and index lists are flattened into int arrays that
 * stay pinned only for the length of one call. Native button presses and mouse clicks come back
 * through two registered function pointers and are raised as the ButtonClickedUpdate and
 * MouseClickedUpdate events. The class also records the last error screen it showed, so the
 * troubleshooting guide can open at a matching section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using TELVAREN.Tools.Maths;
using System.Threading;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN_AutoType;


namespace TELVAREN.EyeRIS.UI
{
    public class QtInterface
    {
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(QtInterface));
        /// <summary>
        /// Holds the single instance. The getter of Instance creates it on first access, and the
        /// private constructor leaves no other way to make one.
        /// </summary>
        private static QtInterface _Instance = null;
        private QtInterface() {}
        /// <summary>
        /// Last error screen shown through this class. ShowDisturbanceInfo, ShowACFailedInfo and
        /// ShowBadUSBInfo set it, and openTroubleShootDocSection reads it. ShowNotCalibratedInfo
        /// and RemoveErrorUi leave it unchanged.
        /// </summary>
        ErrorState CurrentError = ErrorState.NoError;

        public static QtInterface Instance
        {
            get { if (_Instance == null) _Instance = new QtInterface(); return _Instance;}
        }

        /// <summary>
        /// Raised from ButtonClickedCB, either for a press reported by the native side or for one
        /// simulated by TriggerButtonPress.
        /// </summary>
        public event ButtonClickedEventHandler ButtonClickedUpdate;

        #region import from qt

        /// <summary>
        /// Each text arrives as a byte array followed by its length in bytes, so the native side
        /// does not need a terminating zero. The trailing ints and bools come from GlobalSettings
        /// in Run.
        /// </summary>
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void start(int numConnected, byte[] appname, int len1, byte[] notConnectedText, int len2, byte[] alreadyRunningText, int len3, byte[] openBtnText,int len4, byte[] exitBtnText, int len5, byte[] version, int len6, int splashBrand, bool IsLC, int LaserModel, bool autoStartVisible, bool cpuModeVisible);

        /// <summary>
        /// Takes a function pointer that the native side calls back with a button id and a text.
        /// StartApp passes the pointer made from buttonDel.
        /// </summary>
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setButtonClickedCallback(IntPtr del);
        
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setIsCalibrated(bool b);
        
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setIsConnected(bool b);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)] 
        private static extern void showFirstLoading(int splashtype);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showUI();
        
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void closeSplash(bool showMainWindow);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setIsLoadedMainUI(bool b);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setIsLoadedLaserUI(bool b);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showNotCalibratedInfo();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showACFailedInfo();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void removeErrorUi();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showBadUSBInfo();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setIsOptibar(bool b);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showCalibration();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideCalibration();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLCEB();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void exitapp();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void moveCrosshairTo(int x, int y);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getScreenWidth();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getScreenHeight();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void processEvents();

        /// <summary>
        /// Every IntPtr points to a pinned int array holding length elements. ShowBlobs builds one
        /// array per blob property, all in the same blob order.
        /// </summary>
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void showBlobs(IntPtr x, IntPtr y, IntPtr width, IntPtr height, IntPtr id, int sensorID, IntPtr intensity, int canvasWidth, int canvasHeight, int length);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showOptiBarCalibration();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideOptiBarCalibration();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setOptiBarCrossHairNo(int no);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showNoDevice(bool b);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showDisturbanceInfo();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideWindow();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showTooltip(byte[] text, int length);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideIcon();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showUpdatesAvailable();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showTooBrightForTouchInfo();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideMessage();
         
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setAutoStartCheckbox(bool b);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setStressModeCheckbox(bool b);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showLaserAlign(bool visible);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaserFlippedVertically(bool isflipped);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void showProcessingDetails(double time, int fps, int dfps, int hblank, int frame, int startX, int startY, int width, int height);

        /// <summary>
        /// points and debugPoints are pinned int arrays from SetLaserAlignDots. size is the number
        /// of dots, not the number of ints.
        /// </summary>
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setLaserAlignDots(int* points, int* debugPoints, int size, double debugRadius);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setLaserAlignDotPos(int* points, int* debugPoints, int size, double debugRadius);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setActiveLaserAlignDots(IntPtr indeces, int size);
        
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setLaserAlignAccuracy(int p, int index, IntPtr debugPoint);
        
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setGreenDot(bool isGreen, int index);

        /// <summary>
        /// No length is passed, so the caller must end the text with a zero char.
        /// </summary>
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaserAlignDebugText(char[] text);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setShowHandOnDots(int* indeces, int size, bool inverted);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaserAlignAccuracyThreshold(int threshold);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setRightAlignOnDots(int* indeces, int size);
     
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setLeftAlignInfoOnDots(int* indeces, int size);
        
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setDotVisible(int index, bool visible);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaserAlignDotIntensity(double intens, double maxIntens, int index);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showAlignState(int index);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setAttachMarkerAngle(int index, int angle);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideLaserAlignInfo();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaserAlignInfoType(int index, int type);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showLaserAlignRetryCancelView(bool visible);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setCustomAccuracyText(int index, byte[] text);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setIsSignal(bool signal);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideTouchMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setMouseOnlyMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setTouchMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setAcDemoMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setAcNormalMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaserAlignDemoMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setLaserAlignNormalMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setStylusOnlyMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setFingerOnlyMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setAutoSensingOnlyMode();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideHidModeOptions();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideOptibar();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showOptibar();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showProgress(int progress);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideProgress();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showUpdatesDownloaded(bool success);

        /// <summary>
        /// keys and values are arrays of pointers to UTF-8 bytes, with klengths and vlengths giving
        /// the byte count of each. SetText pins the bytes for the whole call.
        /// </summary>
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        unsafe private static extern void setText(byte** keys, byte** values,
          int[] klengths, int[] vlengths, int length);


        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showMultiLaserScreen(int totalLasers, int screenIndex, int screenWidth);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showOffsetCorrectionWindow();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void hideOffsetCorrectionWindow();

        /// <summary>
        /// Registered by SetMouseCallback with the pointer made from mouseDel.
        /// </summary>
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setMouseCallback(IntPtr del);      
        
        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showOffsetCorrectionBtn();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void startApp();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showAutoCalibrationWindow(bool visible);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showAutoCalibrationPattern(IntPtr image, int width, int height);

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void showInterfaceSelector();

        [DllImport("QtUI", CallingConvention = CallingConvention.Cdecl)]
        private static extern void setInterfaceSelectorCheckbox(bool b);

        #endregion

        /// <summary>
        /// The Cdecl attribute makes the function pointer made from this delegate match the calling
        /// convention of the native imports.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ButtonClickedCBDelegate(int id, string str);

        /// <summary>
        /// The delegate is kept in a field for as long as the native side may call its pointer. A
        /// delegate that is collected would leave that pointer invalid.
        /// </summary>
        private ButtonClickedCBDelegate buttonDel;
        private IntPtr buttonDelPtr;

        /// <summary>
        /// Held for the same reason as buttonDel. SetMouseCallback replaces it on each call.
        /// </summary>
        private MouseClickedCBDelegate mouseDel = null;
        private IntPtr mouseDelPtr;
        
        public event MouseClickedEventHandler MouseClickedUpdate;
        
        /// <summary>
        /// Cached copies of the last values sent to the native side. The getters return these
        /// without asking the native library.
        /// </summary>
        private bool _IsCalibrated = false;
        private bool _IsSignal = false;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MouseClickedCBDelegate(int x, int y);

        public void SetLCEB()
        {
            setLCEB();
        }

        public void HideTooltip()
        {
            hideMessage();
        }

        /// <summary>
        /// Write-only: the value is logged and forwarded, and is not kept here.
        /// </summary>
        public bool IsOptibar
        {
            set 
            {
                Console.WriteLine("Set optibar: " + value);
                setIsOptibar(value);
            }
        }

        /// <summary>
        /// The setter stores the value first and then informs the native side, so the getter
        /// matches what was last sent.
        /// </summary>
        public bool IsCalibrated
        {
            get
            {
                return _IsCalibrated;
            }
            set
            {
                _IsCalibrated = value;
                setIsCalibrated(value);
                Console.WriteLine("Set Calibrated: " + value);
            }
        }

        public bool IsConnected
        {            
            set
            {
                setIsConnected(value);
            }
        }

        public bool IsLoadedMainUI
        {
            set
            {
                setIsLoadedMainUI(value);
            }
        }

        public bool IsLoadedLaserUI
        {
            set
            {
                setIsLoadedLaserUI(value);
            }
        }

        public void ShowNoDeviceConnected(bool b)
        {
            showNoDevice(b);
        }

        /// <summary>
        /// Same pattern as IsCalibrated: the field is cached, and the value is forwarded on every
        /// set, even when it has not changed.
        /// </summary>
        public bool IsSignal { 
            get { return _IsSignal; }
            set { _IsSignal = value; setIsSignal(value); }
        }

        /// <summary>
        /// The button and mouse callbacks are registered before startApp runs, so they exist by the
        /// time the native app begins. The delegates are stored in fields before their pointers are
        /// handed over.
        /// </summary>
        public void StartApp()
        {
            buttonDel = new ButtonClickedCBDelegate(ButtonClickedCB);
            buttonDelPtr = Marshal.GetFunctionPointerForDelegate(buttonDel);
            setButtonClickedCallback(buttonDelPtr);
            SetMouseCallback();
            startApp();
        }

        /// <summary>
        /// Each text goes across as UTF-8 together with its byte count, not its char count. For
        /// example, "é" is one char but two bytes, so 2 is sent. The last five arguments are read
        /// from GlobalSettings at the moment of the call.
        /// </summary>
        public void Run(int numConnected, string appname, string notConnectedText, string alreadyRunningText, string openBtnText, string exitBtnText, string version)
        {
            
            start(numConnected, Encoding.UTF8.GetBytes(appname), Encoding.UTF8.GetByteCount(appname), Encoding.UTF8.GetBytes(notConnectedText), Encoding.UTF8.GetByteCount(notConnectedText), Encoding.UTF8.GetBytes(alreadyRunningText), Encoding.UTF8.GetByteCount(alreadyRunningText), Encoding.UTF8.GetBytes(openBtnText), Encoding.UTF8.GetByteCount(openBtnText), Encoding.UTF8.GetBytes(exitBtnText), Encoding.UTF8.GetByteCount(exitBtnText), Encoding.UTF8.GetBytes(version), Encoding.UTF8.GetByteCount(version), (int)GlobalSettings.GetInstance().Splash, GlobalSettings.GetInstance().IsLC, (int) GlobalSettings.GetInstance().LaserAlign, GlobalSettings.GetInstance().AutoStartVisible, GlobalSettings.GetInstance().CpuModeVisible);
        }

        /// <summary>
        /// Runs when the native side calls back, and also when TriggerButtonPress calls it. The raw
        /// id is cast to ButtonType without any range check.
        /// </summary>
        private void ButtonClickedCB(int id, string str)
        {
            Console.WriteLine("Button Press received: " + id + " Text: "+str);
            // The null check skips raising the event when nobody has subscribed.
            if (ButtonClickedUpdate != null) ButtonClickedUpdate(this, new ButtonClickedEventArgs((ButtonType)id, str));
        }

        /// <summary>
        /// Called through mouseDelPtr. It passes the native x and y unchanged into
        /// MouseClickedEventArgs.
        /// </summary>
        private void MouseClickedCB(int x, int y)
        {
            Console.WriteLine("Mouse Press received x: "+x + " y: "+y);
            if (MouseClickedUpdate != null) MouseClickedUpdate(this, new MouseClickedEventArgs(x, y));
        }

        /// <summary>
        /// Simulates a native press. The press takes the same path, including logging, but carries
        /// an empty text.
        /// </summary>
        public void TriggerButtonPress(ButtonType type)
        {
            ButtonClickedCB((int)type, "");
        }

        public void ShowCalibrationWindow(bool visible)
        {
            Console.WriteLine("Show calibration window - " + visible);
            if (visible) showCalibration();
            else hideCalibration();
        }

        public void SetAutoStartCheckbox(bool b)
        {
            setAutoStartCheckbox(b);
        }

        public void SetStressModeCheckbox(bool b)
        {
            Console.WriteLine("stressmode checkbox: "+b);
            setStressModeCheckbox(b);
        }

        /// <summary>
        /// Reads CpuState once for the log line and once for the switch. Stress starts a background
        /// spinner and ticks the checkbox, and Normal clears it. Any other CpuMode value changes
        /// nothing.
        /// </summary>
        public void SetCpuState()
        {
            Console.WriteLine("set cpu state: " + GlobalSettings.GetInstance().CpuState);
            switch (GlobalSettings.GetInstance().CpuState)
            {
                case CpuMode.Stress:
                    // The thread runs wasteCpu at the lowest priority and stops by itself once
                    // CpuState is no longer Stress. Each call in Stress mode starts a new thread
                    // and stores it in the same field.
                    KeepCpuAwakeThread = new Thread(wasteCpu);
                    KeepCpuAwakeThread.Priority = ThreadPriority.Lowest;
                    KeepCpuAwakeThread.Start();
                    SetStressModeCheckbox(true);
                    break;
                case CpuMode.Normal:
                    SetStressModeCheckbox(false);
                    break;
            }
        }

        public void HideTouchMode()
        {
            hideTouchMode();
        }

        public void SetTouchMode()
        {
            setTouchMode();
        }

        public void SetMouseMode()
        {
            setMouseOnlyMode();
        }

        public void SetAcDemoMode()
        {
            setAcDemoMode();
        }

        public void SetAcNormalMode()
        {
            setAcNormalMode();
        }

        public void SetLaserAlignDemoMode()
        {
            setLaserAlignDemoMode();
        }

        public void SetLaserAlignNormalMode()
        {
            setLaserAlignNormalMode();
        }

        public void SetLaserAlignAccuracyThreshold(int threshold)
        {
            setLaserAlignAccuracyThreshold(threshold);
        }

        public void ShowLaserAlignWindow(bool visible)
        {
            showLaserAlign(visible);
        }
        /// <summary>
        /// Coordinates are truncated toward zero, so (12.7, -3.2) is sent as (12, -3). When
        /// debugPoint is null nothing is sent at all. That differs from the two-argument overload,
        /// which sends a zero pointer.
        /// </summary>
        unsafe public void SetLaserAlignAccuracy(int accuracyPercent, int index, EVector debugPoint)
        {
            if (debugPoint != null)
            {

                int[] debugInts = { (int)debugPoint.X, (int)debugPoint.Y };
                // The pointer is valid only inside this block, because the array may move once it
                // is unpinned.
                fixed (int* uints = &debugInts[0])
                {
                    setLaserAlignAccuracy(accuracyPercent, index, (IntPtr)uints);
                }
            }
        }

        public void SetGreenDot(bool isGreen, int index)
        {
            setGreenDot(isGreen, index);
        }

        /// <summary>
        /// Sends the accuracy with a zero pointer in place of a debug point.
        /// </summary>
        public void SetLaserAlignAccuracy(int accuracyPercent, int index)
        {
            setLaserAlignAccuracy(accuracyPercent, index, IntPtr.Zero);
        }
               
        public void SetDotVisible(int index, bool visible)
        {
            setDotVisible(index, visible);
        }

        public void ShowOptiBarCalibrationWindow(bool visible)
        {
            if (visible) showOptiBarCalibration();
            else hideOptiBarCalibration();
        }

        public void SetOptiBarCrossHairNo(int no)
        {
            setOptiBarCrossHairNo(no);
        }

        /// <summary>
        /// Coordinates are truncated to ints before they are sent.
        /// </summary>
        public void MoveCrosshairTo(EVector v)
        {
            moveCrosshairTo((int)v.X, (int)v.Y);
        }

        /// <summary>
        /// Hides the crosshair by moving it to (5000, 5000) rather than through a separate native
        /// call.
        /// </summary>
        public void HideCrosshair()
        {
            moveCrosshairTo(5000, 5000);
        }

        /// <summary>
        /// Asks the native side for width and height on every access, which makes two calls each
        /// time.
        /// </summary>
        public EVector ScreenSize
        {
            get { return new EVector(getScreenWidth(), getScreenHeight()); }
        }

        public void Update()
        {
            processEvents();
        }

        public void Exit()
        {
            exitapp();
        }

        /// <summary>
        /// Records the error before showing it, so that a later openTroubleShootDocSection opens
        /// the matching section.
        /// </summary>
        public void ShowDisturbanceInfo()
        {
            CurrentError = ErrorState.LightDisturbance;
            showDisturbanceInfo();
        }

        public void ShowNotCalibratedInfo()
        {
            showNotCalibratedInfo();
        }

        public void ShowACFailedInfo()
        {
            CurrentError = ErrorState.ACFailed;
            showACFailedInfo();
        }

        public void ShowBadUSBInfo()
        {
            CurrentError = ErrorState.BadUSB;
            showBadUSBInfo();
        }

        public void CloseSplash(bool showMainWindow)
        {
            closeSplash(showMainWindow);
        }

        public void HideWindow()
        {
            hideWindow();
        }

        public void ShowTooltip(string text)
        {   
            showTooltip(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetByteCount(text));
        }

        public void ShowUpdatesAvailable()
        {
            showUpdatesAvailable();
        }

        /// <summary>
        /// Brings the window up first so that the message has a visible window.
        /// </summary>
        public void ShowTooBrightForTouchInfo()
        {
            showUI();
            showTooBrightForTouchInfo();
        }
        public void ShowWindow()
        {
            showUI();
        }

        public void setStylusOnlyModeBtn()
        {
            setStylusOnlyMode();
        }

        public void SetFingerOnlyModeBtn()
        {
            setFingerOnlyMode();
        }

        public void setAutoSensingOnlyModeBtn()
        {
            setAutoSensingOnlyMode();
        }

        public void HideIcon()
        {
            hideIcon();
        }

        /// <summary>
        /// Nothing is sent when dots is empty. The count passed is dots.Count, and both converted
        /// arrays are pinned together for the single call.
        /// </summary>
        unsafe public void SetLaserAlignDots(IList<EVector> dots, IList<EVector> debug, double debugRadius)
        {
            if (dots.Count > 0)
            {
                int[] points = TypeConverter.VectorsToOneDimIntArray(dots);
                int[] debugPoints = TypeConverter.VectorsToOneDimIntArray(debug);
                fixed (int* uints = &points[0])
                {
                    // The first element of the debug array is pinned as well, so debug must
                    // convert to at least one int.
                    fixed (int* dUints = &debugPoints[0])
                    {
                        setLaserAlignDots(uints, dUints, dots.Count, debugRadius);
                    }
                }
            }
        }

        /// <summary>
        /// A null or empty list is sent as a zero pointer with size 0. Otherwise the indices are
        /// copied into an array and pinned for the call.
        /// </summary>
        unsafe public void SetActiveLaserAlignDots(List<int> indeces)
        {
            if (indeces != null && indeces.Count > 0)
            {
                int[] items = indeces.ToArray();
                fixed (int* uints = &items[0])
                {
                    setActiveLaserAlignDots((IntPtr)uints, indeces.Count);
                }

            }
            else
            {
                setActiveLaserAlignDots(IntPtr.Zero, 0);
            }

        }

        /// <summary>
        /// Wraps the single index in a one-element array, so size is always 1.
        /// </summary>
        unsafe public void SetLeftAlignInfoOnDot(int idx)
        {
            List<int> indeces = new List<int>();
            indeces.Add(idx);

            if (indeces.Count > 0)
            {
                int[] items = indeces.ToArray();
                fixed (int* uints = &items[0])
                {
                    setLeftAlignInfoOnDots(uints, indeces.Count);
                }

            }
        }

        /// <summary>
        /// Same one-element wrapping as SetLeftAlignInfoOnDot, sent to setRightAlignOnDots.
        /// </summary>
        unsafe public void SetRightAlignDot(int idx)
        {
            List<int> indeces = new List<int>();
            indeces.Add(idx);

            if (indeces.Count > 0)
            {
                int[] items = indeces.ToArray();
                fixed (int* uints = &items[0])
                {
                    setRightAlignOnDots(uints, indeces.Count);
                }

            }
        }

        /// <summary>
        /// The DotInfoType value is cast to int, so native and managed values must keep the same
        /// numbering.
        /// </summary>
        public void ShowLaserAlignInfo(int index, DotInfoType type)
        {
            setLaserAlignInfoType(index, (int)type);
        }

        public void ShowLaserAlignRetryCancelView(bool visible)
        {
            showLaserAlignRetryCancelView(visible);
        }

        /// <summary>
        /// Shorthand for the overload below with inverted set to false.
        /// </summary>
        public void ShowHandOnDots(List<int> indeces)
        {
            ShowHandOnDots(indeces, false);
        }

        /// <summary>
        /// A null or empty list sends a null pointer with size 0. Otherwise the indices are pinned
        /// for the duration of the call.
        /// </summary>
        unsafe public void ShowHandOnDots(List<int> indeces, bool inverted)
        {
            if (indeces == null || indeces.Count == 0)
            {
                setShowHandOnDots(null, 0, inverted);
            }
            else
            {
                int[] items = indeces.ToArray();
                fixed (int* uints = &items[0])
                {
                    setShowHandOnDots(uints, indeces.Count, inverted);
                }
            }
        }

        unsafe public void ShowHandOnDot(int idx)
        {
            ShowHandOnDot(idx, false);
        }

        /// <summary>
        /// Routes a single index through ShowHandOnDots as a one-element list.
        /// </summary>
        unsafe public void ShowHandOnDot(int idx, bool inverted)
        {
            List<int> indeces = new List<int>();
            indeces.Add(idx);
            ShowHandOnDots(indeces, inverted);
        }

        public void SetLaserAlignDebugText(string text)
        {
            // Appends a zero char because the native function takes no length.
            setLaserAlignDebugText((text + "\0").ToCharArray());
        }

        public void ShowProcessingDetails(ProcessingDetails p)
        {
            // Passes the fields in the order the native signature expects. Framesize goes to the
            // parameter named frame.
            showProcessingDetails(p.ProcessingTime, p.Fps, p.Dfps, p.HBlank, p.Framesize, p.StartX, p.StartY, p.Width, p.Height);
        }

        public void SetLaserAlignDotIntensity(double intens, double maxIntens, int index)
        {
            // Both intensities are rounded to two decimals before sending, so 1.2345 becomes 1.23.
            // Math.Round uses round-half-to-even by default.
            setLaserAlignDotIntensity(Math.Round(intens, 2), Math.Round(maxIntens, 2), index);
        }

        public void SetAttachMarkerAngleOnDot(int index, int angle)
        {
            setAttachMarkerAngle(index, angle);
        }

        /// <summary>
        /// The AlignState value is logged, then sent as its int value.
        /// </summary>
        public void ShowAlignState(AlignState info)
        {
            Console.WriteLine("Show align state: " + info);
            showAlignState((int)info);
        }

        public void SetCustomAccuracyText(int index, string text)
        {
            // Sent as UTF-8 bytes ending in a zero byte; the empty string is that byte alone.
            if (text == "")
            {
                Console.WriteLine("null string");
                byte[] value = new byte[1];
                value[0] = 0;
                setCustomAccuracyText(index, value);
            }
            else
            {
                // Appending "\0" before encoding adds the zero byte, so "ab" is sent as three
                // bytes.
                setCustomAccuracyText(index, Encoding.UTF8.GetBytes(text + "\0"));
            }
        }

        /// <summary>
        /// Picks how to open the guide by operating system. Any exception from starting the process
        /// is only written to the console and goes no further.
        /// </summary>
        public void openTroubleShootDoc()
        {
            Console.WriteLine("Ask qt to open the doc");
            try
            {
                if(OSHelper.GetCurrentOS() == OS.Mac)
                {
                    // On Mac a file URL is built from the current directory, with backslashes
                    // turned into forward slashes and the whole URL wrapped in double quotes.
                    string doc = String.Format(@"""file:///{0}/EyeRISTroubleshootingGuide.html""", Environment.CurrentDirectory.Replace("\\", "/"));
                    System.Diagnostics.Process.Start(doc);
                }
                else if (OSHelper.GetCurrentOS() == OS.Linux)
                {
                    // Mono opens no document by itself: xdg-open, the desktop's opener, does.
                    System.Diagnostics.Process.Start("xdg-open", "EyeRISTroubleshootingGuide.html");
                }
                else
                {
                    // Other systems pass the bare file name, which Process.Start resolves relative
                    // to the current directory.
                    System.Diagnostics.Process.Start("EyeRISTroubleshootingGuide.html");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }

        }

        public void openTroubleShootDocSection()
        {
            Console.WriteLine("Ask qt to open the doc");
            String section = "";
            switch (CurrentError)
            {
                case ErrorState.ACFailed:
                    section = "ACFailed";
                    break;
                case ErrorState.BadUSB:
                    section = "BadUSB";
                    break;
                case ErrorState.LightDisturbance:
                    section = "LightDisturbance";
                    break;
                default:
                    section = "";
                    break;
            }

            try
            {

                // The section is concatenated into the format string before String.Format runs,
                // and only {0} is replaced.
                string doc = String.Format(@"""file:///{0}/EyeRISTroubleshootingGuide.html#"+section+"\"", Environment.CurrentDirectory.Replace("\\", "/"));
                // Linux goes through xdg-open as in openTroubleShootDoc. Any other system hands
                // the URL straight to Process.Start.
                if (OSHelper.GetCurrentOS() == OS.Linux)
                    System.Diagnostics.Process.Start("xdg-open", doc);
                else
                System.Diagnostics.Process.Start(doc);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public void HideHidModeOption()
        {
            hideHidModeOptions();
        }

        public void HideOptibar()
        {
            hideOptibar();
            Console.WriteLine("hiding optibar");
        }

        public void ShowOptibar()
        {
            showOptibar();
            Console.WriteLine("showing optibar");
        }

        public void ShowProgress(int progress)
        {
            showProgress(progress);
        }

        public void ShowUpdatesDownloaded(bool success)
        {
            Console.WriteLine("Updates downloaded successfully " + success);
            showUpdatesDownloaded(success);
        }

        public void HideProgress()
        {
            hideProgress();
        }

        public void ShowMultiLaserScreen(int totalLasers, int screenIndex, int screenWidth)
        {
            Console.WriteLine("Show multi laser screen for screen " + screenIndex + " of screens " + totalLasers + " total width: "+screenWidth);
            showMultiLaserScreen(totalLasers, screenIndex, screenWidth);
        }

        public void ShowFirstLoading(int splashtype)
        {
            showFirstLoading(splashtype);
        }

        public void ShowOffsetCorrectionWindow(bool visible)
        {
            if (visible) showOffsetCorrectionWindow();
            else hideOffsetCorrectionWindow();
        }

        /// <summary>
        /// Called from StartApp. Each call makes a new delegate and replaces mouseDel, which keeps
        /// the pointer just registered reachable.
        /// </summary>
        public void SetMouseCallback()
        {
            Console.WriteLine("Set mouse call back ");
            mouseDel = new MouseClickedCBDelegate(MouseClickedCB);
            mouseDelPtr = Marshal.GetFunctionPointerForDelegate(mouseDel);
            setMouseCallback(mouseDelPtr);
        }

        public void ShowOffsetCorrectionBtn()
        {
            showOffsetCorrectionBtn();
        }

        public void SetLaserFlippedVertically(bool isflipped)
        {
            setLaserFlippedVertically(isflipped);
        }

        public void ShowAutoCalibrationWindow(bool visible)
        {
            showAutoCalibrationWindow(visible);
        }

        /// <summary>
        /// The image pointer is passed through unchanged, so the caller owns the buffer and must
        /// keep it valid for the call.
        /// </summary>
        public void ShowAutoCalibrationPattern(IntPtr image, int width, int height)
        {
            showAutoCalibrationPattern(image, width, height);
        }

        /// <summary>
        /// Sends every text of the resources (LangSource.GetAll) to the native side: keys and
        /// values as UTF-8 bytes, each with its length in bytes, as Run sends its texts.
        /// </summary>
        unsafe public void SetText()
        {
            // Keys and values are laid out in one array, keys first. This relies on Dictionary
            // enumerating Keys and Values in the same order.
            Dictionary<string, string> texts = LangSource.GetAll();
            string[] strings = texts.Keys.Concat(texts.Values).ToArray();
            // Every string's UTF-8 bytes are pinned through a GCHandle so their addresses stay
            // fixed across the native call. The finally block frees each handle even if the call
            // throws.
            GCHandle[] pins = strings.Select(t => GCHandle.Alloc(Encoding.UTF8.GetBytes(t), GCHandleType.Pinned)).ToArray();
            try
            {
                IntPtr[] pointers = pins.Select(p => p.AddrOfPinnedObject()).ToArray();
                int[] lengths = strings.Select(t => Encoding.UTF8.GetByteCount(t)).ToArray();
                fixed (IntPtr* all = pointers)
                {
                    // For two entries, pointers holds [k0, k1, v0, v1]. The keys start at all and
                    // the values at all + 2, and the lengths are split with Take(2) and Skip(2).
                    // When the dictionary is empty, fixed yields a null pointer and the count sent
                    // is 0.
                    setText((byte**)all, (byte**)(all + texts.Count), lengths.Take(texts.Count).ToArray(), lengths.Skip(texts.Count).ToArray(), texts.Count);
                }
            }
            finally
            {
                foreach (GCHandle pin in pins)
                    pin.Free();
            }
        }

        /// <summary>
        /// Shows a sensor's blobs in the troubleshooting page, at their screen points on a canvas
        /// of the screen's size (the camera points while the sensor has no calibration).
        /// </summary>
        unsafe public void ShowBlobs(List<Blob> blobs, int sensorId)
        {
            // Builds one parallel int array per property in blob order. Positions and intensity
            // are truncated toward zero.
            int[] x = blobs.Select(b => (int)b.FilteredCenterX).ToArray();
            int[] y = blobs.Select(b => (int)b.FilteredCenterY).ToArray();
            int[] width = blobs.Select(b => b.Width).ToArray();
            int[] height = blobs.Select(b => b.Height).ToArray();
            int[] id = blobs.Select(b => b.ID).ToArray();
            int[] intensity = blobs.Select(b => (int)b.Intensity).ToArray();
            EVector screen = ScreenSize;
            // All six arrays are pinned in one statement, so every pointer stays valid for the
            // single call. An empty list gives null pointers, because fixed on an empty array
            // does, and sends length 0.
            fixed (int* px = x, py = y, pw = width, ph = height, pid = id, pi = intensity)
            {
                showBlobs((IntPtr)px, (IntPtr)py, (IntPtr)pw, (IntPtr)ph, (IntPtr)pid, sensorId, (IntPtr)pi, (int)screen.X, (int)screen.Y, blobs.Count);
            }
        }

        public void HideLaserAlignInfo()
        {
            hideLaserAlignInfo();
        }

        public void ShowInterfaceSelector()
        {
            showInterfaceSelector();
        }

        public void SetInterfaceSelectorCheckbox(bool b)
        {
            setInterfaceSelectorCheckbox(b);
        }

        public void RemoveErrorUi()
        {
            removeErrorUi();
        }

        /// <summary>
        /// Values CurrentError can take. openTroubleShootDocSection maps each of the last three to
        /// a guide section of the same name.
        /// </summary>
        private enum ErrorState
        {
            NoError,
            LightDisturbance,
            ACFailed,
            BadUSB
        }

        /// <summary>
        /// Set by SetCpuState in Stress mode to the spinner thread that runs wasteCpu.
        /// </summary>
        Thread KeepCpuAwakeThread;

        /// <summary>
        /// Spins on the calling thread while CpuState stays Stress and reads the setting on every
        /// pass. num only counts iterations and wraps on overflow in the default unchecked context.
        /// </summary>
        public void wasteCpu()
        {
            int num = 0;

            while (GlobalSettings.GetInstance().CpuState == CpuMode.Stress)
            {
                num++;
            }
        }

    }
}
