using RTCP.Networking;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// the debug log test makes debug.debug and takes Console.Error, which the other tests' logging would write to
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RTCP.Tests
{
    static class Loopback
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // the server listens on its own thread after RunAsync, so the first connect may come too early
        public static TcpClient Connect(int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(50);
                }
            }
        }

        // connects one more client and waits until the server's OnNewClientConnected has added it to connected
        public static TcpClient Connect<TClient>(int port, List<TClient> connected)
        {
            int before = connected.Count;
            var tcp = Connect(port);
            WaitUntil(() => connected.Count == before + 1);
            return tcp;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > 5000)
                    throw new TimeoutException();
                Thread.Sleep(10);
            }
        }

        public static BufferedPacket Text(string text) => new BufferedPacket(Encoding.UTF8.GetBytes(text));

        public static string Text(BufferedPacket packet) => Encoding.UTF8.GetString(packet.Data);

        // what AsyncSocketWrapper.Send puts on the wire for a packet
        public static byte[] Frame(BufferedPacket packet)
        {
            byte[] data = packet.Wrap().Data;
            return BitConverter.GetBytes(data.Length).Concat(data).ToArray();
        }

        public static BufferedPacket Read(TcpClient tcp)
        {
            var stream = tcp.GetStream();
            stream.ReadTimeout = 5000;
            byte[] data = ReadExactly(stream, BitConverter.ToInt32(ReadExactly(stream, 4), 0));
            return new BufferedPacket(data).Unwrap();
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(data, read, count - read);
                if (n == 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return data;
        }
    }
}
