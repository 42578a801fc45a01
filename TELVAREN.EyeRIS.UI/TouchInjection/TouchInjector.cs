/*
 * Declares the User32 touch-injection functions. InitializeTouchInjection must succeed before
 * InjectTouchInput, which passes count contacts as an array of PointerTouchInfo.
 */
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Controller;
using TELVAREN.EyeRIS.Facade.Facades;
using log4net;
using System.Runtime.InteropServices;

namespace TELVAREN.EyeRIS.UI.TouchInjection
{
    public class TouchInjector
    {
        [DllImport("User32.dll")]
        public static extern bool InitializeTouchInjection(uint maxCount = 256, TouchFeedback feedbackMode = TouchFeedback.DEFAULT);

        [DllImport("User32.dll")]
        public static extern bool InjectTouchInput(int count, [In, MarshalAs(UnmanagedType.LPArray)]PointerTouchInfo[] contacts);
        
    }
}
