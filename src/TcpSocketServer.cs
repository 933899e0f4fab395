/*
 * Runs a TCP server that listens on one port over IPv4 and IPv6 and gives each client an
 * encrypted, framed message channel. SocketStart binds both listeners on a worker thread, and each
 * accepted connection gets its own thread. That thread runs a handshake: send the bytes from
 * Utility.CreateRSAKey, receive a ClientShareKey, then reply with a ClientGuid encrypted under the
 * client's decrypted share key. After that the connection stays in a receive loop of
 * zero-terminated Base64 frames; a Certification frame registers the client in clientList, and
 * Message frames are raised as ReceivedMessage sorted by No. Lifecycle events go through the
 * constructor's SynchronizationContext, while status sends, stop work and authentication events go
 * through threadContext, which exists only after SocketStart. The expected order is construct,
 * subscribe, SocketStart, NotifyStatus after Ready, then SocketStop or Dispose.
 */
namespace LanriVio
{
    #region Using句

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using LanriVio.Services;

    #endregion

    /// <summary>
    /// Socket通信のサーバー側を提供します。
    /// </summary>
    public sealed class TcpSocketServer
    {
        #region メンバ変数

        /// <summary>
        /// コンストラクタを実行したスレッド上のコンテキストが格納されています。(Read only)
        /// </summary>
        private readonly SynchronizationContext context;

        /// <summary>
        /// Guards isStarting through the IsStarting property; each of the four flags has its own
        /// lock, so reading one never waits on a writer of another.
        /// </summary>
        private readonly ReaderWriterLock rwStartingLock = new ReaderWriterLock();

        /// <summary>
        /// Guards isReady through IsReady, which the accept loops read on every iteration and
        /// Stop's posted work clears.
        /// </summary>
        private readonly ReaderWriterLock rwReadyLock = new ReaderWriterLock();

        /// <summary>
        /// Guards isEnding through IsEnding, which keeps Stop from running its posted work twice at
        /// once.
        /// </summary>
        private readonly ReaderWriterLock rwEndingLock = new ReaderWriterLock();

        /// <summary>
        /// Guards statusNo; StatusNo takes this as a writer lock because every read also
        /// increments.
        /// </summary>
        private readonly ReaderWriterLock rwStatusNoLock = new ReaderWriterLock();

        /// <summary>
        /// ソケットサーバーが既に破棄されたかを格納しています。
        /// </summary>
        private bool alreadyDisposed;

        /// <summary>
        /// IPv4対応のソケットを格納しています。(Read only)
        /// </summary>
        private readonly Socket serverIpv4;

        /// <summary>
        /// IPv6対応のソケットを格納しています。(Read only)
        /// </summary>
        private readonly Socket serverIpv6;

        /// <summary>
        /// 2つ目以降のスレッド上のコンテキストが格納されています。
        /// 各接続に置いて、コネクトされた場合の状態表示を送るのに使用します。(Thread safe)
        /// </summary>
        private SynchronizationContext threadContext;

        /// <summary>
        /// IPv4に対応しているかを格納しています。
        /// </summary>
        private bool isIPv4Support;

        /// <summary>
        /// IPv6に対応しているかを格納しています。
        /// </summary>
        private bool isIPv6Support;

        /// <summary>
        /// サーバーの起動処理中かを格納しています。(ReaderWriter safe)
        /// 起動は重複して行えません。
        /// </summary>
        private volatile bool isStarting;

        /// <summary>
        /// サーバーが起動しているかを格納しています。(ReaderWriter safe)
        /// </summary>
        private volatile bool isReady;

        /// <summary>
        /// サーバーの終了処理中かを格納しています。(ReaderWriter safe)
        /// 終了は重複して行えません。
        /// </summary>
        private volatile bool isEnding;

        /// <summary>
        /// ステータスのシリアルNoの最終値を格納しています。(ReaderWriter safe)
        /// </summary>
        private ulong statusNo;

        /// <summary>
        /// 起動した際に呼び出されます。(Thread safe)
        /// </summary>
        private EventHandler startsHandler;

        /// <summary>
        /// 待機状態になった際に呼び出されます。(Thread safe)
        /// </summary>
        private EventHandler readyHandler;

        /// <summary>
        /// 接続が切れてた際に呼び出されます。(Thread safe)
        /// </summary>
        private EventHandler unreadyHandler;

        /// <summary>
        /// 終了した際に呼び出されます。(Thread safe)
        /// </summary>
        private EventHandler endsHandler;

        /// <summary>
        /// クライアントの認証過程を処理します。(Thread safe)
        /// </summary>
        private EventHandler<ClientEventArgs> clientAuthenticationHandler;

        /// <summary>
        /// 入力された命令を処理します。(Thread safe)
        /// </summary>
        private EventHandler<MessageEventArgs> receivedMessageHandler;

        /// <summary>
        /// ソケットの起動を監視し、Startイベントを呼び出す際に使用する
        /// System.Threading.ManualResetEventを格納しています。(Thread safe)
        /// </summary>
        private readonly ManualResetEvent startIpv4Signal = new ManualResetEvent(false);

        /// <summary>
        /// ソケットの起動を監視し、Startイベントを呼び出す際に使用する
        /// System.Threading.ManualResetEventを格納しています。(Thread safe)
        /// </summary>
        private readonly ManualResetEvent startIpv6Signal = new ManualResetEvent(false);

        /// <summary>
        /// サーバーのアクセスキーを格納しています。(Read only safe)
        /// </summary>
        private readonly byte[] serverShareKey = Utility.CreateShareKey();

        /// <summary>
        /// 接続してきたクライアントの情報を格納するリストです。
        /// 通信はこのリストに格納されているクライアントに行われます。(Thread safe)
        /// </summary>
        private readonly Dictionary<Guid, ClientStateData> clientList = new Dictionary<Guid, ClientStateData>();

        /// <summary>
        /// 同時接続待機人数を格納しています。
        /// </summary>
        private readonly int backlog = 100;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// <paramref name="name"/>と<paramref name="port"/>を使用してTcpSocketServerクラスの
        /// 新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="name">
        /// クライアントに表示されるサーバーの名前を入力します。
        /// </param>
        /// <param name="port">
        /// サーバーの起動に使用するポート番号を指定します。(0～65535)
        /// </param>
        /// <remarks>
        /// ただしくインスタンスの初期化を行えなかった場合はSocketかアプリケーションかどちらにも問題があります。
        /// もし再度試しても駄目だった場合はSocketに問題があるので、
        /// 開発元に一度テストしてもらってください。
        /// また該当環境を提供してもらえると、より迅速に原因を突き止められます。
        /// </remarks>
        public TcpSocketServer(string name, int port)
        {
            // Installs a plain SynchronizationContext when the calling thread has none, so context
            // is never null; on the base class, Send runs the delegate inline on the caller and
            // Post queues it to the thread pool.
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
            }

            // Every Starts, Ready, Unready and Ends raise goes through this context, and
            // SocketStart and SocketStop compare the current context against it to decide whether
            // to marshal.
            this.context = SynchronizationContext.Current;

            this.Name = name;
            // Port is used unchanged as the bind port for both the IPv4 and IPv6 listeners in
            // Start.
            this.Port = port;

