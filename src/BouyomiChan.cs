/*
 * Sends text to a speech server over TCP as one binary packet per call. Each AddTalkTask opens a
 * new connection, writes a fixed header followed by the encoded message, and closes the connection
 * in finally. The host entry is looked up on the first send and reused after that. The
 * one-argument overload sends with the defaults the constructor sets on the properties.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LanriVio.Remote;

namespace LanriVio
{
	/// <summary>
	/// 棒読みちゃんプラグインの送信
	/// </summary>
	public class BouyomiChan
    {
		private string hostname = "localhost";
		private int port = 50001;
		/// <summary>
		/// Cached lookup result; it stays null after a failed lookup, so the next call tries again.
		/// </summary>
		private IPHostEntry ipHostEntry;

		public short iCommand
		{
			get;
			set;
		}

		public short iSpeed
		{
			get;
			set;
		}

		public short iTone
		{
			get;
			set;
		}

		public short iVolume
		{
			get;
			set;
		}

		public short iVoice
		{
			get;
			set;
		}

		/// <summary>
		/// [1]Unicode [2]Shift-JIS [0]UTF-8
		/// </summary>
		public byte bCode
		{
			get;
			set;
		}

		public BouyomiChan()
        {
			this.iCommand = 1;
			this.iSpeed = -1;
			this.iTone = -1;
			this.iVolume = -1;
			this.iVoice = 1;
			this.bCode = 0;
        }

		public BouyomiChan(string hostname) : this()
        {
			this.hostname = hostname;
        }

		public BouyomiChan(int port) : this()
        {
			this.port = port;
        }

		public BouyomiChan(string hostname, int port) : this()
        {
			this.hostname = hostname;
			this.port = port;
        }

		public bool AddTalkTask(string message)
        {
			return AddTalkTask(iCommand, iSpeed, iTone, iVolume, iVoice, bCode, message);
        }

		public bool AddTalkTask(short command, short speed, short tone, short volume, short voice, byte code, string message)
        {
			TcpClient tcpClient = null;
			bool result = false;

			try
			{
				byte[] byteMessage = new byte[] { };

				// code picks the text encoding and is also written into the header, so the
				// receiver knows how the bytes were encoded; 2 selects code page 932 and any value
				// other than 1 or 2 selects UTF-8.
				switch (code)
				{
					case 1:
						byteMessage = Encoding.Unicode.GetBytes(message);
						break;

					case 2:
						byteMessage = Encoding.GetEncoding(932).GetBytes(message);
						break;

					default:
						byteMessage = Encoding.UTF8.GetBytes(message);
						break;
				}

				tcpClient = new TcpClient();

				if (ipHostEntry == null)
                {
					ipHostEntry = Utility.HostNameToIPHostEntry(this.hostname);
                }

				if (tcpClient != null && ipHostEntry != null)
				{
					try
					{
						// Connect tries the resolved addresses in turn. BinaryWriter then writes
						// each short as 2 little-endian bytes, code as 1 byte, the length as a
						// 4-byte int and the message bytes with no prefix: 15 header bytes, so
						// "ab" in UTF-8 makes a 17-byte packet.
						tcpClient.Connect(ipHostEntry.AddressList, port);

						// NetworkStreamの取得
						using (NetworkStream networkStream = tcpClient.GetStream())
						using (BinaryWriter bwriter = new BinaryWriter(networkStream))
						{

							// 値の書き込み
							bwriter.Write(command);
							bwriter.Write(speed);
							bwriter.Write(tone);
							bwriter.Write(volume);
							bwriter.Write(voice);
							bwriter.Write(code);
							bwriter.Write(byteMessage.Length);
							bwriter.Write(byteMessage);
						}

						// Reached only when the connect and every write finish without an
						// exception; any failure leaves result false instead of throwing.
						result = true;
                    }
					catch (Exception)
					{

                    }
				}
            }
			catch (Exception)
			{

			}
			finally
			{
				if (tcpClient != null)
				{
					tcpClient.Close();
					tcpClient = null;
				}
			}

			return result;
        }
    }
}
