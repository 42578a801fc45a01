/*
 * Declares internal shared types: an operating-system enum, a button enum with explicit codes, and
 * a delegate signature for button-click handlers.
 */
namespace LicenseControl_Logic
{
    internal enum OS
    {
        Windows,
        Linux,
        OSX,
        Unknown
    }

    /// <summary>
    /// Values are explicit and gapped, so casting an integer that matches none of them still yields
    /// a ButtonType without error.
    /// </summary>
    internal enum ButtonType
    {
        Started = 1,
        ResetTrialAndRegistration = 2,
        Activate = 1000,
        ActivateLater = 2000,
        ActivationCancel = 4000,
        DetailsMissingOk = 5000,
        NetworkErrorGoBack = 6000,
        InvalidKeyGoBack = 7000,
        SuccessOk = 8000
    }

    internal delegate void ButtonClickedEventHandler(object source, ButtonClickedEventArgs args);
}
