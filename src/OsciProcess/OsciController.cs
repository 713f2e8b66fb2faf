/*
 * Runs continuous data acquisition from an oscilloscope and buffers the samples in memory for
 * concurrent readers. Open picks a communication object for the device type, trying the
 * caller-supplied creators first and then the built-in types. StartAcq starts device recording or
 * real-time acquisition and builds a MemDataProvider sized from the device sample rate. It then
 * launches a background task that polls every 50 ms, latches the device, reads raw bytes per
 * channel and appends them to the provider. Device calls are serialized with commLockObject and
 * provider access with dataLockObject, always taken in that order. StopAcq or Close raise stopFlag
 * and wait for the task, and commStatus records whether acquisition ended normally or failed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Data.WVFFile;


namespace MelviRix.Osci
{
	/// <summary>
	/// 示波器控制: 建立控制连接、建立存储空间、执行连续数据采集
	/// </summary>
	public class OsciController : IOsciController
	{
		/// <summary>
		/// Stays at DateTime.MinValue until ConstructDataProvider reads the acquisition start time
		/// from the device.
		/// </summary>
		public DateTime StartTime { get; set; } // 本次采集开始时间 (出厂测试控制)
        public int UpdateRate { get; set; } // 取数据的频繁 (ms) (示波器实时曲线监视)

        /// <summary>
		/// 构造函数
		/// </summary>
        public OsciController(Dictionary<OsciDeviceType, CreateCommInstanceFunc> additionalCreatorDict = null)
		{
            // 初值设定
            StartTime = DateTime.MinValue;
			// Everything starts empty; stopFlag is true because no acquisition loop is running
			// yet.
			comm = null;
            offlineDev = null;
            acqTask = null;
            stopFlag = true;
            memDataProvider = null;
            commStatus = CommStatus.SC_NO_COMM;
			commLockObject = new object();
			dataLockObject = new object();

          // May be null, in which case Open uses only the built-in device types. An entry here
          // takes precedence over the built-in class for the same device type.
          commInstanceCreatorDict = additionalCreatorDict;
      }
      /// <summary>
      /// 建立(打开)连接
      /// </summary>
      public bool Open(string host, OsciDeviceType devType = OsciDeviceType.PMX_SL1000)
        {
            this.devType = devType;

            // Reopening first runs Close, which also stops and waits for any running acquisition
            // task before the old connection is released.
            if (comm != null)
            {
                Close();
            }

            // A custom creator receives the host directly, while the built-in classes are
            // constructed without arguments and get the host through comm.Open below.
            if(commInstanceCreatorDict != null && commInstanceCreatorDict.ContainsKey(devType))
              comm = commInstanceCreatorDict[devType](host);
            else if (devType == OsciDeviceType.PMX_SL1000)
                comm = new SL1000Comm();
            else if (devType == OsciDeviceType.PMX_DL350)
                comm = new DL350Comm();
            else if (devType == OsciDeviceType.PMX_DL850)
                comm = new DL850Comm();
            else if (devType == OsciDeviceType.PMX_DL950)
                comm = new DL950Comm();
            else if (devType == OsciDeviceType.PMX_2000)
                comm = new PICO2000Comm();
            else
                comm = null;

            // Returns false for an unsupported device type, where comm stays null, or when the
            // device refuses the connection; commStatus becomes opened only on success.
            var ret = false;
            if (comm != null)
            {
                ret = comm.Open(host);
                if (ret)
                {
                    commStatus = CommStatus.SC_OPENED_COMM;
                }
            }

			return ret;
		}

		/// <summary>
		/// 中断连接
		/// </summary>
		public void Close()
		{
            // 关闭采集线程
            if (acqTask != null)
            {
                // The task is awaited before commLockObject is taken, because the loop's
                // UpdateMemData needs that same lock and waiting while holding it would block
                // forever.
                stopFlag = true;
                acqTask.Wait();
                acqTask = null;
            }

            lock (commLockObject)
            {
                if (comm != null)
                {
                    commStatus = CommStatus.SC_NO_COMM;

                    // 关闭通讯连接
                    comm.Close();

                    comm = null;
                }
            }
		}

        /// <summary>
        /// Takes effect only if set before StartAcq, because UpdateCommDevice copies scales into
        /// this device and swaps it in while the data provider is being built.
        /// </summary>
        public void SetupOfflineDevice(OsciDevice dev)
        {
            offlineDev = dev;
        }

        /// <summary>
        /// 获取连接状态
        /// </summary>
        public CommStatus GetCommStatus()
		{
			// Read without a lock; the acquisition task may change it concurrently.
			return commStatus;
		}

        /// <summary>
        /// 获取示波器记录及采集信息
        /// </summary>
        public bool GetDevStatus(out bool isAcq, out bool isRec)
        {
            // Both flags are false and the result is false when there is no connection.
            isAcq = false;
            isRec = false;

            var ret = false;
            lock (commLockObject)
            {
                if (comm != null)
                {
                    ret = comm.GetDevStatus(ref isAcq, ref isRec);
                }
            }

            return ret;
        }

        /// <summary>
        /// 开始采集数据
        ///   (如果已经在采集 则先停止采集 再起动采集)
        /// </summary>
        public bool StartAcq(bool startDevRec)
		{
			var ret = false;
			// Does nothing and returns false when not connected or when an acquisition task
			// already exists; a running task must be stopped with StopAcq first.
			if(comm != null && acqTask == null)
			{
				var isAcq = false;
				var isRec = false;
					// 示波器状态确认
				if(GetDevStatus(out isAcq, out isRec))
				{
					// 采集过程中 先停止采集
					if (isAcq)
					{
                            // acqTask is null here, so this only stops acquisition on the device
                            // and does not wait for any task.
                            StopAcq();
					}

                    // 是否使用示波器记录功能
                    if (startDevRec)
                    {
                        // 示波器记录开始
                        ret = StartDevRec();
                    }
                    // 使用示波器实时采集功能
                    else
                    {
                         // 示波器实时采集开始
                        ret = comm.StartAcq(false);
                    }

                    // 如果开始正常
                    if (ret)
					{
						// Cleared before the task starts so the polling loop does not exit
						// immediately.
						stopFlag = false;

                        // Dropping the old provider makes GetDataRange and GetData return false
                        // until the new one is built.
                        memDataProvider = null;
                            // 取存储空间
                        if (ConstructDataProvider())
                        {
                            // 采集任务起动
                            acqTask = new Task(StartAcqMemData);
                            // StartAcqMemData then runs on a thread-pool thread until stopFlag is
                            // set or UpdateMemData reports end or failure.
                            acqTask.Start();
                        }
                        // 未能取得存储空间
                        else
                        {
                            // 出错返回
                            ret = false;

                            // 停止采集
                            comm.StopAcq();
                        }
                    }
				}
			}

			return ret;
        }

        /// <summary>
        /// 停止采集
        /// </summary>
        public void StopAcq()
        {
            // The device is stopped first, under the lock, and the task is awaited afterwards
            // outside the lock. The loop then sees stopFlag and runs one final UpdateMemData.
            lock (commLockObject)
            {
                if (comm != null)
                {
                    comm.StopAcq();
                }
            }

            // 采集线程停止
			if (acqTask != null)
			{
                stopFlag = true;
                acqTask.Wait();
                acqTask = null;
			}
        }

        /// <summary>
        /// 开始示波器记录
        /// </summary>
        public bool StartDevRec()
        {
            var ret = false;
         
            lock (commLockObject)
            {
                // StartRec is called only when a connection exists, because && short-circuits.
                ret = (comm != null && comm.StartRec());
            }

            return ret;
        }

        /// <summary>
        /// 停止示波器记录
        /// </summary>
        public void StopDevRec()
        {
            lock (commLockObject)
            {
                if (comm != null)
                {
                    comm.StopRec();
                }
            }
        }

        /// <summary>
        /// 开始示波器实时采集
        /// </summary>
        public bool StartDevAcq()
        {
            var ret = false;

            lock (commLockObject)
            {
                // Passes true to comm.StartAcq, whereas the non-recording path of StartAcq passes
                // false.
                ret = (comm != null && comm.StartAcq(true));
            }

            return ret;
        }

        /// <summary>
        /// 停止示波器实时采集
        /// </summary>
        public void StopDevAcq()
        {
            lock (commLockObject)
            {
                if (comm != null)
                {
                    comm.StopAcq();
                }
            }
        }

        /// <summary>
        /// 设置示波器前板外接LCD显示器: ON/OFF
        /// </summary>
        public bool TurnDevLcdOn(OsciDeviceType devType, string host)
        {
            bool ret = false;

            lock (commLockObject)
            {
                // 无可用连接 建立新的连接
                if (comm == null)
                {
                    if (devType == OsciDeviceType.PMX_SL1000)
                    {
                        comm = new SL1000Comm();
                    }
                    else if (devType == OsciDeviceType.PMX_DL350)
                    {
                        comm = new DL350Comm();
                    }
                    else if (devType == OsciDeviceType.PMX_DL850)
                    {
                        comm = new DL850Comm();
                    }
                    else if (devType == OsciDeviceType.PMX_DL950)
                    {
                        comm = new DL950Comm();
                    }
                }

                ret = (comm != null && comm.TurnLcdOn(host));
            }

            return ret;
        }

        /// <summary>
        /// Works the same way as TurnDevLcdOn, including creating and keeping a comm object when
        /// none exists.
        /// </summary>
        public bool TurnDevLcdOff(OsciDeviceType devType, string host)
        {
            bool ret = false;

            lock (commLockObject)
            {
                // 无可用连接 建立新的连接
                if (comm == null)
                {
                    if (devType == OsciDeviceType.PMX_SL1000)
                    {
                        comm = new SL1000Comm();
                    }
                    else if (devType == OsciDeviceType.PMX_DL350)
                    {
                        comm = new DL350Comm();
                    }
                    else if (devType == OsciDeviceType.PMX_DL850)
                    {
                        comm = new DL850Comm();
                    }
                    else if (devType == OsciDeviceType.PMX_DL950)
                    {
                        comm = new DL950Comm();
                    }
                }

                ret = (comm != null && comm.TurnLcdOff(host));
			}

			return ret;
		}

        /// <summary>
		/// 页面输出用
		/// </summary>
		public bool IsDataProviderConstructed()
		{
			// Only checks whether a provider exists, not whether it holds any data.
			return (memDataProvider != null);	// 测试数据为空时 保存按钮不活性
        }

        /// <summary>
        /// 示波器采集设定: 数据采样时间间隔
        /// </summary>
        public bool GetAcqInterval(out double interval)
        {
            interval = 0;

            var ret = false;
            // Returns false with interval 0 until StartAcq has built the provider.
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

        /// <summary>
        /// 数据访问用: 查询当前数据的开始/结束 NO
        /// </summary>
        public bool GetDataRange(out long startDataNo, out long endDataNo)
		{
			startDataNo = 0;
			endDataNo = 0;

			var ret = false;
			lock(dataLockObject)
			{
				// Fails once the loop has marked an error with SC_WORK_COMPLETED, even though the
				// provider still holds data. A normal end with SC_DATA_END_LATCHED still allows
				// reads.
				if(memDataProvider != null && commStatus != CommStatus.SC_WORK_COMPLETED)
				{
					memDataProvider.GetDataRange(ref startDataNo, ref endDataNo);

					ret = true;
				}
			}

            return ret;
		}

        /// <summary>
        /// 数据访问用: 查询指定开始/结束NO间的数据
        /// </summary>
        public bool GetData(int chIndex, long startDataNo, long endDataNo, out bool dataMissed, out byte[] dataBytes)
		{
			dataBytes = null;
            dataMissed = false;

			var ret = false;
			// An inverted range returns false at once, without taking the lock and with dataMissed
			// false.
			if(endDataNo >= startDataNo)
			{
				lock(dataLockObject)
				{
					// A start number earlier than the provider's OriginNo sets dataMissed. When no
					// provider exists, this branch is entered but reads nothing and returns false.
					if(memDataProvider == null || startDataNo >= memDataProvider.OriginNo)
					{
						if(memDataProvider != null && commStatus != CommStatus.SC_WORK_COMPLETED)
						{
								memDataProvider.GetData(chIndex, startDataNo, endDataNo, ref dataBytes);

								// An empty result counts as failure, so a caller can treat true as
								// "bytes available".
								ret = (dataBytes != null && dataBytes.Length != 0);
						}
					}
                    else
                    {
                        dataMissed = true;
                    }
				}
			}

            return ret;
		}

		/// <summary>
		/// 设置量程与偏移量
		/// </summary>
		public bool SetRange(List<OsciChannel> newRanges)
		{
			lock(commLockObject)
			{
				// Holding commLockObject keeps these device commands from interleaving with the
				// polling loop's latch and read calls.
				return comm.SetRange(newRanges);
			}
		}

		/// <summary>
		/// 校准情报的设定
		/// </summary>
		public bool SendCmdList(string host, List<CalibChannelSet> cmdList)
		{
			lock(commLockObject)
			{
				return comm.SendCmdList(host, cmdList);
			}
        }

        /// <summary>
        /// Body of the background acquisition task started by StartAcq.
        /// </summary>
        private void StartAcqMemData()
		{
            if (comm != null && memDataProvider != null)
			{
				long lastLatchCount = 0;
				long lastDataNo = 0;
                bool isEnd = false;

                long refreshTick = 0;
				while(!stopFlag)
				{
					// Polls at most once per 50 ms and sleeps 10 ms between checks. A stop request
					// is therefore noticed within about 10 ms plus the time of any update already
					// in progress.
					if (DateTime.Now.Ticks - refreshTick > 50*TimeSpan.TicksPerMillisecond)	// 50 ms
					{
						refreshTick = DateTime.Now.Ticks;

						// A false result means either the device reported end of data (isEnd true)
						// or the device stopped running or a read failed (isEnd false).
						if (UpdateMemData(ref lastLatchCount, ref lastDataNo, out isEnd) == false)
						{
							// 采集工作正常结束
							if (isEnd)
							{
								// SC_DATA_END_LATCHED keeps GetData and GetDataRange usable,
								// whereas SC_WORK_COMPLETED below makes both return false.
								commStatus = CommStatus.SC_DATA_END_LATCHED;

								if(FileEndEvent != null)
								{
									// Raised on the acquisition thread with null event arguments.
									FileEndEvent(this, null);
								}
							}
							// 发生了错误
							else
							{
								commStatus = CommStatus.SC_WORK_COMPLETED;
							}

							break;
						}
					}
					else
					{
						System.Threading.Thread.Sleep(10);
					}
				}

				// 采集未正常终止 做最终的数据确认 
				if (commStatus != CommStatus.SC_WORK_COMPLETED && isEnd == false)
				{
					UpdateMemData(ref lastLatchCount, ref lastDataNo, out isEnd);
				}
			}
        }

        /// <summary>
        /// 存储空间建立 (首次连接时调用)
        /// </summary>
        private bool ConstructDataProvider()
		{
			var ret = false;

			if(comm != null)
			{
				// 等候示波器应答
				var isAcq = comm.IsRunning();
				// Checks up to six more times, one second apart, so a device that never starts
				// fails after about six seconds.
				for(var i = 0; i < 6 && isAcq == false; i++)
				{
					System.Threading.Thread.Sleep(1000);

					isAcq = comm.IsRunning();

                    LogWriter.Instance.WriteToLog(EventLogEntryType.SC_INFO, "Waiting For Acq Started...");
                }

				// 相应成功
				if(isAcq)
				{
					// 在线离线设备设定参数的共有化 
					// (目的是因为使用其他JSON文件里设定参数连线)
					UpdateCommDevice();

					// 取数据采集开始时间
					var devTime = new DateTime();
					// If the start time cannot be read, no provider is built and StartTime keeps
					// its previous value.
					if(comm.GetAcqStartTime(ref devTime))
					{
						StartTime = devTime;

						// 取Tag信息
						var tags = MakeTagInfos();
						if(tags != null)
						{
                            var scBase = comm.Device.GetChannelsSampleRate();

							// 设置采样时间间隔
							const double SC_SAMPLE_SECOND_LENGTH = 20; // 保存数据1次所需时间
							// For example, a sample rate of 1000 gives an interval of 0.001 s and
							// saveMultNum = round(20 / 0.001) = 20000 samples, which is 20 seconds
							// of data per save.
							var interval = 1.0 / scBase;
							var saveMultNum = (int)Math.Round(SC_SAMPLE_SECOND_LENGTH/interval);

							// 建立存储空间	
							memDataProvider = new MemDataProvider(tags, 0, devTime, interval, saveMultNum, false, true);

							// 量程更新
                            var chCount = tags.Count;
							// Provider channel i and Channels[i] refer to the same channel,
							// because MakeTagInfos built the tags in the same order from the same
							// list.
							for(var i = 0; i < chCount; i++)
							{
                                var memFastData = memDataProvider.GetChannel(i) as FastChannelData;
								if(memFastData != null)
								{
									memFastData.Scale = comm.Device.Channels[i].Scale;
									memFastData.Offset = comm.Device.Channels[i].Offset;
								}
							}

							ret = true;
						}
					}
				}
			}

			return ret;
		}

        /// <summary>
        /// 在线离线设备设定参数的共有化
        /// </summary>
        private void UpdateCommDevice()
		{
			// Offline channels are matched by ChNo and SubChNo. Unmatched offline channels keep
			// their own scale and offset, and online channels missing from the offline list are no
			// longer acquired once the device is replaced.
			if(offlineDev != null && comm.Device != null)
			{
				foreach (var ch in offlineDev.Channels)
				{
					var findCh = comm.Device.Channels.Find(c => c.CompareTo(ch.ChNo, ch.SubChNo));
					if(findCh != null)
					{
						ch.Scale = findCh.Scale;
						ch.Offset = findCh.Offset;
					}
				}

				comm.Device = offlineDev;
			}
		}

		/// <summary>
		/// Tag信息生成
		/// </summary>
		private List<TagInfo> MakeTagInfos()
		{
			List<TagInfo> ret = null;
			if(comm != null)
			{
				// Tag count and order follow comm.Device.Channels exactly; UpdateMemData and
				// ConstructDataProvider index channels by this same position.
				var chCount = comm.Device.Channels.Count;

				ret = new List<TagInfo>(chCount);
				for(var i = 0; i < chCount; i++)
				{
					ret.Add(Convert(i, comm.Device.Channels[i]));
				}
			}

			return ret;
		}

		/// <summary>
		/// 示波器通道组合对象变换成Tag信息
		/// </summary>
		private TagInfo Convert(int tagIndex, OsciChannel ch)
		{
            // Tag and channel index are the channel's position, the channel label serves as both
            // tag number and comment, the range is fixed at -30000 to 30000, and the alarm slots
            // are left at zero.
            TagInfo tagInfo = new TagInfo
            {
                index = (short)tagIndex,

                devIndex = 0,
                devChNo = tagIndex,

                dataType = SC_FAST_DATA_VALUES,
                decimalPoint = 6,

                tagNo = ch.ChLabel,
                tagComment = ch.ChLabel,

                channelInfo = new ChannelInfo
                {
                    no = tagIndex,

                    type = SC_VOLTCH_JR,
                    decimalPoint = 6,

                    min = -30000,
                    max = 30000,

                    origMin = 0,
                    origMax = 0,

                    rangeMin = 0,
                    rangeMax = 0,

                    tagNo = ch.ChLabel,
                    tagComment = ch.ChLabel,

                    unit = ch.Unit,

                    alarmTypes = new short[SC_MAX_ALM_LEVEL],
                    alarmValues = new double[SC_MAX_ALM_LEVEL]
                }
            };

            for (var a = 0; a < SC_MAX_ALM_LEVEL; a++)
			{
				tagInfo.channelInfo.alarmTypes[a] = 0;
				tagInfo.channelInfo.alarmValues[a] = 0;
			}

			return tagInfo;
		}

        /// <summary>
        /// 存储空间数据更新
        /// </summary>
        private bool UpdateMemData(ref long lastLatchCount, ref long lastDataNo, out bool isEnd)
		{
			// Holds commLockObject for the whole update, including the wait for the append task
			// that takes dataLockObject, so the lock order is always comm and then data.
			isEnd = false;
			var ret = false;
			lock(commLockObject)
			{
				ret = comm.IsRunning();
				// Returns false when the device is no longer running. This is how a stopped device
				// or a dropped connection ends the polling loop.
				if(ret && memDataProvider != null) // 防止突发连接中断
				{
					// 采集数据索引更新
					if(comm.ExecLatch())
					{
						long latchCount = 0;
						long currPos = 0;

						// latchCount is the device's cumulative sample count; each batch reads the
						// range from lastLatchCount to latchCount.
						ret = comm.GetLatchCount(ref latchCount, ref isEnd);

						if(ret)
						{
							// latchCount 是存储顺次值 存储在空间末尾时 [数据个数检查] 存在两步操作
							//  (1) currPos + latchCount
							//  (2) currPos - 起动开始位置
							// [正常结束测试] 执行现象发现 
							// 在读取最终的数据 (latchCount == lastLatchCount)
							// 此情况发生后 则认为读取数据完结
							if(latchCount > lastLatchCount)
							{
								var channelCount = comm.Device.Channels.Count;

								// GetRawData sets currPos through ref on every channel call, so
								// after the loop it holds the value from the last successful
								// channel; lastDataNo advances by that amount.
								currPos = 0;
                                Task processTask = null;
								// Forms a producer and consumer pair: this thread reads each
								// channel from the device while a single task, started after the
								// first successful read, appends the queued blocks to the
								// provider.
								var dataQueue = new ConcurrentQueue<Tuple<int, long, byte[]>>();

								for(int i = 0; i < channelCount; i++)
								{
									byte[] dataBytes = null;
									if (comm.GetRawData(comm.Device.Channels[i].ChNo, comm.Device.Channels[i].SubChNo, comm.Device.Channels[i].SampleRateRatio, lastLatchCount, latchCount, ref dataBytes, ref currPos))
									{
                                        // Every channel block in this batch is tagged with the
                                        // same starting data number, lastDataNo.
                                        dataQueue.Enqueue(Tuple.Create(i, lastDataNo, dataBytes));

                                        if(processTask == null)
                                        {
                                            processTask = Task.Factory.StartNew(() =>
                                            {
                                                // The consumer holds dataLockObject for the whole
                                                // batch, so GetData callers wait until all channels
                                                // of the batch have been appended.
                                                lock(dataLockObject)
                                                {
                                                    while(true)
                                                    {
                                                        Tuple<int, long, byte[]> tuple;
                                                        if (dataQueue.TryDequeue(out tuple))
                                                        {
                                                            // The null entry enqueued after the read loop marks
                                                            // the end of the batch.
                                                            if (tuple == null)
                                                            {
                                                                // null结束符
                                                                break;
                                                            }

                                                            // 可能会因为没有获取到数据 出现死锁
                                                            // 死锁情况出现时 断开连接后会出现错误
                                                            // 作如下修改： 限定在连接Running的情况下使用数据
                                                            memDataProvider.AppendData(tuple.Item1, tuple.Item2, tuple.Item3);
                                                        }
                                                        else
                                                        {
                                                            // 避免线程饥饿
                                                            System.Threading.Thread.Sleep(20);
                                                        }
                                                    }
                                                }
                                            }
                                            );
                                        }
									}
									else
									{
										// 网络连接切断
										ret = false;
                                        // A failed read skips the remaining channels. Blocks
                                        // already queued are still appended, and the counters
                                        // below still advance before false is returned.
                                        isEnd = false;

                                        break;
									}
								}

                                // Enqueued even when no task was started; in that case nothing
                                // ever reads the queue.
                                dataQueue.Enqueue(null);

								try
								{
                                    if(processTask != null)
                                    {
                                        // 等待处理任务结束
                                        processTask.Wait();
                                    }
                                }
								catch(AggregateException ae)
								{
									// An exception from AppendData reaches here wrapped by
									// Task.Wait; it is logged and treated like a dropped
									// connection.
									ret = false;
                                    isEnd = false;

                                    LogWriter.Instance.WriteToLog(EventLogEntryType.SC_ERROR, ae.Message);
								}
							}

							// 数据更新计数
							lastDataNo += currPos;
							lastLatchCount = latchCount;
						}
					}
					// 接收最终数据后 数据传输完结
					else
					{
						isEnd = true;
					}
				}
			}

			return ret;
		}

		// Tag信息设定值
		private const int SC_FAST_DATA_VALUES = 1028;
		private const int SC_VOLTCH_JR = 260;
		private const int SC_MAX_ALM_LEVEL = 4;

		// 状态管理
		private IOsciDeviceComm comm;

		// 离线设备数据
		private OsciDevice offlineDev;

		// 获取数据线程
		private Task acqTask;
		/// <summary>
		/// Set false by StartAcq just before the task starts, and set true by StopAcq and Close to
		/// end the polling loop.
		/// </summary>
		private bool stopFlag;

		// 状态排他用
		private object commLockObject;

		// 存储空间排他用
		private object dataLockObject;

		// 存储空间
		private MemDataProvider memDataProvider;

		// 通讯状态
		private CommStatus commStatus;

      private OsciDeviceType devType;

      // 自定义命令创造者字典
      private Dictionary<OsciDeviceType, CreateCommInstanceFunc> commInstanceCreatorDict;

      // 文件模式结束事件
      public EventHandler FileEndEvent;
	}
}
