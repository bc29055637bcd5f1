/*
 * A server for Steam clients that adds lookup of a connection by remote IP address. It removes a
 * client through the socket the client itself holds, instead of scanning the dictionary.
 */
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
                // With several connections from one address, the first one the dictionary yields
                // is returned. An endpoint that can't be read makes the lookup throw, and null is
                // returned.
                var query = clients.Where(kvp => ((IPEndPoint)kvp.Key.Raw.RemoteEndPoint).Address.Equals(iPAddress));
                if (!query.Any())
                    return null;
                return query.First().Key;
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
                AsyncSocketWrapper socket = client.GetSocket();
                if (socket != null)
                {
                    clients.TryRemove(socket, out _);
                }
            }
            catch (Exception ex) { RTCPDebugLogger.Log(ex); }
        }
    }
}
