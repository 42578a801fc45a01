using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade
{
    public static class CalibrationPointsHelper
    {
        /// <summary>
        /// An h x v grid of new points, evenly spaced from marginXLeft to width - marginXRight and
        /// from marginY to height - marginY (all in pixels), moved by shiftX, shiftY. The points
        /// go column by column, each from top to bottom, so index = column * v + row.
        /// </summary>
        public static IList<EVector> CalcVerticesNormal(int h, int v, double marginXLeft, double marginXRight, double marginY, double shiftX, double shiftY, double width, double height)
        {
            double stepX = h > 1 ? (width - marginXLeft - marginXRight) / (h - 1) : 0;
            double stepY = v > 1 ? (height - 2 * marginY) / (v - 1) : 0;
            var points = new List<EVector>();
            for (int col = 0; col < h; col++)
                for (int row = 0; row < v; row++)
                    points.Add(new EVector(shiftX + marginXLeft + col * stepX, shiftY + marginY + row * stepY));
            return points;
        }
    }
}
