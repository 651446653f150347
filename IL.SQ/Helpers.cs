/*
 * Static numeric and file helpers used by model code, with one shared switch. IsAccurateSinCos is
 * a global flag that turns C and S from true cosine and sine into the small-angle forms 1 and x
 * for every caller at once. GetConfig finds a JSON file through two application settings and
 * deserializes it into the requested type. The instance part owns a list of processes and kills
 * them on Dispose.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Collections.Generic;
using IL.MatrixCalc;
using System.IO;


namespace IL.SQ
{
    public class Helpers: IDisposable
    {
        /// <summary>
        /// Returns its argument minus one, e.g. 3 gives 2.
        /// </summary>
        public static int _(int i)
        {
            return i - 1;
        }

        /// <summary>
        /// With IsAccurateSinCos false this returns 1 for any x, so results shift for every caller
        /// once the static flag changes.
        /// </summary>
        public static double C(double x)
        {
            return IsAccurateSinCos ? Math.Cos(x) : 1;
        }

        public static double S(double x)
        {
            return IsAccurateSinCos ? Math.Sin(x) : x;
        }

        public static double Sq(double x)
        {
            return x * x;
        }

        public static double Sqrt(double x)
        {
            return Math.Sqrt(x);
        }

        public static double Abs(double x)
        {
            return Math.Abs(x);
        }

        public static double Cube(double x)
        {
            return x * Sq(x);
        }


        /// <summary>
        /// Each entry returns 0, so any cell the caller does not replace adds a zero partial
        /// derivative. The delegates take control first and state second.
        /// </summary>
        public static CalcDelegate[,] InitGradients(int dimensionX, int dimensionU)
        {
            var rslt = new CalcDelegate[dimensionX, dimensionU];
            for (int i = 0; i < dimensionX; i++)
            {
                for (int j = 0; j < dimensionU; j++)
                {
                    rslt[i, j] = delegate (in Vector u, in Vector x) { return 0; };
                }
            }

            return rslt;
        }

        /// <summary>
        /// Get Full path to directory or create new one at path if it doesn't exist
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetDir(string path)
        {
            // An existing path comes back exactly as given; only a newly created directory yields
            // its full path.
            return Directory.Exists(path) ? path : Directory.CreateDirectory(path)?.FullName;
        }

        public static void DeleteDir(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        private const string ConfigFilePathDefault = "ControlCases.json";

        /// <summary>
        /// One setting's value names a second setting, whose value is the file path. An empty or
        /// null path falls back to ControlCases.json. Any read or parse failure is rethrown with
        /// the path and the original as inner exception.
        /// </summary>
        public static T GetConfig<T>()
        {
            NameValueCollection appSettings = ConfigurationManager.AppSettings;
            var strConfigFileSelector = appSettings.Get("ConfigFileSelector");
            var strPath = appSettings.Get(strConfigFileSelector);
            if (strPath.IsNullOrEmpty())
            {
                strPath = ConfigFilePathDefault;
            }

            try
            {
                var str = File.ReadAllText(strPath);
                return JsonConvert.DeserializeObject<T>(str);
            }
            catch (Exception e)
            {
                throw new Exception($"Wrong or not exists configuration file {strPath}", e);
            }
        }


        public IList<Process> GraphicProcesses { get; protected set; } =new List<Process>();

        public void Dispose()
        {
            // Null entries are skipped.
            foreach (var process in GraphicProcesses)
            {
                process?.Kill();
            }
        }


        public static bool IsAccurateSinCos { get; set; } = true;
    }
}
