/*
 * Holds an axis-aligned ellipse as a center and two radii, and derives its area and an
 * intersection test against another ellipse. The test has two modes. The quick mode compares only
 * center distance with the radii. The full mode samples this ellipse's outline and checks the
 * points with GeometryHelper.PointInEllipse.
 */
using System;
using TELVAREN.Tools.Maths;

namespace TELVAREN.Tools
{
    public class EEllipse
    {
        public EEllipse(EVector center, double radiusX, double radiusY)
        {
            Center = center;
            RadiusX = radiusX;
            RadiusY = radiusY;
        }

        public double Area
        {
            get
            {
                return Math.PI * RadiusX * RadiusY;
            }
        }

        public EVector Center { get; set; }

        public double RadiusX { get; set; }

        public double RadiusY { get; set; }

        public bool IntersectsWith(EEllipse ell, bool quick)
        {
            if (quick)
            {
                // Quick mode treats each ellipse as a circle of its X radius, so RadiusY plays no
                // part here.
                double distance = (Center - ell.Center).Length;
                if (distance <= RadiusX + ell.RadiusX)
                {
                    return true;
                }
                return false;
            }

            // This samples 180 outline points, two degrees apart. If none lies inside the other
            // ellipse, the final center test catches the other ellipse lying wholly inside this
            // one.
            for (int i = 0; i < 360; i += 2)
            {
                EVector t = new EVector(Math.Cos(Angles.ToRadians(i)) * RadiusX + Center.X, Math.Sin(Angles.ToRadians(i)) * RadiusY + Center.Y);
                if (GeometryHelper.PointInEllipse(t, ell.Center, ell.RadiusX, ell.RadiusY))
                {
                    return true;
                }
            }

            return GeometryHelper.PointInEllipse(ell.Center, Center, RadiusX, RadiusY);
        }

        public override string ToString()
        {
            return Center + " RX: " + RadiusX + " RY: " + RadiusY;
        }
    }
}
