/*
 * Turns the frames of each sensor into touch blobs and raises them as events. A frame arrives on
 * the sensor's own frame thread in OnFrame and is copied out. It is then handled under one shared
 * lock: a per-sensor background is learned or reused, FindSpots flood-fills the bright regions and
 * maps and crops their centres, Track carries IDs over from the previous frame and sets each
 * blob's Down, Move or Up, Measure counts frame rates, and RaiseAll emits the events. All
 * per-sensor state lives in the Sensor records, under the lock that most public methods also take.
 * Start connects the sources, and Stop lifts the tracked spots and drops the backgrounds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using TELVAREN.VideoDev;

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// The blob emitter over the sensors of TELVAREN.VideoDev: one source per sensor present when
    /// it is made. A spot is an 8-connected region of pixels at least Threshold above the
    /// background. Frames are handled one at a time on the sensors' frame threads, and the events
    /// are raised there. While not enabled, the frames are not looked at: the spots tracked before
    /// go on when it is enabled again. Sensor i's calibration is saved as MCSRC&lt;i&gt; (see
    /// ECalibration.FileOf).
    /// </summary>
    public class MultiSensorFacade : IBlobEmitter
    {
        /// <summary>
        /// Of the 0 to 255 levels of a Gray8 frame.
        /// </summary>
        private const int Threshold = 128;
        /// <summary>
        /// The farthest a spot moves from one frame to the next and keeps its ID, in camera pixels.
        /// </summary>
        private const double TrackDistance = 40;

        /// <summary>
        /// Holds the state one sensor keeps between frames. Frame is the latest frame and Tracked
        /// the spots carried to the next one. Second, Frames and FramesWithSpots are Measure's
        /// counters.
        /// </summary>
        private class Sensor
        {
            public VideoSource Source;
            public ECalibration Calibration;
            /// <summary>
            /// ToScreen uses these only when their count is a perfect square k*k, one shift for
            /// each point of a k by k grid; an empty list means no shift.
            /// </summary>
            public List<EVector> Shift = new List<EVector>();
            /// <summary>
            /// Both are row-major with one byte per pixel, Width*Height long. A null Background is
            /// learned again from the next enabled frame.
            /// </summary>
            public byte[] Background, Frame;
            public int Width, Height;
            public List<Blob> Tracked = new List<Blob>();
            public Stopwatch Second = Stopwatch.StartNew();
            public int Frames, FramesWithSpots;
        }

        /// <summary>
        /// Guards the sensors' state and nextId. Events are raised while it is held, on the frame
        /// thread of the sensor concerned.
        /// </summary>
        private readonly object sync = new object();
        private readonly Sensor[] sensors;
        /// <summary>
        /// Shared by every sensor and by EmulateClick, so no two blobs get the same ID; counting
        /// starts at 1.
        /// </summary>
        private int nextId = 1;
        private int exposure;
        private bool laserDemo, cropping = true, cropMargin = true;
        private LaserCurtainMode lcMode;

        public MultiSensorFacade()
        {
            // The sensor count is fixed here; Start connects at most this many.
            sensors = Enumerable.Range(0, VideoSource.SensorNum).Select(i => new Sensor()).ToArray();
        }

        public event BlobEventHandler BlobDown;
        public event BlobEventHandler BlobMove;
        public event BlobEventHandler BlobUp;
        public event BlobEventHandler RawBlobs;
        public event EventHandler<ProcessingDetails> ProcessingTime;
        public event EventHandler ModeChanged;

        public bool IsEnabled { get; set; }
        public int AntiFlickerRepeat { get; set; }
        public Modes Mode { get; set; }
        public Priority BlobPriority { get; set; }
        public bool IsSwapBlobIds { get; set; }
        public bool IsDebug { get; set; }
        public bool IsCalibrated { get; set; }

        /// <summary>
        /// Starts the sensors again from the beginning if they run.
        /// </summary>
        public void Start()
        {
            // Stopping first lifts any spots still down. Frames from the replaced sources are then
            // dropped by the source check in OnFrame.
            Stop();
            lock (sync)
                for (int i = 0; i < sensors.Length && i < VideoSource.SensorNum; i++)
                {
                    // A per-iteration copy, so each handler keeps its own index rather than the
                    // loop's final value.
                    int sensor = i;
                    sensors[i].Source = VideoSource.Connect(i);
                    sensors[i].Source.NewFrame += (source, frame) => OnFrame(sensor, (VideoSource)source, frame);
                    sensors[i].Source.Start();
                }
        }

        /// <summary>
        /// The spots tracked go up, so that no touch is left down.
        /// </summary>
        public void Stop()
        {
            lock (sync)
                for (int i = 0; i < sensors.Length; i++)
                {
                    Sensor s = sensors[i];
                    s.Source?.Stop();
                    s.Source = null;
                    // Up is raised only when enabled; otherwise the tracked spots are dropped
                    // without events.
                    s.Tracked.ForEach(b => b.Action = BlobAction.Up);
                    if (IsEnabled && s.Tracked.Count > 0)
                        RaiseAll(i, s.Tracked);
                    s.Tracked = new List<Blob>();
                    // The next frame after a restart learns a fresh background.
                    s.Background = null;
                }
        }

        public void Dispose()
        {
            Stop();
        }

        public LaserCurtainMode LCMode
        {
            get { return lcMode; }
            set
            {
                bool changed = value != lcMode;
                lcMode = value;
                // The laser is on in every mode other than Stylus and NoLaser, or in demo mode. It
                // is applied even when the mode is unchanged.
                SetLaser(laserDemo || (value != LaserCurtainMode.Stylus && value != LaserCurtainMode.NoLaser));
                if (changed)
                    ModeChanged?.Invoke(value, EventArgs.Empty);
            }
        }

        public void SetLaserDemoMode(bool on)
        {
            laserDemo = on;
            // Re-runs the setter only to recompute the laser; ModeChanged is not raised, since the
            // value does not change.
            LCMode = lcMode;
        }

        public void SetLaser(bool on)
        {
            lock (sync)
                foreach (Sensor s in sensors)
                    s.Source?.setLaser(on);
        }

        public void SwitchFilter(bool on)
        {
            lock (sync)
                foreach (Sensor s in sensors)
                    s.Source?.SwitchFilter(on);
        }

        public int Exposure
        {
            get { return exposure; }
            set
            {
                // The value is kept even with no source running, and is pushed to each source that
                // is running.
                exposure = value;
                lock (sync)
                    foreach (Sensor s in sensors)
                        if (s.Source != null)
                            s.Source.Exposure = value;
            }
        }

        private static string FileName(int sensor)
        {
            return "MCSRC" + sensor;
        }

        /// <summary>
        /// Sensor 0's calibration.
        /// </summary>
        public ECalibration Calibration
        {
            get { return GetCalibration(0); }
            set { SetCalibration(0, value); }
        }

        public ECalibration GetCalibration(int sensor)
        {
            // An index at or past the sensor count gives null.
            return sensor < sensors.Length ? sensors[sensor].Calibration : null;
        }

        public void SetCalibration(int sensor, ECalibration calibration)
        {
            lock (sync)
            {
                sensors[sensor].Calibration = calibration;
                // Setting a calibration always refreshes that sensor's Shift with finger shift on.
                UpdateEngineParams(true, sensor);
                // True only when every sensor has a calibration whose ToScreen of the origin gives
                // a point; with no sensors it is false.
                IsCalibrated = sensors.Length > 0 && sensors.All(s => s.Calibration?.ToScreen(new EVector()) != null);
            }
        }

        public bool LoadCalibration(int width, int height, IResolutionChangeNotifier notifier)
        {
            for (int i = 0; i < sensors.Length; i++)
                SetCalibration(i, ECalibration.Load(FileName(i), width, height, notifier));
            return IsCalibrated;
        }

        /// <summary>
        /// A calibration keeps the size of its share of the screen itself, so the size of the whole
        /// screen is not needed again.
        /// </summary>
        public void SaveCalibration(int width, int height)
        {
            for (int i = 0; i < sensors.Length; i++)
                SaveCalibration(i, width, height);
        }

        public void SaveCalibration(int sensor, int width, int height)
        {
            ECalibration calibration = GetCalibration(sensor);
            // Sensors without a calibration are skipped.
            if (calibration == null)
                return;
            // The name makes Save write the file MCSRC<i>.
            calibration.Name = FileName(sensor);
            calibration.Save();
        }

        public void DeleteCalibration()
        {
            for (int i = 0; i < sensors.Length; i++)
            {
                // The file is removed if present, and the calibration is cleared, which makes
                // IsCalibrated false.
                if (File.Exists(ECalibration.FileOf(FileName(i))))
                    File.Delete(ECalibration.FileOf(FileName(i)));
                SetCalibration(i, null);
            }
        }

        public void Unshift()
        {
            // No Up is raised, so the spots seen next come down with new IDs.
            lock (sync)
                foreach (Sensor s in sensors)
                    s.Tracked.Clear();
        }

        public void ResetBackgroundTable()
        {
            lock (sync)
                foreach (Sensor s in sensors)
                    s.Background = null;
        }

        public void UpdateCroppingPoly(bool wholeFrame, bool margin)
        {
            // With the whole frame, FindSpots keeps every spot; the margin widens the kept area by
            // a tenth of the screen width.
            cropping = !wholeFrame;
            cropMargin = margin;
        }

        public void UpdateEngineParams(bool useFingerShift)
        {
            for (int i = 0; i < sensors.Length; i++)
                UpdateEngineParams(useFingerShift, i);
        }

        public void UpdateEngineParams(bool useFingerShift, int sensor)
        {
            ECalibration calibration = sensors[sensor].Calibration;
            // With finger shift on and a calibration, each of its FingerTouchShift vectors is
            // taken through Clone. Otherwise the list is empty, which makes ToScreen skip the
            // shift.
            sensors[sensor].Shift = useFingerShift && calibration != null ? calibration.FingerTouchShift.Select(v => v.Clone).ToList() : new List<EVector>();
        }

        /// <summary>
        /// Writes each sensor's latest frame as a binary PGM file: a P5 header with width, height
        /// and maximum 255, then the raw bytes. Each calibration source point is marked with a
        /// 7-pixel white cross. Sensors without a frame yet are skipped.
        /// </summary>
        public void ShowUndistortionDebug()
        {
            lock (sync)
                for (int i = 0; i < sensors.Length; i++)
                {
                    Sensor s = sensors[i];
                    if (s.Frame == null)
                        continue;
                    // Marks go on a copy, so the frame that tracking reads stays unchanged.
                    byte[] image = (byte[])s.Frame.Clone();
                    foreach (EVector p in s.Calibration?.SourcePoints ?? new List<EVector>())
                        for (int d = -3; d <= 3; d++)
                        {
                            Mark(image, s, (int)p.X + d, (int)p.Y);
                            Mark(image, s, (int)p.X, (int)p.Y + d);
                        }
                    string file = Path.Combine(GlobalSettings.ExternalConfigBasePath, "undistortion" + i + ".pgm");
                    Directory.CreateDirectory(GlobalSettings.ExternalConfigBasePath);
                    File.WriteAllBytes(file, Encoding.ASCII.GetBytes("P5\n" + s.Width + " " + s.Height + "\n255\n").Concat(image).ToArray());
                    Console.WriteLine("Undistortion debug of sensor " + i + ": " + file);
                }
        }

        private static void Mark(byte[] image, Sensor s, int x, int y)
        {
            // Parts of a cross outside the frame are skipped.
            if (x >= 0 && y >= 0 && x < s.Width && y < s.Height)
                image[y * s.Width + x] = 255;
        }

        public void EmulateClick(int x, int y)
        {
            lock (sync)
            {
                // A Down and an Up at the given point on sensor 0, raised at once with a new ID.
                // The camera and screen positions are both the point.
                var down = new Blob { ID = nextId++, Center = new EVector(x, y), FilteredCenterX = x, FilteredCenterY = y, Width = 1, Height = 1, Intensity = 255 };
                Blob up = down.Copy();
                up.Action = BlobAction.Up;
                RaiseAll(0, new List<Blob> { down });
                RaiseAll(0, new List<Blob> { up });
            }
        }

        private void OnFrame(int sensor, VideoSource source, IntPtr frame)
        {
            int width = source.FrameWidth, height = source.FrameHeight;
            // One byte per pixel. The native buffer is copied before the lock is taken.
            byte[] pixels = new byte[width * height];
            Marshal.Copy(frame, pixels, 0, pixels.Length);
            lock (sync)
            {
                Sensor s = sensors[sensor];
                // Frames from a source that Start replaced or Stop cleared are ignored.
                if (s.Source != source)
                    return;
                s.Frame = pixels;
                s.Width = width;
                s.Height = height;
                // The frame is stored even while disabled, so ShowUndistortionDebug has an image;
                // Tracked is left as it was.
                if (!IsEnabled)
                    return;
                Stopwatch clock = Stopwatch.StartNew();
                if (s.Background == null || s.Background.Length != pixels.Length)
                    s.Background = pixels.Select(p => p < Threshold ? p : (byte)0).ToArray();
                List<Blob> blobs = Track(s, FindSpots(sensor, s));
                // The time covers spot finding and tracking, not the events raised after.
                Measure(s, clock.Elapsed.TotalMilliseconds, blobs.Count > 0);
                // The Action's value indexes the names Down, Move and Up.
                if (IsDebug)
                    foreach (Blob b in blobs)
                        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "sensor {0}: blob {1} {2} at camera {3:0.#},{4:0.#} screen {5:0.#},{6:0.#}, {7} x {8} px, intensity {9:0}",
                            sensor, b.ID, new[] { "Down", "Move", "Up" }[(int)b.Action], b.Center.X, b.Center.Y, b.FilteredCenterX, b.FilteredCenterY, b.Width, b.Height, b.Intensity));
                RaiseAll(sensor, blobs);
            }
        }

        /// <summary>
        /// Flood fill with an explicit stack, so large spots do not deepen the call stack.
        /// </summary>
        private List<Blob> FindSpots(int sensor, Sensor s)
        {
            var spots = new List<Blob>();
            byte[] f = s.Frame, bg = s.Background;
            var seen = new bool[f.Length];
            var stack = new Stack<int>();
            for (int start = 0; start < f.Length; start++)
            {
                // Int arithmetic: a pixel darker than its background gives a negative difference
                // and is skipped.
                if (seen[start] || f[start] - bg[start] < Threshold)
                    continue;
                double sum = 0, sx = 0, sy = 0;
                int count = 0, left = s.Width, right = 0, top = s.Height, bottom = 0;
                // Pixels are marked when pushed, so each is pushed at most once.
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    // For example, with width 640, index 1285 is x 5, y 2.
                    int p = stack.Pop(), x = p % s.Width, y = p / s.Width;
                    sum += f[p];
                    // The centre is weighted by level. Every pixel counted is at least Threshold,
                    // so sum is never 0.
                    sx += x * f[p];
                    sy += y * f[p];
                    count++;
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                    // Neighbours are clamped to the frame; the pixel itself is already seen.
                    for (int ny = Math.Max(0, y - 1); ny <= Math.Min(s.Height - 1, y + 1); ny++)
                        for (int nx = Math.Max(0, x - 1); nx <= Math.Min(s.Width - 1, x + 1); nx++)
                        {
                            int q = ny * s.Width + nx;
                            if (!seen[q] && f[q] - bg[q] >= Threshold)
                            {
                                seen[q] = true;
                                stack.Push(q);
                            }
                        }
                }
                // The size is the bounding box and Intensity the mean level; for example, pixels
                // 200, 200 and 230 give 210.
                var blob = new Blob { SensorID = sensor, Center = new EVector(sx / sum, sy / sum), Width = right - left + 1, Height = bottom - top + 1, Intensity = sum / count };
                EVector screen = ToScreen(s, blob.Center);
                blob.FilteredCenterX = screen.X;
                blob.FilteredCenterY = screen.Y;
                ECalibration c = s.Calibration;
                // A spot is kept when cropping is off, when there is no calibration, in
                // Calibration mode, or when its screen point is inside the calibration area. With
                // the margin, that area grows by a tenth of the screen width, for example 192 on a
                // 1920 wide screen.
                if (!cropping || c == null || Mode == Modes.Calibration || c.IsPointInside(screen, cropMargin ? c.ScreenWidth / 10 : 0))
                    spots.Add(blob);
            }
            return spots;
        }

        /// <summary>
        /// The camera point through the sensor's calibration and finger shift; the camera point
        /// itself in Calibration mode and without a calibration.
        /// </summary>
        private EVector ToScreen(Sensor s, EVector camera)
        {
            ECalibration c = s.Calibration;
            // A null from the calibration also falls back to the camera point.
            EVector p = Mode == Modes.Calibration || c == null ? null : c.ToScreen(camera);
            if (p == null)
                return camera.Clone;
            // For example, 9 shifts give k 3 and are used; 8 shifts also round to k 3, but 9 is
            // not 8, so no shift is applied.
            int k = (int)Math.Round(Math.Sqrt(s.Shift.Count));
            if (k < 1 || k * k != s.Shift.Count)
                return p;
            IList<EVector> grid = CalibrationPointsHelper.CalcVerticesNormal(k, k, 0, 0, 0, c.ShiftXRatio * c.ScreenWidth, c.ShiftYRatio * c.ScreenHeight, c.ScreenWidth, c.ScreenHeight);
            // The shift at the index of the nearest grid point is added, so the order of Shift
            // must follow the grid's order.
            return p + s.Shift[Enumerable.Range(0, grid.Count).OrderBy(i => (grid[i] - p).Length).First()];
        }

        /// <summary>
        /// Gives the spots the IDs of the tracked spots nearest them; the others come down with new
        /// IDs. A tracked spot missing for AntiFlickerRepeat frames goes up. Returns the frame's
        /// blobs (those that went up included) in the order of BlobPriority.
        /// </summary>
        private List<Blob> Track(Sensor s, List<Blob> spots)
        {
            // Holds both the tracked spots and the new spots already paired.
            var taken = new HashSet<Blob>();
            // Greedy nearest-first pairing. For tracked A (0,0) and B (30,0) and spots (10,0) and
            // (35,0), B pairs with (35,0) at 5 first, then A with (10,0) at 10. IsSwapBlobIds
            // lifts the distance limit.
            var pairs = from t in s.Tracked
                        from b in spots
                        let d = (t.Center - b.Center).Length
                        where IsSwapBlobIds || d <= TrackDistance
                        orderby d
                        select new { t, b };
            foreach (var pair in pairs.ToList())
                if (!taken.Contains(pair.t) && !taken.Contains(pair.b))
                {
                    taken.Add(pair.t);
                    taken.Add(pair.b);
                    pair.b.ID = pair.t.ID;
                    pair.b.Action = BlobAction.Move;
                }
            var frame = new List<Blob>();
            var tracked = new List<Blob>();
            foreach (Blob t in s.Tracked.Where(t => !taken.Contains(t)))
            {
                // A matched tracked spot is replaced by its new blob, so the count runs only over
                // misses in a row. AntiFlickerRepeat 0 or 1 lifts a spot at its first miss; 3
                // lifts it at its third, and it is held unseen meanwhile.
                if (++t.Missed >= Math.Max(1, AntiFlickerRepeat))
                {
                    t.Action = BlobAction.Up;
                    // A lifted spot is raised this frame and not tracked any further.
                    frame.Add(t);
                }
                else
                    tracked.Add(t);
            }
            foreach (Blob b in spots)
            {
                if (!taken.Contains(b))
                {
                    b.ID = nextId++;
                    b.Action = BlobAction.Down;
                }
                // The same objects are raised and kept for the next frame, so RaiseAll hands out
                // copies.
                frame.Add(b);
                tracked.Add(b);
            }
            s.Tracked = tracked;
            var centre = new EVector(s.Width / 2.0, s.Height / 2.0);
            // ForeGround puts first the largest product of intensity and box area; otherwise the
            // spot nearest the frame centre comes first.
            return BlobPriority == Priority.ForeGround
                ? frame.OrderByDescending(b => b.Intensity * b.Width * b.Height).ToList()
                : frame.OrderBy(b => (b.Center - centre).Length).ToList();
        }

        /// <summary>
        /// Each blob's Down, Move or Up, then the frame's RawBlobs, each with copies of the blobs.
        /// </summary>
        private void RaiseAll(int sensor, List<Blob> blobs)
        {
            // Each event gets a fresh list of copies, so a handler's changes reach neither the
            // tracked spots nor the next handler. Its Blob is the copy at the same index.
            for (int i = 0; i < blobs.Count; i++)
            {
                List<Blob> copies = blobs.Select(b => b.Copy()).ToList();
                // Any action that is neither Down nor Move goes to BlobUp.
                BlobEventHandler handler = blobs[i].Action == BlobAction.Down ? BlobDown : blobs[i].Action == BlobAction.Move ? BlobMove : BlobUp;
                handler?.Invoke(this, new BlobEventArgs(copies[i], copies, sensor));
            }
            List<Blob> raw = blobs.Select(b => b.Copy()).ToList();
            // Raised for every handled frame, even one without blobs; the blob is then null.
            RawBlobs?.Invoke(this, new BlobEventArgs(raw.FirstOrDefault(), raw, sensor));
        }

        /// <summary>
        /// About once a second: the last frame's processing time, the frames a second and the frames
        /// with spots a second.
        /// </summary>
        private void Measure(Sensor s, double milliseconds, bool spots)
        {
            // Reports once at least a second has passed. For example, 61 frames in 1.02 s round to
            // 60 fps.
            s.Frames++;
            if (spots)
                s.FramesWithSpots++;
            double elapsed = s.Second.Elapsed.TotalSeconds;
            if (elapsed < 1)
                return;
            var details = new ProcessingDetails
            {
                ProcessingTime = milliseconds,
                Fps = (int)Math.Round(s.Frames / elapsed),
                Dfps = (int)Math.Round(s.FramesWithSpots / elapsed),
                Framesize = s.Frame.Length,
                Width = s.Width,
                Height = s.Height,
            };
            // The counters restart whether or not the event is raised.
            s.Frames = s.FramesWithSpots = 0;
            s.Second.Restart();
            // Raised only when processing measurement is turned on in the global settings.
            if (GlobalSettings.GetInstance().IsMeasureProcessing)
                ProcessingTime?.Invoke(this, details);
        }
    }
}
