/*
 * Two serialization binders. The first limits BinaryFormatter deserialization, as used by Unwrap,
 * to BufferedPacket and its subclasses plus a fixed list of field types, resolving each name first
 * in the executing assembly and then in the assembly the stream names. The second, a Sirenix
 * TwoWaySerializationBinder, writes a type by its full name without an assembly and resolves names
 * only in the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Sirenix.Serialization;

namespace RTCP.Utils
{
    sealed class AllowAllAssemblyVersionsDeserializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        // besides packets themselves, the only types that a packet's fields hold
        private static readonly Type[] packetFieldTypes = { typeof(System.IO.MemoryStream), typeof(Steamworks.CSteamID), typeof(Steamworks.EP2PSend), typeof(Dictionary<string, byte[]>), typeof(KeyValuePair<string, byte[]>), EqualityComparer<string>.Default.GetType() };

        public override Type BindToType(string assemblyName, string typeName)
        {
            string exeAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;

            // Trying the executing assembly first lets a type resolve even when the stream's
            // assembly name differs, with the stream's own assembly name as the fallback.
            Type type = System.Type.GetType(String.Format("{0}, {1}", typeName, exeAssembly)) ?? System.Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
            // Any other type, or a name that doesn't resolve, throws, which aborts the whole
            // Deserialize call.
            if (type == null || (!typeof(Networking.BufferedPacket).IsAssignableFrom(type) && Array.IndexOf(packetFieldTypes, type) < 0))
                throw new System.Runtime.Serialization.SerializationException("Type not allowed in a packet: " + typeName);
            return type;
        }
    }
    sealed class TwoWayPreMergeToMergedDeserializationBinder : TwoWaySerializationBinder
    {


        public override string BindToName(Type type, DebugContext debugContext = null)
        {
            return type.FullName;
        }

        public override Type BindToType(string typeName, DebugContext debugContext = null)
        {
            string exeAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;

            // Returns null for a name that doesn't resolve in this assembly.
            return System.Type.GetType(String.Format("{0}, {1}", typeName, exeAssembly));
        }

        public override bool ContainsType(string typeName)
        {
            string exeAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;

            return System.Type.GetType(String.Format("{0}, {1}", typeName, exeAssembly))!=null;
        }
    }
}
