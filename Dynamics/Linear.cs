/*
 * Sets up and runs one linear-quadratic case with a two-component state and a one-component
 * control, where A and B give x0' = x1 and x1' = m0 / T. The matrices, weights, start and target
 * vectors go to SQ.Create, and the returned object runs through RunOptimization, Output2Csv and
 * Plots in one chain, with DrawPlots passed in as the plotting callback. The output format list
 * and the plot labels use the same three titles in the same order.
 */
using System;
using System.Collections.Generic;
using IL.MatrixCalc;
using IL.Plot;
using IL.SQ;

namespace Dynamics;

public class Linear: Helpers
{
    /// <summary>
    /// Исследование задачи об отслеживании
    /// </summary>
         
    public void Process()
    {
        Console.WriteLine("Begin \"Linear Tracking\"");
        // Each entry picks one component of the control or the state series by index and names its
        // column for Output2Csv.
        IList<OutputConfig> fmts = new List<OutputConfig>
        {
            // Форматирование выходного файла
            new()
            {
                outputType = OutputType.Control,
                index = 0,
                title = "m0 (Force)"
            },
            new()
            {
                outputType = OutputType.State,
                index = 0,
                title = "x0 (Displacement)"
            },
            new()
            {
                outputType = OutputType.State,
                index = 1,
                title = "x1 (Velocity)"
            }
        };

        // Размерность вектора состояния
        int n = 2;

        // Размерность вектора управления
        int r = 1;

        // T is used twice: it scales B's control entry (1.0 / 1 = 1.0), and it is passed to
        // SQ.Create together with step.
        const double T = 1;

        const int step = 41;

        // Матрица коэффициентов уравнения
        // {{{0, 1}, {0, 0}}, {{0}, {1/1}}}
        Matrix A = new(n, n, 0.0)
        {
            [0, 0] = 0.0,
            [0, 1] = 1.0,
            [1, 0] = 0.0,
            [1, 1] = 0.0
        };

        Matrix B = new(n, r, 0.0)
        {
            [0, 0] = 0.0,
            [1, 0] = 1.0 / T
        };

        // Начальные условия
        // {10.0, 0.0}
        Vector x0 = new(n, 0.0)
        {
            [0] = 10.0,
            [1] = 0.0
        };

        // Регион перехода
        // {0.0}
        Vector xf = new(r, 0.0)
        {
            [0] = 0.0
        };

        // Векторный функционал
        // {{1.0, 0.0}, {0.0, 3.0}}
        Matrix S = new Matrix(n, n, 0.0).MakeDiag(new[]
        {
            1.0,
            3.0
        });

        // Векторный функционал
        // {{0.0}}
        Matrix R = new Matrix(r, r, 0.0).MakeDiag(new[] { 0.0 });

        Vector q = new(n, 0.0);

        IBaseLQ linear = SQ.Create(A, B, S, R, x0, xf, q, T, step);
        linear.Id = "Linear";
        linear.IsPlotRequired = true;
        linear.LogLevel = LogLevels.Full;

        linear
        .RunOptimization()
        .Output2Csv("Linear", fmts)
        .Plots(DrawPlots, "Linear", true);
        Console.WriteLine($"End \"Linear Tracking\"{Environment.NewLine}{Environment.NewLine}");
    }

    /// <summary>
    /// The signature matches the callback that Plots takes. The id has its underscores turned into
    /// spaces for the title, while the raw id names the output file, and the folder path is joined
    /// with a backslash.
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
                "m0 (Force)",
                "x0 (Displacement)",
                "x1 (Velocity)"
            },
            path + "\\" + "Linear",
            title,
            "Time, s",
            String.Empty,
            dt,
            $"{id}_linear"));
    }
}
