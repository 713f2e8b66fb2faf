/*
 * Plain data types that describe the tags and channels of a data store. TagInfo links a device
 * channel to its tag, and its channelInfo holds range, unit and alarm settings.
 * WVFFileDataProvider reads tagNo and channelInfo.unit from here. The enums and constant give
 * named codes used with these fields.
 */
namespace MelviRix.Data.Core
{
	/// <summary>
	/// Tag信息: 数据存储空间中一个通道的定义
	/// </summary>
	public class TagInfo
	{
		public enum DataType
		{
			SC_FAST_DATA_VALUES = 1028
		}

		public enum ChType
		{
			SC_VOLTCH_JR = 260
		}

		public short		index;
		public int			devIndex;
		public int			devChNo;
		public int			dataType;
		public int			decimalPoint;
		public string		tagNo;
		public string		tagComment;
		/// <summary>
		/// WVFFileDataProvider reads unit through this reference, so it must be set for every tag
		/// written to a file.
		/// </summary>
		public ChannelInfo	channelInfo;
	}

	/// <summary>
	/// 通道信息: 量程、单位、报警设定
	/// </summary>
	public class ChannelInfo
	{
		public int			no;
		public int			type;
		public int			decimalPoint;
		public double		min;
		public double		max;
		public double		origMin;
		public double		origMax;
		public double		rangeMin;
		public double		rangeMax;
		public string		tagNo;
		public string		tagComment;
		public string		unit;
		/// <summary>
		/// alarmTypes and alarmValues describe alarm levels; SC_MAX_ALM_LEVEL gives the number of
		/// levels.
		/// </summary>
		public short[]		alarmTypes;
		public double[]		alarmValues;
	}

	public enum DscDataType
	{
		BCD4 = 4
	}

	public enum ChannelType
	{
		ANALOG_CHANNEL_INPUT = 1
	}

	public enum AlarmType
	{
		ALARM_NONE = 0
	}

	public static class ConUtil
	{
		public const int SC_MAX_ALM_LEVEL = 4;	// 报警等级数
	}
}
