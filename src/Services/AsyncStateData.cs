/*
 * Holds a Socket with a 1024-byte receive buffer and a MemoryStream of received bytes. BufferClear
 * and DataClear replace these objects rather than emptying them, so references taken earlier keep
 * the old contents.
 */
using System.Net.Sockets;
using System.IO;

namespace LanriVio.Services
{
	/// <summary>
	/// 非同期ステートデータを格納
	/// </summary>
	internal class AsyncStateData
	{
		/// <summary>
		/// クライアント
		/// </summary>
		public Socket Client
		{
			get;
			private set;
		}

		/// <summary>
		/// 受信バッファを格納
		/// </summary>
		public byte[] ReceiveBuffer
		{
			get;
			private set;
		}

		/// <summary>
		/// 受信データを格納
		/// </summary>
		public MemoryStream ReceivedData
		{
			get;
			private set;
		}

		/// <summary>
		/// AsyncStateDataのインスタンスを初期化
		/// </summary>
		public AsyncStateData(Socket client)
		{
			this.Client = client;
			this.BufferClear();
			this.DataClear();
		}

		public void BufferClear()
		{
			this.ReceiveBuffer = new byte[1024];
		}

		public void DataClear()
		{
			this.ReceivedData = new MemoryStream();
		}
	}
}
