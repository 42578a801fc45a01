// Stand-in for the sensor library TELVAREN.VideoDev (the sensor hardware is not rebuilt).
// The sensors are the numbered subfolders (0, 1, ...) of the folder named by the environment
// variable EYERIS_SENSORS. A sensor folder holds:
//   frame.pgm  the picture the sensor sees, a binary 8-bit PGM (P5); re-read when it changes,
//              a dark 640 x 480 frame while it is absent;
//   model      optional, the sensor's DeviceModel name (E3 when absent);
//   state.txt  written by the stand-in: every value a program set (exposure, filter, laser,
//              window, I2C writes as i2c.<hex address>, data), one "key=value" a line.
// Removing a sensor folder unplugs the sensor.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace TELVAREN.VideoDev
{
    /// <summary>
    /// A Gray8 frame, FrameWidth x FrameHeight bytes, tightly packed; valid during the handler.
    /// </summary>
    public delegate void NewFrameHandler(object sender, IntPtr frame);

    public enum DeviceModel { Eyeris3, Eyeris3_e2k, Nec, E3 = Eyeris3, E2 = Eyeris3_e2k }

    public interface IVideoSource
    {
        event NewFrameHandler NewFrame;
        event EventHandler Stopped;
        int Exposure { get; set; }
        void SwitchFilter(bool on);
        bool SetWindow(int x, int y, int w, int h);
        void WriteI2C(byte addr, ushort val);
        void Stop();
    }

    /// <summary>
    /// One sensor. A started source raises NewFrame about 30 times a second on a background
    /// thread; the frame pointer is valid until the handler returns. Stop ends the stream, and
    /// Stopped follows a frame period later (never inside Stop), posted to the SynchronizationContext
    /// Stop was called on if any, else on the frame thread; Stopped also follows an unplug.
    /// </summary>
    public class VideoSource : IVideoSource
    {
        private const int DefaultWidth = 640, DefaultHeight = 480, FramePeriodMs = 33;

        private sealed class Frame
        {
            public int Width, Height;
            public byte[] Pixels;
            public (long, long) Stamp;
        }

        private readonly string folder;
        private readonly SortedDictionary<string, string> state = new SortedDictionary<string, string>();
        private Frame frame = Dark();
        private int exposure;
        private object stream;
        private SynchronizationContext stopContext;

        public event NewFrameHandler NewFrame;
        public event EventHandler Stopped;

        public static DeviceModel Model { get; set; } = DeviceModel.E3;

        /// <summary>The number of sensors of the current Model.</summary>
        public static int SensorNum => Sensors(Model).Count;

        public static VideoSource Connect(int index)
        {
            return new VideoSource(Model, index);
        }

        protected VideoSource(DeviceModel model, int index)
        {
            folder = Sensors(model)[index];
        }

        protected static List<string> Sensors(DeviceModel model)
        {
            string root = Environment.GetEnvironmentVariable("EYERIS_SENSORS");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return new List<string>();
            return Directory.GetDirectories(root)
                .Where(d => Path.GetFileName(d).All(char.IsDigit) && ModelOf(d) == model)
                .OrderBy(d => int.Parse(Path.GetFileName(d))).ToList();
        }

        private static DeviceModel ModelOf(string sensor)
        {
            string file = Path.Combine(sensor, "model");
            return File.Exists(file) ? (DeviceModel)Enum.Parse(typeof(DeviceModel), File.ReadAllText(file).Trim()) : DeviceModel.E3;
        }

        public int FrameWidth => Current().Width;

        public int FrameHeight => Current().Height;

        public int Exposure
        {
            get { return exposure; }
            set { exposure = value; Report("exposure", value.ToString(CultureInfo.InvariantCulture)); }
        }

        public object GetBatchId()
        {
            return Path.GetFileName(folder);
        }

        public void SwitchFilter(bool on)
        {
            Report("filter", on ? "on" : "off");
        }

        public void setLaser(bool on)
        {
            Report("laser", on ? "on" : "off");
        }

        /// <summary>Keeps the window when it lies within the frame.</summary>
        public bool SetWindow(int x, int y, int w, int h)
        {
            Frame f = Current();
            if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > f.Width || y + h > f.Height)
                return false;
            Report("window", x + "," + y + "," + w + "," + h);
            return true;
        }

        public void WriteI2C(byte addr, ushort val)
        {
            Report("i2c." + addr.ToString("X2"), val.ToString(CultureInfo.InvariantCulture));
        }

        public void SaveData(List<double> data)
        {
            Report("data", string.Join(",", data.Select(d => d.ToString(CultureInfo.InvariantCulture))));
        }

        public void Start()
        {
            if (stream != null)
                return;
            object token = new object();
            stream = token;
            new Thread(() => Stream(token)) { IsBackground = true, Name = "Sensor " + folder }.Start();
        }

        public void Stop()
        {
            stopContext = SynchronizationContext.Current;
            stream = null;
        }

        private void Stream(object token)
        {
            Stopwatch clock = Stopwatch.StartNew();
            byte[] buffer = new byte[0];
            for (long next = 0; Volatile.Read(ref stream) == token && Directory.Exists(folder); next += FramePeriodMs)
            {
                Frame f = Current();
                if (buffer.Length != f.Pixels.Length)
                    buffer = new byte[f.Pixels.Length];
                Buffer.BlockCopy(f.Pixels, 0, buffer, 0, buffer.Length);
                GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    NewFrame?.Invoke(this, pin.AddrOfPinnedObject());
                }
                finally
                {
                    pin.Free();
                }
                Thread.Sleep((int)Math.Max(0, next + FramePeriodMs - clock.ElapsedMilliseconds));
            }
            // Stopped by Stop (not unplugged): reported a frame period later, well after Stop returned.
            SynchronizationContext context = null;
            if (Interlocked.CompareExchange(ref stream, null, token) != token)
            {
                context = stopContext;
                Thread.Sleep(FramePeriodMs);
            }
            if (context != null)
                context.Post(_ => Stopped?.Invoke(this, EventArgs.Empty), null);
            else
                Stopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The sensor's frame, re-read when frame.pgm has changed.</summary>
        private Frame Current()
        {
            lock (state)
            {
                FileInfo file = new FileInfo(Path.Combine(folder, "frame.pgm"));
                var stamp = file.Exists ? (file.LastWriteTimeUtc.Ticks, file.Length) : (0L, -1L);
                if (stamp != frame.Stamp)
                {
                    try
                    {
                        frame = file.Exists ? ReadPgm(file.FullName) : Dark();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(file.FullName + ": " + e.Message);
                    }
                    frame.Stamp = stamp;
                }
                return frame;
            }
        }

        private static Frame Dark()
        {
            return new Frame { Width = DefaultWidth, Height = DefaultHeight, Pixels = new byte[DefaultWidth * DefaultHeight] };
        }

        private static Frame ReadPgm(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            string[] header = new string[4];
            int pos = 0;
            for (int i = 0; i < header.Length; i++)
            {
                while (char.IsWhiteSpace((char)data[pos]) || data[pos] == '#')
                    pos = data[pos] == '#' ? Array.IndexOf(data, (byte)'\n', pos) : pos + 1;
                int start = pos;
                while (!char.IsWhiteSpace((char)data[pos]))
                    pos++;
                header[i] = Encoding.ASCII.GetString(data, start, pos - start);
            }
            int w = int.Parse(header[1]), h = int.Parse(header[2]);
            if (header[0] != "P5" || int.Parse(header[3]) > 255 || data.Length < pos + 1 + w * h)
                throw new InvalidDataException("not a complete binary 8-bit PGM (P5)");
            Frame f = new Frame { Width = w, Height = h, Pixels = new byte[w * h] };
            Buffer.BlockCopy(data, pos + 1, f.Pixels, 0, w * h);
            return f;
        }

        /// <summary>Keeps a value the program set and writes all of them to state.txt.</summary>
        private void Report(string key, string value)
        {
            lock (state)
            {
                state[key] = value;
                if (Directory.Exists(folder))
                    File.WriteAllLines(Path.Combine(folder, "state.txt"), state.Select(kv => kv.Key + "=" + kv.Value));
            }
        }
    }
}
