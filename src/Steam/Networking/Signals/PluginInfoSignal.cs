/*
 * A signal carrying a name, a command string and files stored as byte arrays keyed by string.
 * Dictionary<string, byte[]> and its entry type are on the binder's list, so these fields can pass
 * Unwrap.
 */
using Steamworks;
using System;
using System.Collections.Generic;

namespace RTCP.Steam.Networking.Signals
{
    [System.Serializable]
    public class PluginInfoSignal : Signal
    {
        public string command;
        public string name;

        public Dictionary<string, byte[]> files;


        public PluginInfoSignal(CSteamID steamIDRemote, string name, string command, Dictionary<string, byte[]> files, EP2PSend eP2PSendType, byte[] data, int nChannel) : base(steamIDRemote, eP2PSendType, data, nChannel)
        {
            this.name = name;
            this.command = command;
            this.files = files;
        }
    }
}
