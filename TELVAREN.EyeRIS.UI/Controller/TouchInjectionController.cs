using System.Collections.Generic;
using System.Linq;
using TELVAREN.EyeRIS.Facade;
using TELVAREN.EyeRIS.UI.TouchInjection;

namespace TELVAREN.EyeRIS.UI.Controller
{
    /// <summary>
    /// Turns blobs into Windows 8 touch contacts through TouchInjector, one contact per blob ID.
    /// Each injected frame holds every contact that is down, as Windows expects: the blob that
    /// changed with its down, move or up, the others as unchanged moves.
    /// </summary>
    public class TouchInjectionController : PointerController
    {
        private readonly Dictionary<int, PointerTouchInfo> Contacts = new Dictionary<int, PointerTouchInfo>();

        public TouchInjectionController(IBlobEmitter emitter)
            : base(emitter)
        {
            TouchInjector.InitializeTouchInjection();
        }

        public override void HandleDown(BlobEventArgs args)
        {
            Inject(args, PointerFlags.DOWN | PointerFlags.INRANGE | PointerFlags.INCONTACT);
        }

        public override void HandleMove(BlobEventArgs args)
        {
            Inject(args, PointerFlags.UPDATE | PointerFlags.INRANGE | PointerFlags.INCONTACT);
        }

        public override void HandleUp(BlobEventArgs args)
        {
            Inject(args, PointerFlags.UP);
        }

        /// <summary>
        /// Lifts every contact still down, so none stays stuck when the input mode changes.
        /// </summary>
        public void Reset()
        {
            lock (Contacts)
            {
                foreach (int id in Contacts.Keys.ToList())
                    Contacts[id] = WithFlags(Contacts[id], PointerFlags.UP);
                Flush();
            }
        }

        private void Inject(BlobEventArgs args, PointerFlags flags)
        {
            lock (Contacts)
            {
                foreach (int id in Contacts.Keys.ToList())
                    Contacts[id] = WithFlags(Contacts[id], PointerFlags.UPDATE | PointerFlags.INRANGE | PointerFlags.INCONTACT);

                var contact = new PointerTouchInfo();
                contact.PointerInfo.pointerType = PointerInputType.TOUCH;
                // Windows takes pointer IDs below the 256 contacts InitializeTouchInjection allows.
                contact.PointerInfo.PointerId = (uint)(args.Blob.ID % 256);
                contact.PointerInfo.PtPixelLocation.X = (int)args.Blob.FilteredCenterX;
                contact.PointerInfo.PtPixelLocation.Y = (int)args.Blob.FilteredCenterY;
                Contacts[args.Blob.ID] = WithFlags(contact, flags);
                Flush();
            }
        }

        private static PointerTouchInfo WithFlags(PointerTouchInfo contact, PointerFlags flags)
        {
            contact.PointerInfo.PointerFlags = flags;
            return contact;
        }

        /// <summary>
        /// Injects the frame, then forgets the contacts it lifted.
        /// </summary>
        private void Flush()
        {
            if (Contacts.Count > 0)
                TouchInjector.InjectTouchInput(Contacts.Count, Contacts.Values.ToArray());
            foreach (int id in Contacts.Keys.Where(k => Contacts[k].PointerInfo.PointerFlags == PointerFlags.UP).ToList())
                Contacts.Remove(id);
        }
    }
}
