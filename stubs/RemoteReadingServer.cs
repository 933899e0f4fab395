// Stand-in for the remote reading server that SocketClient and Remoting talk to. It does the
// server's side of their protocol: it reads the client's name (UTF-16), answers with an auth code
// made up for the connection (UTF-16), reads the echo of that code, then reads frames of the auth
// code's bytes, the XML of an Exchange and a UTF-16 "\0", and prints each Exchange as one line.
// It reads nothing aloud.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LanriVio.Remote;

namespace LanriVio.Stubs
{
    internal static class RemoteReadingServer
    {
        private static readonly byte[] Terminator = Encoding.Unicode.GetBytes("\0");

        public static void Run(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Console.WriteLine("remote reading server listening on port {0}", port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                var buffer = new byte[4096];
                int length = stream.Read(buffer, 0, buffer.Length);
                if (length <= 0)
                {
                    return;
                }

                string name = Encoding.Unicode.GetString(buffer, 0, length);
                string authCode = Guid.NewGuid().ToString("N");
                byte[] auth = Encoding.Unicode.GetBytes(authCode);
                stream.Write(auth, 0, auth.Length);
                Console.WriteLine("{0} connected with auth code {1}", name, authCode);

                bool echoed = false;
                var pending = new MemoryStream();
                while (true)
                {
                    length = stream.Read(buffer, 0, buffer.Length);
                    if (length <= 0)
                    {
                        Console.WriteLine("{0} disconnected", name);
                        return;
                    }

                    pending.Write(buffer, 0, length);
                    byte[] data = pending.ToArray();
                    int start = 0;
                    while (data.Length - start >= auth.Length)
                    {
                        // The echo of the code, and every frame after it, begins with the code.
                        if (!Utility.BinaryEquals(data.Skip(start).Take(auth.Length).ToArray(), auth))
                        {
                            Console.WriteLine("{0} refused: the data does not begin with its auth code", name);
                            return;
                        }

                        if (!echoed)
                        {
                            echoed = true;
                            start += auth.Length;
                            continue;
                        }

                        int end = Utility.FindFirstIndex(data, start + auth.Length, Terminator);
                        if (end < 0)
                        {
                            break;
                        }

                        Exchange exchange = Utility.ClassFromXmlMemoryStream<Exchange>(
                            new MemoryStream(data, 0, end), start + auth.Length);
                        Console.WriteLine("{0} talker {1} delay {2}: {3}",
                            exchange.ClientName, exchange.TalkerNo, exchange.Delay, exchange.Message);
                        start = end + Terminator.Length;
                    }

                    pending = new MemoryStream();
                    pending.Write(data, start, data.Length - start);
                }
            }
        }
    }
}
