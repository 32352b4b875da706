using UnityEngine;

namespace RuntimeLightbaker
{
    /// <summary>
    /// Optional diagnostic logging: <see cref="Trace"/> writes only while
    /// <see cref="Verbose"/> is set.
    /// </summary>
    public static class RlbLog
    {
        public static bool Verbose;

        public static void Trace(string message)
        {
            if (Verbose) Debug.Log(message);
        }
    }
}
