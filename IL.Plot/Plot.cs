/*
 * Writes chosen columns of a list of vectors into a Python script that imports a Plot module, then
 * runs it with an interpreter named by the PYTHON environment variable or the "Python" app
 * setting. Draw takes the columns, optionally converts them, writes the rows through ToPyArray,
 * adds curve names and a plot call, and waits for the interpreter to exit. With no interpreter
 * set, it prints a warning once per process and returns null. Combine joins two row lists side by
 * side.
 */
using IL.MatrixCalc;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace IL.Plot
{
    public class Plot
    {
        public static readonly string Nl = Environment.NewLine;
        /// <summary>
        /// Static, so it is shared by all instances and the missing-Python warning prints only once
        /// per process.
        /// </summary>
        static int _messageCount;

        public Process Draw(
            IList<Vector> data,
            int[] indices, string[] curveNames,
            string path,
            string title,
            string xlabel,
            string ylabel,
            double dt,
            string id,
            Func<double, double>[] convert = null)
        {
            // --- save data in python code
            var fn = "Program" + id + ".py";
            if (File.Exists(fn)) File.Delete(fn);

            #region create data

            var selected = new List<Vector>();
            for (int i = 0; i < data.Count; i++)
            {
                var v = new Vector(indices.Length, 0);
                var ind = 0;
                foreach (var j in indices)
                {
                    // convert is matched by position in indices, not by source column: with
                    // indices {3,5} and a one-element convert, only column 3 is converted.
                    v[ind] = convert != null && convert.Length > ind ? convert[ind](data[i][j]) : data[i][j];
                    ind++;
                }
                selected.Add(v);
            }
            var sb = new StringBuilder("import Plot as pt" + Nl);
            sb.Append(selected.ToPyArray("data"));

            //curveNames
            sb.Append("curveNames = [");
            for (int i = 0; i < curveNames.Length; i++)
            {
                sb.Append("\"" + curveNames[i] + "\"");
                if (i + 1 < curveNames.Length) sb.Append(",");
            }
            sb.Append("]" + Nl);
            // The row width comes from the first row, so First throws on empty data. Invariant
            // culture makes dt print with a dot, which Python can read.
            sb.Append(string.Format(
                CultureInfo.InvariantCulture,
                "pt.Plot.Plot(data, curveNames, {0}, {1}, path = \"{2}_{3}.png\", title = \"{4}\", xlabel = \"{5}\", ylabel = \"{6}\"){7}",
                selected.First().Dimension1,
                dt,
                path,
                id,
                title,
                xlabel,
                ylabel,
                Nl));

            #endregion

            // Every backslash becomes a forward slash, including those in paths and titles, so
            // Windows paths stay valid inside Python string literals.
            File.WriteAllText(fn, sb.ToString().Replace("\\", "/"));

            // --- run python code

            var pythonPath = Environment.GetEnvironmentVariable("PYTHON");
            if (string.IsNullOrEmpty(pythonPath)) pythonPath = ConfigurationManager.AppSettings.Get("Python");
            Process p = null;
            if (!string.IsNullOrEmpty(pythonPath))
            {
                p = Process.Start(pythonPath, "\"" + fn + "\"");
                // Polls every 100 ms until exit, so the returned Process has always finished.
                while (!p.WaitForExit(100)) { }
            }
            else if (_messageCount == 0)
            {
                _messageCount++;
                // The old colours are saved and restored so the yellow-on-black warning doesn't
                // change later console output.
                var foreground = Console.ForegroundColor;
                var background = Console.BackgroundColor;
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.BackgroundColor = ConsoleColor.Black;
                Console.WriteLine(Nl + Nl + "=> Warning. Plots can't be drawn since Python is either not installed or the path to \"python.exe\" is not set." +
                    Nl + "Absolute path to \"python.exe\" should be set either as environment variable PYTHON or in \"App.config\" in proprty \"Python\"." + Nl);
                Console.ForegroundColor = foreground;
                Console.BackgroundColor = background;
            }

            return p;
        }


        /// <summary>
        /// Row i of the result is v1[i] followed by v2[i]; for example, [1,2] and [3] give [1,2,3].
        /// v2 needs at least v1.Count rows, and any extra rows are ignored.
        /// </summary>
        public static List<Vector> Combine(IList<Vector> v1, IList<Vector> v2)
        {
            var v = new List<Vector>();
            for (int i = 0; i < v1.Count; i++)
            {
                var c = new Vector(v1[i].Dimension1 + v2[i].Dimension1, 0);
                for (int j = 0; j < c.Dimension1; j++)
                {
                    c[j] = j < v1[i].Dimension1 ? v1[i][j] : v2[i][j - v1[i].Dimension1];
                }
                v.Add(c);
            }
            return v;
        }

    }
}
