/*
 * Adapts BakeWorkerPool to IBakeJobScheduler by draining each enumerator to completion on a worker
 * thread and counting jobs until their completion runs during Pump.
 */
using System;
using System.Collections;

namespace RuntimeLightbaker.Threading
{
    /// <summary>
    /// Parallel scheduler backed by <see cref="BakeWorkerPool"/>. Used for every CLR player,
    /// including Mono/IL2CPP iOS. Unsupported platforms receive CoroutineJobScheduler.
    /// </summary>
    public sealed class ThreadPoolJobScheduler : IBakeJobScheduler
    {
        private readonly BakeWorkerPool _pool;
        private readonly bool _ownsPool;
        private int _pending;

        public bool IsParallel => true;
        public string BackendName => $"ThreadPool x{_pool.WorkerCount}";
        public int PendingJobs => _pending;

        public ThreadPoolJobScheduler(BakeWorkerPool pool, bool ownsPool = true)
        {
            _pool = pool ?? throw new ArgumentNullException(nameof(pool));
            _ownsPool = ownsPool;
        }

        public void Schedule(IEnumerator chunkedWork, Action onComplete = null)
        {
            if (chunkedWork == null) return;
            // _pending drops only inside the completion, which runs during Pump. A job whose
            // enumerator throws skips its completion, so the count never returns to zero.
            _pending++;
            _pool.RunAsync(() => { while (chunkedWork.MoveNext()) { } },
                           () => { _pending--; onComplete?.Invoke(); });
        }

        /// <summary>
        /// The frame budget is ignored; every queued completion runs.
        /// </summary>
        public void Pump(float frameBudgetMs) => _pool.PumpCallbacks();

        public void Dispose()
        {
            if (_ownsPool) _pool.Dispose();
        }
    }
}
