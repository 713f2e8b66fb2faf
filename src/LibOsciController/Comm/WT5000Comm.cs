/*
 * Reads waveform records from the WT5000 model on top of AcqDeviceComm's connection and settings.
 * A caller polls IsDataReady, then calls ReadData, which first reads the header and then one data
 * block for every channel in Device. Device must have been filled by Open first.
 */
using System;
using System.Linq;

namespace MelviRix.Osci
{
	/// <summary>
	/// WaveTester C1326B 通讯: 每个更新周期一个波形记录
	/// </summary>
	public class WT5000Comm : AcqDeviceComm
	{
		public WT5000Comm() : base("WT5000")
		{
		}

		public bool IsDataReady()
		{
			string reply;
			return Query(":WAVE:READY?", out reply) && reply == "1";
		}

		/// <summary>
		/// 读取一个波形记录: Device各通道 waveNum个float32 (waveSize字节) 按32字节对齐 后接以-1E+30开始的32字节
		/// </summary>
		public bool ReadData(out byte[] data, out DateTime time, out int waveNo, out int waveNum, out int waveSize)
		{
			time = DateTime.MinValue;
			waveNo = -1;
			waveNum = 0;
			waveSize = 0;

			string head;
			data = null;
			// The data request lists every channel number in Device, such as ":WAVE:DATA? 1,2,3".
			// It runs only if the header query succeeded.
			var ret = Query(":WAVE:HEAD?", out head) && QueryBlock(":WAVE:DATA? " + string.Join(",", Device.Channels.Select(c => c.ChNo)), out data);
			if (ret)
			{
				var values = head.Split(',');
				time = ToDateTime(values[0]);
				waveNo = int.Parse(values[1]);
				waveNum = int.Parse(values[2]);
				// The header is "time,waveNo,waveNum"; a waveNum of 1000 gives waveSize 4000 bytes
				// per channel.
				waveSize = waveNum * sizeof(float);
			}

			return ret;
		}
	}
}
