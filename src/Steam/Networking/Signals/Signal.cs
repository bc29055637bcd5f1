/*
 * The common base of the signal types, which adds nothing to Packet beyond its own type.
 */
using Steamworks;

namespace RTCP.Steam.Networking.Signals
{
    [System.Serializable]
    public class Signal : Packet
    {
        public Signal(CSteamID steamIDRemote, EP2PSend eP2PSendType, byte[] data, int nChannel) : base(steamIDRemote, eP2PSendType, data, nChannel)
        {
        }
    }
}
