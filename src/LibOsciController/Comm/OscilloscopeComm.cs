/*
 * Drives single-shot waveform oscilloscopes with SCPI commands over ScpiComm. A caller arms an
 * acquisition with StartSingleAcq and polls GetAcqState until the trigger has fired. It then reads
 * the channel list, the waveform length, axis parameters and Int16 data blocks. Setter methods
 * send one command line each, and Send confirms it with *OPC?. Channel names given as digits
 * become "CH" names only in the range and trigger commands.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelviRix.Osci
{
	/// <summary>
	/// 单次波形示波器通讯 (WaveformOsciController用)
	/// </summary>
	public interface IOscilloscopeComm
	{
		bool Open(string host);
		void Close();

		bool StartSingleAcq();
		bool GetAcqState(ref bool isAcq);
		bool StopAcq();
		bool ForceTrigger();

		bool GetWaveformChList(ref List<string> chList);
		bool GetDeviceImage(string path);

		bool TestCommand(string cmd, out string reply);
		bool TestSendCommand(string cmd);

		bool SetTriggereMode(string mode);
		bool SetTriggerPosition(double percent);
		bool SetChRange(string ch, RangeType range);
		bool SetChTrigger(string ch, double level);
		bool SetSampleRate(long sampleRate, long recordLength);

		bool GetWaveformDataLength(string ch, ref long len);
		bool GetWaveformData(string ch, long start, long end, ref byte[] dataBytes);
		bool GetWaveformXAxisParam(string ch, ref string unit, ref double scale, ref long zeroDataNo);
		bool GetWaveformYAxisParam(string ch, ref double offset, ref double scale);
		bool GetWaveformYAxisUnit(string ch, ref string unit);
	}

	/// <summary>
	/// 单次波形示波器通讯 (通道名: CH1 ~ CH4, AUX)
	/// </summary>
	public class OscilloscopeComm : ScpiComm, IOscilloscopeComm
	{
		public OscilloscopeComm(string model) : base(model)
		{
		}

		public bool StartSingleAcq()
		{
			// Arms one acquisition; GetAcqState reports whether the device is still waiting for
			// the trigger.
			return Send("ACQ:STATE RUN");
		}

		/// <summary>
		/// 是否在等待触发 (单次波形未取得)
		/// </summary>
		public bool GetAcqState(ref bool isAcq)
		{
			string reply;
			var ret = Query("ACQ:STATE?", out reply);
			if (ret)
				isAcq = (reply == "1");

			return ret;
		}

		public bool StopAcq()
		{
			return Send("ACQ:STATE STOP");
		}

		public bool ForceTrigger()
		{
			return Send("TRIG FORCE");
		}

		/// <summary>
		/// 持有波形的通道 (显示中的通道)
		/// </summary>
		public bool GetWaveformChList(ref List<string> chList)
		{
			string reply;
			var ret = Query("DATA:SOURCES?", out reply);
			if (ret)
				chList = reply.Split(',').Where(ch => ch.Length > 0).ToList();

			return ret;
		}

		public bool GetDeviceImage(string path)
		{
			byte[] image;
			// The hard-copy block is written unchanged to path, replacing any existing file;
			// nothing is written when the query fails.
			var ret = QueryBlock("HARDCOPY?", out image);
			if (ret)
				File.WriteAllBytes(path, image);

			return ret;
		}

		/// <summary>
		/// Passes the raw command through. TestSendCommand, by contrast, goes through Send and so
		/// waits for *OPC?.
		/// </summary>
		public bool TestCommand(string cmd, out string reply)
		{
			return Query(cmd, out reply);
		}

		public bool TestSendCommand(string cmd)
		{
			return Send(cmd);
		}

		public bool SetTriggereMode(string mode)
		{
			// The mode string is sent as given, without checking.
			return Send("TRIG:MODE " + mode);
		}

		public bool SetTriggerPosition(double percent)
		{
			// Uses the invariant culture, so 12.5 is sent as "HOR:POS 12.5" whatever the local
			// decimal separator.
			return Send(Format("HOR:POS {0}", percent));
		}

		public bool SetChRange(string ch, RangeType range)
		{
			// The enum is formatted by name; channel "1" with MIDDLE sends "RANGE CH1,MIDDLE".
			return Send(Format("RANGE {0},{1}", ChName(ch), range));
		}

		public bool SetChTrigger(string ch, double level)
		{
			return Send(Format("TRIG:LEV {0},{1}", ChName(ch), level));
		}

		public bool SetSampleRate(long sampleRate, long recordLength)
		{
			// Sample rate and record length go in one line, so one *OPC? confirms both.
			return Send(Format("HOR:SRATE {0};HOR:RECL {1}", sampleRate, recordLength));
		}

		public bool GetWaveformDataLength(string ch, ref long len)
		{
			string reply;
			// Unlike SetChRange and SetChTrigger, the channel is sent as given, without ChName.
			var ret = Query("WFM:LEN? " + ch, out reply);
			if (ret)
				len = long.Parse(reply);

			return ret;
		}

		/// <summary>
		/// 读取波形数据点 [start, end): Int16
		/// </summary>
		public bool GetWaveformData(string ch, long start, long end, ref byte[] dataBytes)
		{
			return QueryBlock(Format("CURVE? {0},{1},{2}", ch, start, end), out dataBytes);
		}

		/// <summary>
		/// 时间轴: 单位 ("s"), 每点的时间, 触发点
		/// </summary>
		public bool GetWaveformXAxisParam(string ch, ref string unit, ref double scale, ref long zeroDataNo)
		{
			string reply;
			var ret = Query("WFM:XAX? " + ch, out reply);
			if (ret)
			{
				// The reply is "unit,scale,zeroDataNo"; "s,1E-06,500" means 1 µs per point with
				// the trigger at point 500.
				var values = reply.Split(',');
				unit = values[0];
				scale = ToDouble(values[1]);
				zeroDataNo = long.Parse(values[2]);
			}

			return ret;
		}

		/// <summary>
		/// 值轴: 值 = 原始值 × scale + offset
		/// </summary>
		public bool GetWaveformYAxisParam(string ch, ref double offset, ref double scale)
		{
			string[] values;
			// The Y-axis reply is "unit,offset,scale". With "V,0.5,0.001", a raw value of 1000 is
			// 1000 × 0.001 + 0.5 = 1.5 V.
			var ret = QueryYAxis(ch, out values);
			if (ret)
			{
				offset = ToDouble(values[1]);
				scale = ToDouble(values[2]);
			}

			return ret;
		}

		public bool GetWaveformYAxisUnit(string ch, ref string unit)
		{
			string[] values;
			var ret = QueryYAxis(ch, out values);
			if (ret)
				unit = values[0];

			return ret;
		}

		private bool QueryYAxis(string ch, out string[] values)
		{
			string reply;
			var ret = Query("WFM:YAX? " + ch, out reply);
			// values is null on failure, and both callers read it only when ret is true.
			values = ret ? reply.Split(',') : null;

			return ret;
		}

		/// <summary>
		/// "1" ~ "4" 为 CH1 ~ CH4
		/// </summary>
		private static string ChName(string ch)
		{
			// "2" becomes "CH2", while "AUX" passes unchanged; an empty string throws on ch[0].
			return char.IsDigit(ch[0]) ? "CH" + ch : ch;
		}
	}

	/// <summary>
	/// These subclasses only pass the model name that Open checks against *IDN?.
	/// </summary>
	public class DPO4000BComm : OscilloscopeComm
	{
		public DPO4000BComm() : base("DPO4000B")
		{
		}
	}

	public class DLMComm : OscilloscopeComm
	{
		public DLMComm() : base("DLM")
		{
		}
	}
}
