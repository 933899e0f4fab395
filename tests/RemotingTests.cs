/*
 * Tests the remoting client against a separate listening process that prints one line per
 * connection, talk and disconnection. It also tests the helpers that serialize an exchange to XML
 * or binary streams and that search byte buffers. The client test follows one session in order: a
 * talk before Start fails, Start raises Starts then Connected, each talk is echoed by the server,
 * and Stop raises Disconnected then Ends. The round-trip test reads each stream after three
 * leading bytes, so the offset argument must skip exactly those.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.Serialization;
using LanriVio.Remote;
using Xunit;

#pragma warning disable 618 // Remoting is obsolete, and still shipped.

namespace LanriVio.Tests
{
    public class RemotingTests
    {
        [Fact]
        public void ClientConnectsSendsExchangesAndDisconnects()
        {
            int port = TcpSocketTests.FreePort();
            using (var server = new StubProcess("remote", port))
            {
                var client = new Remoting("carol", "localhost", port);
                var events = new BlockingCollection<string>();
                ConnectionEventArgs connected = null;
                client.Starts += (s, e) => events.Add("Starts");
                client.Connected += (s, e) =>
                {
                    connected = e;
                    events.Add("Connected");
                };
                client.Disconnected += (s, e) => events.Add("Disconnected " + e.IsConnected);
                client.Ends += (s, e) => events.Add("Ends");

                // Before Start there is no connection, so the talk is refused with false.
                Assert.False(client.AddTalkTask("too early", 1, 0));

                client.Start();
                Assert.Equal("Starts", TcpSocketTests.Next(events));
                Assert.Equal("Connected", TcpSocketTests.Next(events));
                Assert.Equal("carol", connected.ClientName);
                Assert.True(connected.IsConnected);
                Assert.True(client.IsAlive);
                // The server echoes the client name with the auth code given in the Connected
                // event arguments, so both sides hold the same code.
                Assert.Equal("carol connected with auth code " + connected.AuthCode, TcpSocketTests.Next(server.Lines));

                // The numeric overload passes talker 3 and delay 200 through unchanged.
                Assert.True(client.AddTalkTask("こんにちは", 3, 200));
                Assert.Equal("carol talker 3 delay 200: こんにちは", TcpSocketTests.Next(server.Lines));
                // The TalkType overload sends the talker as its number, 128 for Aoi, and the
                // markup characters in the text arrive unchanged.
                Assert.True(client.AddTalkTask("<bye> & see you", TalkType.Aoi, 0));
                Assert.Equal("carol talker 128 delay 0: <bye> & see you", TcpSocketTests.Next(server.Lines));

                client.Stop();
                // Disconnected carries IsConnected false, and it comes before Ends.
                Assert.Equal("Disconnected False", TcpSocketTests.Next(events));
                Assert.Equal("Ends", TcpSocketTests.Next(events));
                Assert.Equal("carol disconnected", TcpSocketTests.Next(server.Lines));
            }
        }

        [Fact]
        public void ExchangeRoundTripsThroughXmlAndBinaryFromAnOffset()
        {
            var exchange = new Exchange("dave", 0, 5, 100, "<a & b>");
            MemoryStream[] streams = { Utility.ClassToXmlMemoryStream(exchange), Utility.ClassToBinaryMemoryStream(exchange) };
            for (int i = 0; i < streams.Length; i++)
            {
                var prefixed = new MemoryStream();
                // Three extra bytes go first, so reading from offset 3 must land on the start of
                // the serialized data.
                prefixed.Write(new byte[] { 1, 2, 3 }, 0, 3);
                streams[i].WriteTo(prefixed);
                Exchange copy = i == 0
                    ? Utility.ClassFromXmlMemoryStream<Exchange>(prefixed, 3)
                    : Utility.ClassFromBainaryMemoryStream<Exchange>(prefixed, 3);
                // Command is compared as a short, so both its type and its value must survive each
                // round trip.
                Assert.Equal(
                    new object[] { "dave", (short)0, 5, 100, "<a & b>" },
                    new object[] { copy.ClientName, copy.Command, copy.TalkerNo, copy.Delay, copy.Message });
            }

            // Binary data that holds another type is refused, not made.
            Assert.Throws<SerializationException>(
                () => Utility.ClassFromBainaryMemoryStream<Exchange>(Utility.ClassToBinaryMemoryStream(new Version(1, 2)), 0));
        }

        [Fact]
        public void FindFirstIndexSearchesFromTheOffsetAndBinaryEqualsComparesWholeArrays()
        {
            byte[] buffer = { 1, 0, 0, 2, 0, 0 };
            byte[] terminator = { 0, 0 };
            // With terminator 0,0 in 1,0,0,2,0,0, a search from 0 finds the match at index 1, and
            // a negative offset is searched as if from 0.
            Assert.Equal(1, Utility.FindFirstIndex(buffer, 0, terminator));
            Assert.Equal(1, Utility.FindFirstIndex(buffer, -4, terminator));
            // From 2, and from 4, the match at index 4 is found, including a match that starts
            // exactly at the offset. From 5 only one byte is left, so the result is -1.
            Assert.Equal(4, Utility.FindFirstIndex(buffer, 2, terminator));
            Assert.Equal(4, Utility.FindFirstIndex(buffer, 4, terminator));
            Assert.Equal(-1, Utility.FindFirstIndex(buffer, 5, terminator));
            // The result is also -1 when the pattern never occurs.
            Assert.Equal(-1, Utility.FindFirstIndex(buffer, 0, new byte[] { 2, 2 }));

            Assert.True(Utility.BinaryEquals(new byte[] { 1, 2 }, new byte[] { 1, 2 }));
            Assert.False(Utility.BinaryEquals(new byte[] { 1, 2 }, new byte[] { 1, 3 }));
            // Arrays of different length compare unequal even when one begins with the other.
            Assert.False(Utility.BinaryEquals(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }));
        }
    }
}
