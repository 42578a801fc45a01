/*
 * OptiRect stores four corner points and a HitAction, and HitTest reports whether a point falls
 * inside the quadrilateral those corners outline. ParseOptiCalibration divides the segment from p1
 * to p2 into rectCount equal steps and builds one rect per step. Each rect is a band of the given
 * width offset along the x axis only, to the right of the line for BoardSide.Right and to the left
 * otherwise. Each rect's bottom corners are copied from the next rect's top corners, so
 * neighbouring rects share an edge with no gap. The method never sets Action, so callers must
 * assign it afterwards.
 */
using System;
using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.UI
{
    public class OptiRect
    {
        private EVector _topRight;
        public TELVAREN.Tools.Maths.EVector TopRight
        {
            get { return _topRight; }
            set { _topRight = value; }
        }

        private EVector _topLeft;
        public TELVAREN.Tools.Maths.EVector TopLeft
        {
            get { return _topLeft; }
            set { _topLeft = value; }
        }

        private EVector _bottomLeft;
        public TELVAREN.Tools.Maths.EVector BottomLeft
        {
            get { return _bottomLeft; }
            set { _bottomLeft = value; }
        }

        private EVector _bottomRight;
        public TELVAREN.Tools.Maths.EVector BottomRight
        {
            get { return _bottomRight; }
            set { _bottomRight = value; }
        }

        private HitAction _action;
        public HitAction Action
        {
            get { return _action; }
            set { _action = value; }
        }

        public OptiRect()
        {

        }
        public OptiRect(EVector topRight, EVector topLeft, EVector bottomLeft, EVector bottomRight, HitAction action)
        {
            this.TopRight = topRight;
            this.TopLeft = topLeft;
            this.BottomRight = bottomRight;
            this.BottomLeft = bottomLeft;
            this.Action = action;
        }


        public bool HitTest(EVector point)
        {
            bool hit = false;

            // Corners go in perimeter order TL, TR, BR, BL so the polygon's edges do not cross
            // each other.
            EVector[] items = new EVector[] {
                this.TopLeft,
                this.TopRight,
                this.BottomRight,
                this.BottomLeft
            };

            if (items.Length > 0)
            {
                hit = GeometryHelper.PointInPolygon(point, items);
            }
            return hit;
        }
        
        /// <summary>
        /// Example: p1=(0,0), p2=(0,30), width=10, rectCount=3, Right gives tops at y=0, 10 and 20,
        /// and each rect spans x 0 to 10. A rectCount of 1 or less skips the loop and gives a
        /// single rect from p1 to p2.
        /// </summary>
        public static IList<OptiRect> ParseOptiCalibration(EVector p1, EVector p2, double width, int rectCount, BoardSide side)
        {
            IList<OptiRect> result = new List<OptiRect>();
            EVector delta = (p2 - p1);

            OptiRect prevItem = new OptiRect();


            // start 
            if (side == BoardSide.Right)
            {
                prevItem.TopLeft = p1.Clone;
                prevItem.TopRight = prevItem.TopLeft + new EVector(width, 0);
            }
            else
            {
                prevItem.TopRight = p1.Clone;
                prevItem.TopLeft = prevItem.TopRight - new EVector(width, 0);
            }

            result.Add(prevItem);

            // middle ones
            for (int i = 1; i < rectCount; i++)
            {
                // The double casts keep i/rectCount from being integer division, which would
                // always give 0.
                double factor = (double)i / (double)rectCount;

                EVector point = p1 + delta * factor;

                OptiRect newItem = new OptiRect();
                if (side == BoardSide.Right)
                {
                    newItem.TopLeft = point;
                    newItem.TopRight = point + new EVector(width, 0);
                }
                else
                {
                    newItem.TopRight = point;
                    newItem.TopLeft = newItem.TopRight - new EVector(width, 0);
                }

                if (prevItem != null)
                {
                    // Copying the new rect's top edge closes the previous rect exactly where the
                    // next one begins.
                    prevItem.BottomLeft = newItem.TopLeft.Clone;
                    prevItem.BottomRight = newItem.TopRight.Clone;
                }

                result.Add(newItem);

                prevItem = newItem;
            }

            // last
            if (prevItem != null)
            {
                // Only the final rect takes its bottom edge from p2, so the stack ends exactly at
                // the segment's end.
                if (side == BoardSide.Right)
                {
                    prevItem.BottomLeft = p2.Clone;
                    prevItem.BottomRight = prevItem.BottomLeft + new EVector(width, 0);
                }
                else
                {
                    prevItem.BottomRight = p2.Clone;
                    prevItem.BottomLeft = prevItem.BottomRight - new EVector(width, 0);
                }
            }

            

            return result;
        }
    }
}
