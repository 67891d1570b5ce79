// Stand-in for UnityEngine (Time, Application, Resources, LayerMask, Camera) — the real engine is not on this machine; the host sets the values.
namespace UnityEngine;

public static class Time
{
    public static float time { get; set; }
    public static float deltaTime { get; set; }
    public static float unscaledDeltaTime { get; set; }
    public static float realtimeSinceStartup { get; set; }
    public static int frameCount { get; set; }
}

public enum RuntimePlatform { WindowsPlayer = 2, Android = 11, LinuxPlayer = 13 }

public static class Application
{
    public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
    public static string streamingAssetsPath { get; set; } = "";
}

public static class Resources
{
    /// <summary>Every live object, active or not, assets included.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();
}

public struct LayerMask
{
    /// <summary>Layer names set by the host (index 0..31); cleared by StandIn.Host.Reset.</summary>
    public static readonly string[] Names = new string[32];
    public static string LayerToName(int layer) => layer is >= 0 and < 32 ? Names[layer] ?? "" : "";
    public static int NameToLayer(string name) => System.Array.IndexOf(Names, name);
    public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
}

public class Camera : Behaviour
{
    /// <summary>The first enabled camera on an active object.</summary>
    public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
}
