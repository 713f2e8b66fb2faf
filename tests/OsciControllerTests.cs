/*
 * Drives OsciController against the in-process Sim, which plays the sample CSV at 1000 Hz over
 * loopback. The tests cover open and close, acquisition with and without device recording, a
 * device that ends its acquisition or goes away, the LCD, range, calibration and offline channel
 * setup, and the 20000-sample buffer. Samples read back are compared with the CSV rows, which
 * repeat as the data no wraps, at the scale and offset the sim encodes its raw words with.
 */
using System;
using System.Collections.Generic;
using MelviRix.Osci;
using Xunit;

namespace MelviRix.Osci.Tests
{
	public class OsciControllerTests
	{
		/// <summary>
		/// Opens the sim as an SL1000 and starts acquiring; startDevRec is passed on to StartAcq,
		/// which with true also starts recording on the device.
		/// </summary>
		private static OsciController Started(Sim sim, bool startDevRec = false)
		{
			var controller = new OsciController();
			Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_SL1000));
			Assert.True(controller.StartAcq(startDevRec));
			return controller;
		}

		[Fact]
		public void OpenChecksTheModelOfEachTypeAndCloseDisconnects()
		{
			// Each device type paired with the model the sim reports in its *IDN? reply, so every
			// Open here meets a matching model.
			var models = new Dictionary<OsciDeviceType, string>
			{
				{ OsciDeviceType.PMX_SL1000, "SL1000" }, { OsciDeviceType.PMX_DL350, "DL350" }, { OsciDeviceType.PMX_DL850, "DL850" },
				{ OsciDeviceType.PMX_DL950, "DL950" }, { OsciDeviceType.PMX_2000, "PICO2000" }
			};
			foreach (var model in models)
			{
				using (var sim = new Sim(model.Value))
				{
					var controller = new OsciController();
					Assert.True(controller.Open(sim.Host, model.Key));
					Assert.Equal(CommStatus.SC_OPENED_COMM, controller.GetCommStatus());
					controller.Close();
					Assert.Equal(CommStatus.SC_NO_COMM, controller.GetCommStatus());
				}
			}

			using (var sim = new Sim("DL850"))
			{
				// A DL850 sim opened as an SL1000 must fail. With a creator that builds a
				// DL850Comm for the DPO4000B type, the same sim opens, so the comm built for a
				// type decides which model is accepted.
				Assert.False(new OsciController().Open(sim.Host, OsciDeviceType.PMX_SL1000));

				var creators = new Dictionary<OsciDeviceType, CreateCommInstanceFunc> { { OsciDeviceType.PMX_DPO4000B, host => new DL850Comm() } };
				Assert.True(new OsciController(creators).Open(sim.Host, OsciDeviceType.PMX_DPO4000B));
			}
		}

		[Fact]
		public void StartAcqReadsTheSamplesInOrderUntilStopAcq()
		{
			using (var sim = new Sim("SL1000"))
			{
				var controller = Started(sim);
				Assert.True(controller.IsDataProviderConstructed());
				// The controller's start time must equal the moment the sim took when the
				// acquisition started, and the interval is 1 / 1000 Hz.
				Assert.Equal(sim.Device.StartTime, controller.StartTime);
				Assert.True(controller.GetAcqInterval(out var interval));
				Assert.Equal(0.001, interval);

				// Scale 0.001 and offset 0 are the sim's channel defaults; channel index 0 and 1
				// hold CSV columns 0 and 1.
				Sim.AssertSamples(controller, 0, 200, 0.001, 0, n => Sim.Row(n, 0));
				Sim.AssertSamples(controller, 1, 200, 0.001, 0, n => Sim.Row(n, 1));

				controller.StopAcq();
				Assert.False(sim.Device.Running);
			}
		}

		[Fact]
		public void StartAcqWithDevRecRecordsUntilStopDevRec()
		{
			using (var sim = new Sim("DL950"))
			{
				var controller = new OsciController();
				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_DL950));
				// A freshly started sim neither acquires nor records. After StopDevRec only
				// recording ends, and the acquisition keeps running until StopAcq.
				Assert.True(controller.GetDevStatus(out var isAcq, out var isRec));
				Assert.False(isAcq || isRec);

				Assert.True(controller.StartAcq(true));
				Assert.True(controller.GetDevStatus(out isAcq, out isRec));
				Assert.True(isAcq && isRec);

				controller.StopDevRec();
				Assert.True(controller.GetDevStatus(out isAcq, out isRec));
				Assert.True(isAcq && !isRec);
				controller.StopAcq();
			}
		}

		[Fact]
		public void StartDevAcqAndStopDevAcq()
		{
			using (var sim = new Sim("PICO2000"))
			{
				var controller = new OsciController();
				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_2000));
				Assert.True(controller.StartDevAcq());
				Assert.True(sim.Device.Running && !sim.Device.Recording);

				controller.StopDevAcq();
				Assert.False(sim.Device.Running);
			}
		}

		[Fact]
		public void AnAcquisitionTheDeviceEndsIsReadWholeAndRaisesFileEndOnce()
		{
			// With OnePass the sim plays the rows once and its latch reply flags the end once all
			// rows are latched. All of them must then be readable up to data no Rows.Count - 1,
			// and FileEndEvent must fire exactly once, even after StopAcq.
			using (var sim = new Sim("SL1000", d => d.OnePass = true))
			{
				var controller = new OsciController();
				var ends = 0;
				controller.FileEndEvent += (s, e) => ends++;
				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_SL1000));
				Assert.True(controller.StartAcq(false));

				Assert.True(Sim.WaitFor(() => controller.GetCommStatus() == CommStatus.SC_DATA_END_LATCHED));
				Sim.AssertSamples(controller, 1, Sim.Rows.Count, 0.001, 0, n => Sim.Row(n, 1));
				Assert.True(controller.GetDataRange(out var start, out var end));
				Assert.Equal(Sim.Rows.Count - 1, end);
				controller.StopAcq();
				Assert.Equal(1, ends);
			}
		}

		[Fact]
		public void ADeviceThatGoesAwayCompletesTheWorkAndTheDataIsGone()
		{
			// Not in a using block, because the sim is disposed partway through. Stop closes every
			// connection, after which the work must complete and the data range must be gone.
			var sim = new Sim("SL1000");
			var controller = Started(sim);
			Assert.True(Sim.WaitFor(() => controller.GetDataRange(out var s, out var e) && e > 0));

			sim.Dispose();
			Assert.True(Sim.WaitFor(() => controller.GetCommStatus() == CommStatus.SC_WORK_COMPLETED));
			Assert.False(controller.GetDataRange(out var start, out var end));
			controller.Close();
		}

		[Fact]
		public void TurnDevLcdWithAndWithoutAnOpenConnection()
		{
			using (var sim = new Sim("DL350"))
			{
				var unopened = new OsciController();
				// The LCD calls work without Open by connecting to the given host, and also on a
				// controller that already holds a connection.
				Assert.True(unopened.TurnDevLcdOn(OsciDeviceType.PMX_DL350, sim.Host));
				Assert.True(sim.Device.Lcd);
				Assert.True(unopened.TurnDevLcdOff(OsciDeviceType.PMX_DL350, sim.Host));
				Assert.False(sim.Device.Lcd);

				var opened = new OsciController();
				Assert.True(opened.Open(sim.Host, OsciDeviceType.PMX_DL350));
				Assert.True(opened.TurnDevLcdOn(OsciDeviceType.PMX_DL350, sim.Host));
				Assert.True(sim.Device.Lcd);
			}
		}

		[Fact]
		public void SetRangeChangesWhatIsAcquired()
		{
			using (var sim = new Sim("SL1000"))
			{
				var controller = new OsciController();
				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_SL1000));
				// Scale 0.01 and offset 1 make the sim encode raw = round((value - 1) / 0.01). For
				// example, 1.237 gives raw 24, which is read back as 1.24, within the 0.0101
				// tolerance.
				Assert.True(controller.SetRange(new List<OsciChannel> { new OsciChannel { ChNo = 1, Scale = 0.01, Offset = 1 } }));
				Assert.Equal(0.01, sim.Device.Channels[0].Scale);

				Assert.True(controller.StartAcq(false));
				Sim.AssertSamples(controller, 0, 100, 0.01, 1, n => Sim.Row(n, 0));
				controller.StopAcq();
			}
		}

		[Fact]
		public void SendCmdListCalibratesTheSamples()
		{
			using (var sim = new Sim("DL850"))
			{
				var controller = new OsciController();
				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_DL850));
				// A gain of 2 and an offset of 0.5 on channel 2 make the sim send CSV column 1
				// times 2 plus 0.5.
				Assert.True(controller.SendCmdList(sim.Host, new List<CalibChannelSet> { new CalibChannelSet { ChNo = 2, Gain = 2, Offset = 0.5 } }));

				Assert.True(controller.StartAcq(false));
				Sim.AssertSamples(controller, 1, 100, 0.001, 0, n => Sim.Row(n, 1) * 2 + 0.5);
				controller.StopAcq();
			}
		}

		[Fact]
		public void AnOfflineDeviceChoosesTheChannelsAndGetsTheirScales()
		{
			using (var sim = new Sim("SL1000"))
			{
				// The offline device lists only channel 2, so controller index 0 reads CSV column
				// 1. The channel's Scale must be filled in with the sim's 0.001 once StartAcq
				// runs.
				var current = new OsciChannel { ChNo = 2, ChLabel = "Current", Unit = "A" };
				var controller = new OsciController();
				controller.SetupOfflineDevice(new OsciDevice { SampleRate = 1000, Channels = new List<OsciChannel> { current } });

				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_SL1000));
				Assert.True(controller.StartAcq(false));
				Assert.Equal(0.001, current.Scale);
				Sim.AssertSamples(controller, 0, 100, 0.001, 0, n => Sim.Row(n, 1));
				controller.StopAcq();
			}
		}
	}

	public class OsciControllerBufferTests
	{
		[Fact]
		public void DataThatLeftTheTwentySecondBufferIsReportedMissed()
		{
			using (var sim = new Sim("SL1000"))
			{
				var controller = new OsciController();
				Assert.True(controller.Open(sim.Host, OsciDeviceType.PMX_SL1000));
				Assert.True(controller.StartAcq(false));

				// At 1000 Hz the 20000-sample buffer holds 20 s, so the start moves past 0 after
				// about 20 s; the wait allows 30 s. One data no before the start has left the
				// buffer, so the read fails with dataMissed set.
				Assert.True(Sim.WaitFor(() => controller.GetDataRange(out var s, out var e) && s > 0, 30000));
				Assert.True(controller.GetDataRange(out var start, out var end));
				Assert.Equal(20000, end - start + 1);
				Assert.False(controller.GetData(0, start - 1, end, out var dataMissed, out var data));
				Assert.True(dataMissed);
				controller.StopAcq();
			}
		}
	}
}
