/*
 * Solves a finite-horizon discrete-time linear-quadratic tracking problem and writes its results
 * to disk. A backward pass over the steps builds a feedback matrix L and a closed-loop input c per
 * step from the weights Q and Z and the targets r and u. A forward pass then applies the control m
 * = c − L·x and propagates x(k+1) = F·x + H·m from the initial state. The backward pass reads the
 * states and open-loop controls left by the constructor or by the previous forward pass, so the
 * two passes share the State and OpenLoopInput lists and must run in that order. Virtual per-step
 * hooks let derived classes vary models, targets and weights, and the simulation, CSV, log and
 * plot routines reuse the stored feedback.
 */
using IL.MatrixCalc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using static IL.MatrixCalc.HelperEx;
using static System.Console;
using static System.Diagnostics.Debug;
using static System.IO.File;
using static System.IO.Path;
using static System.Math;

namespace IL.SQ
{
    public class Base : IBaseLQExt
    {
        public static readonly string Nl = Environment.NewLine;
        /// <summary>
        /// Absolute output root shared by every instance; it is set once in the static constructor
        /// and exposed through RootOutputDir.
        /// </summary>
        private static readonly string rootOutputDir;

        protected double dt;    // Interval of time
        protected int N;        // the number of samples
        protected Matrix A;     // model A
        protected Matrix B;     // model B   
        protected Matrix Q;     // Q, weights of state vector
        protected Matrix Z;     // Z, weight of control vector
        protected Vector r;     // r, desirable state
        protected Vector u;     // u, desirable control 
        /// <summary>
        /// InverseRun fills this list in backward order: entry 0 holds step N−1 and entry N−k−1
        /// holds step k, so every reader maps a step index through N−k−1.
        /// </summary>
        IList<InputAndFeedback> inputAndFeedback;  // inputAndFeedback to G^x(0) and G^m(0) matrix at each step
        protected int dimensionX;   // number of components in x
        protected int dimensionM;   // number of components in m
        protected Vector xInit; // initial condition
        /// <summary>
        /// F and H start as the discretisation of A and B over dt. Both passes reassign them from
        /// GetDiscreteMatricesAtStep, so after a run they hold the matrices of the last step
        /// visited.
        /// </summary>
        Matrix F;   // discrete transfer state matrix
        Matrix H;   // discrete transfer control matrix

        public LogLevels LogLevel { get; set; } = LogLevels.Short;

        public IList<Vector> OpenLoopInput { get; protected set; } = new List<Vector>();
        public IList<Vector> State { get; protected set; } = new List<Vector>();

        public string Id { get; set; } = string.Empty;
        public bool IsPlotRequired { get; set; }

        public double TimeInterval => dt;
        public int NumberOfSteps => N;
        public Matrix TransferStateMatrix => A;
        public Matrix TransferControlMatrix => B;
        public Matrix WeightsStateMatrix => Q;
        public Matrix WeightsControlMatrix => Z;
        public Vector DesirableStateVector => r;
        public Vector DesirableControlVector => u;
        public Vector InitialState => xInit;

        public double Cost { get; protected set; }    // total cost
        public bool IsConstInputFor1stIteration { get; protected set; }
        public bool IsConstFeedbackFor1stIteration { get; protected set; }
        public Vector ConstInputFor1stIteration { get; protected set; }
        public Matrix ConstFeedbackFor1stIteration { get; protected set; }

        /// <summary>
        /// Runs once, before Base is first used. It takes RootOutputDir from the app settings and
        /// falls back to ControlNetOutput when that setting is missing or empty. It then makes the
        /// path absolute under the current directory and passes it through Helpers.DeleteDir and
        /// Helpers.GetDir before storing it.
        /// </summary>
        static Base()
        {
            rootOutputDir = "ControlNetOutput";
            string dir = ConfigurationManager.AppSettings.Get("RootOutputDir");
            if (dir.IsNullOrEmpty())
                dir = rootOutputDir;

            rootOutputDir = Path.Combine(Directory.GetCurrentDirectory(), dir);
            Helpers.DeleteDir(rootOutputDir);
            rootOutputDir = Helpers.GetDir(rootOutputDir);
        }

