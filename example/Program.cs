/*
 * Runs a server and a client on one machine and drives one round trip. Each input line goes from
 * the client to the server as a talk task. Once every line has arrived, the server sends one
 * status per received message back to the clients. Handlers on both sides only set or signal wait
 * handles, and Main waits on them in order: server ready, client connected, all lines received,
 * all statuses answered. Each step therefore starts only after the previous one is seen. Any wait
 * that runs out skips the later steps but still stops what was started, and makes the exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LanriVio;
using LanriVio.Services;

namespace LanriVio.Example
{
    /// <summary>
    /// Sends each line, from the arguments or else standard input, from a TcpSocketClient to a
    /// TcpSocketServer on this machine, and answers them with a status each.
    /// </summary>
    internal static class Program
    {
        private const int Port = 50100;

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        private static int Main(string[] args)
        {
            // With no arguments every line of standard input is read until its end. An empty input
            // gives zero lines, so both countdowns start already set and the waits on them return
            // at once.
            List<string> lines = args.Length != 0 ? args.ToList() : ReadLines();

            var ready = new ManualResetEvent(false);
            var connected = new ManualResetEvent(false);
            // Counts one signal per message the server receives and one per status the client
            // receives. With 2 lines, exactly two of each are needed before the matching wait
            // returns.
            var received = new CountdownEvent(lines.Count);
            var answered = new CountdownEvent(lines.Count);
            var clientEnds = new ManualResetEvent(false);
            var serverEnds = new ManualResetEvent(false);
            // Filled by the server's receive handler under its lock, and read only after every
            // line has been counted in, to build the statuses.
            var messages = new List<MessageData>();

            var server = new TcpSocketServer("example server", Port);
            server.Ready += (s, e) => ready.Set();
            server.Ends += (s, e) => serverEnds.Set();
            server.ReceivedMessage += (s, e) =>
            {
                foreach (MessageData message in e.Message)
                {
                    Console.WriteLine("server received #{0} from {1}: {2} (talker {3}, delay {4})",
                        message.No, message.Identifier, message.Message, message.Talker, message.Delay);
                    lock (messages)
                    {
                        messages.Add(message);
                    }

                    received.Signal();
                }
            };

            var client = new TcpSocketClient("example client", "localhost", Port);
            client.Connected += (s, e) => connected.Set();
            client.Ends += (s, e) => clientEnds.Set();
            client.ReceivedStatus += (s, e) =>
            {
                foreach (StatusData status in e.Status)
                {
                    Console.WriteLine("client received status update #{0}: talker {1}, ready {2}",
                        status.No, status.Talker, status.ReadyTalk);
                    answered.Signal();
                }
            };

            server.SocketStart();
            bool done = ready.WaitOne(Timeout);
            if (done)
            {
                client.Start();
                done = connected.WaitOne(Timeout);
                if (done)
                {
                    foreach (string line in lines)
                    {
                        // Every line is sent with no talker, a delay of 0 and the same identifier,
                        // and the server prints these fields back.
                        client.AddTalkTask(line, TalkType.None, 0, "example");
                    }

                    done = received.Wait(Timeout);
                    if (done)
                    {
                        // Builds one status per received message, keeping its number and talker
                        // and marking it ready, and sends them to the connected clients so the
                        // client's countdown can reach zero.
                        server.NotifyStatus(messages.Select(m => new StatusData(m.No, m.Talker, true)).ToArray());
                        done = answered.Wait(Timeout);
                    }

                    // Stopping runs whether or not the later waits finished. The waits for the
                    // Ends events are limited by the timeout, and their result does not change the
                    // exit code.
                    client.Stop();
                    clientEnds.WaitOne(Timeout);
                }

                server.SocketStop();
                serverEnds.WaitOne(Timeout);
            }

            if (!done)
            {
                Console.Error.WriteLine("timed out");
            }

            // Returns 0 only when every awaited step finished within the timeout.
            return done ? 0 : 1;
        }

        private static List<string> ReadLines()
        {
            var lines = new List<string>();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }

            return lines;
        }
    }
}
