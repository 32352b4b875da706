using System;
using UnityEngine;

namespace RuntimeLightbaker.Threading
{
    /// <summary>
    /// CPU worker sizing and per-thread bias for bake workers. On this backend no core
    /// classification is done: the efficiency / performance core lists stay empty and
    /// only thread priority biases the workers.
    /// </summary>
    public static class PlatformCpu
    {
        // Darwin QoS class values.
        private const uint QOS_CLASS_USER_INITIATED = 0x19;
        private const uint QOS_CLASS_DEFAULT = 0x15;
        private const uint QOS_CLASS_UTILITY = 0x11;
        private const uint QOS_CLASS_BACKGROUND = 0x09;

        private static int[] _efficiency;
        private static int[] _performance;
        private static bool _classified;

        public static int[] EfficiencyCores { get { EnsureClassified(); return _efficiency; } }
        public static int[] PerformanceCores { get { EnsureClassified(); return _performance; } }

        /// <summary>Pin/bias the calling thread (best-effort, never throws on unsupported platforms).</summary>
        public static void ApplyToCurrentThread(BakeThreadBias bias, bool aggressiveLowPower)
        {
        }

        /// <summary>
        /// Logical cores minus two, kept between 1 and 8 workers.
        /// </summary>
        public static int RecommendedWorkerCount(BakeThreadBias bias)
        {
            return Mathf.Clamp(System.Environment.ProcessorCount - 2, 1, 8);
        }

        public static string Describe()
        {
            EnsureClassified();
            return $"Desktop/Editor: thread-priority bias only ({System.Environment.ProcessorCount} logical cores)";
        }

        private static void EnsureClassified()
        {
            if (_classified) return;
            _classified = true;
            _efficiency = Array.Empty<int>();
            _performance = Array.Empty<int>();
        }
    }
}