        #region Ctors
        /// <summary>
        /// Tracks zero targets, because r and u become zero vectors in the chained constructor.
        /// </summary>
        public Base(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector xInit, double dt, int N) : this(A: A, B: B, Q: Q, Z: Z, r: null, u: null, xInit: xInit, dt: dt, N: N)
        {
        }

        /// <summary>
        /// The chained constructor runs first, so dimensionX and dimensionM are already set when
        /// the zero defaults for r and u are sized. The control dimension is B's column count.
        /// </summary>
        public Base(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector r, Vector u, Vector xInit, double dt, int N) : this(xInit, uDimension: B.Dimension2, dt, N)
        {
            this.A = A;
            this.B = B;
            this.Q = Q;
            this.Z = Z;
            this.r = r.IsValid() ? r : new Vector(dimensionX, 0);
            this.u = u.IsValid() ? u : new Vector(dimensionM, 0);

            // Both flags start true, so the first forward pass uses one fixed input and one fixed
            // feedback for every step (see DirectRun).
            IsConstInputFor1stIteration = IsConstFeedbackFor1stIteration = true;
            (F, H) = Matrix.ObtainDiscreteMatrices(A, B, dt);
        }
        #endregion

        /// <summary>
        /// Use in derived classes instead of Ctors
        /// </summary>
        /// <param name="xInit"></param>
        /// <param name="uDimension"></param>
        /// <param name="dt"></param>
        /// <param name="N"></param>
        public Base(Vector xInit, int uDimension, double dt, int N)
        {
            // Only the sizes and the initial state are set here; A, B, Q, Z and r, u keep their
            // defaults unless a derived class assigns them.
            this.dt = dt;
            this.N = N;
            this.xInit = xInit;
            dimensionX = xInit.Dimension1;
            dimensionM = uDimension;

            // Pre-fills N zero controls and N zero states, because the first backward pass reads
            // OpenLoopInput[k] and State[k] at every step. State[0] then takes the initial state.
            for (int i = 0; i < N; i++)
            {
                OpenLoopInput.Add(new Vector(dimensionM, 0));
                State.Add(new Vector(dimensionX, 0));
            }

            State[0] = xInit;
        }

        /// <summary>
        /// The order is required: DirectRun reads the inputAndFeedback list that InverseRun
        /// rebuilds.
        /// </summary>
        protected void RunInverseAndDirect()
        {
            InverseRun();
            DirectRun();
        }

