using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade
{
    /// <summary>
    /// Looks for light that should not be there: while nobody touches, it watches the emitter's
    /// raw spots for WatchFrames frames (at most WatchMs) and finds a disturbance when a sensor
    /// shows a spot in more than half of its frames. No frames, no disturbance.
    /// </summary>
    public class DisturbanceChecker
    {
        private const int WatchFrames = 15, WatchMs = 2000;

        private readonly IBlobEmitter emitter;
        private readonly int width, height;

        /// <summary>
        /// The screen is width x height pixels.
        /// </summary>
        public DisturbanceChecker(IBlobEmitter emitter, int width, int height)
        {
            this.emitter = emitter;
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// A steady spot anywhere in the frames.
        /// </summary>
        public bool CheckIsDisturbanceAnywhere()
        {
            return Watch(b => true);
        }

        /// <summary>
        /// A steady spot on the screen: one that its sensor's calibration maps onto it. A sensor
        /// without a calibration can't tell screen from surroundings: each of its spots counts.
        /// </summary>
        public bool CheckIsDisturbanceOnScreen()
        {
            return Watch(b =>
            {
                EVector p = emitter.GetCalibration(b.SensorID)?.ToScreen(b.Center);
                return p == null || p.X >= 0 && p.Y >= 0 && p.X < width && p.Y < height;
            });
        }

        private bool Watch(Func<Blob, bool> counts)
        {
            // Frames and frames with a counted spot, per sensor.
            var seen = new Dictionary<int, int[]>();
            using (var done = new ManualResetEventSlim())
            {
                BlobEventHandler watch = (sender, args) =>
                {
                    lock (seen)
                    {
                        if (!seen.ContainsKey(args.SensorID))
                            seen[args.SensorID] = new int[2];
                        seen[args.SensorID][0]++;
                        if (args.BlobList.Any(b => b.Action != BlobAction.Up && counts(b)))
                            seen[args.SensorID][1]++;
                        if (seen.Values.Sum(n => n[0]) >= WatchFrames)
                            done.Set();
                    }
                };
                emitter.RawBlobs += watch;
                done.Wait(WatchMs);
                emitter.RawBlobs -= watch;
            }
            lock (seen)
                return seen.Values.Any(n => n[1] * 2 > n[0]);
        }
    }
}
