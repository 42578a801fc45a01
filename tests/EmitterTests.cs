using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using Xunit;

namespace EyeRIS.Tests
{
    /// <summary>
    /// The blob emitter over the sensor stand-in: frames of 64 x 48 written into sensor 0 of a temp
    /// EYERIS_SENSORS, a calibration onto a 1920 x 1080 screen that maps camera (x, y) to
    /// ((x - 8) * 40, (y - 6) * 30).
    /// </summary>
    public class EmitterTests : IDisposable
    {
        const int W = 64, H = 48;
        /// <summary>
        /// A random folder name keeps the sensors of each test instance apart from those of other
        /// instances and runs.
        /// </summary>
        readonly string sensors = Path.Combine(Install.Home, "emitter-" + Path.GetRandomFileName());
        readonly string sensor;
        readonly MultiSensorFacade emitter;
        readonly List<(string evt, Blob blob)> seen = new List<(string, Blob)>();

        public EmitterTests()
        {
            sensor = Directory.CreateDirectory(Path.Combine(sensors, "0")).FullName;
            // Set before the facade is created; Dispose clears it again, so later tests find no
            // sensors.
            Environment.SetEnvironmentVariable("EYERIS_SENSORS", sensors);
            // A dark 64 x 48 frame is on disk before any source reads sensor 0.
            Frame();
            emitter = new MultiSensorFacade { AntiFlickerRepeat = 2 };
            emitter.BlobDown += (s, a) => Record("down", a.Blob);
            emitter.BlobMove += (s, a) => Record("move", a.Blob);
            emitter.BlobUp += (s, a) => Record("up", a.Blob);
            emitter.RawBlobs += (s, a) => Record("raw", a.Blob);
        }

        public void Dispose()
        {
            emitter.Dispose();
            Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);
            GlobalSettings.GetInstance().Reload();
            // Removing the saved calibration lets later tests start uncalibrated.
            if (File.Exists(ECalibration.FileOf("MCSRC0"))) File.Delete(ECalibration.FileOf("MCSRC0"));
        }

        void Record(string evt, Blob blob)
        {
            lock (seen) seen.Add((evt, blob));
        }

        List<(string evt, Blob blob)> Seen(string evt = null)
        {
            lock (seen) return seen.Where(e => evt == null || e.evt == evt).ToList();
        }

        static ECalibration Calibration()
        {
            var calib = new ECalibration(1920, 1080, null) { H = 3, V = 3 };
            calib.LoadDestinationPoints(false);
            // Source points invert the screen map: screen (480, 270) comes from camera (8 + 480 /
            // 40, 6 + 270 / 30) = (20, 15).
            calib.SourcePoints = calib.DestinationPoints.Select(p => new EVector(8 + p.X / 40, 6 + p.Y / 30)).ToList();
            return calib;
        }