        /// <summary>
        /// Backward recursion from k = N−1 down to 0, with cost-to-go terms P (quadratic) and v
        /// (linear), both zero beyond the horizon. Each step inverts W = Hᵀ(Q+P)H + Z and forms L =
        /// W⁻¹Hᵀ(Q+P)F. It sets c to W⁻¹(Hᵀ(Qr+v) + Zu) plus the stored open-loop control and L
        /// times the stored state at k.
        /// </summary>
        private void InverseRun()
        {
            Matrix P = new Matrix(dimensionX, dimensionX, 0);
            Vector v = new Vector(dimensionX, 0);
            inputAndFeedback = new List<InputAndFeedback>();

            // For example, with N = 3 the entries for steps 2, 1 and 0 are appended in that order.
            for (int k = N - 1; k > -1; k--)
            {
                Trace($"k = {k} .........................................", string.Empty, false, iteration, k, LogLevels.Short);

                try
                {
                    Vector r = GetDesirableStateAtStep(k);
                    Vector u = GetDesirableControlAtStep(k);
                    Matrix Q = GetWeightsStateMatrixAtStep(k);
                    Matrix Z = GetWeightsControlMatrixAtStep(k);

                    (F, H) = GetDiscreteMatricesAtStep(k);
                    // Percent deviation of the element sums of F and H from their running
                    // averages; these values only go to the log.
                    double variationF = TransferMatricesVariation(k, F, ref prevVariationsF);
                    double variationH = TransferMatricesVariation(k, H, ref prevVariationsH);
                    Trace("F", F, false, iteration, k, LogLevels.Short);
                    Trace($"Variations_of_F ( % ) = {variationF.Tune()} %{Nl}", string.Empty, false, iteration, k, LogLevels.Short);
                    Trace("H", H, false, iteration, k, LogLevels.Short);
                    Trace($"Variations_of_H ( % ) = {variationH.Tune()} %{Nl}", string.Empty, false, iteration, k, LogLevels.Short);

                    Matrix QP = Q + P;
                    Trace("Q + P", QP, false, iteration, k, LogLevels.Full);

                    Matrix W = H.T * (QP) * H + Z;
                    Matrix W1 = W.Inv;
                    Trace("W_1", W1, false, iteration, k, LogLevels.Full);

                    // rv combines the tracking target with the linear cost-to-go carried back from
                    // step k+1.
                    Vector rv = (Q * r + v).Vector;
                    Matrix G_mv = W1 * (H.T * rv + Z * u);

                    Matrix matrixFeedback = W1 * H.T * QP * F;

                    Vector col = (G_mv + GetOpenLoopControlAtStep(k) + matrixFeedback * State[k]).Vector;

                    inputAndFeedback.Add(new InputAndFeedback(col, matrixFeedback));
                    Trace("Closed-loop Input Vector, c", col, false, iteration, k, LogLevels.Short);
                    Trace("Feedback Matrix, L", matrixFeedback, false, iteration, k, LogLevels.Short);

                    // P and v are needed only for the step before k, so they are not updated at k
                    // = 0.
                    if (k > 0)
                    {
                        // E is the closed-loop state matrix F − H·L, used to carry the cost-to-go
                        // one step back.
                        Matrix E = F - H * matrixFeedback;
                        Trace("E", E, false, iteration, k, LogLevels.Full);

                        P = E.T * QP * E + matrixFeedback.T * Z * matrixFeedback;
                        Trace("E.T * QP * E", E.T * QP * E, false, iteration, k, LogLevels.Full);
                        Trace("matrixFeedback.T * Z * matrixFeedback", matrixFeedback.T * Z * matrixFeedback, false, iteration, k, LogLevels.Full);

                        v = ((rv.T - (H * G_mv).T * QP) * E + (G_mv - u).T * Z * matrixFeedback).T.Vector;

                        Trace("P", P, false, iteration, k, LogLevels.Full);
                        Trace("v", v, false, iteration, k, LogLevels.Full);
                    }
                }
                catch (Exception e)
                {
                    // Wraps any failure with the step at which it occurred and keeps the original
                    // as the inner exception.
                    throw new Exception($"Exception in {nameof(InverseRun)}, k = {k}", e);
                }
            }
        }

        /// <summary>
        /// Forward pass from the initial state. At each step it stores x, reads c and L for step k
        /// from entry N−k−1, applies m = c − L·x, stores m and advances x through
        /// CalculateStateAtNextStep.
        /// </summary>
        private void DirectRun()
        {
            Vector x = xInit;
            for (int k = 0; k < N; k++)
            {
                Trace($"k = {k} .........................................", string.Empty, true, iteration, k, LogLevels.Short);

                SetStateAtStep(k, x);

                int step = N - k - 1;
                Vector col = inputAndFeedback[step].Input;
                Matrix matrixFeedback = inputAndFeedback[step].Feedback;

                // On the first iteration each enabled flag replaces the per-step value, for every
                // k, with the entry at index N−2, which is the one computed for step 1. The value
                // is also kept in the matching Const…For1stIteration property. For N = 5 this is
                // entry 3.
                if (iteration == 1)
                {
                    step = N - 2;
                    if (IsConstInputFor1stIteration)
                        ConstInputFor1stIteration = col = inputAndFeedback[step].Input;
                    if (IsConstFeedbackFor1stIteration)
                        ConstFeedbackFor1stIteration = matrixFeedback = inputAndFeedback[step].Feedback;
                }

                Vector m = (col - matrixFeedback * x).Vector;

                Trace("State", x, true, iteration, k, LogLevels.Short);
                Trace("Open-Loop Control", m, true, iteration, k, LogLevels.Short);
                Trace("Closed-Loop Control", col, true, iteration, k, LogLevels.Short);
                Trace("Feedback", matrixFeedback, true, iteration, k, LogLevels.Short);

                SetOpenLoopControlAtStep(k, m);
                x = CalculateStateAtNextStep(k, m, x);
            }
        }

