using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TELVAREN.VideoDev;
using TELVAREN.VideoDev.Windows;
using Xunit;

namespace EyeRIS.Tests
{
    public class VideoDevTests : IDisposable
    {
        readonly string sensors = Path.Combine(Install.Home, "sensors-" + Path.GetRandomFileName());

        public VideoDevTests() => Environment.SetEnvironmentVariable("EYERIS_SENSORS", sensors);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);
            VideoSource.Model = DeviceModel.E3;
        }

        string Sensor(int n, string model = null)
        {
            string dir = Path.Combine(sensors, n.ToString());
            Directory.CreateDirectory(dir);
            if (model != null) File.WriteAllText(Path.Combine(dir, "model"), model);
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

        [Fact]
        public void FramesFollowTheFrameFileOnABackgroundThread()
        {
            string sensor = Sensor(0);
            WriteFrame(sensor, 4, 2, 10);
            VideoSource src = VideoSource.Connect(0);
            Assert.Equal((4, 2), (src.FrameWidth, src.FrameHeight));
            int pixel = -1, frames = 0;
            bool background = false;
            src.NewFrame += (sender, frame) =>
            {
                background = Thread.CurrentThread.IsBackground;
                pixel = Marshal.ReadByte(frame);
                frames++;
            };
            src.Start();
            Install.WaitFor(() => pixel == 10);
            Assert.True(background);

            WriteFrame(sensor, 3, 3, 200);
            Install.WaitFor(() => pixel == 200);
            Assert.Equal((3, 3), (src.FrameWidth, src.FrameHeight));

            File.Delete(Path.Combine(sensor, "frame.pgm"));
            Install.WaitFor(() => pixel == 0);
            Assert.Equal((640, 480), (src.FrameWidth, src.FrameHeight));

            frames = 0;
            Thread.Sleep(1000);
            Assert.InRange(frames, 20, 40);
            src.Stop();
        }

        [Fact]
        public void SensorsAreCountedPerModelAndRemovingTheFolderUnplugsTheSensor()
        {
            Sensor(0);
            string e2 = Sensor(1, "E2");
            Sensor(2, "Eyeris3");
            Assert.Equal(2, VideoSource.SensorNum);
            Assert.Equal(2, CySensorWindowsVideoSource3.SensorNum);
            Assert.Equal(1, CySensorWindowsVideoSource.SensorNum);
            VideoSource.Model = DeviceModel.Eyeris3_e2k;
            Assert.Equal(1, VideoSource.SensorNum);

            VideoSource src = new CySensorWindowsVideoSource(0);
            Assert.Equal("1", src.GetBatchId().ToString());
            int stopped = 0;
            src.Stopped += (sender, e) => stopped++;
            src.Start();
            Directory.Delete(e2, true);
            Assert.Equal(0, VideoSource.SensorNum);
            Install.WaitFor(() => stopped == 1);

            Directory.Delete(sensors, true);
            Assert.Equal(0, CySensorWindowsVideoSource3.SensorNum);
            Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);
            Assert.Equal(0, VideoSource.SensorNum);
        }

        [Fact]
        public void StoppedComesAfterStopSoAStoppedHandlerMayRemoveTheSourceFromTheListBeingStopped()
        {
            Sensor(0);
            Sensor(1);
            var sources = new List<VideoSource> { VideoSource.Connect(0), VideoSource.Connect(1) };
            int frames = 0;
            foreach (VideoSource src in sources)
            {
                src.NewFrame += (sender, frame) => frames++;
                src.Stopped += (sender, e) => { lock (sources) sources.Remove((VideoSource)sender); };
                src.Start();
            }
            Install.WaitFor(() => frames > 10);
            foreach (IVideoSource src in sources)
                src.Stop();
            Install.WaitFor(() => sources.Count == 0);
            int after = frames;
            Thread.Sleep(200);
            Assert.Equal(after, frames);
        }
    }
}
