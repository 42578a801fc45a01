/*
 * Runs VideoDevTest.exe under Mono with EYERIS_SENSORS set to a fresh per-instance folder. One
 * test runs it with no sensor; the other gives it one sensor folder holding a 4 by 2 frame and
 * checks its state file, its key handling and its exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EyeRIS.Tests
{
    public class VideoDevTests : IDisposable
    {
        readonly string sensors = Path.Combine(Install.Home, "sensors-" + Path.GetRandomFileName());

        public VideoDevTests() => Environment.SetEnvironmentVariable("EYERIS_SENSORS", sensors);

        public void Dispose() => Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);

        [Fact]
        public void VideoDevTestWithoutSensorSaysNoDeviceConnected()
        {
            // With no folder 0 it prints the no-device line and exits 0; x is fed on stdin.
            Assert.Equal((0, "No device connected\n"), Install.Run("VideoDevTest.exe", stdin: "x"));
        }

        [Fact]
        public void VideoDevTestSwitchesTheFilterSavesTheValuesAndWaitsForTwoKeys()
        {
            string sensor = Directory.CreateDirectory(Path.Combine(sensors, "0")).FullName;
            Install.WriteFrame(sensor, 4, 2, Enumerable.Repeat((byte)10, 8).ToArray());
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Install.Dir, "VideoDevTest.exe") + "\"")
                { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = Install.Dir };
            using (Process p = Process.Start(info))
            {
                string state = Path.Combine(sensor, "state.txt");
                // Waits up to 5 s for the state file to hold exactly the expected contents before
                // any key is sent.
                Install.WaitFor(() => File.Exists(state) && File.ReadAllText(state) == "data=0,0,0,0\nfilter=off\n");
                foreach (char key in "ab")
                {
                    // The program must still be running 500 ms before each key. Only after both
                    // keys may it end, within 10 s and with code 0.
                    Assert.False(p.WaitForExit(500));
                    p.StandardInput.Write(key);
                    p.StandardInput.Flush();
                }
                Assert.True(p.WaitForExit(10000));
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
