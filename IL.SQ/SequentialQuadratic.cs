/*
 * Static factory methods that pick one of three solvers and hand back its interface, plus the
 * delegate types that the nonlinear solver calls. Overloads that take matrices A and B build the
 * linear Base or the per-step Tracking solver. Overloads that take model functions build
 * NonLinear, using either exact Jacobian delegates or forward-difference increments incM and incX.
 * Overloads that take N instead of trajectories build zero initial guesses with CreateList, and
 * single Q, Z, r and u values are repeated per step inside NonLinear. Creation solves nothing;
 * NonLinear only iterates when RunOptimization is called.
 */
using System.Collections.Generic;
using IL.MatrixCalc;
using System.Linq;


// ReSharper disable once CheckNamespace
namespace IL.SQ
{
    /// <summary>
    /// Model function or partial derivative evaluated at control m and state x.
    /// </summary>
    public delegate double CalcDelegate(in Vector m, in Vector x);
    /// <summary>
    /// Returning true ends the NonLinear iteration loop. It is checked before each pass, so the
    /// first call sees both costs at 0.
    /// </summary>
    public delegate bool ConditionToStopDelegate(double currCost, double prevCost, int iteration);

    /// <summary>
    /// Factory entry points; every nonlinear overload ends in a NonLinear constructor.
    /// </summary>
    public static class SQ
    {
        /// <summary>
        /// A and B stay the same over all N steps, and this overload takes no state or control
        /// targets.
        /// </summary>
        public static IBaseLQExt Create(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector xInit, double dt, int N)
        {
            return new Base(A, B, Q, Z, xInit, dt, N);
        }

        /// <summary>
        /// Same as the previous overload, but with constant targets r for the state and u for the
        /// control.
        /// </summary>
        public static IBaseLQExt Create(Matrix A, Matrix B, Matrix Q, Matrix Z, Vector r, Vector u, Vector xInit, double dt, int N)
        {
            return new Base(A, B, Q, Z, r, u, xInit, dt, N);
        }

        /// <summary>
        /// The step count is lstR.Count, and the control size comes from lstU[0].
        /// </summary>
        public static ITrackingLQ Create(List<Matrix> lstA, List<Matrix> lstB, List<Matrix> lstQ, List<Matrix> lstZ,
            List<Vector> lstR, List<Vector> lstU, Vector xInit, double dt)
        {
            return new Tracking(lstA, lstB, lstQ, lstZ, lstR, lstU, xInit, dt);
        }

        /// <summary>
        /// Exact Jacobians. The step count is the length of lstXInitTrajectory, and Q, Z, r and u
        /// are repeated that many times.
        /// </summary>
        public static INonLinearQ Create(CalcDelegate[] functions,
            CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            Matrix Q, Matrix Z, Vector r, Vector u,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(
                functions,
                gradientsA, gradientsB,
                Q, Z, r, u,
                lstMInitTrajectory, lstXInitTrajectory,
                dt, xInit,
                dlgtConditionToStop
            );
        }

        /// <summary>
        /// Exact Jacobians with no initial trajectory. The state size is taken from r and the
        /// control size from u.
        /// </summary>
        public static INonLinearQ Create(CalcDelegate[] functions,
            CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            Matrix Q, Matrix Z, Vector r, Vector u,
            double dt, Vector xInit,int N,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            // The initial guesses are N zero vectors sized from u and r, and they share one
            // instance per list.
            var lstMInitTrajectory = CreateList(new Vector(u.Dimension1), N);
            var lstXInitTrajectory = CreateList(new Vector(r.Dimension1), N);
            return new NonLinear(
                functions,
                gradientsA, gradientsB,
                Q, Z, r, u,
                lstMInitTrajectory, lstXInitTrajectory,
                dt, xInit,
                dlgtConditionToStop
            );
        }

        /// <summary>
        /// Exact Jacobians with weights and targets given per step.
        /// </summary>
        public static INonLinearQ Create(CalcDelegate[] functions, CalcDelegate[,] gradientsA, CalcDelegate[,] gradientsB,
            List<Matrix> lstQ, List<Matrix> lstZ,
            List<Vector> lstR, List<Vector> lstU, List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit, ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(
                functions,
                gradientsA, gradientsB,
                lstQ, lstZ, lstR, lstU,
                lstMInitTrajectory, lstXInitTrajectory,
                dt, xInit, dlgtConditionToStop);
        }

        /// <summary>
        /// Finite-difference Jacobians. Every entry of incM and incX is used as a divisor, so none
        /// of them may be zero.
        /// </summary>
        public static INonLinearQ Create(CalcDelegate[] functions,
            Vector incM, Vector incX,
            Matrix Q, Matrix Z, Vector r, Vector u,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(
                functions,
                incM, incX,
                Q, Z, r, u,
                lstMInitTrajectory, 
                lstXInitTrajectory,
                dt, xInit,
                dlgtConditionToStop
            );
        }

        /// <summary>
        /// Unlike the exact-gradient N overload, the parameters here come in the order xInit, dt,
        /// N.
        /// </summary>
        public static INonLinearQ Create(CalcDelegate[] functions,
            Vector incM, Vector incX,
            Matrix Q, Matrix Z, Vector r, Vector u,
            Vector xInit, double dt, int N,
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            var lstMInitTrajectory = CreateList(new Vector(u.Dimension1), N);
            var lstXInitTrajectory = CreateList(new Vector(r.Dimension1), N);
            // Passes on to the finite-difference overload that takes single weights and explicit
            // trajectories.
            return Create(
                functions,
                incM, incX,
                Q, Z, r, u,
                lstMInitTrajectory, lstXInitTrajectory,
                dt, xInit,
                dlgtConditionToStop
            );
        }

        /// <summary>
        /// Finite-difference Jacobians with weights and targets given per step.
        /// </summary>
        public static INonLinearQ Create(CalcDelegate[] functions, Vector incM, Vector incX,
            List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU,
            List<Vector> lstMInitTrajectory, List<Vector> lstXInitTrajectory,
            double dt, Vector xInit, 
            ConditionToStopDelegate dlgtConditionToStop = null)
        {
            return new NonLinear(functions,
                incM, incX,
                lstQ, lstZ, lstR, lstU,
                lstMInitTrajectory, lstXInitTrajectory,
                dt, xInit, dlgtConditionToStop);
        }

        /// <summary>
        /// The number of states equals functions.Length. Only step 0 is set to xInit; the other
        /// entries share one zero vector until the steps fill them in.
        /// </summary>
        public static IBase Create(CalcDelegate[] functions, List<Vector> input, Vector xInit, double dt)
        {
            // The step count is input.Count. An empty input gives an empty list, so the next line
            // throws.
            var lstStates = CreateList(new Vector(functions.Length), input.Count);
            lstStates[0] = xInit;
            // input[0] stands in the control-target slot.
            return new NonLinear(functions, input[0], input, lstStates, dt, xInit);
        }

        /// <summary>
        /// Adds the same reference n times, so mutating one element changes every element. An n of
        /// 0 or less gives an empty list.
        /// </summary>
        public static List<T> CreateList<T>(T t, int n) where T : class
        {
            var res = new List<T>();
            for (int i = 0; i < n; i++)
            {
                // The where T : class constraint ensures that the same reference is stored every
                // time, not a copy.
                res.Add(t);
            }

            return res;
        }

    }
}
