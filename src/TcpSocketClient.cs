/*
 * Maintains one TCP session from this client to a server and pushes talk messages over it. It also
 * raises events when the session starts, connects, disconnects and ends, and when status lists
 * arrive. Public calls and events run on the SynchronizationContext captured at construction.
 * Socket work runs on a dedicated thread's context and on socket callback threads. Start spawns
 * that thread, which connects and then runs a chain of callbacks: receive the server's key bytes,
 * send back shareKey and Name, receive the server key and session Guid, then loop receiving
 * 0x00-terminated Base64 frames. Every failure posts Stop, and Stop always ends by disposing, so
 * an instance runs for one session only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using LanriVio.Services;

namespace LanriVio
{
    /// <summary>TCP/IPを利用して通信するTCPクライアントクラス。</summary>
    public sealed class TcpSocketClient : IDisposable
    {
        /// <summary>
        /// Set once by Dispose(bool); after that every public entry point throws
        /// ObjectDisposedException through ThrowExceptionIfDisposed.
        /// </summary>
        private bool alreadyDisposed;

        #region 変更不可属性

        /// <summary>棲む処プロセス間残響機構クライアントの名前を取得する。</summary>
        public string Name { get; private set; }

        /// <summary>棲む処プロセス間残響機構サーバのホストを取得する。</summary>
        public string Host { get; private set; }

        /// <summary>棲む処プロセス間残響機構サーバのポートを取得する。</summary>
        public int Port { get; private set; }

        /// <summary>IP バージョンを取得する。</summary>
        public AddressFamily IpVersion { get; private set; }

        #endregion
        #region 状態制御及び参照

        /// <summary>
        /// Each of the three state flags has its own lock, so reading one flag never blocks on
        /// another.
        /// </summary>
        private readonly ReaderWriterLock rwStartingLock = new ReaderWriterLock();
        private readonly ReaderWriterLock rwReadyLock = new ReaderWriterLock();
        private readonly ReaderWriterLock rwEndingLock = new ReaderWriterLock();

        /// <summary>棲む処プロセス間残響機構クライアントの実行可否を取得する。</summary>
        public bool IsReady
        {
            get
            {
                try
                {
                    this.rwReadyLock.AcquireReaderLock(Timeout.Infinite);

                    return this.isReady;
                }
                finally
                {
                    this.rwReadyLock.ReleaseReaderLock();
                }
            }
            private set
            {
                try
                {
                    this.rwReadyLock.AcquireWriterLock(Timeout.Infinite);

                    this.isReady = value;
                }
                finally
                {
                    this.rwReadyLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// True from the moment Start(object) accepts a request until Stop's posted teardown clears
        /// it. It stays true while the session is ready, which keeps a second Start from spawning
        /// another connection thread.
        /// </summary>
        private bool IsStarting
        {
            get
            {
                try
                {
                    this.rwStartingLock.AcquireReaderLock(Timeout.Infinite);

                    return this.isStarting;
                }
                finally
                {
                    this.rwStartingLock.ReleaseReaderLock();
                }
            }
            set
            {
                try
                {
                    this.rwStartingLock.AcquireWriterLock(Timeout.Infinite);

                    this.isStarting = value;
                }
                finally
                {
                    this.rwStartingLock.ReleaseWriterLock();
                }
            }
        }
        /// <summary>
        /// Set as soon as Stop(object) accepts a request and cleared inside the posted teardown, so
        /// repeated failure callbacks queue only one teardown.
        /// </summary>
        private bool IsEnding
        {
            get
            {
                try
                {
                    this.rwEndingLock.AcquireReaderLock(Timeout.Infinite);

                    return this.isEnding;
                }
                finally
                {
                    this.rwEndingLock.ReleaseReaderLock();
                }
            }
            set
            {
                try
                {
                    this.rwEndingLock.AcquireWriterLock(Timeout.Infinite);

                    this.isEnding = value;
                }
                finally
                {
                    this.rwEndingLock.ReleaseWriterLock();
                }
            }
        }

        #endregion
        #region 内部処理

        /// <summary>
        /// Created once per instance and never replaced. It is sent during the handshake and used
        /// both to wrap outgoing frames and to unwrap incoming ones.
        /// </summary>
        private readonly byte[] shareKey = Utility.CreateShareKey();

        /// <summary>
        /// Context of the constructing thread. Start, Stop and the Starts, Connected, Disconnected
        /// and Ends events are marshalled onto it.
        /// </summary>
        private readonly SynchronizationContext context;
        /// <summary>
        /// Holds a socket only after the handshake completes; set back to null by Stop's teardown.
        /// SendClientToServer uses null here to mean "not connected".
        /// </summary>
        private Socket client;

        /// <summary>
        /// Filled from the handshake reply and cleared on teardown; no other shown code reads it.
        /// </summary>
        private byte[] serverShareKey;
        private Guid guid;

        /// <summary>
        /// Backing fields for the lock-guarded properties above; code outside the properties should
        /// go through the properties.
        /// </summary>
        private volatile bool isStarting;
        private volatile bool isReady;
        private volatile bool isEnding;

        private readonly ReaderWriterLock rwMessageNoLock = new ReaderWriterLock();
        /// <summary>
        /// The getter changes state, so it takes the writer lock rather than a reader lock. Each
        /// read returns a new number. The first read yields 1, the next 2, and so on; two threads
        /// can never receive the same number.
        /// </summary>
        private ulong MessageNo
        {
            get
            {
                try
                {
                    this.rwMessageNoLock.AcquireWriterLock(Timeout.Infinite);
                    return ++this.messageNo;
                }
                finally
                {
                    rwMessageNoLock.ReleaseWriterLock();
                }
            }
        }
        private ulong messageNo;

        /// <summary>通信処理を行うスレッドのコンテキスト。</summary>
        private SynchronizationContext threadContext;
        #endregion

        #region コンストラクタ

        /// <summary>指定したホスト名及びポート番号を使用して、<c>IPv4</c> TCPクライアントクラスの新しいインスタンスを作成する。</summary>
        /// <param name="name">棲む処プロセス間残響機構クライアントの名前。</param>
        /// <param name="host">サンプル: <c>"192.168.128.128"</c>、<c>"::1"</c>。</param>
        /// <param name="port"><c>1</c>～<c>65535</c>。</param>
        public TcpSocketClient(string name, string host, int port)
        {
            // A thread with no context gets a plain SynchronizationContext. Its Send runs the
            // callback inline, so events then fire on whichever thread calls Send.
            if (SynchronizationContext.Current == null)
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            this.context = SynchronizationContext.Current;

            this.Name = name;

            this.Host = host;
            this.Port = port;

            // IPv4 is the default; the four-argument constructor overrides it only for
            // InterNetworkV6.
            this.IpVersion = AddressFamily.InterNetwork;
        }

        /// <summary>指定したホスト名、ポート番号及び IP バージョンを使用して、TCPクライアントクラスの新しいインスタンスを作成する。</summary>
        /// <param name="name">棲む処プロセス間残響機構クライアントの名前。</param>
        /// <param name="host">サンプル: <c>"192.168.128.128"</c>、<c>"::1"</c>。</param>
        /// <param name="port"><c>1</c>～<c>65535</c>。</param>
        /// <param name="ipVersion">
        ///  IP バージョン。<para>- <see cref="AddressFamily.InterNetwork"/>
        ///                       IP version 4 のアドレス
        ///  - <see cref="AddressFamily.InterNetworkV6"/> IP version 6 のアドレス</para>
        ///  それ以外の値は IP version 4 として扱う。
        /// </param>
        public TcpSocketClient(string name, string host, int port, AddressFamily ipVersion)
            : this(name, host, port)
        {
            // Any family other than InterNetworkV6 leaves the IPv4 default from the chained
            // constructor in place.
            switch (ipVersion)
            {
                case AddressFamily.InterNetwork:
                    break;
                case AddressFamily.InterNetworkV6:
                    this.IpVersion = AddressFamily.InterNetworkV6;
                    break;
            }
        }
        #endregion
        #region パブリック メソッド

        /// <summary>リソースを解放する。</summary>
        public void Dispose()
        {
            // リソースを解放
            Dispose(true);

            // GCに対して Finalize を無視させる
            GC.SuppressFinalize(this);
        }

        /// <summary>リソースを解放する。</summary>
        /// <param name="isDisposing">マネージ リソースを解放する場合は <see langword="true"/>。</param>
        private void Dispose(bool isDisposing)
        {
            // Makes repeated Dispose calls harmless. This matters because Stop's teardown posts
            // Dispose even after a user has already disposed.
            if (this.alreadyDisposed)
                return;
            
            // マネージ リソースの解放
            // 通信中ならば通信を終了する
            if (isDisposing && this.IsReady)
                this.Stop();

            this.alreadyDisposed = true;
        }

        /// <summary>リソース破棄の例外処理</summary>
        private void ThrowExceptionIfDisposed()
        {
            if (this.alreadyDisposed)
                throw new ObjectDisposedException(GetType().ToString());
        }

        /// <summary>棲む処プロセス間残響機構クライアントを起動する。</summary>
        public void Start()
        {
            // Once any Stop has completed, the instance is disposed, so a second Start throws here
            // rather than reconnecting.
            this.ThrowExceptionIfDisposed();

            // Called on the captured context, Start runs inline. From any other thread it is sent
            // to that context and blocks until the request has been handed off to the new thread.
            if (this.context == SynchronizationContext.Current)
                this.Start(null);
            else
                this.context.Send(new SendOrPostCallback(this.Start), null);
        }

        /// <summary>棲む処プロセス間残響機構クライアントを終了する。</summary>
        public void Stop()
        {
            this.ThrowExceptionIfDisposed();

            // Same routing as Start. The teardown itself is posted to the connection thread, so
            // Stop returns before the socket is closed.
            if (this.context == SynchronizationContext.Current)
                this.Stop(null);
            else
                this.context.Send(new SendOrPostCallback(this.Stop), null);
        }

        /// <summary>棲む処プロセス間残響機構クライアントから棲む処プロセス間残響機構サーバにメッセージを送信する。非同期。</summary>
        /// <param name="message">表示される文字列。</param>
        /// <param name="talker">話者。サンプル: <see cref="TalkType.Ai"/>。</param>
        /// <param name="delay">表示時間。</param>
        public void AddTalkTask(string message, TalkType talker, int delay)
        {
            this.AddTalkTask(message, talker, delay, null);
        }

        /// <summary>棲む処プロセス間残響機構クライアントから棲む処プロセス間残響機構サーバにメッセージを送信する。非同期。</summary>
        /// <param name="message">表示される文字列。</param>
        /// <param name="talker">話者。サンプル: <see cref="TalkType.Ai"/>。</param>
        /// <param name="delay">表示時間。</param>
        /// <param name="identifier">タスクを追跡するために使用される場合の識別子。</param>
        public void AddTalkTask(string message, TalkType talker, int delay, string identifier)
        {
            this.ThrowExceptionIfDisposed();

            // Messages added before the handshake completes, or after a disconnect, are dropped
            // without error.
            if (!IsReady)
                return;

            // 発言、話す者の位置を送信
            this.threadContext.Post(
                new SendOrPostCallback(this.AddTalkTask),
                new MessageData(this.MessageNo, message, talker, delay, identifier));
        }
        #endregion
        #region イベント

        /// <summary><see cref="Start"/>開始時のイベント。</summary>
        public event EventHandler Starts;
        /// <summary>
        /// Each On...Handler raises its event with this instance as sender and does nothing when no
        /// handler is attached. The callers decide which thread the handler runs on.
        /// </summary>
        private void OnStartsHandler(EventArgs e)
        {
            if (this.Starts != null)
                this.Starts(this, e);
        }

        /// <summary><see cref="IsReady"/>確立完了時のイベント。</summary>
        public event EventHandler Connected;
        private void OnConnectedHandler(EventArgs e)
        {
            if (this.Connected != null)
                this.Connected(this, e);
        }

        /// <summary><see cref="IsReady"/>確立終了時のイベント。</summary>
        public event EventHandler Disconnected;
        private void OnDisconnectedHandler(EventArgs e)
        {
            if (this.Disconnected != null)
                this.Disconnected(this, e);
        }

        /// <summary><see cref="Stop"/>終了時のイベント。</summary>
        public event EventHandler Ends;
        private void OnEndsHandler(EventArgs e)
        {
            if (this.Ends != null)
                this.Ends(this, e);
        }

        /// <summary>サーバから状況を受信したことを通知する。</summary>
        public event EventHandler<StatusEventArgs> ReceivedStatus;
        /// <summary>
        /// Unlike the other events, this one is raised directly from OnReceivedServerStreamData on
        /// a socket callback thread, not through the captured context.
        /// </summary>
        private void OnReceivedStatusHandler(StatusEventArgs e)
        {
            if (this.ReceivedStatus != null)
                this.ReceivedStatus(this, e);
        }
        #endregion

        #region コンテキストスレッド会話処理

        /// <summary>棲む処プロセス間残響機構に登録。</summary>
        /// <param name="state">スレッド待機文。</param>
        private void Start(object state)
        {
            // 既に起動完了している場合に即時中断する
            if (this.IsReady)
                return;

            // 既に起動中である場合に即時中断する
            if (this.IsStarting)
                return;

            // Marked before the thread starts, so a second Start arriving while the host is still
            // resolving returns at the IsStarting check.
            this.IsStarting = true;

            // The whole connect sequence runs off the caller's thread, so host resolution never
            // blocks the captured context.
            Thread thread = new Thread(() =>
            {
                // A new thread has no context, so a plain SynchronizationContext is installed. Its
                // Post queues work to the thread pool, which means work posted to threadContext
                // does not return to this thread.
                if (SynchronizationContext.Current == null)
                    SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                threadContext = SynchronizationContext.Current;

                // Send blocks this thread until Starts handlers finish on the captured context, so
                // Starts always fires before any connect attempt.
                this.context.Send(x => this.OnStartsHandler(EventArgs.Empty), null);

                // A null result, as when the host cannot be resolved, ends the attempt through
                // Stop, which disposes the instance.
                IPHostEntry hostEntry = Utility.HostToIPHostEntry(this.Host);
                if (hostEntry == null)
                {
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                // 指定された IP バージョンに対応する IP 番号をフィルタリングする
                // 厳密には条件不一致であった場合に中断させる方法の模索をするべきであるが、
                // 適切な IP 番号が指定された状態ではハジかれる事がほぼ無いと思われる。
                AddressFamily addressFamily = hostEntry.AddressList[0].AddressFamily;
                // The first entry is a fallback, but it is used only if the loop finds a match.
                // For example, if the list holds [IPv6, IPv4] and IpVersion is InterNetwork, index
                // 1 is chosen. A list holding only IPv6 entries stops the client.
                IPAddress address = hostEntry.AddressList[0];
                bool isReadySocket = false;
                for (int index = 0; index < hostEntry.AddressList.Length; index++)
                {
                    if (hostEntry.AddressList[index].AddressFamily == this.IpVersion)
                    {
                        addressFamily = hostEntry.AddressList[index].AddressFamily;
                        address = hostEntry.AddressList[index];
                        isReadySocket = true;
                        break;
                    }
                }
                if (!isReadySocket)
                {
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                // The socket's family comes from the chosen address, so an IPv6 address gets an
                // IPv6 socket.
                Socket socket = new Socket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
                {
                    // These timeouts govern synchronous Send and Receive calls; all traffic in
                    // this class uses the Begin/End methods.
                    socket.ReceiveTimeout = 20;
                    socket.SendTimeout = 20;
                }
                try
                {
                    // OnConnectedServer runs on a thread-pool thread with this socket as its state
                    // and starts the handshake chain. The connecting thread exits right after this
                    // call.
                    socket.BeginConnect(address, this.Port, new AsyncCallback(this.OnConnectedServer), socket);
                }
                catch (SocketException)
                {
                    socket.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                }
            });
            {
                // Apartment state must be set before Start, or the runtime throws.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
        }

        /// <summary>棲む処プロセス間残響機構から登録解除。</summary>
        /// <param name="state">スレッド待機文。</param>
        private void Stop(object state)
        {
            // 既に終了中である場合に即時中断する
            if (this.IsEnding)
                return;

            // Raised before the teardown is posted, so failure paths that post Stop several times
            // for one fault queue the teardown only once.
            this.IsEnding = true;

            // The teardown is posted to threadContext, so it runs on a thread-pool thread apart
            // from the caller. If threadContext was never assigned, this call throws.
            this.threadContext.Post(
                x =>
                {
                    if (this.client != null)
                    {
                        // 接続を切断する
                        try
                        {
                            // A graceful shutdown is attempted first. If the peer has already
                            // dropped the connection, the SocketException is swallowed and the
                            // socket is still closed below.
                            this.client.Shutdown(SocketShutdown.Both);
                            this.client.Disconnect(false);
                        }
                        catch (SocketException)
                        {
                            // サーバから既に切られた接続は閉じるだけにする
                        }

                        // Closing makes any pending BeginReceive or BeginSend complete with
                        // ObjectDisposedException. The callbacks catch that and return without
                        // posting another Stop.
                        this.client.Close();
                        this.client = null;

                        this.serverShareKey = null;
                        // Resets the session identity to the all-zero Guid, the same value the
                        // field holds before any handshake.
                        this.guid = new Guid();
                    }

                    // Both flags are cleared together once teardown has finished, after which
                    // another Stop request is accepted.
                    this.IsStarting = false;
                    this.IsEnding = false;

                    // Disconnected fires only if a handshake had completed. A stop during
                    // connecting raises Ends alone, always after Disconnected when both fire.
                    if (this.IsReady)
                    {
                        this.IsReady = false;

                        this.context.Send(y => this.OnDisconnectedHandler(EventArgs.Empty), null);
                    }

                    // Ends handlers finish before Dispose is posted. After this, the instance
                    // rejects further Start, Stop and AddTalkTask calls.
                    this.context.Send(y => this.OnEndsHandler(EventArgs.Empty), null);

                    // 疎通切断してから解放する
                    this.context.Post(y => Dispose(), null);
                },
                null);
        }

        /// <summary>クライアントからサーバに発言を送信する。</summary>
        /// <param name="state">スレッド待機文。</param>
        private void AddTalkTask(object state)
        {
            // Anything other than a MessageData state is ignored, as is a message
            // Utility.ClassToByte cannot turn into bytes.
            MessageData data = state as MessageData;
            if (data == null)
                return;

            byte[] messageDatabyteArray = Utility.ClassToByte(data);
            if (messageDatabyteArray == null)
                return;

            // Payloads go out as EventType.Message frames through the same framing used for every
            // post-handshake send.
            this.SendClientToServer(EventType.Message, messageDatabyteArray);
        }
        #endregion

        /// <summary>クライアント送信処理。<see cref="EventType"/>、<see cref="StreamData"/>。</summary>
        /// <param name="eventType">イベント種別。</param>
        /// <param name="data">クライアント送信文。</param>
        private void SendClientToServer(EventType eventType, byte[] data)
        {
            // 送信を待つ間に終了処理が接続を外した場合は送信しない
            Socket socket = this.client;
            if (socket == null)
                return;

            byte[] streamDataByteArray =
                Utility.ClassToByte(new StreamData(eventType, data));

            // Frames are wrapped with the client's own shareKey, the same key the receive loop
            // uses to unwrap incoming frames.
            byte[] shareData = Utility.EncryptShare(this.shareKey, streamDataByteArray);

            // Base64 output is ASCII and never contains a zero byte, so the 0x00 appended below
            // can act as an unambiguous frame terminator. For example, 6 wrapped bytes become 8
            // Base64 characters, and 9 bytes go on the wire.
            List<byte> byteList = new List<byte>(Encoding.ASCII.GetBytes(Convert.ToBase64String(shareData)));
            byteList.Add(0x00);

            try
            {
                socket.BeginSend(byteList.ToArray(), 0, byteList.Count, SocketFlags.None,
                    x =>
                    {
                        Socket st = x.AsyncState as Socket;
                        if (st == null)
                            return;

                        try
                        {
                            // A send error after the frame was queued also tears the session down;
                            // a disposed socket means teardown has already happened.
                            st.EndSend(x);
                        }
                        catch (SocketException)
                        {
                            this.context.Post(new SendOrPostCallback(this.Stop), null);
                        }
                        catch (ObjectDisposedException) { }
                    },
                    socket);
            }
            catch (SocketException)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
            }
            catch (ObjectDisposedException) { }
        }

        #region サーバ側のパスコード転送

        /// <summary>サーバへの接続を完了し、サーバの公開鍵の受信を開始する。</summary>
        /// <param name="iAsyncResult">非同期操作の状態。</param>
        private void OnConnectedServer(IAsyncResult iAsyncResult)
        {
            // The state is the socket passed to BeginConnect in Start(object).
            Socket socket = iAsyncResult.AsyncState as Socket;
            if (socket == null)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            try
            {
                // A refused or failed connect throws here. The socket is closed and the session
                // stopped.
                socket.EndConnect(iAsyncResult);
            }
            catch (SocketException)
            {
                socket.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // A single AsyncStateData carries the socket and receive buffers through every later
            // handshake and receive callback.
            AsyncStateData data = new AsyncStateData(socket);
            try
            {
                // The first thing expected from the server is its key bytes, handled by
                // OnReceivedPublicKey.
                socket.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                    new AsyncCallback(this.OnReceivedPublicKey), data);
            }
            catch (SocketException)
            {
                socket.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
            }
        }
        #endregion
        #region サーバの公開鍵による署名と暗号化

        /// <summary>クライアント: サーバ用の公開鍵を非同期受信する。</summary>
        /// <param name="iAsyncResult">非同期操作の状態。</param>
        private void OnReceivedPublicKey(IAsyncResult iAsyncResult)
        {
            AsyncStateData data = iAsyncResult.AsyncState as AsyncStateData;
            if (data == null)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            int length;
            try
            {
                // Zero bytes from EndReceive means the server closed the connection, handled the
                // same as an error.
                length = data.Client.EndReceive(iAsyncResult);
            }
            catch (SocketException)
            {
                data.Client.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (length <= 0)
            {
                data.Client.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            // Each read is appended to ReceivedData, so a key split across several TCP reads is
            // reassembled before use.
            data.ReceivedData.Write(data.ReceiveBuffer, 0, length);

            // Available == 0 is taken as "the whole key has arrived". If more bytes are still
            // queued, the branch below just reads again.
            if (data.Client.Available == 0)
            {
                byte[] publicKeyBit = data.ReceivedData.ToArray();
                // Utility.EncryptRSA is given the accumulated server bytes and shareKey; a null
                // result aborts the handshake.
                byte[] encryptedShareKeyBit = Utility.EncryptRSA(publicKeyBit, this.shareKey);
                if (encryptedShareKeyBit == null)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                // Name travels as UTF-16 bytes wrapped with shareKey.
                byte[] encryptedNameBit = Utility.EncryptShare(shareKey, Encoding.Unicode.GetBytes(this.Name));
                if (encryptedNameBit == null)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                // The handshake reply is sent as serialized bytes without the Base64 and 0x00
                // framing used after connection.
                byte[] clientSendData = Utility.ClassToByte(
                    new ClientShareKey(encryptedShareKeyBit, encryptedNameBit));
                if (clientSendData == null)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                try
                {
                    data.Client.BeginSend(clientSendData, 0, clientSendData.Length, SocketFlags.None,
                        new AsyncCallback(this.OnSendClientShareKey), data);
                }
                catch (SocketException)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }
            }
            else
            {
                // Only the read buffer is reset; ReceivedData keeps what has arrived so far.
                data.BufferClear();

                try
                {
                    data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                        new AsyncCallback(this.OnReceivedPublicKey), data);
                }
                catch (SocketException)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }
            }
        }

        /// <summary>クライアント: 暗号化済共有秘密鍵の送信を完了し、識別名の受信を開始する。</summary>
        /// <param name="iAsyncResult">非同期操作の状態。</param>
        private void OnSendClientShareKey(IAsyncResult iAsyncResult)
        {
            AsyncStateData data = iAsyncResult.AsyncState as AsyncStateData;
            if (data == null)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            try
            {
                // Once this completes, the server has the client's key and name, and the next
                // message expected is the Guid reply.
                data.Client.EndSend(iAsyncResult);
            }
            catch (SocketException)
            {
                data.Client.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // 共有秘密鍵送信成功後に受信領域を初期化する
            data.BufferClear();
            // ReceivedData is emptied so the leftover key bytes do not prefix the Guid reply.
            data.DataClear();

            try
            {
                data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                    new AsyncCallback(this.OnReceivedClientGuid), data);
            }

            catch (SocketException)
            {
                data.Client.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }
        }
        #endregion
        #region クライアント生成固有メッセージ識別名の受信

        /// <summary>クライアント: サーバから暗号化されたサーバの共有秘密鍵と
        ///  セッション固有の識別名を受信し、接続を確立する。</summary>
        /// <param name="iAsyncResult">非同期操作の状態。</param>
        private void OnReceivedClientGuid(IAsyncResult iAsyncResult)
        {
            AsyncStateData data = iAsyncResult.AsyncState as AsyncStateData;
            if (data == null)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            int length;
            try
            {
                length = data.Client.EndReceive(iAsyncResult);
            }
            catch (SocketException)
            {
                data.Client.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (length <= 0)
            {
                data.Client.Close();
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            // Bytes accumulate across reads exactly as in OnReceivedPublicKey.
            data.ReceivedData.Write(data.ReceiveBuffer, 0, length);

            // 続きがある場合や読み取れない場合は、途中までしか届いていないものとして続きを受信する
            ClientGuid clientGuid = data.Client.Available == 0
                ? Utility.ClassFromByte<ClientGuid>(data.ReceivedData.ToArray())
                : null;

            // Null means either more bytes are pending or the bytes so far do not deserialize yet,
            // so the else branch keeps reading.
            if (clientGuid != null)
            {
                // Both reply fields are unwrapped with the client's own shareKey; either failing
                // stops the session.
                byte[] serverShareKey = Utility.DecryptShare(this.shareKey, clientGuid.EncryptedShareKey);
                if (serverShareKey == null)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }
                byte[] uniqGuid = Utility.DecryptShare(this.shareKey, clientGuid.EncryptedGuid);
                if (uniqGuid == null)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                try
                {
                    // The Guid(byte[]) constructor throws ArgumentException unless given exactly
                    // 16 bytes, so a reply of the wrong length stops the session. The assignments
                    // are ordered so that client is set only after the Guid has been accepted.
                    this.guid = new Guid(uniqGuid);
                    this.serverShareKey = serverShareKey;
                    this.client = data.Client;
                }
                catch (ArgumentException)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                // Ready is set before the receive loop and the Certification send, because
                // AddTalkTask and SendClientToServer depend on it and on client.
                IsReady = true;

                data.BufferClear();
                data.DataClear();

                try
                {
                    // Starts the receive loop that runs for the rest of the session.
                    data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                        new AsyncCallback(this.OnReceivedServerStreamData), data);
                }
                catch (SocketException)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }

                // An empty Certification frame is the client's first framed message once the
                // session is established.
                this.SendClientToServer(EventType.Certification, new byte[0]);

                // Posted rather than sent, so Connected fires later on the captured context. It
                // may fire after the first frames have been received.
                this.context.Post(x => this.OnConnectedHandler(EventArgs.Empty), null);
            }
            else
            {
                // Keeps the partial reply and reads more into the same accumulation.
                data.BufferClear();

                try
                {
                    data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                        new AsyncCallback(this.OnReceivedClientGuid), data);
                }
                catch (SocketException)
                {
                    data.Client.Close();
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }
            }
        }
        #endregion

        #region サーバ受信処理
        
        /// <summary>サーバ非同期受信処理。<see cref="StreamData"/>。</summary>
        /// <param name="iAsyncResult">非同期操作の状態。</param>
        private void OnReceivedServerStreamData(IAsyncResult iAsyncResult)
        {
            AsyncStateData data = iAsyncResult.AsyncState as AsyncStateData;
            if (data == null)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            int length;
            try
            {
                // In this loop the socket is this.client, so error paths only post Stop and leave
                // closing the socket to its teardown.
                length = data.Client.EndReceive(iAsyncResult);
            }
            catch (SocketException)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            if (length <= 0)
            {
                this.context.Post(new SendOrPostCallback(this.Stop), null);
                return;
            }

            data.ReceivedData.Write(data.ReceiveBuffer, 0, length);

            // Frames are parsed only when nothing more is queued. A burst of frames is therefore
            // handled in one pass.
            if (data.Client.Available == 0)
            {
                List<byte> byteList = new List<byte>(data.ReceivedData.ToArray());

                List<StatusData> statusList = new List<StatusData>();
                int offset = 0, index;
                // Each pass takes the bytes from offset up to the next 0x00 as one frame. For
                // example, with 12 bytes and 0x00 at indexes 4 and 9, frames are bytes 0–3 and
                // 5–8. offset ends at 10, and bytes 10–11 wait for their terminator.
                while (0 <= (index = byteList.FindIndex(offset, x => x == 0x00)))
                {
                    // 区切り文字上限までの配列を生成
                    byte[] byteToBase64String = byteList.Skip(offset).Take(index - offset).ToArray();
                    // 復号できない受信内容は読み飛ばす
                    StreamData streamData = null;
                    try
                    {
                        // Invalid Base64 throws FormatException and is skipped, as are frames that
                        // fail to unwrap or deserialize.
                        byte[] encrypted = Convert.FromBase64String(
                            Encoding.ASCII.GetString(byteToBase64String, 0, byteToBase64String.Length));
                        byte[] decrypted = Utility.DecryptShare(this.shareKey, encrypted);
                        if (decrypted != null)
                            streamData = Utility.ClassFromByte<StreamData>(decrypted);
                    }
                    catch (FormatException) { }

                    // Undecodable frames map to None, so only successfully parsed Status frames
                    // add anything to the list.
                    switch (streamData == null ? EventType.None : streamData.EventType)
                    {
                        case EventType.Status:
                            // Status frames carry a serialized StatusData array, and entries from
                            // every frame in this pass are merged.
                            StatusData[] statusData =
                                Utility.ClassFromByte<StatusData[]>(streamData.Data);
                            if (statusData != null)
                                statusList.AddRange(statusData);

                            break;
                        case EventType.None:
                            break;
                        case EventType.Certification:
                            break;
                        case EventType.Message:
                            break;
                        case EventType.Chat:
                            break;
                    }

                    // Moves past the terminator so the next search starts at the following frame.
                    offset = index + 1;
                }

                // 受信内容を話者及び番号順に整列して通知
                if (0 < statusList.Count)
                {
                    // The merged entries are ordered by Talker, then by No, before a single
                    // ReceivedStatus event reports them all.
                    StatusData[] statusDataArray = statusList
                        .OrderBy(status => status.Talker).ThenBy(status => status.No).ToArray();

                    this.OnReceivedStatusHandler(new StatusEventArgs(statusDataArray));
                }

                // 初期化
                data.BufferClear();
                // Both buffers are emptied, then any unterminated tail is written back so it
                // becomes the start of the next frame.
                data.DataClear();

                // The tail is kept only when bytes follow the last 0x00. In the 12-byte example,
                // the 2 bytes after index 9 are carried over.
                if (byteList.Count != offset)
                {
                    byte[] remainingData = byteList.Skip(offset).Take(byteList.Count - offset).ToArray();

                    data.ReceivedData.Write(remainingData, 0, remainingData.Length);
                }

                try
                {
                    data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                        new AsyncCallback(this.OnReceivedServerStreamData), data);
                }
                catch (SocketException)
                {
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }
            }
            else
            {
                // Only the read buffer is reset, so a frame still arriving keeps accumulating
                // until the socket reports nothing pending.
                data.BufferClear();

                try
                {
                    data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                        new AsyncCallback(this.OnReceivedServerStreamData), data);
                }
                catch (SocketException)
                {
                    this.context.Post(new SendOrPostCallback(this.Stop), null);
                    return;
                }
            }
        }
        #endregion
    }
}