            // If the IPv4 socket cannot be created, serverIpv4 stays null and isIPv4Support stays
            // false; SocketStart throws only when both families failed.
            try
            {
                this.serverIpv4 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                this.isIPv4Support = true;
            }
            catch (SocketException)
            {
            }

            // The IPv6 attempt is independent of the IPv4 one, so a machine without IPv6 still
            // runs on IPv4 alone with serverIpv6 left null.
            try
            {
                this.serverIpv6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                this.isIPv6Support = true;
            }
            catch (SocketException)
            {
            }
        }

        #endregion

        /// <summary>
        /// TcpSocketServerにより使用されているリソースをすべて開放します。
        /// </summary>
        /// <remarks>
        /// TcpSocketServerが既に終了している場合、この処理は無視されます。
        /// </remarks>
        public void Dispose()
        {
            // Does the work in Dispose(true), then tells the garbage collector not to finalize
            // this instance.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// TcpSocketServerにより使用されているリソースを解放します。
        /// </summary>
        /// <param name="isDisposing">
        /// マネージリソースを解放するならtrue、不要ならfalseを指定します。
        /// </param>
        private void Dispose(bool isDisposing)
        {
            // Makes repeated calls harmless: the flag is set at the end of the first call, and
            // later calls return here.
            if (this.alreadyDisposed)
            {
                return;
            }

            // A ready server is shut down through SocketStop. A server that is neither ready nor
            // starting only has its listeners closed. One that is still starting gets neither,
            // only the disposed flag.
            if (isDisposing && this.IsReady)
            {
                this.SocketStop();
            }
            else if (isDisposing && !this.IsStarting)
            {
                // 起動していないサーバーの待受ソケットを閉じる
                this.CloseServerSockets();
            }

            // From here SocketStart, SocketStop and NotifyStatus throw ObjectDisposedException
            // through ThrowExceptionIfDisposed.
            this.alreadyDisposed = true;
        }

        /// <summary>
        /// IPv4とIPv6の待受ソケットを閉じます。
        /// </summary>
        private void CloseServerSockets()
        {
            // Each socket is null-checked because the constructor leaves a socket null when its
            // address family is unsupported.
            if (this.serverIpv4 != null)
            {
                this.serverIpv4.Close();
            }

            if (this.serverIpv6 != null)
            {
                this.serverIpv6.Close();
            }
        }

        /// <summary>
        /// ソケットサーバーが破棄済みの場合に例外をスローします。
        /// </summary>
        private void ThrowExceptionIfDisposed()
        {
            // Called first by every public operation, so a disposed server fails before touching
            // sockets or contexts.
            if (this.alreadyDisposed)
            {
                throw new ObjectDisposedException(this.GetType().ToString());
            }
        }

        #region プロパティ

        /// <summary>
        /// サーバーの名前を取得または設定します。
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// サーバーの起動に使用するポート番号を取得または設定します。
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// サーバーの起動・待機状態を取得します。(ReaderWriter safe)
        /// </summary>
        public bool IsReady
        {
            // Takes a reader lock so many threads can poll readiness at once; the value is
            // returned inside try and the finally still releases the lock.
            get
            {
                try
                {
                    this.rwReadyLock.AcquireReaderLock(Timeout.Infinite);
                    {
                        return this.isReady;
                    }
                }
                finally
                {
                    this.rwReadyLock.ReleaseReaderLock();
                }
            }

            // Takes the writer lock; the start thread sets true only after both listeners are
            // accepting, and Stop's posted work sets false before it disconnects clients.
            private set
            {
                try
                {
                    this.rwReadyLock.AcquireWriterLock(Timeout.Infinite);
                    {
                        this.isReady = value;
                    }
                }
                finally
                {
                    this.rwReadyLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// サーバーの起動処理中かを格納しています。(ReaderWriter safe)
        /// </summary>
        /// <remarks>
        /// 起動処理は重複して行えません。
        /// </remarks>
        private bool IsStarting
        {
            // Read by Start to refuse a second start, and by Dispose to skip closing sockets while
            // startup is in progress.
            get
            {
                try
                {
                    this.rwStartingLock.AcquireReaderLock(Timeout.Infinite);
                    {
                        return this.isStarting;
                    }
                }
                finally
                {
                    this.rwStartingLock.ReleaseReaderLock();
                }
            }

            // Set to true by Start before the start thread exists, and back to false when that
            // thread finishes or a bind fails.
            set
            {
                try
                {
                    this.rwStartingLock.AcquireWriterLock(Timeout.Infinite);
                    {
                        this.isStarting = value;
                    }
                }
                finally
                {
                    this.rwStartingLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// サーバーの終了処理中かを取得または設定します。(ReaderWriter safe)
        /// </summary>
        /// <remarks>
        /// 終了処理は重複して行えません。
        /// </remarks>
        private bool IsEnding
        {
            // Read by Stop so that a second call arriving before the posted work finishes returns
            // immediately.
            get
            {
                try
                {
                    this.rwEndingLock.AcquireReaderLock(Timeout.Infinite);
                    {
                        return this.isEnding;
                    }
                }
                finally
                {
                    this.rwEndingLock.ReleaseReaderLock();
                }
            }

            // Set to true in Stop and to false inside the posted stop work, after the ready-state
            // teardown.
            set
            {
                try
                {
                    this.rwEndingLock.AcquireWriterLock(Timeout.Infinite);
                    {
                        this.isEnding = value;
                    }
                }
                finally
                {
                    this.rwEndingLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// ステータスのシリアルNoを取得または設定します。(ReaderWriter safe)
        /// </summary>
        private ulong StatusNo
        {
            // Uses the writer lock because the getter increments the stored value, so every read
            // yields a new number: the first read returns 1, the second 2, and so on.
            get
            {
                try
                {
                    this.rwStatusNoLock.AcquireWriterLock(Timeout.Infinite);
                    {
                        return ++this.statusNo;
                    }
                }
                finally
                {
                    this.rwStatusNoLock.ReleaseWriterLock();
                }
            }
        }

        #endregion

        #region Publicメソッド

        /// <summary>
        /// サーバーの起動処理を行います。
        /// </summary>
        /// <remarks>
        /// 起動に関してはStartsイベントを参照してください。Startすると処理終了後に
        /// ReadyまでのEventが呼び出されます。
        /// </remarks>
        /// <exception cref="System.NotSupportedException">
        /// ネットワークデバイスがIPv4、IPv6両方に未対応の場合起動処理は行えません。
        /// </exception>
        public void SocketStart()
        {
            // Fails fast on a disposed instance; a server stopped while ready has disposed itself,
            // so restarting needs a new instance.
            this.ThrowExceptionIfDisposed();

            // The support flags come from the constructor, so this throws only when neither socket
            // could be created.
            if (!this.isIPv4Support && !this.isIPv6Support)
            {
                throw new NotSupportedException("ネットワークがIPv4、IPv6に対応してません");
            }

            // On the construction context Start runs directly; Start only spawns a thread and
            // returns, so the caller is not held for the bind and listen.
            if (this.context == SynchronizationContext.Current)
            {
                this.Start(null);
                return;
            }

            // From any other thread, Send runs Start through the construction context and waits
            // for it to return.
            this.context.Send(this.Start, null);
        }

        /// <summary>
        /// サーバーの終了処理を行います。
        /// </summary>
        public void SocketStop()
        {
            this.ThrowExceptionIfDisposed();

            // Stop only posts its work to threadContext, so either branch returns before clients
            // are disconnected.
            if (this.context == SynchronizationContext.Current)
            {
                this.Stop(null);
                return;
            }

            // Marshals through the construction context the same way SocketStart does.
            this.context.Send(this.Stop, null);
        }

        /// <summary>
        /// 接続しているクライアントに対象のステータスを表示させます。
        /// </summary>
        /// <param name="status">
        /// 接続しているクライアントに対象のステータスを表示させます。
        /// </param>
        public void NotifyStatus(StatusData[] status)
        {
            // default(Guid) is the broadcast marker: SendServerToClient's filter matches every
            // registered client when given it.
            this.NotifyStatus(default(Guid), status);
        }

        /// <summary>
        /// 接続しているクライアントに対象のステータスを表示させます。
        /// </summary>
        /// <param name="guid">
        /// 対象となるクライアントのGuidを渡してください。
        /// </param>
        /// <param name="status">
        /// 接続しているクライアントに対象のステータスを表示させます。
        /// </param>
        public void NotifyStatus(Guid guid, StatusData[] status)
        {
            this.ThrowExceptionIfDisposed();

            // Sends are silently dropped unless ready; IsReady becomes true only after the start
            // thread has assigned threadContext, so the Post below always has a context.
            if (!this.IsReady)
            {
                return;
            }

            // threadContext belongs to a fresh thread, so it is a plain context and Post queues
            // SendStatus to the thread pool; this method returns before anything is sent.
            this.threadContext.Post(x => this.SendStatus(guid, status), null);
        }

        #endregion

        #region イベント

        /// <summary>
        /// ソケットサーバーが起動した際に発行されるイベントです。
        ///</summary>
        /// <remarks>
        /// ただしくソケットサーバーの起動・接続の待機が終えるとこのイベントが発行されます。
        /// </remarks>
        public event EventHandler Starts
        {
            // Lock-free add: combine the current delegate with value and publish it with
            // CompareExchange. If another thread changed the field meanwhile, the returned value
            // differs from the snapshot and the loop retries from it.
            add
            {
                EventHandler eventHandler = this.startsHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Combine(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.startsHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }

            // Same retry loop as add; Delegate.Remove returns null once the last handler is gone,
            // which the raising method checks for.
            remove
            {
                EventHandler eventHandler = this.startsHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Remove(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.startsHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }
        }

        /// <summary>
        /// This event will be run when the actually finished preparations for send 
        /// start finished.
        /// </summary>
        /// <param name="e">
        /// EventArgs which does not contain the event data, 
        /// is passed to the event. 
        /// </param>
        private void OnStartsHandler(EventArgs e)
        {
            // Raised only from the start thread through context.Send, before any socket is bound.
            if (this.startsHandler != null)
            {
                this.startsHandler(this, e);
            }
        }

        /// <summary>
        /// ソケットサーバーがサーバーの起動・接続の準備が終えた際に発行されるイベントです。
        /// </summary>
        public event EventHandler Ready
        {
            // Same compare-and-swap subscription pattern as Starts, applied to readyHandler.
            add
            {
                EventHandler eventHandler = this.readyHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Combine(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.readyHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }

            // Same retry loop as Starts' remove.
            remove
            {
                EventHandler eventHandler = this.readyHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Remove(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.readyHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }
        }

        /// <summary>
        /// This event will be run when the server has become ready.
        /// </summary>
        /// <param name="e">
        /// EventArgs which does not contain the event data, 
        /// is passed to the event.
        /// </param>
        private void OnReadyHandler(EventArgs e)
        {
            // Raised synchronously through context once both listeners have posted their first
            // accept and IsReady is true.
            if (this.readyHandler != null)
            {
                this.readyHandler(this, e);
            }
        }

        /// <summary>
        /// ソケットサーバーの接続が切れていつでも通信が行える状態にならなくなった際に発行されるイベントです。
        /// </summary>
        public event EventHandler Unready
        {
            // Same compare-and-swap subscription pattern, applied to unreadyHandler.
            add
            {
                EventHandler eventHandler = this.unreadyHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Combine(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.unreadyHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }

            // Same retry loop as the other remove accessors.
            remove
            {
                EventHandler eventHandler = this.unreadyHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Remove(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.unreadyHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }
        }

        /// <summary>
        /// This event will be ran when the actually finished preparations for send 
        /// is disabled from being processed. 
        /// </summary>
        /// <param name="e">
        /// EventArgs which does not contain the event data, 
        /// is passed to the event. 
        /// </param>
        private void OnUnreadyHandler(EventArgs e)
        {
            // Raised only when Stop finds the server ready, after clients are disconnected,
            // listeners closed and Utility.DeleteRSAKey called.
            if (this.unreadyHandler != null)
            {
                this.unreadyHandler(this, e);
            }
        }

        /// <summary>
        /// ソケットサーバーが終了した際に発行されるイベントです。
        /// </summary>
        public event EventHandler Ends
        {
            // Same compare-and-swap subscription pattern, applied to endsHandler.
            add
            {
                EventHandler eventHandler = this.endsHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Combine(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.endsHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }

            // Same retry loop as the other remove accessors.
            remove
            {
                EventHandler eventHandler = this.endsHandler;
                EventHandler eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler eventHandlerCompare = (EventHandler)
                        Delegate.Remove(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.endsHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }
        }

        /// <summary>
        /// This event will be run past when the event of unready is called from 
        /// the event of ended. 
        /// </summary>
        /// <param name="e">
        /// EventArgs which does not contain the event data, 
        /// is passed to the event. 
        /// </param>
        private void OnEndsHandler(EventArgs e)
        {
            // Raised at the end of every stop, including one that follows a failed bind and never
            // reached Ready, so Starts can be followed by Ends with no Ready in between.
            if (this.endsHandler != null)
            {
                this.endsHandler(this, e);
            }
        }

        /// <summary>
        /// クライアントに受け取った認証情報を処理をする際に発行されます。
        /// </summary>
        public event EventHandler<ClientEventArgs> ClientAuthentication
        {
            // Same compare-and-swap subscription pattern, applied to clientAuthenticationHandler.
            add
            {
                EventHandler<ClientEventArgs> eventHandler = this.clientAuthenticationHandler;
                EventHandler<ClientEventArgs> eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler<ClientEventArgs> eventHandlerCompare = (EventHandler<ClientEventArgs>)
                        Delegate.Combine(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.clientAuthenticationHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }

            // Same retry loop as the other remove accessors.
            remove
            {
                EventHandler<ClientEventArgs> eventHandler = this.clientAuthenticationHandler;
                EventHandler<ClientEventArgs> eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler<ClientEventArgs> eventHandlerCompare = (EventHandler<ClientEventArgs>)
                        Delegate.Remove(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.clientAuthenticationHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }
        }

        /// <summary>
        /// This event will be handle that the information accepted from the client is processed. 
        /// </summary>
        /// <param name="e">
        /// Event data containing the ClientEventArgs is passed to the event. 
        /// </param>
        private void OnClientAuthenticationEventHandler(ClientEventArgs e)
        {
            // Raised through threadContext rather than the construction context: with true when a
            // Certification frame registers a client, and with false when a registered client is
            // removed after a receive failure or close.
            if (this.clientAuthenticationHandler != null)
            {
                this.clientAuthenticationHandler(this, e);
            }
        }

        /// <summary>
        /// クライアントに受け取った命令を処理する際に発行されます。
        /// </summary>
        public event EventHandler<MessageEventArgs> ReceivedMessage
        {
            // Same compare-and-swap subscription pattern, applied to receivedMessageHandler.
            add
            {
                EventHandler<MessageEventArgs> eventHandler = this.receivedMessageHandler;
                EventHandler<MessageEventArgs> eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler<MessageEventArgs> eventHandlerCompare = (EventHandler<MessageEventArgs>)
                        Delegate.Combine(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.receivedMessageHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }

            // Same retry loop as the other remove accessors.
            remove
            {
                EventHandler<MessageEventArgs> eventHandler = this.receivedMessageHandler;
                EventHandler<MessageEventArgs> eventHandlerOriginal;
                do
                {
                    eventHandlerOriginal = eventHandler;
                    EventHandler<MessageEventArgs> eventHandlerCompare = (EventHandler<MessageEventArgs>)
                        Delegate.Remove(eventHandlerOriginal, value);
                    eventHandler = Interlocked.CompareExchange(ref this.receivedMessageHandler, eventHandlerCompare, eventHandlerOriginal);
                }
                while (!ReferenceEquals(eventHandler, eventHandlerOriginal));
            }
        }

        /// <summary>
        /// Unlike the other events, this is invoked directly on the socket callback thread that
        /// parsed the frames, once per read batch that held at least one message.
        /// </summary>
        private void OnReceivedMessageEventHandler(MessageEventArgs e)
        {
            if (this.receivedMessageHandler != null)
            {
                this.receivedMessageHandler(this, e);
            }
        }

        #endregion

        #region ソケット起動時の待受処理

        /// <summary>
        /// ソケットサーバーを起動します。通信の待機を行います。
        /// </summary>
        /// <param name="state">Ignored.</param>
        private void Start(object state)
        {
            // Start is ignored while already running; the state argument is unused.
            if (this.IsReady)
            {
                return;
            }

            // A second call during startup returns here, because IsStarting is set before the
            // worker thread starts.
            if (this.IsStarting)
            {
                return;
            }

            // Set before the thread is created so the guard above already holds while the thread
            // is starting up.
            this.IsStarting = true;

            // Binding, listening and waiting for the first accepts happen on this thread, so the
            // caller of SocketStart is not blocked by them.
            var startRunner = new Thread(
                () =>
                {
                    // A newly created thread has no context, so a plain one is always installed
                    // and captured here.
                    if (SynchronizationContext.Current == null)
                    {
                        SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                    }

                    // Stop, NotifyStatus and the authentication events post their work to this
                    // context.
                    this.threadContext = SynchronizationContext.Current;

                    // Starts is delivered synchronously on the construction context before either
                    // listener is bound.
                    this.context.Send(
                        x =>
                        {
                            this.OnStartsHandler(EventArgs.Empty);
                        },
                        null);

                    // 全てのクライアントに同じ公開キーを送るため、受付前にRSA暗号キーを生成
                    Utility.CreateRSAKey();

                    // Each supported family gets its own bind, listen and accept loop; the IPv6
                    // block repeats this one.
                    if (this.isIPv4Support)
                    {
                        // IPAddress.Any listens on every IPv4 interface at Port.
                        var localEndPoint = new IPEndPoint(IPAddress.Any, this.Port);
                        try
                        {
                            // If the bind fails, IsStarting is cleared and Stop is posted; because
                            // IsReady is still false, Stop only resets IsEnding and raises Ends.
                            this.serverIpv4.Bind(localEndPoint);
                        }
                        catch (SocketException)
                        {
                            // ポートが使用中などで待ち受けられない場合は起動を取りやめる
                            this.IsStarting = false;
                            // Posted rather than sent, so the start thread returns at once without
                            // waiting for the stop; neither signal is waited on after this.
                            this.context.Post(this.Stop, null);
                            return;
                        }

                        // Socket timeouts are in milliseconds, so these values are 10 ms.
                        this.serverIpv4.ReceiveTimeout = 10;
                        this.serverIpv4.SendTimeout = 10;
                        // Allows up to backlog (100) connections to queue before they are
                        // accepted.
                        this.serverIpv4.Listen(this.backlog);

                        // Each iteration posts one BeginAccept with an empty callback, blocks on
                        // its wait handle, then hands the completed result to a new OnAccept
                        // thread. OnAccept calls EndAccept there, choosing the listener from the
                        // AddressFamily passed as state.
                        var acceptRunner = new ThreadStart(
                            () =>
                            {
                                do
                                {
                                    IAsyncResult result;
                                    try
                                    {
                                        // The AddressFamily state value is what OnAccept unboxes
                                        // to choose between serverIpv4 and serverIpv6.
                                        result = this.serverIpv4.BeginAccept(
                                            x =>
                                            {
                                            },
                                            AddressFamily.InterNetwork);
                                    }
                                    catch (SocketException)
                                    {
                                        // In a do-while, continue jumps to the while (IsReady)
                                        // test, so the accept is retried only while the server is
                                        // ready.
                                        continue;
                                    }

                                    // Releases the start thread's wait at 958 once the first
                                    // accept is pending; a ManualResetEvent stays set, so later
                                    // Sets change nothing.
                                    this.startIpv4Signal.Set();

                                    // Blocks until a client connects or Stop closes the listener,
                                    // which completes the pending accept.
                                    result.AsyncWaitHandle.WaitOne();

                                    // After Stop has cleared IsReady, the completed result is not
                                    // handed to OnAccept and the loop ends.
                                    if (!this.IsReady)
                                    {
                                        break;
                                    }

                                    // Every connection gets its own MTA thread that carries it
                                    // through the handshake.
                                    var accepter = new Thread(this.OnAccept);
                                    accepter.SetApartmentState(ApartmentState.MTA);
                                    accepter.Start(result);
                                }
                                while (this.IsReady);
                            });

                        // The accept loop runs on its own thread, so the start thread can go on to
                        // the IPv6 block and then wait on both signals.
                        var r = new Thread(acceptRunner);
                        r.SetApartmentState(ApartmentState.MTA);
                        r.Start();
                    }
                    else
                    {
                        // When IPv4 is unsupported, the signal is set at once so the wait at 958
                        // does not block on a listener that does not exist.
                        this.startIpv4Signal.Set();
                    }

                    if (this.isIPv6Support)
                    {
                        // IPv6Any listens on every IPv6 interface at the same Port as the IPv4
                        // listener.
                        var localEndPoint = new IPEndPoint(IPAddress.IPv6Any, this.Port);
                        // DualMode is off, so this socket does not take IPv4-mapped connections;
                        // those arrive through the separate IPv4 listener.
                        this.serverIpv6.DualMode = false;
                        try
                        {
                            // A failed bind ends startup the same way as the IPv4 branch:
                            // IsStarting is cleared and Stop is posted.
                            this.serverIpv6.Bind(localEndPoint);
                        }
                        catch (SocketException)
                        {
                            // ポートが使用中などで待ち受けられない場合は起動を取りやめる
                            this.IsStarting = false;
                            this.context.Post(this.Stop, null);
                            return;
                        }

                        this.serverIpv6.ReceiveTimeout = 10;
                        this.serverIpv6.SendTimeout = 10;
                        this.serverIpv6.Listen(this.backlog);

                        // Same accept loop as the IPv4 branch, passing InterNetworkV6 as state so
                        // OnAccept calls serverIpv6.EndAccept.
                        var acceptRunner = new ThreadStart(
                            () =>
                            {
                                do
                                {
                                    IAsyncResult result;
                                    try
                                    {
                                        result = this.serverIpv6.BeginAccept(
                                            x =>
                                            {
                                            },
                                            AddressFamily.InterNetworkV6);
                                    }
                                    catch (SocketException)
                                    {
                                        continue;
                                    }

                                    this.startIpv6Signal.Set();

                                    result.AsyncWaitHandle.WaitOne();

                                    if (!this.IsReady)
                                    {
                                        break;
                                    }

                                    var accepter = new Thread(this.OnAccept);
                                    accepter.SetApartmentState(ApartmentState.MTA);
                                    accepter.Start(result);
                                }
                                while (this.IsReady);
                            });

                        var r = new Thread(acceptRunner);
                        r.SetApartmentState(ApartmentState.MTA);
                        r.Start();
                    }
                    else
                    {
                        // When IPv6 is unsupported, the signal is set at once, mirroring the IPv4
                        // branch.
                        this.startIpv6Signal.Set();
                    }

                    // Waits until each supported listener has its first accept pending; an
                    // unsupported family's signal is already set.
                    this.startIpv4Signal.WaitOne();
                    this.startIpv6Signal.WaitOne();

                    // IsReady is set before IsStarting is cleared, so Start never sees both flags
                    // false mid-startup and a concurrent call still returns at 799 or 804.
                    this.IsReady = true;

                    this.IsStarting = false;

                    // Ready is delivered synchronously on the construction context as the start
                    // thread's last act.
                    this.context.Send(
                        x =>
                        {
                            this.OnReadyHandler(EventArgs.Empty);
                        },
                        null);
                });

            // The start thread is STA, while the accept and per-connection threads are MTA.
            startRunner.SetApartmentState(ApartmentState.STA);
            startRunner.Start();
        }

        #endregion

        /// <summary>
        /// ソケットサーバーを終了します。通信の切断を行います。
        /// </summary>
        /// <param name="state">Ignored.</param>
        private void Stop(object state)
        {
            // Repeated stops while one is pending are ignored; the state argument is unused.
            if (this.IsEnding)
            {
                return;
            }

            this.IsEnding = true;

            // The teardown runs on threadContext, which the start thread created, so Start must
            // have run before a stop reaches this point.
            this.threadContext.Post(
                x =>
                {
                    // Only a ready server has clients and listeners to tear down; otherwise only
                    // the flag reset and Ends happen.
                    if (this.IsReady)
                    {
                        // Cleared before the sockets close, so the accept loops see false when
                        // their pending accept completes and exit.
                        this.IsReady = false;

                        // Locks the dictionary's SyncRoot, the same object every clientList access
                        // in this class locks on.
                        lock (((System.Collections.ICollection)this.clientList).SyncRoot)
                        {
                            // Snapshots the guids first and then looks each one up;
                            // Disconnect(false) shuts down each registered connection, and the
                            // entries are not removed here.
                            var guids = new List<Guid>();
                            guids.AddRange(
                                this.clientList.Values.Select(c => c.Guid));
                            guids.ForEach(
                                guid =>
                                {
                                    this.clientList[guid].Client.Disconnect(false);
                                });
                        }

                        // Closing the listeners completes the pending accepts, letting both accept
                        // loops end.
                        this.CloseServerSockets();

                        // Pairs with the Utility.CreateRSAKey call the start thread makes before
                        // binding.
                        Utility.DeleteRSAKey();

                        // Unready is delivered synchronously on the construction context before
                        // the server disposes itself.
                        this.context.Send(
                            y =>
                            {
                                this.OnUnreadyHandler(EventArgs.Empty);
                            },
                            null);

                        // Posted so it runs after this work. IsReady is already false, so Dispose
                        // closes the listeners again and marks the instance disposed, and later
                        // SocketStart calls throw.
                        this.context.Post(
                            y =>
                            {
                                this.Dispose();
                            },
                            null);
                    }

                    // Cleared before Ends is raised, so an Ends handler that calls SocketStop is
                    // not swallowed by the guard at 985.
                    this.IsEnding = false;

                    // Ends is raised after every stop, whether or not the server was ready.
                    this.context.Send(
                        y =>
                        {
                            this.OnEndsHandler(EventArgs.Empty);
                        },
                        null);
                },
                null);
        }

        /// <summary>
        /// 接続しているクライアントにステータスを送信します。
        /// </summary>
        /// <param name="guid">送信先クライアントのGuidです。default(Guid)なら全てのクライアントです。</param>
        /// <param name="state">送信するステータスの配列です。</param>
        private void SendStatus(Guid guid, object state)
        {
            // The argument is typed as object here, so a null or wrong-typed value sends nothing.
            StatusData[] statusClass = state as StatusData[];

            if (statusClass == null)
            {
                return;
            }

            // StatusDataのNo値を最新に更新。
            var newStatusClass = new List<StatusData>();

            {
                // One number is taken per call and applied to every item, so three items in the
                // first NotifyStatus all get No 1, and the next call's items get No 2.
                ulong no = this.StatusNo;

                statusClass.ToList().ForEach(
                    x =>
                    {
                        x.UpdateNo(no);
                        newStatusClass.Add(x);
                    });
            }

            // オブジェクトをByte配列に。
            byte[] array = Utility.ClassToByte(newStatusClass.ToArray());
            // If serialization yields null, nothing is sent.
            if (array == null)
            {
                return;
            }

            // Status payloads use the same framed, per-client encrypted path as any other
            // server-to-client data.
            this.SendServerToClient(guid, EventType.Status, array);
        }

        /// <summary>
        /// 接続しているクライアントにデータを送信します。
        /// </summary>
        /// <param name="guid">送信先クライアントのGuidです。default(Guid)なら全てのクライアントです。</param>
        /// <param name="eventType">送信するデータの種類です。</param>
        /// <param name="data">送信するデータです。</param>
        private void SendServerToClient(Guid guid, EventType eventType, byte[] data)
        {
            // 送信用データに纏める
            byte[] sendingData = Utility.ClassToByte(new StreamData(eventType, data));

            // The lock is held for the whole loop, so clients cannot be registered or removed
            // mid-send; BeginSend only starts each send, so the lock is not held for the transfer.
            lock (((System.Collections.ICollection)this.clientList).SyncRoot)
            {
                // Only registered clients are candidates: default(Guid) matches all of them, and
                // any other guid matches at most one because dictionary keys are unique.
                ClientStateData[] clients = this.clientList.Select(c => c.Value)
                    .Where(c => guid == default(Guid) || c.Guid == guid).ToArray();

                // Each client's copy is encrypted with that client's own ShareKey, so one
                // broadcast produces a different ciphertext per client.
                foreach (var client in clients)
                {
                    // データを暗号化
                    byte[] encryptionMessage = Utility.EncryptShare(client.ShareKey, sendingData);

                    // 送りやすいように一固まりに送ってしまいます。
                    var sendData = new List<byte>(
                        Encoding.ASCII.GetBytes(Convert.ToBase64String(encryptionMessage)));

                    // 受け取り側が目印として使えるように、
                    // 一番下のindex(sendData.Count - 1)にNULLを設置
                    sendData.Add(0x0);

                    // 送信
                    // 送れなかったクライアントは、受信側が切断を検出してリストから外します。
                    try
                    {
                        // The frame is Base64 ASCII plus one 0 byte, and Base64 never contains 0,
                        // so the terminator cannot clash with the data. For example, 6 bytes of
                        // ciphertext become 8 characters, and 9 bytes are sent.
                        client.Client.BeginSend(sendData.ToArray(), 0, sendData.Count, SocketFlags.None,
                            x =>
                            {
                                // The client socket passed as state is recovered here so the send
                                // can be completed.
                                var socket = x.AsyncState as Socket;
                                if (socket == null)
                                {
                                    return;
                                }

                                try
                                {
                                    // Send errors are swallowed here; removing a broken client is
                                    // left to its receive loop.
                                    socket.EndSend(x);
                                }
                                catch (SocketException)
                                {
                                    return;
                                }
                                catch (ObjectDisposedException)
                                {
                                    // 通信中にクライアントの接続が切れた場合に例外をとりますが、
                                    // 通信が断たれるのは問題ないので。
                                    return;
                                }
                            },
                            client.Client);
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
        }

        #region ソケット通信処理

        /// <summary>
        /// Holds one connection's state once the handshake has named it: the decoded name, the
        /// server-issued Guid and the decrypted share key, on top of the socket and the receive
        /// buffers of AsyncStateData. The same instance is the receive-loop state and, after
        /// Certification, the clientList value.
        /// </summary>
        private sealed class ClientStateData : AsyncStateData
        {
            /// <summary>
            /// Created in OnReceivedClientShareKey as the state of the ClientGuid send; at that
            /// point the client is not yet in clientList.
            /// </summary>
            public ClientStateData(string name, Guid guid, byte[] shareKey, Socket client)
                : base(client)
            {
                this.Name = name;
                this.Guid = guid;
                this.ShareKey = shareKey;
            }

            public string Name { get; private set; }

            /// <summary>
            /// Generated with Guid.NewGuid per connection, sent encrypted to the client, and used
            /// as the clientList key.
            /// </summary>
            public Guid Guid { get; private set; }

            /// <summary>
            /// The decrypted key passed to Utility.EncryptShare for outgoing frames and
            /// Utility.DecryptShare for incoming ones.
            /// </summary>
            public byte[] ShareKey { get; private set; }
        }

        /// <summary>
        /// クライアントから接続の要求が飛んできた際の処理を行います。
        /// TcpSocketServer.Startの受付スレッドにより処理のスレッドが割り振られています。
        /// </summary>
        /// <param name="state">
        /// クライアントから接続がかってきた際に得られる情報です。</param>
        private void OnAccept(object state)
        {
            // Runs on the per-connection thread started by an accept loop, with the completed
            // BeginAccept result as its argument.
            var asyncResult = state as IAsyncResult;

            // The accept loop waited on the result's handle before handing it over, so an
            // incomplete or wrong-typed argument is just ignored.
            if (asyncResult == null || !asyncResult.IsCompleted)
            {
                return;
            }

            // Unboxes the AddressFamily that the accept loop passed as BeginAccept state.
            var addressFamily = (AddressFamily)asyncResult.AsyncState;

            Socket socket;

            try
            {
                // Picks the listener that issued the accept, since EndAccept must be called on the
                // same socket.
                if (addressFamily == AddressFamily.InterNetwork)
                {
                    socket = this.serverIpv4.EndAccept(asyncResult);
                }
                else if (addressFamily == AddressFamily.InterNetworkV6)
                {
                    socket = this.serverIpv6.EndAccept(asyncResult);
                }
                else
                {
                    return;
                }
            }
            catch (SocketException)
            {
                // A failed accept is dropped without notice, and no client state exists yet.
                return;
            }
            catch (ObjectDisposedException)
            {
                // 何らかの要因でソケットが破棄されているのを想定。
                // この場合は知らないものとして処理する。
                return;
            }

            // RSA暗号キーの生成
            byte[] sendData = Utility.CreateRSAKey();

            // クライアントに公開キーを送信
            try
            {
                // First handshake message: the bytes from Utility.CreateRSAKey. The socket rides
                // along as state for OnSendPublicKey.
                socket.BeginSend(sendData, 0, sendData.Length, SocketFlags.None, this.OnSendPublicKey, socket);
            }
            catch (SocketException)
            {
                // On failure the new connection is closed; nothing else refers to it yet.
                socket.Close();
            }
        }

        /// <summary>
        /// クライアントに公開鍵を送信した後の処理を行います。
        /// TcpSocketServer.OnAcceptにより処理のスレッドが割り振られています。
        /// </summary>
        /// <param name="iAsyncResult">クライアントに公開鍵を送信した際に得られる情報です。</param>
        private void OnSendPublicKey(IAsyncResult iAsyncResult)
        {
            // The state is the accepted socket that OnAccept passed to BeginSend.
            var socket = iAsyncResult.AsyncState as Socket;

            if (socket == null)
            {
                return;
            }

            try
            {
                // Completes the send of the key bytes; a SocketException closes the connection.
                socket.EndSend(iAsyncResult);
            }
            catch (SocketException)
            {
                socket.Close();
                return;
            }
            catch (ObjectDisposedException)
            {
                // 通信中にクライアントの接続が切れた場合に例外をとります。
                return;
            }

            // A fresh AsyncStateData accumulates the client's ClientShareKey reply, which may take
            // several reads.
            AsyncStateData data = new AsyncStateData(socket);

            // クライアントの認証情報を要求
            try
            {
                // OnReceivedClientShareKey reposts this same receive until a complete
                // ClientShareKey parses.
                socket.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                    this.OnReceivedClientShareKey, data);
            }
            catch (SocketException)
            {
                socket.Close();
            }
        }

        /// <summary>
        /// クライアントから配られたの認証情報を受信した後の処理を行います。
        /// TcpSocketServer.OnSendPublicKeyにより処理のスレッドが割り振られています。
        /// </summary>
        /// <param name="iAsyncResult">認証情報を受信した際に得られる情報です。</param>
        private void OnReceivedClientShareKey(IAsyncResult iAsyncResult)
        {
            // Handshake state from OnSendPublicKey, or from this method when it reposts the
            // receive for more data.
            AsyncStateData data = iAsyncResult.AsyncState as AsyncStateData;

            if (data == null)
            {
                return;
            }

            int receivedDataLength;

            try
            {
                // EndReceive returns the byte count for this chunk only; earlier chunks are
                // already in ReceivedData.
                receivedDataLength = data.Client.EndReceive(iAsyncResult);
            }
            catch (SocketException)
            {
                data.Client.Close();
                return;
            }
            catch (ObjectDisposedException)
            {
                // 通信中にクライアントの接続が切れた場合に例外をとります。
                return;
            }

            // A zero-byte read means the peer closed its side, so the handshake is abandoned.
            if (receivedDataLength <= 0)
            {
                data.Client.Close();
                return;
            }

            // Appends this chunk to ReceivedData, which holds the reply across reads until it
            // parses.
            data.ReceivedData.Write(data.ReceiveBuffer, 0, receivedDataLength);

            // クラスオブジェクトに変換
            // 続きがある場合や認証情報を読み取れない場合は、途中までしか届いていないものとして続きを受信します。
            var clientShareKey = data.Client.Available == 0
                ? Utility.ClassFromByte<ClientShareKey>(data.ReceivedData.ToArray())
                : null;

            // Parsing is tried only when no more bytes are waiting. If more are waiting or the
            // parse returns null, the else branch reads again, so a reply arriving as two chunks
            // is decoded only after the second.
            if (clientShareKey != null)
            {
                // クライアントから送られた共有キーを復号
                byte[] clientShareKeyValue = Utility.DecryptRSA(clientShareKey.EncryptedShareKey);

                // Any failure from here on closes the socket; the connection never reaches
                // clientList, so no event is raised.
                if (clientShareKeyValue == null)
                {
                    data.Client.Close();
                    return;
                }

                // クライアントの認証情報を復号
                byte[] nameBytes = Utility.DecryptShare(clientShareKeyValue, clientShareKey.EncryptedName);

                // The name is decrypted with the client's own share key, not the key sent at 1216.
                if (nameBytes == null)
                {
                    data.Client.Close();
                    return;
                }

                // The name bytes are decoded as UTF-16 (Encoding.Unicode).
                string name = Encoding.Unicode.GetString(nameBytes);

                // Every accepted connection gets a new Guid, even one from a client that connected
                // before.
                Guid guid = Guid.NewGuid();

                // サーバー側のSHAの暗号化
                byte[] serverShareKeyEncryptionData = Utility.EncryptShare(clientShareKeyValue, this.serverShareKey);

                // serverShareKey is the same for every client and is sent encrypted under each
                // client's share key.
                if (serverShareKeyEncryptionData == null)
                {
                    data.Client.Close();
                    return;
                }

                // クライアントのGuid
                byte[] guidEncryptionData = Utility.EncryptShare(clientShareKeyValue, guid.ToByteArray());

                // The Guid is sent encrypted so the client can find it later; it is the key used
                // in clientList.
                if (guidEncryptionData == null)
                {
                    data.Client.Close();
                    return;
                }

                // byte配列にする
                byte[] array = Utility.ClassToByte(new ClientGuid(
                    serverShareKeyEncryptionData, guidEncryptionData));

                // Packs both encrypted values into one ClientGuid message.
                if (array == null)
                {
                    data.Client.Close();
                    return;
                }

                // 送信
                try
                {
                    // The state changes from AsyncStateData to ClientStateData here, carrying
                    // name, guid and key into the receive loop.
                    data.Client.BeginSend(array, 0, array.Length,
                        SocketFlags.None, this.OnSendClientGuid,
                        new ClientStateData(name, guid, clientShareKeyValue, data.Client));
                }
                catch (SocketException)
                {
                    // The connection is dropped before registration, so no authentication event
                    // follows.
                    data.Client.Close();
                    return;
                }
            }
            else
            {
                // バッファ下に溜まっているものがあるため、一時的にバッファを別の場所に保管した上で、
                // バッファをクリアさせます。
                data.BufferClear();
                // ReceivedData is kept and only the receive buffer is cleared, so the next chunk
                // is appended after the earlier ones.
                try
                {
                    data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                        this.OnReceivedClientShareKey, data);
                }
                catch (SocketException)
                {
                    data.Client.Close();
                    return;
                }
            }
        }

        /// <summary>
        /// クライアントに認証情報を送信後の処理を行います。
        /// TcpSocketServer.OnReceivedClientShareKeyにより処理のスレッドが割り振られています。
        /// </summary>
        /// <param name="iAsyncResult">クライアントに認証情報を送信した際に得られる情報です。</param>
        private void OnSendClientGuid(IAsyncResult iAsyncResult)
        {
            // The ClientStateData created when the ClientGuid reply was sent.
            var data = iAsyncResult.AsyncState as ClientStateData;

            if (data == null)
            {
                return;
            }

            try
            {
                // Finishes sending the ClientGuid reply; a SocketException closes the connection
                // before any command is read.
                data.Client.EndSend(iAsyncResult);
            }
            catch (SocketException)
            {
                data.Client.Close();
                return;
            }
            catch (ObjectDisposedException)
            {
                // 通信中にクライアントの接続が切れた場合に例外をとります。
                // このExceptionは本来起きないものではあるが、
                // 一応通信が断たれているのでExceptionを無視しておく
                return;
            }

            // クライアントから命令受信モードへ
            try
            {
                // Enters the command loop with a fresh ClientStateData; OnReceivedClientStreamData
                // reposts this receive after every read.
                data.Client.BeginReceive(data.ReceiveBuffer, 0, data.ReceiveBuffer.Length, SocketFlags.None,
                    this.OnReceivedClientStreamData, data);
            }
            catch (SocketException)
            {
                data.Client.Close();
            }
        }

        /// <summary>
        /// クライアントから命令を受理した際の処理を行います。
        /// TcpSocketServer.OnSendClientGuidにより処理のスレッドが割り振られています。
        /// </summary>
        /// <param name="iAsyncResult">
        /// クライアントから命令を受け取った際に得られる情報です。</param>
        private void OnReceivedClientStreamData(IAsyncResult iAsyncResult)
        {
            // Per-client state from OnSendClientGuid or from this method's own repost.
            var clientData = iAsyncResult.AsyncState as ClientStateData;
            if (clientData == null)
            {
                return;
            }

            int receivedDataLength;

            try
            {
                // A SocketException here ends the connection; an ObjectDisposedException means the
                // socket was already closed, for example by Stop.
                receivedDataLength = clientData.Client.EndReceive(iAsyncResult);
            }
            catch (SocketException)
            {
                // The socket is closed and the entry removed under the list lock. A false event is
                // raised only if Remove succeeds, so a client that never sent Certification
                // disappears with no event.
                lock (((System.Collections.ICollection)this.clientList).SyncRoot)
                {
                    clientData.Client.Close();
                    if (this.clientList.Remove(clientData.Guid))
                    {
                        // もし受信側の通信に不備が発覚した場合は即刻に通信を切るようにし、
                        // クライアントリストからクライアントデータを消去する。
                        this.threadContext.Post(x =>
                        {
                            // Posted to threadContext, so handlers run on a thread-pool thread
                            // after the lock is released.
                            this.OnClientAuthenticationEventHandler(new ClientEventArgs(
                                new ClientData(clientData.Guid, clientData.Name, false)));
                        }, null);
                    }
                }
                return;
            }
            catch (ObjectDisposedException)
            {
                // 通信中にクライアントの接続が切れた場合に例外が取られ、
                // 何もしなくていいExceptionを取るので無視する。
                return;
            }

            // A zero-byte read is an orderly close by the client and is handled the same as a
            // receive error.
            if (receivedDataLength <= 0)
            {
                lock (((System.Collections.ICollection)this.clientList).SyncRoot)
                {
                    clientData.Client.Close();
                    if (this.clientList.Remove(clientData.Guid))
                    {
                        // もし受信側が通信を切断した場合は即刻に通信を切るようにし、
                        // クライアントリストからクライアントデータを消去する。
                        this.threadContext.Post(x =>
                        {
                            this.OnClientAuthenticationEventHandler(new ClientEventArgs(
                                new ClientData(clientData.Guid, clientData.Name, false)));
                        }, null);
                    }
                }
                return;
            }

            // Appends this chunk after any partial frame left over from the previous batch.
            clientData.ReceivedData.Write(clientData.ReceiveBuffer, 0, receivedDataLength);

            // Frames are parsed only when no more bytes are waiting; otherwise the else branch
            // keeps accumulating.
            if (clientData.Client.Available == 0)
            {
                // 受信データを変数に格納
                var receivedBuffer = new List<byte>(clientData.ReceivedData.ToArray());

                // 受信したメッセージを格納するための変数
                var dataList = new List<MessageData>();

                // index marks the start of the next unparsed frame in receivedBuffer.
                int index = 0;
                while (true)
                {
                    // NULLまでの間のindexを探し出す。
                    int limitIndex = receivedBuffer.FindIndex(index, x => x == 0);

                    // indexがきちんとした値を返してない場合は
                    // NULLが帰ってきてないと言うことで抜ける
                    if (limitIndex == -1)
                    {
                        // No terminator after index means the rest is a partial frame; it is
                        // carried over below.
                        break;
                    }

                    // 目的のデータを取り出す。
                    byte[] takeData =
                        receivedBuffer.Skip(index).Take(limitIndex - index).ToArray();

                    // Base64形式で復号化し、
                    // クライアントのシェアキーを元に再度復号化する。
                    // 復号できない命令は読み飛ばす。
                    StreamData streamData = null;
                    // Only FormatException from Base64 decoding is caught; a frame that fails to
                    // decode or decrypt leaves streamData null and is skipped as EventType.None.
                    try
                    {
                        byte[] takeBase64Convert = Convert.FromBase64String(
                            Encoding.ASCII.GetString(takeData, 0, takeData.Length));
                        byte[] messageData = Utility.DecryptShare(
                            clientData.ShareKey, takeBase64Convert);

                        // 命令用クラスに格納
                        if (messageData != null)
                        {
                            // ClassFromByte can return null, which is also treated as
                            // EventType.None.
                            streamData = Utility.ClassFromByte<StreamData>(messageData);
                        }
                    }
                    catch (FormatException)
                    {
                    }

                    // EventTypeにより取り込むデータやステータス送信要求で処理を分ける
                    EventType type = streamData == null ? EventType.None : streamData.EventType;
                    // Types other than Certification and Message fall through with no action, and
                    // the frame is still consumed.
                    switch (type)
                    {
                        // Registers the connection as a client; until this frame arrives the
                        // client gets no broadcasts and its removal raises no event.
                        case EventType.Certification:
                            lock (((System.Collections.ICollection)this.clientList).SyncRoot)
                            {
                                // 認証済みのクライアントからの再度の認証は無視する
                                if (this.clientList.ContainsKey(clientData.Guid))
                                {
                                    // This break leaves the switch from inside the lock, so a
                                    // repeated Certification adds nothing and raises no event.
                                    break;
                                }

                                // Added under the lock, so SendServerToClient sees either none or
                                // all of the entry.
                                this.clientList.Add(clientData.Guid, clientData);
                            }

                            // The success event is posted to threadContext after the lock is
                            // released.
                            this.threadContext.Post(x =>
                            {
                                this.OnClientAuthenticationEventHandler(new ClientEventArgs(
                                    new ClientData(clientData.Guid, clientData.Name, true)));
                            }, null);
                            break;

                        // Messages are collected rather than raised one by one, so a whole read
                        // batch is delivered in a single event.
                        case EventType.Message:
                            MessageData message
                                = Utility.ClassFromByte<MessageData>(streamData.Data);

                            // A payload that does not deserialize is dropped without notice.
                            if (message != null)
                            {
                                dataList.Add(message);
                            }
                            break;
                    }

                    // Moves past the 0 terminator. For the bytes Q U J D 0 W F l, the first frame
                    // is indexes 0 to 3, index becomes 5, and the trailing 3 bytes are a partial
                    // frame.
                    index = limitIndex + 1;
                }

                // キャッチして取り出したデータはNo順に並び替え
                if (0 < dataList.Count)
                {
                    // Sorts this batch by No; OrderBy is stable, so messages with equal No keep
                    // their arrival order. Numbers 5, 3, 4 are delivered as 3, 4, 5. Ordering
                    // across batches is not applied.
                    var collection = dataList.OrderBy(data => data.No);
                    this.OnReceivedMessageEventHandler(new MessageEventArgs(collection.ToArray()));
                }

                // ここまでの処理でreceiveBufferに残っている場合はReceivedDataに保存し、
                // receiveDataとreceiveBufferをクリア
                clientData.BufferClear();
                // Both the receive buffer and the accumulated data are cleared before any leftover
                // is written back.
                clientData.DataClear();
                // When index equals the buffer length, the batch ended exactly on a terminator and
                // nothing is carried over. In the 1584 example the 3 bytes after index 5 become
                // the start of ReceivedData.
                if (receivedBuffer.Count != index)
                {
                    byte[] memoryDatas =
                        receivedBuffer.Skip(index).Take(receivedBuffer.Count - index).ToArray();
                    clientData.ReceivedData.Write(memoryDatas, 0, memoryDatas.Length);
                }

                // クライアントから命令受信モードへ
                try
                {
                    // Reposts the receive so the client's next frames continue this loop.
                    clientData.Client.BeginReceive(clientData.ReceiveBuffer, 0, clientData.ReceiveBuffer.Length, SocketFlags.None,
                        this.OnReceivedClientStreamData, clientData);
                }
                catch (SocketException)
                {
                    // A failed repost ends the connection the same way as a receive error: close,
                    // remove, and raise a false event only for a registered client.
                    lock (((System.Collections.ICollection)this.clientList).SyncRoot)
                    {
                        clientData.Client.Close();
                        if (this.clientList.Remove(clientData.Guid))
                        {
                            // もし受信側の通信に不備が発覚した場合は即刻に通信を切るようにし、
                            // クライアントリストからクライアントデータを消去する。
                            this.threadContext.Post(x =>
                            {
                                this.OnClientAuthenticationEventHandler(new ClientEventArgs(
                                    new ClientData(clientData.Guid, clientData.Name, false)));
                            }, null);
                        }
                    }
                    return;
                }
            }
            else
            {
                // バッファ下に溜まっているものがあるため、一時的にバッファを別の場所に保管した上で、
                // バッファをクリアさせます。
                clientData.BufferClear();
                // Data is still arriving, so the buffer is cleared while ReceivedData keeps
                // everything read so far, and another receive is posted.
                try
                {
                    clientData.Client.BeginReceive(clientData.ReceiveBuffer, 0, clientData.ReceiveBuffer.Length, SocketFlags.None,
                        this.OnReceivedClientStreamData, clientData);
                }
                catch (SocketException)
                {
                    // Same teardown as the other failure paths: close, remove under the lock, and
                    // post a false event only if the client was registered.
                    lock (((System.Collections.ICollection)this.clientList).SyncRoot)
                    {
                        clientData.Client.Close();
                        if (this.clientList.Remove(clientData.Guid))
                        {
                            // もし受信側の通信に不備が発覚した場合は即刻に通信を切るようにし、
                            // クライアントリストからクライアントデータを消去する。
                            this.threadContext.Post(x =>
                            {
                                this.OnClientAuthenticationEventHandler(new ClientEventArgs(
                                    new ClientData(clientData.Guid, clientData.Name, false)));
                            }, null);
                        }
                    }
                    return;
                }
            }
        }

        #endregion
    }
}
