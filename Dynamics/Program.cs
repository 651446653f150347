/*
 * Runs the Linear, VanDerPol, Rayleigh and Quad examples in order, each created, processed and
 * disposed within its own using block.
 */
using System;

class Program
{
	static void Main(string[] args)
	{
		string nl = Environment.NewLine;
		Console.WriteLine($"---------------------------------{nl}Sequential Quadratic Optimization{nl}v. 3.0{nl}---------------------------------{nl}");

		using (Dynamics.Linear l = new())
		{
			l.Process();
		}

		using (Dynamics.VanDerPol v = new())
		{
			v.Process();
		}

		using (Dynamics.Rayleigh r = new())
		{
			r.Process();
		}

		using (Dynamics.Quad q = new())
		{
			q.Process();

			// The closing message and key wait sit inside the last using block, so Quad is
			// disposed only after a key is pressed.
			Console.WriteLine($"Sequential Quadratic Optimization ends{nl}{nl}Press any key to quit... ");
			Console.ReadKey();
		}
	}
}
