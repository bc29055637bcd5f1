/*
 * Checks that AsyncSocketWrapper turns a TCP byte stream back into whole packets, each framed as a
 * 4-byte BitConverter length followed by the wrapped data. The stream is tested whether several
 * frames arrive in one read or one frame is split across reads. A negative length must end the
 * connection with both a disconnect and an error, and nothing after it is delivered.
 */
using RTCP.Networking;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static RTCP.Tests.Loopback;

namespace RTCP.Tests
{
    public class TransportTests
    {
        [Fact]
        public void ReceiveRebuildsPacketsJoinedAndSplitAcrossReads()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var tcp = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
            {
                // The accepted socket is the receiving side; the listener is stopped after this
                // one accept.
                var receiver = new AsyncSocketWrapper(listener.AcceptSocket());
                listener.Stop();
                var received = new ConcurrentQueue<BufferedPacket>();
                receiver.OnPacketReceived += (s, args) => received.Enqueue(args.packet);
                var ended = new ConcurrentQueue<string>();
                receiver.OnError += (s, args) => ended.Enqueue("error");
                receiver.OnDisconnect += (s, args) => ended.Enqueue("disconnect");
                receiver.StartReceive();

                var sender = new AsyncSocketWrapper(tcp.Client);
                bool sent = false;
                sender.OnPacketSent += (s, args) => sent = true;
                // Send is given wrapped data only; the wrapper adds the length prefix itself.
                sender.Send(Text("first").Wrap().Data);
                // Waiting for OnPacketSent keeps the wrapper's frame from interleaving with the
                // raw writes below.
                WaitUntil(() => sent);

                var big = new BufferedPacket(Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
                byte[] last = Frame(Text("last"));
                // One write carries two whole frames, one of them 3000 bytes long, plus only the
                // first 2 bytes of the last frame's length prefix.
                tcp.Client.Send(Frame(Text("second")).Concat(Frame(big)).Concat(last.Take(2)).ToArray());
                // The pause lets the receiver read the partial prefix on its own before the rest
                // arrives.
                Thread.Sleep(200);
                tcp.Client.Send(last.Skip(2).ToArray());

                WaitUntil(() => received.Count == 4);
                var packets = received.ToArray();
                Assert.Equal("first", Text(packets[0]));
                Assert.Equal("second", Text(packets[1]));
                Assert.Equal(big.Data, packets[2].Data);
                Assert.Equal("last", Text(packets[3]));

                // after a negative size the stream can't be read on
                tcp.Client.Send(System.BitConverter.GetBytes(-5).Concat(Frame(Text("after"))).ToArray());
                WaitUntil(() => ended.Count == 2);
                Assert.Equal(new[] { "disconnect", "error" }, ended.OrderBy(e => e));
                // "after" followed the negative size, so it is never delivered and the count stays
                // at 4.
                Assert.Equal(4, received.Count);
                // The receiving wrapper is not covered by the using block, so it is closed here.
                receiver.Close();
            }
        }
    }
}
