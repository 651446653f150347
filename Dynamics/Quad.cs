/*
 * Sets up and solves optimal control problems for a 12-state, 4-control quadcopter model. Process
 * loads a QuadData configuration, converts flagged degree inputs to radians and derives the
 * coefficient arrays a and b. It then runs one optimization per control case in parallel, each fed
 * the Functions, GradientsA and GradientsB delegate tables and weight matrices built from that
 * case. The delegates read the fields a, b, g and mass only when invoked, so these must be set
 * before the loop starts. The collected results are then simulated, written out using the output
 * formatting table and plotted by DrawPlots.
 */
using System;
using System.Threading.Tasks;
using IL.SQ;
using IL.MatrixCalc;
using IL.Plot;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dynamics
{
	/// <summary>
	/// Filled by GetConfig; g, l, m, Jx, Jy and Jz feed GetModelParameters, and the angle entries
	/// of ControlCases and Simulations may arrive in degrees.
	/// </summary>
	public record QuadData
	{
		public double g;
		public double l;
		public double m;
		public double Jx;
		public double Jy;
		public double Jz;

		public ControlCase[] ControlCases;
		/// <summary>
		/// Nullable, so DataTransformation checks it before converting.
		/// </summary>
		public Simulation[]? Simulations;
	};

	public class Quad : Helpers
	{
		/// <summary>
		/// These sizes set the Functions length, the 12×12 GradientsA and Q, and the 12×4
		/// GradientsB and the 4×4 Z.
		/// </summary>
		private const int dimensionX = 12;
		private const int dimensionU = 4;

		/// <summary>
		/// Replaced as a whole by the arrays GetModelParameters returns; the delegates read
		/// whichever arrays are current when they run.
		/// </summary>
		private double[] a = new double[3];
		private double[] b = new double[3];

		private double g;
		private double mass;

		public INonLinearQ[] Process()
		{
			QuadAsciiArt();
			Console.WriteLine("Begin \"Quadcopter\"");

			var OutputFormat = GetOutputFormatting();

			// Angles must be in radians before xInit and desirableX are passed to SQ.Create, so
			// the conversion runs right after loading.
			var data = DataTransformation(GetConfig<QuadData>());

			(g, mass, a, b) = GetModelParameters(data);

			// ConcurrentBag takes adds from the parallel loop's threads; the array returned at the
			// end does not follow the order of ControlCases.
			var cbagDynamicSystem = new ConcurrentBag<INonLinearQ>();

			// Each case builds its own Q, Z and vectors; the shared fields are only read inside
			// the loop.
			Parallel.ForEach(data.ControlCases, c =>
			{
				Vector desirableX = new(c.desirableX);

				// Q is built from diagQ, so diagQ needs twelve entries; Z below is built the same
				// way from diagZ's four.
				Matrix Q = new Matrix(dimensionX, dimensionX).MakeDiag(c.diagQ);
				Vector desirableU = new(c.desirableU);

				Matrix Z = new Matrix(dimensionU, dimensionU).MakeDiag(c.diagZ);
				Vector xInit = new(c.xInit);

				// Each case runs create, configure, optimize, feedback analysis, CSV output, plots
				// and execution details in that order, tagged "Optimization".
				cbagDynamicSystem.Add(
					(SQ.Create(Functions, GradientsA, GradientsB, Q, Z, desirableX, desirableU, c.dt, xInit, c.N)
						.Config(c)
						.RunOptimization()
						.FeedbackAnalysis("Optimization")
						.Output2Csv("Optimization", OutputFormat)
						.Plots(DrawPlots, "Optimization") as INonLinearQ)
						.OutputExecutionDetails(true));
			});

			// Runs only after Parallel.ForEach has returned, so the bag holds every optimized case
			// by then.
			Ex.Simulate(cbagDynamicSystem, OutputFormat, data.Simulations, DrawPlots);

			Console.WriteLine($"End \"Quadcopter\"{Environment.NewLine}{Environment.NewLine}");

			return cbagDynamicSystem.ToArray();
		}

		/// <summary>
		/// A new array of twelve delegates is built on each access. The odd entries return another
		/// state entry. Entries 2, 4 and 6 combine a with a product of two states and add b times
		/// one component of m. Entries 8, 10 and 12 scale m[_(1)] by 1/mass, and the last one also
		/// subtracts g. The lambda parameter m is the vector argument, not the mass field.
		/// </summary>
		private CalcDelegate[] Functions => new CalcDelegate[dimensionX]
		{
			new CalcDelegate((in Vector m, in Vector x) => x[_(2)]),

			new CalcDelegate((in Vector m, in Vector x) => a[_(1)] * x[_(4)] * x[_(6)] + b[_(1)] * m[_(2)]),
			
			new CalcDelegate((in Vector m, in Vector x) => x[_(4)]),
			
			new CalcDelegate((in Vector m, in Vector x) => a[_(2)] * x[_(2)] * x[_(6)] + b[_(2)] * m[_(3)]),

			new CalcDelegate((in Vector m, in Vector x) => x[_(6)]),

			new CalcDelegate((in Vector m, in Vector x) => a[_(3)] * x[_(2)] * x[_(4)] + b[_(3)] * m[_(4)]),

			new CalcDelegate((in Vector m, in Vector x) => x[_(8)]),

			new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * (C(x[_(1)])*S(x[_(3)])*C(x[_(5)]) + S(x[_(1)])*S(x[_(5)]))),

			new CalcDelegate((in Vector m, in Vector x) => x[_(10)]),

			new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * (C(x[_(1)])*S(x[_(3)])*S(x[_(5)]) - S(x[_(1)])*C(x[_(5)]))),

			new CalcDelegate((in Vector m, in Vector x) => x[_(12)]),

			new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * C(x[_(1)])*C(x[_(3)]) - g)
		};

		/// <summary>
		/// The polynomial rows hold partial derivatives of the Functions entries with respect to x.
		/// For example, entry 2 is a1·x4·x6 + b1·m2, which gives a1·x6 in column 4 and a1·x4 in
		/// column 6. Cells left unassigned keep whatever InitGradients put there.
		/// </summary>
		private CalcDelegate[,] GradientsA
		{
			get
			{
				// This local g hides the gravity field within the getter; no delegate here needs
				// gravity.
				var g = InitGradients(dimensionX, dimensionX);

				g[_(1),  _(2)] = new CalcDelegate((in Vector m, in Vector x) => 1);
				g[_(2),  _(4)] = new CalcDelegate((in Vector m, in Vector x) => a[_(1)] * x[_(6)]);
				g[_(2),  _(6)] = new CalcDelegate((in Vector m, in Vector x) => a[_(1)] * x[_(4)]);
				g[_(3),  _(4)] = new CalcDelegate((in Vector m, in Vector x) => 1);
				g[_(4),  _(2)] = new CalcDelegate((in Vector m, in Vector x) => a[_(2)] * x[_(6)]);
				g[_(4),  _(6)] = new CalcDelegate((in Vector m, in Vector x) => a[_(2)] * x[_(2)]);
				g[_(5),  _(6)] = new CalcDelegate((in Vector m, in Vector x) => 1);
				g[_(6),  _(2)] = new CalcDelegate((in Vector m, in Vector x) => a[_(3)] * x[_(4)]);
				g[_(6),  _(4)] = new CalcDelegate((in Vector m, in Vector x) => a[_(3)] * x[_(2)]);
				g[_(7),  _(8)] = new CalcDelegate((in Vector m, in Vector x) => 1);

				g[_(8),  _(1)] = new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * (-(S(x[_(1)]) * S(x[_(3)]) * C(x[_(5)]))   +	 C(x[_(1)])*S(x[_(5)])));
				g[_(8),  _(3)] = new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * C(x[_(1)]) * C(x[_(3)]) * C(x[_(5)])); 
				g[_(8),  _(5)] = new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * (-(C(x[_(1)])*S(x[_(3)])*S(x[_(5)]))  +    S(x[_(1)])*C(x[_(5)])));

				g[_(9),  _(10)] = new CalcDelegate((in Vector m, in Vector x) => 1);

				g[_(10), _(1)] = new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * (-(S(x[_(1)]) * S(x[_(3)]) * S(x[_(5)])) 	 -  C(x[_(1)])*C(x[_(5)])));
				g[_(10), _(3)] = new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * C(x[_(1)]) * C(x[_(3)])  * S(x[_(5)]));
				g[_(10), _(5)] = new CalcDelegate((in Vector m, in Vector x) => m[_(1)] / mass * (C(x[_(1)])*S(x[_(3)])*C(x[_(5)])   +    S(x[_(1)])*S(x[_(5)])));

				g[_(11), _(12)] = new CalcDelegate((in Vector m, in Vector x) => 1);

				g[_(12), _(1)] = new CalcDelegate((in Vector m, in Vector x) => -m[_(1)] / mass * S(x[_(1)])*C(x[_(3)]));
				g[_(12), _(3)] = new CalcDelegate((in Vector m, in Vector x) => -m[_(1)] / mass * C(x[_(1)])*S(x[_(3)]));

				return g;
			}
		}

		/// <summary>
		/// This is the same layout taken with respect to the four components of m. Row 2's b1 is
		/// the coefficient of m[_(2)] in entry 2. Rows 8, 10 and 12 repeat Functions entries 8, 10
		/// and 12 with the factor m[_(1)] removed, so the constant −g in entry 12 drops out.
		/// </summary>
		private CalcDelegate[,] GradientsB
		{
			get
			{
				var g = InitGradients(dimensionX, dimensionU);

				g[_(2),  _(2)] = new CalcDelegate((in Vector m, in Vector x) => b[_(1)]);	
				g[_(4),  _(3)] = new CalcDelegate((in Vector m, in Vector x) => b[_(2)]);
				g[_(6),  _(4)] = new CalcDelegate((in Vector m, in Vector x) => b[_(3)]);

				g[_(8),  _(1)] = new CalcDelegate((in Vector m, in Vector x) =>  1d / mass * (C(x[_(1)])*S(x[_(3)])*C(x[_(5)]) + S(x[_(1)])*S(x[_(5)])));
				g[_(10), _(1)] = new CalcDelegate((in Vector m, in Vector x) =>  1d / mass * (C(x[_(1)])*S(x[_(3)])*S(x[_(5)]) - S(x[_(1)])*C(x[_(5)])));
				g[_(12), _(1)] = new CalcDelegate((in Vector m, in Vector x) =>  1d / mass * C(x[_(1)])*C(x[_(3)]));

				return g;
			}
		}

		/// <summary>
		/// Returns the values instead of setting fields, because the locals hide the fields;
		/// Process stores them by deconstruction. For example, Jx=1, Jy=2, Jz=3 and l=0.5 give a =
		/// (−1, 1, −1/3) and b = (0.5, 0.25, 1/6) at _(1), _(2), _(3). A zero Jx, Jy or Jz yields
		/// infinity or NaN under double arithmetic instead of throwing.
		/// </summary>
		private (double, double, double[], double[]) GetModelParameters(QuadData data)
		{
			double g = data.g;
			double m = data.m; 

			double[] a = new double[3];
			double[] b = new double[3];

			a[_(1)] = (data.Jy - data.Jz) / data.Jx;
			a[_(2)] = (data.Jz - data.Jx) / data.Jy;
			a[_(3)] = (data.Jx - data.Jy) / data.Jz;

			b[_(1)] = data.l / data.Jx;
			b[_(2)] = data.l / data.Jy;
			b[_(3)] = data.l / data.Jz;

			return (g, m, a, b);
		}

		/// <summary>
		/// Mutates the loaded objects in place and returns the same instance.
		/// </summary>
		private static QuadData DataTransformation(QuadData data)
		{ 
			foreach (var item in data.ControlCases)
			{
				if (item.inDegrees)
				{
					// Only the first six state entries, the ones GetOutputFormatting converts back
					// to degrees, are changed, so desirableX and xInit each need at least six
					// elements.
					for (int x = 0; x < 6; ++x)
					{
						item.desirableX[x] = HelperEx.ToRadians(item.desirableX[x]);
						item.xInit[x] = HelperEx.ToRadians(item.xInit[x]);
					}
				}
			}

			// Simulations carry only xInit here, so that is the one array converted.
			if (data.Simulations != null)
			{
				foreach (var item in data.Simulations)
				{
					if (item.inDegrees)
					{
						for (int x = 0; x < 6; ++x)
						{
							item.xInit[x] = HelperEx.ToRadians(item.xInit[x]);
						}
					}
				}
			}

			return data;
		}

		private static IList<OutputConfig> GetOutputFormatting()
		{
			// Lists four control columns (indices 0–3) and twelve state columns (indices 0–11).
			return new List<OutputConfig>
			{
				new OutputConfig
				{
					// State indices 0–5 get a ToDegrees funcConvert, mirroring the entries
					// DataTransformation turns into radians; indices 6–11 are written unconverted.
					outputType = OutputType.Control,
					index = 0,
					title = "u1",
				},
				new OutputConfig
				{
					outputType = OutputType.Control,
					index = 1,
					title = "u2",
				},
				new OutputConfig
				{
					outputType = OutputType.Control,
					index = 2,
					title = "u3",
				},
				new OutputConfig
				{
					outputType = OutputType.Control,
					index = 3,
					title = "u4",
				},

				new OutputConfig
				{
					outputType = OutputType.State,
					index = 0,
					title = "x1 (phi)", 
					funcConvert = rad => rad.ToDegrees()
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 1,
					title = "x2 (d_phi/dt)", 
					funcConvert = rad => rad.ToDegrees()
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 2, 
					title = "x3 (theta)", 
					funcConvert = rad => rad.ToDegrees()
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 3, 
					title = "x4 (d_theta/dt)", 
					funcConvert = rad => rad.ToDegrees()
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 4, 
					title = "x5 (psi)", 
					funcConvert = rad => rad.ToDegrees()
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 5, 
					title = "x6 (d_psi/dt)", 
					funcConvert = rad => rad.ToDegrees()
				},

				new OutputConfig
				{
					outputType = OutputType.State,
					index = 6,
					title = "x7 (x)" 
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 7,
					title = "x8 (dx/dt)",
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 8,
					title = "x9 (y)",
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 9,
					title = "x10 (dy/dt)",
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 10,
					title = "x11 (z)",
				},
				new OutputConfig
				{
					outputType = OutputType.State,
					index = 11,
					title = "x12 (dz/dt)",
				},
			};
		}

		/// <summary>
		/// Queues three plots into GraphicProcesses, each drawn from the state series with step dt
		/// into a subfolder of path. Displacements use _(7), _(9) and _(11). Velocities use _(8),
		/// _(10) and _(12). Angles use _(1), _(3) and _(5), with each series converted to degrees.
		/// </summary>
		private void DrawPlots(string path, string kind, string id, IList<Vector>? control, IList<Vector>? state, double dt)
		{
			// Underscores become spaces only in the plot titles; the raw id still forms the file
			// names.
			var caseID = id.Replace("_", " ");

			GraphicProcesses.Add(new Plot().Draw(state, new int[] { _(7), _(9), _(11) },
				new string[] { "x", "y", "z" }, path + @"\Displacements",
				kind + " " + caseID + ". Displacements", "Time, s", "Displacements, m", dt, id + "_quad_displacements"));

			GraphicProcesses.Add(new Plot().Draw(state, new int[] { _(8), _(10), _(12) },
				new string[] { "dx/dt", "dy/dt", "dz/dt" }, path + @"\Velocities",
				kind + " " + caseID + ". Velocities", "Time, s", "Velocities, m/s", dt, id + "_quad_velocities"));

			GraphicProcesses.Add(new Plot().Draw(state, new int[] { _(1), _(3), _(5) },
				new string[] { "φ", "θ", "ψ" }, path + @"\Angles",
				kind + " " + caseID + ". Euler Angles", "Time, s", "Angles, °", dt, id + "_quad_angles", new Func<double, double>[] { rad => rad.ToDegrees(), rad => rad.ToDegrees(), rad => rad.ToDegrees() }));
		}

		/// <summary>
		/// Prints a fixed text banner before the run begins.
		/// </summary>
		public static void QuadAsciiArt()
		{
			string nl = Environment.NewLine;
			Console.WriteLine(
				$"   ____                     _                     _{nl}" +
				$"  / __ \\                   | |                   | |{nl}" +
				$" | |  | | _   _   __ _   __| |  ___  ___   _ __  | |_  ___  _ __{nl}" +
				$" | |  | || | | | / _` | / _` | / __|/ _ \\ | '_ \\ | __|/ _ \\| '__|{nl}" +
				$" | |__| || |_| || (_| || (_| || (__| (_) || |_) || |_|  __/| |{nl}" +
				$"  \\___\\_\\ \\__,_| \\__,_| \\__,_| \\___|\\___/ | .__/  \\__|\\___||_|{nl}" +
				$"                                          | |{nl}" +
				$"                                          |_|");
		}

	};
}
