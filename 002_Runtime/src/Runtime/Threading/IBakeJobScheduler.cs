/*
 * Defines a thread-bias enum and a disposable scheduler. Work arrives as chunked enumerators with
 * an optional completion callback, and Pump advances it within a millisecond budget.
 */
using System;
using System.Collections;

namespace RuntimeLightbaker.Threading
{
    public enum BakeThreadBias
    {
        Efficiency,
        Performance
    }

    public interface IBakeJobScheduler : IDisposable
    {
        bool IsParallel { get; }
        string BackendName { get; }
        int PendingJobs { get; }

        void Schedule(IEnumerator chunkedWork, Action onComplete = null);
        void Pump(float frameBudgetMs);
    }
}
