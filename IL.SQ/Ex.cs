/*
 * Runs the requested simulations in parallel over a set of dynamic systems. Each simulation is
 * matched to the first system with the same Id and is skipped when none matches. A non-empty
 * initial-state array in the simulation replaces the system's own initial state, and the plot
 * callback is passed only for simulations that ask for plots. Control and feedback are left null,
 * so each system runs with its own optimized closed-loop solution.
 */
using IL.SQ;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static IL.MatrixCalc.HelperEx;
using System.IO;
using System.Runtime.CompilerServices;
using static IL.MatrixCalc.DoubleEx;
using static System.IO.File;
using static System.IO.Path;
using static System.Math;
using IL.MatrixCalc;

namespace IL.SQ
{
    public static class Ex
    {
        public static void Simulate(this IEnumerable<INonLinearQ> dynamicSystems, IList<OutputConfig> lstOutputConfig, IEnumerable<Simulation> simulations, Action<string, string, string, IList<Vector>, IList<Vector>, double> actionPlot = null)
        {
            if (simulations.IsNullOrEmpty())
                return;

            Parallel.ForEach(simulations, (simulation) =>
             {
                 var dynamicSystem = dynamicSystems.Where(ds => simulation.caseId == ds.Id).FirstOrDefault();
                 if (dynamicSystem != null)
                 {
                     var xInit = simulation.xInit != null && simulation.xInit.Length > 0 ? new Vector(simulation.xInit) : dynamicSystem.InitialState;
                     var action = simulation.isPlotRequired ? actionPlot : null;
                     dynamicSystem.Simulate(simulation.titleSuffix, lstOutputConfig, (IList<Vector>)null, (IList<Matrix>)null, xInit, action);
                 }
             });
        }
    }
}
