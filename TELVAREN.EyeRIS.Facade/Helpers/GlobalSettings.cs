using System;
using System.Collections.Generic;
using System.IO;
using TELVAREN.VideoDev;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    /// <summary>
    /// The program's settings. Reload reads the defaults shipped beside the programs
    /// (settings.ini in the install folder), then the user's saved settings.ini in
    /// ExternalConfigBasePath over them; Save writes every saved setting to the user's file.
    /// </summary>
    public class GlobalSettings
    {
        /// <summary>
        /// The dedicated per-user folder of the calibration files and the log. CleanSystem deletes
        /// it with everything in it, so it is never empty, never a shared root, and the same for
        /// every program.
        /// </summary>
        public static string ExternalConfigBasePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "TELVAREN", "EyeRIS"); }
        }

        private const string FileName = "settings.ini";
        private static readonly object InstanceLock = new object();
        private static GlobalSettings _Instance;

        /// <summary>
        /// Loaded on first access, so settings read before the program's Reload have their values.
        /// </summary>
        public static GlobalSettings GetInstance()
        {
            lock (InstanceLock)
            {
                if (_Instance == null)
                {
                    _Instance = new GlobalSettings();
                    _Instance.Reload();
                }
                return _Instance;
            }
        }

        /// <summary>
        /// The device model the program starts with (E3, or E2 when no sensor is found).
        /// </summary>
        public static EDeviceModel Model { get; set; }

        public void Reload()
        {
            PlainFile.Read(this, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName));
            PlainFile.Read(this, Path.Combine(ExternalConfigBasePath, FileName));
            SensorNum = VideoSource.SensorNum;
        }

        public void Save()
        {
            PlainFile.Write(this, Path.Combine(ExternalConfigBasePath, FileName));
        }

        /// <summary>
        /// The sensors of the current VideoSource.Model present, counted again by Reload.
        /// </summary>
        [NotSaved]
        public int SensorNum { get; private set; }

        /// <summary>
        /// The sensor library's DeviceModel of the device in use, set at start.
        /// </summary>
        [NotSaved]
        public DeviceModel EyeRISModel { get; set; }

        // State of the running program, not saved.
        [NotSaved]
        public bool IsAlignProgress { get; set; }
        [NotSaved]
        public bool UseCbgs { get; set; } = true;
        [NotSaved]
        public bool IsMeasureProcessing { get; set; }

        // Product and user interface.
        public Brand Splash { get; set; }
        public bool IsWhiteLabel { get; set; }
        public bool IsLC { get; set; }
        public bool IsEBEnabled { get; set; }
        public bool CanUpdate { get; set; }
        public bool IsAutoStart { get; set; }
        public bool AutoStartVisible { get; set; }
        public bool CpuModeVisible { get; set; }
        public CpuMode CpuState { get; set; }
        public bool HideOptibar { get; set; }
        public bool AllowOffsetCorrection { get; set; }
        public bool DemoAcMode { get; set; }
        public bool DemoLaserAlignMode { get; set; }
        public InterfaceSelector ExtraInterface { get; set; }
        /// <summary>
        /// Milliseconds to wait after a reboot with the HDBaseT2 interface.
        /// </summary>
        public int ReconnectDelayAfterSleepWithHDBaseT { get; set; }

        // Input.
        public EInputType Input { get; set; }
        public HidMode CurrentHidMode { get; set; }
        public bool UsePermanentMTInput { get; set; }
        public int AntiFlickerRepeat { get; set; }
        public int AntiFlickerRepeatCalibration { get; set; }
        public int IgnoreFrameCount { get; set; }
        /// <summary>
        /// Milliseconds.
        /// </summary>
        public int DoubleClickDelay { get; set; }
        /// <summary>
        /// Pixels.
        /// </summary>
        public double DoubleClickTolerance { get; set; }
        public bool RightClickDelay { get; set; }
        /// <summary>
        /// Milliseconds a finger is held still for a right click; above 0.
        /// </summary>
        public int RightClickTriggerDelay { get; set; }
        public double RightClickMoveTolerance { get; set; }
        public int RightClickIgnoreMoveMax { get; set; }

        // Offset correction of the HID output (a centre of 0 turns it off on that axis).
        public double OffSetCorrCenterX { get; set; }
        public double OffSetCorrCenterY { get; set; }
        public double OffSetCorrXShiftRatioLeft { get; set; }
        public double OffSetCorrXShiftRatioRight { get; set; }
        public double OffSetCorrYShiftRatioTop { get; set; }
        public double OffSetCorrYShiftRatioBottom { get; set; }

        // Manual calibration: an H x V grid inside margins given as fractions of the screen.
        public int H { get; set; }
        public int V { get; set; }
        public double MarginXRatio { get; set; }
        public double MarginYRatio { get; set; }

        // Laser alignment.
        public LaserBrand LaserAlign { get; set; }
        public bool MultipleLasers { get; set; }
        /// <summary>
        /// Dot radius as a fraction of the screen height, for the surfaces Even, Moderate and
        /// Uneven in this order.
        /// </summary>
        public Dictionary<string, double> PhysicalAlignmentDotShift { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// One factor per entry of PhysicalAlignmentDotShift; the chosen one is ParallaxSkipFactor.
        /// </summary>
        public IList<double> ParallaxSkipFactors { get; set; } = new List<double>();
        public double ParallaxSkipFactor { get; set; }
        public double PhysicalAlignmentDotShiftX { get; set; }
        public double PhysicalAlignmentDotShiftY { get; set; }
        /// <summary>
        /// Percent.
        /// </summary>
        public int LaserAlignAutoCorrectionThreshold { get; set; }
        public int LaserAlignPhysicalThreshold { get; set; }
        /// <summary>
        /// Pixels per correction step.
        /// </summary>
        public double AutoCorrectionSteps { get; set; }
        public bool UseIntensityInPhysicalAlign { get; set; }

        // Pen shift grid of the pen auto correction.
        public List<double> PenXShift { get; set; } = new List<double>();
        public List<double> PenYShift { get; set; } = new List<double>();
        public int PenXShiftCols { get; set; }
        public int PenXShiftRows { get; set; }
        public int PenYShiftCols { get; set; }
        public int PenYShiftRows { get; set; }
    }
}
