using System;

namespace TELVAREN.Tools.Maths
{
    /// <summary>
    /// A mutable 2D point or vector. The operators and Sub return new vectors; only _Rotate and
    /// the X and Y setters change the receiver. Angles are in degrees.
    /// </summary>
    public class EVector
    {
        public EVector()
        {
        }

        public EVector(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public EVector Clone
        {
            get { return new EVector(X, Y); }
        }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y); }
        }

        public EVector Sub(EVector v)
        {
            return this - v;
        }

        /// <summary>
        /// The signed angle from this vector to v, in degrees, between -180 and 180.
        /// </summary>
        public double AngleBetween(EVector v)
        {
            double angle = (Math.Atan2(v.Y, v.X) - Math.Atan2(Y, X)) * 180.0 / Math.PI;
            if (angle > 180) angle -= 360;
            if (angle <= -180) angle += 360;
            return angle;
        }

        /// <summary>
        /// A copy rotated about the origin.
        /// </summary>
        public EVector Rotate(double angle)
        {
            double rad = Angles.ToRadians(angle);
            return new EVector(X * Math.Cos(rad) - Y * Math.Sin(rad), X * Math.Sin(rad) + Y * Math.Cos(rad));
        }

        /// <summary>
        /// Rotates this vector in place about center.
        /// </summary>
        public void _Rotate(double angle, EVector center)
        {
            EVector r = (this - center).Rotate(angle) + center;
            X = r.X;
            Y = r.Y;
        }

        public static EVector operator +(EVector a, EVector b)
        {
            return new EVector(a.X + b.X, a.Y + b.Y);
        }

        public static EVector operator -(EVector a, EVector b)
        {
            return new EVector(a.X - b.X, a.Y - b.Y);
        }

        public static EVector operator *(EVector a, double f)
        {
            return new EVector(a.X * f, a.Y * f);
        }

        public static EVector operator *(EVector a, EVector b)
        {
            return new EVector(a.X * b.X, a.Y * b.Y);
        }

        public static EVector operator /(EVector a, EVector b)
        {
            return new EVector(a.X / b.X, a.Y / b.Y);
        }

        public override string ToString()
        {
            return "(" + X + ", " + Y + ")";
        }
    }
}
