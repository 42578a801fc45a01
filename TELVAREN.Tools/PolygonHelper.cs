/*
 * Translates a polygon so its smallest X and smallest Y become zero. It returns new vectors and
 * leaves the input list unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using TELVAREN.Tools.Maths;

namespace TELVAREN.Tools
{
    public class PolygonHelper
    {
        public static List<EVector> Normalize(List<EVector> poly)
        {
            List<EVector> result = new List<EVector>();
            // Min throws on an empty list.
            double minX = poly.Min(k => k.X);
            double minY = poly.Min(k => k.Y);

            foreach (EVector t in poly)
            {
                result.Add(new EVector(t.X - minX, t.Y - minY));
            }

            return result;
        }
    }
}
