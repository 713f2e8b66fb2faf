/*
 * Controls a WT5000-type acquisition device through WT5000Comm and buffers its waveform blocks in
 * a MemDataProvider for readers to query. Open creates and opens the connection, and StartAcq
 * loads device settings, merges them into any offline device and starts a background task running
 * StartAcqMemData. That task polls ReadData, checks that block numbers run in sequence, and passes
 * each accepted block to UpdateMemData. UpdateMemData builds the provider from the first block and
 * then converts and appends each block per channel. commLockObject serialises use of comm, while
 * dataLockObject guards memDataProvider between the worker and GetDataRange/GetData.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;

namespace MelviRix.Osci
{
	public class WT5000Controller : IOsciController
	{
		WT5000Comm			comm;
		OsciDevice			offlineDev;

		Task				acqTask;
		bool				stopFlag;

		MemDataProvider		memDataProvider;
		CommStatus			commStatus;

		/// <summary>
		/// Guards every call into comm made by both the caller and the acquisition task.
		/// </summary>
		Object				commLockObject;
		/// <summary>
		/// Guards memDataProvider, which the acquisition task creates and fills while readers query
		/// it.
		/// </summary>
		Object				dataLockObject;

        public DateTime StartTime { get; set; }

        public int UpdateRate { get; set; }
        /// <summary>
        /// Expected step between consecutive block numbers; integer division gives 5 for UpdateRate
        /// 200, 3 for 300, and 1 for 1000 or more, and 0 falls back to 5.
        /// </summary>
        int waveNoDiff
        {
            get
            {
                int diff = 1;
                if (UpdateRate == 0) diff = 5;
                else if (UpdateRate >= 1000) diff = 1;
                else diff = 1000 / UpdateRate;
                return diff;
            }
        }

        public WT5000Controller()
		{
            StartTime = DateTime.MinValue;

			comm = null;
			offlineDev = null;

			acqTask = null;
			stopFlag = true;

			memDataProvider = null;
			commStatus = CommStatus.NotConnected;

			commLockObject = new Object();
			dataLockObject = new Object();
		}

        /// <summary>
        /// Any earlier connection is closed first, and only WaveTesterC1326B gets a comm object, so
        /// other device types return false and leave comm null.
        /// </summary>
        public bool Open(string host, OsciDeviceType devType = OsciDeviceType.WaveTesterC1326B)
		{
            if (comm != null) Close();

			if (devType == OsciDeviceType.WaveTesterC1326B)
				comm = new WT5000Comm();
			else
				comm = null;

			bool	ret = false;

			if (comm != null)
			{
				ret = comm.Open(host);
				if (ret)
					commStatus = CommStatus.Connected;
			}

			return ret;
		}

		public void Close()
		{
			// The worker is stopped and awaited before comm is closed and nulled, so it never
			// polls a closed connection.
			if (acqTask != null)
			{
				stopFlag = true;
				acqTask.Wait();
				acqTask = null;
			}

			lock(commLockObject)
			{
				if (comm != null)
				{
					commStatus = CommStatus.NotConnected;
					comm.Close();
					comm = null;
				}
			}
		}

		public void SetupOfflineDevice(OsciDevice dev)
		{
			offlineDev = dev;
		}

		public CommStatus GetCommStatus()
		{
			return commStatus;
		}

		/// <summary>
		/// Both flags stay false and the result is false when no connection exists.
		/// </summary>
		public bool GetDevStatus(out bool isAcq, out bool isRec)
		{
			isAcq = false;
			isRec = false;

			bool	ret = false;

			lock(commLockObject)
			{
				if (comm != null)
					ret = comm.GetDevStatus(ref isAcq, ref isRec);
			}

			return ret;
		}

		/// <summary>
		/// Acquisition starts only with an open connection and no worker running. ReceiveSetting
		/// must succeed first, so UpdateCommDevice merges calibration into a fresh device
		/// description.
		/// </summary>
		public bool StartAcq(bool startDevRec)
		{
			bool	ret = false;

			if (comm != null && acqTask == null)
			{
				ret = comm.ReceiveSetting();

				if (ret)
				    UpdateCommDevice();

				bool	isAcq = false;
				bool	isRec = false;
				if (ret && GetDevStatus(out isAcq, out isRec))
				{
                    // A device that is already acquiring is stopped first; acqTask is null here,
                    // so StopAcq only calls comm.StopAcq.
                    if (isAcq) 
                        StopAcq();

				    ret = comm.StartAcq(true);

					if (ret)
					{
						stopFlag = false;
						// Clearing the provider makes the first block of this run rebuild it with
						// a new start time.
						memDataProvider = null;

						acqTask = new Task(StartAcqMemData);
						acqTask.Start();
					}
					else
						comm.StopAcq();
				}
			}

			return ret;
		}

		/// <summary>
		/// The device is stopped before the worker is signalled and awaited.
		/// </summary>
		public void StopAcq()
		{
			lock (commLockObject)
			{
				if (comm != null)
					comm.StopAcq();
			}

			if (acqTask != null)
			{
				stopFlag = true;
				acqTask.Wait();
				acqTask = null;
			}
		}

		public bool StartDevRec()
		{
			return true;
		}

		public void StopDevRec()
		{
		}

		public bool StartDevAcq()
		{
			return true;
		}

		public void StopDevAcq()
		{
		}

        /// <summary>
        /// A comm object may be created here without Open, so the LCD can be switched using only
        /// the host argument.
        /// </summary>
        public bool TurnDevLcdOn(OsciDeviceType devType, string host)
        {
            bool ret = false;

            lock(commLockObject)
            {
                if (comm == null && devType == OsciDeviceType.WaveTesterC1326B)
                    comm = new WT5000Comm();

                ret = (comm != null && comm.TurnLcdOn(host));
            }
            return ret;
        }

        public bool TurnDevLcdOff(OsciDeviceType devType, string host)
        {
            bool ret = false;

            lock (commLockObject)
            {
                if (comm == null && devType == OsciDeviceType.WaveTesterC1326B)
                    comm = new WT5000Comm();

                ret = (comm != null && comm.TurnLcdOff(host));
            }
            return ret;
        }

        public bool IsDataProviderConstructed()
		{
			return (memDataProvider != null);
		}

		public bool GetAcqInterval(out double interval)
		{
			interval = 0.0f;

			bool	ret = false;

			lock (dataLockObject)
			{
				if (memDataProvider != null)
				{
					interval = memDataProvider.Interval;
					ret = true;
				}
			}
			return ret;
		}

		public bool GetDataRange(out long startDataNo, out long endDataNo)
		{
			startDataNo = 0;
			endDataNo = 0;

			bool	ret = false;

			lock (dataLockObject)
			{
				// After a CommError the buffered range is no longer reported.
				if (memDataProvider != null && commStatus != CommStatus.CommError)
				{
					memDataProvider.GetDataRange(ref startDataNo, ref endDataNo);
					ret = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// An inverted range returns false. A start before OriginNo sets dataMissed, because that
		/// data has already left the buffer. Success needs a non-empty byte array.
		/// </summary>
		public bool GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes)
		{
			dataBytes = null;
			dataMissed = false;

			bool	ret = false;

			if (endDataNo >= startDataNo)
			{
				lock (dataLockObject)
				{
					if (memDataProvider == null || startDataNo >= memDataProvider.OriginNo)
					{
						if (memDataProvider != null && commStatus != CommStatus.CommError)
						{
							memDataProvider.GetData(chIndex, startDataNo, endDataNo, ref dataBytes);
							ret = (dataBytes != null && dataBytes.Length > 0);
						}
					}
					else
						dataMissed = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Needs a successful Open, since comm is used without a null check; SendCmdList below has
		/// the same requirement.
		/// </summary>
		public bool SetRange(List<OsciChannel> newRanges)
		{
			return comm.SetRange(newRanges);
		}

		public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
		{
			return comm.SendCmdList(host, cmdList);
		}

		/// <summary>
		/// Polls at most every 0.25 s, sleeping 10 ms between checks. Once a block has been stored,
		/// going 30 s without another stored block sets CommError and ends the loop; before the
		/// first block, dtTimerNo is 0 and no timeout applies.
		/// </summary>
		private void StartAcqMemData()
		{
			if (comm == null) return;

			int waveDataStartNo = -1;
			int waveDataLastNo = -1;

			long	dtLastNo = 0;
			long	dtTimerNo = 0;

			byte[]		waveData;
			DateTime	waveDataTime;
		    int waveDataNo, waveDataNum, waveDataSize;

            while (!stopFlag)
			{
				long	currDtNo = System.DateTime.Now.Ticks;

				if (dtTimerNo == 0 || (currDtNo - dtTimerNo) < 30 * TimeSpan.TicksPerSecond)
				{
					if (currDtNo - dtLastNo > 0.25f * TimeSpan.TicksPerSecond)
					{
						dtLastNo = currDtNo;

						if (ReadData(out waveData, out waveDataTime, out waveDataNo, out waveDataNum, out waveDataSize) == true)
						{
							if (waveDataStartNo < 0)
								waveDataStartNo = waveDataNo;

							// A last number of 0 or less counts as not started, so the block is
							// stored without a sequence check.
							if (waveDataLastNo > 0)
							{
								// With waveNoDiff 5 and last block 10, block 15 is stored. Block
								// 12 is not stored but becomes the new last number. Block 22 is a
								// gap of 12, so it sets CommError once a start number above 0
								// exists.
								if (waveDataNo == waveDataLastNo + waveNoDiff)
								{
									waveDataLastNo = waveDataNo;
									UpdateMemData(waveDataTime, waveData, waveDataNum, waveDataSize);

									dtTimerNo = currDtNo;
								}
								else
								{
									if (waveDataStartNo > 0 && (waveDataNo - waveDataLastNo > waveNoDiff))
									{
										commStatus = CommStatus.CommError;

										LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("CommError happened in WT5000Controller due to uncontinuous waveNo. StartWaveDataNo:{0}, lastWaveDataNo:{1} ,nextWaveDataNo:{2}",
																		waveDataStartNo, waveDataLastNo, waveDataNo));
										break;
									}
									else
										waveDataLastNo = waveDataNo;
								}
							}
							else
							{
								waveDataLastNo = waveDataNo;
								UpdateMemData(waveDataTime, waveData, waveDataNum, waveDataSize);

								dtTimerNo = currDtNo;
							}
						}
					}
					else
						System.Threading.Thread.Sleep(10);
				}
				else
				{
					commStatus = CommStatus.CommError;

					LogWriter.Instance.WriteToLog(EventLogEntryType.Error, String.Format("CommError happened. StartWaveDataNo:{0}, lastWaveDataNo:{1}",
																	waveDataStartNo, waveDataLastNo));
					break;
				}
			}

			// After a normal stop, one more ready block is stored if it continues the sequence.
			if (commStatus != CommStatus.CommError)
			{
				if (ReadData(out waveData, out waveDataTime, out waveDataNo, out waveDataNum, out waveDataSize) == true)
				{
					if (waveDataLastNo > 0 && waveDataStartNo > 0 && waveDataNo == waveDataLastNo + waveNoDiff)
						UpdateMemData(waveDataTime, waveData, waveDataNum, waveDataSize);
				}
			}
		}

		private bool ConstructDataProvider(DateTime startTime)
		{
			bool	ret = false;

			List<TagInfo>	tagInfos = MakeTagInfos();
			if (tagInfos != null)
			{
				// buffSize counts the samples in 20 s at this interval; for example, an interval
				// of 0.001 gives 20000.
				double	interval = 1 / comm.Device.GetChannelsSampleRate();
				int		buffSize = (int)Math.Round(20 / interval);

                memDataProvider = new MemDataProvider(tagInfos, 0, startTime, interval, buffSize, false, true);

				int tagNum = tagInfos.Count;
				for (int ii = 0; ii < tagNum; ii++)
				{
					// Each tag index matches the channel index in comm.Device, so scale and offset
					// are copied channel by channel.
					FastChannelData	fChannel = memDataProvider.GetChannel(ii) as FastChannelData;
					if (fChannel != null)
					{
						fChannel.Scale = comm.Device.Channels[ii].Scale;
						fChannel.Offset = comm.Device.Channels[ii].Offset;
					}
				}

				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// Hardware scale and offset are copied into the offline channels that match on ChNo and
		/// SubChNo; unmatched channels keep their own values. The offline device then replaces
		/// comm.Device, so later tags follow its channel list.
		/// </summary>
		private void UpdateCommDevice()
		{
			if (offlineDev != null && comm.Device != null)
			{
				foreach (OsciChannel ch in offlineDev.Channels)
				{
					OsciChannel	sameChInDev = comm.Device.Channels.Find(c => c.CompareTo(ch.ChNo, ch.SubChNo));
					if (sameChInDev != null)
					{
						ch.Scale = sameChInDev.Scale;
						ch.Offset = sameChInDev.Offset;
					}
				}
                
				comm.Device = offlineDev;
			}
		}

		/// <summary>
		/// Builds one tag per channel in device order and returns null without a connection.
		/// </summary>
		private List<TagInfo> MakeTagInfos()
		{
			List<TagInfo>	tagInfos = null;

			if (comm != null)
			{
				int chCount = comm.Device.Channels.Count;

				tagInfos = new List<TagInfo>(chCount);
				for (int ii = 0; ii < chCount; ii++)
					tagInfos.Add(Convert(ii, comm.Device.Channels[ii]));
			}

			return tagInfos;
		}

		/// <summary>
		/// Every tag is BCD4 with 6 decimal places, a fixed range of -30000 to 30000, and every
		/// alarm level set to none.
		/// </summary>
		private TagInfo Convert(int tagIndex, OsciChannel ch)
		{
			int ii;

			TagInfo	tagInfo = new TagInfo()
			{
				index = (short)tagIndex,
				devIndex = 0,
				devChNo = tagIndex,
				dataType = (short)DscDataType.BCD4,
				decimalPoint = 6,
				tagNo = ch.ChLabel,
				tagComment = ch.ChLabel,
				channelInfo = new ChannelInfo()
				{
					no = tagIndex,
					type = (short)ChannelType.ANALOG_CHANNEL_INPUT,
					decimalPoint = 6,

					min = -30 * 1000,			// -30kA
					max = 30 * 1000,			//  30kA

					origMin = 0,
					origMax = 0,
					rangeMin = 0,
					rangeMax = 0,

					tagNo = ch.ChLabel,
					tagComment = ch.ChLabel,
					unit = ch.Unit,

					alarmTypes = new short[ConUtil.SC_MAX_ALM_LEVEL],
					alarmValues = new double[ConUtil.SC_MAX_ALM_LEVEL]
				}
			};

			for (ii = 0; ii < ConUtil.SC_MAX_ALM_LEVEL; ii++)
			{
				tagInfo.channelInfo.alarmTypes[ii] = (short)AlarmType.ALARM_NONE;
				tagInfo.channelInfo.alarmValues[ii] = 0.0f;
			}

			return tagInfo;
        }

        /// <summary>
        /// When no data is ready, the outputs get placeholder values with waveDataNo -1 and the
        /// result is false.
        /// </summary>
        private bool ReadData(out byte[] data, out DateTime time, out int waveDataNo, out int waveDataNum, out int waveDataSize)
		{
			bool	ret = false;
			lock (commLockObject)
			{
				ret = comm.IsDataReady();
				if (ret)
					ret = comm.ReadData(out data, out time, out waveDataNo, out waveDataNum, out waveDataSize);
				else
				{
					data = null;
					time = DateTime.MinValue;
					waveDataNo = -1;
				    waveDataNum = 0;
				    waveDataSize = 0;
				}
			}

			return ret;
		}

		/// <summary>
		/// The first block's timestamp becomes both the provider start and StartTime, and each
		/// block is appended at the provider's NextNo.
		/// </summary>
		private void UpdateMemData(DateTime waveDataTime, byte[] data, int waveDataNum, int waveDataSize)
		{
			lock (dataLockObject)
			{
				if (memDataProvider == null)
				{
					ConstructDataProvider(waveDataTime);
                    StartTime = waveDataTime;
				}

				AppendData(memDataProvider.NextNo, data, waveDataNum, waveDataSize);
			}
		}

		private void AppendData_old(long dataNo, byte[] dataBytes, int waveDataNum, int waveDataSize)
		{
			int				numOfTag = memDataProvider.TagNum; //체널 수
			List<List<Int16>> waveDatas = new List<List<Int16>>();

		    for (int ii = 0; ii < numOfTag; ii++)
				waveDatas.Add(new List<Int16>());

		    // Each channel's block spans offsetDataSize bytes: waveDataSize 1000 rounds up to
		    // 1024, then adds 32, giving 1056, so channel 2 starts at byte 2112.
		    int offsetDataSize = (((waveDataSize + 31) / 32) * 32) + 32;	//32 alignment, (-1E+30) 저장용.

		    for (int tt = 0; tt < numOfTag; tt++)
		    {
		        FastChannelData fastChData = memDataProvider.GetChannel(tt) as FastChannelData;
				int	startOffset = (offsetDataSize * tt);

		        for (int ii = 0; ii < waveDataNum; ii++) //파형에 데이터 수 만큼
		        {
		            float convertedData = BitConverter.ToSingle(dataBytes, startOffset);

		            Int16 shortData = 0;
		            if (fastChData.Scale > 0)
		            {
		                int tempData = (int)(convertedData / fastChData.Scale);

		                // Truncated values beyond ±32767 become -32768 here.
		                if (tempData > 32767)
		                    shortData = -32768;
		                else if (tempData < -32767)
		                    shortData = -32768;
		                else
		                    shortData = (Int16)tempData;
		            }
		            else
		                shortData = -32768;

		            waveDatas[tt].Add(shortData);
		            startOffset += 4;
		        }
		    }

		    for (int ii = 0; ii < numOfTag; ii++)
		    {
		        FastChannelData fastChData = memDataProvider.GetChannel(ii) as FastChannelData;
		        fastChData.AppendData(dataNo, waveDatas[ii]);

                fastChData.CompressData();
				fastChData.LimitDataNum();
		    }
		}

		/// <summary>
		/// Channels are converted in parallel, one task each, and WaitAll ensures every list is
		/// ready before they are appended in channel order.
		/// </summary>
		private void AppendData(long dataNo, byte[] dataBytes, int waveDataNum, int waveDataSize)
		{
			int		numOfTag = memDataProvider.TagNum; //체널 수
			Task<List<Int16>>[] WaveList = new Task<List<Int16>>[numOfTag];

			int offsetDataSize = (((waveDataSize + 31) / 32) * 32) + 32;	//32 alignment, (-1E+30) 저장용.

		    for (int ii = 0; ii < numOfTag; ii++)
		    {
				int	chIndex = ii;
				WaveList[ii] = Task.Factory.StartNew(() => GetShortList(dataBytes, chIndex, offsetDataSize, waveDataNum));
		    }

			Task.WaitAll(WaveList);

			for (int ii = 0; ii < numOfTag; ii++)
			{
		        FastChannelData fastChData = memDataProvider.GetChannel(ii) as FastChannelData;
				fastChData.AppendData(dataNo, WaveList[ii].Result);

                // Each channel is compressed and trimmed to its limit right after its append.
                fastChData.CompressData();
				fastChData.LimitDataNum();
		    }

            return;
		}

		/// <summary>
		/// Reads waveDataNum consecutive 4-byte floats from this channel's region and divides each
		/// by Scale, truncating toward zero; 1.5 with Scale 0.001 gives 1500.
		/// </summary>
		private List<Int16> GetShortList(byte[] dataBytes, int chIndex, int offsetDataSize, int waveDataNum)
		{
		    List<Int16>	waveDatas = new List<Int16>();

			FastChannelData fastChData = memDataProvider.GetChannel(chIndex) as FastChannelData;
			int startOffset = (offsetDataSize * chIndex);

		    for (int ii = 0; ii < waveDataNum; ii++) //파형에 데이터 수 만큼
		    {
		        float convertedData = BitConverter.ToSingle(dataBytes, startOffset);

		        Int16 shortData = 0;
		        if (fastChData.Scale > 0)
		        {
		            int	tempData = (int)(convertedData / fastChData.Scale);

		            // Values at or beyond ±32767 are clamped to ±32766, so 40 / 0.001 gives 32766.
		            // A Scale of 0 or below makes every sample -32768.
		            if (tempData >= 32767)
		                shortData = 32766;
		            else if (tempData <= -32767)
		                shortData = -32766;
		            else
		                shortData = (Int16)tempData;
		        }
		        else
		            shortData = -32768;

		        waveDatas.Add(shortData);
		        startOffset += 4;
		    }

			return waveDatas;
		}

	}
}
