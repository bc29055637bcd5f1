/*
 * Runs a relay DedicatedServer on every interface at the given port and polls IsRunning every 200
 * ms until it stops. It exits with 1 once the server stops, and with 2 on bad arguments.
 */
using RTCP.Networking;
using RTCP.Steam.Networking;
using System;
using System.Net;
using System.Threading;

namespace RTCP
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: RTCP.exe <port>");
                return 2;
            }
            // The server listens as soon as it is constructed; no RunAsync call is made, as in the
            // relay test.
            var server = new DedicatedServer<Client>(IPAddress.Any, port);
            Console.WriteLine($"RTCP relay listening on port {port}");
            while (server.IsRunning)
            {
                Thread.Sleep(200);
            }
            Console.WriteLine("RTCP relay stopped");
            return 1;
        }
    }
}
