/*
 * Checks both job schedulers behind IBakeJobScheduler. Jobs are iterator coroutines, and
 * completions run only inside Pump on the calling thread. A throwing completion is logged without
 * stopping the others. A job that throws is logged once, and only the coroutine scheduler still
 * calls its completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RuntimeLightbaker.Threading;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class ScanWorkerTests : ScanBase
    {
        static int Tid => Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// Yields steps times, then throws if fail is set, so a job can fail partway through its
        /// run.
        /// </summary>
        static IEnumerator Job(int steps, bool fail = false)
        {
            for (int i = 0; i < steps; i++) yield return null;
            if (fail) throw new InvalidOperationException("boom");
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        // The worker pool skips a failed job's completion; the coroutine scheduler treats it as finished.
        public void SchedulerCompletesOnMainThreadAndFailedJobsPerBackend(bool parallel)
        {
            using (IBakeJobScheduler s = parallel ? BakeSchedulers.Create(workerCount: 1) : new CoroutineJobScheduler())
            {
                int main = Tid;
                var done = new List<string>();
                s.Schedule(Job(3), () => done.Add(Tid == main ? "a@main" : "a"));
                s.Schedule(Job(2, true), () => done.Add("b"));
                s.Schedule(Job(0), () => throw new InvalidOperationException("cb"));
                s.Schedule(Job(1), () => done.Add("d"));
                Assert.Equal(4, s.PendingJobs);
                // Even after 50 ms no completion has run, since completions are delivered only by
                // Pump.
                Thread.Sleep(50);
                Assert.Empty(done);

                var sw = Stopwatch.StartNew();
                // c's callback throws before adding anything, so neither expected list contains
                // it.
                var expected = parallel ? new[] { "a@main", "d" } : new[] { "a@main", "b", "d" };
                while (done.Count < expected.Length && sw.ElapsedMilliseconds < 10000) { s.Pump(2f); Thread.Sleep(1); }
                // One more Pump after the loop would deliver anything left over, so an extra
                // completion would show up in done.
                s.Pump(2f);
                Assert.Equal(expected, done.OrderBy(x => x));
                Assert.Equal(1, Logged("job failed"));
                Assert.Equal(1, Logged("] completion"));
            }
        }
    }
}