        /// <summary>
        /// Averages the N feedback matrices element by element, then computes each element's mean
        /// absolute deviation as a percentage of its average. Both matrices are written to
        /// Id_AverageFeedback.txt under the operation folder, so a completed backward pass is
        /// required first.
        /// </summary>
        public IBase FeedbackAnalysis(string operationName)
        {
            string dirpath = Helpers.GetDir(Path.Combine(RootOutputDir, operationName));
            string fileName = Id + "_AverageFeedback";
            string fullpath = Path.Combine(dirpath, fileName + ".txt");

            // The entry for step 0 supplies only the dimensions.
            Matrix feedback = inputAndFeedback[N - 1].Feedback;
            Matrix avg = new Matrix(feedback.Dimension1, feedback.Dimension2, 0);
            Matrix avgDelta = new Matrix(avg.Dimension1, avg.Dimension2, 0);

            for (int k = 0; k < N; k++)
            {
                int d = N - k - 1;
                for (int i = 0; i < avg.Dimension1; i++)
                {
                    for (int j = 0; j < avg.Dimension2; j++)
                    {
                        avg[i, j] += inputAndFeedback[d].Feedback[i, j] / N;
                    }
                }
            }

            for (int k = 0; k < N; k++)
            {
                int d = N - k - 1;
                for (int i = 0; i < avg.Dimension1; i++)
                {
                    for (int j = 0; j < avg.Dimension2; j++)
                    {
                        double avgVal = avg[i, j];
                        var delta = Abs(inputAndFeedback[d].Feedback[i, j] - avgVal);
                        // Elements whose mean is at or below 1e-10 in size are left out of the
                        // deviation. For example, with avg 2 and values 1 and 3 over N=2, each
                        // value contributes 0.5/2*100, giving 50%.
                        if (delta > 1e-10 && Abs(avgVal) > 1e-10)
                            avgDelta[i, j] += delta / Abs(avgVal) / N * 100;
                    }
                }
            }

            string msg = "Average Feedback Matrix" + avg + Nl + "Average Feedback Matrix Deviation in %" + avgDelta;
            WriteAllText(fullpath, msg);

            return this;
        }

        /// <summary>
        /// Returns how far sum, the total of all elements of a, differs in percent from a running
        /// average updated as (prev·(k−1) + sum)/k. For example, prev = 2, k = 2 and sum = 4 give
        /// avg = 3 and −33.3%. The result is NaN at k = 0 or when the average is near zero.
        /// </summary>
        static double TransferMatricesVariation(int k, Matrix a, ref double prev)
        {

            if (k == 0)
                return double.NaN;
            double avg;
            // 1ᵀ·a·1 adds up every element of a.
            var sum = (new Vector(a.Dimension1, 1).T * a * new Vector(a.Dimension2, 1))[0, 0];

            avg = (prev * (k - 1) + sum) / k;

            if (Abs(avg) < 1e-10)
                return double.NaN;

            var res = (avg - sum) / avg * 100;

            // prev is updated only when a number is returned, so an early NaN return leaves the
            // previous average in place.
            prev = avg;
            return res;
        }

        /// <summary>
        /// Running averages for F and H; nothing resets them between backward passes.
        /// </summary>
        double prevVariationsF = 0, prevVariationsH = 0;

        /// <summary>
        /// For k = 0 to N−2, adds (r − x)ᵀQ(r − x) at state k+1 and (u − m)ᵀZ(u − m) for control k,
        /// both using step k's weights. The control at the last step never enters. With N = 1 the
        /// loop is empty and the cost is 0.
        /// </summary>
        protected double CalculateCost()
        {
            double cost = 0;
            for (int k = 0; k < N - 1; k++)
            {
                Vector r = GetDesirableStateAtStep(k + 1);
                Vector u = GetDesirableControlAtStep(k);
                Matrix Q = GetWeightsStateMatrixAtStep(k);
                Matrix Z = GetWeightsControlMatrixAtStep(k);
                Vector x = GetStateAtStep(k + 1);
                Vector m = GetOpenLoopControlAtStep(k);
                Matrix stateError = r - x;
                Matrix controlError = u - m;
                cost += stateError.T * Q * stateError + controlError.T * Z * controlError;
            }

            return cost;
        }

        /// <summary>
        /// Runs one backward and one forward pass, then stores the cost of the resulting
        /// trajectory.
        /// </summary>
        public virtual IBase RunOptimization()
        {
            RunInverseAndDirect();
            Cost = CalculateCost();

            return this;
        }

