using System;
using static System.Math;

namespace IL.MatrixCalc
{
    /// <summary>
    /// Extensions for floating-point math type.
    /// https://en.wikipedia.org/wiki/Floating-point_arithmetic
    /// </summary>
    public static class DoubleEx
    {
        /// <summary>
        /// Round off a real number to four significant digits; values very close to zero become zero.
        /// </summary>
        public static double Tune(this double d)
        {
            // Magnitudes below 1e-5 are printed as exactly 0.
            if (System.Math.Abs(d) < 1E-5)
            {
                d = 0;
            }
            else
            {
                d = d.RoundToSignificantDigits(4);
            }
            return d;
        }


        /// <summary>
        /// https://stackoverflow.com/a/374470
        /// </summary>
        public static double RoundToSignificantDigits(this double d, int digits = 4)
        {
            if (d == 0) return 0;

            int n;
            double x = Abs(d);
            // n counts the integer digits of |d|. For |d| below 0.1, n is minus the count of zeros
            // after the point, so these keep their digits as well.
            for (n = 0; x >= 1; n++) { x /= 10; }
            for (; x < 0.1; n--) { x *= 10; }

            // For example, d=123.456 with digits=4 gives n=3 and scale 10, so r=1234.56 rounds to
            // 1235 and the result is 123.5.
            var scale = Math.Pow(10, digits - n);
            var r = d * scale;
            var p1 = r + 0.5;
            var p2 = Math.Ceiling(r);
            if (p1 == p2 && (int)(p2 - 2) % 2 != 0) { p1--; }
            var rp1 = Math.Floor(p1);
            return rp1 / scale;
        }
    }
}
