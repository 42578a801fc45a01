/*
 * Sends blob input to an inner mouse controller while a single blob is on screen, and to an inner
 * multitouch controller once more than one on-screen blob goes down. To switch to touch, it
 * releases the mouse, pauses 200 ms and sets IsMT. Touch mode then holds for later downs and
 * moves. An up that leaves exactly one on-screen blob starts a 2-second timer. If no down or move
 * stops that timer first, its Elapsed handler clears IsMT on a thread-pool thread, so IsMT is
 * shared across threads.
 */
using TELVAREN.EyeRIS.Facade;
using System.Collections.Generic;
using System.Threading;
using System.Timers;

namespace TELVAREN.EyeRIS.UI.Controller
{
    public class HybridController : PointerController
    {
        private MultiHidController Multitouch;
        private MouseController Mouse;
        private bool IsMT;
        System.Timers.Timer SwitchBackTimer;

        public HybridController(IBlobEmitter emitter) : base(emitter)
        {
            // Both inner controllers get a null emitter, so they subscribe to nothing and act only
            // on the calls made here.
            Mouse = new MouseController(null);
            Multitouch = new MultiHidController(null, VirtualHID.InputType.Touch);
            SwitchBackTimer = new System.Timers.Timer();
            SwitchBackTimer.Interval = 2000;
            SwitchBackTimer.Elapsed += new ElapsedEventHandler(SwitchBackTimer_Elapsed);
        }

        void SwitchBackTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.IsMT = false;
            SwitchBackTimer.Stop();
        }

        public override void HandleDown(BlobEventArgs args)
        {
            int onScreen = BlobCountInsideScreen(args.BlobList);
            if (IsMT || onScreen > 1)
            {
                if (!IsMT && onScreen > 1)
                {
                    Mouse.HandleUp(null);
                    Thread.Sleep(200);
                    IsMT = true;
                }
                Multitouch.HandleDown(args);
                // Any touch down, or any touch move below, cancels a pending switch back to the
                // mouse.
                SwitchBackTimer.Stop();
                
            }
            else
            {
                Mouse.HandleDown(args);
            }
        }

        public override void HandleMove(BlobEventArgs args)
        {
            if (IsMT)
            {
                Multitouch.HandleMove(args);
                SwitchBackTimer.Stop();
            }
            else
            {
                Mouse.HandleMove(args);
            }
            
        }

        public override void HandleUp(BlobEventArgs args)
        {
            if (IsMT)
            {
                Multitouch.HandleUp(args);
                // Example: two fingers are down and one lifts, so the list counts one on-screen
                // blob and the timer restarts. If the other finger moves within 2000 ms,
                // HandleMove stops the timer and touch mode stays.
                if (BlobCountInsideScreen(args.BlobList) == 1)
                {
                    SwitchBackTimer.Stop();
                    SwitchBackTimer.Start();
                }
            }
            else
            {
                Mouse.HandleUp(args);
            }
        }

        private int BlobCountInsideScreen(List<Blob> list)
        {
            int screenW = (int)QtInterface.Instance.ScreenSize.X;
            int screenH = (int)QtInterface.Instance.ScreenSize.Y;
            int count = 0;
            foreach (Blob b in list)
                if (!b.IsOutOfScreen(screenW, screenH))
                    count++;
            return count;
        }
    }
}
