/*
 * Sets up a system with two states and one control, whose second equation carries the parameter μ,
 * and runs it through SQ.Create twice. The first run uses explicit Jacobian delegates; the second
 * uses the overload that takes two vectors filled with 0.1 in their place. Each run is configured,
 * optimized for at most ten iterations, then written to CSV and plotted through DrawPlots under
 * its own Id. Both runs share the start at zero, the unit weights in S and R, q = {1, 0}, dt and
 * step, so apart from Id their inputs differ only in how gradients are supplied.
 */
using System;
using System.Collections.Generic;
using IL.MatrixCalc;
using IL.Plot;
using IL.SQ;

namespace Dynamics;

public class VanDerPol: Helpers
{
    public void Process()
    {
        Console.WriteLine("Begin \"Van der Pol\"");
        IList<OutputConfig> fmts = new List<OutputConfig>
        {
            // Форматирование выходного файла
            new()
            {
                outputType = OutputType.Control,
                index = 0,
                title = "m0"
            },
            new()
            {
                outputType = OutputType.State,
                index = 0,
                title = "x0"
            },
            new()
            {
                outputType = OutputType.State,
                index = 1,
                title = "x1"
            }
        };

        Vector x0 = new Vector(2, 0)
        {
            [0] = 0.0,
            [1] = 0.0
        };

        // Регион перехода
        // {0.0}
        Vector xf = new(1, 0)
        {
            [0] = 0.0
        };

        // Векторный функционал
        // {{1.0, 0.0}, {0.0, 1.0}}
        Matrix S = new Matrix(2, 2, 0.0).MakeDiag(new[]
        {
            1.0,
            1.0
        });

        // Векторный функционал
        // {{1.0}}
        Matrix R = new Matrix(1, 1, 0.0).MakeDiag(new[] { 1.0 });

        Vector q = new(2, 0)
        {
            [0] = 1.0,
            [1] = 0.0
        };
        // dt and step feed both SQ.Create calls, so changing either one changes both runs.
        const double dt = 0.1;
        const int step = 81;
        // μ is captured by the delegates below, so a change here alters the dynamics and both
        // Jacobians together.
        int μ = 1;

        CalcDelegate[] COEF_A =
        {
            (in m, in x) => x[1],
            (in m, in x) => μ * (1.0 - Sq(x[0])) * x[1] - x[0] + m[0]
        };
        // Indexed as [equation, state component]. The +1 inside the row 1, column 0 entry comes
        // from the -x[0] term of COEF_A. At x = (0, 0) with μ = 1, that entry is -(0 + 1) = -1.
        CalcDelegate[,] COEF_Ax =
        {
            {
                (in m, in x) => 0.0, (in m, in x) => 1.0
            },
            {
                (in m, in x) => -(2.0 * μ* x[0] * x[1] + 1), (in m, in x) => μ* (1.0 - Sq(x[0]))
            }
        };

        // Row 1 is 1.0 because m[0] enters the second COEF_A entry with coefficient 1. Row 0 is
        // zero because the first entry has no control term.
        CalcDelegate[,] COEF_Am =
        {
            {
                (in m, in x) => 0.0
            },
            {
                (in m, in x) => 1.0
            }
        };

        ControlCase exactGradsCase = new()
        {
            Id = "VanDerPol_ExactGrads",
            logLevel = LogLevels.Full,
            isPlotRequired = true,
            maxIterations = 10
        };
        // The exact-gradient overload takes dt before q; the numerical overload below takes
        // them in the reverse order.
        var exactGrads = SQ.Create(COEF_A, COEF_Ax, COEF_Am, S,
                R, x0, xf, dt, q, step)
            .Config(exactGradsCase)
            .RunOptimization();
        
            // RunOptimization already ran in the creation chain, so this chain only writes the CSV
            // and draws the plots.
            exactGrads
            .Output2Csv("VanDerPol_ExactGrads", fmts)
            .Plots(DrawPlots, "VanDerPol_ExactGrads", true);

        ControlCase numGradsCase = new()
        {
            Id = "VanDerPol_NumGrads",
            logLevel = LogLevels.Full,
            isPlotRequired = true,
            maxIterations = 10
        };


            var numGrads = SQ.Create(COEF_A, new Vector(1, 0.1), new Vector(2, 0.1), S,
                R, x0, xf, q, dt, step)
            .Config(numGradsCase)
            .RunOptimization();
            
                numGrads
                .Output2Csv("VanDerPol_NumGrads", fmts)
                .Plots(DrawPlots, "VanDerPol_NumGrads", true);
                Console.WriteLine($"End \"Van der Pol\"{Environment.NewLine}{Environment.NewLine}");
    }

    /// <summary>
    /// Has the same layout as the other cases' plot callbacks, with files tagged _vdp under a
    /// VanDerPol folder.
    /// </summary>
    private void DrawPlots(string path, string kind, string id, IList<Vector> control, IList<Vector> state, double dt)
    {
        var caseID = id.Replace("_", " ");
        var title = $"{kind} {caseID}";
        GraphicProcesses.Add(new Plot().Draw(
            Plot.Combine(control, state),
            new[]
            {
                _(1),
                _(2),
                _(3)
            },
            new[]
            {
                "m0",
                "x0",
                "x1"
            },
            path + "\\" + "VanDerPol",
            title,
            "Time, s",
            String.Empty,
            dt,
            $"{id}_vdp"));
    }
}
