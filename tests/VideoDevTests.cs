using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EyeRIS.Tests
{
    public class VideoDevTests : IDisposable
    {
        readonly string sensors = Path.Combine(Install.Home, "sensors-" + Path.GetRandomFileName());

        public VideoDevTests() => Environment.SetEnvironmentVariable("EYERIS_SENSORS", sensors);

        public void Dispose() => Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);

        string Sensor(int n)
        {
            string dir = Path.Combine(sensors, n.ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void WriteFrame(string sensor, int w, int h, byte value) =>
            File.WriteAllBytes(Path.Combine(sensor, "frame.pgm"), Encoding.ASCII.GetBytes("P5\n# frame\n" + w + " " + h + "\n255\n").Concat(Enumerable.Repeat(value, w * h)).ToArray());

        [Fact]
        public void VideoDevTestWithoutSensorSaysNoDeviceConnected()
        {
            Assert.Equal((0, "No device connected\n"), Install.Run("VideoDevTest.exe", stdin: "x"));
        }

        [Fact]
        public void VideoDevTestSwitchesTheFilterSavesTheValuesAndWaitsForTwoKeys()
        {
            string sensor = Sensor(0);
            WriteFrame(sensor, 4, 2, 10);
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Install.Dir, "VideoDevTest.exe") + "\"")
                { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = Install.Dir };
            using (Process p = Process.Start(info))
            {
                string state = Path.Combine(sensor, "state.txt");
                Install.WaitFor(() => File.Exists(state) && File.ReadAllText(state) == "data=0,0,0,0\nfilter=off\n");
                foreach (char key in "ab")
                {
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
