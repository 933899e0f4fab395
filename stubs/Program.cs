// Starts one of the TCP stand-ins: "remote [port]" (the remote reading server, port 10300 by
// default) or "bouyomichan [port]" (the speech program, port 50001 by default).
using System;
using System.Text;

namespace LanriVio.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            string mode = args.Length > 0 ? args[0] : string.Empty;
            switch (mode)
            {
                case "remote":
                    RemoteReadingServer.Run(args.Length > 1 ? int.Parse(args[1]) : 10300);
                    return 0;
                case "bouyomichan":
                    BouyomiChanReceiver.Run(args.Length > 1 ? int.Parse(args[1]) : 50001);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: LanriVio.Stubs.exe remote|bouyomichan [port]");
                    return 2;
            }
        }
    }
}
