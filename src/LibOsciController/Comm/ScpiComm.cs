/*
 * Base class for line-based SCPI communication over one TCP connection. Open connects and accepts
 * the device only when the second *IDN? field equals the model name. Send, Query and QueryBlock
 * share the single buffered stream, so replies must be read in the same order the commands were
 * written. A timeout or lost connection surfaces as IOException, which Query and QueryBlock turn
 * into a false result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace MelviRix.Osci
{
	/// <summary>
	/// 设备通讯基类: SCPI文本命令行 经TCP ("地址:端口") 收发, 二进制数据为 IEEE 488.2 块 (#[n][长度][数据])
	/// </summary>
	public abstract class ScpiComm
	{
		protected ScpiComm(string model)
		{
			this.model = model;
		}

		/// <summary>
		/// 建立连接 确认设备型号 (*IDN? 应答的第2项)
		/// </summary>
		public virtual bool Open(string host)
		{
			// Closing first means a repeated Open drops the previous connection.
			Close();

			string idn;
			// ElementAtOrDefault yields null when the reply has fewer than two fields, so a short
			// reply fails the check instead of throwing.
			var ret = Connect(host) && Query("*IDN?", out idn) && idn.Split(',').ElementAtOrDefault(1) == model;
			if (!ret)
				Close();

			return ret;
		}

		public void Close()
		{
			if (client != null)
			{
				client.Close();
				client = null;
				stream = null;
			}
		}

		/// <summary>
		/// 发送设定命令 以 *OPC? 确认执行完成
		/// </summary>
		protected bool Send(string cmd)
		{
			string reply;
			// Appending *OPC? makes the device reply once the command has finished; only the exact
			// reply "1" counts as success.
			return Query(cmd + ";*OPC?", out reply) && reply == "1";
		}

		/// <summary>
		/// 未连接时 临时连接host 只为这一条命令
		/// </summary>
		protected bool SendTo(string host, string cmd)
		{
			// While a connection is open, host is ignored and the command goes to the current
			// device.
			if (client != null)
				return Send(cmd);

			var ret = Connect(host) && Send(cmd);
			// The temporary connection is closed even when Send fails.
			Close();

			return ret;
		}

		protected bool Query(string cmd, out string reply)
		{
			reply = null;
			try
			{
				if (Write(cmd))
					reply = ReadLine();
			}
			catch (IOException)
			{
			}

			return reply != null;
		}

		protected bool QueryBlock(string cmd, out byte[] data)
		{
			data = null;
			try
			{
				if (Write(cmd) && stream.ReadByte() == '#')
				{
					// The block header is '#', one digit n, then n ASCII digits giving the byte
					// count; "#41000" means four digits, "1000", and so 1000 data bytes.
					var digits = new byte[stream.ReadByte() - '0'];
					stream.ReadExactly(digits);

					var block = new byte[int.Parse(Encoding.ASCII.GetString(digits))];
					stream.ReadExactly(block);
					// Consumes the line end that follows the block, so the next reply starts
					// clean.
					ReadLine();

					data = block;
				}
			}
			catch (IOException)
			{
			}

			return data != null;
		}

		protected static string Format(string format, params object[] args)
		{
			return string.Format(CultureInfo.InvariantCulture, format, args);
		}

		protected static double ToDouble(string value)
		{
			return double.Parse(value, CultureInfo.InvariantCulture);
		}

		protected static DateTime ToDateTime(string value)
		{
			return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		}

		private bool Connect(string host)
		{
			try
			{
				var sep = host.LastIndexOf(':');
				// Splits at the last ':', so "host:5025" connects to host on port 5025; reads time
				// out after 5000 ms.
				client = new TcpClient(host.Substring(0, sep), int.Parse(host.Substring(sep + 1))) { ReceiveTimeout = 5000 };
				stream = new BufferedStream(client.GetStream());
			}
			catch (SocketException)
			{
				client = null;
			}

			return client != null;
		}

		private bool Write(string cmd)
		{
			if (stream == null)
				return false;

			var bytes = Encoding.ASCII.GetBytes(cmd + "\n");
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();

			return true;
		}

		private string ReadLine()
		{
			var line = new StringBuilder();
			// Reads one byte at a time up to LF and strips a trailing CR. A result of -1 means the
			// stream ended and throws.
			for (var c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
			{
				if (c < 0)
					throw new EndOfStreamException();
				// Each byte becomes one char, which suits the ASCII replies.
				line.Append((char)c);
			}

			return line.ToString().TrimEnd('\r');
		}

		private string model;
		private TcpClient client;
		private Stream stream;
	}
}
