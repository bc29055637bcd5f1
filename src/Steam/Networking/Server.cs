using RTCP.Networking;
using System;
using System.Linq;
using System.Net;

namespace RTCP.Steam.Networking
{
    public class Server<TClient> : RTCP.Networking.Server<TClient> where TClient : Client, new()
    {
        public Server(IPAddress listenIP, int port) : base(listenIP, port)
        {
        }

        public AsyncSocketWrapper GetSocket(IPAddress iPAddress)
        {
            try
            {
                var query = clients.Where(kvp => ((IPEndPoint)kvp.Key.Raw.RemoteEndPoint).Address.Equals(iPAddress));
                if (!query.Any())
                    return null;
                var curItem = query.First();
                return curItem.Key;
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }

            return null;
        }

        public override void RemoveClient(TClient client)
        {
            try
            {
                if (client == null)
                    return;
                AsyncSocketWrapper awsc = client.GetSocket();
                if (awsc != null)
                {
                    clients.TryRemove(awsc, out var removedClient);
                }
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }
    }
}
