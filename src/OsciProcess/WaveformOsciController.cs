/*
 * Captures single waveforms from an oscilloscope and loads the last one into memory, optionally
 * mirroring it to a waveform file. Open uses DPO4000BComm for PMX_DPO4000B and DLMComm for any
 * other type, and stores an optional output path and tag names. The control methods forward to the
 * comm object and return false when there is no connection. GetLastWaveform lists the channels
 * holding data and builds a MemDataProvider from the first channel's time axis plus each channel's
 * vertical scale and offset. It then reads every channel in 100000-point chunks and finally reads
 * the trigger position, returning a null provider if any step fails.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using MelviRix.Log;
using MelviRix.Data.WVFFile;


namespace MelviRix.Osci
{
    /// <summary>
    /// 示波器波形文件控制
    /// </summary>
    public class WaveformOsciController
    {
        /// <summary>
        /// Null while disconnected; every public method checks it before talking to the device.
        /// </summary>
        private IOscilloscopeComm _comm;
        /// <summary>
        /// An empty path disables file output; see NeedWriteFile.
        /// </summary>
        private string _dataFilePath;
        /// <summary>
        /// Optional display names, matched to the waveform channel list by position in MakeTagName.
        /// </summary>
        private List<string> _tagNameList;

        /// <summary>
        /// 构造函数
        /// </summary>
        public WaveformOsciController()
        {
            _comm = null;
            _dataFilePath = "";
        }

        /// <summary>
        /// 建立(打开)连接
        /// </summary>
        public bool Open(string host, OsciDeviceType devType = OsciDeviceType.PMX_DPO4000B, string dataFilePath = "", List<string> tagNameList = null)
        {
            bool ret = false;

            // If a connection is already open, it is kept and Open returns false, yet the file
            // path and tag names below are still replaced.
            if (_comm == null)
            {
                if (devType == OsciDeviceType.PMX_DPO4000B)
                {
                    _comm = new DPO4000BComm();
                    ret = _comm.Open(host);
                }
                else
                {
                    _comm = new DLMComm();
                    ret = _comm.Open(host);
                }
            }

            // Stored whether or not the connection succeeded, so they apply to the next
            // GetLastWaveform call.
            _dataFilePath = dataFilePath;
            _tagNameList = tagNameList;

            return ret;
        }

        /// <summary>
        /// 中断连接
        /// </summary>
        public void Close()
        {
            if (_comm != null)
            {
                _comm.Close();
                _comm = null;
            }
        }

        /// <summary>
        /// 开始数据采集 获取最近波形
        /// </summary>
        public bool StartSingleAcq()
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.StartSingleAcq();
            }

            return ret;
        }

        /// <summary>
        /// 获取采集成功 还是执行过程中
        /// </summary>
        public bool GetAcqState(out bool isAcq)
        {
            bool ret = false;
            isAcq = false;

            if (_comm != null)
            {
                // isAcq stays false when the query fails or when there is no connection.
                ret = _comm.GetAcqState(ref isAcq);
            }

            return ret;
        }

        /// <summary>
        /// 停止数据采集
        /// </summary>
        public bool StopAcq()
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.StopAcq();
            }

            return ret;
        }

        /// <summary>
        /// 强制触发
        /// </summary>
        public bool ForceTrigger()
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.ForceTrigger();
            }

            return ret;
        }

        /// <summary>
        /// 获取最近波形
        /// </summary>
        public bool GetLastWaveform(out bool waveformExist, out MemDataProvider waveformDataProvider, out long triggerDataNo)
        {
            waveformExist = false;
            waveformDataProvider = null;
            triggerDataNo = 0;

            bool ret = false;

            if (_comm != null)
            {
                List<string> chList = null;
                // Separates "no waveform on the device", where the result is true with
                // waveformExist false, from a failed query, where the result is false.
                if (_comm.GetWaveformChList(ref chList))
                {
                    if (chList.Count > 0)
                    {
                        waveformExist = true;

                        // 数据获取
                        ret = GetLastWaveformData(chList, out waveformDataProvider, out triggerDataNo);
                    }
                    else
                    {
                        waveformExist = false;
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 取设备屏幕shot
        /// </summary>
        public bool GetDeviceImage(string path)
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.GetDeviceImage(path);
            }

            return ret;
        }

        /// <summary>
        /// 发送命令至设备 带返回值
        /// </summary>
        public bool SendCommand(string cmd, out string buf)
        {
            bool ret = false;
            if (_comm != null)
            {
                // Unlike the overload below, this one goes through TestCommand and returns the
                // device's reply text; buf is empty when not connected.
                ret = _comm.TestCommand(cmd, out buf);
            }
            else
            {
                buf = "";
            }

            return ret;
        }

        /// <summary>
        /// 发送命令至设备
        /// </summary>
        public bool SendCommand(string cmd)
        {
            bool ret = false;
            if (_comm != null)
            {
                ret = _comm.TestSendCommand(cmd);
            }

            return ret;
        }

        /// <summary>
        /// 设置触发类型
        /// </summary>
        public bool SetTriggereMode(string mode = "Simple") // Simple与Advanced二选一
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.SetTriggereMode(mode);
            }

            return ret;
        }

        /// <summary>
        /// 设置触发位置
        /// </summary>
        public bool SetTriggerPosition(double percent)
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.SetTriggerPosition(percent);
            }

            return ret;
        }

        /// <summary>
        /// 设置通道量程范围
        /// <param name="ch">1/2/3/4/AUX</param>
        /// <param name="range">AUTO/SMALL/MIDDLE/LARGE</param>
        /// </summary>
        public bool SetChRange(string ch, RangeType range)
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.SetChRange(ch, range);
            }

            return ret;
        }

        /// <summary>
        /// 设置通道触发电平
        /// <param name="ch">1/2/3/4/AUX</param>
        /// </summary>
        public bool SetChTrigger(string ch, double level)
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.SetChTrigger(ch, level);
            }

            return ret;
        }

        /// <summary>
        /// 设置数据采样率
        /// </summary>
        public bool SetSampleRate(long sampleRate, long recordLength = 1000000)
        {
            bool ret = false;

            if (_comm != null)
            {
                ret = _comm.SetSampleRate(sampleRate, recordLength);
            }

            return ret;
        }

        /// <summary>
        /// 获取最近波形数据
        /// </summary>
        private bool GetLastWaveformData(List<string> chList, out MemDataProvider waveformDataProvider, out long triggerDataNo)
        {
            waveformDataProvider = null;
            WVFFileDataProvider fileDataProvider = null;

            triggerDataNo = 0;
            bool ret = false;

            if (_comm != null)
            {
                long dataLen = 0;
                // Steps run in order: data length, provider with scales, optional file writer,
                // chunked reads, then trigger position. Each step depends on the one before it.
                if (GetWaveformDataLen(chList, out dataLen))
                {
                    if (ConstructMemDataProvider(chList, dataLen, out waveformDataProvider))
                    {
                        // 是否需要启动文件写入器
                        OpenFileWriter(waveformDataProvider, out fileDataProvider);

                        // For example, with dataLen 250000, each channel is read as 0–100000,
                        // 100000–200000 and 200000–250000. Each chunk is appended at its start
                        // data number.
                        const int SC_GET_DATA_LEN = 100000;

                        // 读取Channel数据
                        ret = true;
                        // A failed chunk read clears ret, which ends both loops; channels read
                        // earlier keep their data until the provider is discarded below.
                        for (int chi = 0; chi < chList.Count && ret; ++chi)
                        {
                            long start = 0;
                            while (start < dataLen && ret)
                            {
                                long end = Math.Min(start + SC_GET_DATA_LEN, dataLen);

                                byte[] buffer = null;
                                if (_comm.GetWaveformData(chList[chi], start, end, ref buffer))
                                {
                                    // The chunk is stored under index chi, which matches the tag
                                    // index that MakeTagList assigned to the same channel.
                                    waveformDataProvider.AppendData(chi, start, buffer);

                                    // 波形显示数据文件写入 若有的话
                                    AppendDataToFileWriter(fileDataProvider, chi, start, buffer);
                                }
                                else
                                {
                                    ret = false;
                                }

                                start += SC_GET_DATA_LEN;
                            }
                        }

                        if (ret == true)
                        {
                            // The trigger position is queried only after all channel data has been
                            // read successfully.
                            ret = GetWaveformTriggerPos(chList, out triggerDataNo);
                        }

                        // 关闭数据文件写入器
                        CloseFileWriter(fileDataProvider);

                        // 错误情况下 先释放数据
                        if (ret == false)
                        {
                            // Callers receive a null provider whenever the result is false.
                            waveformDataProvider = null;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 取数据长度
        /// </summary>
        private bool GetWaveformDataLen(List<string> chList, out long len)
        {
            len = 0;

            // The length comes from the first channel only, and every channel is read with it.
            // GetLastWaveform calls this only with a non-empty list.
            return (_comm != null && _comm.GetWaveformDataLength(chList.First(), ref len));
        }

        /// <summary>
        /// 获取数据点中触发数据位置
        /// </summary>
        private bool GetWaveformTriggerPos(List<string> chList, out long triggerDataNo)
        {
            triggerDataNo = 0;

            bool ret = false;

            if (_comm != null)
            {
                string unit = null;
                double scale = 0;
                long zeroDataNo = 0;

                // triggerDataNo is assigned even when the query fails; it then keeps the initial
                // 0.
                ret = _comm.GetWaveformXAxisParam(chList.First(), ref unit, ref scale, ref zeroDataNo);

                // 入参zeroDataNo中就是触发位置
                triggerDataNo = zeroDataNo;
            }

            return ret;
        }

        /// <summary>
        /// MemDataProvider建立
        /// </summary>
        private bool ConstructMemDataProvider(List<string> chList, long dataLength, out MemDataProvider waveformDataProvider)
        {
            waveformDataProvider = null;

            bool ret = false;

            if (_comm != null)
            {
                List<TagInfo> tags;
                if (MakeTagList(chList, out tags))
                {
                    // 采样时间获取
                    string unit = "";
                    double scale = 1;
                    long zeroDataNo = 0;

                    // The time axis must be in seconds, because scale becomes the provider's
                    // sample interval; for example, a scale of 1e-6 means 1 µs per point. The
                    // whole waveform length is passed as the save size, and the origin time is the
                    // moment of capture.
                    if (_comm.GetWaveformXAxisParam(chList.First(), ref unit, ref scale, ref zeroDataNo) && unit == "s")
                    {
                        // 时间信息(不包括sample) 均取最后的波形采样信息
                        waveformDataProvider = new MemDataProvider(tags, 0, DateTime.Now, scale, (int)dataLength, false, true);

                        ret = true;
                        for (int i = 0; i < chList.Count && ret; ++i)
                        {
                            // 量程信息
                            var memFastData = waveformDataProvider.GetChannel(i) as FastChannelData;
                            if (memFastData != null)
                            {
                                double unitScale = 0;
                                double unitOffset = 0;

                                // Per-channel vertical offset and scale are read for each channel.
                                // The first failure stops the loop and discards the provider.
                                ret = _comm.GetWaveformYAxisParam(chList[i], ref unitOffset, ref unitScale);
                                if (ret)
                                {
                                    memFastData.Scale = unitScale;
                                    memFastData.Offset = unitOffset;
                                }
                            }
                        }

                        // 出错时清理
                        if (ret == false)
                        {
                            waveformDataProvider = null;
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// WVFFileDataProvider 建立
        ///  (基于已经建立的memory数据空间建立)
        /// </summary>
        private void ConstructFileDataProvider(MemDataProvider memDataprovider, out WVFFileDataProvider fileDataProvider)
        {
            // Copies tags, origin, time and interval from the memory provider so the file holds
            // the same waveform with the same per-channel scale and offset.
            var tags = memDataprovider.Tags;
            var scales = new List<double>();
            var offsets = new List<double>();

            for (int i = 0; i < memDataprovider.TagNum; ++i)
            {
                var ch = memDataprovider.GetChannel(i) as FastChannelData;

                scales.Add(ch.Scale);
                offsets.Add(ch.Offset);
            }

            // 暂定写通道单位保存处理
            const int SC_SAVE_LENGTH = 100000;

            fileDataProvider = new WVFFileDataProvider(tags, memDataprovider.OriginNo,
                memDataprovider.OriginTime, memDataprovider.Interval,
                SC_SAVE_LENGTH,
                scales, offsets);
        }

        /// <summary>
        /// 根据入力参数判断 是否执行文件写入
        /// </summary>
        private bool NeedWriteFile()
        {
            // A non-empty output path enables writing; Open stores whatever path the caller
            // passes.
            return _dataFilePath.Length > 0;
        }

        /// <summary>
        /// 数据文件写入器打开
        /// </summary>
        private void OpenFileWriter(MemDataProvider memDataProvider, out WVFFileDataProvider fileDataProvider)
        {
            fileDataProvider = null;

            ConstructFileDataProvider(memDataProvider, out fileDataProvider);

            if (fileDataProvider != null && NeedWriteFile())
            {
                try
                {
                    // For example, an output path of dir/run1.wvf creates the directory dir/run1
                    // next to it, and both are passed to OpenWriter.
                    var dirPath = Path.GetDirectoryName(_dataFilePath);
                    var fileName = Path.GetFileNameWithoutExtension(_dataFilePath);

                    var osciDataDir = Path.Combine(dirPath, fileName);
                    if (!Directory.Exists(osciDataDir))
                    {
                        Directory.CreateDirectory(osciDataDir);
                    }

                    fileDataProvider.OpenWriter(_dataFilePath, osciDataDir);
                }
                catch (Exception ex)
                {
                    // On failure the provider is dropped, so appends and close are skipped while
                    // the in-memory capture continues normally.
                    fileDataProvider = null;
                    LogWriter.Instance.WriteToLog(EventLogEntryType.SC_ERROR, "OpenFileWriter Error! " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 数据文件写入
        /// </summary>
        private void AppendDataToFileWriter(WVFFileDataProvider fileDataProvider, int channelIndex, long dataNo, byte[] buffer)
        {
            // Quietly does nothing when there is no writer or no output path.
            if (fileDataProvider != null && NeedWriteFile())
            {
                fileDataProvider.AppendData(channelIndex, dataNo, buffer);
            }
        }

        /// <summary>
        /// 数据文件写入器关闭
        /// </summary>
        private void CloseFileWriter(WVFFileDataProvider fileDataProvider)
        {
            // Errors while closing are logged rather than thrown, so GetLastWaveformData still
            // returns its own result.
            if (fileDataProvider != null && NeedWriteFile())
            {
                try
                {
                    fileDataProvider.CloseWriter();
                }
                catch (Exception ex)
                {
                    LogWriter.Instance.WriteToLog(EventLogEntryType.SC_ERROR, "CloseFileWriter Error! " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Tag信息生成
        /// </summary>
        private bool MakeTagList(List<string> chList, out List<TagInfo> tags)
        {
            // Stops at the first channel whose unit cannot be read and returns false with the tags
            // built so far.
            tags = new List<TagInfo>(chList.Count);

            bool ret = true;
            for (int i = 0; i < chList.Count && ret; ++i)
            {
                string tagName = MakeTagName(chList, i);
                string unit = "";

                // VOLT波形模拟量刻度单位取得
                ret = (_comm != null && _comm.GetWaveformYAxisUnit(chList[i], ref unit));

                if (ret)
                {
                    TagInfo tagInfo = new TagInfo
                    {
                        index = (short)i,

                        devIndex = 0,
                        devChNo = (i + 1),

                        dataType = (int)TagInfo.DataType.SC_FAST_DATA_VALUES,
                        decimalPoint = 6,

                        tagNo = tagName,
                        tagComment = tagName,

                        channelInfo = new ChannelInfo
                        {
                            no = (i + 1),

                            type = (int)TagInfo.ChType.SC_VOLTCH_JR,
                            decimalPoint = 6,

                            min = -30000,
                            max = 30000,

                            origMin = 0,
                            origMax = 0,

                            rangeMin = 0,
                            rangeMax = 0,

                            tagNo = tagName,
                            tagComment = tagName,

                            unit = unit,

                            alarmTypes = new short[ConUtil.SC_MAX_ALM_LEVEL],
                            alarmValues = new double[ConUtil.SC_MAX_ALM_LEVEL]
                        }
                    };

                    // Clears every alarm slot so each tag starts with no alarm type and a zero
                    // alarm value.
                    for (int a = 0; a < ConUtil.SC_MAX_ALM_LEVEL; a++)
                    {
                        tagInfo.channelInfo.alarmTypes[a] = 0;
                        tagInfo.channelInfo.alarmValues[a] = 0;
                    }

                    tags.Add(tagInfo);
                }
            }

            return ret;
        }

        /// <summary>
        /// 波形名称取得
        /// </summary>
        private string MakeTagName(List<string> chList, int index)
        {
            string tagName = "";

            // Names are matched by position; the instrument's channel name is used when no list
            // was given or the list is shorter than the channel list.
            if (_tagNameList != null && index < _tagNameList.Count)
            {
                tagName = _tagNameList[index];
            }
            else
            {
                tagName = chList[index];
            }

            return tagName;
        }
    }
}
