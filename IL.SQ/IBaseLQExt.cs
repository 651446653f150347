using IL.MatrixCalc;

namespace IL.SQ
{
    /// <summary>
    /// The System of Dynamic Equations  is:   x'[k] = A[k] x[k] + B[k] m[k]    for k = 0, 1, ..., N-1
    ///                                        x[0] = The Initial state;
    /// A's  dimension is n*n;   B's  dimension is n*p,    n is the dimension of x, p is the dimension of m;
    /// </summary>
    public interface IBaseLQExt : IBaseLQ, IBase
    {
        /// <summary>
        /// A of size n*n, the same for every step k.
        /// </summary>
        Matrix TransferStateMatrix { get; }
        /// <summary>
        /// B of size n*p, the same for every step k.
        /// </summary>
        Matrix TransferControlMatrix { get; }
        Matrix WeightsStateMatrix { get; }
        Matrix WeightsControlMatrix { get; }
        /// <summary>
        /// Target state the quadratic cost measures deviation from.
        /// </summary>
        Vector DesirableStateVector { get; }
        Vector DesirableControlVector { get; }
    }
}
