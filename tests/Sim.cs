using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using OsciDeviceSim;
using Xunit;

namespace MelviRix.Osci.Tests
{
	/// <summary>
	/// The device stand-in started in-process on a free port, with the sample CSV.
	/// </summary>
	public sealed class Sim : IDisposable
	{
		public static readonly string CsvPath = Path.Combine(AppContext.BaseDirectory, "samples.csv");
		/// <summary>
		/// The header is skipped and the values are parsed with the invariant culture, as the
		/// device does, so column i matches channel index i.
		/// </summary>
		public static readonly List<double[]> Rows = File.ReadAllLines(CsvPath).Skip(1)
			.Select(l => l.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();

		public readonly DeviceSim Device;
		public readonly string Host;

		public Sim(string model, Action<DeviceSim> setup = null)
		{
			Device = new DeviceSim(model, CsvPath);
			setup?.Invoke(Device);
			// Port 0 takes a free port, so several Sims can run at once. Host uses the port
			// actually bound.
			Host = "127.0.0.1:" + Device.Start(0);
		}

		public void Dispose()
		{
			// Closes the listener and every connection, which controllers see as the device going
			// away.
			Device.Stop();
		}

		/// <summary>Sample n of a CSV column: the rows repeat.</summary>
		public static double Row(long n, int column)
		{
			// Same wrap as the device's samples. Gain and calibration offset are not applied.
			return Rows[(int)(n % Rows.Count)][column];
		}

		public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
		{
			var until = DateTime.Now.AddMilliseconds(milliseconds);
			while (!condition())
			{
				if (DateTime.Now > until)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}

		/// <summary>
		/// Waits for at least minCount samples, then asserts that a channel holds expected(n) for every data no of the range.
		/// </summary>
		public static void AssertSamples(IOsciController controller, int chIndex, int minCount, double scale, double offset, Func<long, double> expected)
		{
			// Waits up to 5 s. The failure message carries the comm status.
			var ready = WaitFor(() => controller.GetDataRange(out var s, out var e) && e - s + 1 >= minCount);
			Assert.True(ready, "status " + controller.GetCommStatus());
			Assert.True(controller.GetDataRange(out var start, out var end));
			Assert.True(controller.GetData(chIndex, start, end, out var dataMissed, out var data));
			Assert.False(dataMissed);
			// Two bytes per sample over the inclusive range.
			Assert.Equal((end - start + 1) * 2, data.Length);
			for (var i = 0; i < data.Length / 2; i++)
				Assert.Equal(expected(start + i), BitConverter.ToInt16(data, i * 2) * scale + offset, scale * 1.01);
		}
	}
}
