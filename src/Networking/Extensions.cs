/*
 * Connected reflects the socket's last operation, not a live check of the peer.
 */
using System.Net.Sockets;

namespace RTCP.Networking
{
    static class Extensions
    {
        public static bool IsConnected(this Socket socket)
        {
            return socket.Connected;
        }
    }
}
