/*
 * Checks that talk requests reach a listening process, which prints each packet's fields as one
 * line, and that a request fails once nothing listens.
 */
using Xunit;

namespace LanriVio.Tests
{
    public class BouyomiChanTests
    {
        [Fact]
        public void TalkPacketsArriveWithTheirFieldsAndFailWithNothingListening()
        {
            int port = TcpSocketTests.FreePort();
            var bouyomi = new BouyomiChan(port);
            using (var speech = new StubProcess("bouyomichan", port))
            {
                Assert.True(bouyomi.AddTalkTask("hello"));
                // The short overload sends command 1, speed, tone and volume -1, voice 1, and a
                // code taken from bCode, here still 0.
                Assert.Equal("command 1 speed -1 tone -1 volume -1 voice 1 code 0: hello", TcpSocketTests.Next(speech.Lines));

                bouyomi.bCode = 1;
                Assert.True(bouyomi.AddTalkTask("ゆっくり"));
                Assert.Equal("command 1 speed -1 tone -1 volume -1 voice 1 code 1: ゆっくり", TcpSocketTests.Next(speech.Lines));

                // The full overload places its arguments, in order, into command, speed, tone,
                // volume, voice and code.
                Assert.True(bouyomi.AddTalkTask(0, 120, 90, 80, 2, 2, "東北ずん子"));
                Assert.Equal("command 0 speed 120 tone 90 volume 80 voice 2 code 2: 東北ずん子", TcpSocketTests.Next(speech.Lines));
            }

            // The process is gone after the using block, so the send fails and false is returned
            // rather than an exception.
            Assert.False(bouyomi.AddTalkTask("nobody listens"));
        }
    }
}
