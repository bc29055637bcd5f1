/*
 * Tests the Steam side. The relay DedicatedServer forwards each incoming packet to every connected
 * client, including the sender, and passes each sender and receiver pair through
 * InterceptTrafficHook, which can drop or replace that copy. The Steam Server looks up a client's
 * socket by remote IP address and forgets it on RemoveClient. SendFinal still delivers its packet
 * and then closes the connection.
 */
using RTCP.Networking;
using RTCP.Steam.Networking;
using RTCP.Steam.Networking.Signals;
using Steamworks;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Xunit;
using static RTCP.Tests.Loopback;

namespace RTCP.Tests
{
    public class SteamTests
    {
        static readonly CSteamID Id = new CSteamID(76561198000000002);

        [Fact]
        public void RelaySendsToEveryClientThroughTheHook()
        {
            int port = FreePort();
            var connected = new List<Client>();
            // No RunAsync is called: the relay accepts connections once constructed.
            var relay = new DedicatedServer<Client>(IPAddress.Loopback, port);
            relay.OnNewClientConnected += (s, args) => { lock (connected) connected.Add(args.GetClient()); };
            try
            {
                using (var a = Connect(port, connected))
                using (var b = Connect(port, connected))
                using (var c = Connect(port, connected))
                {
                    // The hook gets the packet by ref. Returning false skips that receiver, and
                    // assigning packet changes only what that receiver gets.
                    relay.InterceptTrafficHook = (Client sender, Client receiver, ref BufferedPacket packet) =>
                    {
                        // Copies from A to B are dropped, so B's next read below is its own
                        // message rather than A's.
                        if (sender == connected[0] && receiver == connected[1])
                            return false;
                        if (receiver == connected[2])
                            packet = new Packet(Id, EP2PSend.Reliable, Encoding.UTF8.GetBytes("changed"), 0);
                        return true;
                    };

                    a.Client.Send(Frame(new AcceptClientSignal(Id, "ticket", EP2PSend.Reliable, Encoding.UTF8.GetBytes("hello"), 0)));
                    // A gets its own signal back with its concrete type, ticket and data intact.
                    var echo = Assert.IsType<AcceptClientSignal>(Read(a));
                    Assert.Equal("ticket", echo.authTicket);
                    Assert.Equal("hello", Text(echo));
                    // C gets the replacement packet instead of the signal.
                    Assert.Equal("changed", Text(Read(c)));

                    // For B's message the hook drops nothing, and B's own copy is unchanged.
                    b.Client.Send(Frame(new DisconnectClientSignal(Id, EP2PSend.Reliable, Encoding.UTF8.GetBytes("from b"), 0)));
                    Assert.Equal("from b", Text(Read(b)));
                }
            }
            finally
            {
                relay.Stop();
            }
        }

        [Fact]
        public void SteamServerFindsAndDropsClientsAndSendFinalCloses()
        {
            int port = FreePort();
            Client client = null;
            var server = new RTCP.Steam.Networking.Server<Client>(IPAddress.Loopback, port);
            server.OnNewClientConnected += (s, args) => client = args.GetClient();
            server.RunAsync();
            try
            {
                using (var tcp = Connect(port))
                {
                    WaitUntil(() => client != null);
                    // With a single loopback client, looking up by the remote IP address finds
                    // that client's socket.
                    Assert.Same(client.GetSocket(), server.GetSocket(IPAddress.Loopback));
                    server.RemoveClient(client);
                    Assert.Null(server.GetSocket(IPAddress.Loopback));

                    // The client was already removed from the server, yet SendFinal still reaches
                    // the peer with its id and channel 2, then closes the connection.
                    client.SendFinal(new Packet(Id, EP2PSend.Reliable, Encoding.UTF8.GetBytes("bye"), 2));
                    var bye = Assert.IsType<Packet>(Read(tcp));
                    Assert.Equal(Id, bye.steamIDRemote);
                    Assert.Equal(2, bye.nChannel);
                    Assert.Equal("bye", Text(bye));
                    // A read of 0 bytes means the connection was closed after "bye".
                    Assert.Equal(0, tcp.GetStream().Read(new byte[1], 0, 1));
                    Assert.Equal(ConnectionState.Closed, client.state);
                    Assert.False(client.IsAccepted);
                }
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
