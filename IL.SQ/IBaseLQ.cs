using IL.MatrixCalc;
using System;
using System.Collections.Generic;

namespace IL.SQ
{
    /// <summary>
    /// The System of Dynamic Equations  is:   x'[k] = A[k] x[k] + B[k] m[k]    for k = 0, 1, ..., N-1
    ///                                        x[0] = The Initial state;
    /// A's  dimension is n*n;   B's  dimension is n*p,    n is the dimension of x, p is the dimension of m;
    /// </summary>
    public interface IBaseLQ: IBase
    {
        /// <summary>
        /// One feedback matrix F[k] of size p*n per step; the optional converter maps each element,
        /// e.g. for rounding.
        /// </summary>
        IList<Matrix> GetFeedback(Func<double, double> converter = null);

        /// <summary>
        /// Inputs m[k] produced when the computed feedback is applied, one per step; converter is
        /// applied elementwise.
        /// </summary>
        IList<Vector> GetCloseLoopInputs(Func<double, double> converter = null);

        /// <summary>
        /// Returns the base interface so the result can be chained into Simulate, Output2Csv or
        /// Plots.
        /// </summary>
        IBase RunOptimization();

        double Cost { get; }

        /// <summary>
        /// When true, ConstInputFor1stIteration seeds every step of the first iteration instead of
        /// a per-step list.
        /// </summary>
        bool IsConstInputFor1stIteration { get; }

        bool IsConstFeedbackFor1stIteration { get; }

        Vector ConstInputFor1stIteration { get; }

        Matrix ConstFeedbackFor1stIteration { get; }

        LogLevels LogLevel { get; set; }

        /// <summary>
        /// Controls whether plotting is performed during runs.
        /// </summary>
        bool IsPlotRequired { get; set; }
    }
}
