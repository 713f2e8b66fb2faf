/*
 * Console example that opens a device over TCP, starts acquisition and waits three seconds. It
 * then prints the sample interval, the data range and the first samples of each channel. The
 * controller class depends on the device type given on the command line. Ranges must be set after
 * Open and before StartAcq, and StopAcq and Close run at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MelviRix.Osci;

namespace Example
{
	/// <summary>
	/// 示例: 打开设备 采集几秒 输出采样间隔、数据范围与各通道开头的值
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("usage: Example <host:port> <OsciDeviceType> [channel count]");
				return 1;
			}

			// Enum.Parse throws when the second argument is not a member name of OsciDeviceType,
			// such as "PMX_DL850".
			var devType = (OsciDeviceType)Enum.Parse(typeof(OsciDeviceType), args[1]);
			var chCount = args.Length > 2 ? int.Parse(args[2]) : 2;
			// Only WaveTesterC1326B gets WT5000Controller; every other device type uses
			// OsciController.
			IOsciController controller = devType == OsciDeviceType.WaveTesterC1326B ? new WT5000Controller() : new OsciController();

			if (!controller.Open(args[0], devType))
			{
				Console.WriteLine("cannot open {0} at {1}", devType, args[0]);
				return 1;
			}

			// 量程设定: 值 = 原始值 × 0.001
			var ranges = new List<OsciChannel>();
			// Channels are numbered from 1, and each gets scale 0.001, the same factor used to
			// print values below.
			for (var ch = 1; ch <= chCount; ch++)
				ranges.Add(new OsciChannel { ChNo = ch, Scale = 0.001 });
			controller.SetRange(ranges);

			if (controller.StartAcq(false))
			{
				// Lets the device collect data for three seconds before the range is read.
				Thread.Sleep(3000);

				double interval;
				long start, end;
				if (controller.GetAcqInterval(out interval) && controller.GetDataRange(out start, out end))
				{
					Console.WriteLine("interval: {0} s, data: {1} .. {2}", interval, start, end);
					for (var ch = 0; ch < chCount; ch++)
					{
						bool dataMissed;
						byte[] data;
						// Caps the requested end at start + 9. For example, start 100 and end 5000
						// request 100 to 109.
						if (controller.GetData(ch, start, Math.Min(start + 9, end), out dataMissed, out data))
						{
							var values = new List<string>();
							// Reads two bytes per Int16 sample; an Int16 of 1234 prints as 1.234.
							for (var i = 0; i < data.Length; i += 2)
								values.Add((BitConverter.ToInt16(data, i) * 0.001).ToString("0.000"));
							Console.WriteLine("channel {0}: {1}", ch + 1, string.Join(" ", values));
						}
					}
				}

				controller.StopAcq();
			}
			else
				Console.WriteLine("acquisition did not start");

			controller.Close();
			return 0;
		}
	}
}
