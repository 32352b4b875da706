using UnityEngine;

namespace RuntimeLightbaker.Threading
{
    /// <summary>Create the right CPU scheduler for the active backend.</summary>
    public static class BakeSchedulers
    {
        /// <summary>True on every native CLR target, including IL2CPP iOS.</summary>
        public static bool PlatformSupportsManagedThreads => Application.platform != RuntimePlatform.WebGLPlayer;

        public static IBakeJobScheduler Create(
            BakeThreadBias bias = BakeThreadBias.Efficiency,
            int workerCount = 0,
            bool aggressiveLowPower = false)
        {
            if (!PlatformSupportsManagedThreads)
                return new CoroutineJobScheduler();

            var pool = new BakeWorkerPool(
                workerCount > 0 ? workerCount : PlatformCpu.RecommendedWorkerCount(bias),
                bias, aggressiveLowPower, System.Threading.ThreadPriority.BelowNormal);
            return new ThreadPoolJobScheduler(pool);
        }

        /// <summary>Human-readable one-liner for support logs and capability debugging.</summary>
        public static string DescribeBackend(BakeThreadBias bias = BakeThreadBias.Efficiency)
        {
            if (!PlatformSupportsManagedThreads)
                return $"Coroutine (WebGL — single C# thread). {PlatformCpu.Describe()}";
            return $"ThreadPool x{PlatformCpu.RecommendedWorkerCount(bias)}. {PlatformCpu.Describe()}";
        }
    }
}
