using MelonLoader;

namespace MapDestruction.Core;

/// <summary>
/// Logging that can be called from worker threads. Worker logs are queued
/// and flushed from the main thread.
/// </summary>
public static class Log
{
    private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _queued
        = new System.Collections.Concurrent.ConcurrentQueue<string>();

    public static void Msg(string s) => MelonLogger.Msg(s);
    public static void Warn(string s) => MelonLogger.Warning(s);
    public static void Error(string s) => MelonLogger.Error(s);

    public static void Debug(string s)
    {
        // The entry is null until Settings.Init runs, so debug calls made before then are dropped.
        if (Settings.DebugLog != null && Settings.DebugLog.Value)
            MelonLogger.Msg("[dbg] " + s);
    }

    /// <summary>
    /// Safe to call from any thread; nothing is printed until Pump drains the queue.
    /// </summary>
    public static void Queue(string s) => _queued.Enqueue(s);

    public static void Pump()
    {
        while (_queued.TryDequeue(out string s))
            MelonLogger.Msg(s);
    }
}
