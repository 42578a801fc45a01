/*
 * Forwards blob downs, moves and ups to a HidDriver as touch or stylus contacts, holding back the
 * first frames of each blob ID. AccBlobs maps each ID to its list of MultiHidInputPoint. When that
 * list reaches ignoredFrameCount + 1 entries, the whole list is replayed to the driver in order,
 * and later events go straight through. An up for an ID whose list never passed ignoredFrameCount
 * is dropped, so a contact that short never reaches the driver. Overloads without a type use the
 * Type property, and those without alt pass false. Two static helpers write press-and-hold values
 * to the current user's Wisp\Touch registry key.
 */
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.Facade.Facades;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using VirtualHID;

namespace TELVAREN.EyeRIS.UI.Controller
{
    public class MultiHidController : PointerController, IDisposable
    {

        protected static readonly ILog log = LogManager.GetLogger(typeof(MultiHidController));
        /// <summary>
        /// Read once when the controller is built. A value of 0 turns the holding off and sends
        /// every down, move and up at once.
        /// </summary>
        private int ignoredFrameCount = Facade.Helpers.GlobalSettings.GetInstance().IgnoreFrameCount;
        private HidDriver Driver;
        /// <summary>
        /// Public so that HidTouchMouseController can drop an ID's buffer directly. Entries stay
        /// here until HandleUp removes the ID.
        /// </summary>
        public Hashtable AccBlobs;
        private InputType type;

        public InputType Type
        {
            get { return type; }
            set { type = value; }
        }
       


        public MultiHidController(IBlobEmitter emitter, InputType type)
            : base(emitter)
        {
            // The driver gets the screen size as it is at construction, together with the
            // resolution notifier.
            Driver = new HidDriver(ResolutionChangeNotifier.Instance, (int)QtInterface.Instance.ScreenSize.X, (int)QtInterface.Instance.ScreenSize.Y);
            this.Type = type;
            this.AccBlobs = new Hashtable();
        }

        public override void HandleDown(BlobEventArgs args)
        {
            this.HandleDown(args, Type);
        }

        public override void HandleMove(BlobEventArgs args)
        {
            this.HandleMove(args, Type);
        }

        public override void HandleUp(BlobEventArgs args)
        {
            this.HandleUp(args, Type);
        }


        public void Dispose()
        {
            Driver.Dispose();
        }
        #region HANDLE_HID

        public void HandleDown(BlobEventArgs args, InputType type)
        {
            this.HandleDown(args, type, false);
        }
        public void HandleMove(BlobEventArgs args, InputType type)
        {
            this.HandleMove(args, type, false);
        }

        public void HandleUp(BlobEventArgs args, InputType type)
        {
            this.HandleUp(args, type, false);
        }

        public void AddPoint(BlobEventArgs args, InputType type)
        {
            AddPoint(args, type, false);
        }



        /// <summary>
        /// Buffers a down sample like HandleDown, but only replays the list at the moment it
        /// reaches ignoredFrameCount + 1 entries. With ignoredFrameCount 0, or once past that size,
        /// nothing is sent.
        /// </summary>
        public void AddPoint(BlobEventArgs args, InputType type, bool alt)
        {
            MultiHidInputPoint point = new MultiHidInputPoint(args.Blob.ID, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, type, alt, BlobAction.Down);
            if (!AccBlobs.ContainsKey(args.Blob.ID))
            {
                List<MultiHidInputPoint> acc = new List<MultiHidInputPoint>();
                acc.Add(point);
                AccBlobs.Add(args.Blob.ID, acc);
            }
            else
            {
                ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Add(point);
            }
            
			if(ignoredFrameCount != 0 && AccBlobs.ContainsKey(args.Blob.ID) && ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Count == (ignoredFrameCount + 1))
			
			{
				foreach (MultiHidInputPoint p in (List<MultiHidInputPoint>)AccBlobs[args.Blob.ID])
				{
	                if (Driver != null)
	                    Driver.ForwardToHid(p.id, p.x, p.y, p.type, p.action, p.alt);
				}
			} 
        }

