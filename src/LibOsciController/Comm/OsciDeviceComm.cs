/*
 * Implements SCPI control of continuous-acquisition devices on top of ScpiComm. AcqDeviceComm
 * opens the connection, then reads the sample rate and channel list into Device. SetRange later
 * sends the new ranges and mirrors them into that same Device. OsciDeviceComm adds recording,
 * latching and raw block reads. It keeps lastLatchCount, which StartAcq and StartRec reset, so
 * GetLatchCount can tell when acquisition has ended. The model subclasses only supply the name
 * that Open checks against *IDN?.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Osci
{
	/// <summary>
	/// 连续采集示波器通讯 (OsciController用)
	/// </summary>
	public interface IOsciDeviceComm
	{
		OsciDevice Device { get; set; }

		bool Open(string host);
		void Close();

		bool GetDevStatus(ref bool isAcq, ref bool isRec);
		bool StartAcq(bool waitRunning);
		bool StopAcq();
		bool StartRec();
		bool StopRec();
		bool IsRunning();
		bool GetAcqStartTime(ref DateTime startTime);

		bool ExecLatch();
		bool GetLatchCount(ref long count, ref bool isEnd);
		bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long fromLatch, long toLatch, ref byte[] dataBytes, ref long pointCount);

		bool TurnLcdOn(string host);
		bool TurnLcdOff(string host);
		bool SetRange(List<OsciChannel> newRanges);
		bool SendCmdList(string host, List<CalibChannelSet> cmdList);
	}

	/// <summary>
	/// 连续采集设备共通的控制 (OsciDeviceComm, WT5000Comm)
	/// </summary>
	public abstract class AcqDeviceComm : ScpiComm
	{
		protected AcqDeviceComm(string model) : base(model)
		{
		}

		public OsciDevice Device { get; set; }

		public override bool Open(string host)
		{
			// ReceiveSetting runs only after the connection and model check succeed, so Device is
			// filled only when Open returns true.
			return base.Open(host) && ReceiveSetting();
		}

		/// <summary>
		/// 读取设备的采样率与通道设定至Device
		/// </summary>
		public bool ReceiveSetting()
		{
			// channels starts as null because && skips the :CHAN? query when the rate query fails,
			// and the compiler then cannot treat it as assigned.
			string rate, channels = null;
			var ret = Query(":ACQ:SRATE?", out rate) && Query(":CHAN?", out channels);
			if (ret)
			{
				// A new OsciDevice replaces any earlier one on every call. The reply holds
				// channels separated by ';', and each channel has seven ',' fields. For example,
				// "1,0,U1,V,0.001,0,1" is channel 1, sub-channel 0, label U1, unit V, scale 0.001,
				// offset 0 and ratio 1.
				Device = new OsciDevice { SampleRate = ToDouble(rate) };
				foreach (var ch in channels.Split(';').Select(c => c.Split(',')))
				{
					Device.Channels.Add(new OsciChannel
					{
						ChNo = int.Parse(ch[0]),
						SubChNo = int.Parse(ch[1]),
						ChLabel = ch[2],
						Unit = ch[3],
						Scale = ToDouble(ch[4]),
						Offset = ToDouble(ch[5]),
						SampleRateRatio = int.Parse(ch[6])
					});
				}
			}

			return ret;
		}

		public bool GetDevStatus(ref bool isAcq, ref bool isRec)
		{
			string reply;
			var ret = Query(":STAT?", out reply);
			if (ret)
			{
				// The first character is the acquisition flag and the last is the record flag;
				// "1,0" means acquiring but not recording.
				isAcq = reply.StartsWith("1");
				isRec = reply.EndsWith("1");
			}

			return ret;
		}

		public bool IsRunning()
		{
			var isAcq = false;
			var isRec = false;

			// Also returns false when the status query itself fails.
			return GetDevStatus(ref isAcq, ref isRec) && isAcq;
		}

		/// <summary>
		/// 开始采集 (waitRunning: 确认设备已在采集)
		/// </summary>
		public virtual bool StartAcq(bool waitRunning)
		{
			// With waitRunning, the status is checked once right after the start command, without
			// retrying.
			return Send(":ACQ:START") && (!waitRunning || IsRunning());
		}

		public bool StopAcq()
		{
			return Send(":ACQ:STOP");
		}

		public bool TurnLcdOn(string host)
		{
			return SendTo(host, ":DISP:LCD ON");
		}

		public bool TurnLcdOff(string host)
		{
			return SendTo(host, ":DISP:LCD OFF");
		}

		/// <summary>
		/// 量程与偏移量设定至设备与Device
		/// </summary>
		public bool SetRange(List<OsciChannel> newRanges)
		{
			// All ranges go in one line joined by ';', and Send appends *OPC?. Two channels give
			// ":CHAN:RANGE 1,0,0.001,0;:CHAN:RANGE 2,0,0.001,0".
			var ret = Send(string.Join(";", newRanges.Select(c => Format(":CHAN:RANGE {0},{1},{2},{3}", c.ChNo, c.SubChNo, c.Scale, c.Offset))));
			if (ret)
			{
				foreach (var range in newRanges)
				{
					// Device must already exist, which only happens through ReceiveSetting. A
					// range with no matching ChNo and SubChNo is still sent but is not recorded
					// locally.
					var ch = Device.Channels.Find(c => c.CompareTo(range.ChNo, range.SubChNo));
					if (ch != null)
					{
						ch.Scale = range.Scale;
						ch.Offset = range.Offset;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// 校准情报发送至设备
		/// </summary>
		public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
		{
			// SendTo reuses the open connection, or connects to host only for this command.
			return SendTo(host, string.Join(";", cmdList.Select(c => Format(":CAL {0},{1},{2},{3}", c.ChNo, c.SubChNo, c.Gain, c.Offset))));
		}
	}

	/// <summary>
	/// 连续采集示波器通讯: 锁存采集数据数 按锁存范围读取原始数据
	/// </summary>
	public class OsciDeviceComm : AcqDeviceComm, IOsciDeviceComm
	{
		public OsciDeviceComm(string model) : base(model)
		{
		}

		public override bool StartAcq(bool waitRunning)
		{
			// Resetting the count keeps the first GetLatchCount of a new run from comparing
			// against the previous run's final count.
			lastLatchCount = 0;
			return base.StartAcq(waitRunning);
		}

		/// <summary>
		/// 开始记录 (同时开始采集)
		/// </summary>
		public bool StartRec()
		{
			lastLatchCount = 0;
			return Send(":REC:START");
		}

		public bool StopRec()
		{
			return Send(":REC:STOP");
		}

		public bool GetAcqStartTime(ref DateTime startTime)
		{
			string reply;
			var ret = Query(":ACQ:STARTTIME?", out reply);
			if (ret)
				startTime = ToDateTime(reply);

			return ret;
		}

		public bool ExecLatch()
		{
			return Send(":ACQ:LATCH");
		}

		/// <summary>
		/// 取锁存的采集数据数 (采集已结束 且与上次相同时: 返回false isEnd)
		/// </summary>
		public bool GetLatchCount(ref long count, ref bool isEnd)
		{
			string reply;
			var ret = Query(":ACQ:LATCH?", out reply);
			if (ret)
			{
				var values = reply.Split(',');
				count = long.Parse(values[0]);
				// The reply is "count,endFlag". isEnd is true only when the device reports the end
				// and the count has not changed. With a previous count of 500, "500,1" ends the
				// run, while "520,1" does not, because new data was still latched.
				isEnd = (values[1] == "1" && count == lastLatchCount);
				lastLatchCount = count;

				// Returns false both on a failed query and at the end; the caller tells the two
				// apart by isEnd.
				ret = !isEnd;
			}

			return ret;
		}

		/// <summary>
		/// 读取锁存范围 [fromLatch, toLatch) 的原始数据 (Int16, 每sampleRateRatio个取1个)
		/// </summary>
		public bool GetRawData(int chNo, int subChNo, int sampleRateRatio, long fromLatch, long toLatch, ref byte[] dataBytes, ref long pointCount)
		{
			var ret = QueryBlock(Format(":ACQ:DATA? {0},{1},{2},{3},{4}", chNo, subChNo, sampleRateRatio, fromLatch, toLatch), out dataBytes);
			if (ret)
				pointCount = dataBytes.Length / 2;

			return ret;
		}

		private long lastLatchCount;
	}

	/// <summary>
	/// The model classes differ only in the model name that Open compares with the second *IDN?
	/// field.
	/// </summary>
	public class SL1000Comm : OsciDeviceComm
	{
		public SL1000Comm() : base("SL1000")
		{
		}
	}

	public class DL350Comm : OsciDeviceComm
	{
		public DL350Comm() : base("DL350")
		{
		}
	}

	public class DL850Comm : OsciDeviceComm
	{
		public DL850Comm() : base("DL850")
		{
		}
	}

	public class DL950Comm : OsciDeviceComm
	{
		public DL950Comm() : base("DL950")
		{
		}
	}

	public class PICO2000Comm : OsciDeviceComm
	{
		public PICO2000Comm() : base("PICO2000")
		{
		}
	}
}
