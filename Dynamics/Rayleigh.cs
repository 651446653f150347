/*
 * Runs the same nonlinear problem, with two states and one control, through SQ.Create twice: once
 * with hand-written Jacobian delegates, and once with the overload that takes two vectors filled
 * with 0.1 in their place, so the two CSV files and plot sets can be compared. Both runs share the
 * start, target, weights, q, the time step of 0.01 and the 501 steps. Each applies a ControlCase
 * with its own Id and a limit of three iterations. COEF_A gives the right-hand sides as delegates
 * over the control m and the state x.
 */
using System;
using System.Collections.Generic;
using IL.MatrixCalc;
using IL.Plot;
using IL.SQ;

namespace Dynamics;

public class Rayleigh: Helpers
{
    public void Process()
    {
        Console.WriteLine("Begin \"Rayleigh, TomLabOpt 91\"");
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
        Matrix S = new Matrix(2, 2, 0.0).MakeDiag(new[]
        {
            1.0
        });

        // Векторный функционал
        // {{1.0}}
        Matrix R = new Matrix(1, 1, 0.0).MakeDiag(new[] { 1.0 });

        // Unlike the linear case, q is nonzero here: both of its components are -5.0.
        Vector q = new(2, 0)
        {
            [0] = -5.0,
            [1] = -5.0
        };

        CalcDelegate[] COEF_A =
        {
            (in m, in x) => x[1],
            (in m, in x) => -x[0] + (1.4 - 0.14 * Sq(x[1])) * x[1] + 4.0 * m[0]
        };

        // Indexed as [equation, state component]. Row 0, {0, 1}, and the -1.0 in row 1 match the
        // x[1] and -x[0] terms of COEF_A. The last entry is written as -0.07 * 6.0, which is
        // -0.42, times Sq(x[1]) plus 1.4.
        CalcDelegate[,] COEF_Ax =
        {
            {
                (in m, in x) => 0.0, (in m, in x) => 1.0
            },
            {
                (in m, in x) => -1.0, (in m, in x) => -0.07 * 6.0 * Sq(x[1]) + 1.4
            }
        };

        // The 4.0 in row 1 is the coefficient of m[0] in the second COEF_A entry. Row 0 is zero
        // because the first entry has no control term.
        CalcDelegate[,] COEF_Am =
        {
            {
                (in m, in x) => 0.0
            },
            {
                (in m, in x) => 4.0
            }
        };

        ControlCase exactGradsCase = new()
        {
            Id = "Rayleigh_ExactGrads",
            logLevel = LogLevels.Full,
            isPlotRequired = true,
            maxIterations = 3
        };

        // Config is applied straight after Create here, while the numerical run applies it inside
        // its call chain. In both runs it is set before RunOptimization.
        var exactGrads = SQ.Create(
                COEF_A,
                COEF_Ax,
                COEF_Am,
                S,
                R,
                x0,
                xf,
                0.01,
                q,
                501)
            .Config(exactGradsCase);


        exactGrads
        .RunOptimization()
        .Output2Csv("Rayleigh_ExactGrads", fmts)
        .Plots(DrawPlots, "Rayleigh_ExactGrads", true);

        ControlCase numGradsCase = new()
        {
            Id = "Rayleigh_NumGrads",
            logLevel = LogLevels.Full,
            isPlotRequired = true,
            maxIterations = 3,
        };

        // The two vectors are sized like the control (1) and the state (2). q and 0.01 swap places
        // compared with the exact-gradient call.
        var numGrads = SQ.Create(
                COEF_A,
                new Vector(1, 0.1),
                new Vector(2, 0.1),
                S,
                R,
                x0,
                xf,
                q,
                0.01,
                501);

        numGrads.
            Config(numGradsCase)
            .RunOptimization()
            .Output2Csv("Rayleigh_NumGrads", fmts)
            .Plots(DrawPlots, "Rayleigh_NumGrads", true);
        Console.WriteLine($"End \"Rayleigh, TomLabOpt 91\"{Environment.NewLine}{Environment.NewLine}");
    }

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
            path + "\\" + "Rayleigh",
            title,
            "Time, s",
            String.Empty,
            dt,
            $"{id}_rayleigh"));
    }
}
