/*
 * Starts listening as soon as it is constructed and relays every received packet to all connected
 * clients, the sender included. For each recipient, SendToAll deep-clones the packet and passes
 * the copy by reference to InterceptTrafficHook. The hook may change or replace that copy and
 * returns whether to send it. The default hook sends everything unchanged.
 */
using RTCP.Networking.Events;

namespace RTCP.Networking
{
    internal class DedicatedServer<T> : Server<T> where T : BaseClient, new()
    {
        public delegate bool InterceptTraffic(T sender, T receiver, ref BufferedPacket packet);
        public InterceptTraffic InterceptTrafficHook = (T s, T r, ref BufferedPacket p) => true;

        public DedicatedServer(System.Net.IPAddress listenIP, int port) : base(listenIP, port)
        {
            try
            {
                OnPacketReceived += (sender, args) =>
                {
                    try
                    {
                        SendToAll(GetClient(args.socket), args.packet);
                    }
                    catch (System.Exception ex) { RTCPDebugLogger.Log(ex); }
                };
            }
            catch (System.Exception ex) { RTCPDebugLogger.Log(ex); }
            RunAsync();
        }

        public new void SendToAll(T sender, BufferedPacket packet)
        {
            try
            {
                foreach (var client in clients.Values)
                {
                    // Cloning per recipient keeps a hook's change for one client from reaching the
                    // others.
                    var dedPacket = packet.CloneDeep();
                    if ((InterceptTrafficHook?.Invoke(sender, client, ref dedPacket)).Value)
                    {
                        SendTo(client, dedPacket);
                    }
                }
            }
            catch (System.Exception ex) { RTCPDebugLogger.Log(ex); }
        }
    }
}