        #region Virtual methods - can be overridden in derived classes -------
        /// <summary>
        /// InverseRun calls this hook, and so do the forward pass and simulations through
        /// CalculateStateAtNextStep; overrides can return step-dependent matrices.
        /// </summary>
        protected virtual (Matrix matrixD, Matrix matrixG) GetDiscreteMatricesAtStep(int k)
        {
            return (F, H);
        }

        /// <summary>
        /// The default target and weight hooks return the values given at construction, whatever k
        /// is.
        /// </summary>
        protected virtual Vector GetDesirableStateAtStep(int k)
        {
            return r;
        }

        protected virtual Vector GetDesirableControlAtStep(int k)
        {
            return u;
        }

        protected virtual Matrix GetWeightsStateMatrixAtStep(int k)
        {
            return Q;
        }

        protected virtual Matrix GetWeightsControlMatrixAtStep(int k)
        {
            return Z;
        }
        #endregion

        #region Getters and Setters by step -------
        protected Vector GetStateAtStep(int k)
        {
            return State[k];
        }

        protected Vector GetOpenLoopControlAtStep(int k)
        {
            return OpenLoopInput[k];
        }

        /// <summary>
        /// Maps step k to its backward-order index in inputAndFeedback.
        /// </summary>
        protected Matrix GetFeedbackAtStep(int k)
        {
            return inputAndFeedback[NumberOfSteps - k - 1].Feedback;
        }

        protected void SetOpenLoopControlAtStep(int k, Vector m)
        {
            OpenLoopInput[k] = m;
        }

        protected void SetStateAtStep(int k, Vector x)
        {
            State[k] = x;
        }
        #endregion

        /// <summary>
        /// Fetches F and H for step k again, overwriting the fields, and returns x(k+1) = F·x +
        /// H·m.
        /// </summary>
        public virtual Vector CalculateStateAtNextStep(int k, Vector m, Vector x)
        {
            (F, H) = GetDiscreteMatricesAtStep(k);    // F, H discrete matrices
            return (F * x + H * m).Vector;       // calculate the system state at the k+1 step
        }


        #region Outputs routines

        #region Save Optimized Closed-Loop Solution
        /// <summary>
        /// Replaces both lists with empty ones, so the step-indexed getters and setters have no
        /// entries until the lists are filled again.
        /// </summary>
        public void ClearControlAndState()
        {
            OpenLoopInput = new List<Vector>();
            State = new List<Vector>();
        }

        /// <summary>
        /// Returns the feedback matrices in forward step order. A given converter is applied to
        /// each element and written back through the matrix indexer before the matrix is added.
        /// </summary>
        public IList<Matrix> GetFeedback(Func<double, double> converter = null)
        {
            List<Matrix> fb = new List<Matrix>();
            for (int k = 0; k < NumberOfSteps; k++)
            {
                int d = NumberOfSteps - k - 1;
                var m = inputAndFeedback[d].Feedback;

                if (converter != null)
                {
                    for (int i = 0; i < m.Dimension1; i++)
                    {
                        for (int j = 0; j < m.Dimension2; j++)
                        {
                            m[i, j] = converter(m[i, j]);
                        }
                    }
                }

                fb.Add(m);
            }

            return fb;
        }
        /// <summary>
        /// Same forward-order mapping as GetFeedback, applied to the closed-loop input vectors.
        /// </summary>
        public IList<Vector> GetCloseLoopInputs(Func<double, double> converter = null)
        {
            List<Vector> inputs = new List<Vector>();
            for (int k = 0; k < NumberOfSteps; k++)
            {
                int d = NumberOfSteps - k - 1;
                var m = inputAndFeedback[d].Input;

                if (converter != null)
                {
                    for (int i = 0; i < m.Dimension1; i++)
                    {
                        m[i] = converter(m[i]);
                    }
                }

                inputs.Add(m);
            }

            return inputs;
        }
        #endregion

        #region Simulation
        public IList<Vector> Simulate(string titleSuffix, IList<OutputConfig> lstOutputConfig, Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null)
        {
            return this.Simulate(titleSuffix, lstOutputConfig, (IList<Vector>)null, (IList<Matrix>)null, null, actionPlot);
        }

