/*
 * Plain public-field configuration types that a JSON deserializer such as the one in
 * Helpers.GetConfig can fill by name. ControlCase and Simulation inherit Id, the degrees flag, the
 * plot flag and the log level from BaseConfig.
 */
using System;

namespace IL.SQ
{
    public class OutputConfig
    {
        public OutputType outputType;
        public Func<double, double> funcConvert;
        public string format;
        public int index = -1;
        public string title = "Time";
    }

    public class ControlCase : BaseConfig
    {
        public double dt;
        public int N;
        /// <summary>
        /// When positive, NonLinear.Config turns this into the stop rule iteration &gt;
        /// maxIterations.
        /// </summary>
        public int maxIterations;
        public double[] desirableX;
        public double[] diagQ;
        public double[] desirableU;
        public double[] diagZ;
        public double[] xInit;
    }

    public class Simulation : BaseConfig
    {
        public string caseId;
        public string titleSuffix;
        public double[] xInit;

    }

    public class BaseConfig
    {
        public string Id;
        public bool inDegrees;
        public bool isPlotRequired;
        public LogLevels logLevel;
    }
}
