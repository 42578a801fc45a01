using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.EyeRIS.UI;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// The automatic calibration. With the sensor filter off the camera sees the screen: the auto
    /// calibration window shows the points of the manual calibration's grid of each sensor's share
    /// of the screen one at a time, as a white dot on black (the pattern is one byte per screen
    /// pixel, row by row), and each dot is found in that sensor's frames as its brightest spot.
    /// Between two dots the screen is black until the spot is gone. The camera points found make
    /// the calibrations, saved as the manual calibration saves them (MCSRC&lt;sensor&gt;).
    /// </summary>
    public class AutoCalibration2
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(AutoCalibration2));

        /// <summary>
        /// A dot must show up, or go, within this time.
        /// </summary>
        private const int StepTimeoutMs = 5000;
        /// <summary>
        /// Frames in a row a dot must be seen (its camera point is their mean), or be gone.
        /// </summary>
        private const int SteadyFrames = 5;
        /// <summary>
        /// The frames have stopped when none came for this time.
        /// </summary>
        private const int FrameGapMs = 1000;
        /// <summary>
        /// The dot's radius is the screen height divided by this.
        /// </summary>
        private const int DotRadiusDivisor = 54;

        public static bool IsRunning { get; private set; }

        /// <summary>
        /// Set when the frames stopped during a run (the sensor went away): that run failed, and is
        /// started again once the sensor is back.
        /// </summary>
        public static bool EmitterStoppedWhileAC { get; set; }

        private readonly IBlobEmitter Emitter;
        private readonly BlockingCollection<BlobEventArgs> Frames = new BlockingCollection<BlobEventArgs>();

        public bool Successful { get; private set; }

        public AutoCalibration2(IBlobEmitter emitter)
        {
            Emitter = emitter;
        }

        /// <summary>
        /// Runs on its own thread, then calls finished.
        /// </summary>
        public void Start(Action finished)
        {
            IsRunning = true;
            new Thread(() =>
            {
                try
                {
                    Successful = Run();
                }
                catch (Exception e)
                {
                    log.Debug(e.Message); log.Debug(e.StackTrace);
                    Successful = false;
                }
                IsRunning = false;
                finished();
            }) { IsBackground = true }.Start();
        }

        private bool Run()
        {
            log.Info("Automatic calibration started");
            EmitterStoppedWhileAC = false;
            EVector screen = QtInterface.Instance.ScreenSize;
            int sensors = GlobalSettings.GetInstance().SensorNum;
            var calibrations = new List<ECalibration>();
            Emitter.RawBlobs += HandleEmitterRawBlobs;
            Emitter.SwitchFilter(false);
            Emitter.BlobPriority = Priority.ForeGround;
            Emitter.Mode = Modes.Calibration;
            QtInterface.Instance.ShowAutoCalibrationWindow(true);
            for (int k = 0; k < sensors && calibrations.Count == k; k++)
            {
                ECalibration calib = Calibrate(k, sensors, (int)screen.X / sensors, (int)screen.Y);
                if (calib != null)
                    calibrations.Add(calib);
            }
            QtInterface.Instance.ShowAutoCalibrationWindow(false);
            Emitter.Mode = Modes.Run;
            Emitter.SwitchFilter(true);
            Emitter.RawBlobs -= HandleEmitterRawBlobs;

            if (calibrations.Count < sensors)
            {
                log.Info("Automatic calibration failed" + (EmitterStoppedWhileAC ? ": the frames stopped" : ""));
                if (!EmitterStoppedWhileAC)
                    QtInterface.Instance.ShowACFailedInfo();
                return false;
            }
            for (int k = 0; k < sensors; k++)
            {
                calibrations[k].Name = "MCSRC" + k;
                calibrations[k].Save();
                Emitter.SetCalibration(k, calibrations[k]);
                Emitter.SaveCalibration(k, (int)screen.X, (int)screen.Y);
            }
            log.Info("Automatic calibration is done");
            return true;
        }

        /// <summary>
        /// The calibration of one sensor's share of the screen, set up as the manual calibration
        /// sets it up; null when a dot was not found.
        /// </summary>
        private ECalibration Calibrate(int sensor, int sensors, int width, int height)
        {
            GlobalSettings settings = GlobalSettings.GetInstance();
            var calib = new ECalibration(width, height, ResolutionChangeNotifier.Instance);
            calib.H = settings.H;
            calib.V = settings.V;
            calib.MarginXLeftRatio = sensor == 0 ? settings.MarginXRatio : 0;
            calib.MarginXRightRatio = sensor == sensors - 1 ? settings.MarginXRatio : 0;
            calib.MarginYRatio = settings.MarginYRatio;
            calib.ShiftXRatio = sensor;
            ECalibration prev = Emitter.GetCalibration(sensor);
            if (prev != null)
            {
                calib.OptiBarSourcePoints = prev.OptiBarSourcePoints;
                calib.FingerTouchShift = prev.FingerTouchShift;
            }
            calib.LoadDestinationPoints(true);

            var camera = new List<EVector>();
            Emitter.ResetBackgroundTable();
            foreach (EVector point in calib.DestinationPoints)
            {
                ShowPattern(null);
                if (WaitSteady(sensor, false) == null)
                    return null;
                ShowPattern(point);
                List<Blob> seen = WaitSteady(sensor, true);
                if (seen == null)
                    return null;
                camera.Add(new EVector(seen.Average(b => b.Center.X), seen.Average(b => b.Center.Y)));
            }
            calib.SourcePoints = camera;
            return calib;
        }

        /// <summary>
        /// Black, with a white dot at the screen point when one is given. The frames taken before
        /// are dropped.
        /// </summary>
        private void ShowPattern(EVector dot)
        {
            EVector screen = QtInterface.Instance.ScreenSize;
            int w = (int)screen.X, h = (int)screen.Y, r = Math.Max(2, h / DotRadiusDivisor);
            byte[] image = new byte[w * h];
            if (dot != null)
                for (int y = Math.Max(0, (int)dot.Y - r); y <= Math.Min(h - 1, (int)dot.Y + r); y++)
                    for (int x = Math.Max(0, (int)dot.X - r); x <= Math.Min(w - 1, (int)dot.X + r); x++)
                        if ((x - dot.X) * (x - dot.X) + (y - dot.Y) * (y - dot.Y) <= r * r)
                            image[y * w + x] = 255;
            GCHandle pin = GCHandle.Alloc(image, GCHandleType.Pinned);
            try
            {
                QtInterface.Instance.ShowAutoCalibrationPattern(pin.AddrOfPinnedObject(), w, h);
            }
            finally
            {
                pin.Free();
            }
            while (Frames.TryTake(out _)) { }
        }

        /// <summary>
        /// Waits for SteadyFrames frames in a row of the sensor with a spot (spot) or without one:
        /// the brightest spot of each (null without), or null when that did not come in time.
        /// </summary>
        private List<Blob> WaitSteady(int sensor, bool spot)
        {
            var seen = new List<Blob>();
            Stopwatch clock = Stopwatch.StartNew(), sinceFrame = Stopwatch.StartNew();
            while (seen.Count < SteadyFrames)
            {
                if (sinceFrame.ElapsedMilliseconds > FrameGapMs)
                {
                    EmitterStoppedWhileAC = true;
                    return null;
                }
                if (clock.ElapsedMilliseconds > StepTimeoutMs)
                    return null;
                BlobEventArgs frame;
                if (!Frames.TryTake(out frame, 100) || frame.SensorID != sensor)
                    continue;
                sinceFrame.Restart();
                Blob live = frame.BlobList.FirstOrDefault(b => b.Action != BlobAction.Up);
                if ((live != null) != spot)
                    seen.Clear();
                else
                    seen.Add(live);
            }
            return seen;
        }

        private void HandleEmitterRawBlobs(object sender, BlobEventArgs args)
        {
            Frames.Add(args);
        }
    }
}
