/*
 * Represents a four-cornered shape with named corners, and derives area, tilt angle, bounds, point
 * containment, and rotated or shifted copies from them. Corners can be set directly, through
 * Points, or by Parse. Parse labels an unordered list of four points by their X and Y, relabels
 * once when the top edge is longer than the left, then flips rows or columns into place. Points,
 * Area, Bounds and Contains all read the corners in the order TopLeft, TopRight, BottomRight,
 * BottomLeft. Rotate and Normalize return copies, while _Rotate acts on the current corners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELVAREN.Tools.Maths;

namespace TELVAREN.Tools
{
    public class Quad
    {
        public Quad(EVector topLeft, EVector topRight, EVector bottomRight, EVector bottomLeft)
        {
            TopLeft = topLeft;
            TopRight = topRight;
            BottomRight = bottomRight;
            BottomLeft = bottomLeft;
        }

        public Quad(List<EVector> list)
        {
            Parse(list);
        }

        public Quad()
        {
        }

        public EVector TopLeft { get; set; }

        public EVector TopRight { get; set; }

        public EVector BottomLeft { get; set; }

        public EVector BottomRight { get; set; }

        /// <summary>
        /// The getter builds a fresh list in corner order. The setter reads the same order, ignores
        /// lists of fewer than four items and ignores any items past the fourth.
        /// </summary>
        public List<EVector> Points
        {
            get
            {
                return new List<EVector>() { TopLeft, TopRight, BottomRight, BottomLeft };
            }
            set
            {
                if (value.Count > 3)
                {
                    TopLeft = value[0];
                    TopRight = value[1];
                    BottomRight = value[2];
                    BottomLeft = value[3];
                }
            }
        }

        /// <summary>
        /// Builds a new Quad from each corner's Clone, so reassigning corners on the copy leaves
        /// this one untouched.
        /// </summary>
        public Quad Clone
        {
            get
            {
                return new Quad(TopLeft.Clone, TopRight.Clone, BottomRight.Clone, BottomLeft.Clone);
            }
        }

        /// <summary>
        /// Any count other than four leaves the corners as they were, which is null on a freshly
        /// built Quad.
        /// </summary>
        public void Parse(List<EVector> list)
        {
            if (list.Count == 4)
            {
                // Each corner is taken from the two points with the lowest or highest X, picking
                // the lower or higher Y of that pair. For (0,0),(4,1),(5,3),(1,2) this gives
                // TopLeft (0,0), TopRight (4,1), BottomLeft (1,2) and BottomRight (5,3).
                TopLeft = list.OrderBy(k => k.X).Take(2).OrderBy(k => k.Y).Take(1).First();
                TopRight = list.OrderByDescending(k => k.X).Take(2).OrderBy(k => k.Y).Take(1).First();
                BottomLeft = list.OrderBy(k => k.X).Take(2).OrderByDescending(k => k.Y).Take(1).First();
                BottomRight = list.OrderByDescending(k => k.X).Take(2).OrderByDescending(k => k.Y).Take(1).First();

                // In that example the top length, about 4.12, exceeds the left length, about 2.24,
                // so ShiftLeft runs. The flips then end at TopLeft (0,0), TopRight (1,2),
                // BottomRight (5,3) and BottomLeft (4,1).
                if ((TopLeft - TopRight).Length > (TopLeft - BottomLeft).Length)
                {
                    ShiftLeft();
                }

                TryFlipLeftRight();
                TryFlipTopBottom();
            } 
        }

        /// <summary>
        /// Moves every label one step back along the corner order, so the old top edge becomes the
        /// left edge. Values are held in locals first because each assignment overwrites a property
        /// that is still to be read.
        /// </summary>
        private void ShiftLeft()
        {
            EVector topLeft = TopLeft.Clone;
            EVector topRight = TopRight.Clone;
            EVector bottomLeft = BottomLeft.Clone;
            EVector bottomRight = BottomRight.Clone;

            TopLeft = topRight;
            TopRight = bottomRight;
            BottomRight = bottomLeft;
            BottomLeft = topLeft;
        }

        /// <summary>
        /// Swaps the whole top and bottom rows when TopLeft has a larger Y than BottomLeft, so each
        /// edge keeps its pair of points.
        /// </summary>
        private void TryFlipTopBottom()
        {
            if (TopLeft.Y > BottomLeft.Y)
            {
                EVector topLeft = TopLeft;
                TopLeft = BottomLeft;
                BottomLeft = topLeft;
                EVector topRight = TopRight;
                TopRight = BottomRight;
                BottomRight = topRight;
            }
        }

        /// <summary>
        /// Swaps the whole left and right columns when TopLeft has a larger X than TopRight.
        /// </summary>
        private void TryFlipLeftRight()
        {
            if (TopLeft.X > TopRight.X)
            {
                EVector topLeft = TopLeft;
                TopLeft = TopRight;
                TopRight = topLeft;

                EVector bottomLeft = BottomLeft;
                BottomLeft = BottomRight;
                BottomRight = bottomLeft;
            }
        }

        public double Area
        {
            get
            {
                List<EVector> points = Points;
                // This is the trapezoid form of the shoelace formula over the corners in Points
                // order, made positive by Abs. A unit square (0,0),(1,0),(1,1),(0,1) sums to -2,
                // which gives 1.
                return Math.Abs(points.Select((EVector p, int i) => (points[(i + 1) % points.Count].X - p.X) * (points[(i + 1) % points.Count].Y + p.Y)).Sum() / 2);
            }
        }

        public double Angle
        {
            get
            {
                // Values above 90 become 180 minus the value, so the tilt is measured against the
                // X axis whichever way the top edge points.
                double angle = Math.Abs((TopRight - TopLeft).AngleBetween(new EVector(1, 0)));
                if (angle > 90)
                {
                    angle = 180 - angle;
                }

                // The tilt is made negative when the top edge runs toward lower Y.
                if ((TopRight - TopLeft).Y < 0)
                {
                    angle = -angle;
                }

                return angle;
            }
        }

        /// <summary>
        /// Calls each corner's own _Rotate on the current corner objects instead of building a copy
        /// as Rotate does.
        /// </summary>
        public void _Rotate(double angle, EVector center)
        {
            TopLeft._Rotate(angle, center);
            TopRight._Rotate(angle, center);
            BottomLeft._Rotate(angle, center);
            BottomRight._Rotate(angle, center);
        }

        public Quad Rotate(double angle, EVector center)
        {
            Quad q = Clone;
            // Each corner is shifted so that center becomes the origin, rotated there, then
            // shifted back.
            q.TopLeft = (q.TopLeft - center).Rotate(angle) + center;
            q.TopRight = (q.TopRight - center).Rotate(angle) + center;
            q.BottomLeft = (q.BottomLeft - center).Rotate(angle) + center;
            q.BottomRight = (q.BottomRight - center).Rotate(angle) + center;
            return q;
        }

        public ERectangle Bounds
        {
            get
            {
                List<EVector> points = Points;
                // Min and max start at the first corner, so coinciding corners yield a zero-size
                // rectangle. Corners (1,5),(4,2),(3,7),(0,4) give X 0, Y 2, width 4 and height 5.
                double minX = points[0].X;
                double minY = points[0].Y;
                double maxX = points[0].X;
                double maxY = points[0].Y;

                foreach (EVector t in points)
                {
                    if (t.X < minX) minX = t.X;
                    if (t.Y < minY) minY = t.Y;

                    if (t.X > maxX) maxX = t.X;
                    if (t.Y > maxY) maxY = t.Y;
                }

                return new ERectangle(minX, minY, maxX - minX, maxY - minY);
            }
        }

        public Quad Normalize()
        {
            Quad q = this.Clone;
            // Shifts the copy so its smallest corner X and smallest corner Y become zero.
            q.Points = PolygonHelper.Normalize(q.Points);
            return q;
        }

        public bool Contains(EVector point)
        {
            // Corners are passed in Points order, so the polygon runs TopLeft, TopRight,
            // BottomRight, BottomLeft.
            return GeometryHelper.PointInPolygon(point, Points.ToArray());
        }

        public override string ToString()
        {
            return "Top Left: " + TopLeft + " Top Right: " + TopRight + " Bottom Left: " + BottomLeft + " Bottom Right: " + BottomRight;
        }
    }
}
