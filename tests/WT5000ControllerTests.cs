/*
 * Checks WT5000Controller against the sim running as a WT5000, which hands out wave records of
 * float values at its UpdatePeriod. The tests cover the type and model check on Open, appending
 * records in order, rejecting wave numbers that jump, and LCD, range, calibration and offline
 * channel setup through one connection.
 */
using System.Collections.Generic;
using System.IO;
using MelviRix.Log;
using Xunit;

namespace MelviRix.Osci.Tests
{
	public class WT5000ControllerTests
	{
		[Fact]
		public void OpenChecksTheTypeAndTheModelAndCloseDisconnects()
		{
			using (var sim = new Sim("WT5000"))
			using (var other = new Sim("SL1000"))
			{
				var controller = new WT5000Controller();
				// Opening fails for a wrong type on the right model and for the right type on an
				// SL1000. Only the WaveTesterC1326B type on a WT5000 reaches Connected.
				Assert.False(controller.Open(sim.Host, OsciDeviceType.PMX_SL1000));
				Assert.False(controller.Open(other.Host, OsciDeviceType.WaveTesterC1326B));
				Assert.True(controller.Open(sim.Host, OsciDeviceType.WaveTesterC1326B));
				Assert.Equal(CommStatus.Connected, controller.GetCommStatus());
				controller.Close();
				Assert.Equal(CommStatus.NotConnected, controller.GetCommStatus());
			}
		}

		[Fact]
		public void StartAcqAppendsTheWaveRecordsInOrder()
		{
			// With a 500 ms period each record holds 1000 * 500 / 1000 = 500 samples and becomes
			// ready 500 ms after the one before. The 1000 samples asserted below therefore take
			// two records, well within the 5 s wait.
			using (var sim = new Sim("WT5000", d => d.UpdatePeriod = 500))
			{
				var controller = new WT5000Controller { UpdateRate = 500 };
				Assert.True(controller.Open(sim.Host, OsciDeviceType.WaveTesterC1326B));
				Assert.True(controller.StartAcq(false));

				Sim.AssertSamples(controller, 0, 1000, 0.001, 0, n => Sim.Row(n, 0));
				Sim.AssertSamples(controller, 1, 1000, 0.001, 0, n => Sim.Row(n, 1));
				Assert.Equal(sim.Device.StartTime, controller.StartTime);
				Assert.True(controller.GetAcqInterval(out var interval));
				Assert.Equal(0.001, interval);

				controller.StopAcq();
				Assert.False(sim.Device.Running);
			}
		}

		[Fact]
		public void WaveNumbersThatJumpFurtherAreACommError()
		{
			// The sim's records follow its 100 ms period, with 100 samples each and a head counter
			// stepping by 1000 / 100 = 10, while the controller is set for 200. The test expects a
			// CommError, no data range and the uncontinuous waveNo entry in the log.
			using (var sim = new Sim("WT5000", d => d.UpdatePeriod = 100))
			{
				var controller = new WT5000Controller { UpdateRate = 200 };
				Assert.True(controller.Open(sim.Host, OsciDeviceType.WaveTesterC1326B));
				Assert.True(controller.StartAcq(false));

				Assert.True(Sim.WaitFor(() => controller.GetCommStatus() == CommStatus.CommError));
				Assert.False(controller.GetDataRange(out var start, out var end));
				Assert.Contains("uncontinuous waveNo", File.ReadAllText(LogWriter.Instance.FilePath));
				controller.Close();
			}
		}

		[Fact]
		public void DeviceControlsActOnTheStandIn()
		{
			using (var sim = new Sim("WT5000"))
			{
				Assert.True(new WT5000Controller().TurnDevLcdOn(OsciDeviceType.WaveTesterC1326B, sim.Host));
				Assert.True(sim.Device.Lcd);

				var controller = new WT5000Controller();
				Assert.True(controller.Open(sim.Host, OsciDeviceType.WaveTesterC1326B));
				Assert.True(controller.TurnDevLcdOff(OsciDeviceType.WaveTesterC1326B, sim.Host));
				Assert.False(sim.Device.Lcd);

				// The records carry floats with gain 2 and offset 0.5 already applied. They must
				// come back for the single offline channel 2 (index 0) as 16-bit words at the 0.01
				// step set here, and current.Scale must be filled in with that step.
				Assert.True(controller.SetRange(new List<OsciChannel> { new OsciChannel { ChNo = 2, Scale = 0.01 } }));
				Assert.True(controller.SendCmdList(sim.Host, new List<CalibChannelSet> { new CalibChannelSet { ChNo = 2, Gain = 2, Offset = 0.5 } }));
				var current = new OsciChannel { ChNo = 2, ChLabel = "Current", Unit = "A" };
				controller.SetupOfflineDevice(new OsciDevice { SampleRate = 1000, Channels = new List<OsciChannel> { current } });

				Assert.True(controller.StartAcq(false));
				Assert.True(controller.GetDevStatus(out var isAcq, out var isRec));
				Assert.True(isAcq && !isRec);
				Assert.Equal(0.01, current.Scale);
				Sim.AssertSamples(controller, 0, 200, 0.01, 0, n => Sim.Row(n, 1) * 2 + 0.5);
				controller.StopAcq();
			}
		}
	}
}
