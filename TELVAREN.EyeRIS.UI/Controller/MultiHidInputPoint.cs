/*
 * Holds one held-back HID event (its blob ID, position, input type, alt flag and action) so
 * MultiHidController can replay it later in the order received.
 */
using TELVAREN.EyeRIS.Facade;
using VirtualHID;

namespace TELVAREN.EyeRIS.UI.Controller
{
    public class MultiHidInputPoint
    {
        public int id;
        public double x;
        public double y;
        public InputType type;
        public bool alt;
        public BlobAction action;

        public MultiHidInputPoint(int id, double x, double y, InputType type, bool alt, BlobAction action)
        {
            this.id = id;
            this.x = x;
            this.y = y;
            this.type = type;
            this.alt = alt;
            this.action = action;
        }
    }
}
