/*
 * Iteratively optimizes the control of a nonlinear system whose state derivatives are given by one
 * delegate per state component. It reuses the Tracking and Base machinery. At each step k the
 * overrides supply matrices linearized about the current trajectory, held in OpenLoopInput and
 * State, together with the offsets of the desired values from that trajectory. The linearization
 * uses either exact gradient delegates or forward differences with fixed step vectors, and the
 * constructor chosen fixes which. RunOptimization repeats the inherited pass and recomputes the
 * cost until a stop delegate says otherwise.
 */
using System;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace IL.SQ
{
    using MatrixCalc;
    using System.Collections.Generic;

    internal class NonLinear : Tracking, INonLinearQ
    {
        private const double DefaultRelativeCostDiffInPercent = 1;
        private const int DefaultIterationsNumber = 100;

        public CalcDelegate[] Functions { get; }
        public CalcDelegate[,] GradientsForState { get; }
        public CalcDelegate[,] GradientsForControl { get; }
        public double RelativeCostDifferenceInPerCent { get; private set; }
        public int NumOfIterations { get; private set; }

        private Vector incM, incX;

        private bool isGradientDelegate;

        /// <summary>
        /// Passes each single Q, Z, r and u to SQ.CreateList with the length of the initial state
        /// trajectory, then continues into the list-based gradient-delegate constructor.
        /// </summary>
        public NonLinear(
            CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            Matrix Q, Matrix Z, Vector r, Vector u,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit, ConditionToStopDelegate dlgtConditionToStop)
            : this(functions, gradientsA, gradientsB,
                  SQ.CreateList(Q, lstXInitTrajectory.Count), SQ.CreateList(Z, lstXInitTrajectory.Count),
                  SQ.CreateList(r, lstXInitTrajectory.Count), SQ.CreateList(u, lstXInitTrajectory.Count),
                  lstMInitTrajectory, lstXInitTrajectory, dt, xInit, dlgtConditionToStop)
        {
        }

        /// <summary>
        /// Runs the shared constructor first, then switches GetDiscreteMatricesAtStep to call
        /// GradientsForState and GradientsForControl.
        /// </summary>
        public NonLinear(CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit, ConditionToStopDelegate dlgtConditionToStop)
            : this(functions, lstQ, lstZ, lstR, lstU, lstMInitTrajectory, lstXInitTrajectory, dt, xInit, dlgtConditionToStop)
        {
            GradientsForState = gradientsA;
            GradientsForControl = gradientsB;
            isGradientDelegate = true;
        }

        public NonLinear(CalcDelegate[] functions,
            Vector incM, Vector incX,
            Matrix Q, Matrix Z, Vector r, Vector u,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit, ConditionToStopDelegate dlgtConditionToStop)
            : this(functions, incM, incX, SQ.CreateList(Q, lstXInitTrajectory.Count), SQ.CreateList(Z, lstXInitTrajectory.Count),
                  SQ.CreateList(r, lstXInitTrajectory.Count), SQ.CreateList(u, lstXInitTrajectory.Count),
                  lstMInitTrajectory, lstXInitTrajectory, dt, xInit, dlgtConditionToStop)
        {
        }

        /// <summary>
        /// Forward-difference mode: incM and incX hold a step per component. Each step divides a
        /// difference, so a zero component yields an infinite or NaN entry.
        /// </summary>
        public NonLinear(CalcDelegate[] functions, Vector incM, Vector incX,
            List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit, ConditionToStopDelegate dlgtConditionToStop)
            : this(functions,lstQ, lstZ, lstR, lstU, lstMInitTrajectory, lstXInitTrajectory, dt, xInit, dlgtConditionToStop)
        {
            this.incM = incM;
            this.incX = incX;
            isGradientDelegate = false;
        }

        /// <summary>
        /// The initializer runs before any constructor body, so the default remains unless a
        /// non-null delegate is passed here or later through Config.
        /// </summary>
        private ConditionToStopDelegate dlgtConditionToStop = ConditionToStopDefault;

        /// <summary>
        /// Tracking's base constructor reads lstU[0], so lstU must not be empty. The initial
        /// trajectories become the current OpenLoopInput and State that each pass linearizes about.
        /// </summary>
        public NonLinear(CalcDelegate[] functions,
            List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit, ConditionToStopDelegate dlgtConditionToStop)
            : base(lstQ, lstZ, lstR, lstU, xInit, dt)
        {
            Functions = functions;
            if (dlgtConditionToStop != null)
            {
                this.dlgtConditionToStop = dlgtConditionToStop;
            }
            OpenLoopInput = lstMInitTrajectory;
            State = lstXInitTrajectory;
            this.xInit = xInit;
        }

        /// <summary>
        /// The casts choose the gradient-array overload over the incM/incX one, which a bare null
        /// would leave ambiguous.
        /// </summary>
        public NonLinear(CalcDelegate[] functions, Vector u,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit)
            : this(functions, (CalcDelegate[,])null, (CalcDelegate[,])null, null, null, null, u, lstMInitTrajectory, lstXInitTrajectory, dt, xInit, null)
        { }

        /// <summary>
        /// Both costs start at 0, so the default stop test first sees 0/0 = NaN, which is never
        /// &lt;= 1. After one pass prevCost is 0 and the ratio is infinite. The cost rule can
        /// therefore stop the loop only from the third check on, and the iteration cap can stop it
        /// earlier.
        /// </summary>
        public override IBase RunOptimization()
        {
            var prevCost = 0.0;
            var currCost = 0.0;
            while (!dlgtConditionToStop(currCost, prevCost, iteration))
            {
                RunInverseAndDirect();
                prevCost = currCost;
                currCost = CalculateCost();
                iteration++;
            }
            // Uses the same formula as the default stop test, so this reports the change that
            // ended the loop.
            RelativeCostDifferenceInPerCent = Math.Abs(currCost - prevCost) / prevCost * 100;
            Cost = currCost;
            NumOfIterations = iteration - 1;
            return this;
        }

        /// <summary>
        /// Each entry is the partial derivative of Functions[i], either from a delegate or by
        /// forward difference (f_i(m, x + h e_j) - f_i(m, x)) / h. For example, with f_i = x_j²,
        /// x_j = 1 and h = 0.01 this gives (1.0201 - 1) / 0.01 = 2.01. A is dimensionX by
        /// dimensionX, and B is dimensionX by dimensionM with its differences taken in the control.
        /// </summary>
        protected override (Matrix matrixD, Matrix matrixG) GetDiscreteMatricesAtStep(int k)
        {
            var A = new Matrix(dimensionX, dimensionX);

            for (int i = 0; i < dimensionX; i++)
            {
                for (int j = 0; j < dimensionX; j++)
                {
                    if (isGradientDelegate)
                    {
                        A[i, j] = GradientsForState[i, j](OpenLoopInput[k], State[k]);
                    }
                    else
                    {
                        var x = new Vector(dimensionX);
                        // Only component j is shifted by its step, so the difference isolates the
                        // effect of that state component.
                        x[j] = incX[j];
                        A[i, j] = (Functions[i](OpenLoopInput[k], (State[k] + x).Vector) - Functions[i](OpenLoopInput[k], State[k])) / incX[j];
                    }

                }
            }

            var B = new Matrix(dimensionX, dimensionM);
            for (int i = 0; i < dimensionX; i++)
            {
                for (int j = 0; j < dimensionM; j++)
                {
                    if (isGradientDelegate)
                    {
                        B[i, j] = GradientsForControl[i, j](OpenLoopInput[k], State[k]);
                    }
                    else
                    {
                        var m = new Vector(dimensionM);
                        m[j] = incM[j];
                        B[i, j] = (Functions[i]((OpenLoopInput[k] + m).Vector, State[k]) - Functions[i](OpenLoopInput[k], State[k])) / incM[j];
                    }
                }
            }

            // A, B and dt go to Matrix.ObtainDiscreteMatrices, whose pair is returned as (matrixD,
            // matrixG).
            return Matrix.ObtainDiscreteMatrices(A, B, dt);
        }

        protected override Vector GetDesirableStateAtStep(int k)
        {
            // The base works on offsets from the current trajectory: a desired value of 5 with a
            // current state of 3 gives 2.
            return (DesirableState(k) - State[k]).Vector;
        }

        protected override Vector GetDesirableControlAtStep(int k)
        {
            return (DesirableControl(k) - OpenLoopInput[k]).Vector;
        }
        /// <summary>
        /// Explicit Euler step x_i + f_i(m, x)·dt. With x_i = 1, f_i = 2 and dt = 0.1 the next
        /// value is 1.2. Functions needs at least x.Dimension1 entries.
        /// </summary>
        public override Vector CalculateStateAtNextStep(int k, Vector m, Vector x)
        {
            Vector xk1 = new Vector(x.Dimension1);
            for (int i = 0; i < x.Dimension1; i++)
            {
                xk1[i] = x[i] + Functions[i](m, x) * dt;
            }

            return xk1;
        }

        /// <summary>
        /// Precedence is an explicit delegate, then a positive maxIterations, then the default. The
        /// reset replaces any delegate set in the constructor. With maxIterations = 10 the loop
        /// keeps running while iteration ≤ 10. Returns this for chaining.
        /// </summary>
        public INonLinearQ Config(ControlCase c, ConditionToStopDelegate dlgtConditionToStop = null)
        {
            Id = c.Id;
            IsPlotRequired = c.isPlotRequired;
            LogLevel = c.logLevel;
            this.dlgtConditionToStop = ConditionToStopDefault;
            if (dlgtConditionToStop != null)
            {
                this.dlgtConditionToStop = dlgtConditionToStop;
            }
            else if (c.maxIterations > 0)
            {
                this.dlgtConditionToStop = (currCost, prevCost, iteration) => iteration > c.maxIterations;
            }
            return this;
        }

        public INonLinearQ OutputExecutionDetails(bool isExactGradient)
        {
            string casePrefix = $"Case {Id} ";
            string s = isExactGradient ? "Exact" : "Numerical";
            Console.WriteLine(casePrefix + s + " gradients computing.");
            Console.WriteLine($"{casePrefix}Num. of steps = {NumOfIterations}");
            // After a single pass there is no meaningful cost change, so the constancy flags from
            // Tracking are printed instead.
            if (NumOfIterations == 1)
            {
                Console.WriteLine($"{casePrefix}Is feedback constant? {IsConstFeedbackFor1stIteration}");
                Console.WriteLine($"{casePrefix}Is input    constant? {IsConstInputFor1stIteration}");
            }
            else
            {
                // ReSharper disable once FormatStringProblem
                Console.WriteLine($"{casePrefix}Relative cost difference {RelativeCostDifferenceInPerCent:G3} per cent");
            }

            return this;
        }

        /// <summary>
        /// Stops when the cost changes by at most 1 percent or when iteration exceeds 100. With
        /// prevCost = 0 the ratio is NaN or infinite and never passes, so only the cap applies
        /// then.
        /// </summary>
        private static bool ConditionToStopDefault(double currCost, double prevCost, int iteration)
        {
            return Math.Abs(currCost - prevCost) / prevCost * 100 <= DefaultRelativeCostDiffInPercent
                || iteration > DefaultIterationsNumber;
        }
    }
}
