/*
 * Runs the updater executables end to end against a python3 http.server on a free loopback port.
 * Each test gets its own root under the sandbox: an inst folder of three files, plus a config_up
 * copied from bin/ with the port, the program to start and the cache folder rewritten. Publish has
 * the updater write an md5 list, copies it and the files under srv/update, then changes b.txt
 * locally so exactly one file differs. It then starts the server and waits for it. Dispose kills
 * the server if one was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TELVAREN.Update.Helper;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>
    /// updater.exe and Updater.Test.exe of bin/ run in a temporary install folder whose config_up
    /// points at python3's http.server on 127.0.0.1, serving srv/update/{md5,files/...}.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A GUID without hyphens keeps each test instance's folder apart.
        /// </summary>
        readonly string root = Path.Combine(Install.Home, "updater-" + Guid.NewGuid().ToString("N"));
        readonly int port;
        Process server;

        string Inst => Path.Combine(root, "inst");
        string Srv => Path.Combine(root, "srv", "update");
        string B => Path.Combine(Inst, "sub", "b.txt");

        public UpdaterTests()
        {
            // Binding port 0 lets the system choose a free port, which is released again so
            // http.server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(Path.Combine(Inst, "sub"));
            File.WriteAllText(Path.Combine(Inst, "a.dll"), "a");
            // b.txt holds the published content new for now; Publish later overwrites it locally
            // with old.
            File.WriteAllText(B, "new");
            // Started in place of the application; it creates a file named started in its working
            // folder, which the restart test waits for.
            File.WriteAllText(Path.Combine(Inst, "host.sh"), "#!/bin/sh\ntouch started\n");
            // Made executable so the updater can run it directly.
            Process.Start("chmod", "+x \"" + Path.Combine(Inst, "host.sh") + "\"").WaitForExit();
            WriteConfig(Inst, "cache");
        }

        /// <summary>
        /// Replaces 8000 with the chosen port and the executable name with host.sh. It also
        /// replaces the start of the quoted cache value with the given folder.
        /// </summary>
        void WriteConfig(string folder, string cache) =>
            File.WriteAllText(Path.Combine(folder, "config_up"), File.ReadAllText(Path.Combine(Install.Dir, "config_up"))
                .Replace("8000", port.ToString()).Replace("EyeRIS.exe", "host.sh").Replace("\"cache", "\"" + cache));

        (int code, string output) Updater(string args, string exe = "updater.exe") => Install.Run(exe, args, Inst);

        /// <summary>The install's md5 list is put on the server with its files, then b.txt changes locally.</summary>
        void Publish(bool start = true)
        {
            // The md5 list is made from the files as they stand, while b.txt is still new.
            Assert.Contains("Successfully finished!", Updater("-md5").output);
            Directory.CreateDirectory(Path.Combine(Srv, "files", "sub"));
            File.Copy(Path.Combine(Inst, "md5"), Path.Combine(Srv, "md5"));
            foreach (string file in new[] { "a.dll", "host.sh", "sub/b.txt" })
                File.Copy(Path.Combine(Inst, file), Path.Combine(Srv, "files", file));
            // Only from here does b.txt differ from the published list.
            File.WriteAllText(B, "old");
            if (!start)
                return;
            // Serves the srv folder, so the published files appear under update/ on the server.
            server = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 {port} --directory \"{Path.Combine(root, "srv")}\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Polls up to about 10 s for the port to accept.
            for (int i = 0; i < 100 && !Connects(); i++)
                Thread.Sleep(100);
        }

        bool Connects()
        {
            // A connect-and-close probe; a refused connection raises SocketException and means the
            // server is not up yet.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited)
                server.Kill();
            // Waits for the killed server to end before the test instance is gone.
            server?.WaitForExit();
        }

        [Fact]
        public void Md5CheckDownloadApplyAndRestart()
        {
            // The list written by Updater.Test.exe is kept to show that updater.exe writes the
            // same text.
            Assert.Contains("Successfully finished!", Updater("-md5", "Updater.Test.exe").output);
            string testList = File.ReadAllText(Path.Combine(Inst, "md5"));
            Publish();
            string[] list = File.ReadAllLines(Path.Combine(Srv, "md5"));
            Assert.Equal(testList, File.ReadAllText(Path.Combine(Srv, "md5")));
            Assert.Equal(new[] { "a.dll", "host.sh", "sub/b.txt" }, Array.ConvertAll(list, l => l.Split('|')[0]));
            // Each line is path|hash|local time with its UTC offset.
            Assert.Matches("^sub/b.txt\\|22af645d1859cb5ca6da0c484f1f37ea\\|\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d [+-]\\d\\d:\\d\\d$", list[2]);

            // The two executables word the same count of one differently.
            Assert.Contains("An update is available!\n1 file(s) are out-of-date.", Updater("-check").output);
            Assert.Contains("An update is available!\n1 files are out-of-date.", Updater("-check", "Updater.Test.exe").output);
            Assert.Contains("All files downloaded.", Updater("-download").output);
            // Downloads land in the cache folder under files/, while the installed b.txt stays
            // old.
            Assert.Equal("new", File.ReadAllText(Path.Combine(Inst, "cache", "files", "sub", "b.txt")));
            Assert.Equal("old", File.ReadAllText(B));

            var (code, output) = Updater("-apply -restartapp");
            // Applying with restartapp exits 1 and prints 1 here, after replacing b.txt and
            // starting host.sh.
            Assert.Equal((1, "1\n"), (code, output));
            Assert.Equal("new", File.ReadAllText(B));
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(Inst, "started")); i++)
                Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(Inst, "started")), "host app not started");
            // After the apply, neither executable finds anything to update.
            Assert.Contains("No Updates!", Updater("-check").output);
            Assert.DoesNotContain("update is available", Updater("-check", "Updater.Test.exe").output);
        }

        [Fact]
        public void RunApplyAppliesAndApplyWithNothingDownloadedFails()
        {
            Publish();
            Updater("-download");
            // runapply applies too and prints 1 first. A following apply prints 0, exits 0 and
            // starts nothing.
            Assert.StartsWith("1\n", Updater("-runapply").output);
            Assert.Equal("new", File.ReadAllText(B));
            Assert.Equal((0, "0\n"), Updater("-apply"));
            Assert.False(File.Exists(Path.Combine(Inst, "started")));
        }

        [Fact]
        public void NoServerOrNoConfigReportsNoUpdate()
        {
            // The files are published but no server runs, so check reports no updates and download
            // fetches nothing. Without config_up, check still says no updates while -md5 reports
            // an error.
            Publish(start: false);
            Assert.Equal((0, "No Updates!\nPress [Enter] to close this.\n"), Updater("-check"));
            var (code, output) = Updater("-download");
            Assert.Equal(0, code);
            Assert.DoesNotContain("downloaded", output);
            File.Delete(Path.Combine(Inst, "config_up"));
            Assert.Contains("No Updates!", Updater("-check").output);
            Assert.Contains("An error occured", Updater("-md5").output);
        }

        /// <summary>
        /// What EyeRIS does in-process at start: caches its install folder, so updater.exe started
        /// elsewhere works on it.
        /// </summary>
        [Fact]
        public void UpdaterStartedElsewhereWorksOnTheCachedInstallFolder()
        {
            string cache = Path.Combine(root, "cache");
            // The install folder and the other folder share one cache outside both.
            WriteConfig(Inst, cache);
            string other = Directory.CreateDirectory(Path.Combine(root, "other")).FullName;
            WriteConfig(other, cache);
            string cwd = Directory.GetCurrentDirectory();
            try
            {
                Directory.SetCurrentDirectory(Inst);
                // Called with Inst as the current folder. The updater later started in other then
                // writes md5 into Inst, not into other.
                UpdaterUtils.CacheInstallationPath();
                Assert.Contains("Successfully finished!", Install.Run("updater.exe", "-md5", other).output);
                Assert.True(File.Exists(Path.Combine(Inst, "md5")));
                Assert.False(File.Exists(Path.Combine(other, "md5")));
            }
            finally
            {
                // The current folder is shared by the whole test process, so it is put back.
                Directory.SetCurrentDirectory(cwd);
            }
        }
    }
}
