/*
 * Turns a held single finger into a mouse right click and forwards all other input to a
 * MultiHidController as touch. On a lone-finger down, RightClickTimer starts and samples are kept
 * in AccPoints instead of being sent. If the timer fires first, its handler right-clicks at
 * PressedPoint and drops the samples. If the finger travels beyond tolerance often enough, or the
 * emitter is in mouse laser-curtain mode, the samples are replayed as a touch down and moves, and
 * later moves go straight through. If the finger lifts first, the samples are replayed followed by
 * an up, giving a touch tap. The timer handler runs on a thread-pool thread and shares
 * IsRightDown, IsMoving and AccPoints with the event handlers.
 */
using TELVAREN.EyeRIS.Facade;
using System;
using System.Collections.Generic;
using VirtualHID;
using TELVAREN.EyeRIS.UI.Helper;
using TELVAREN.Tools.Maths;
using System.Threading;
using TELVAREN.MouseDev;
using TELVAREN.EyeRIS.UI.Controller;

namespace TELVAREN.EyeRIS.UI
{
    public class HidTouchMouseController : PointerController, IDisposable
    {
        System.Timers.Timer RightClickTimer;
        bool IsRightDown;
        private bool NoRightClick = false;
        private BlobEventArgs LastArgs = null;
        /// <summary>
        /// The point the hold is measured from. Each move beyond tolerance resets it to that move's
        /// position, so the right click lands at the last such point.
        /// </summary>
        Tools.Maths.EVector PressedPoint;
        private MultiHidController Hid;
        private IBlobEmitter Emitter;
        /// <summary>
        /// Counts moves beyond tolerance during one hold. Reaching MaxIgnoreMove ends the hold and
        /// starts a touch drag.
        /// </summary>
        private int IgnoreMoveCounter = 0;
        private int MaxIgnoreMove = Facade.Helpers.GlobalSettings.GetInstance().RightClickIgnoreMoveMax;
        private bool IsMoving = false;

        private List<HidTouchInputPoint> AccPoints = new List<HidTouchInputPoint>();

        public HidTouchMouseController(MultiHidController hid, IBlobEmitter emitter)
            : base(emitter)
        {
            Emitter = emitter;
            Mouse.Instance.ScreenWidth = (int)QtInterface.Instance.ScreenSize.X;
            Mouse.Instance.ScreenHeight = (int)QtInterface.Instance.ScreenSize.Y;
            ResolutionChangeNotifier.Instance.ResolutionChanged += delegate(object sender, Facade.Facades.ResolutionChangedEventArgs args)
            {
                Mouse.Instance.ScreenWidth = args.ScreenWidth;
                Mouse.Instance.ScreenHeight = args.ScreenHeight;
            };
            this.Hid = hid;
            RightClickTimer = new System.Timers.Timer();
            RightClickTimer.Interval = Facade.Helpers.GlobalSettings.GetInstance().RightClickTriggerDelay;
            // Setting IsRightDown and clearing AccPoints keep HandleUp from replaying the held
            // samples as a touch tap.
            RightClickTimer.Elapsed += delegate(object sender, System.Timers.ElapsedEventArgs e)
            {
                IsRightDown = true;
                RightClickTimer.Stop();
                IsMoving = false;
                Mouse.Instance.Move(PressedPoint.X, PressedPoint.Y);
                Mouse.Instance.RightPress();
                Mouse.Instance.RightRelease();
                AccPoints.Clear();
            };
        }

        /// <summary>
        /// The inner controller's Type is Stylus, but every call in this class passes
        /// InputType.Touch explicitly.
        /// </summary>
        public HidTouchMouseController(IBlobEmitter emitter)
            : this(new MultiHidController(emitter, InputType.Stylus), emitter) 
        {

        }

        public void Dispose()
        {
            Hid.Dispose();
        }

        public override void HandleDown(BlobEventArgs args)
        {
            // Re-read on every down from the active window's title and reset after every up. While
            // it is true, no hold starts and all input goes straight to touch.
            NoRightClick = WindowHelper.ActiveWindowTitleContains("intellispace", "displaynote", "paint", "iscore");
            // A further finger while a lone one is held back ends its hold: the held finger's
            // buffered down and moves go to touch first.
            if (args.BlobList.Count > 1 && AccPoints.Count > 0 && !IsRightDown && !IsMoving)
            {
                RightClickTimer.Stop();
                for (int i = 0; i < AccPoints.Count; i++)
                {
                    var held = new BlobEventArgs(new Blob { ID = AccPoints[i].id, FilteredCenterX = AccPoints[i].posX, FilteredCenterY = AccPoints[i].posY }, args.BlobList, args.Blob.SensorID);
                    // The first held sample goes out as a down and then also as a move, so each
                    // sample after it follows as a move.
                    if (i == 0)
                        Hid.HandleDown(held, InputType.Touch);
                    Hid.HandleMove(held, InputType.Touch);
                }
            }
            // The state is reset for the new contact whichever branch ran above.
            AccPoints.Clear();
            IsRightDown = false;
            IsMoving = false;
            if (!NoRightClick && args.BlobList.Count == 1)
            {
                IgnoreMoveCounter = 0;
                LastArgs = args;
                PressedPoint = args.Blob.FilteredCenter;
                RightClickTimer.Start();
                // This first sample is the position the replay later uses for the touch down.
                AccPoints.Add(new HidTouchInputPoint(args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, args.Blob.ID));
            }
            else
            {
                Hid.HandleDown(args, InputType.Touch);
            }
        }

