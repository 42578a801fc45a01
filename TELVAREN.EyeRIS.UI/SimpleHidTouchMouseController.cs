/*
 * Turns touch blob events into mouse input, adding press-and-hold right click. Each down is
 * forwarded to the HID controller as a mouse press, and a timer starts. If the finger lifts or
 * moves beyond the tolerance first, the timer stops and events pass through unchanged. If the
 * timer fires, the left press is released and a right click is sent at the press point.
 * IsRightDown then blocks further forwarding until the next down.
 */
using System;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.UI.Controller;
using VirtualHID;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;
using System.Timers;
using TELVAREN.MouseDev;
using System.Threading;
using TELVAREN.EyeRIS.Facade.Facades;

namespace TELVAREN.EyeRIS.UI
{
    public class SimpleHidTouchMouseController : PointerController, IDisposable
    {
        public SimpleHidTouchMouseController(MultiHidController hid, IBlobEmitter emitter)
            : base(emitter)
        {
            // Mouse coordinates are scaled to the current screen size, and the handler below keeps
            // them in step when the resolution changes.
            Mouse.Instance.ScreenWidth = (int)QtInterface.Instance.ScreenSize.X;
            Mouse.Instance.ScreenHeight = (int)QtInterface.Instance.ScreenSize.Y;
            ResolutionChangeNotifier.Instance.ResolutionChanged += (sender,args) =>
                {
                    Mouse.Instance.ScreenWidth = args.ScreenWidth;
                    Mouse.Instance.ScreenHeight = args.ScreenHeight;
                };
            Hid = hid;
            RightClickTimer = new System.Timers.Timer();
            RightClickTimer.Interval = GlobalSettings.GetInstance().RightClickTriggerDelay;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so this runs alongside
            // the touch handlers.
            RightClickTimer.Elapsed += (sender, e) =>
                {
                    IsRightDown = true;
                    RightClickTimer.Stop();
                    // Ends the left press at the last known blob position, so holding produces a
                    // right click rather than a drag.
                    Hid.HandleUp(LastArgs, InputType.Mouse);
                    Thread.Sleep(100);
                    Mouse.Instance.Move(PressedPoint.X, PressedPoint.Y);
                    Mouse.Instance.RightPress();
                    Thread.Sleep(200);
                    Mouse.Instance.RightRelease();
                };
        }

        System.Timers.Timer RightClickTimer;
        bool IsRightDown = false;
        EVector PressedPoint;

        public SimpleHidTouchMouseController(IBlobEmitter emitter):this(new MultiHidController(emitter, InputType.Touch), emitter)
        { 
        }

        public override void Dispose()
        {
            RightClickTimer.Stop();
            Hid.Dispose();
        }

        MultiHidController Hid;

        public override void HandleDown(BlobEventArgs args)
        {
            LastArgs = args;
            // Clearing the flag on a new touch restores normal forwarding of moves and ups.
            if (IsRightDown)
            {
                IsRightDown = false;
            }
            Hid.HandleDown(args,InputType.Mouse);
            PressedPoint = args.Blob.FilteredCenter;
            RightClickTimer.Start();
        }

        BlobEventArgs LastArgs = null;

        public override void HandleMove(BlobEventArgs args)
        {
            LastArgs = args;
            if(!IsRightDown)
                Hid.HandleMove(args,InputType.Mouse);
            // Once the blob moves more than RightClickMoveTolerance from the press point, the hold
            // can no longer become a right click.
            if (!IsRightDown && PressedPoint!=null && args.Blob.FilteredCenter.Sub(PressedPoint).Length>GlobalSettings.GetInstance().RightClickMoveTolerance)
            {
                RightClickTimer.Stop();
            }
        }

        public override void HandleUp(BlobEventArgs args)
        {
            // After a right click, Hid already received an up from the timer handler, so this up
            // is not sent again.
            if(!IsRightDown)
                Hid.HandleUp(args,InputType.Mouse);
            
            RightClickTimer.Stop();
        }
    }
}
