/*
 * Describes the supported device types, communication states, range choices and the channel model
 * shared by the communication classes. OsciDevice holds the sample rate and channel list read from
 * a device. OsciChannel holds each channel's scale and offset, and CalibChannelSet carries
 * calibration values sent with :CAL.
 */
using System.Collections.Generic;
using System.Linq;

namespace MelviRix.Osci
{
	public enum OsciDeviceType
	{
		WaveTesterC1326B,
		PMX_SL1000,
		PMX_DL350,
		PMX_DL850,
		PMX_DL950,
		PMX_2000,
		PMX_DPO4000B
	}

	public enum CommStatus
	{
		SC_NO_COMM,
		SC_OPENED_COMM,
		SC_DATA_END_LATCHED,
		SC_WORK_COMPLETED,

		// WT5000Controller用名称
		NotConnected = SC_NO_COMM,
		Connected = SC_OPENED_COMM,
		CommError = SC_WORK_COMPLETED
	}

	public enum RangeType
	{
		AUTO,
		SMALL,
		MIDDLE,
		LARGE
	}

	/// <summary>
	/// 示波器设备: 采样率与通道设定
	/// </summary>
	public class OsciDevice
	{
		public double SampleRate { get; set; }	// 设备采样率 (Hz)
		public List<OsciChannel> Channels { get; set; } = new List<OsciChannel>();

		/// <summary>
		/// 通道数据保存的采样率
		/// </summary>
		public double GetChannelsSampleRate()
		{
			// The slowest channel sets the rate: 10000 Hz with a largest ratio of 4 gives 2500 Hz.
			// An empty channel list makes Max throw.
			return SampleRate / Channels.Max(c => c.SampleRateRatio);
		}
	}

	/// <summary>
	/// 示波器通道: 值 = 原始值 × Scale + Offset
	/// </summary>
	public class OsciChannel
	{
		public int ChNo { get; set; }
		public int SubChNo { get; set; }
		public string ChLabel { get; set; }
		public string Unit { get; set; }
		public double Scale { get; set; }
		public double Offset { get; set; }
		public int SampleRateRatio { get; set; } = 1;	// 设备采样率 / 通道采样率

		/// <summary>
		/// An equality test on both numbers, not an ordering; SetRange uses it to find the matching
		/// channel.
		/// </summary>
		public bool CompareTo(int chNo, int subChNo)
		{
			return ChNo == chNo && SubChNo == subChNo;
		}
	}

	/// <summary>
	/// 通道校准设定: 设备对测量值施加 值 × Gain + Offset
	/// </summary>
	public class CalibChannelSet
	{
		public int ChNo { get; set; }
		public int SubChNo { get; set; }
		/// <summary>
		/// Gain defaults to 1, so an unset gain leaves values unscaled.
		/// </summary>
		public double Gain { get; set; } = 1;
		public double Offset { get; set; }
	}
}
