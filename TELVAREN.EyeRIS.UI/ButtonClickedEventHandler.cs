/*
 * Defines the signature that button-click events use, and ButtonType, the codes those events carry
 * for each UI button or application event. Most members take implicit sequential values, while the
 * debug, startup and alignment groups set explicit values far from that run.
 */
using System;

namespace TELVAREN.EyeRIS.UI
{
	public delegate void ButtonClickedEventHandler( object source, ButtonClickedEventArgs args );

	public enum ButtonType
	{
		ManualCalibration,
		AutomaticCalibration,
		CalibrationContent,
		OptiBarContent,
		TroubleShootingContent,
		SettingsContent,
		IntelliSpaceContent,
		HelpContent,
		Exit,
		CalibrationWindowEscape,
		CalibrationStepBack,
		PauseCalibration,
		StartCalibration,
		OptiBarCalibration,
		OptiBarCalibrationStepBack,
		OptiBarCalibrationWindowEscape,
		LowProfile,
		HighProfile,
		Reconnect,
        ShowUI,
		LaserProfile,
		CreateBGModel,
		RemoveBGModel,
		StylusMode,
		TouchMode,
		AutoSensing,
		HideUI,

		LaserAlign,
        DebugPressed = 2000,
		UndistortionDebugPressed = 3000,
		WindowsInitFinished = 1000,
		AppStarted = 1001,

		/// <summary>
		/// The explicit 28 picks up right after LaserAlign, which implicitly gets 27 from HideUI's
		/// 26, so DisableAutoStart is 29 and the run reaches DisableStressMode at 50 without
		/// meeting any explicit code.
		/// </summary>
		EnableAutoStart = 28,
		DisableAutoStart,

        HidMouseMode,
        HidTouchMode,

        ShowTroubleShootDocBtn,
        HelpMeBtn,
        
        StartUpdate,

        NormalAcBtn,
        DemoAcBtn,
		
        normalLaserAlignmentBtn,
		demoLaserAlignBtn,
		CancelUpdate,
		ApplyUpdates,
		FailedUpdateOk,
		TroubleShootOffset,
		OffsetCorrectionWindowOpened,
		CalibrationReset,

        EnableInterfaceSelector,
        DisableInterfaceSelector,

        SurfaceSelectorWhiteboard,
        SurfaceSelectorWall,

        EnableStressMode,
        DisableStressMode,
        #region New ALignment Button Type
        LaserAlignmentSuccessful = 5000,
        CheckDisturbanceAgain = 5005,
        LaserAlignmentContinue = 5004,
        ShowProcessingTime = 5006,
        BezelOptionSelected = 5007,
        ClosenessOptionSelected = 5008,

        LaserPosFlip = 5009,
        LaserPosReset = 5010,

        LaserRetry = 5011,
        TryAgain = 5012,

        /// <summary>
        /// LaserDistance and SurfaceFlatness take their values from these codes, 6001 to 6006.
        /// </summary>
        LaserDistanceFar = 6001,
        LaserDistanceMedium = 6002,
        LaserDistanceClose = 6003,

        SurfaceEven = 6004,
        SurfaceModerate = 6005,
        SurfaceUneven = 6006,

        #endregion
    }
}