        /// <summary>
        /// A frame with 3 x 3 spots centred on the given camera points, replacing frame.pgm at once.
        /// </summary>
        void Frame(params (int x, int y)[] spots)
        {
            var pixels = new byte[W * H];
            foreach (var (x, y) in spots)
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++)
                        pixels[(y + dy) * W + x + dx] = 255;
            Install.WriteFrame(sensor, W, H, pixels);
        }

        static void Near(double x, double y, Blob b)
        {
            Assert.InRange(b.FilteredCenterX, x - 0.01, x + 0.01);
            Assert.InRange(b.FilteredCenterY, y - 0.01, y + 0.01);
        }

        [Fact]
        public void ASpotThatAppearsMovesAndVanishesIsOneBlobAtTheCalibratedScreenPoints()
        {
            ECalibration calib = Calibration();
            calib.Name = "MCSRC0";
            calib.Save();
            Assert.True(emitter.LoadCalibration(1920, 1080, null));
            Assert.True(emitter.IsCalibrated);
            emitter.Start();
            Frame((20, 15));
            Thread.Sleep(300);
            // The facade is started but not enabled, so the spot raises no event at all.
            Assert.Empty(Seen());

            emitter.IsEnabled = true;
            Install.WaitFor(() => Seen("move").Count > 0);
            Frame((30, 21));
            // Center is compared in camera pixels, while Near checks FilteredCenter in screen
            // pixels.
            Install.WaitFor(() => Seen("move").Any(e => e.blob.Center.X == 30));
            Frame();
            Install.WaitFor(() => Seen("up").Count > 0);
            // Lets any event after the Up arrive, so the check that Up comes last can fail.
            Thread.Sleep(200);

            List<(string evt, Blob blob)> events = Seen().Where(e => e.evt != "raw").ToList();
            Assert.Single(events.Select(e => e.blob.ID).Distinct());
            Assert.Equal("down", events[0].evt);
            // Camera (20, 15) maps to ((20 - 8) * 40, (15 - 6) * 30) = (480, 270).
            Near(480, 270, events[0].blob);
            Assert.All(events.Skip(1).Take(events.Count - 2), e => Assert.Equal("move", e.evt));
            Assert.Equal("up", events.Last().evt);
            // Camera (30, 21) maps to (22 * 40, 15 * 30) = (880, 450).
            Near(880, 450, events.Last().blob);
            // The Up comes in the second frame without the spot (AntiFlickerRepeat 2).
            List<(string evt, Blob blob)> raw = Seen("raw");
            int up = raw.FindIndex(e => e.blob?.Action == BlobAction.Up);
            Assert.Null(raw[up - 1].blob);
            Assert.Equal(BlobAction.Move, raw[up - 2].blob.Action);

            emitter.DeleteCalibration();
            Assert.False(File.Exists(ECalibration.FileOf("MCSRC0")));
            Assert.False(emitter.IsCalibrated || emitter.LoadCalibration(1920, 1080, null));
            // After the delete, SetCalibration and SaveCalibration write the file for sensor 0
            // again.
            emitter.SetCalibration(0, Calibration());
            emitter.SaveCalibration(1920, 1080);
            Assert.True(emitter.LoadCalibration(1920, 1080, null));
        }

        [Fact]
        public void TwoSpotsKeepTheirIds()
        {
            emitter.IsEnabled = true;
            emitter.Start();
            // Each spot steps 3 pixels a frame toward the middle, far less than the gap between
            // them. Moves left of x 25 belong to the left spot (at most 16) and the rest to the
            // right spot (at least 34).
            Frame((10, 10), (40, 30));
            Install.WaitFor(() => Seen("down").Count == 2);
            Frame((13, 11), (37, 28));
            Install.WaitFor(() => Seen("move").Any(e => e.blob.Center.X == 13));
            Frame((16, 12), (34, 26));
            Install.WaitFor(() => Seen("move").Any(e => e.blob.Center.X == 34));

            int left = Seen("down").Single(e => e.blob.Center.X == 10).blob.ID;
            int right = Seen("down").Single(e => e.blob.Center.X == 40).blob.ID;
            Assert.NotEqual(left, right);
            Assert.All(Seen("move"), e => Assert.Equal(e.blob.Center.X < 25 ? left : right, e.blob.ID));
            // The spots never vanish, so no Up is expected.
            Assert.Empty(Seen("up"));
        }

        [Fact]
        public void ASteadySpotIsADisturbanceOnScreenOnlyWhereTheCalibrationMapsItThereAndADarkFrameIsNone()
        {
            emitter.Calibration = Calibration();
            emitter.IsEnabled = true;
            emitter.Start();
            var checker = new DisturbanceChecker(emitter, 1920, 1080);
            Frame((20, 15));
            Assert.True(checker.CheckIsDisturbanceAnywhere());
            Assert.True(checker.CheckIsDisturbanceOnScreen());

            // Left of the calibrated area: found in the whole frame only.
            emitter.UpdateCroppingPoly(true, true);
            // Camera x 2 maps to (2 - 8) * 40 = -240, left of the screen.
            Frame((2, 15));
            // Lets a few frames of the new picture reach the checker.
            Thread.Sleep(100);
            Assert.True(checker.CheckIsDisturbanceAnywhere());
            Assert.False(checker.CheckIsDisturbanceOnScreen());

            Frame();
            Thread.Sleep(100);
            Assert.False(checker.CheckIsDisturbanceAnywhere());
        }
    }
}
