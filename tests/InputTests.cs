/*
 * Tests for the keyboard and HID output used by EyeRIS. EventsWhile starts xev, waits for its
 * window through xdotool, puts the pointer inside it so it gets the focus, runs the action and
 * returns everything xev printed. The HID test drives HidDriver against a stub resolution notifier
 * and reads the multiHIDlib log file named by MULTIHIDLIB_LOG.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.MouseDev;
using TELVAREN_AutoType;
using VirtualHID;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>
    /// Mouse and keyboard on the X display of xvfb-run. xev shows a window at the top left corner
    /// and prints the button and key events it gets (with no window manager the window under the
    /// pointer has the focus).
    /// </summary>
    public class InputTests
    {
        static string EventsWhile(Action act)
        {
            var info = new ProcessStartInfo("xev", "-event button -event keyboard -geometry 200x200+0+0") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process xev = Process.Start(info))
            {
                Install.Output("xdotool", "search --sync --name \"^Event Tester$\"");
                // (100, 100) lies inside the 200 x 200 window at the corner, which gives xev the
                // focus.
                Mouse.Instance.Move(100, 100);
                act();
                // Leaves time for the events to reach xev before it is killed.
                System.Threading.Thread.Sleep(500);
                xev.Kill();
                return xev.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void KeyboardPressesTheCombinationInTheFocusedWindow()
        {
            string events = EventsWhile(() => Keyboard.Instance.PressKey("Ctrl+a"));
            // The order must be Control down, a down, a up, Control up; (.|\n) lets each gap span
            // lines.
            Assert.Matches("KeyPress(.|\n)*Control_L(.|\n)*KeyPress(.|\n)*0x61, a(.|\n)*KeyRelease(.|\n)*0x61, a(.|\n)*KeyRelease(.|\n)*Control_L", events);
            Assert.Throws<ArgumentException>(() => Keyboard.Instance.PressKey("ctrl+nokey"));
        }

        class Screen : IResolutionChangeNotifier
        {
            public event ResolutionChangedHandler ResolutionChanged;
            public double PrevScreenWidth { get { return 0; } }
            public double PrevScreenHeight { get { return 0; } }
            /// <summary>
            /// Raises the resolution change the driver listens to; the previous size is always
            /// reported as 0.
            /// </summary>
            public void Change(int w, int h) { ResolutionChanged(this, new ResolutionChangedEventArgs(w, h)); }
        }

        [Fact]
        public void HidDriverForwardsATouchScaledToTheDeviceRange()
        {
            string log = Path.Combine(Install.Home, "multiHIDlib.log");
            // Set before the driver is created, so the log goes to a known file.
            Environment.SetEnvironmentVariable("MULTIHIDLIB_LOG", log);
            var screen = new Screen();
            var driver = new HidDriver(screen, 1920, 1080);
            driver.ForwardToHid(3, 480, 270, InputType.Touch, BlobAction.Down, false);
            // x = 1921 is outside the 1920-wide screen; the expected log has no line for it.
            driver.ForwardToHid(3, 1921, 270, InputType.Touch, BlobAction.Move, false);
            driver.ForwardToHid(3, 640, 360, InputType.Touch, BlobAction.Move, false);
            screen.Change(960, 540);
            driver.ForwardToHid(3, 640, 360, InputType.Touch, BlobAction.Up, false);
            driver.Dispose();
            // Coordinates are scaled to 32768 and truncated: 480 / 1920 gives 8192, 640 / 1920
            // gives 10922, and after the change to 960 x 540, 640 / 960 gives 21845; status is 7
            // while touching and 0 on Up.
            Assert.Equal(new[]
            {
                "multiHIDlib: forwardTouch(status=7, x=8192, y=8192, id=3)",
                "multiHIDlib: forwardTouch(status=7, x=10922, y=10922, id=3)",
                "multiHIDlib: forwardTouch(status=0, x=21845, y=21845, id=3)",
            }, File.ReadAllLines(log).Where(l => l.Contains("forward")));
        }
    }
}
