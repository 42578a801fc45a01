/*
 * Reads the title of the foreground window through user32 and tests it against a set of
 * substrings, so callers can react to which program is active. A global setting can switch the
 * test off.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using TELVAREN.EyeRIS.Facade.Helpers;

// ReSharper disable once CheckNamespace
namespace TELVAREN.EyeRIS.UI.Helper
{
    public class WindowHelper 
    {
        //Window Helpers for checking if the active window contains a text.

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int count);


        public static string GetActiveWindowTitle()
        {
            var Buff = new StringBuilder(256);
            var handle = GetForegroundWindow();
            // Returns null when the window has no title or the call fails. A longer title is cut
            // to 255 characters to fit the 256-character buffer.
            return GetWindowText(handle, Buff, 256) > 0 ? Buff.ToString() : null;
        }

        public static bool ActiveWindowTitleContains(params string[] list)
        {
            var title = GetActiveWindowTitle();
            // When the RightClickDelay setting is off, the answer is false whatever the title is.
            if (title == null || !GlobalSettings.GetInstance().RightClickDelay)
                return false;

            // Only the title is lowered, so list entries must already be lowercase to match;
            // "notepad" can match a title, but "Notepad" never does.
            title = title.ToLower();
            for (int i = 0; i < list.Length; i++)
                if (title.Contains(list[i]))
                    return true;
            return false;
        }
    }
}