        public IList<Vector> Simulate(string titleSuffix, IList<OutputConfig> lstOutputConfig, Vector control, Matrix feedback, Vector xinit = null, Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null)
        {
            // Wraps the single control vector in a list, which the main overload treats as
            // constant over all steps.
            return this.Simulate(titleSuffix, lstOutputConfig, new List<Vector> { control }, feedback, xinit, actionPlot);
        }
        public IList<Vector> Simulate(string titleSuffix, IList<OutputConfig> lstOutputConfig, IList<Vector> control, Matrix feedback, Vector xinit = null, Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null)
        {
            // A null feedback stays null, which gives zero feedback; otherwise the one matrix is
            // used at every step.
            return this.Simulate(titleSuffix, lstOutputConfig, control, (object)feedback == null ? null : new List<Matrix> { feedback }, xinit, actionPlot);
        }

        /// <summary>
        /// Runs the model forward from xinit, or from the initial state when xinit is not valid,
        /// with m = u − L·x at each step. One-element control or feedback lists are reused at every
        /// step, and longer ones are indexed by k. When both are null or empty, the optimized
        /// closed-loop inputs and feedback are used. Returns the N states x0 to x(N−1), which also
        /// go to a CSV file and the optional plot callback.
        /// </summary>
        public IList<Vector> Simulate(string titleSuffix, IList<OutputConfig> lstOutputConfig, IList<Vector> control, IList<Matrix> feedback, Vector xinit, Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null)
        {
            if (control.IsNullOrEmpty() && feedback.IsNullOrEmpty())
            {
                control = this.GetCloseLoopInputs();
                feedback = this.GetFeedback();
            }

            List<Vector> open = new List<Vector>();
            List<Vector> xs = new List<Vector>();

            Vector x = xinit.IsValid() ? xinit : xInit;
            for (int k = 0; k < N; k++)
            {
                xs.Add(x);

                Vector u = control.Count == 1 ? control[0] : control[k];
                // Without feedback, L is a zero matrix of size dimensionM by dimensionX, so the
                // applied control equals u.
                Matrix L = feedback != null ? feedback.Count == 1 ? feedback[0] : feedback[k] : new Matrix(dimensionM, dimensionX, 0);

                Vector m = (u - L * x).Vector;
                open.Add(m);

                x = CalculateStateAtNextStep(k, m, x);
            }

            titleSuffix = titleSuffix?.Replace(" ", "_");
            this.Output2Csv(titleSuffix, "Simulation", lstOutputConfig, open, xs);

            // The plot callback receives the Simulation folder, the name Simulation, Id plus the
            // suffix, the controls, the states and dt.
            actionPlot?.Invoke(Helpers.GetDir(Path.Combine(RootOutputDir, "Simulation")), "Simulation", this.Id + titleSuffix, open, xs, dt);

            return xs;
        }

        #endregion

        #region Common Output to Csv in Various Modes
        public string RootOutputDir => rootOutputDir;

        /// <summary>
        /// Returns the first config matching the type and index, or null when the list is empty or
        /// nothing matches; First throws when nothing matches, and the empty catch turns that into
        /// null. Time columns use index −1.
        /// </summary>
        OutputConfig GetConfig(IList<OutputConfig> lstOutputConfig, OutputType outputType = OutputType.Time, int index = -1)
        {
            OutputConfig config = null;
            if (lstOutputConfig != null && lstOutputConfig.Count > 0)
            {
                try
                {
                    config = lstOutputConfig.Where(c => c.outputType == outputType && c.index == index).First();
                }
                catch
                { }
            }

            return config;
        }

        /// <summary>
        /// The value is first passed through Tune. With a config, the optional converter is
        /// applied, its result is tuned again and the config's format string is used; without one,
        /// the default ToString is used.
        /// </summary>
        string GetFormattedValue(double val, OutputConfig config)
        {
            val = val.Tune();
            var res = val.ToString();
            if (config != null)
            {
                if (config.funcConvert != null)
                {
                    val = config.funcConvert(val);
                    val = val.Tune();
                }

                res = val.ToString(config.format);
            }

            return res;
        }

        public IBase Output2Csv(string operationName, IList<OutputConfig> lstOutputConfig = null, IList<Vector> lstm = null, IList<Vector> lstx = null)
        {
            return Output2Csv(null, operationName, lstOutputConfig, lstm, lstx);
        }

