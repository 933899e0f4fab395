/*
 * Tests the TCP server and client over loopback. Every test gets its own instance, so a fresh
 * server on a free port is started in the constructor and stopped in Dispose. Server and client
 * events become strings or data objects queued in blocking collections. Next takes each one with a
 * timeout, so a missing or out-of-order event fails the test instead of hanging it. Some tests
 * reach private sockets by reflection to break one side of a connection. A Relay between client
 * and server splits the client's data and hides the end of the server's sending, to test partial
 * frames and failed sends.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanriVio.Services;
using Xunit;

namespace LanriVio.Tests
{
    public sealed class TcpSocketTests : IDisposable
    {
        /// <summary>
        /// The limit for every wait, shared with the other test classes.
        /// </summary>
        internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private readonly int port = FreePort();
        private readonly TcpSocketServer server;
        private readonly BlockingCollection<string> serverEvents = new BlockingCollection<string>();
        private readonly BlockingCollection<ClientData> authentications = new BlockingCollection<ClientData>();
        private readonly BlockingCollection<MessageData> messages = new BlockingCollection<MessageData>();

        public TcpSocketTests()
        {
            this.server = new TcpSocketServer("server", this.port);
            this.server.Starts += (s, e) => this.serverEvents.Add("Starts");
            this.server.Ready += (s, e) => this.serverEvents.Add("Ready");
            this.server.Unready += (s, e) => this.serverEvents.Add("Unready");
            this.server.Ends += (s, e) => this.serverEvents.Add("Ends");
            this.server.ClientAuthentication += (s, e) => this.authentications.Add(e.ClientData);
            this.server.ReceivedMessage += (s, e) => Array.ForEach(e.Message, this.messages.Add);

            // The constructor blocks until Ready, so each test starts with a listening server.
            this.server.SocketStart();
            Assert.Equal("Starts", Next(this.serverEvents));
            Assert.Equal("Ready", Next(this.serverEvents));
        }

        public void Dispose()
        {
            // Skipped when a test already stopped the server or it never became ready. Otherwise
            // events are drained until Ends, so stopping has finished before the instance is
            // dropped.
            if (this.server.IsReady)
            {
                this.server.SocketStop();
                while (Next(this.serverEvents) != "Ends")
                {
                }
            }
        }

        internal static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released for the
            // test to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static T Next<T>(BlockingCollection<T> events)
        {
            T item;
            // A failed take fails the assertion with this message instead of returning a default
            // value.
            Assert.True(events.TryTake(out item, Timeout), "timed out waiting for an event");
            return item;
        }

        /// <summary>
        /// Wraps one client and records each event by name, and each status array it receives, in
        /// the order they are raised.
        /// </summary>
        private sealed class Client
        {
            public readonly TcpSocketClient Socket;
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public readonly BlockingCollection<StatusData[]> Statuses = new BlockingCollection<StatusData[]>();

            public Client(string name, int port)
            {
                this.Socket = new TcpSocketClient(name, "localhost", port);
                this.Socket.Starts += (s, e) => this.Events.Add("Starts");
                this.Socket.Connected += (s, e) => this.Events.Add("Connected");
                this.Socket.Disconnected += (s, e) => this.Events.Add("Disconnected");
                this.Socket.Ends += (s, e) => this.Events.Add("Ends");
                this.Socket.ReceivedStatus += (s, e) => this.Statuses.Add(e.Status);
            }
        }

        /// <summary>
        /// Relays one connection to the server: the server's bytes pass whole, the client's arrive in
        /// two parts a moment apart, as a TCP segment that is split on its way does. When one side
        /// stops sending, the other is not told.
        /// </summary>
        private sealed class Relay
        {
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            private TcpClient toClient;
            private TcpClient toServer;

            public Relay(int serverPort)
            {
                this.listener.Start();
                // Port is known as soon as the listener starts, before any connection is accepted,
                // so a client can be pointed at it right away.
                this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
                Task.Run(() =>
                {
                    this.toClient = this.listener.AcceptTcpClient();
                    this.toServer = new TcpClient("localhost", serverPort);
                    // The server-to-client direction is copied in the background and not awaited.
                    // When the server stops sending, the copy ends without closing the client
                    // side.
                    this.toServer.GetStream().CopyToAsync(this.toClient.GetStream());
                    Stream from = this.toClient.GetStream(), to = this.toServer.GetStream();
                    var buffer = new byte[4096];
                    int length;
                    // For example, a read of 9 bytes is written as 4 bytes, then after 100 ms the
                    // other 5, while a read of 1 byte writes 0 and then 1. The loop ends when the
                    // client stops sending, without shutting the server side.
                    while ((length = from.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        to.Write(buffer, 0, length / 2);
                        Thread.Sleep(100);
                        to.Write(buffer, length / 2, length - length / 2);
                    }
                });
            }

            public int Port { get; private set; }

            /// <summary>Resets the connection to the client, and closes the one to the server.</summary>
            public void Reset()
            {
                // A linger time of zero makes the close abort the connection with a reset instead
                // of a graceful close, so the client sees an error rather than an end of data.
                this.toClient.Client.LingerState = new LingerOption(true, 0);
                this.toClient.Client.Close();
                this.toServer.Close();
                this.listener.Stop();
            }
        }

        private static Socket SocketOf(TcpSocketClient client)
        {
            // Reads the private field named client, so renaming that field breaks every test that
            // uses this.
            return (Socket)typeof(TcpSocketClient).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
        }

        private Socket ServerSocketOf(Guid guid)
        {
            // Looks up the server's private clientList by client Guid and takes the Client
            // property of the stored state.
            var clients = (IDictionary)typeof(TcpSocketServer).GetField("clientList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.server);
            object state = clients[guid];
            return (Socket)state.GetType().GetProperty("Client").GetValue(state);
        }

        private Client Connect(string name)
        {
            return this.Connect(name, this.port);
        }

        private Client Connect(string name, int port)
        {
            var client = new Client(name, port);
            // Waits for Starts and then Connected, so the returned client is already connected.
            client.Socket.Start();
            Assert.Equal("Starts", Next(client.Events));
            Assert.Equal("Connected", Next(client.Events));
            return client;
        }

        [Fact]
        public void ClientConnectsSendsTalkTasksAndIsDisconnectedWhenTheServerStops()
        {
            Client client = this.Connect("alice");
            Assert.True(client.Socket.IsReady);

            ClientData data = Next(this.authentications);
            Assert.Equal("alice", data.Name);
            Assert.NotEqual(Guid.Empty, data.Guid);
            Assert.True(data.Connected);

            client.Socket.AddTalkTask("こんにちは", TalkType.Akane, 300, "greeting");
            client.Socket.AddTalkTask("world", TalkType.Aoi, 0);
            // The two messages may be raised in either order, so they are sorted by No before
            // comparing.
            MessageData[] received = new[] { Next(this.messages), Next(this.messages) }.OrderBy(m => m.No).ToArray();
            // The overload without an identifier leaves Identifier null.
            Assert.Equal(
                new object[] { "こんにちは", TalkType.Akane, 300, "greeting", "world", TalkType.Aoi, 0, null },
                received.SelectMany(m => new object[] { m.Message, m.Talker, m.Delay, m.Identifier }).ToArray());
            Assert.True(received[0].No < received[1].No);

            this.server.SocketStop();
            // Stopping raises Unready before Ends on the server, and the connected client then
            // sees Disconnected and Ends.
            Assert.Equal("Unready", Next(this.serverEvents));
            Assert.Equal("Ends", Next(this.serverEvents));
            Assert.Equal("Disconnected", Next(client.Events));
            Assert.Equal("Ends", Next(client.Events));
        }

        [Fact]
        public void StoppedClientIsReportedGoneWhileTheServerRuns()
        {
            Client client = this.Connect("bob");
            ClientData connected = Next(this.authentications);

            client.Socket.Stop();
            Assert.Equal("Disconnected", Next(client.Events));
            Assert.Equal("Ends", Next(client.Events));

            // The client's stop raises ClientAuthentication a second time, for the same Guid and
            // name but with Connected false.
            ClientData left = Next(this.authentications);
            Assert.Equal(connected.Guid, left.Guid);
            Assert.Equal("bob", left.Name);
            Assert.False(left.Connected);
        }

        [Fact]
        public void StatusAnsweringALineSentFromConnectedReachesTheClient()
        {
            // Added alongside the constructor's handler, this answers every received message with
            // a status for its talker, sent to all clients.
            this.server.ReceivedMessage += (s, e) => this.server.NotifyStatus(new[] { new StatusData(0, e.Message[0].Talker, true) });
            for (int i = 0; i < 20; i++)
            {
                var client = new Client("eager" + i, this.port);
                // The talk is sent from inside the Connected handler, as early as the client
                // allows. Repeating this with twenty new clients makes a timing-dependent loss
                // more likely to show.
                client.Socket.Connected += (s, e) => client.Socket.AddTalkTask("hello", TalkType.Zunko, 0);
                client.Socket.Start();
                // Each client must get its answer within the timeout. The clients are left running
                // and end when the server stops.
                Assert.Equal(TalkType.Zunko, Next(client.Statuses).Single().Talker);
            }
        }

        [Fact]
        public void ClientsStartedTogetherConnectAndStatusGoesToTheClientNamed()
        {
            // Both clients start before either is awaited, so their connections overlap.
            var first = new Client("first", this.port);
            var second = new Client("second", this.port);
            first.Socket.Start();
            second.Socket.Start();
            foreach (Client client in new[] { first, second })
            {
                Assert.Equal("Starts", Next(client.Events));
                Assert.Equal("Connected", Next(client.Events));
            }

            // The order of authentications is not fixed, so the clients are found by name.
            ClientData[] known = { Next(this.authentications), Next(this.authentications) };
            Guid firstGuid = known.Single(c => c.Name == "first").Guid;
            Assert.Contains(known, c => c.Name == "second" && c.Connected);

            // Sent only to the first client. The No of 0 given in each status is replaced: both
            // arrive numbered 1, and the check expects Ai before Aoi, the reverse of the order
            // sent.
            this.server.NotifyStatus(firstGuid, new[] { new StatusData(0, TalkType.Aoi, false), new StatusData(0, TalkType.Ai, true) });
            StatusData[] status = Next(first.Statuses);
            Assert.Equal(
                new object[] { TalkType.Ai, true, 1UL, TalkType.Aoi, false, 1UL },
                status.SelectMany(s => new object[] { s.Talker, s.ReadyTalk, s.No }).ToArray());

            // Without a Guid the status goes to every client, and both get No 2. The number
            // therefore counts notifications across the server, not per client.
            this.server.NotifyStatus(new[] { new StatusData(0, TalkType.Yukari, true) });
            Assert.Equal(2UL, Next(first.Statuses).Single().No);
            StatusData broadcast = Next(second.Statuses).Single();
            Assert.Equal(2UL, broadcast.No);
            Assert.Equal(TalkType.Yukari, broadcast.Talker);
        }

        [Fact]
        public void MalformedFramesAndARepeatedCertificationAreSkipped()
        {
            Client client = this.Connect("erin");
            Guid guid = Next(this.authentications).Guid;
            // Two pieces split by zero bytes: the first is not base64, and the second is base64
            // but no valid message.
            byte[] malformed = Encoding.ASCII.GetBytes("not base64!\0AAAA\0");

            // Written straight to the client's socket, bypassing its framing, so the server
            // receives the raw bytes as frames.
            SocketOf(client.Socket).Send(malformed);
            // Calls the private sender to repeat the certification with an empty payload, which
            // must not produce a second authentication.
            typeof(TcpSocketClient).GetMethod("SendClientToServer", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(client.Socket, new object[] { EventType.Certification, new byte[0] });
            client.Socket.AddTalkTask("still heard", TalkType.Ai, 0);
            // A later talk still arrives, so the bad frames and the repeated certification were
            // skipped without dropping the connection.
            Assert.Equal("still heard", Next(this.messages).Message);

            // The same bytes go the other way, written to the server's socket for this client.
            this.ServerSocketOf(guid).Send(malformed);
            this.server.NotifyStatus(new[] { new StatusData(0, TalkType.Ai, true) });
            Assert.Equal(TalkType.Ai, Next(client.Statuses).Single().Talker);
            Assert.Empty(this.authentications);
        }

        [Fact]
        public void SendsThatFailStopTheClientAndLeaveTheServerSendingToOthers()
        {
            // The first client goes through a Relay, so when the server stops sending to it, the
            // client is not told and stays connected.
            Client first = this.Connect("frank", new Relay(this.port).Port);
            Guid firstGuid = Next(this.authentications).Guid;
            Client second = this.Connect("grace");
            Next(this.authentications);

            // After this, the server's sends to the first client fail.
            this.ServerSocketOf(firstGuid).Shutdown(SocketShutdown.Send);
            for (ulong no = 1; no <= 2; no++)
            {
                // Each notification still reaches the second client, numbered 1 and then 2, so one
                // failing client does not stop sending to the others.
                this.server.NotifyStatus(new[] { new StatusData(0, TalkType.Aoi, true) });
                Assert.Equal(no, Next(second.Statuses).Single().No);
            }

            // The client can no longer send, so this talk fails, and the failure ends the client
            // with Disconnected and then Ends.
            SocketOf(first.Socket).Shutdown(SocketShutdown.Send);
            first.Socket.AddTalkTask("lost", TalkType.Aoi, 0);
            Assert.Equal("Disconnected", Next(first.Events));
            Assert.Equal("Ends", Next(first.Events));
        }

        [Fact]
        public void ClientWhoseDataArrivesSplitConnectsAndIsStoppedWhenReset()
        {
            var relay = new Relay(this.port);
            Client client = this.Connect("heidi", relay.Port);
            Assert.Equal("heidi", Next(this.authentications).Name);
            // The relay splits every write of the client, so the server has to join partial frames
            // to read both the certification and the talk.
            client.Socket.AddTalkTask("in two parts", TalkType.Ai, 0);
            Assert.Equal("in two parts", Next(this.messages).Message);

            // The reset reaches the client directly, and the client stops on its own.
            relay.Reset();
            Assert.Equal("Disconnected", Next(client.Events));
            Assert.Equal("Ends", Next(client.Events));
        }

        [Fact]
        public void ServerOnAPortInUseEndsAndCanBeStartedAgain()
        {
            var events = new BlockingCollection<string>();
            // Uses the same port as the running server, so binding fails.
            var second = new TcpSocketServer("second", this.port);
            second.Starts += (s, e) => events.Add("Starts");
            second.Ready += (s, e) => events.Add("Ready");
            second.Ends += (s, e) => events.Add("Ends");
            for (int i = 0; i < 2; i++)
            {
                // Each start raises Starts and then Ends, with no Ready, and a second start after
                // the failure behaves the same.
                second.SocketStart();
                Assert.Equal("Starts", Next(events));
                Assert.Equal("Ends", Next(events));
            }

            Assert.False(second.IsReady);
        }
    }
}
