using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.EyeRIS.UI;
using TELVAREN.EyeRIS.UI.Controller;
using TELVAREN.Tools.Maths;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>
    /// EyeRIS.exe's calibration, tracking and input mode buttons, pressed as a user presses them
    /// (the harness and the camera are in EyeRISTests.cs).
    /// </summary>
    public partial class EyeRISTests
    {
        static readonly string Settings = Path.Combine(GlobalSettings.ExternalConfigBasePath, "settings.ini");

        /// <summary>
        /// The crosshair points of the manual calibration with the shipped settings (3 x 3, margins
        /// of a tenth).
        /// </summary>
        IList<EVector> Grid()
        {
            var grid = new ECalibration(screenW, screenH, null) { H = 3, V = 3, MarginXLeftRatio = 0.1, MarginXRightRatio = 0.1, MarginYRatio = 0.1 };
            grid.LoadDestinationPoints(true);
            return grid.DestinationPoints;
        }

        static string Crosshair(EVector p)
        {
            return "qtui: moveCrosshairTo(" + (int)p.X + ", " + (int)p.Y + ")";
        }

        void StoreCalibration()
        {
            var calib = new ECalibration(screenW, screenH, null) { H = 3, V = 3, Name = "MCSRC0" };
            calib.LoadDestinationPoints(false);
            calib.SourcePoints = calib.DestinationPoints.Select(p => Camera(p.X, p.Y)).ToList();
            calib.Save();
        }

        /// <summary>
        /// A spot at the screen point for a while, then dark until the engine has let it go.
        /// </summary>
        void Touch(EVector screenPoint, int ms = 500)
        {
            Frame(screenPoint);
            Thread.Sleep(ms);
            Frame(null);
            Thread.Sleep(300);
        }

        /// <summary>
        /// A spot at the screen point: the X pointer goes there.
        /// </summary>
        void AssertPointerFollows(EVector screenPoint)
        {
            TELVAREN.MouseDev.Mouse.Instance.Move(1, 1);
            Frame(screenPoint);
            AssertPointerAt(screenPoint);
            Frame(null);
            Thread.Sleep(300);
        }

        /// <summary>
        /// The points where the left button was pressed on the X display while act ran (xev's window
        /// covers the screen).
        /// </summary>
        List<string> LeftClicks(Action act)
        {
            var info = new ProcessStartInfo("xev", "-event button -geometry " + screenW + "x" + screenH + "+0+0") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process xev = Process.Start(info))
            {
                Install.Output("xdotool", "search --sync --name \"^Event Tester$\"");
                act();
                Thread.Sleep(500);
                xev.Kill();
                return Regex.Matches(xev.StandardOutput.ReadToEnd(), @"ButtonPress event.*\n.*root:\((\d+,\d+)\),.*\n.*button 1,")
                    .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            }
        }

        [Fact]
        public void ManualCalibrationWalksTheCrosshairSavesTheCalibrationUsesItAtOnceAndEscapeKeepsTheOldOne()
        {
            // Without permanent multi-touch input Linux has no controller for another HID mode.
            Directory.CreateDirectory(GlobalSettings.ExternalConfigBasePath);
            File.WriteAllText(Settings, "UsePermanentMTInput = False\n");
            try
            {
                EyeRIS e = Start("", true);
                e.WaitFor("qtui: closeSplash(1)");
                IList<EVector> grid = Grid();

                // Laser alignment uncalibrated: an automatic calibration that sees no dot fails
                // (the main UI is back), then a manual one starts for it: escaped.
                int loaded = e.Count("setIsLoadedMainUI(1)");
                e.Press(27);
                e.WaitFor("qtui: showACFailedInfo()");
                e.WaitFor(Crosshair(grid[0]));
                Assert.Equal(loaded + 1, e.Count("setIsLoadedMainUI(1)"));
                Thread.Sleep(500); // the calibration window takes the focus first
                e.Press(9);
                e.WaitFor("Manual failed");

                // The user's own manual calibration. The first touch misses its crosshair and is
                // taken back; then each point is touched where the crosshair is.
                e.Press(0);
                e.WaitFor(Crosshair(grid[0]), 2);
                Touch(grid[4]);
                e.WaitFor(Crosshair(grid[1]));
                e.Press(10);
                e.WaitFor(Crosshair(grid[0]), 3);
                for (int i = 0; i < grid.Count; i++)
                {
                    e.WaitFor(Crosshair(grid[i]), i == 0 ? 3 : i == 1 ? 2 : 1);
                    Touch(grid[i]);
                }
                e.WaitFor("qtui: showTooltip(\"Calibration was successfully completed.");
                ECalibration saved = ECalibration.Load("MCSRC0", screenW, screenH, null);
                EVector p = saved.ToScreen(Camera(screenW * 0.3, screenH * 0.6));
                Assert.InRange(p.X, screenW * 0.3 - 1, screenW * 0.3 + 1);
                Assert.InRange(p.Y, screenH * 0.6 - 1, screenH * 0.6 + 1);
                AssertPointerFollows(new EVector(screenW * 0.75, screenH * 0.3));
                Assert.Equal(0, e.Count("showLaserAlign"));

                // Calibrated for the toolbar calibration too.
                e.Press(13);
                e.WaitFor("qtui: showOptiBarCalibration()");
                e.Press(15);
                e.WaitFor("qtui: hideOptiBarCalibration()", 2);

                // No touch controller to switch to: the pointer keeps following.
                e.Press(31);
                AssertPointerFollows(new EVector(screenW * 0.25, screenH * 0.3));

                // Escaped after a touch: the saved calibration stays and is still used.
                byte[] before = File.ReadAllBytes(ECalibration.FileOf("MCSRC0"));
                e.Press(0);
                e.WaitFor(Crosshair(grid[0]), 4);
                Touch(grid[8]);
                e.WaitFor(Crosshair(grid[1]), 3);
                e.Press(9);
                e.WaitFor("Manual failed", 2);
                Assert.Equal(before, File.ReadAllBytes(ECalibration.FileOf("MCSRC0")));
                AssertPointerFollows(new EVector(screenW * 0.75, screenH * 0.6));

                // Reset: the calibration is gone, also for the toolbar calibration.
                e.Press(44);
                e.Press(13);
                e.WaitFor("qtui: showNotCalibratedInfo()");
                Assert.False(File.Exists(ECalibration.FileOf("MCSRC0")));
                Assert.Equal(0, e.Exit());
            }
            finally
            {
                File.Delete(Settings);
            }
        }

        [Fact]
        public void SpotsTouchThroughTheTouchDriverOrMoveAndClickThePointerInMouseModePauseAndInputModes()
        {
            StoreCalibration();
            Environment.SetEnvironmentVariable("TOUCH_DRIVER_MULTITOUCH", "1");
            try
            {
                EyeRIS e = Start("", true);
                e.WaitFor(CalibLoadedLinux);
                var p = new EVector(screenW * 0.75, screenH * 0.3);
                string down = FormattableString.Invariant($"touch-driver: handleDown(x={p.X}, y={p.Y}, ");

                // A touch through the touch driver at the mapped point; the signal follows the spot.
                Frame(p);
                e.WaitFor(down);
                e.WaitFor("qtui: setIsSignal(1)");
                Frame(null);
                e.WaitFor(down.Replace("Down", "Up"));
                e.WaitFor("qtui: setIsSignal(0)");

                // Paused while a spot is down, its touch ends at once (no held-touch right click
                // later); paused, a spot touches nothing (the signal still follows it); started
                // again, it does.
                int rightClicks = e.Count("trigger right click");
                Frame(p);
                e.WaitFor(down, 2);
                e.Press(11);
                e.WaitFor("qtui: setIsCalibrated(0)");
                e.WaitFor(down.Replace("Down", "Up"), 2);
                Frame(null);
                e.WaitFor("qtui: setIsSignal(0)", 2);
                Touch(p);
                e.WaitFor("qtui: setIsSignal(0)", 3);
                Assert.Equal(2, e.Count(down));
                Assert.Equal(rightClicks, e.Count("trigger right click"));
                e.Press(12);
                e.WaitFor("[Controller] No disturbance on screen.", 2);
                Touch(p);
                e.WaitFor(down, 3);

                // Mouse mode: the pointer follows; a tap clicks once, a double tap twice.
                e.Press(30);
                e.WaitFor("qtui: showTooltip(\"Mouse input is active.\")");
                AssertPointerFollows(p);
                string at = (int)p.X + "," + (int)p.Y;
                Assert.Equal(new[] { at }, LeftClicks(() => Touch(p, 200)));
                Assert.Equal(new[] { at, at }, LeftClicks(() => { Frame(p); Thread.Sleep(200); Frame(null); Thread.Sleep(150); Touch(p, 200); }));

                // Touch mode again: the touch driver.
                e.Press(31);
                e.WaitFor("qtui: showTooltip(\"Touch input is active.\")");
                Touch(p);
                e.WaitFor(down, 4);

                // Finger input is saved (the toolbar controller leaves the chain); auto sensing
                // switches the laser off; stylus input is saved (the toolbar controller is back).
                e.Press(24);
                e.WaitFor("qtui: setFingerOnlyMode()");
                e.Press(25);
                e.WaitFor("qtui: setAutoSensingOnlyMode()");
                Assert.Equal(1, e.Count("in func RemoveOptibarController"));
                Assert.Contains("Input = Finger", File.ReadAllText(Settings));
                Assert.Contains("laser=off", File.ReadAllText(Path.Combine(sensor, "state.txt")));
                e.Press(23);
                e.WaitFor("in func AddOptibarController");
                Assert.Contains("Input = Stylus", File.ReadAllText(Settings));
                Assert.Contains("laser=on", File.ReadAllText(Path.Combine(sensor, "state.txt")));
                Assert.Equal(0, e.Exit());
            }
            finally
            {
                Environment.SetEnvironmentVariable("TOUCH_DRIVER_MULTITOUCH", null);
                File.Delete(Settings);
            }
        }

        [Fact]
        public void ASteadySpotStopsACalibrationAsDisturbanceUntilItIsGoneAndCheckedAgain()
        {
            var pattern = new Regex(@"showAutoCalibrationPattern\(\d+x\d+, \d+ bright pixels(?: around (\d+),(\d+))?\)");
            bool showDots = false;
            EyeRIS e = Start("", true, line =>
            {
                Match m = pattern.Match(line);
                if (showDots && m.Success)
                    Frame(m.Groups[1].Success ? new EVector(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : null);
                else if (showDots && line.Contains("showAutoCalibrationWindow(0)"))
                    Frame(null);
            });
            e.WaitFor("qtui: closeSplash(1)");

            // A lamp: the manual calibration does not start, checking again finds it still there
            // (no calibration: every spot counts), nor does the one for laser alignment start
            // (after a failed automatic one).
            var lamp = new EVector(screenW * 0.5, screenH * 0.5);
            Frame(lamp);
            e.Press(0);
            e.WaitFor("qtui: showDisturbanceInfo()");
            e.WaitFor("qtui: hideCalibration()");
            e.Press(5005);
            e.WaitFor("qtui: showDisturbanceInfo()", 2);
            e.Press(27);
            e.WaitFor("qtui: showACFailedInfo()");
            e.WaitFor("qtui: showDisturbanceInfo()", 3);
            Assert.Equal(0, e.Count("moveCrosshairTo("));

            // Gone: an automatic calibration of the user's own, used at once.
            Frame(null);
            showDots = true;
            e.Press(1);
            e.WaitFor(CalibLoadedLinux);
            showDots = false;
            AssertPointerFollows(new EVector(screenW * 0.25, screenH * 0.6));
            Assert.Equal(0, e.Count("showLaserAlign"));

            // The lamp again, checked again: disturbance; gone, checked again: calibrated.
            Frame(lamp);
            e.Press(5005);
            e.WaitFor("qtui: showDisturbanceInfo()", 4);
            Frame(null);
            e.Press(5005);
            e.WaitFor(CalibLoadedLinux, 2);
            AssertPointerFollows(new EVector(screenW * 0.75, screenH * 0.3));
            Assert.Equal(0, e.Exit());
        }

        [Fact]
        public void TheHybridControllerSendsTwoFingersToTheVirtualHidDriverAsTouches()
        {
            string log = Path.Combine(Install.Home, "hid-" + Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("MULTIHIDLIB_LOG", log);
            try
            {
                var hybrid = new HybridController(null);
                var fingers = new List<Blob>
                {
                    new Blob { ID = 1, FilteredCenterX = 100, FilteredCenterY = 100 },
                    new Blob { ID = 2, FilteredCenterX = 300, FilteredCenterY = 200 },
                };
                // As the emitter raises them: an event for each finger in each frame. The first
                // IgnoreFrameCount (2) frames of each finger are held back, then sent together.
                foreach (Blob finger in fingers)
                    hybrid.HandleDown(new BlobEventArgs(finger, fingers, 0));
                for (int i = 0; i < 3; i++)
                    foreach (Blob finger in fingers)
                        hybrid.HandleMove(new BlobEventArgs(finger, fingers, 0));
                string one = "multiHIDlib: forwardTouch(status=7, x=1707, y=3034, id=1)", two = "multiHIDlib: forwardTouch(status=7, x=5120, y=6068, id=2)";
                Assert.Equal(new[] { one, one, one, two, two, two, one, two }, File.ReadAllLines(log).Where(l => l.Contains("forwardTouch(")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MULTIHIDLIB_LOG", null);
                ResolutionChangeNotifier.Instance.Dispose();
            }
        }
    }
}
