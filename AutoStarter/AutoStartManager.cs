/*
 * Manages a logon startup entry named by AppName under the current user's Run registry key.
 * IsAutoStart and GetAutoStartPath open that key and report whether the value exists or what it
 * holds. SetAutoStart writes a quoted path to AutoStarter.exe or deletes the value, showing a
 * localized message box when a step throws.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AutoStarter
{
    public class AutoStartManager
    {
        private string RunRegDir = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private string AppName = "EyeRIS";
        public AutoStartManager() { }
        public bool IsAutoStart()
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunRegDir, true);
            if (key.GetValue(AppName) == null)
                return false;
            return true;
        }
        public string GetAutoStartPath()
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunRegDir, true);
            object value = key.GetValue(AppName);
            // Null means no entry exists, which the launcher in Program takes as startup being off
            // and then starts nothing.
            return value == null ? null : value.ToString();
        }
        public void SetAutoStart(bool YesOrNo) { 
            RegistryKey key;
            try{
                key = Registry.CurrentUser.OpenSubKey(RunRegDir, true);
            }
            catch (Exception){
                MessageBox.Show(LangSource.Get("AutoStartConfigError"), LangSource.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Returning here skips every later step when the key could not be opened.
                return;
            }
            if (YesOrNo)  {
                try {
                    // Records the current directory, so this must be called while running from the
                    // install folder, or logon starts a wrong path. The path is quoted, so a folder
                    // with spaces is not cut at its first space.
                    key.SetValue(AppName, "\"" + Environment.CurrentDirectory + "\\AutoStarter.exe\"");
                }
                catch (Exception) {
                    MessageBox.Show(LangSource.Get("AutoStartConfigError"), LangSource.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else  {
                try {
                    // Passing false makes a missing value no error, so turning startup off twice
                    // shows no message.
                    key.DeleteValue(AppName, false);
                }
                catch (Exception) {
                    MessageBox.Show(LangSource.Get("AutoStartRemoveError"), LangSource.Get("Error"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            key?.Close();
        }
    }
}
