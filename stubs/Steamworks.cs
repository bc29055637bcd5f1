// Stand-in for Steamworks' CSteamID and EP2PSend (Steam's SDK wrapper, not served by any registry here):
// only what RTCP's packets carry.
using System;

namespace Steamworks
{
    [Serializable]
    public struct CSteamID
    {
        public ulong steamID;

        public CSteamID(ulong steamID)
        {
            this.steamID = steamID;
        }
    }

    public enum EP2PSend
    {
        Unreliable,
        Reliable
    }
}