        public override void HandleMove(BlobEventArgs args)
        {
            if (!NoRightClick && args.BlobList.Count == 1)
            {
                LastArgs = args;
                if (!IsMoving)
                    AccPoints.Add(new HidTouchInputPoint(args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, args.Blob.ID));
                // Only a move strictly farther than RightClickMoveTolerance from PressedPoint
                // counts, so a distance exactly equal to the tolerance does not.
                if (!IsRightDown && PressedPoint != null && (args.Blob.FilteredCenter.Sub(PressedPoint).Length > Facade.Helpers.GlobalSettings.GetInstance().RightClickMoveTolerance))
                {
                    IgnoreMoveCounter++;
                    this.PressedPoint = args.Blob.FilteredCenter;
                    // Example with MaxIgnoreMove 3: the third move beyond tolerance stops the
                    // timer and turns the hold into a touch drag. In mouse mode, the first such
                    // move already does this.
                    if (Emitter.LCMode == Facade.Facades.LaserCurtainMode.lcm_MOUSE || IgnoreMoveCounter >= MaxIgnoreMove)
                    {
                        RightClickTimer.Stop();
                        IgnoreMoveCounter = 0;
                        if (!IsMoving)
                        {
                            // args.Blob is reused to carry each held sample. Only the ID needs
                            // restoring, because the last sample in AccPoints is this move's own,
                            // added above, and HandleMove below sends that position.
                            int newId = args.Blob.ID;
                            HidTouchInputPoint p = AccPoints[0];
                            args.Blob.ID = p.id;
                            args.Blob.FilteredCenterX = p.posX;
                            args.Blob.FilteredCenterY = p.posY;
                            Hid.HandleDown(args, InputType.Touch);
                            foreach (HidTouchInputPoint t in AccPoints)
                            {
                                args.Blob.ID = t.id;
                                args.Blob.FilteredCenterX = t.posX;
                                args.Blob.FilteredCenterY = t.posY;
                                Hid.HandleMove(args, InputType.Touch);
                            }
                            AccPoints.Clear();
                            args.Blob.ID = newId;
                        }
                        IsMoving = true;
                    }
                }
                if (IsMoving)
                {
                    Hid.HandleMove(args, InputType.Touch);
                }
            }
            else
                Hid.HandleMove(args, InputType.Touch);
        }

        public override void HandleUp(BlobEventArgs args)
        {
            if (!NoRightClick && args.BlobList.Count == 1)
            {
                if (!IsRightDown)
                {
                    // If the finger was already dragging, AccPoints was emptied at the switch and
                    // has taken no samples since, so only the up is sent.
                    if (AccPoints.Count > 0)
                    {
                        int newId = args.Blob.ID;
                        double x = args.Blob.FilteredCenterX;
                        double y = args.Blob.FilteredCenterY;
                        HidTouchInputPoint p = AccPoints[0];

                        args.Blob.ID = p.id;
                        args.Blob.FilteredCenterX = p.posX;
                        args.Blob.FilteredCenterY = p.posY;
                        Hid.HandleDown(args, InputType.Touch);


                        foreach (HidTouchInputPoint t in AccPoints)
                        {
                            args.Blob.ID = t.id;
                            args.Blob.FilteredCenterX = t.posX;
                            args.Blob.FilteredCenterY = t.posY;
                            Hid.HandleMove(args, InputType.Touch);
                        }
                        // Restores the lift position so the up is sent where the finger left.
                        args.Blob.ID = newId;
                        args.Blob.FilteredCenterX = x;
                        args.Blob.FilteredCenterY = y;

                    }
                    Hid.HandleUp(args, InputType.Touch);
                
                }
                else
                {
                    // After a right click, any buffer Hid holds for this ID is dropped and no up
                    // is sent to it.
                    if (Hid.AccBlobs.ContainsKey(args.Blob.ID))
                    {
                        Hid.AccBlobs.Remove(args.Blob.ID);
                    }
                }
                RightClickTimer.Stop();
                IsMoving = false;
                AccPoints.Clear();
            }
            else
                Hid.HandleUp(args, InputType.Touch);
            NoRightClick = false;
        }
    }
}
