/*
 * Runs chunked jobs on the calling thread by advancing each job's enumerator one step at a time,
 * in turn, until the per-Pump time budget runs out. Jobs added by a completion callback join the
 * same list and can be stepped in the same Pump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace RuntimeLightbaker.Threading
{
    /// <summary>
    /// WebGL / single-thread fallback scheduler: queued jobs are stepped round-robin
    /// inside <see cref="Pump"/> until the caller's frame budget (2 ms when none is
    /// given) runs out. A job's completion callback runs on the main thread as soon
    /// as that job finishes.
    /// </summary>
    public sealed class CoroutineJobScheduler : IBakeJobScheduler
    {
        private sealed class Entry
        {
            public IEnumerator Work;
            public Action OnComplete;
        }

        private readonly List<Entry> _active = new List<Entry>();
        private readonly Stopwatch _sw = new Stopwatch();
        private int _cursor;

        public bool IsParallel => false;
        public string BackendName => "Coroutine (main-thread time-sliced)";
        public int PendingJobs => _active.Count;

        public void Schedule(IEnumerator chunkedWork, Action onComplete = null)
        {
            // A null job is ignored, and its onComplete is never called.
            if (chunkedWork == null) return;
            _active.Add(new Entry { Work = chunkedWork, OnComplete = onComplete });
        }

        public void Pump(float frameBudgetMs)
        {
            if (_active.Count == 0) return;
            if (frameBudgetMs <= 0f) frameBudgetMs = 2.0f;
            _sw.Restart();
            int guard = 0;
            // The guard caps one Pump at a million steps, bounding the loop even when steps are
            // too cheap for the stopwatch to advance.
            while (_active.Count > 0 && _sw.Elapsed.TotalMilliseconds < frameBudgetMs && guard < 1000000)
            {
                guard++;
                if (_cursor >= _active.Count) _cursor = 0;
                var e = _active[_cursor];
                bool more;
                // A step that throws counts as finished, so the job is removed and its completion
                // still runs.
                try { more = e.Work.MoveNext(); }
                catch (Exception ex) { UnityEngine.Debug.LogError($"[CoroutineJobScheduler] job failed: {ex}"); more = false; }
                if (!more)
                {
                    // The cursor is not advanced after removal because the next entry shifts into
                    // this index: with A, B, C and cursor 1, B finishing leaves C at index 1 to
                    // step next.
                    _active.RemoveAt(_cursor);
                    try { e.OnComplete?.Invoke(); }
                    catch (Exception ex) { UnityEngine.Debug.LogError($"[CoroutineJobScheduler] completion failed: {ex}"); }
                }
                else _cursor++;
            }
        }

        /// <summary>
        /// Drops queued jobs without stepping them further or calling their completions.
        /// </summary>
        public void Dispose() => _active.Clear();
    }
}
