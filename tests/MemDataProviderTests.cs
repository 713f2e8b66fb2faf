/*
 * Checks MemDataProvider with one tag of 16-bit words. Blocks appended by data no must come back
 * in order over an inclusive start..end range. Once more words are held than the buffer size, the
 * oldest are dropped and OriginNo moves up to the first word kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelviRix.Data.Core;
using MelviRix.Data.Provider;
using Xunit;

namespace MelviRix.Osci.Tests
{
	public class MemDataProviderTests
	{
		private static MemDataProvider Provider(int bufferSize)
		{
			return new MemDataProvider(new List<TagInfo> { new TagInfo() }, 0, DateTime.Now, 0.001, bufferSize, false, true);
		}

		/// <summary>
		/// Consecutive shorts from..from+count-1 as bytes, so every word's value equals its data no
		/// and any read can be checked against its range.
		/// </summary>
		private static byte[] Words(int from, int count)
		{
			return Enumerable.Range(from, count).SelectMany(w => BitConverter.GetBytes((short)w)).ToArray();
		}

		private static short[] Read(MemDataProvider provider, long start, long end)
		{
			byte[] data = null;
			provider.GetData(0, start, end, ref data);
			return Enumerable.Range(0, data.Length / 2).Select(i => BitConverter.ToInt16(data, i * 2)).ToArray();
		}

		[Fact]
		public void AppendedBlocksComeBackInOrderOverTheInclusiveRange()
		{
			var provider = Provider(100);
			provider.AppendData(0, 0, Words(0, 10));
			provider.AppendData(0, 10, Words(10, 10));

			long start = -1, end = -1;
			provider.GetDataRange(ref start, ref end);
			Assert.Equal(0, start);
			Assert.Equal(19, end);
			Assert.Equal(20, provider.NextNo);
			// The end is inclusive, so 5..14 gives ten words, and 15..40 is cut to the 15..19 that
			// exist.
			Assert.Equal(Enumerable.Range(5, 10).Select(w => (short)w), Read(provider, 5, 14));
			Assert.Equal(Enumerable.Range(15, 5).Select(w => (short)w), Read(provider, 15, 40));
		}

		[Fact]
		public void DataPastTheBufferSizeIsDroppedAndTheOriginMoves()
		{
			var provider = Provider(10);
			provider.AppendData(0, 0, Words(0, 8));
			provider.AppendData(0, 8, Words(8, 8));

			long start = -1, end = -1;
			provider.GetDataRange(ref start, ref end);
			// Sixteen words in a buffer of ten keep the last ten, so the origin is 16 - 10 = 6,
			// and a read from 0 starts there.
			Assert.Equal(6, provider.OriginNo);
			Assert.Equal(6, start);
			Assert.Equal(15, end);
			Assert.Equal(Enumerable.Range(6, 10).Select(w => (short)w), Read(provider, 0, 15));

			// joined blocks are cut to the buffer size as well
			var channel = provider.GetChannel(0);
			channel.AppendData(16, Enumerable.Range(16, 4).Select(w => (short)w).ToList());
			channel.CompressData();
			channel.LimitDataNum();
			// With four more words the channel holds 20, so after LimitDataNum the origin is 20 -
			// 10 = 10.
			Assert.Equal(10, channel.OriginNo);
			Assert.Equal(Enumerable.Range(10, 10).Select(w => (short)w), Read(provider, 0, 19));
		}
	}
}
