using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TELVAREN.EyeRIS.UI
{
    public delegate void KeyboardEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Watches the Windows touch keyboard (TabTip, window class IPTip_Main_Window) and tells when it
    /// comes up and when it goes away. Windows keeps its window, marking a hidden keyboard
    /// disabled.
    /// </summary>
    public class TabTipKeyboard
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int index);

        private const int GWL_STYLE = -16;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_DISABLED = 0x08000000;

        public event KeyboardEventHandler KeyboardVisible;
        public event KeyboardEventHandler KeyboardMinimized;

        private static bool IsVisible()
        {
            IntPtr window = FindWindow("IPTip_Main_Window", null);
            int style = window == IntPtr.Zero ? 0 : GetWindowLong(window, GWL_STYLE);
            return (style & WS_VISIBLE) != 0 && (style & WS_DISABLED) == 0;
        }

        /// <summary>
        /// Runs on its own thread: checks the keyboard twice a second and raises KeyboardVisible or
        /// KeyboardMinimized on each change.
        /// </summary>
        public void checkState()
        {
            bool wasVisible = false;
            while (true)
            {
                bool visible = IsVisible();
                if (visible != wasVisible)
                {
                    KeyboardEventHandler handler = visible ? KeyboardVisible : KeyboardMinimized;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                    wasVisible = visible;
                }
                Thread.Sleep(500);
            }
        }
    }
}
