/*
 * Connects to a relay over TCP, wraps the socket in an AsyncSocketWrapper and attaches a
 * PrintingClient to it, so each received packet is printed as its sender's id and UTF-8 text. Each
 * line read from standard input is sent as a reliable packet on channel 0, addressed to the Steam
 * id given on the command line. At end of input it waits a second and then disconnects.
 */
using RTCP.Networking;
using RTCP.Networking.Events;
using RTCP.Steam.Networking;
using Steamworks;
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RelayClient
{
    class PrintingClient : Client
    {
        public override void HandlePacketReceived(object sender, ReceivedPacketEventArgs args)
        {
            // Any received packet that is not a Packet makes this cast throw.
            var packet = (Packet)args.packet;
            Console.WriteLine($"{packet.steamIDRemote.steamID}: {Encoding.UTF8.GetString(packet.Data)}");
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            // Bad or missing arguments exit with code 2 before any connection is made.
            if (args.Length < 3 || !int.TryParse(args[1], out int port) || !ulong.TryParse(args[2], out ulong steamId))
            {
                Console.Error.WriteLine("usage: RelayClient <host> <port> <steamId>");
                return 2;
            }
            var tcp = new TcpClient(args[0], port);
            var socket = new AsyncSocketWrapper(tcp.Client);
            var client = new PrintingClient();
            // The client is attached before StartReceive, so no incoming packet can arrive before
            // its handler is hooked up.
            client.AttachSocket(socket);
            socket.StartReceive();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                client.Send(new Packet(new CSteamID(steamId), EP2PSend.Reliable, Encoding.UTF8.GetBytes(line), 0));
            }
            // The pause gives replies to the last lines time to arrive and be printed before
            // Disconnect.
            Thread.Sleep(1000);
            client.Disconnect();
            return 0;
        }
    }
}
