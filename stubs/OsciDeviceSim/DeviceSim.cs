// Stand-in for the measuring devices (SL1000, DL350, DL850, DL950, PicoScope 2000, WaveTester C1326B,
// DPO4000B, DLM): not the real instruments. It listens on 127.0.0.1, answers the SCPI lines the library's
// comms send, and plays a CSV's rows (one column a channel, header cells "label[unit]") as the signal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OsciDeviceSim
{
	public class SimChannel
	{
		public string Label, Unit, Range = "AUTO";
		public double Scale = 0.001, Offset, Gain = 1, CalOffset, TriggerLevel;
		public bool Shown = true;
	}

	public class DeviceSim
	{
		public readonly string Model;
		public readonly List<SimChannel> Channels = new List<SimChannel>();
		public readonly List<double[]> Rows;
		public readonly double SampleRate;
		public bool OnePass;			// continuous acquisition ends after one pass of the rows
		public int UpdatePeriod = 200;	// WT5000: ms between wave records

		// state the commands set
		public bool Running, Recording, Lcd, SingleAcq;
		public DateTime StartTime;
		public string TriggerMode = "Simple";
		public double TriggerPosition = 50, WaveformRate;
		public long RecordLength;

		public DeviceSim(string model, string csvPath, double sampleRate = 1000)
		{
			Model = model;
			SampleRate = WaveformRate = sampleRate;
			var lines = File.ReadAllLines(csvPath).Where(l => l.Trim().Length > 0).ToList();
			foreach (var cell in lines[0].Split(','))
			{
				var unit = cell.IndexOf('[');
				Channels.Add(new SimChannel { Label = cell.Substring(0, unit).Trim(), Unit = cell.Substring(unit + 1).TrimEnd(']') });
			}
			Rows = lines.Skip(1).Select(l => l.Split(',').Select(ToDouble).ToArray()).ToList();
			RecordLength = Rows.Count;
			taken = (WaveformRate, RecordLength, TriggerPosition);
		}

		/// <summary>Listens on 127.0.0.1:port (0: a free one) and returns the port.</summary>
		public int Start(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		/// <summary>The device goes away: the listener and every connection close.</summary>
		public void Stop()
		{
			listener.Stop();
			lock (clients)
				clients.ForEach(c => c.Close());
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					lock (clients)
						clients.Add(client);
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception e) when (e is SocketException || e is InvalidOperationException)	// stopped
			{
			}
		}

		private void Serve(TcpClient client)
		{
			try
			{
				var stream = new BufferedStream(client.GetStream());
				var line = new StringBuilder();
				for (var b = stream.ReadByte(); b >= 0; b = stream.ReadByte())
				{
					if (b != '\n')
					{
						line.Append((char)b);
						continue;
					}
					var reply = Execute(line.ToString().Trim());
					line.Clear();
					if (reply != null)
					{
						stream.Write(reply);
						stream.Flush();
					}
				}
			}
			catch (Exception)	// the connection closed
			{
			}
			client.Close();
		}

		/// <summary>One line: commands separated by ';'; the replies of its queries, or one binary block.</summary>
		private byte[] Execute(string line)
		{
			var replies = new List<object>();
			lock (this)
			{
				foreach (var part in line.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0))
				{
					var sep = part.IndexOf(' ');
					var args = sep < 0 ? new string[0] : part.Substring(sep + 1).Split(',').Select(a => a.Trim()).ToArray();
					object reply;
					try
					{
						reply = Command(sep < 0 ? part.ToUpperInvariant() : part.Substring(0, sep).ToUpperInvariant(), args);
					}
					catch (Exception)	// a malformed command, an unknown channel or range
					{
						// A command that fails here is answered with the text ERR, whereas an IEEE
						// 488.2 instrument sends no reply for a faulty command and records the
						// error in its error queue and status register instead.
						reply = "ERR";
					}
					if (reply != null)
						replies.Add(reply);
				}
			}
			var block = replies.Count == 1 ? replies[0] as byte[] : null;
			if (block != null)
				return Encoding.ASCII.GetBytes("#" + block.Length.ToString().Length + block.Length).Concat(block).Append((byte)'\n').ToArray();
			return replies.Count == 0 ? null : Encoding.ASCII.GetBytes(string.Join(";", replies) + "\n");
		}

		private object Command(string head, string[] args)
		{
			switch (head)
			{
				// *IDN? always answers here with the fixed manufacturer field SIM, serial 0 and
				// firmware 1.0 around the model name, whereas an IEEE 488.2 instrument reports its
				// own manufacturer, model, serial number and firmware level.
				case "*IDN?": return "SIM," + Model + ",0,1.0";
				// *OPC? answers 1 at once here, whereas under IEEE 488.2 the reply comes only when
				// all pending operations have completed.
				case "*OPC?": return "1";

				// continuous acquisition: SL1000, DL350, DL850, DL950, PICO2000 and WT5000
				case ":ACQ:SRATE?": return Format("{0}", SampleRate);
				case ":CHAN?": return string.Join(";", Channels.Select((c, i) => Format("{0},0,{1},{2},{3},{4},1", i + 1, c.Label, c.Unit, c.Scale, c.Offset)));
				case ":STAT?": return (Running ? "1," : "0,") + (Recording ? "1" : "0");
				case ":ACQ:START": StartAcq(); return null;
				case ":ACQ:STOP": Running = Recording = false; return null;
				case ":REC:START": StartAcq(); Recording = true; return null;
				case ":REC:STOP": Recording = false; return null;
				case ":ACQ:STARTTIME?": return StartTime.ToString("o");
				case ":ACQ:LATCH": latched = Acquired(); return null;
				case ":ACQ:LATCH?": return latched + (OnePass && latched >= Rows.Count ? ",1" : ",0");
				case ":ACQ:DATA?":	// chNo,subChNo,ratio,from,to
					var ratio = int.Parse(args[2]);
					var from = long.Parse(args[3]);
					var first = (from + ratio - 1) / ratio * ratio;
					return Words(Index(args[0]), first, (long.Parse(args[4]) - first + ratio - 1) / ratio, ratio);
				case ":DISP:LCD": Lcd = (args[0] == "ON"); return null;
				case ":CHAN:RANGE":	// chNo,subChNo,scale,offset
					var range = Channel(args[0]);
					range.Scale = ToDouble(args[2]);
					range.Offset = ToDouble(args[3]);
					return null;
				case ":CAL":	// chNo,subChNo,gain,offset
					var calib = Channel(args[0]);
					calib.Gain = ToDouble(args[2]);
					calib.CalOffset = ToDouble(args[3]);
					return null;
				case ":WAVE:READY?": return Running && (DateTime.Now - StartTime).TotalMilliseconds >= (recordsSent + 1) * UpdatePeriod ? "1" : "0";
				case ":WAVE:HEAD?": return Format("{0:o},{1},{2}", StartTime.AddMilliseconds(recordsSent * UpdatePeriod), (recordsSent + 1) * (1000 / UpdatePeriod), WaveNum);
				case ":WAVE:DATA?": return WaveRecord(args);

				// single waveform: DPO4000B, DLM
				case "ACQ:STATE": SingleAcq = (args[0] == "RUN"); return null;
				case "ACQ:STATE?": return SingleAcq ? "1" : "0";
				case "TRIG":
					if (SingleAcq)
						taken = (WaveformRate, RecordLength, TriggerPosition);
					SingleAcq = false;
					return null;
				case "DATA:SOURCES?": return string.Join(",", Enumerable.Range(1, Channels.Count).Where(i => Channels[i - 1].Shown).Select(i => "CH" + i));
				case "SEL": Channel(args[0]).Shown = (args[1] == "ON"); return null;
				case "SEL?": return Channel(args[0]).Shown ? "ON" : "OFF";
				case "HARDCOPY?": return BlankBitmap();
				case "TRIG:MODE": TriggerMode = args[0]; return null;
				case "TRIG:MODE?": return TriggerMode;
				case "TRIG:LEV": Channel(args[0]).TriggerLevel = ToDouble(args[1]); return null;
				case "TRIG:LEV?": return Format("{0}", Channel(args[0]).TriggerLevel);
				case "HOR:POS": TriggerPosition = ToDouble(args[0]); return null;
				case "HOR:POS?": return Format("{0}", TriggerPosition);
				case "HOR:SRATE": WaveformRate = ToDouble(args[0]); return null;
				case "HOR:SRATE?": return Format("{0}", WaveformRate);
				case "HOR:RECL": RecordLength = long.Parse(args[0]); return null;
				case "HOR:RECL?": return Format("{0}", RecordLength);
				case "RANGE": SetRange(Index(args[0]), args[1]); return null;
				case "RANGE?": return Channel(args[0]).Range;
				case "WFM:LEN?": Index(args[0]); return Format("{0}", taken.Length);
				case "WFM:XAX?": Index(args[0]); return Format("s,{0},{1}", 1 / taken.Rate, (long)Math.Round(taken.Length * taken.Position / 100));
				case "WFM:YAX?": var ch = Channel(args[0]); return Format("{0},{1},{2}", ch.Unit, ch.Offset, ch.Scale);
				case "CURVE?":	// ch,start,end
					var start = long.Parse(args[1]);
					return Words(Index(args[0]), start, Math.Min(long.Parse(args[2]), taken.Length) - start, 1);
				// An unknown header is answered with ERR here, whereas an IEEE 488.2 instrument
				// sends nothing back for it and only logs a command error.
				default: return "ERR";
			}
		}

		private void StartAcq()
		{
			Running = true;
			StartTime = DateTime.Now;
			latched = 0;
			recordsSent = 0;
		}

		/// <summary>Samples acquired since the start (one pass: at most the rows).</summary>
		private long Acquired()
		{
			var count = (long)((DateTime.Now - StartTime).TotalSeconds * SampleRate);
			return OnePass ? Math.Min(count, Rows.Count) : count;
		}

		/// <summary>Sample n of a channel: its row (the rows repeat) with the calibration applied.</summary>
		private double Value(int index, long n)
		{
			var ch = Channels[index];
			return Rows[(int)(n % Rows.Count)][index] * ch.Gain + ch.CalOffset;
		}

		/// <summary>Int16 raw words of count samples from first, every step: value = raw x Scale + Offset.</summary>
		private byte[] Words(int index, long first, long count, int step)
		{
			var ch = Channels[index];
			var words = new byte[Math.Max(count, 0) * 2];
			for (var i = 0; i < count; i++)
			{
				var raw = Math.Round((Value(index, first + i * step) - ch.Offset) / ch.Scale);
				BitConverter.TryWriteBytes(words.AsSpan(i * 2), (short)Math.Clamp(raw, short.MinValue, short.MaxValue));
			}
			return words;
		}

		private int WaveNum { get { return (int)(SampleRate * UpdatePeriod / 1000); } }

		/// <summary>The next wave record of the channels asked for: per channel WaveNum float32 values,
		/// padded to 32 bytes, then 32 bytes that start with -1E+30.</summary>
		private byte[] WaveRecord(string[] chNos)
		{
			var size = (WaveNum * 4 + 31) / 32 * 32 + 32;
			var data = new byte[size * chNos.Length];
			for (var c = 0; c < chNos.Length; c++)
			{
				var index = Index(chNos[c]);
				for (var i = 0; i < WaveNum; i++)
					BitConverter.TryWriteBytes(data.AsSpan(c * size + i * 4), (float)Value(index, (long)recordsSent * WaveNum + i));
				BitConverter.TryWriteBytes(data.AsSpan(c * size + size - 32), -1E+30f);
			}
			recordsSent++;
			return data;
		}

		/// <summary>Waveform range: the scale per raw step; AUTO fits the channel's largest value.</summary>
		private void SetRange(int index, string range)
		{
			var ch = Channels[index];
			var scales = new Dictionary<string, double> { { "SMALL", 1e-4 }, { "MIDDLE", 1e-3 }, { "LARGE", 1e-2 }, { "AUTO", Rows.Max(r => Math.Abs(r[index])) / 30000 } };
			ch.Scale = scales[range];
			ch.Range = range;
		}

		private static byte[] BlankBitmap()
		{
			const int width = 320, height = 240, size = 54 + width * height * 3;
			var bitmap = Enumerable.Repeat((byte)255, size).ToArray();
			var header = new BinaryWriter(new MemoryStream(bitmap));
			header.Write(Encoding.ASCII.GetBytes("BM"));
			foreach (var value in new[] { size, 0, 54, 40, width, height, 1 | 24 << 16, 0, 0, 0, 0, 0, 0 })
				header.Write(value);
			return bitmap;
		}

		/// <summary>Channel "1" or "CH1": index 0.</summary>
		private int Index(string name)
		{
			var index = int.Parse(name.StartsWith("CH") ? name.Substring(2) : name) - 1;
			if (index < 0 || index >= Channels.Count)
				throw new ArgumentException(name);
			return index;
		}

		private SimChannel Channel(string name)
		{
			return Channels[Index(name)];
		}

		private static double ToDouble(string value)
		{
			return double.Parse(value, CultureInfo.InvariantCulture);
		}

		private static string Format(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		private TcpListener listener;
		private readonly List<TcpClient> clients = new List<TcpClient>();
		private long latched;
		private int recordsSent;
		private (double Rate, long Length, double Position) taken;	// the last single waveform taken
	}
}
