/*
 * RecordingClient records each hook call as a word in a thread-safe queue. Each ServerTests
 * instance starts its own Server<RecordingClient> on a free loopback port. It gathers connected
 * clients and received packet events through the server's events, which fire on server threads.
 * The tests cover routing to one, all or other clients, lookups between clients and sockets,
 * removing and stopping, the hook calls a client gets, and recovery after a packet handler throws.
 * Each test calls RunAsync first and Stop in a finally, so the listener and sockets are released
 * even when an assertion fails.
 */
using RTCP.Networking;
using RTCP.Networking.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;
using static RTCP.Tests.Loopback;

namespace RTCP.Tests
{
    public class RecordingClient : BaseClient
    {
        /// <summary>
        /// A ConcurrentQueue is used because the hooks run on socket threads while the test thread
        /// reads the queue.
        /// </summary>
        public readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        public override void HandlePacketReceived(object sender, ReceivedPacketEventArgs args) => events.Enqueue("received");
        public override void HandlePacketSent(object sender, SentPacketEventArgs args) => events.Enqueue("sent");
        public override void HandleError(object sender, ErrorEventArgs args) => events.Enqueue("error");
        public override void HandleDisconnect(object sender, DisconnectEventArgs args) => events.Enqueue("disconnect");
    }

    public class ServerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own port and server.
        /// </summary>
        readonly int port = FreePort();
        readonly Server<RecordingClient> server;
        readonly List<RecordingClient> connected = new List<RecordingClient>();
        readonly ConcurrentQueue<ReceivedPacketEventArgs> received = new ConcurrentQueue<ReceivedPacketEventArgs>();

        public ServerTests()
        {
            server = new Server<RecordingClient>(IPAddress.Loopback, port);
            // The lock guards the list, since clients are added from the server's thread.
            server.OnNewClientConnected += (s, args) => { lock (connected) connected.Add(args.GetClient()); };
            server.OnPacketReceived += (s, args) => received.Enqueue(args);
        }

        [Fact]
        public void ServerRoutesPacketsAndStopClosesItsClients()
        {
            server.RunAsync();
            try
            {
                using (var a = Connect(port, connected))
                using (var b = Connect(port, connected))
                using (var c = Connect(port, connected))
                {
                    // The indexes match the connect order because Connect<TClient> waits for each
                    // client to be added before opening the next connection.
                    RecordingClient clientA = connected[0], clientB = connected[1], clientC = connected[2];
                    Assert.Same(clientB, server.GetClient(server.GetSocket(clientB)));
                    // GetRawSocket gives the same underlying socket as the wrapper's Raw property.
                    Assert.Same(server.GetSocket(clientB).Raw, server.GetRawSocket(clientB));

                    a.Client.Send(Frame(Text("from a")));
                    WaitUntil(() => received.Count == 1);
                    // The event arguments carry the socket, which maps back to the client that
                    // sent the bytes.
                    Assert.Same(clientA, server.GetClient(received.Single().socket));
                    Assert.Equal("from a", Text(received.Single().packet));

                    server.SendTo(clientB, Text("to b"));
                    Assert.Equal("to b", Text(Read(b)));
                    // SendToAll includes A itself, SendToOthers leaves A out, and each connection
                    // keeps send order: A reads "to all" then "to a", and B reads "to all" then
                    // "to others". C also gets the broadcasts, which are never read.
                    server.SendToAll(clientA, Text("to all"));
                    server.SendToOthers(clientA, Text("to others"));
                    server.SendTo(clientA, Text("to a"));
                    Assert.Equal("to all", Text(Read(a)));
                    Assert.Equal("to a", Text(Read(a)));
                    Assert.Equal("to all", Text(Read(b)));
                    Assert.Equal("to others", Text(Read(b)));

                    // After RemoveClient the server no longer maps C to a socket.
                    server.RemoveClient(clientC);
                    Assert.Null(server.GetSocket(clientC));
                    server.Stop();
                    Assert.True(server.IsStopped);
                    // A read of 0 bytes shows that Stop closed A's connection from the server
                    // side.
                    Assert.Equal(0, a.GetStream().Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                // On success this runs after the in-test Stop, so the test relies on a second Stop
                // being harmless.
                server.Stop();
            }
        }

        [Fact]
        public void ClientHooksGetTheirSocketsEvents()
        {
            server.RunAsync();
            try
            {
                using (var tcp = Connect(port, connected))
                {
                    var client = connected[0];
                    tcp.Client.Send(Frame(Text("ping")));
                    WaitUntil(() => client.events.Contains("received"));
                    server.SendTo(client, Text("pong"));
                    WaitUntil(() => client.events.Contains("sent"));
                    server.Stop();
                    // Stop gives the client both a disconnect and an error, which makes four
                    // events in all.
                    WaitUntil(() => client.events.Count == 4);
                    // The order of disconnect and error is not fixed, so the events are sorted
                    // before they are compared.
                    Assert.Equal(new[] { "disconnect", "error", "received", "sent" }, client.events.OrderBy(e => e));
                }
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ThrowingPacketHandlerStillGetsTheNextPacketOnce()
        {
            var texts = new ConcurrentQueue<string>();
            server.OnPacketReceived += (s, args) =>
            {
                texts.Enqueue(Text(args.packet));
                // Only the first packet makes the handler throw.
                if (texts.Count == 1)
                    throw new InvalidOperationException("handler fails");
            };
            server.RunAsync();
            try
            {
                using (var tcp = Connect(port, connected))
                {
                    // Both frames go out in one send, so they can arrive in a single read. The
                    // throw on "first" must neither lose "second" nor deliver it twice.
                    tcp.Client.Send(Frame(Text("first")).Concat(Frame(Text("second"))).ToArray());
                    WaitUntil(() => texts.Contains("second"));
                    // The pause leaves time for any duplicate delivery to appear before the exact
                    // list is asserted.
                    System.Threading.Thread.Sleep(200);
                    Assert.Equal(new[] { "first", "second" }, texts);
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
