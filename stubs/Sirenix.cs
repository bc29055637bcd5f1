// Stand-in for the Odin serializer's TwoWaySerializationBinder and DebugContext (not served by any registry here):
// only the members RTCP's binder overrides.
using System;

namespace Sirenix.Serialization
{
    public class DebugContext
    {
    }

    public abstract class TwoWaySerializationBinder
    {
        public abstract string BindToName(Type type, DebugContext debugContext = null);

        public abstract Type BindToType(string typeName, DebugContext debugContext = null);

        public abstract bool ContainsType(string typeName);
    }
}
