/*
 * Client that keeps one TCP connection to a remote speech server on a BackgroundWorker and sends
 * speech requests over it. Start wires up the worker, which looks up the host and connects. It
 * then sends the client name, reads back an auth code and echoes it, sets IsAlive, and waits on
 * clientSignal while an async receive loop runs. AddTalkTask works only while IsAlive and writes
 * the auth code, an XML-serialized Exchange and a terminator. Stop and the receive loop release
 * the two ManualResetEvents the worker waits on, and RunWorkerCompleted detaches the handlers and
 * raises Ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using LanriVio.Remote;

namespace LanriVio.Remote.Socket
{
	/// <summary>
	/// リモート読上サーバーと通信するためのクライアント
	/// </summary>
	[Obsolete("TcpSocketClientを使用してください")]
    public class SocketClient : IRemoteClient
    {
		/// <summary>
		/// These readonly defaults are replaced only by the chained constructors; timeout is in
		/// milliseconds and serves as both the send and the receive timeout.
		/// </summary>
		private readonly string hostName = "localhost";
		private readonly int port = 10300;
		private readonly int timeout = 5000;
		private readonly string clientName;
		private readonly AddressFamily addressFamily = AddressFamily.InterNetwork;

		/// <summary>
		/// Runs the whole connection lifetime; handlers are attached in Start and detached in
		/// RunWorkerCompleted, so each run has exactly one pair.
		/// </summary>
		private BackgroundWorker backgroundWorkerClient = new BackgroundWorker();
		/// <summary>
		/// Assigned in DoWork and read by the connect callback and MessageSendToServer; after a run
		/// it still refers to the disposed client.
		/// </summary>
		private TcpClient tcpDuplexClient = null;

		/// <summary>
		/// Filled from the server's handshake reply before IsAlive turns true, and put in front of
		/// every outgoing message.
		/// </summary>
		private string authCode = null;

		/// <summary>
		/// connectSignal is released by the connect callback or Stop, and clientSignal by the end
		/// of the receive loop or Stop; Start resets both before each run.
		/// </summary>
		private ManualResetEvent connectSignal = new ManualResetEvent(false);
		private ManualResetEvent clientSignal = new ManualResetEvent(false);

		/// <summary>
		/// UTF-16 little-endian; GetBytes emits no byte order mark, so a 3-character name becomes 6
		/// bytes.
		/// </summary>
		private static readonly UnicodeEncoding streamEncoding = new UnicodeEncoding();
		private static readonly int streamByteCount = 2048;

		/// <summary>
		/// True from Start until RunWorkerCompleted or Stop; together with IsBusy it turns a second
		/// Start into a no-op.
		/// </summary>
		private bool isRun = false;

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は "localhost:10300" IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		public SocketClient(string clientName)
		{
			this.clientName = clientName;
		}

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は hostName[:10300] IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		public SocketClient(string clientName, string hostName) : this(clientName)
		{
			this.hostName = hostName;
		}

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は hostName[:port] IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		/// <param name="port">接続先のポート</param>
		public SocketClient(string clientName, string hostName, int port) : this(clientName, hostName)
		{
			this.port = port;
		}

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// <para>デフォルトの接続先は hostName[:port] IPv4</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		/// <param name="port">接続先のポート</param>
		/// <param name="timeout">タイムアウト</param>
		public SocketClient(string clientName, string hostName, int port, int timeout) : this(clientName, hostName, port)
		{
			this.timeout = timeout;
		}

		/// <summary>
		/// <para>リモート読上サーバーと通信するためのクライアント</para>
		/// </summary>
		/// <param name="clientName">クライアント名</param>
		/// <param name="hostName">接続先のホスト名</param>
		/// <param name="port">接続先のポート</param>
		/// <param name="timeout">タイムアウト</param>
		/// <param name="ipVersion">IPバージョン</param>
		public SocketClient(string clientName, string hostName, int port, int timeout, IpVersion ipVersion) : this(clientName, hostName, port, timeout)
		{
			// Any value other than IPv6 falls back to IPv4.
			switch (ipVersion)
			{
				case IpVersion.IPv4:
					this.addressFamily = AddressFamily.InterNetwork;
					break;

				case IpVersion.IPv6:
					this.addressFamily = AddressFamily.InterNetworkV6;
					break;

				default:
					this.addressFamily = AddressFamily.InterNetwork;
					break;
			}
		}

		/// <summary>
		/// サーバーに接続する
		/// </summary>
		public void Start()
		{
			if (this.isRun || this.backgroundWorkerClient.IsBusy)
			{
				return;
			}

			this.isRun = true;

			// Raised on the caller's thread before the worker starts; Connected and Disconnected
			// come from the worker thread and Ends from RunWorkerCompleted.
			OnStartsHandler(new EventArgs());

			// Reset so that events left set by an earlier Stop or by a receive failure do not let
			// the new run pass its waits at once.
			this.connectSignal.Reset();
			this.clientSignal.Reset();

			this.backgroundWorkerClient.WorkerSupportsCancellation = true;
			this.backgroundWorkerClient.DoWork += new DoWorkEventHandler(backgroundWorkerClient_DoWork);
			this.backgroundWorkerClient.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorkerClient_RunWorkerCompleted);
			this.backgroundWorkerClient.RunWorkerAsync();
		}

		/// <summary>
		/// サーバーから切断する
		/// </summary>
		public void Stop()
		{
			if (!this.isRun || !this.backgroundWorkerClient.IsBusy)
			{
				return;
			}

			this.isRun = false;
			// No cancellation is requested; setting both events wakes the worker wherever it
			// waits. Before the connect finishes, DoWork finds an incomplete result and leaves.
			// Once connected, it marks itself dead, raises Disconnected and disposes the client,
			// which ends the pending receive.
			this.connectSignal.Set();
			this.clientSignal.Set();
		}

		/// <summary>
		/// 生存状態か取得する
		/// </summary>
		public bool IsAlive
		{
			get;
			protected set;
		}

		/// <summary>
		/// 音声読上テキストをサーバーへ転送する
		/// </summary>
		/// <param name="message">テキスト</param>
		/// <param name="talkNo">読上者</param>
		/// <param name="delay">読上間隔</param>
		/// <returns>送信が出来たか true:送信可能 false:送信不可</returns>
		public bool AddTalkTask(string message, int talkNo, int delay)
		{
			// IsAlive turns true only after the auth code is stored, so the frame below always has
			// an auth code to put first.
			if (!this.IsAlive)
			{
				return false;
			}

			var exchange = new Exchange
			{
				ClientName = this.clientName,
				Command = (short)CommandList.Message,
				TalkerNo = talkNo,
				Delay = delay,
				Message = message
			};

			MessageSendToServer(exchange);
			// true means the write was started, not that it reached the server.
			return true;
		}

		/// <summary>
		/// 音声読上テキストをサーバーへ転送する
		/// </summary>
		/// <param name="message">テキスト</param>
		/// <param name="talker">読上者</param>
		/// <param name="delay">読上間隔</param>
		/// <returns>送信が出来たか true:送信可能 false:送信不可</returns>
		public bool AddTalkTask(string message, TalkType talker, int delay)
		{
			if (!this.IsAlive)
			{
				return false;
			}

			// Same as the int overload, except that the talker number comes from casting the
			// TalkType.
			var exchange = new Exchange
			{
				ClientName = this.clientName,
				Command = (short)CommandList.Message,
				TalkerNo = (int)talker,
				Delay = delay,
				Message = message
			};

			MessageSendToServer(exchange);
			return true;
		}

		/// <summary>
		/// サーバーに接続する処理を開始したときに発生するイベント
		/// </summary>
		public event EventHandler Starts;

		/// <summary>
		/// サーバーに接続する処理を開始したときに発生するイベント
		/// </summary>
		/// <param name="e">EventArgs</param>
		protected virtual void OnStartsHandler(EventArgs e)
		{
			if (Starts != null)
			{
				Starts(this, e);
			}
		}

		/// <summary>
		/// サーバーに接続が完了したときに発生するイベント
		/// </summary>
		public event EventHandler<ConnectionEventArgs> Connected;

		/// <summary>
		/// サーバーに接続が完了したときに発生するイベント
		/// </summary>
		/// <param name="e">EventArgs</param>
		protected virtual void OnConnectedHandler(ConnectionEventArgs e)
		{
			if (Connected != null)
			{
				Connected(this, e);
			}
		}

		/// <summary>
		/// サーバーに切断したときに発生するイベント
		/// </summary>
		public event EventHandler<ConnectionEventArgs> Disconnected;

		/// <summary>
		/// サーバーに切断したときに発生するイベント
		/// </summary>
		/// <param name="e">EventArgs</param>
		protected virtual void OnDisconnectedHandler(ConnectionEventArgs e)
		{
			if (Disconnected != null)
			{
				Disconnected(this, e);
			}
		}

		/// <summary>
		/// サーバーへの切断が完了したときに発生するイベント
		/// </summary>
		public event EventHandler Ends;

		/// <summary>
		/// サーバーへの切断が完了したときに発生するイベント
		/// </summary>
		/// <param name="e">EventArgs</param>
		protected virtual void OnEndsHandler(EventArgs e)
		{
			if (Ends != null)
			{
				Ends(this, e);
			}
		}

		/// <summary>
		/// Worker body covering one connection from lookup to disconnect; e.Cancel marks early
		/// exits such as a failed lookup, an empty handshake reply or pending cancellation.
		/// </summary>
		private void backgroundWorkerClient_DoWork(object sender, DoWorkEventArgs e)
		{
			// A null entry means the lookup threw, and the run ends without a connect attempt.
			IPHostEntry ipHostEntry = Utility.HostNameToIPHostEntry(this.hostName);
			if (ipHostEntry == null)
			{
				e.Cancel = true;
				return;
			}

			// The using disposes the client when the run ends, which also makes any pending
			// receive fail.
			using (tcpDuplexClient = new TcpClient(addressFamily))
			{
				tcpDuplexClient.ReceiveTimeout = this.timeout;
				tcpDuplexClient.SendTimeout = this.timeout;

				// The callback only wakes this thread; EndConnect is called here after the wait.
				IAsyncResult asyncResult = tcpDuplexClient.BeginConnect(ipHostEntry.AddressList, this.port, new AsyncCallback(ConnectionServer), null);

				connectSignal.WaitOne();

				if (this.backgroundWorkerClient.CancellationPending)
				{
					e.Cancel = true;
					return;
				}

				// After a Stop that came before the connect finished, the result is still
				// incomplete and the run goes straight to disposal.
				if (asyncResult.IsCompleted)
				{
					try
					{
						// Throws SocketException when no address accepted the connection; the
						// catch below then marks the client dead.
						tcpDuplexClient.EndConnect(asyncResult);

						// First handshake step: the client name is sent as UTF-16 without waiting
						// for the write to finish.
						byte[] sendData = streamEncoding.GetBytes(this.clientName);
						this.BeginWriteData(tcpDuplexClient, sendData);

						// Blocks until the server replies or the receive timeout runs out; a
						// timeout or a closed connection gives an empty array and ends the run.
						byte[] receiveData = ReadDataClient(tcpDuplexClient);
						if (receiveData.Length == 0)
						{
							e.Cancel = true;
							return;
						}

						if (this.backgroundWorkerClient.CancellationPending)
						{
							e.Cancel = true;
							return;
						}

						// The reply is kept as the auth code and sent back unchanged to finish the
						// handshake.
						this.authCode = streamEncoding.GetString(receiveData);
						this.BeginWriteData(tcpDuplexClient, receiveData);

						this.IsAlive = true;
						this.OnConnectedHandler(new ConnectionEventArgs(this.clientName, this.authCode, true));

						byte[] readBufferBytes = new byte[SocketClient.streamByteCount];
						// Starts the receive loop in ReceiveDataClient, which re-arms itself until
						// the connection fails or closes.
						tcpDuplexClient.Client.BeginReceive(readBufferBytes, 0, readBufferBytes.Length, SocketFlags.None, ReceiveDataClient, new AsyncData(tcpDuplexClient, readBufferBytes));

						// Holds the worker here until the receive loop ends or Stop is called.
						clientSignal.WaitOne();

						this.IsAlive = false;

						this.OnDisconnectedHandler(new ConnectionEventArgs(this.clientName, this.authCode, false));
					}
					catch (SocketException)
					{
						this.IsAlive = false;
					}
					catch (ObjectDisposedException)
					{
						this.IsAlive = false;
					}
				}
			}

			if (this.backgroundWorkerClient.CancellationPending)
			{
				e.Cancel = true;
			}
		}

		private void backgroundWorkerClient_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// Detaching here lets the next Start attach fresh handlers without duplicates.
			this.backgroundWorkerClient.DoWork -= new DoWorkEventHandler(backgroundWorkerClient_DoWork);
			this.backgroundWorkerClient.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(backgroundWorkerClient_RunWorkerCompleted);

			// Ends is raised while isRun is still true, so a Start called from an Ends handler
			// returns without reconnecting.
			this.OnEndsHandler(new EventArgs());

			this.isRun = false;

			if (e.Error != null)
			{
				// エラー発生時
				return;
			}

			if (e.Cancelled)
			{
				// キャンセル押下時
				return;
			}
		}

		private void ConnectionServer(IAsyncResult asyncResult)
		{
			if (tcpDuplexClient == null)
			{
				return;
			}

			// tcpDuplexClient is assigned before BeginConnect, so this callback normally just
			// releases the worker waiting in DoWork.
			this.connectSignal.Set();
		}

		/// <summary>
		/// Completion callback of the receive loop. Each pass either re-arms the receive or sets
		/// clientSignal, which ends the connection in DoWork. The state carries the buffer and the
		/// bytes gathered so far for the current message.
		/// </summary>
		private void ReceiveDataClient(IAsyncResult asyncResult)
		{
			AsyncData asyncData = asyncResult.AsyncState as AsyncData;
			if (asyncData == null)
			{
				this.clientSignal.Set();
				return;
			}

			TcpClient tcpClient = asyncData.TcpClient;
			if (tcpClient == null || tcpClient.Client == null)
			{
				this.clientSignal.Set();
				return;
			}

			int bytes = 0;
			try
			{
				// Fails when the client was disposed or the connection broke; both end the loop.
				bytes = tcpClient.Client.EndReceive(asyncResult);
			}
			catch (ObjectDisposedException)
			{
				this.clientSignal.Set();
				return;
			}
			catch (SocketException)
			{
				this.clientSignal.Set();
				return;
			}

			// Spare buffer, used only if this pass completes a message and a fresh state is
			// needed.
			byte[] readBufferBytes = new byte[SocketClient.streamByteCount];

			// 切断された時
			if (bytes == 0)
			{
				this.clientSignal.Set();
				return;
			}

			// データが見つからなかった時
			if (bytes == 1)
			{
				// A single received byte is dropped rather than added to the message, and the
				// receive is re-armed with the same state.
				tcpClient.Client.BeginReceive(asyncData.BytesData, 0, asyncData.BytesData.Length, SocketFlags.None, ReceiveDataClient, asyncData);
				return;
			}

			// Each chunk is appended; once Available reports no queued bytes, everything gathered
			// counts as one message. Example: 2100 bytes arriving together may come in as 2048 and
			// then 52, and the second pass completes the message.
			asyncData.ReceivedData.Write(asyncData.BytesData, 0, bytes);

			// 残りが無くなったら
			if (tcpClient.Client.Available == 0)
			{
				// メッセージを編集
				string rxMessage = streamEncoding.GetString(asyncData.ReceivedData.ToArray());

				// 受信したデータストリームを解放
				asyncData.ReceivedData.Close();

				// The finished message's stream is closed, and a new state starts the next message
				// empty.
				asyncData = new AsyncData( tcpClient, readBufferBytes );
			}

			tcpClient.Client.BeginReceive(asyncData.BytesData, 0, asyncData.BytesData.Length, SocketFlags.None, ReceiveDataClient, asyncData);
		}

		/// <summary>
		/// Blocking read of one handshake reply, done in 2048-byte chunks while DataAvailable
		/// reports more; 3000 bytes arriving together are read as 2048 then 952. Timeouts and
		/// stream errors stop the loop and return what was gathered, possibly nothing.
		/// </summary>
		private byte[] ReadDataClient(TcpClient client)
		{
			byte[] sumBytes;

			using (MemoryStream mstream = new MemoryStream())
			{
				do
				{
					byte[] readBufferBytes = new byte[SocketClient.streamByteCount];

					try
					{
						int bytes = client.GetStream().Read(readBufferBytes, 0, readBufferBytes.Length);
						mstream.Write(readBufferBytes, 0, bytes);
					}
					catch (InvalidOperationException)
					{
						break;
					}
					catch (IOException)
					{
						break;
					}
				}
				while (client.GetStream().DataAvailable);

				sumBytes = mstream.ToArray();
			}

			return sumBytes;
		}

		/// <summary>
		/// Frame layout: the UTF-16 auth code, then the XmlSerializer output for the Exchange, then
		/// a UTF-16 NUL, which is two zero bytes. ToArray copies the whole XML stream even though
		/// its position is at the end.
		/// </summary>
		private void MessageSendToServer(Exchange exchange)
		{
			List<byte> sendData = new List<byte>();

			sendData.AddRange(streamEncoding.GetBytes(this.authCode));
			sendData.AddRange(Utility.ClassToXmlMemoryStream(exchange).ToArray());
			sendData.AddRange(streamEncoding.GetBytes("\0"));

			this.BeginWriteData(tcpDuplexClient, sendData.ToArray());
		}

		private void BeginWriteData(TcpClient client, byte[] bytesData)
		{
			try
			{
				// ObjectDisposedException derives from InvalidOperationException, so starting a
				// write on a disposed client is also caught here; the call returns before the
				// write completes.
				client.GetStream().BeginWrite(bytesData, 0, bytesData.Length, new AsyncCallback(AsyncWriteCallback), client);
			}
			catch (InvalidOperationException)
			{

			}
			catch (IOException)
			{

			}
		}

		/// <summary>
		/// Completes the write started in BeginWriteData; exceptions from EndWrite are caught and
		/// ignored.
		/// </summary>
		private void AsyncWriteCallback(IAsyncResult asyncResult)
		{
			TcpClient client = asyncResult.AsyncState as TcpClient;
			if (client == null)
			{
				return;
			}

			try
			{
				client.GetStream().EndWrite(asyncResult);
			}
			catch (InvalidOperationException)
			{

			}
			catch (IOException)
			{

			}
		}

		private class SocketRemoteClient
		{
			public string ClientName
			{
				get;
				private set;
			}

			public string AuthCode
			{
				get;
				private set;
			}

			public TcpClient TcpDuplexClient
			{
				get;
				private set;
			}

			public SocketRemoteClient(string clientName, string authCode, TcpClient tcpDuplexClient)
			{
				this.ClientName = clientName;
				this.AuthCode = authCode;
				this.TcpDuplexClient = tcpDuplexClient;
			}

			public void TcpClientClose()
			{
				if (this.TcpDuplexClient != null)
				{
					this.TcpDuplexClient.Close();
					this.TcpDuplexClient = null;
				}
			}
		}

		/// <summary>
		/// Receive-loop state: the client, the buffer each BeginReceive fills, and the stream
		/// collecting one message's bytes across passes.
		/// </summary>
		private class AsyncData
		{
			public TcpClient TcpClient
			{
				get;
				protected set;
			}

			public byte[] BytesData
			{
				get;
				protected set;
			}

			public MemoryStream ReceivedData
			{
				get;
				set;
			}

			public AsyncData(TcpClient tcpClient, byte[] bytesData)
			{
				this.TcpClient = tcpClient;
				this.BytesData = bytesData;
				this.ReceivedData = new MemoryStream();
			}

			public AsyncData(TcpClient tcpClient, byte[] bytesData, MemoryStream receivedData)
			{
				this.TcpClient = tcpClient;
				this.BytesData = bytesData;
				this.ReceivedData = receivedData;
			}
		}
	}
}
