/*
 * Extension helpers on double, string and sequences, converting between radians and degrees and
 * testing for NaN or null-or-empty by wrapping the framework checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IL.MatrixCalc
{
    public static class HelperEx
    {
        public static double ToDegrees(this double rad)
        {
            return rad * 180.0 / Math.PI;
        }

        public static double ToRadians(this double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        public static bool IsNaN(this double d)
        {
            return double.IsNaN(d);
        }

        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> lst)
        {
            // Count() walks the whole sequence unless it is a collection, so a lazy sequence is
            // enumerated here.
            return lst == null || lst.Count() == 0;
        }
    }
}
