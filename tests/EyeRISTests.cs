using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.Tools.Maths;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>
    /// EyeRIS.exe started from bin/ under Mono, as a user starts it: its window is the QtUI
    /// stand-in (buttons pressed through stdin, calls read from stdout), its sensor the sensor
    /// stand-in. The stand-in screen has the size of the X screen. The camera of sensor 0 sees
    /// 160 x 120 pixels; screen point (x, y) appears at camera point
    /// (20 + 120 x / width, 15 + 90 y / height).
    /// </summary>
    public partial class EyeRISTests : IDisposable
    {
        const int W = 160, H = 120;
        /// <summary>
        /// Tooltip text printed once a calibration is loaded; the tests wait on it to know EyeRIS
        /// is tracking.
        /// </summary>
        const string CalibLoadedLinux = "showTooltip(\"Calibration was loaded successfully.\")";
        /// <summary>
        /// A random folder name keeps parallel or leftover runs apart; it is handed to EyeRIS as
        /// EYERIS_SENSORS.
        /// </summary>
        readonly string sensors = Path.Combine(Install.Home, "eyeris-" + Path.GetRandomFileName());
        /// <summary>
        /// Folder "0" under the sensors root, where Frame writes; moving it away makes the sensor
        /// disappear for a running EyeRIS.
        /// </summary>
        internal readonly string sensor;
        internal readonly int screenW, screenH;
        readonly List<EyeRIS> started = new List<EyeRIS>();

        public EyeRISTests()
        {
            // Created first so the Frame call below has a folder to write into.
            sensor = Directory.CreateDirectory(Path.Combine(sensors, "0")).FullName;
            // xdotool prints "width height", so the two parts split on the space are the screen
            // size.
            string[] size = Install.Output("xdotool", "getdisplaygeometry").Split(' ');
            screenW = int.Parse(size[0]);
            screenH = int.Parse(size[1]);
            // Null means no spots, so the camera starts out seeing only dark pixels.
            Frame(null);
            // Removes a leftover calibration so every test starts uncalibrated.
            DeleteCalibration();
        }

        public void Dispose()
        {
            foreach (EyeRIS e in started)
                e.Dispose();
            // Runs after the processes are ended, so they are no longer running when the file is
            // removed.
            DeleteCalibration();
        }

        static void DeleteCalibration()
        {
            if (File.Exists(ECalibration.FileOf("MCSRC0"))) File.Delete(ECalibration.FileOf("MCSRC0"));
        }

        /// <summary>
        /// The X pointer comes to the screen point (within a pixel).
        /// </summary>
        internal static void AssertPointerAt(EVector screenPoint)
        {
            Func<bool> there = () =>
            {
                // Parses the "x:N y:M " prefix of the pointer location; a tolerance of one pixel
                // on each axis absorbs rounding.
                Match m = Regex.Match(Install.Output("xdotool", "getmouselocation"), @"^x:(\d+) y:(\d+) ");
                return Math.Abs(int.Parse(m.Groups[1].Value) - screenPoint.X) <= 1 && Math.Abs(int.Parse(m.Groups[2].Value) - screenPoint.Y) <= 1;
            };
            // Polls up to 100 times at 50 ms, about 5 seconds, then checks once more so the
            // failure message shows the actual location.
            for (int i = 0; i < 100 && !there(); i++) Thread.Sleep(50);
            Assert.True(there(), Install.Output("xdotool", "getmouselocation"));
        }

        internal EVector Camera(double x, double y)
        {
            // With a 1920 x 1080 screen, (960, 540) maps to (20 + 60, 15 + 45) = (80, 60), the
            // camera centre; all screen points land within 20..140 and 15..105, so a 3 x 3 spot
            // never leaves the 160 x 120 image.
            return new EVector(20 + 120 * x / screenW, 15 + 90 * y / screenH);
        }

        /// <summary>
        /// What the camera sees: dark, or a 3 x 3 spot at the camera point of each screen point.
        /// </summary>
        internal void Frame(params EVector[] screenPoints)
        {
            // One byte per pixel, row by row, so pixel (col, row) is at index row * W + col.
            var pixels = new byte[W * H];
            // A null array and null entries are both skipped, which lets callers pass null for a
            // dark frame.
            foreach (EVector screenPoint in (screenPoints ?? new EVector[0]).Where(p => p != null))
            {
                EVector c = Camera(screenPoint.X, screenPoint.Y);
                // Fills the rounded camera point and its eight neighbours; for camera point (80,
                // 60) that is rows 59 to 61, columns 79 to 81.
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        pixels[((int)Math.Round(c.Y) + dy) * W + (int)Math.Round(c.X) + dx] = 255;
            }
            Install.WriteFrame(sensor, W, H, pixels);
        }

        /// <summary>
        /// Without a sensor, EYERIS_SENSORS is left unset; onLine is called on the reader thread
        /// for each output line.
        /// </summary>
        internal EyeRIS Start(string args, bool withSensor, Action<string> onLine = null, string workDir = null)
        {
            var e = new EyeRIS(args, withSensor ? sensors : null, screenW, screenH, onLine, workDir);
            started.Add(e);
            return e;
        }

        /// <summary>
        /// A running EyeRIS.exe and what it has printed.
        /// </summary>
        internal class EyeRIS : IDisposable
        {
            readonly Process process;
            readonly List<string> lines = new List<string>();
            readonly Thread reader;

            public EyeRIS(string args, string sensors, int screenW, int screenH, Action<string> onLine, string workDir)
            {
                var info = new ProcessStartInfo("mono", "EyeRIS.exe " + args)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = workDir ?? Install.Dir,
                };
                // Cleared first so a value inherited from the test environment cannot give EyeRIS
                // a sensor when none is wanted.
                info.EnvironmentVariables.Remove("EYERIS_SENSORS");
                if (sensors != null) info.EnvironmentVariables["EYERIS_SENSORS"] = sensors;
                info.EnvironmentVariables["QTUI_SCREEN_WIDTH"] = screenW.ToString();
                info.EnvironmentVariables["QTUI_SCREEN_HEIGHT"] = screenH.ToString();
                process = Process.Start(info);
                // Each line is stored under the lock before onLine runs, so a callback that calls
                // Count already sees its own line; the loop ends when stdout closes.
                reader = new Thread(() =>
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        lock (lines) lines.Add(line);
                        onLine?.Invoke(line);
                    }
                }) { IsBackground = true };
                reader.Start();
            }

            /// <summary>
            /// Counts lines that contain the text, not occurrences within a line.
            /// </summary>
            public int Count(string text)
            {
                lock (lines) return lines.Count(l => l.Contains(text));
            }

            /// <summary>
            /// Waits until the output holds the text (count times); returns the first line with it.
            /// </summary>
            public string WaitFor(string text, int count = 1, int timeoutMs = 60000)
            {
                var clock = Stopwatch.StartNew();
                // Stops early if the process has ended, since no more output can arrive.
                while (Count(text) < count && clock.ElapsedMilliseconds < timeoutMs && !process.HasExited)
                    Thread.Sleep(50);
                lock (lines)
                {
                    // The failure message leaves out "qtui: setText" lines to keep the dump
                    // readable.
                    Assert.True(lines.Count(l => l.Contains(text)) >= count, "no \"" + text + "\" in:\n" + string.Join("\n", lines.Where(l => !l.StartsWith("qtui: setText"))));
                    // Always the first matching line, even when count asks for later ones.
                    return lines.First(l => l.Contains(text));
                }
            }

            public void Press(int button)
            {
                process.StandardInput.WriteLine(button);
                process.StandardInput.Flush();
            }

            /// <summary>
            /// Presses Exit and returns the exit code.
            /// </summary>
            public int Exit()
            {
                Press(8);
                Assert.True(process.WaitForExit(30000), "EyeRIS did not end on Exit");
                // Joining the reader lets the last output lines reach the list before the caller
                // checks them.
                reader.Join(5000);
                return process.ExitCode;
            }

            public void Dispose()
            {
                // Kill only if still running, then wait so the process handle is released cleanly.
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }

        [Fact]
        public void WithoutASensorItStartsThroughTheLicenceCheckToTheNoDeviceWindowAndEndsOnExit()
        {
            EyeRIS e = Start("", false);
            e.WaitFor("qtui: start(0, \"eyeRIS\", \"No device found.\"");
            Assert.Equal(0, e.Exit());
            // The exit code alone does not show a clean shutdown, so the output must also contain
            // the exit call.
            e.WaitFor("qtui: exitapp()");
            // The licence check ran (a fresh trial) and the log went to the config folder.
            Assert.Contains("Trial of EyeRIS-", File.ReadAllText(Path.Combine(TELVAREN.EyeRIS.Facade.Helpers.GlobalSettings.ExternalConfigBasePath, "log.txt")));
        }

        [Fact]
        public void WithAStoredCalibrationASpotMovesThePointerAndASecondEyeRISRunsAsAlreadyRunning()
        {
            // The source points are the exact camera images of the 3 x 3 destination points, so
            // the saved mapping inverts Camera.
            var calib = new ECalibration(screenW, screenH, null) { H = 3, V = 3, Name = "MCSRC0" };
            calib.LoadDestinationPoints(false);
            calib.SourcePoints = calib.DestinationPoints.Select(p => Camera(p.X, p.Y)).ToList();
            calib.Save();

            EyeRIS first = Start("", true);
            first.WaitFor(CalibLoadedLinux);
            // Moving the pointer away first means reaching the target can only be EyeRIS's doing.
            TELVAREN.MouseDev.Mouse.Instance.Move(1, 1);
            // On 1920 x 1080 the spot is at screen (1440, 324), camera (110, 42).
            Frame(new EVector(screenW * 0.75, screenH * 0.3));
            AssertPointerAt(new EVector(screenW * 0.75, screenH * 0.3));
            Assert.Equal(1, first.Count("qtui: setText(92, "));
            // The troubleshooting page shows the spot.
            first.Press(4);
            first.WaitFor("qtui: showBlobs(sensor 0, canvas " + screenW + "x" + screenH + ", 1 blobs: [id ");

            // Uses the same sensors root as the first instance; it must show start(-1, ...) and
            // never start the emitter.
            EyeRIS second = Start("", true);
            second.WaitFor("qtui: start(-1, ");
            Assert.Equal(0, second.Count("start emitter"));
            Assert.Equal(0, second.Exit());
            Assert.Equal(0, first.Exit());
        }

        [Fact]
        public void RestartAcCalibratesFromTheDotsTheCameraSeesAndSavesTheCalibration()
        {
            // The optional group captures the screen point of the dot, when there is one, in each
            // shown calibration pattern.
            var pattern = new Regex(@"showAutoCalibrationPattern\(\d+x\d+, \d+ bright pixels(?: around (\d+),(\d+))?\)");
            // The callback plays the camera: a pattern with a dot puts a spot there, one without
            // and a closed calibration window leave it dark.
            EyeRIS e = Start("restart_ac", true, line =>
            {
                Match m = pattern.Match(line);
                if (m.Success)
                    Frame(m.Groups[1].Success ? new EVector(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null);
                else if (line.Contains("showAutoCalibrationWindow(0)"))
                    Frame(null);
            });
            e.WaitFor(CalibLoadedLinux, timeoutMs: 90000);
            // Each of the nine patterns of the run showed a dot.
            Assert.Equal(9, e.Count("bright pixels around"));
            // Read once EyeRIS has ended: it saves the calibration again after the tooltip.
            Assert.Equal(0, e.Exit());

            ECalibration saved = ECalibration.Load("MCSRC0", screenW, screenH, null);
            // Maps the camera image of (30%, 60%) of the screen back through the saved
            // calibration; it must come within a pixel of where it started.
            EVector p = saved.ToScreen(Camera(screenW * 0.3, screenH * 0.6));
            Assert.InRange(p.X, screenW * 0.3 - 1, screenW * 0.3 + 1);
            Assert.InRange(p.Y, screenH * 0.6 - 1, screenH * 0.6 + 1);
        }

        [Fact]
        public void RebootStartsUncalibratedAndAnAutomaticCalibrationFailsWithoutDotsOrResumesAfterTheSensorCameBack()
        {
            EyeRIS e = Start("reboot", true);
            // Button presses only count once the splash screen is closed.
            e.WaitFor("qtui: closeSplash(1)");
            e.Press(42);
            e.WaitFor("showTooltip(\"Complete calibration to fix\")");
            e.Press(1);
            // With a dark camera the automatic calibration finds no dots and fails, and nothing is
            // saved.
            e.WaitFor("qtui: showACFailedInfo()");
            Assert.False(File.Exists(ECalibration.FileOf("MCSRC0")));

            // Unplugged during the calibration: no failure is shown, and it starts again once the
            // sensor is back.
            e.Press(1);
            // Count includes the earlier run, so the second window opening is the new run.
            e.WaitFor("qtui: showAutoCalibrationWindow(1)", 2);
            // A sibling of the sensors root, outside the folder EyeRIS scans.
            string away = sensors + "-away";
            Directory.Move(sensor, away);
            e.WaitFor("qtui: showNoDevice(1)");
            e.WaitFor("qtui: showAutoCalibrationWindow(0)", 2);
            Directory.Move(away, sensor);
            // A third opening is the restart after the sensor came back; the failure count staying
            // at one shows the unplug was not reported as a failure.
            e.WaitFor("qtui: showAutoCalibrationWindow(1)", 3);
            Assert.Equal(1, e.Count("showACFailedInfo"));
            Assert.Equal(0, e.Exit());
        }
    }
}
