/*
 * Turns a list of vectors into a Python assignment of a list of lists, with one row per line. For
 * example, rows [1,2] and [3,4] with the name "data" give "data = [", "[1,2],", "[3,4]", "]".
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using IL.MatrixCalc;

namespace IL.Plot
{
    public static class PlotEx
    {
        public static string ToPyArray(this IList<Vector> lstV, string varName)
        {
            var sb = new StringBuilder(varName + " = [" + Plot.Nl);
            for (int i = 0; i < lstV.Count; i++)
            {
                var v = lstV[i];
                sb.Append("[");
                for (int j = 0; j < v.Dimension1; j++)
                {
                    // Invariant culture keeps a dot as the decimal mark, so the values stay valid
                    // Python numbers whatever the locale.
                    sb.Append(string.Format(CultureInfo.InvariantCulture, "{0}", v[j]));
                    if (j + 1 < v.Dimension1) sb.Append(",");
                }
                sb.Append("]");
                if (i + 1 < lstV.Count) sb.Append(",");
                sb.Append(Plot.Nl);
            }
            sb.Append("]" + Plot.Nl);
            return sb.ToString();
        }
    }
}
