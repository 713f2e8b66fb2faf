/*
 * Extends MemDataProvider so that appended data also streams into one raw file per tag. OpenWriter
 * creates the data files, and AppendData writes each chunk unchanged to its channel's file.
 * CloseWriter closes the files and writes a text header with the interval, the origin time and one
 * line per channel. Memory keeps only the last saveLength points, while the files receive every
 * append made while the writers are open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;

namespace MelviRix.Data.WVFFile
{
	/// <summary>
	/// 波形数据文件写入: 头文件 (文本) + 各通道原始数据文件 (Int16 little-endian)
	/// </summary>
	public class WVFFileDataProvider : MemDataProvider
	{
		public WVFFileDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int saveLength, List<double> scales, List<double> offsets)
			: base(tags, originNo, originTime, interval, saveLength, false, true)
		{
			this.scales = scales;
			this.offsets = offsets;
		}

		public void OpenWriter(string filePath, string dataDir)
		{
			headerPath = filePath;
			dataPaths = new List<string>();
			writers = new List<FileStream>();
			for (var i = 0; i < TagNum; i++)
			{
				dataPaths.Add(Path.Combine(dataDir, string.Format("ch{0}.dat", i + 1)));
				// File names count from 1 (ch1.dat, ch2.dat, and so on), and FileMode.Create
				// replaces existing files.
				writers.Add(new FileStream(dataPaths[i], FileMode.Create));
			}
		}

		public override void AppendData(int chIndex, long dataNo, byte[] dataBytes)
		{
			base.AppendData(chIndex, dataNo, dataBytes);

			// Appends made before OpenWriter or after CloseWriter reach memory only.
			if (writers != null)
				writers[chIndex].Write(dataBytes, 0, dataBytes.Length);
		}

		/// <summary>
		/// 关闭数据文件 写入头文件
		/// </summary>
		public void CloseWriter()
		{
			// Numbers and the round-trip "o" time use the invariant culture, so the header reads
			// the same on any locale.
			var lines = new List<string>
			{
				string.Format(CultureInfo.InvariantCulture, "Interval={0}", Interval),
				string.Format(CultureInfo.InvariantCulture, "OriginTime={0:o}", OriginTime),
				"Channels=TagNo,Unit,Scale,Offset,PointCount,DataFile"
			};
			for (var i = 0; i < TagNum; i++)
			{
				lines.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}",
					Tags[i].tagNo, Tags[i].channelInfo.unit, scales[i], offsets[i], writers[i].Length / 2, dataPaths[i]));
				writers[i].Dispose();
			}
			// Setting writers to null stops later appends from writing to the disposed streams.
			writers = null;

			File.WriteAllLines(headerPath, lines);
		}

		private List<double> scales;
		private List<double> offsets;
		private string headerPath;
		private List<string> dataPaths;
		private List<FileStream> writers;
	}
}
