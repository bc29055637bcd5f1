using System;
using System.Reflection;
using Sirenix.Serialization;

namespace RTCP.Utils
{
    sealed class AllowAllAssemblyVersionsDeserializationBinderAA : System.Runtime.Serialization.SerializationBinder
    {

        public override Type BindToType(string assemblyName, string typeName)
        {
            string exeAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;

            return System.Type.GetType(String.Format("{0}, {1}", typeName, exeAssembly));
        }
    }
    sealed class TwoWayPreMergeToMergedDeserializationBinder : TwoWaySerializationBinder
    {


        public override string BindToName(Type type, DebugContext debugContext = null)
        {
            return type.Name;
        }

        public override Type BindToType(string typeName, DebugContext debugContext = null)
        {
            string exeAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;

            return System.Type.GetType(String.Format("{0}, {1}", typeName, exeAssembly));
        }

        public override bool ContainsType(string typeName)
        {
            string exeAssembly = System.Reflection.Assembly.GetExecutingAssembly().FullName;

            return System.Type.GetType(String.Format("{0}, {1}", typeName, exeAssembly))!=null;
        }
    }
}
