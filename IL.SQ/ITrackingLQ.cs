/*
 * Adds per-step state and control transfer matrices to tracking data.
 */
using IL.MatrixCalc;

namespace IL.SQ
{
    public interface ITrackingLQ : IBaseLQ, IBase, ITrackingData
    {
        Matrix TransferStateMatrix(int k);
        Matrix TransferControlMatrix(int k);
    }
}
