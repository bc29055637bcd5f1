// Stand-in for Unity's UnityEngine.Debug (the mod's engine, not served by any registry here):
// only the member RTCP calls.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
