/*
 * A signal that carries an auth ticket string and a client mods string, the latter empty unless it
 * is set after construction.
 */
using Steamworks;
using System;

namespace RTCP.Steam.Networking.Signals
{
    [System.Serializable]
    public class AcceptClientSignal : Signal
    {
        public string authTicket;
        public string clientmods = "";

        public AcceptClientSignal(CSteamID steamIDRemote, string authTicket, EP2PSend eP2PSendType, byte[] data, int nChannel) : base(steamIDRemote, eP2PSendType, data, nChannel)
        {
            this.authTicket = authTicket;
        }
    }
}
