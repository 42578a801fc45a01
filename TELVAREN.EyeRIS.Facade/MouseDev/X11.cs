using System;
using System.Runtime.InteropServices;
using TELVAREN_AutoType;

namespace TELVAREN.MouseDev
{
    /// <summary>
    /// The X display that Mouse and Keyboard send their XTest events to. Requests come from timer
    /// threads and the blob thread, so they go through one lock, and each waits until the X server
    /// has handled it.
    /// </summary>
    internal static class X11
    {
        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11")]
        private static extern int XSync(IntPtr display, bool discard);

        [DllImport("libXtst.so.6")]
        public static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);

        [DllImport("libXtst.so.6")]
        public static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, UIntPtr delay);

        [DllImport("libXtst.so.6")]
        public static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, UIntPtr delay);

        [DllImport("libX11")]
        public static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);

        private static readonly object Lock = new object();
        private static IntPtr Display = IntPtr.Zero;

        /// <summary>
        /// X11 is used everywhere but on Windows, where user32 takes the events.
        /// </summary>
        public static bool IsUsed
        {
            get { return OSHelper.GetCurrentOS() != OS.Windows; }
        }

        /// <summary>
        /// Runs the request on the display named by DISPLAY, opened on first use.
        /// </summary>
        public static void Send(Action<IntPtr> request)
        {
            lock (Lock)
            {
                if (Display == IntPtr.Zero)
                    Display = XOpenDisplay(IntPtr.Zero);
                if (Display == IntPtr.Zero)
                    throw new InvalidOperationException("Cannot open the X display '" + Environment.GetEnvironmentVariable("DISPLAY") + "'");
                request(Display);
                XSync(Display, false);
            }
        }
    }
}
