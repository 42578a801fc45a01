using System;

namespace TELVAREN.Tools.Maths
{
    public static class Angles
    {
        public static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }
    }
}
