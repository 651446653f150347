/*
 * Extends the LQ base and tracking data with delegate arrays for system functions and their state
 * and control gradients, plus iteration statistics and configuration.
 */
using IL.MatrixCalc;

namespace IL.SQ
{
    public interface INonLinearQ: IBaseLQ, IBase, ITrackingData
    {
        CalcDelegate[] Functions { get; }
        CalcDelegate[,] GradientsForState { get; }
        CalcDelegate[,] GradientsForControl { get; }
        double RelativeCostDifferenceInPerCent { get; }
        int NumOfIterations { get; }
        INonLinearQ Config(ControlCase c, ConditionToStopDelegate dlgtConditionToStop = null);
        INonLinearQ OutputExecutionDetails(bool isExactGradient);
    }
}
