/*
 * Checks that packets and signals survive Wrap and Unwrap as their own concrete types, with all
 * their fields. It checks that Unwrap rejects serialized data that is not a packet, that
 * RTCPDebugLogger writes to Console.Error only while a debug.debug file exists in the working
 * directory, and that the Odin binder maps type names to this assembly's types and back.
 */
using RTCP.Networking;
using RTCP.Steam.Networking;
using RTCP.Steam.Networking.Signals;
using RTCP.Utils;
using Steamworks;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace RTCP.Tests
{
    public class PacketTests
    {
        static readonly CSteamID Id = new CSteamID(76561198000000001);

        [Fact]
        public void SignalsComeBackAsThemselvesWithTheirFields()
        {
            var accept = new AcceptClientSignal(Id, "ticket", EP2PSend.Reliable, new byte[] { 1, 2, 3 }, 4) { clientmods = "modA" };
            // Wrap serializes the signal into a BufferedPacket, and Unwrap must rebuild an
            // AcceptClientSignal rather than a plain packet.
            var acceptBack = Assert.IsType<AcceptClientSignal>(accept.Wrap().Unwrap());
            Assert.Equal(Id, acceptBack.steamIDRemote);
            Assert.Equal(EP2PSend.Reliable, acceptBack.eP2PSendType);
            Assert.Equal(4, acceptBack.nChannel);
            Assert.Equal(new byte[] { 1, 2, 3 }, acceptBack.Data);
            Assert.Equal("ticket", acceptBack.authTicket);
            Assert.Equal("modA", acceptBack.clientmods);

            var files = new Dictionary<string, byte[]> { { "plugin.dll", new byte[] { 9, 8 } } };
            var info = new PluginInfoSignal(Id, "plugin", "load", files, EP2PSend.Unreliable, new byte[] { 5 }, 1);
            var infoBack = Assert.IsType<PluginInfoSignal>(info.Wrap().Unwrap());
            Assert.Equal("plugin", infoBack.name);
            Assert.Equal("load", infoBack.command);
            // The dictionary of file bytes must come back keyed by the same name.
            Assert.Equal(new byte[] { 9, 8 }, infoBack.files["plugin.dll"]);

            // bytes from a peer may name any serializable type: only packets and what they hold are made
            var other = new MemoryStream();
            // The stream is a valid BinaryFormatter graph of an ArrayList, so only a type check
            // can reject it, and Unwrap must throw SerializationException.
            new BinaryFormatter().Serialize(other, new System.Collections.ArrayList { "not a packet" });
            Assert.Throws<SerializationException>(() => new BufferedPacket(other.ToArray()).Unwrap());
        }

        [Fact]
        public void DebugLogWritesOnlyWhileTheDebugFileExists()
        {
            var error = new StringWriter();
            var console = System.Console.Error;
            // Console.Error is swapped for a StringWriter so the logger's output can be compared;
            // it is restored in the outer finally.
            System.Console.SetError(error);
            try
            {
                RTCPDebugLogger.Log("before");
                File.WriteAllText("debug.debug", "");
                try
                {
                    RTCPDebugLogger.Log("during");
                }
                finally
                {
                    // The file is deleted in a finally so that a failing Log cannot leave logging
                    // switched on for later tests.
                    File.Delete("debug.debug");
                }
                RTCPDebugLogger.Log("after");
                // Only the "during" call is written, with the "[RTCPCore - Error] " prefix and one
                // newline.
                Assert.Equal("[RTCPCore - Error] during" + System.Environment.NewLine, error.ToString());
            }
            finally
            {
                System.Console.SetError(console);
            }
        }

        [Fact]
        public void OdinBinderResolvesNamesToThisAssemblysTypes()
        {
            var binder = new TwoWayPreMergeToMergedDeserializationBinder();
            Assert.Equal(typeof(PluginInfoSignal), binder.BindToType("RTCP.Steam.Networking.Signals.PluginInfoSignal"));
            Assert.True(binder.ContainsType("RTCP.Networking.BufferedPacket"));
            // A type from outside this assembly, such as System.String, is not known to the
            // binder.
            Assert.False(binder.ContainsType("System.String"));
            Assert.Equal(typeof(PluginInfoSignal), binder.BindToType(binder.BindToName(typeof(PluginInfoSignal))));
            // A closed generic type must round-trip through BindToName and BindToType as well.
            Assert.Equal(typeof(DedicatedServer<Client>), binder.BindToType(binder.BindToName(typeof(DedicatedServer<Client>))));
        }
    }
}
