/*
 * Maps touches in the side areas of a calibrated board to configured actions. Load reads a left
 * and a right action file, scales the four calibrated source points to the screen, splits each
 * side into rectangles and pairs each rectangle with an action. Start resets, loads and subscribes
 * to raw blob events. The first move of a touch that hits a rectangle runs its action and starts a
 * timer that repeats it, faster each time, until that touch lifts. Dispose clears this state and
 * also serves as the reset inside Start and Stop.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Controller;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.UI
{
    public class OptiBarController : IController, IDisposable, IControllerCanBeIgnored
    {
        public event EventHandler CouldNotStart;
        public event EventHandler Started;
        public event EventHandler Stopped;

        private IBlobEmitter Emitter;
        private Timer LastTimer;
        /// <summary>
        /// This is the ID of the touch whose rectangle is being repeated. A value of -1 means no
        /// touch is tracked, which is also the condition for accepting a new hit.
        /// </summary>
        private int LastID = -1;
        private OptiRect LastOptiRect;
        /// <summary>
        /// The width is passed to ParseOptiCalibration for both sides. Because it is static, a
        /// change affects every instance at its next load.
        /// </summary>
        public static int DefaultOptiRectWidth = 60;

        public bool IsRunning { get; set; }
        public IList<OptiRect> OptiRectList { get; set; }

        public OptiBarController(IBlobEmitter emitter)
        {
            Emitter = emitter;
            // After a resolution change, a running bar is restarted so its rectangles are rebuilt
            // for the new screen size.
            ResolutionChangeNotifier.Instance.ResolutionChanged += (sender, args) =>
            {
                if (IsRunning) Start(false);
            };
        }

        void timer_Tick(object sender, ElapsedEventArgs e)
        {
            var timer = sender as Timer;
            // The repeat interval shrinks by 100 ms per tick until it reaches 300 ms. The sequence
            // is 1000, 900, ... 400, 300, then it stays at 300.
            if (timer.Interval > 300)
                timer.Interval -= 100;

            //If last ID is -1, then no hand is on field. 
            //If last ID is not -1 and there is a LastOptirect. It probably means a hand stayed on optirect
            //and its last action is same also, so we must repeat the action.
            //We may use a counter also. But our optirect actions do not have counters.

            // Read once: the blob thread may clear it meanwhile.
            OptiRect rect = LastOptiRect;
            if (LastID != -1 && rect != null)
            {
                // Repeats run on the timer's thread, not on the blob thread that made the first
                // call.
                rect.Action.Execute();
            }
        }

        private OptiRect CheckAndPressButton(EVector v)
        {
            // With no list (never loaded) or an empty one (after Dispose), nothing can be hit.
            if (OptiRectList == null || OptiRectList.Count == 0)
                return null;

            // Rectangles are tried in list order, which is right side first as Load builds it.
            // Only the first hit acts.
            foreach (OptiRect rect in OptiRectList)
            {
                if (rect.HitTest(v))
                {
                    try
                    {
                        // A rectangle without an action still counts as a hit and is returned.
                        if (rect.Action != null)
                            rect.Action.Execute();
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine(ee.Message);
                        Console.WriteLine(ee.StackTrace);
                    }
                    return rect;
                }
            }
            return null;
        }

        public bool Start(bool check)
        {
            // Calibration 0 must exist with exactly four opti-bar source points, two per side, as
            // Load uses them.
            if (Emitter.GetCalibration(0) != null && Emitter.GetCalibration(0).OptiBarSourcePoints.Count == 4)
            {
                // Any earlier run is reset first, so repeated Starts never subscribe the handler
                // twice.
                this.Dispose();
                if (Load())
                {
                    Console.WriteLine("OptiBar is running");
                    Emitter.RawBlobs += Emitter_RawBlobs;
                    IsRunning = true;
                    if (Started != null) Started(this, null);
                    return true;
                }
                Console.WriteLine("Loading optibar config failed.");
            }
            // False covers both a missing calibration and a failed load. After a failed load, the
            // controller stays stopped by the earlier Dispose.
            return false;
        }

        void Emitter_RawBlobs(object sender, BlobEventArgs args)
        {
            if (args.BlobList.Count <= 0) return;

            //Left and right hand are same, it must not matter. But to be more accurate in two hand situations, it takes first blob.
            Blob finalblob = args.BlobList[0];

            // Only a Move is tested, and only while no touch is tracked. A down alone never
            // triggers, and a second hand cannot start its own repeat while one runs.
            if (finalblob.Action == BlobAction.Move && LastID == -1)
            {
                OptiRect res = null;
                if ((res = CheckAndPressButton(finalblob.FilteredCenter)) != null)
                {
                    if (LastID == -1)
                    {
                        // Each tracked touch gets a new timer. The first repeat comes after one
                        // second, and timer_Tick speeds up later ones.
                        Timer timer = new Timer();
                        timer.Interval = 1000; //In miliseconds, 1 second
                        timer.Elapsed += timer_Tick;
                        LastID = finalblob.ID;
                        LastTimer = timer;
                        timer.Start();
                        LastOptiRect = res;
                    }
                }
            }
            else if (finalblob.Action == BlobAction.Up)
            {
                // The Up of the tracked touch ends the repetition and frees the slot for the next
                // touch.
                if (finalblob.ID == LastID) //last monitored hand is removed or changed. Stop timer.
                {
                    LastTimer.Stop();
                    LastID = -1;
                    LastOptiRect = null;
                    LastTimer = null;
                }
            }
        }

        void Calibration_SourcePointsChanged(object sender, EventArgs e)
        {
            OptiRectList.Clear();
        }

        void Calibration_DestinationPointsLoaded(object sender, EventArgs e)
        {
            Load();
        }

        public bool Load()
        {
            Console.WriteLine("loading optibar config...");

            // Both files are read from the working directory. Both must exist and hold at least
            // one action, or Load returns false and leaves OptiRectList as it was.
            string lSideFile = "optiactionsleft.xml";
            string rSideFile = "optiactionsright.xml";
            if (System.IO.File.Exists(lSideFile) && System.IO.File.Exists(rSideFile))
            {
                try
                {
                    List<HitAction> lHitActions = ActionFileManager.ReadFile(lSideFile);
                    List<HitAction> rHitActions = ActionFileManager.ReadFile(rSideFile);

                    if (lHitActions != null && lHitActions.Count > 0 && rHitActions != null && rHitActions.Count > 0)
                    {
                        EVector resolution = UI.QtInterface.Instance.ScreenSize;
                        // Points 0 and 1 bound the left side and points 2 and 3 the right side,
                        // after scaling by the screen size. Each side is split into as many
                        // rectangles as it has actions.
                        IList<OptiRect> leftOptiRects = OptiRect.ParseOptiCalibration(Emitter.Calibration.OptiBarSourcePoints[0] * resolution, Emitter.Calibration.OptiBarSourcePoints[1] * resolution, DefaultOptiRectWidth, lHitActions.Count, BoardSide.Left);
                        IList<OptiRect> rightOptiRects = OptiRect.ParseOptiCalibration(Emitter.Calibration.OptiBarSourcePoints[2] * resolution, Emitter.Calibration.OptiBarSourcePoints[3] * resolution, DefaultOptiRectWidth, rHitActions.Count, BoardSide.Right);
                        
                        // Actions are paired with rectangles by index. If a side yields fewer
                        // rectangles than actions, the extra actions are dropped, and any extra
                        // rectangles keep no action.
                        for (int i = 0; i < rHitActions.Count; i++)
                        {
                            if (i < rightOptiRects.Count)
                            {
                                rightOptiRects[i].Action = rHitActions[i];
                            }
                            else
                            {
                                break;
                            }
                        }

                        for (int i = 0; i < lHitActions.Count; i++)
                        {
                            if (i < leftOptiRects.Count)
                            {
                                leftOptiRects[i].Action = lHitActions[i];
                            }
                            else
                            {
                                break;
                            }
                        }

                        // A new list is built, with the right-side rectangles before the left
                        // ones.
                        this.OptiRectList = new List<OptiRect>();
                        foreach (var rightRect in rightOptiRects) { this.OptiRectList.Add(rightRect); }
                        foreach (var leftRect in leftOptiRects) { this.OptiRectList.Add(leftRect); }
                    }
                    else return false;
                }
                catch (Exception e)
                {
                    // Any exception while reading or parsing is printed and reported as false.
                    Console.WriteLine(e.Message);
                    Console.WriteLine(e.StackTrace);
                    return false;
                }
                return true;
            }
            return false;
        }

        public void Start() { this.Start(false); }

        public void Stop()
        {
            this.Dispose();
            if (Stopped != null) Stopped(this, null);
        }

        /// <summary>
        /// Also used by Start to reset, so it must leave the controller restartable: it
        /// unsubscribes, ends a running repetition and empties the list.
        /// </summary>
        public void Dispose()
        {
            this.IsRunning = false;

            // Removing a handler that was never added has no effect, which lets Start call Dispose
            // unconditionally.
            Emitter.RawBlobs -= Emitter_RawBlobs;
            if (LastTimer != null)
                LastTimer.Stop();
            LastID = -1;
            LastOptiRect = null;
            LastTimer = null;

            // The list is emptied rather than replaced, so it stays non-null once it has been
            // loaded.
            if (OptiRectList != null)
                OptiRectList.Clear();
        }
    }
}
