/*
 * A packet whose Steam peer ID, send type and channel travel with its data, because Wrap
 * serializes these fields together with the stream.
 */
using RTCP.Networking;
using Steamworks;
using System;

namespace RTCP.Steam.Networking
{
    [System.Serializable]
    public class Packet: BufferedPacket
    {
        public CSteamID steamIDRemote;
        public EP2PSend eP2PSendType;
        public int nChannel;

        public Packet()
        {

        }

        public Packet(CSteamID steamIDRemote, EP2PSend eP2PSendType, byte[] data, int nChannel)
            : base(data)
        {
            this.steamIDRemote = steamIDRemote;
            this.eP2PSendType = eP2PSendType;
            this.nChannel = nChannel;
        }
    }
}
