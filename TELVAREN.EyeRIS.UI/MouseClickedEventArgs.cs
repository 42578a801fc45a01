/*
 * Event data holding an integer X and Y pair, both still settable after construction.
 */
namespace TELVAREN.EyeRIS.UI
{
    using System;
    public class MouseClickedEventArgs : EventArgs
    {
        private int x;

        private int y;

        public int X
        {
            get => x;
            set => x = value;
        }

        public int Y
        {
            get => y;
            set => y = value;
        }

        /// <summary>
        /// Stores both values as given, so negative numbers are kept without rejection.
        /// </summary>
        public MouseClickedEventArgs(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
