/*
 * Stores a rectangle as X, Y, Width and Height, and exposes Size and Position as computed views
 * over those four values.
 */
using System.Drawing;
using TELVAREN.Tools.Maths;

namespace TELVAREN.Tools
{
    public class ERectangle
    {
        public ERectangle(EVector position, ESize size)
        {
            Position = position;
            Size = size;
        }

        public ERectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Leaves X, Y, Width and Height at zero.
        /// </summary>
        public ERectangle()
        {
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        /// <summary>
        /// The getter builds a new ESize on each call, so editing the returned object does not
        /// resize the rectangle. The setter copies the values in, so later changes to the passed
        /// ESize are not seen.
        /// </summary>
        public ESize Size
        {
            get
            {
                return new ESize(Width, Height);
            }
            set
            {
                Width = value.Width;
                Height = value.Height;
            }
        }

        /// <summary>
        /// Works like Size: it reads into a fresh EVector and copies in on set.
        /// </summary>
        public EVector Position
        {
            get
            {
                return new EVector(X, Y);
            }
            set
            {
                X = value.X;
                Y = value.Y;
            }
        }
    }   
}
