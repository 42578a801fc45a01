/*
 * Packs points into a flat int array with two entries per point, so its length is twice the point
 * count and an empty list gives an empty array.
 */
using System;
using System.Collections.Generic;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Helpers
{
    public static class TypeConverter
    {
        /// <summary>
        /// x0, y0, x1, y1, ... rounded to whole pixels.
        /// </summary>
        public static int[] VectorsToOneDimIntArray(IList<EVector> vectors)
        {
            var result = new int[vectors.Count * 2];
            for (int i = 0; i < vectors.Count; i++)
            {
                // Math.Round rounds halves to even by default, so an X of 2.5 becomes 2 and 3.5
                // becomes 4.
                result[2 * i] = (int)Math.Round(vectors[i].X);
                result[2 * i + 1] = (int)Math.Round(vectors[i].Y);
            }
            return result;
        }
    }
}
