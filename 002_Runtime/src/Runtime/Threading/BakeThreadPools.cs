/*
 * Runs actions on a fixed set of dedicated background threads and hands their completion callbacks
 * to whichever thread calls PumpCallbacks. RunAsync adds a job to a blocking queue shared by all
 * workers. A worker runs the job and, only if it returned normally, queues its OnComplete.
 * Completions run only when PumpCallbacks is called.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RuntimeLightbaker.Threading
{
    /// <summary>
    /// Persistent named background bake workers consuming one shared job queue. Completion
    /// callbacks are handed back to the main thread through <see cref="PumpCallbacks"/>; a job
    /// that throws is logged and its completion is skipped.
    /// </summary>
    public sealed class BakeWorkerPool : System.IDisposable
    {
        private readonly BakeThreadBias _bias;
        private readonly bool _aggressiveLowPower;
        public int WorkerCount => _threads.Count;
        private readonly BlockingCollection<BakeWorkerPool.Job> _queue = new BlockingCollection<BakeWorkerPool.Job>();
        private readonly ConcurrentQueue<System.Action> _mainCallbacks = new ConcurrentQueue<System.Action>();
        private readonly List<System.Threading.Thread> _threads = new List<System.Threading.Thread>();
        /// <summary>
        /// Volatile because RunAsync and Dispose may read it from different threads; once false,
        /// new work is dropped without notice.
        /// </summary>
        private volatile bool _running = true;

        public BakeWorkerPool(int workerCount, BakeThreadBias bias, bool aggressiveLowPower,
                              System.Threading.ThreadPriority priority = System.Threading.ThreadPriority.BelowNormal)
        {
            _bias = bias;
            _aggressiveLowPower = aggressiveLowPower;
            // At least one worker is started: a workerCount of 0 or less yields the single thread
            // BakeWorker_0.
            for (int i = 0; i < UnityEngine.Mathf.Max(1, workerCount); i++)
            {
                var t = new System.Threading.Thread(WorkerLoop) { Name = $"BakeWorker_{i}", IsBackground = true, Priority = priority };
                _threads.Add(t);
                t.Start();
            }
        }

        public void RunAsync(System.Action backgroundWork, System.Action onComplete = null)
        {
            if (!_running || backgroundWork == null) return;
            try
            {
                // Add throws InvalidOperationException after Dispose has called CompleteAdding;
                // that case is swallowed and the job never runs.
                _queue.Add(new BakeWorkerPool.Job { Work = backgroundWork, OnComplete = onComplete });
            }
            catch (System.InvalidOperationException) { /* shutting down */ }
        }

        public void PumpCallbacks()
        {
            // Drains until empty, including callbacks that workers queue during the drain; a
            // failing callback is logged and the rest still run.
            while (_mainCallbacks.TryDequeue(out var callback))
            {
                try
                {
                    callback?.Invoke();
                }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.LogError($"[BakeWorkerPool] completion callback failed: {e}");
                }
            }
        }

        private void WorkerLoop()
        {
            // PlatformCpu.ApplyToCurrentThread has an empty body, so only the Priority set at
            // construction biases these threads.
            PlatformCpu.ApplyToCurrentThread(_bias, _aggressiveLowPower);
            try
            {
                // Blocks while the queue is empty and ends once CompleteAdding has been called and
                // every remaining job has been taken.
                foreach (var job in _queue.GetConsumingEnumerable())
                {
                    try
                    {
                        job.Work?.Invoke();
                        if (job.OnComplete != null) _mainCallbacks.Enqueue(job.OnComplete);
                    }
                    catch (System.Exception e)
                    {
                        UnityEngine.Debug.LogError(
                            "[BakeWorkerPool] job failed — its completion was skipped, so a bake/ingest waiting on it will hang (no further progress). This is the cause if the bake " + $"stalls after 'Merging … objects'. Exception:\n{e}");
                    }
                }
            }
            catch (System.Threading.ThreadAbortException) { }
            catch (System.OperationCanceledException) { }
            catch (System.ObjectDisposedException) { }
        }

        public void Dispose()
        {
            if (!_running) return;
            _running = false;
            try { _queue.CompleteAdding(); } catch { }
            // Join waits at most 50 ms per thread, so a worker still mid-job can outlive Dispose.
            // The queue is disposed next, and an ObjectDisposedException this raises in a worker
            // is caught in WorkerLoop.
            foreach (var t in _threads) { try { t.Join(50); } catch { } }
            _threads.Clear();
            try { _queue.Dispose(); } catch { }
        }

        private struct Job
        {
            public System.Action Work;
            public System.Action OnComplete;
        }
    }
}
