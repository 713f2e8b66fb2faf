/*
 * Keeps each tag's Int16 samples in memory as numbered blocks, one FastChannelData per tag.
 * AppendData converts bytes to Int16 and adds a block. Depending on the constructor flags, it then
 * merges adjacent blocks and trims data older than bufferSize. GetData gathers the stored points
 * in a number range back into bytes. OriginNo and NextNo come from the first channel, so all
 * channels are expected to advance together.
 */
using System;
using System.Collections.Generic;
using MelviRix.Data.Core;

namespace MelviRix.Data.Provider
{
	/// <summary>
	/// 内存数据存储空间: 每个通道保存最近 bufferSize 个数据 (Int16 原始值)
	/// </summary>
	public class MemDataProvider
	{
		public List<TagInfo> Tags { get; private set; }
		public int TagNum { get { return Tags.Count; } }
		public DateTime OriginTime { get; private set; }
		public double Interval { get; private set; }	// 采样间隔 (s)

		// 仍保存着的最早数据NO / 下一个追加数据的NO (以第一个通道为准)
		public long OriginNo { get { return channels[0].OriginNo; } }
		public long NextNo { get { return channels[0].NextNo; } }

		/// <param name="compressOnAppend">追加后合并数据块</param>
		/// <param name="limitOnAppend">追加后删除超过 bufferSize 的旧数据</param>
		public MemDataProvider(List<TagInfo> tags, long originNo, DateTime originTime, double interval, int bufferSize, bool compressOnAppend, bool limitOnAppend)
		{
			Tags = tags;
			OriginTime = originTime;
			Interval = interval;
			this.compressOnAppend = compressOnAppend;
			this.limitOnAppend = limitOnAppend;

			// Channel index equals tag index, and every channel starts empty at originNo.
			channels = new List<FastChannelData>(tags.Count);
			foreach (var tag in tags)
				channels.Add(new FastChannelData(originNo, bufferSize));
		}

		public FastChannelData GetChannel(int index)
		{
			return channels[index];
		}

		public void GetDataRange(ref long startDataNo, ref long endDataNo)
		{
			startDataNo = OriginNo;
			// The end is inclusive. With no data yet and originNo 100, the range is 100 to 99,
			// which is empty.
			endDataNo = NextNo - 1;
		}

		/// <summary>
		/// 取 startDataNo ~ endDataNo (含) 间保存着的数据: Int16 little-endian
		/// </summary>
		public void GetData(int chIndex, long startDataNo, long endDataNo, ref byte[] dataBytes)
		{
			// Points missing between blocks are skipped, so the result can be shorter than the
			// range asks for.
			var words = channels[chIndex].GetData(startDataNo, endDataNo).ToArray();

			dataBytes = new byte[words.Length * 2];
			// BlockCopy copies the Int16 array's memory as is, two bytes per point.
			Buffer.BlockCopy(words, 0, dataBytes, 0, dataBytes.Length);
		}

		/// <summary>
		/// 追加数据: dataBytes 为 Int16 little-endian
		/// </summary>
		public virtual void AppendData(int chIndex, long dataNo, byte[] dataBytes)
		{
			// An odd trailing byte is ignored; five bytes give two points.
			var words = new Int16[dataBytes.Length / 2];
			Buffer.BlockCopy(dataBytes, 0, words, 0, words.Length * 2);

			var channel = channels[chIndex];
			channel.AppendData(dataNo, new List<Int16>(words));

			// Merging runs before trimming, so the trim sees the merged blocks.
			if (compressOnAppend)
				channel.CompressData();
			if (limitOnAppend)
				channel.LimitDataNum();
		}

		private List<FastChannelData> channels;
		private bool compressOnAppend;
		private bool limitOnAppend;
	}

	/// <summary>
	/// 高速通道数据: 追加的数据块列表 (值 = 原始值 × Scale + Offset)
	/// </summary>
	public class FastChannelData
	{
		public double Scale { get; set; }
		public double Offset { get; set; }

		/// <summary>
		/// With no blocks left, the origin equals NextNo, giving the empty range described in
		/// GetDataRange.
		/// </summary>
		public long OriginNo { get { return blocks.Count > 0 ? blocks[0].No : nextNo; } }
		public long NextNo { get { return nextNo; } }

		internal FastChannelData(long originNo, int bufferSize)
		{
			nextNo = originNo;
			this.bufferSize = bufferSize;
		}

		public void AppendData(long dataNo, List<Int16> data)
		{
			// Empty input adds no block and leaves NextNo unchanged.
			if (data.Count == 0)
				return;

			// The data is copied into a new list, and NextNo follows the latest block. Appending
			// 50 points at 200 sets NextNo to 250.
			blocks.Add(new Block { No = dataNo, Data = new List<Int16>(data) });
			nextNo = dataNo + data.Count;
		}

		/// <summary>
		/// 连续的数据块合并成一个
		/// </summary>
		public void CompressData()
		{
			// Walks backwards so that RemoveAt(i) never shifts a block not yet visited; chains
			// merge fully. Blocks at 0 (10 points), 10 (5) and 15 (5) become one block at 0 with
			// 20 points.
			for (var i = blocks.Count - 1; i > 0; i--)
			{
				var prev = blocks[i - 1];
				if (prev.No + prev.Data.Count == blocks[i].No)
				{
					prev.Data.AddRange(blocks[i].Data);
					blocks.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// 删除超过 bufferSize 的旧数据
		/// </summary>
		public void LimitDataNum()
		{
			// With NextNo 1000 and bufferSize 300, keepFrom is 700. A block at 600 holding 200
			// points loses 100, so it starts at 700 with 100 left.
			var keepFrom = nextNo - bufferSize;
			while (blocks.Count > 0 && blocks[0].No < keepFrom)
			{
				var first = blocks[0];
				var drop = (int)Math.Min(keepFrom - first.No, first.Data.Count);

				first.Data.RemoveRange(0, drop);
				first.No += drop;
				if (first.Data.Count == 0)
					blocks.RemoveAt(0);
			}
		}

		internal List<Int16> GetData(long startDataNo, long endDataNo)
		{
			var ret = new List<Int16>();
			foreach (var block in blocks)
			{
				var from = Math.Max(startDataNo, block.No);
				// endDataNo + 1 turns the inclusive end into an exclusive one. A block at 100 with
				// 50 points and a request for 120 to 129 yields 10 points from offset 20.
				var to = Math.Min(endDataNo + 1, block.No + block.Data.Count);
				if (from < to)
					ret.AddRange(block.Data.GetRange((int)(from - block.No), (int)(to - from)));
			}

			return ret;
		}

		// 数据块: 开始NO与数据
		private class Block
		{
			public long No;
			public List<Int16> Data;
		}

		/// <summary>
		/// Blocks stay in append order; trimming and merging both rely on the first block being the
		/// oldest.
		/// </summary>
		private List<Block> blocks = new List<Block>();
		private long nextNo;
		private int bufferSize;
	}
}
