/*
 * Supplies linear-quadratic tracking data per step k from lists: transfer matrices A and B,
 * weights Q and Z, desired states R and desired controls U. The base receives the first U vector's
 * dimension and the count of R as the number of steps, so every list must cover that many indices.
 * The constancy flags are true only when each list holds exactly one distinct element under the
 * element type's equality, and they are false for empty lists. The protected constructor leaves A
 * and B empty, so subclasses using it must override GetDiscreteMatricesAtStep, as NonLinear does.
 */
using System.Linq;

// ReSharper disable once CheckNamespace
namespace IL.SQ
{
    using System.Collections.Generic;
    using MatrixCalc;

    internal class Tracking : Base, ITrackingLQ
    {
        private List<Matrix> _lstA = new List<Matrix>();
        private List<Matrix> _lstB = new List<Matrix>();
        private List<Matrix> _lstQ = new List<Matrix>();
        private List<Matrix> _lstZ = new List<Matrix>();
        private List<Vector> _lstR = new List<Vector>();
        private List<Vector> _lstU = new List<Vector>();

        public Tracking(List<Matrix> lstA, List<Matrix> lstB, List<Matrix> lstQ, List<Matrix> lstZ,
            List<Vector> lstR, List<Vector> lstU, Vector xInit, double dt):
            this(lstQ, lstZ, lstR, lstU, xInit, dt)
        {
            _lstA = lstA;
            _lstB = lstB;
            // A model that varies over the steps varies the feedback and input as well.
            IsConstFeedbackFor1stIteration &= lstA.Distinct().Count() == 1 && lstB.Distinct().Count() == 1;
            // Constant input already requires constant weights and targets, and now also requires
            // constant A and B.
            IsConstInputFor1stIteration &= IsConstFeedbackFor1stIteration;
        }

        protected Tracking(List<Matrix> lstQ, List<Matrix> lstZ, List<Vector> lstR, List<Vector> lstU, Vector xInit, double dt):
            base(xInit, lstU[0].Dimension1, dt, lstR.Count)
        {
            this._lstQ = lstQ;
            this._lstZ = lstZ;
            this._lstR = lstR;
            this._lstU = lstU;
            IsConstFeedbackFor1stIteration = lstQ.Distinct().Count() == 1 && lstZ.Distinct().Count() == 1;
            IsConstInputFor1stIteration = IsConstFeedbackFor1stIteration && lstR.Distinct().Count() == 1 && lstU.Distinct().Count() == 1;
        }

        /// <summary>
        /// Indexes _lstA and _lstB, which hold entries only when the public constructor was used.
        /// </summary>
        protected override (Matrix matrixD, Matrix matrixG) GetDiscreteMatricesAtStep(int k)
        {
            return Matrix.ObtainDiscreteMatrices(_lstA[k], _lstB[k], dt);
        }

        protected override Vector GetDesirableStateAtStep(int k)
        {
           return _lstR[k];
        }
        protected override Vector GetDesirableControlAtStep(int k)
        {
            return _lstU[k];
        }

        protected override Matrix GetWeightsStateMatrixAtStep(int k)
        {
            return _lstQ[k];
        }

        protected override Matrix GetWeightsControlMatrixAtStep(int k)
        {
            return _lstZ[k];
        }

        public Matrix TransferStateMatrix(int k) => _lstA[k];
        public Matrix TransferControlMatrix(int k) => _lstB[k];
        public Matrix WeightsStateMatrix(int k) => _lstQ[k];
        public Matrix WeightsControlMatrix(int k) => _lstZ[k];
        public Vector DesirableState(int k) => _lstR[k];
        public Vector DesirableControl(int k) => _lstU[k];
    }
}