        /// <summary>
        /// Example with ignoredFrameCount 2: a first down makes the list 1 long and sends nothing.
        /// The call that makes it 3 long replays all three samples, and further downs for the ID go
        /// straight to the driver.
        /// </summary>
        public void HandleDown(BlobEventArgs args, InputType type, bool alt)
        {
            MultiHidInputPoint point = new MultiHidInputPoint(args.Blob.ID, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, type, alt, BlobAction.Down);
            if (!AccBlobs.ContainsKey(args.Blob.ID))
            {
                List<MultiHidInputPoint> acc = new List<MultiHidInputPoint>();
                acc.Add(point);
                AccBlobs.Add(args.Blob.ID, acc);
            }
            else
            {
                ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Add(point);
            }
            if (ignoredFrameCount != 0)
            {
                if (AccBlobs.ContainsKey(args.Blob.ID) && ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Count == (ignoredFrameCount + 1))
                {
                    foreach (MultiHidInputPoint p in (List<MultiHidInputPoint>)AccBlobs[args.Blob.ID])
                    {
                        if (Driver != null)
                            Driver.ForwardToHid(p.id, p.x, p.y, p.type, p.action, p.alt);
                    }
                }
                else if(AccBlobs.ContainsKey(args.Blob.ID) && ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Count > (ignoredFrameCount + 1))
                {
                    Driver.ForwardToHid(args.Blob.ID, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, type, BlobAction.Down, alt);
                }
                
            }
            else
            {

                if (Driver != null)
                {
                    Driver.ForwardToHid(args.Blob.ID, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, type, BlobAction.Down, alt);
                }
            }
        }

        /// <summary>
        /// The move is recorded first, so the threshold counts downs and moves together. Example
        /// with ignoredFrameCount 2: down (1 entry, held), move (2 entries, held), move (3 entries,
        /// the down and both moves are replayed), after which each move is forwarded alone.
        /// </summary>
        public void HandleMove(BlobEventArgs args, InputType type, bool alt)
        {
            MultiHidInputPoint point = new MultiHidInputPoint(args.Blob.ID, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, type, alt, BlobAction.Move);
            if (AccBlobs.ContainsKey(args.Blob.ID))
            {
                ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Add(point);
            }
            else
            {
                List<MultiHidInputPoint> acc = new List<MultiHidInputPoint>();
                acc.Add(point);
                AccBlobs.Add(args.Blob.ID, acc);
            }
            // With ignoredFrameCount 0, every list passes this test, and the inner test then sends
            // the sample directly instead of replaying.
            if (((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Count > ignoredFrameCount)
            {
                if (ignoredFrameCount != 0 && ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Count == (ignoredFrameCount + 1))
                {
                    foreach (MultiHidInputPoint p in (List<MultiHidInputPoint>)AccBlobs[args.Blob.ID])
                    {
                        if (Driver != null)
                            Driver.ForwardToHid(p.id, p.x, p.y, p.type, p.action, p.alt);
                    }
                }
                else
                {
                    if (Driver != null)
                        Driver.ForwardToHid(args.Blob.ID, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, type, BlobAction.Move, alt);
                }
                
            }
        }

        public void HandleUp(BlobEventArgs args, InputType type, bool alt)
        {
            // An ID with at most ignoredFrameCount samples was never forwarded, so its up is
            // dropped along with its buffer.
            if (AccBlobs.ContainsKey(args.Blob.ID) && ((List<MultiHidInputPoint>)AccBlobs[args.Blob.ID]).Count <= ignoredFrameCount)
            {
                AccBlobs.Remove(args.Blob.ID);
                return;
            }
            if (AccBlobs.ContainsKey(args.Blob.ID))
            {
                AccBlobs.Remove(args.Blob.ID);
            }

            // The up is sent at the blob's current position, also for an ID that has no buffer.
            if (Driver != null)
                Driver.ForwardToHid(args.Blob.ID, args.Blob.FilteredCenterX, args.Blob.FilteredCenterY, type, BlobAction.Up, alt);
        }

        /// <summary>
        /// Goes straight to the driver with alt false, skipping AccBlobs and the frame holding.
        /// </summary>
        public void HandleRaw(int id, double x, double y, InputType type, BlobAction state)
        {
            if (Driver != null)
                Driver.ForwardToHid(id, x, y, type, state, false);
        }
        #endregion

        #region HID_SETTINGS
        /// <summary>
        /// If the key is absent, OpenSubKey returns null and SetValue throws a
        /// NullReferenceException. The same holds in TurnOnTapAndHold.
        /// </summary>
        public static void TurnOffTapAndHold()
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Wisp\\Touch", true);
            rk.SetValue("TouchMode_hold", 0, RegistryValueKind.DWord);
            rk.Close();
            rk.Dispose();
        }

        /// <summary>
        /// holdTime is written as a DWORD hold time alongside enabling press-and-hold. The value is not
        /// range-checked.
        /// </summary>
        public static void TurnOnTapAndHold(int holdTime)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Wisp\\Touch", true);
            rk.SetValue("TouchMode_hold", 1, RegistryValueKind.DWord);
            rk.SetValue("TouchModeN_HoldTime_BeforeAnimation", holdTime, RegistryValueKind.DWord);
            rk.Close();
            rk.Dispose();
        }
        #endregion
    }
}
