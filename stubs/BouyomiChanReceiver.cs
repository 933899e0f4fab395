// Stand-in for the speech program that BouyomiChan sends to. For each connection it decodes one
// talk packet as BouyomiChan.AddTalkTask writes it (Int16 command, speed, tone, volume and voice;
// a byte code: 0 UTF-8, 1 Unicode, 2 Shift-JIS; an Int32 length; the message bytes) and prints its
// fields and text as one line. It speaks nothing.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanriVio.Stubs
{
    internal static class BouyomiChanReceiver
    {
        public static void Run(int port)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Console.WriteLine("speech program listening on port {0}", port);

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new BinaryReader(client.GetStream()))
                {
                    try
                    {
                        short command = reader.ReadInt16();
                        short speed = reader.ReadInt16();
                        short tone = reader.ReadInt16();
                        short volume = reader.ReadInt16();
                        short voice = reader.ReadInt16();
                        byte code = reader.ReadByte();
                        byte[] message = reader.ReadBytes(reader.ReadInt32());
                        Encoding encoding = code == 1 ? Encoding.Unicode
                            : code == 2 ? Encoding.GetEncoding(932) : Encoding.UTF8;
                        Console.WriteLine("command {0} speed {1} tone {2} volume {3} voice {4} code {5}: {6}",
                            command, speed, tone, volume, voice, code, encoding.GetString(message));
                    }
                    catch (EndOfStreamException)
                    {
                        Console.WriteLine("a packet ended early");
                    }
                }
            }
        }
    }
}
