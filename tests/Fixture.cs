using Example;
using MelonLoader;
using StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MapDestruction.Tests;

/// <summary>Starts the example host afresh for a test: one folder a process (the mod keeps its crash-marker path),
/// emptied before each start.</summary>
public static class Fixture
{
    /// <summary>
    /// One folder per process, since the mod keeps its crash-marker path for the process's whole
    /// run.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "md-tests-" + Environment.ProcessId);

    /// <summary>`settings` are lines of the [MapDestruction] preferences; by default a frame has time for all
    /// its work, so that results don't hang on this machine's speed.</summary>
    public static Sim Start(string settings = "FrameBudgetMs = 1000", Action<string> beforeLoad = null)
    {
        // Emptied so files left by the previous test, preferences and marker alike, don't reach
        // this one.
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        var sim = new Sim();
        sim.Start(Dir, d =>
        {
            // Written in the callback, before the mod loads, so the mod starts with these
            // settings.
            File.WriteAllText(MelonPreferences.FilePath, "[MapDestruction]\n" + settings + "\n");
            beforeLoad?.Invoke(d);
        });
        return sim;
    }

    public static void Frames(int n) => Host.Frames(n);

    public static bool Logged(string part) { lock (MelonLogger.Lines) return MelonLogger.Lines.Exists(l => l.Contains(part)); }
}
