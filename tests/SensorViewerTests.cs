/*
 * Tests the sensor viewer's auto-exposure and recorder classes in-process. EYERIS_SENSORS points
 * at a random per-instance folder under the sandbox and is cleared on dispose. Frames are built as
 * W by H byte arrays from a pixel function, then pinned so the classes receive a raw pointer.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TELVAREN.VideoDev;
using TELVAREN.VideoDev.Viewer;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>The Sensor Viewer's (011) plain classes on the CyFocusTool stand-in.</summary>
    public class SensorViewerTests : IDisposable
    {
        const int W = 62, H = 46;
        readonly string dir = Path.Combine(Install.Home, "viewer-" + Path.GetRandomFileName());

        public SensorViewerTests() => Environment.SetEnvironmentVariable("EYERIS_SENSORS", dir);

        public void Dispose() => Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);

        static T On<T>(byte[] frame, Func<IntPtr, T> use)
        {
            // Pinning stops the garbage collector moving the array while the pointer is used; the
            // handle is freed even if use throws.
            GCHandle pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
            try { return use(pin.AddrOfPinnedObject()); }
            finally { pin.Free(); }
        }

        /// <summary>
        /// Row-major: index i gives x = i % W and y = i / W.
        /// </summary>
        static byte[] Frame(Func<int, int, int> pixel) =>
            Enumerable.Range(0, W * H).Select(i => (byte)pixel(i % W, i / W)).ToArray();

        [Fact]
        public void AutoExposureStepsTheSensorsExposureTowardTheTargetOutsideItsDeadBand()
        {
            string sensor = Path.Combine(dir, "0");
            Directory.CreateDirectory(sensor);
            // A blank PGM frame in folder 0 gives VideoSource.Connect(0) a sensor to open.
            File.WriteAllBytes(Path.Combine(sensor, "frame.pgm"), Encoding.ASCII.GetBytes("P5 " + W + " " + H + " 255\n").Concat(new byte[W * H]).ToArray());
            VideoSource src = VideoSource.Connect(0);
            int Adapt(byte brightness, int exposure)
            {
                src.Exposure = exposure;
                return On(Frame((x, y) => brightness), f => AutoExposure.AdaptExposure(128, f, src));
            }
            // With target 128, a uniform 200 lowers exposure 100 to 95 (also written to state.txt)
            // and 40 raises it to 105. 136 and 120, each 8 from the target, leave it at 100, and
            // 255 at exposure 5 stays 5.
            Assert.Equal(95, Adapt(200, 100));
            Assert.Contains("exposure=95", File.ReadAllLines(Path.Combine(sensor, "state.txt")));
            Assert.Equal(105, Adapt(40, 100));
            Assert.Equal(100, Adapt(136, 100));
            Assert.Equal(100, Adapt(120, 100));
            Assert.Equal(5, Adapt(255, 5));
        }

        [Fact]
        public void RecorderSavesNumberedPngsOfTheFrameSizeOnceItHasAFolder()
        {
            // The first save runs before Path is set and must write nothing; only the two later
            // saves appear, numbered from 0.
            var rec = new Recorder();
            byte[] frame = Frame((x, y) => x * 4);
            On(frame, f => { rec.SaveImage(f, W, H); return 0; });
            Directory.CreateDirectory(dir);
            rec.Path = dir;
            On(frame, f => { rec.SaveImage(f, W, H); rec.SaveImage(f, W, H); return 0; });
            Assert.Equal(new[] { "0.png", "1.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n));
            byte[] png = File.ReadAllBytes(Path.Combine(dir, "1.png"));
            // Bytes 1 to 3 of the PNG signature spell PNG.
            Assert.Equal("PNG", Encoding.ASCII.GetString(png, 1, 3));
            // IHDR: big-endian width and height, bit depth 8, colour type 0 (grey).
            Assert.Equal(new byte[] { 0, 0, 0, W, 0, 0, 0, H, 8, 0 }, png.Skip(16).Take(10));
        }
    }
}
