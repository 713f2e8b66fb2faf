/*
 * Checks WaveformOsciController against the sim running as a DPO4000B or DLM, which keeps one
 * taken waveform. That waveform starts at the CSV's full length, 1000 Hz and a 50 % trigger
 * position, and is replaced only when a trigger arrives during a single acquisition. The tests
 * cover the model check, single acquisition states, reading the last waveform into a provider and
 * a data file, the screen image, raw commands, and settings that shape the next waveform.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelviRix.Data.Provider;
using Xunit;

namespace MelviRix.Osci.Tests
{
	public class WaveformOsciControllerTests
	{
		/// <summary>
		/// Opens as a DPO4000B, optionally with a data file path and tag names.
		/// </summary>
		private static WaveformOsciController Opened(Sim sim, string dataFilePath = "", List<string> tagNameList = null)
		{
			var controller = new WaveformOsciController();
			Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_DPO4000B, dataFilePath, tagNameList));
			return controller;
		}

		/// <summary>
		/// Every row of one pass must be present, and each raw word times scale must lie within one
		/// scale step of its CSV value.
		/// </summary>
		private static void AssertRaw(byte[] data, double scale, int column)
		{
			Assert.Equal(Sim.Rows.Count * 2, data.Length);
			for (var n = 0; n < Sim.Rows.Count; n++)
				Assert.Equal(Sim.Row(n, column), BitConverter.ToInt16(data, n * 2) * scale, scale);
		}

		[Fact]
		public void OpenChecksTheModel()
		{
			using (var dpo = new Sim("DPO4000B"))
			using (var dlm = new Sim("DLM"))
			{
				Opened(dpo).Close();
				// A DLM sim is refused as a DPO4000B but accepted as the DL850 type.
				Assert.False(new WaveformOsciController().Open(dlm.Host, OsciDeviceType.PMX_DPO4000B));

				var controller = new WaveformOsciController();
				Assert.True(controller.Open(dlm.Host, OsciDeviceType.PMX_DL850));
				controller.Close();
			}
		}

		[Fact]
		public void SingleAcqRunsUntilItIsTriggeredOrStopped()
		{
			using (var sim = new Sim("DPO4000B"))
			{
				var controller = Opened(sim);
				Assert.True(controller.StartSingleAcq());
				Assert.True(controller.GetAcqState(out var isAcq));
				Assert.True(isAcq);
				Assert.True(controller.ForceTrigger());
				Assert.True(controller.GetAcqState(out isAcq));
				Assert.False(isAcq);

				Assert.True(controller.StartSingleAcq());
				Assert.True(controller.StopAcq());
				Assert.True(controller.GetAcqState(out isAcq));
				Assert.False(isAcq);
			}
		}

		[Fact]
		public void GetLastWaveformGivesTheShownChannels()
		{
			using (var sim = new Sim("DPO4000B"))
			{
				var controller = Opened(sim, "", new List<string> { "Voltage" });
				// No trigger is needed, because the sim already holds a waveform. The one tag name
				// given names the first channel and the second falls back to CH2. The units come
				// from the CSV header, and the trigger data no is half the length for the 50 %
				// position.
				Assert.True(controller.GetLastWaveform(out var exist, out var provider, out var triggerDataNo));
				Assert.True(exist);
				Assert.Equal(new[] { "Voltage", "CH2" }, provider.Tags.Select(t => t.tagNo));
				Assert.Equal(new[] { "V", "A" }, provider.Tags.Select(t => t.channelInfo.unit));
				Assert.Equal(0.001, provider.Interval);
				Assert.Equal(Sim.Rows.Count / 2, triggerDataNo);
				for (var ch = 0; ch < 2; ch++)
				{
					byte[] data = null;
					provider.GetData(ch, 0, Sim.Rows.Count - 1, ref data);
					AssertRaw(data, provider.GetChannel(ch).Scale, ch);
				}

				// With both channels hidden the sim lists no sources, so there is no waveform and
				// the provider is null.
				Assert.True(controller.SendCommand("SEL CH1,OFF") && controller.SendCommand("SEL CH2,OFF"));
				Assert.True(controller.GetLastWaveform(out exist, out provider, out triggerDataNo));
				Assert.False(exist);
				Assert.Null(provider);
			}
		}

		[Fact]
		public async Task GetLastWaveformWritesTheDataFile()
		{
			using (var sim = new Sim("DLM"))
			{
				var dir = Directory.CreateTempSubdirectory().FullName;
				var path = Path.Combine(dir, "wave.wvf");
				var controller = new WaveformOsciController();
				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_DL850, path));
				// SMALL sets channel 2 to the sim's 1e-4 step. The header file written at path
				// must give the interval and, for each channel, its scale, 0, the row count and a
				// data file in a folder named after the header file.
				Assert.True(controller.SetChRange("2", RangeType.SMALL));
				Assert.True(controller.GetLastWaveform(out var exist, out var provider, out var triggerDataNo));

				var header = File.ReadAllLines(path);
				Assert.Contains("Interval=0.001", header);
				for (var ch = 0; ch < 2; ch++)
				{
					var values = header.Single(l => l.StartsWith("CH" + (ch + 1) + ",")).Split(',');
					var scale = double.Parse(values[2], CultureInfo.InvariantCulture);
					Assert.Equal(provider.GetChannel(ch).Scale, scale);
					Assert.Equal("0", values[3]);
					Assert.Equal(Sim.Rows.Count.ToString(), values[4]);
					Assert.Equal(Path.Combine(dir, "wave"), Path.GetDirectoryName(values[5]));
					AssertRaw(File.ReadAllBytes(values[5]), scale, ch);
				}

				// the device goes away partway through a long waveform: the data files are closed all the same
				var ch1 = new FileInfo(Path.Combine(dir, "wave", "ch1.dat"));
				File.Delete(path);
				ch1.Delete();
				// The new record length applies only to the waveform the trigger takes. Reading
				// ten million samples runs in the background until ch1.dat has bytes, then the sim
				// stops. Opening ch1.dat with FileShare.None succeeds only once the controller has
				// closed it, and the header file is written again.
				sim.Device.RecordLength = 10000000;
				Assert.True(controller.StartSingleAcq() && controller.ForceTrigger());
				var read = Task.Run(() => controller.GetLastWaveform(out exist, out provider, out triggerDataNo));
				Assert.True(Sim.WaitFor(() => { ch1.Refresh(); return ch1.Exists && ch1.Length > 0; }));
				sim.Device.Stop();
				Assert.False(await read);
				new FileStream(ch1.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
				Assert.True(File.Exists(path));
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void GetDeviceImageWritesTheScreen()
		{
			using (var sim = new Sim("DPO4000B"))
			{
				var path = Path.GetTempFileName();
				// The sim's screen is a blank 320x240 bitmap, so the written file starts with BM.
				Assert.True(Opened(sim).GetDeviceImage(path));
				Assert.Equal("BM", File.ReadAllText(path).Substring(0, 2));
				File.Delete(path);
			}
		}

		[Fact]
		public void SendCommandWithAndWithoutAReply()
		{
			using (var sim = new Sim("DPO4000B"))
			{
				var controller = Opened(sim);
				Assert.True(controller.SendCommand("SEL CH2,OFF"));
				Assert.True(controller.SendCommand("SEL? CH2", out var reply));
				Assert.Equal("OFF", reply);
				// CH9 lies outside the sample CSV's channels, so the sim answers ERR and
				// SendCommand must give false.
				Assert.False(controller.SendCommand("SEL CH9,OFF"));
			}
		}

		[Fact]
		public void SettingsReachTheDeviceAndTheNextWaveform()
		{
			using (var sim = new Sim("DPO4000B"))
			{
				var controller = Opened(sim);
				Assert.True(controller.SetTriggereMode("Advanced"));
				Assert.True(controller.SetTriggerPosition(20));
				Assert.True(controller.SetChRange("1", RangeType.LARGE));
				Assert.True(controller.SetChTrigger("2", 1.5));
				// Each setting must read back from the sim as set. The next waveform then has 40
				// samples (end 39), an interval of 1 / 2000 = 0.0005, a trigger at round(40 * 20 /
				// 100) = 8, and the LARGE step of 0.01 on channel 1.
				Assert.True(controller.SetSampleRate(2000, 40));
				foreach (var query in new[] { "TRIG:MODE?|Advanced", "HOR:POS?|20", "RANGE? CH1|LARGE", "TRIG:LEV? CH2|1.5", "HOR:RECL?|40" })
				{
					Assert.True(controller.SendCommand(query.Split('|')[0], out var reply));
					Assert.Equal(query.Split('|')[1], reply);
				}

				Assert.True(controller.StartSingleAcq() && controller.ForceTrigger());
				Assert.True(controller.GetLastWaveform(out var exist, out var provider, out var triggerDataNo));
				long start = -1, end = -1;
				provider.GetDataRange(ref start, ref end);
				Assert.Equal(39, end);
				Assert.Equal(0.0005, provider.Interval);
				Assert.Equal(8, triggerDataNo);
				Assert.Equal(0.01, provider.GetChannel(0).Scale);
			}
		}
	}
}
