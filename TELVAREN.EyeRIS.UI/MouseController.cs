/*
 * Turns blob down, move and up events into mouse actions. A stationary hold becomes a right click
 * after a timer, a movement beyond tolerance becomes a left drag, a short touch becomes a click,
 * and two taps close in time and place become a double click. Positions from the down onward are
 * buffered in AccBlobs and replayed once the left button is pressed, so a drag or click starts
 * where the touch began. Flags set by the timer and the down handler decide in HandleUp whether a
 * left release is still owed.
 */
using System.Collections.Generic;
using System.Timers;
using TELVAREN_AutoType;
using TELVAREN.MouseDev;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using TELVAREN.EyeRIS.Facade.Helpers;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.UI
{
    public class MouseController : PointerController
    {
        private Timer RightClickTimer;
        /// <summary>
        /// This is the number of buffered positions a touch must exceed before any move or click is
        /// sent. It is read once at construction.
        /// </summary>
        private int ignoredFrameCount = GlobalSettings.GetInstance().IgnoreFrameCount;
        private bool IsMoving = false;

        //Mouse Controller send Mouse Events using Blob Values after Emitter.
        //Left Mouse down and Up events are stripped and processed values for drag-drop, double click etc.

        private bool IsPressed;
        /// <summary>
        /// Set once a right click or double click has been sent for the current touch, so that
        /// touch sends no left press afterwards.
        /// </summary>
        private bool IsRightDown;
        private EVector PressedPoint;
        /// <summary>
        /// True from a down until a double click consumes it. Together with PressedPoint and
        /// LastTime, it marks the previous tap for double-click detection.
        /// </summary>
        private bool OneLeft;
        private System.DateTime LastTime;

        public List<EVector> AccBlobs;
        
        public MouseController(IBlobEmitter emitter)
            : base(emitter)
        {
            Mouse.Instance.ScreenWidth = (int)UI.QtInterface.Instance.ScreenSize.X;
            Mouse.Instance.ScreenHeight = (int)UI.QtInterface.Instance.ScreenSize.Y;
            AccBlobs = new List<EVector>();

            ResolutionChangeNotifier.Instance.ResolutionChanged += (sender, args) =>
            {
                Mouse.Instance.ScreenWidth = args.ScreenWidth;
                Mouse.Instance.ScreenHeight = args.ScreenHeight;
            };
            
            LastTime = System.DateTime.Now;
            RightClickTimer = new Timer();
            // A touch held 700 ms without lifting or starting a drag becomes a right click.
            // Elapsed runs on a timer thread, not on the blob thread.
            RightClickTimer.Interval = 700; 
            RightClickTimer.Elapsed += (sender, e) => 
            { 
                Mouse.Instance.RightPress();
                Mouse.Instance.RightRelease();
                IsRightDown = true;
                IsMoving = false;
                RightClickTimer.Stop();
            };
        }

        public override void HandleDown(BlobEventArgs args)
        {
            IsMoving = false;
            AccBlobs.Clear();
            AccBlobs.Add(args.Blob.FilteredCenter);

            if (!IsPressed)
            {
                // A second down counts as a double click when it comes within DoubleClickDelay ms
                // of the previous down and lands closer than DoubleClickTolerance to it. LastTime
                // is set at every down, so the gap is measured from down to down.
                if (OneLeft && PressedPoint != null && (System.DateTime.Now - LastTime).TotalMilliseconds < GlobalSettings.GetInstance().DoubleClickDelay && ((args.Blob.FilteredCenter - PressedPoint).Length < GlobalSettings.GetInstance().DoubleClickTolerance)) //Last click delay is delta for the time of last left click
                {
                    Mouse.Instance.Move((int)args.Blob.FilteredCenterX, (int)args.Blob.FilteredCenterY);

                    // Mac gets a native double click. Elsewhere, the first tap's up has already
                    // sent one click, so a single press and release completes the pair.
                    if(OSHelper.GetCurrentOS().Equals(OS.Mac))
                        Mouse.Instance.DoubleClick();
                    else
                    {
                        Mouse.Instance.LeftPress();
                        Mouse.Instance.LeftRelease();
                    }
                    OneLeft = false;
                    // The up of this second tap then clicks no third time.
                    IsRightDown = true;
                }
            }

            PressedPoint = args.Blob.FilteredCenter;
            IsPressed = true;
            OneLeft = true;

            // The right-click timer restarts on every down, including the second tap of a double
            // click.
            RightClickTimer.Start();
            LastTime = System.DateTime.Now;
        }

        public override void HandleMove(BlobEventArgs args)
        {
            AccBlobs.Add(args.Blob.FilteredCenter);

            // Nothing is sent until more than ignoredFrameCount positions have gathered. With a
            // count of 3, the fourth position (the down plus three moves) is the first that can
            // act.
            if ( AccBlobs.Count > ignoredFrameCount)
            {
                // A drag starts once the finger moves farther than RightClickMoveTolerance from
                // the down point, before any right click. Stopping the timer keeps the hold from
                // becoming a right click.
                if (!IsMoving && !IsRightDown && PressedPoint != null && args.Blob.FilteredCenter.Sub(PressedPoint).Length > GlobalSettings.GetInstance().RightClickMoveTolerance && IsPressed)
                {
                    RightClickTimer.Stop();
                    IsMoving = true;

                    // The button is pressed at the first buffered point and the buffer is
                    // replayed, so the drag path begins at the original touch, not at the current
                    // position.
                    var first = AccBlobs[0];
                    Mouse.Instance.Move((int)first.X, (int)first.Y);
                    Mouse.Instance.LeftPress();

                    foreach (var p in AccBlobs)
                    {
                        Mouse.Instance.Move((int)p.X, (int)p.Y);
                    }
                }
                else
                {
                    // In every other case, including an ongoing drag or after a right click, the
                    // cursor just follows the filtered center.
                    Mouse.Instance.Move((int)args.Blob.FilteredCenterX, (int)args.Blob.FilteredCenterY);
                }
            }
        }

        public override void HandleUp(BlobEventArgs args)
        {
            RightClickTimer.Stop();
            IsPressed = false;

            // A touch too short to pass the threshold sends nothing, but it still clears the
            // right-click state.
            if (AccBlobs.Count <= ignoredFrameCount)
            {
                AccBlobs.Clear();
                IsRightDown = false;
                return;
            }

            // A tap that never became a drag or right click is sent now as a click. The button is
            // pressed at the first point, the path is replayed, and the release follows below.
            if (!IsMoving && !IsRightDown)
            {
                var first = AccBlobs[0]; 
                Mouse.Instance.Move((int)first.X, (int)first.Y);
                Mouse.Instance.LeftPress();

                foreach (var p in AccBlobs)
                {
                    Mouse.Instance.Move((int)p.X, (int)p.Y);
                }
            }

            // When args is null, the release happens at the last replayed or moved position.
            if(args != null)
                Mouse.Instance.Move((int)args.Blob.FilteredCenterX, (int)args.Blob.FilteredCenterY);

            // After a right click or double click, no left button is down, so no release is sent.
            // The flag is then reset for the next touch.
            if(!IsRightDown)
            Mouse.Instance.LeftRelease();
            IsRightDown = false;
            AccBlobs.Clear();
        }
    }
}
