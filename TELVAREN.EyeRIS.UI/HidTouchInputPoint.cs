/*
 * Holds one held-back touch sample, its position and blob ID, for HidTouchMouseController to
 * replay.
 */
namespace TELVAREN.EyeRIS.UI
{
    public class HidTouchInputPoint
    {
        public double posX;
        public double posY;

        public int id;

        public HidTouchInputPoint(double posX, double posY, int id)
        {
            this.posX = posX;
            this.posY = posY;
            this.id = id;
        }
    }
}