        /// <summary>
        /// Writes one CSV row per step: the time k·dt, then dimensionM control columns and
        /// dimensionX state columns. Titles and formats come from matching configs and default to
        /// Time, m0, m1, … and x0, x1, …. When lstm and lstx are given, they replace the stored
        /// controls and states and must hold at least N entries.
        /// </summary>
        public IBase Output2Csv(string titleSuffix, string operationName, IList<OutputConfig> lstOutputConfig = null, IList<Vector> lstm = null, IList<Vector> lstx = null)
        {
            string dirpath = Helpers.GetDir(Path.Combine(RootOutputDir, operationName));
            string fileName = this.Id + titleSuffix?.Replace(" ", "_");
            string fullpath = Path.Combine(dirpath, fileName + ".csv");

            // !!! Header        
            var conf = GetConfig(lstOutputConfig, OutputType.Time);
            StringBuilder sb = new StringBuilder(conf != null ? conf.title : "Time");
            for (int i = 0; i < dimensionM; i++)
            {
                var conf2 = GetConfig(lstOutputConfig, OutputType.Control, i);
                var title = conf2 != null ? conf2.title : $"m{i}";
                sb.Append("," + title);
            }

            for (int i = 0; i < dimensionX; i++)
            {
                var conf2 = GetConfig(lstOutputConfig, OutputType.State, i);
                var title = conf2 != null ? conf2.title : $"x{i}";
                sb.Append("," + title);
            }

            sb.Append(Nl);
            // !!! end Header    

            for (int k = 0; k < N; k++)
            {
                sb.Append(GetFormattedValue(k * dt, conf));

                Vector m = lstm != null ? lstm[k] : GetOpenLoopControlAtStep(k);
                for (int i = 0; i < dimensionM; i++)
                {
                    sb.Append("," + GetFormattedValue(m[i], GetConfig(lstOutputConfig, OutputType.Control, i)));
                }

                Vector x = lstx != null ? lstx[k] : GetStateAtStep(k);
                for (int i = 0; i < dimensionX; i++)
                {
                    sb.Append("," + GetFormattedValue(x[i], GetConfig(lstOutputConfig, OutputType.State, i)));
                }

                sb.Append(Nl);
                // The file is rewritten with all rows so far after each step, so it holds the full
                // table after the last step.
                WriteAllText(fullpath, sb.ToString());
            }

            return this;
        }
        #endregion

        #endregion

        /// <summary>
        /// Iteration number used in log file names and, when it equals 1, for the constant input
        /// and feedback in DirectRun.
        /// </summary>
        protected int iteration = 1;
        /// <summary>
        /// Messages whose level is below LogLevel are dropped. Others are appended to one file per
        /// case, pass direction, iteration and step under Optimization/Case_Id/Log, and missing
        /// folders are created first.
        /// </summary>
        public void Trace(string title, object ob, bool isDirectRun, int iteration, int k, LogLevels logLevel = LogLevels.Full)
        {
            if (logLevel < LogLevel) return;

            // Folder for logs
            string logFolderPath = Path.Combine(RootOutputDir, "Optimization", "Case_" + Id);
            if (!Directory.Exists(logFolderPath))
                Directory.CreateDirectory(logFolderPath);
            string logFolderName = Path.Combine(logFolderPath, "Log");
            if (!Directory.Exists(logFolderName))
                Directory.CreateDirectory(logFolderName);
            string msg = $"{Nl}Case {Id}, {title}{ob}";
            string direction = isDirectRun ? "direct" : "inverse";

            File.AppendAllText(Path.Combine(logFolderName, $"Log_{Id}_{direction}_iteration_{iteration}_step_{k}.txt"), msg);
        }

        /// <summary>
        /// Calls the plot callback only when IsPlotRequired is set and a callback is given.
        /// Controls are passed only if isWithControl is set; states are always passed.
        /// </summary>
        public IBase Plots(Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot, string act, bool isWithControl = false)
        {
            if (IsPlotRequired)
            {
                IList<Vector> lstm = isWithControl ? OpenLoopInput : null;
                if (actionPlot != null)
                    actionPlot(Path.Combine(RootOutputDir, act), act, Id, lstm, State, dt);
            }

            return this;
        }
    }
}
