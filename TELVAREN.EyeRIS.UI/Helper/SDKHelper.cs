/*
 * Starts one of two helper executables to hide or show the annotation toolbar, and does nothing
 * when the file is missing.
 */
using System.Diagnostics;
using System.IO;
using TELVAREN.EyeRIS.Facade.Helpers;

namespace TELVAREN.EyeRIS.UI.Helper
{
    public class SDKHelper
    {
        /// <summary>
        /// The paths are relative, so File.Exists resolves them against the current working
        /// directory. Process.Start does not wait for the helper to exit.
        /// </summary>
        static string HideISAnnotationWindow = "SDK\\IntelliSpace\\IntelliSpace_SDK_HideAnnotationWindow.exe";
        static string ShowISAnnotationWindow = "SDK\\IntelliSpace\\IntelliSpace_SDK_ShowAnnotationWindow.exe";
        public static void HideIntelliSpaceAnnotationToolbar()
        {
            if (File.Exists(HideISAnnotationWindow))
            {
                Process.Start(HideISAnnotationWindow);
            }
        }
        public static void ShowIntelliSpaceAnnotationToolbar()
        {
            if (File.Exists(ShowISAnnotationWindow))
            {
                Process.Start(ShowISAnnotationWindow);
            }
        }
    }
}
