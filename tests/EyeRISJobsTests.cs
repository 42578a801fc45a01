using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>
    /// The jobs of EyeRIS.exe's window beyond calibration and tracking, pressed as a user presses
    /// them, over the harness of EyeRISTests (the QtUI and sensor stand-ins). The pipe "EyeRIS"
    /// (Mono: the socket $TMPDIR/CoreFxPipe_EyeRIS) and the browser that xdg-open hands documents to
    /// ($BROWSER, a recorder of what it opens) are private to these tests.
    /// </summary>
    public class EyeRISJobsTests : IDisposable
    {
        const string CalibLoaded = "showTooltip(\"Calibration was loaded successfully.\")";
        readonly EyeRISTests rig = new EyeRISTests();
        readonly string home = Directory.CreateDirectory(Path.Combine(Install.Home, "jobs-" + Path.GetRandomFileName())).FullName;
        readonly string tmp = Environment.GetEnvironmentVariable("TMPDIR");
        readonly List<string> log = new List<string>();
        readonly List<Process> others = new List<Process>();

        public EyeRISJobsTests()
        {
            File.WriteAllText(Path.Combine(home, "browser"), "#!/bin/sh\necho \"$@\" >> \"" + Path.Combine(home, "opened") + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(home, "browser") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(home, "browser"));
            Environment.SetEnvironmentVariable("TMPDIR", home);
            File.Delete(Config("settings.ini"));
        }

        public void Dispose()
        {
            rig.Dispose();
            foreach (Process p in others.Where(p => !p.HasExited))
                p.Kill();
            foreach (int pid in Restarted())
                Process.GetProcessById(pid).Kill();
            Environment.SetEnvironmentVariable("BROWSER", null);
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
            File.Delete(Config("settings.ini"));
            File.Delete(Autostart);
        }

        /// <summary>
        /// EyeRIS as the updater started it again, in the installation of the update test.
        /// </summary>
        int[] Restarted() => Install.Output("pgrep", "-f \"" + Path.Combine(home, "inst", "EyeRIS.exe") + "\"").Split('\n').Where(l => l != "").Select(int.Parse).ToArray();

        static string Config(string name) => Path.Combine(GlobalSettings.ExternalConfigBasePath, name);

        static string Autostart => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "autostart", "EyeRIS.desktop");

        int W => rig.screenW;
        int H => rig.screenH;

        /// <summary>
        /// EyeRIS with sensor 0 and a stored calibration (the camera's view of the screen), its
        /// output also kept in order in log; settings as listed (Name = value).
        /// </summary>
        EyeRISTests.EyeRIS Start(string settings = "", string workDir = null)
        {
            var calib = new ECalibration(W, H, null) { H = 3, V = 3, Name = "MCSRC0" };
            calib.LoadDestinationPoints(false);
            calib.SourcePoints = calib.DestinationPoints.Select(p => rig.Camera(p.X, p.Y)).ToList();
            calib.Save();
            File.WriteAllText(Config("settings.ini"), settings);
            EyeRISTests.EyeRIS e = rig.Start("", true, line => { lock (log) log.Add(line); }, workDir);
            e.WaitFor(CalibLoaded);
            return e;
        }

        int Count(string pattern)
        {
            lock (log) return log.Count(l => Regex.IsMatch(l, pattern));
        }

        /// <summary>
        /// Presses the button and waits for one more line matching the pattern.
        /// </summary>
        void Press(EyeRISTests.EyeRIS e, int button, string pattern)
        {
            int before = Count(pattern);
            e.Press(button);
            Until(pattern, before + 1);
        }

        static string Radius(double r) => Regex.Escape("debug radius " + Math.Round(r, 4).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");

        void Until(string pattern, int count = 1)
        {
            for (int i = 0; i < 600 && Count(pattern) < count; i++)
                Thread.Sleep(50);
            lock (log) Assert.True(Count(pattern) >= count, pattern + " not seen " + count + " times in:\n" + string.Join("\n", log.Where(l => !l.Contains("setText") && !l.Contains("showBlobs")).Reverse().Take(60).Reverse()));
        }

        /// <summary>
        /// The alignment dots of the last setLaserAlignDots call.
        /// </summary>
        List<EVector> Dots()
        {
            string line;
            lock (log) line = log.Last(l => l.Contains("qtui: setLaserAlignDots("));
            int[] v = Regex.Match(line, @"dots: ([-\d ]+),").Groups[1].Value.Split(' ').Select(int.Parse).ToArray();
            return Enumerable.Range(0, v.Length / 2).Select(i => new EVector(v[2 * i], v[2 * i + 1])).ToList();
        }

        /// <summary>
        /// Auto correction: a spot beside each of the nine dots (off by a quarter of the distance at
        /// which a dot scores nothing, in x and y) until every dot is reached, then the spots go
        /// (with tap, a short touch after them ends it); the wizard closes.
        /// </summary>
        void Correct(double maxDistance, bool tap)
        {
            Until(@"qtui: setActiveLaserAlignDots\(0 1 2 3 4 5 6 7 8\)");
            var offset = new EVector(maxDistance / 4, maxDistance / 4);
            rig.Frame(Dots().Select(d => d + offset).ToArray());
            Until(@"qtui: setLaserAlignAccuracy\(100, \d\)$", 9);
            rig.Frame();
            if (tap)
            {
                Thread.Sleep(500);
                rig.Frame(new EVector(W / 2, H / 2));
                Thread.Sleep(150);
                rig.Frame();
            }
            Until(@"qtui: showLaserAlign\(0\)");
        }

        /// <summary>
        /// Every dot's finger shift in the saved calibration points back against the offset.
        /// </summary>
        static void AssertShiftsSaved()
        {
            List<EVector> shifts = ECalibration.Load("MCSRC0", 100, 100, null).FingerTouchShift;
            Assert.Equal(9, shifts.Count);
            Assert.All(shifts, s => Assert.True(s.X < 0 && s.Y < 0, s.X + "," + s.Y));
        }

        [Fact]
        public void LaserAlignmentTelvaren3FlipsMarkersWalksItsStepsCorrectsTheFingerShiftsAndSavesThem()
        {
            EyeRISTests.EyeRIS e = Start();
            e.Press(27);
            Until(@"qtui: showLaserAlign\(1\)");
            Until(@"qtui: setActiveLaserAlignDots\(8 2\)", 2);
            Press(e, 5009, @"qtui: setActiveLaserAlignDots\(1 7\)");
            Assert.Equal(1, Count(@"qtui: setLaserFlippedVertically\(1\)"));
            Press(e, 5010, @"qtui: setActiveLaserAlignDots\(8 2\)");
            Press(e, 6006, Radius(0.05 * H));
            // Left dot visible: a spot on it turns it green.
            Press(e, 5004, @"qtui: showAlignState\(17\)");
            rig.Frame(Dots()[2]);
            Until(@"qtui: setGreenDot\(1, 2\)");
            rig.Frame();
            foreach (int state in new[] { 16, 18, 16, 2, 3 })
                Press(e, 5004, @"qtui: showAlignState\(" + state + @"\)");
            Correct(W / 8.0, true);
            AssertShiftsSaved();
            // The debug text of the shifts ends where the text ends.
            lock (log) Assert.All(log.Where(l => l.Contains("setLaserAlignDebugText")), l => Assert.EndsWith(";    \")", l));
            Press(e, 5000, @"qtui: setIsLoadedMainUI\(1\)");
            Assert.Equal(1, Count("^Finish received, closing the Alignment.$"));
            Assert.Equal(0, e.Exit());
        }

        [Fact]
        public void LaserAlignmentNecTakesDistanceAndSurfaceThenCorrectsAndSaves()
        {
            EyeRISTests.EyeRIS e = Start("LaserAlign = NEC");
            e.Press(27);
            Until(@"qtui: showAlignState\(6\)");
            Press(e, 6003, @"qtui: setLaserAlignDots\(9 dots: " + Math.Round(W / 10.0) + " " + Math.Round(H / 3.0) + " ");
            Press(e, 6005, Radius(0.035 * H));
            Press(e, 5004, @"qtui: showAlignState\(9\)");
            Press(e, 5004, @"qtui: showAlignState\(4\)");
            Correct(H / 12.0, true);
            AssertShiftsSaved();
            Assert.Equal(0, e.Exit());
        }

        [Fact]
        public void LaserAlignmentTelvaren4ChecksBothDotsAgainAfterRetryAndSaves()
        {
            EyeRISTests.EyeRIS e = Start("LaserAlign = TELVAREN4");
            e.Press(27);
            Until(@"qtui: showAlignState\(20\)");
            Press(e, 5004, @"qtui: showAlignState\(6\)");
            Press(e, 6002, @"qtui: setLaserAlignDots\(9 dots: " + Math.Round(W / 10.0) + " " + Math.Round(H / 5.0) + " ");
            Press(e, 5004, @"qtui: showAlignState\(7\)");
            List<EVector> dots = Dots();
            // Dot 2 seen half the distance at which a dot scores nothing away: dot 8 aligns
            // better and is kept for the horizontal step.
            rig.Frame(dots[2] + new EVector(0, H / 24.0), dots[8]);
            Until(@"qtui: showAlignState\(21\)");
            Until(@"qtui: setActiveLaserAlignDots\(8\)");
            // Retry runs the horizontal check again, with 100 new samples of each dot.
            Press(e, 5011, @"qtui: showAlignState\(20\)");
            Press(e, 5004, @"qtui: showAlignState\(6\)");
            Press(e, 5004, @"qtui: showAlignState\(7\)");
            Until(@"qtui: showAlignState\(21\)", 2);
            Thread.Sleep(300);
            Assert.Equal(2, Count("^Accuracies Left: "));
            Assert.True(Count(@"qtui: setLaserAlignAccuracy\(1, 2, ") >= 2);
            rig.Frame();
            Press(e, 5004, @"qtui: showAlignState\(4\)");
            Correct(H / 12.0, false);
            AssertShiftsSaved();
            Assert.Equal(0, e.Exit());
        }

        [Fact]
        public void OptiBarCalibrationSavesFourPointsAndTheBarsRunTheShippedActionsOncePerTouch()
        {
            EyeRISTests.EyeRIS e = Start();
            EVector[] corners = { new EVector(-W / 64, H / 10), new EVector(-W / 64, H * 9 / 10), new EVector(W + W / 64, H / 10), new EVector(W + W / 64, H * 9 / 10) };
            Action<EVector, int> touch = (p, ms) => { rig.Frame(p); Thread.Sleep(ms); rig.Frame(); Thread.Sleep(400); };
            Press(e, 13, @"qtui: setOptiBarCrossHairNo\(1\)");
            touch(corners[0], 300);
            Until(@"qtui: setOptiBarCrossHairNo\(2\)");
            Press(e, 14, @"qtui: setOptiBarCrossHairNo\(1\)");
            foreach (EVector p in corners)
                touch(p, 300);
            Until("^OptiBar is running$");
            IList<EVector> saved = ECalibration.Load("MCSRC0", W, H, null).OptiBarSourcePoints;
            Assert.Equal(4, saved.Count);
            for (int i = 0; i < 4; i++)
                Assert.True((saved[i] * new EVector(W, H) - corners[i]).Length < 4, saved[i] + " for " + corners[i]);

            // Left bar: wheelup, wheeldown, ctrl+z; right bar: pageup, pagedown, the guide. A touch
            // runs its action once, a touch held on runs it again each second, then faster.
            // The bars are 60 pixels wide, outside the corners.
            touch(corners[0] + new EVector(-30, H / 10), 300);
            touch(corners[1] + new EVector(-30, -H / 10), 300);
            touch(corners[3] + new EVector(30, -H / 10), 300);
            touch(new EVector(corners[2].X + 30, H / 2), 2500);
            Until("^pagedown$", 3);
            Thread.Sleep(1500);
            Assert.Equal(1, Count("^wheelup$"));
            Assert.Equal(1, Count(@"^ctrl\+z$"));
            Assert.Equal(new[] { "EyeRISTroubleshootingGuide.html" }, File.ReadAllLines(Path.Combine(home, "opened")));
            Assert.InRange(Count("^pagedown$"), 3, 4);

            // Paused while a touch held on a bar repeats its action: the repetition ends.
            rig.Frame(corners[2] + new EVector(30, H / 10));
            Until("^pageup$", 2);
            Press(e, 11, @"qtui: setIsCalibrated\(0\)");
            Thread.Sleep(300);
            int pageups = Count("^pageup$");
            Thread.Sleep(2000);
            Assert.Equal(pageups, Count("^pageup$"));
            rig.Frame();

            // Escape leaves the saved points as they were.
            Press(e, 13, @"qtui: setOptiBarCrossHairNo\(1\)");
            Press(e, 15, @"qtui: hideOptiBarCalibration\(\)");
            Assert.Equal(saved.Select(p => p.ToString()), ECalibration.Load("MCSRC0", W, H, null).OptiBarSourcePoints.Select(p => p.ToString()));
            Assert.Equal(0, e.Exit());
        }

        [Fact]
        public void TroubleshootingSettingsGuideReconnectAndThePipe()
        {
            EyeRISTests.EyeRIS e = Start();
            // Each visit of the troubleshooting page: the blobs of a frame are still shown once.
            e.Press(4);
            e.Press(4);
            e.Press(4);
            e.Press(5006);
            Until("qtui: showProcessingDetails", 3);
            lock (log)
            {
                int[] at = log.Select((l, i) => l.Contains("showProcessingDetails") ? i : -1).Where(i => i >= 0).Take(3).ToArray();
                int fps = int.Parse(Regex.Match(log[at[2]], @"fps (\d+)").Groups[1].Value);
                Assert.InRange(log.Skip(at[1]).Take(at[2] - at[1]).Count(l => l.Contains("qtui: showBlobs(")), fps - 2, fps + 2);
            }
            e.Press(5006);
            Press(e, 2000, "showTooltip\\(\"Debug status: active\"\\)");
            rig.Frame(new EVector(W / 4, H / 4));
            Until(@"^sensor 0: blob \d+ Down at camera ");
            rig.Frame();
            Press(e, 2000, "showTooltip\\(\"Debug status: inactive\"\\)");

            // Unplugged and back: the engine runs again with the stored calibration.
            string away = rig.sensor + "-away";
            Directory.Move(rig.sensor, away);
            Until(@"qtui: showNoDevice\(1\)");
            Directory.Move(away, rig.sensor);
            Until(@"qtui: showNoDevice\(0\)");
            Until(Regex.Escape(CalibLoaded), 2);
            rig.Frame(new EVector(W * 0.6, H * 0.7));
            EyeRISTests.AssertPointerAt(new EVector(W * 0.6, H * 0.7));

            // A steady spot is a light disturbance: Help opens the guide at that section.
            Press(e, 5005, @"qtui: showDisturbanceInfo\(\)");
            rig.Frame();
            e.Press(32);
            e.Press(33);
            string opened = Path.Combine(home, "opened");
            for (int i = 0; i < 100 && (!File.Exists(opened) || File.ReadAllLines(opened).Length < 2); i++) Thread.Sleep(50);
            Assert.Contains("EyeRISTroubleshootingGuide.html", File.ReadAllLines(opened));
            Assert.Contains("file:///" + Install.Dir + "/EyeRISTroubleshootingGuide.html#LightDisturbance", File.ReadAllLines(opened));
            Assert.Contains("id=\"LightDisturbance\"", File.ReadAllText(Path.Combine(Install.Dir, "EyeRISTroubleshootingGuide.html")));

            e.Press(28);
            for (int i = 0; i < 100 && !File.Exists(Autostart); i++) Thread.Sleep(50);
            Assert.Contains("X-GNOME-Autostart-enabled=true", File.ReadAllLines(Autostart));
            // The entry's script, in the install folder, starts EyeRIS.exe reboot there.
            Assert.Contains("Exec=/usr/local/bin/EyeRIS/EyeRIS.sh", File.ReadAllLines(Autostart));
            File.WriteAllText(Path.Combine(home, "mono"), "#!/bin/sh\necho \"$PWD $@\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(home, "mono") + "\"").WaitForExit();
            Assert.Equal(Install.Dir + " EyeRIS.exe reboot", Install.Output("env", "PATH=" + home + ":/usr/bin:/bin \"" + Path.Combine(Install.Dir, "EyeRIS.sh") + "\""));
            e.Press(29);
            for (int i = 0; i < 100 && File.ReadAllText(Autostart).Contains("=true"); i++) Thread.Sleep(50);
            Assert.Contains("X-GNOME-Autostart-enabled=false", File.ReadAllLines(Autostart));

            string state = Path.Combine(rig.sensor, "state.txt");
            Press(e, 38, @"qtui: setLaserAlignDemoMode\(\)");
            for (int i = 0; i < 100 && !File.ReadAllText(state).Contains("laser=on"); i++) Thread.Sleep(50);
            Assert.Contains("laser=on", File.ReadAllLines(state));
            Press(e, 37, @"qtui: setLaserAlignNormalMode\(\)");
            foreach (int button in new[] { 49, 50, 46, 45 })
                e.Press(button);
            Until(@"qtui: setStressModeCheckbox\(1\)");
            Until(@"qtui: setStressModeCheckbox\(0\)");
            Until(@"qtui: setInterfaceSelectorCheckbox\(1\)");
            Press(e, 3000, "^Undistortion debug of sensor 0: ");
            Assert.True(File.Exists(Config("undistortion0.pgm")));
            Assert.Contains("exposure=300", File.ReadAllLines(state));
            Assert.Contains("filter=off", File.ReadAllLines(state));

            // Another program writes button ids into the pipe, one a connection: demo AC, then Exit.
            // A second EyeRIS started meanwhile ("already running") leaves the pipe to this one.
            EyeRISTests.EyeRIS second = rig.Start("", true);
            second.WaitFor("qtui: start(-1, ");
            Assert.Equal(0, second.Exit());
            // A button that fails there (a step back with no OptiBar calibration open; nothing to
            // wait for) ends only its own connection.
            foreach (var button in new[] { (14, ""), (36, @"qtui: setAcDemoMode\(\)"), (8, @"qtui: exitapp\(\)") })
            {
                using (var pipe = new NamedPipeClientStream(".", Path.Combine(home, "CoreFxPipe_EyeRIS"), PipeDirection.Out))
                {
                    pipe.Connect(10000);
                    var writer = new StreamWriter(pipe);
                    writer.WriteLine(button.Item1);
                    writer.Flush();
                }
                Until(button.Item2);
                Thread.Sleep(200);
            }
            string[] saved = File.ReadAllLines(Config("settings.ini"));
            foreach (string setting in new[] { "DemoAcMode = True", "DemoLaserAlignMode = False", "CpuState = " + CpuMode.Normal, "ExtraInterface = " + InterfaceSelector.Dynamic, "IsAutoStart = False" })
                Assert.Contains(setting, saved);
        }

        [Fact]
        public void UpdatesAreSeenAtStartDownloadedCancelledAgainAndAppliedWithARestart()
        {
            // An installation of its own, whose config_up points at a local server with a new
            // guide and a new file.
            string inst = Directory.CreateDirectory(Path.Combine(home, "inst")).FullName, files = Path.Combine(home, "srv", "update", "files");
            foreach (string file in Directory.GetFiles(Install.Dir).Where(f => !f.EndsWith("processID.txt") && !f.EndsWith("md5")))
                File.Copy(file, Path.Combine(inst, Path.GetFileName(file)));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText(Path.Combine(inst, "config_up"), File.ReadAllText(Path.Combine(inst, "config_up")).Replace("8000", port.ToString()));
            Directory.CreateDirectory(files);
            File.WriteAllText(Path.Combine(files, "EyeRISTroubleshootingGuide.html"), "<p>new guide</p>\n");
            File.WriteAllText(Path.Combine(files, "update-note.txt"), "new\n");
            using (MD5 md5 = MD5.Create())
                File.WriteAllLines(Path.Combine(home, "srv", "update", "md5"), Directory.GetFiles(files).Select(f =>
                    Path.GetFileName(f) + "|" + BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(f))).Replace("-", "").ToLowerInvariant() + "|2024-01-01 00:00:00 +00:00"));
            others.Add(Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 " + port + " --directory \"" + Path.Combine(home, "srv") + "\"") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }));
            for (int i = 0; i < 100; i++)
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(100); }

            EyeRISTests.EyeRIS e = Start("", inst);
            Until(@"qtui: showUpdatesAvailable\(\)");
            Until("showTooltip\\(\"An update is available.\"\\)");
            e.Press(34);
            e.Press(39);
            Until(@"qtui: showUpdatesDownloaded\(0\)");
            Until(@"qtui: hideProgress\(\)");
            Press(e, 41, @"qtui: hideProgress\(\)");
            Press(e, 34, @"qtui: showUpdatesDownloaded\(1\)");
            Assert.Equal(1, Count(@"qtui: showProgress\(100\)"));
            Until("showTooltip\\(\"Updates are ready");

            // Apply: update-script runs updater.exe -apply -restartapp, which starts EyeRIS again.
            e.Press(40);
            Until("^Applying updates$");
            Until(@"qtui: start\(1, ", 2);
            Assert.Equal("new\n", File.ReadAllText(Path.Combine(inst, "update-note.txt")));
            Assert.Equal("<p>new guide</p>\n", File.ReadAllText(Path.Combine(inst, "EyeRISTroubleshootingGuide.html")));
            Until("^Update: Not available.$");
            Assert.Single(Restarted());
            e.Press(8);
            Until(@"qtui: exitapp\(\)");
            for (int i = 0; i < 100 && Restarted().Length > 0; i++) Thread.Sleep(100);
            Assert.Empty(Restarted());
        }
    }
}
