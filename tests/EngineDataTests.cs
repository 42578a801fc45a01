/*
 * Tests the calibration type and the settings singleton without starting the program. A 3 x 3
 * calibration for the right half of a 1920 wide screen is built from bent camera points, and its
 * mapping, its saved file and its response to a resolution change are checked. Settings are saved,
 * reloaded from the file and then reset to their defaults. The tests that write files delete them,
 * and the settings test restores its defaults in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using Xunit;

namespace EyeRIS.Tests
{
    public class EngineDataTests
    {
        /// <summary>
        /// Drives resolution changes by hand. The test sets the previous size to 1920 x 1080, so
        /// Change(960, 540) is a halving.
        /// </summary>
        class Notifier : IResolutionChangeNotifier
        {
            public event ResolutionChangedHandler ResolutionChanged;
            public double PrevScreenWidth { get; set; }
            public double PrevScreenHeight { get; set; }

            public void Change(int w, int h)
            {
                // The event is raised with no null check, so Change only works once a calibration
                // has subscribed.
                ResolutionChanged(this, new ResolutionChangedEventArgs(w, h));
            }
        }

        static void Near(EVector expected, EVector actual)
        {
            // Six decimal places allow for floating rounding in the mapping.
            Assert.Equal(expected.X, actual.X, 6);
            Assert.Equal(expected.Y, actual.Y, 6);
        }

        /// <summary>
        /// Sensor 1 of two on a 1920 wide screen, 3 x 3 points, the camera seeing them bent.
        /// </summary>
        static ECalibration Captured(IResolutionChangeNotifier notifier = null)
        {
            // ShiftXRatio = 1 places the 960 wide slice at x 960. Then dest[0].X = 960 + 0.1 * 960
            // = 1056 and dest[0].Y = 0.1 * 1080 = 108. The right margin of 0.2 puts the last
            // column at 960 + 960 - 192 = 1728.
            var calib = new ECalibration(960, 1080, notifier) { H = 3, V = 3, MarginXLeftRatio = 0.1, MarginXRightRatio = 0.2, MarginYRatio = 0.1, ShiftXRatio = 1 };
            calib.LoadDestinationPoints(true);
            var source = new List<EVector>();
            for (int col = 0; col < 3; col++)
                for (int row = 0; row < 3; row++)
                    source.Add(new EVector(80 + 150 * col + 12 * row * row - 5 * col * row, 60 + 110 * row + 7 * col * col));
            calib.SourcePoints = source;
            return calib;
        }

        [Fact]
        public void MappingSendsCapturedPointsToTheirDestinationsAndPointsBetweenThemBetween()
        {
            ECalibration calib = Captured();
            IList<EVector> dest = calib.DestinationPoints, source = calib.SourcePoints;
            // Column by column inside the margins of the second slice: 2 is bottom left, 8 bottom right.
            Near(new EVector(960 + 96, 108), dest[0]);
            Near(new EVector(960 + 96, 972), dest[2]);
            Near(new EVector(960 + 768, 972), dest[8]);

            // Each captured point must map onto its own destination.
            for (int i = 0; i < 9; i++)
                Near(dest[i], calib.ToScreen(source[i]));
            // source[4] (237, 177) and source[5] (268, 287) share column 1. Their midpoint keeps
            // that column's x and falls strictly between the two rows.
            EVector between = calib.ToScreen((source[4] + source[5]) * 0.5);
            Assert.Equal(dest[4].X, between.X, 6);
            Assert.InRange(between.Y, dest[4].Y + 1, dest[5].Y - 1);
            EVector inCell = calib.ToScreen((source[0] + source[4]) * 0.5);
            Assert.True(inCell.X > dest[0].X && inCell.X < dest[4].X && inCell.Y > dest[0].Y && inCell.Y < dest[4].Y);

            // A margin of 5 pixels reaches just past the slice's left edge at 960.
            Assert.True(calib.IsPointInside(new EVector(960 - 5, 0), 5));
            Assert.False(calib.IsPointInside(new EVector(960 - 6, 0), 5));

            // Eight points are fewer than H * V = 9, and then the mapping yields null.
            calib.SourcePoints = source.Take(8).ToList();
            Assert.Null(calib.ToScreen(source[0]));
        }

        [Fact]
        public void SavedCalibrationLoadsBackAndFollowsTheScreen()
        {
            ECalibration calib = Captured();
            calib.Name = "MCSRC1";
            // Toolbar points and a finger shift are set so the test can check that they come back
            // from the file.
            calib.OptiBarSourcePoints = new List<EVector> { new EVector(0.1, 0.2), new EVector(0.9, 0.2) };
            calib.FingerTouchShift.Add(new EVector(1.5, -2));
            calib.Save();
            // This test expects null for a name it did not save.
            Assert.Null(ECalibration.Load("MCSRC0", 960, 1080, null));

            var notifier = new Notifier { PrevScreenWidth = 1920, PrevScreenHeight = 1080 };
            ECalibration loaded = ECalibration.Load("MCSRC1", 960, 1080, notifier);
            Assert.Equal(calib.SourcePoints.Select(v => v.ToString()), loaded.SourcePoints.Select(v => v.ToString()));
            Assert.Equal(calib.DestinationPoints.Select(v => v.ToString()), loaded.DestinationPoints.Select(v => v.ToString()));
            Assert.Equal("(0.9, 0.2)", loaded.OptiBarSourcePoints[1].ToString());
            // FingerXShift is expected to hold the x parts of the finger shifts, here 1.5.
            Assert.Equal(new[] { 1.5 }, loaded.FingerXShift);
            Near(calib.ToScreen(new EVector(200, 150)), loaded.ToScreen(new EVector(200, 150)));

            // Half the resolution, on loading and when the screen changes, halves the screen points.
            Near(calib.DestinationPoints[8] * 0.5, ECalibration.Load("MCSRC1", 480, 540, null).DestinationPoints[8]);
            // The loaded calibration follows the notifier. Going from 1920 x 1080 to 960 x 540
            // moves dest[8] from (1728, 972) to (864, 486).
            notifier.Change(960, 540);
            Near(calib.DestinationPoints[8] * 0.5, loaded.DestinationPoints[8]);
            // After the halving the slice starts at 480, and with a margin of 0 the point at 479
            // falls outside.
            Assert.True(loaded.IsPointInside(new EVector(480, 540), 0));
            Assert.False(loaded.IsPointInside(new EVector(479, 540), 0));
            File.Delete(ECalibration.FileOf("MCSRC1"));
        }

        [Fact]
        public void SettingsKeepSavedValuesAMissingFileGivesTheDefaultsAndSensorsAreCounted()
        {
            // This is the file that Save writes and that the test deletes.
            string saved = Path.Combine(GlobalSettings.ExternalConfigBasePath, "settings.ini");
            string sensors = Path.Combine(Install.Home, "sensors");
            GlobalSettings settings = GlobalSettings.GetInstance();
            try
            {
                settings.Input = EInputType.Finger;
                settings.CpuState = CpuMode.StressMode;
                settings.OffSetCorrCenterX = 512;
                settings.PenXShift.Add(-0.25);
                settings.PhysicalAlignmentDotShift["Moderate"] = 0.5;
                settings.Save();
                // These values change after Save, so only Reload reading the file can bring back
                // the saved ones.
                settings.Input = EInputType.Stylus;
                settings.CpuState = CpuMode.Normal;
                settings.PenXShift.Clear();
                // Two numbered folders under the directory named by EYERIS_SENSORS are expected to
                // count as SensorNum 2.
                Directory.CreateDirectory(Path.Combine(sensors, "0"));
                Directory.CreateDirectory(Path.Combine(sensors, "1"));
                Environment.SetEnvironmentVariable("EYERIS_SENSORS", sensors);
                settings.Reload();

                Assert.Equal(EInputType.Finger, settings.Input);
                // The value was saved as StressMode and is expected back as Stress.
                Assert.Equal(CpuMode.Stress, settings.CpuState);
                Assert.Equal(512, settings.OffSetCorrCenterX);
                Assert.Equal(new[] { -0.25 }, settings.PenXShift);
                // Only Moderate was changed, so the other two keys keep their defaults.
                Assert.Equal(new[] { 0.02, 0.5, 0.05 }, settings.PhysicalAlignmentDotShift.Values);
                Assert.Equal(2, settings.SensorNum);

                File.Delete(saved);
                Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);
                // With no file and no variable, Reload gives the defaults rather than the values
                // set in memory.
                settings.Reload();
                Assert.Equal(EInputType.Stylus, settings.Input);
                Assert.Equal(CpuMode.DefaultMode, settings.CpuState);
                Assert.Equal(0, settings.OffSetCorrCenterX);
                Assert.Empty(settings.PenXShift);
                Assert.Equal(new[] { "Even", "Moderate", "Uneven" }, settings.PhysicalAlignmentDotShift.Keys);
                Assert.Equal(LaserBrand.TELVAREN3, settings.LaserAlign);
                Assert.Equal(1000, settings.RightClickTriggerDelay);
                Assert.Equal(0, settings.SensorNum);
            }
            finally
            {
                // This cleanup runs even when an assertion fails. It leaves no settings file and
                // no sensor variable, and reloads the defaults for the other tests.
                Environment.SetEnvironmentVariable("EYERIS_SENSORS", null);
                File.Delete(saved);
                settings.Reload();
            }
        }
    }
}
