using System.Collections.Concurrent;
using System.Threading;

namespace MapDestruction.Util;

/// <summary>
/// Background work for the stuff that's too heavy for the main thread. Jobs run one at a time
/// on a single low-priority background thread; the main thread polls Done and reads the result.
/// </summary>
public static class BackgroundJobs
{
    /// <summary>A queued unit of work. Set Cancelled to skip it if it hasn't started yet.</summary>
    public sealed class Job
    {
        internal System.Func<object> Work;
        public volatile bool Done;
        public object Result;
        public string Error;
        public volatile bool Cancelled;
    }

    private static readonly ConcurrentQueue<Job> _q = new();
    private static readonly AutoResetEvent _wake = new(false);
    private static Thread _thread;

    public static Job Run(Func<object> work)
    {
        var job = new Job { Work = work };
        // The worker thread is started on the first Run and then lives for the whole process;
        // IsBackground lets the game exit without stopping it.
        if (_thread == null)
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "MapDestruction 계산", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }
        _q.Enqueue(job);
        _wake.Set();
        return job;
    }

    private static void Loop()
    {
        while (true)
        {
            // When the queue is empty the loop sleeps until Run signals, or at most one second
            // before checking again.
            if (_q.TryDequeue(out var job))
            {
                // A cancelled job is still marked Done so a poller stops waiting; its Result stays
                // null.
                if (job.Cancelled) { job.Done = true; continue; }
                try { job.Result = job.Work(); }
                catch (Exception e) { job.Error = e.Message; }
                // Done is volatile and written last, so a reader that sees Done also sees Result
                // or Error.
                job.Done = true;
            }
            else _wake.WaitOne(1000);
        }
    }
}
