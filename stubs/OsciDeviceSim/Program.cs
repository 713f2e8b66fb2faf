// Stand-in for the measuring devices: the console start of DeviceSim (see DeviceSim.cs).
using System;
using System.Globalization;
using System.Threading;

namespace OsciDeviceSim
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: OsciDeviceSim <model> <port> <samples.csv> [--rate Hz] [--once] [--period ms]");
				Console.WriteLine("  model: SL1000 DL350 DL850 DL950 PICO2000 WT5000 DPO4000B DLM");
				Console.WriteLine("  --once: a continuous acquisition ends after one pass of the rows");
				Console.WriteLine("  --period: WT5000 wave record period (default 200)");
				return 1;
			}

			var option = Array.IndexOf(args, "--rate");
			var sim = new DeviceSim(args[0], args[2], option > 0 ? double.Parse(args[option + 1], CultureInfo.InvariantCulture) : 1000);
			sim.OnePass = Array.IndexOf(args, "--once") > 0;
			option = Array.IndexOf(args, "--period");
			if (option > 0)
				sim.UpdatePeriod = int.Parse(args[option + 1]);

			var port = sim.Start(int.Parse(args[1]));
			Console.WriteLine("{0} stand-in on 127.0.0.1:{1}, {2} channels, {3} rows at {4} Hz", sim.Model, port, sim.Channels.Count, sim.Rows.Count, sim.SampleRate);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
