using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IL.MatrixCalc;
using IL.SQ;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SQTests
    {
        // Double integrator x0' = x1, x1' = m0.
        static Matrix A => new Matrix(2, 2) { [0, 1] = 1.0 };
        static Matrix B => new Matrix(2, 1) { [1, 0] = 1.0 };

        static IBaseLQExt CreateLQ(string id, double gain = 1.0)
        {
            var lq = SQ.Create(A, new Matrix(2, 1) { [1, 0] = gain }, new Matrix(2, 2).MakeDiag(1.0, 1.0), new Matrix(1, 1).MakeDiag(0.1),
                new Vector(1.0, 0.0), new Vector(0.0), new Vector(0.0, 0.0), 0.1, 100);
            lq.Id = id;
            return lq;
        }

        [Fact]
        public void LQDrivesStateToTarget()
        {
            var lq = CreateLQ("LQ");

            lq.RunOptimization();

            Assert.Equal(1.0, lq.State.Last()[0], 2);
            Assert.Equal(0.0, lq.State.Last()[1], 2);
            Assert.True(lq.Cost > 0);
        }

        [Fact]
        public void TrackingFollowsTargetThatChanges()
        {
            const int N = 200;
            var lstR = Enumerable.Range(0, N).Select(k => new Vector(k < N / 2 ? 1.0 : -1.0, 0.0)).ToList();
            var tracking = SQ.Create(SQ.CreateList(A, N), SQ.CreateList(B, N),
                SQ.CreateList(new Matrix(2, 2).MakeDiag(1.0, 1.0), N), SQ.CreateList(new Matrix(1, 1).MakeDiag(0.1), N),
                lstR, SQ.CreateList(new Vector(0.0), N), new Vector(0.0, 0.0), 0.1);
            tracking.Id = "Tracking";

            tracking.RunOptimization();

            // Mid-way through each half the state sits at that half's target.
            Assert.Equal(1.0, tracking.State[N / 4][0], 1);
            Assert.Equal(-1.0, tracking.State[3 * N / 4][0], 1);

            // The control gain flips sign half-way, so each half needs its own feedback.
            Matrix flipped = new Matrix(2, 1) { [1, 0] = -1.0 };
            var lstB = Enumerable.Range(0, N).Select(k => k < N / 2 ? B : flipped).ToList();
            var varying = SQ.Create(SQ.CreateList(A, N), lstB,
                SQ.CreateList(new Matrix(2, 2).MakeDiag(1.0, 1.0), N), SQ.CreateList(new Matrix(1, 1).MakeDiag(0.1), N),
                SQ.CreateList(new Vector(1.0, 0.0), N), SQ.CreateList(new Vector(0.0), N), new Vector(0.0, 0.0), 0.1);
            varying.Id = "Varying";

            varying.RunOptimization();

            Assert.Equal(1.0, varying.State[3 * N / 4][0], 1);
        }

        [Fact]
        public void SimulateWithConstantControlAndWithOptimisedSolution()
        {
            var lq = CreateLQ("Sim");
            lq.RunOptimization();

            // m = 1 - [0 1] x holds the velocity at 1, so the position grows by 0.1 each step.
            var xs = lq.Simulate("_const", null, new Vector(1.0), new Matrix(1, 2) { [0, 1] = 1.0 }, new Vector(0.0, 1.0));

            Assert.Equal(100, xs.Count);
            for (int k = 0; k < xs.Count; k++)
            {
                Assert.Equal(0.1 * k, xs[k][0], 10);
                Assert.Equal(1.0, xs[k][1], 10);
            }

            var lines = File.ReadAllLines(Path.Combine(lq.RootOutputDir, "Simulation", "Sim_const.csv"));
            Assert.Equal("Time,m0,x0,x1", lines[0]);
            Assert.Equal("9.9,0,9.9,1", lines[100]);

            // No feedback matrix means zero feedback: m = 1 accelerates the state from rest.
            var open = lq.Simulate("_open", null, new Vector(1.0), null, new Vector(0.0, 0.0));

            Assert.Equal(0.5 * 9.9 * 9.9, open.Last()[0], 10);

            var optimised = lq.Simulate("_opt", null, (IList<Vector>)null, (IList<Matrix>)null, null);

            Assert.Equal(0.0, optimised[0][0]);
            Assert.Equal(1.0, optimised.Last()[0], 2);
            Assert.True(File.Exists(Path.Combine(lq.RootOutputDir, "Simulation", "Sim_opt.csv")));
        }

        [Fact]
        public void SimulationOnlyModelStepsWithEuler()
        {
            var input = Enumerable.Range(0, 10).Select(k => new Vector((double)k)).ToList();
            var model = SQ.Create(new CalcDelegate[] { (in m, in x) => m[0] - x[0] }, input, new Vector(1.0), 0.5);
            model.Id = "Euler";

            var xs = model.Simulate("", null, input, (IList<Matrix>)null, null);

            Assert.Equal(1.0, xs[0][0]);
            for (int k = 0; k + 1 < xs.Count; k++)
            {
                Assert.Equal(xs[k][0] + (k - xs[k][0]) * 0.5, xs[k + 1][0], 12);
            }
            Assert.True(File.Exists(Path.Combine(model.RootOutputDir, "Simulation", "Euler.csv")));
        }

        [Fact]
        public void StepLogsLandInCaseLogFolderOnlyAtTheirLevel()
        {
            var logged = CreateLQ("Logged");
            logged.LogLevel = LogLevels.Short;
            logged.RunOptimization();

            string log = Path.Combine(logged.RootOutputDir, "Optimization", "Case_Logged", "Log", "Log_Logged_direct_iteration_1_step_0.txt");
            Assert.Contains("State", File.ReadAllText(log));

            var silent = CreateLQ("Silent");
            silent.LogLevel = LogLevels.None;
            silent.RunOptimization();

            Assert.False(Directory.Exists(Path.Combine(silent.RootOutputDir, "Optimization", "Case_Silent")));
        }

        [Fact]
        public void FeedbackAnalysisMeasuresNegativeGainsLikeTheirMirror()
        {
            Matrix Deviation(double gain, string id)
            {
                var lq = CreateLQ(id, gain);
                lq.RunOptimization();
                lq.FeedbackAnalysis("Feedback");
                return Matrix.FromTextFile(Path.Combine(lq.RootOutputDir, "Feedback", id + "_AverageFeedback.txt"), 1, 2, 2);
            }

            var negative = Deviation(-1.0, "Negative");
            var positive = Deviation(1.0, "Positive");

            Assert.True(negative[0, 0] > 0 && negative[0, 1] > 0);
            Assert.True(negative == positive);
        }
    }
}
