/*
 * Writes to Unity's error log only when a file named debug.debug exists in the current directory;
 * otherwise every call returns without logging.
 */
using System.IO;
using UnityEngine;

namespace RTCP
{
    public static class RTCPDebugLogger
    {
        public static void Log(object o)
        {
            if (!File.Exists("debug.debug"))
                return;
            Debug.LogError("[RTCPCore - Error] " + (o != null ? o.ToString() : null));
        }
    }
}
