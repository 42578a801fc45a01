/*
 * Runs two install-folder programs under Mono against real side effects: the auto-start entry in
 * the current user's Run registry key, and the config folder under the sandbox. The auto-start
 * test compiles a tiny program into a folder whose name holds a space. That program writes its
 * working folder and arguments to started.txt, which WaitForFile reads back to show whether and
 * how it was started.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using AutoStarter;
using Microsoft.Win32;
using TELVAREN.EyeRIS.Facade.Helpers;
using Xunit;

namespace EyeRIS.Tests
{
    public class StartersTests
    {
        const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

        /// <summary>
        /// A folder holding a stand-in EyeRIS.exe that records its working folder and arguments.
        /// </summary>
        static string FolderWithRecordingEyeRIS()
        {
            // The space in the folder name is what makes the registered path need quotes.
            string dir = Path.Combine(Install.Home, "install " + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string src = Path.Combine(dir, "fake.cs");
            // Writes the current folder and the arguments, joined by |, to started.txt in the
            // working folder.
            File.WriteAllText(src, "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"started.txt\", System.Environment.CurrentDirectory + \"|\" + string.Join(\" \", a)); } }");
            Process.Start("mcs", "-out:\"" + Path.Combine(dir, "EyeRIS.exe") + "\" \"" + src + "\"").WaitForExit();
            return dir;
        }

        static string WaitForFile(string file)
        {
            // Waits up to about 10 s for the file, then 200 ms more so its writer has finished.
            // Null means it never appeared.
            for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return File.Exists(file) ? File.ReadAllText(file) : null;
        }

        [Fact]
        public void AutoStarterStartsEyeRISFromTheRegisteredFolderOnlyWhenRegistered()
        {
            string dir = FolderWithRecordingEyeRIS();
            RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey);
            // Any existing value is kept so the finally block can put it back.
            object before = run.GetValue("EyeRIS");
            var manager = new AutoStartManager();
            try
            {
                string cwd = System.Environment.CurrentDirectory;
                // SetAutoStart is called from the prepared folder, whose path the expected entry
                // contains; the previous folder is restored straight after.
                System.Environment.CurrentDirectory = dir;
                manager.SetAutoStart(true);
                System.Environment.CurrentDirectory = cwd;
                // Flushes the change before the manager reads it back and AutoStarter runs.
                run.Flush();

                Assert.True(manager.IsAutoStart());
                // Quoted, as the folder holds a space.
                Assert.Equal("\"" + dir + "\\AutoStarter.exe\"", manager.GetAutoStartPath());
                // AutoStarter runs from bin/ yet must start the program in the registered folder
                // with the argument reboot.
                Assert.Equal(0, Install.Run("AutoStarter.exe").code);
                Assert.Equal(dir + "|reboot", WaitForFile(Path.Combine(dir, "started.txt")));

                File.Delete(Path.Combine(dir, "started.txt"));
                manager.SetAutoStart(false);
                run.Flush();
                Assert.False(manager.IsAutoStart());
                Assert.Null(manager.GetAutoStartPath());
                // With the entry removed, AutoStarter still exits 0 but starts nothing.
                Assert.Equal(0, Install.Run("AutoStarter.exe").code);
                Assert.Null(WaitForFile(Path.Combine(dir, "started.txt")));
            }
            finally
            {
                run.Close();
                // Under Mono a key closed by the manager leaves other handles of it unusable.
                if (before != null)
                    using (RegistryKey again = Registry.CurrentUser.CreateSubKey(RunKey))
                        again.SetValue("EyeRIS", before);
            }
        }

        [Fact]
        public void CleanSystemRemovesTheConfigFolderAndEndsQuietlyWithoutIt()
        {
            // Must lie under the sandbox, because CleanSystem deletes it.
            string config = GlobalSettings.ExternalConfigBasePath;
            Assert.StartsWith(Install.Home, config);
            Directory.CreateDirectory(config);
            // Several files make the folder non-empty, so removing it needs its contents removed
            // too.
            foreach (string name in new[] { "eeprom0", "ACSRC1", "MCSRC2.calib", "log.txt" })
                File.WriteAllText(Path.Combine(config, name), "x");

            Assert.Equal((0, ""), Install.Run("CleanSystem.exe"));
            Assert.False(Directory.Exists(config));
            // A second run with the folder already gone must also exit 0 and print nothing.
            Assert.Equal((0, ""), Install.Run("CleanSystem.exe"));
        }
    }
}
