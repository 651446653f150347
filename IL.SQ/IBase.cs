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
    public interface IBase
    {
        /// <summary>
        /// Identifies this system instance; the Plots overload says it uses Id when producing
        /// plots.
        /// </summary>
        string Id { get; set; }

        string RootOutputDir { get; }

        /// <summary>
        /// N, the number of steps; inputs are indexed k = 0..N-1, states x[0]..x[N].
        /// </summary>
        int NumberOfSteps { get; }

        double TimeInterval { get; }

        /// <summary>
        /// x[0]; the Simulate overloads that take xInit fall back to a framework-chosen initial
        /// state when it is null.
        /// </summary>
        Vector InitialState { get; }

        /// <summary>
        /// One input vector m[k] of dimension p per step, k = 0..N-1.
        /// </summary>
        IList<Vector> OpenLoopInput { get; }

        /// <summary>
        /// The state trajectory; by the equations it holds x[0] through x[N], one more entry than
        /// the inputs.
        /// </summary>
        IList<Vector> State { get; }

        /// <summary>
        /// x'[k] = A[k] x[k] + B[k] m[k]    for k = 0..N-1
        /// x[0] is the initial state
        /// </summary>
        IList<Vector> Simulate(string titleSuffix, IList<OutputConfig> lstOutputConfig, Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null);

        /// <summary>
        /// This method simulates the behavior of system 
        ///     x'[k] = A[k] x[k] + B[k] m[k]    for k = 0..N-1
        /// Given in the constructor, with feedback control m[k] = c + F[k] (x[k] - X[k]) = control + feedback x[k]
        /// where    c        is the given control or open-loop input
        ///          F[k]     is the given feedback
        ///          X[k]     is the state defined in the framework's demonstration
        ///          
        /// For convenience, one may aslo view the formula in the following form
        ///     m[k] = feedback x[k] + d[k]   where d[k] = c - F[k] X[k]
        /// 
        /// x[0] is the initial state
        /// </summary>
        IList<Vector> Simulate(string titleSuffix
                        , IList<OutputConfig> lstOutputConfig
                        , Vector control    // these are the constant control and constant feedback matrix for all time interval
                        , Matrix feedback
                        , Vector xInit = null
                        , Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null);

        /// <summary>
        /// x'[k] = A[k] x[k] + B[k] m[k]    for k = 0..N-1
        /// m[k] = control[k] + feedback x[k]  for k = 0..N-1
        /// Give all k values in the control list, and x[0] is the initial condition
        /// </summary>
        IList<Vector> Simulate(string titleSuffix
                        , IList<OutputConfig> lstOutputConfig
                        , IList<Vector> control    // a list of open-loop control values for each time interval
                        , Matrix feedback          // a constant feedback matrix for all time interval
                        , Vector xInit = null
                        , Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null);

        /// <summary>
        /// x'[k] = A[k] x[k] + B[k] m[k]    for k = 0..N-1
        /// m[k] = control[k] + feedback[k] x[k]  for k = 0..N-1
        /// Give all or part of k values in the two lists (in the second f except the first), and x[0] is the initial condition
        /// </summary>
        IList<Vector> Simulate(string titleSuffix
                        , IList<OutputConfig> lstOutputConfig
                        , IList<Vector> control = null          // u[k]  If it is null, set control[k] = 0 for all k
                        , IList<Matrix> feedback = null         // F[k]  If it is null, set control[k] = c + X[k]
                        , Vector xinit = null                   // x[0]  If it is null, set it as the state demanded in demo of this framework
                        , Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null);

        /// <summary>
        /// The formulae are
        ///         x'[t] = A[k] x[k] + B[k] m[k] for k = 0..N-1
        ///         x[0] = The Initial state; x[N] is the end of the last step state;
        /// Given vectors m[k] and x[k] for a particular k, this method calculates and returns x[k+1]
        /// A's  dimension is n*n;   B's  dimension is n*p,    n is the dimension of x, p is the dimension of m;
        /// </summary>
        Vector CalculateStateAtNextStep(int k, Vector m, Vector x);

        /// <summary>
        /// Resets stored inputs and states, so a following Simulate or Output2Csv does not mix
        /// runs.
        /// </summary>
        void ClearControlAndState();

        /// <summary>
        /// Returns this instance so calls can be chained, as with Plots and FeedbackAnalysis.
        /// </summary>
        IBase Output2Csv(string nameSuffix
                                    , string operationName
                                    , IList<OutputConfig> lstOutputConfig = null
                                    , IList<Vector> lstm = null
                                    , IList<Vector> lstx = null);

        /// <summary>
        /// Overload without a name suffix; null lists presumably mean the stored inputs and states
        /// are written.
        /// </summary>
        IBase Output2Csv(string operationName
                                , IList<OutputConfig> lstOutputConfig = null
                                , IList<Vector> lstm = null
                                , IList<Vector> lstx = null);

        /// <summary>
        ///  Output plot with provided plot method (plotx) and this.Id
        /// </summary>
        /// <param name="actionPlot">Method used for ploting</param>
        IBase Plots(Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot,
                        string                         act,
                        bool                           isWithControl = false);

        /// <summary>
        /// Returns this instance to allow chaining after a simulation or optimization run.
        /// </summary>
        IBase FeedbackAnalysis(string operationName);
    }
}
