using System;
using TELVAREN.Tools.Maths;

namespace TELVAREN.EyeRIS.Facade.Facades
{
    /// <summary>
    /// The perspective mapping that sends the four corners of one quadrangle to those of another:
    /// u = (a x + b y + c) / (g x + h y + 1), v = (d x + e y + f) / (g x + h y + 1).
    /// </summary>
    internal class Perspective
    {
        private readonly double[] m;

        public Perspective(EVector[] from, EVector[] to)
        {
            // Two equations per corner in the eight unknowns a..h, solved by Gaussian elimination.
            var a = new double[8, 9];
            for (int i = 0; i < 4; i++)
            {
                double x = from[i].X, y = from[i].Y, u = to[i].X, v = to[i].Y;
                double[] rowU = { x, y, 1, 0, 0, 0, -u * x, -u * y, u };
                double[] rowV = { 0, 0, 0, x, y, 1, -v * x, -v * y, v };
                for (int j = 0; j < 9; j++)
                {
                    a[2 * i, j] = rowU[j];
                    a[2 * i + 1, j] = rowV[j];
                }
            }
            for (int col = 0; col < 8; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 8; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                        pivot = r;
                for (int j = 0; j < 9; j++)
                {
                    double t = a[col, j];
                    a[col, j] = a[pivot, j];
                    a[pivot, j] = t;
                }
                for (int r = 0; r < 8; r++)
                {
                    if (r == col)
                        continue;
                    double f = a[r, col] / a[col, col];
                    for (int j = col; j < 9; j++)
                        a[r, j] -= f * a[col, j];
                }
            }
            m = new double[8];
            for (int i = 0; i < 8; i++)
                m[i] = a[i, 8] / a[i, i];
        }

        public EVector Map(EVector p)
        {
            double w = m[6] * p.X + m[7] * p.Y + 1;
            return new EVector((m[0] * p.X + m[1] * p.Y + m[2]) / w, (m[3] * p.X + m[4] * p.Y + m[5]) / w);
        }
    }
}
