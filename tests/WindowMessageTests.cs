/*
 * Checks that the window-message sender delivers queued talks in order, as one line each in the
 * file named by an environment variable. It also checks that a talk with no receiving window is
 * dropped without stopping the sender. Each line holds a number and then the talk as JSON, with
 * keys in alphabetical order and quotes, backslashes and newlines escaped.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LanriVio.Tests
{
    public class WindowMessageTests
    {
        [Fact]
        public void TalksReachTheReceivingWindowInOrderAndDisposeEndsTheSender()
        {
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("USER32_STUB_OUT", output);
            // Names the receiving window class. Clearing it later leaves no window to receive.
            Environment.SetEnvironmentVariable("USER32_STUB_CLASS", "005CB359-49D2-464B-BF3A-B074B862391B");
            var sender = new WindowMessage();
            try
            {
                sender.AddTalkTask(new WindowMessage.TalkData { Message = "こんにちは", Talker = 2, Delay = 300, Identifier = "greeting" });
                sender.AddTalkTask(new WindowMessage.TalkData { Message = "world", Talker = 0, Delay = 0, Identifier = "second" });
                sender.AddTalkTask(new WindowMessage.TalkData { Message = "a \\ b\nc", Talker = 1, Delay = 0, Identifier = "say \"hi\"" });
                string[] expected =
                {
                    "3900 {\"Delay\":300,\"Identifier\":\"greeting\",\"Message\":\"こんにちは\",\"Talker\":2}",
                    "3900 {\"Delay\":0,\"Identifier\":\"second\",\"Message\":\"world\",\"Talker\":0}",
                    "3900 {\"Delay\":0,\"Identifier\":\"say \\\"hi\\\"\",\"Message\":\"a \\\\ b\\u000ac\",\"Talker\":1}",
                };
                var clock = Stopwatch.StartNew();
                // Lines appear after AddTalkTask returns, so the file is polled every 20 ms until
                // three lines are written or the timeout passes.
                while (File.ReadAllLines(output).Length < expected.Length && clock.Elapsed < TcpSocketTests.Timeout)
                {
                    Thread.Sleep(20);
                }

                Assert.Equal(expected, File.ReadAllLines(output));

                // With no receiving window the talk is dropped and the sender goes on.
                Environment.SetEnvironmentVariable("USER32_STUB_CLASS", null);
                sender.AddTalkTask(new WindowMessage.TalkData { Message = "unheard" });
                // Gives the sender time to try the dropped talk before Dispose, after which the
                // file must still hold only the three lines.
                Thread.Sleep(300);
                sender.Dispose();
                Assert.Equal(expected, File.ReadAllLines(output));
                // After Dispose the sender refuses new talks with ObjectDisposedException.
                Assert.Throws<ObjectDisposedException>(() => sender.AddTalkTask(new WindowMessage.TalkData()));
            }
            finally
            {
                // Clears the variables and deletes the file even when an assertion failed.
                Environment.SetEnvironmentVariable("USER32_STUB_OUT", null);
                File.Delete(output);
            }
        }
    }
}
