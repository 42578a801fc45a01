using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;

namespace AutoStarter
{
    class Program
    {
        static void Main(string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            AutoStartManager manager = new AutoStartManager();
            string autoStartPath = manager.GetAutoStartPath();
            // With no startup entry there is nowhere to change to, so nothing is started.
            if (autoStartPath != null)
            {
                // The stored value is a full path to AutoStarter.exe, in quotes; dropping the last
                // segment leaves its folder, so EyeRIS.exe is resolved relative to that folder.
                string[] exePath = autoStartPath.Trim('"').Split('\\');
                string fileDir = String.Join("\\", exePath, 0, exePath.Length - 1);
                Environment.CurrentDirectory = fileDir;
                // A relative file name works only because the working directory was set just
                // above.
                info.FileName = "EyeRIS.exe";
                info.Arguments = "reboot";
                // Launch failures are swallowed; the launcher exits silently either way.
                try
                {
                    Process.Start(info);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
