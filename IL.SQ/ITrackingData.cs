/*
 * Supplies per-step weight matrices and desired state and control vectors.
 */
using IL.MatrixCalc;

namespace IL.SQ
{
    public interface ITrackingData
    {
        Matrix WeightsStateMatrix(int k);
        Matrix WeightsControlMatrix(int k);
        Vector DesirableState(int k);
        Vector DesirableControl(int k);
    }
}
