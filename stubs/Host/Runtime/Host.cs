// Stand-in host runtime (plays MelonLoader's loader and the engine's frame loop) — the real game and loader are not on this machine.
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace StandIn;

public static class Host
{
    static readonly HashSet<Assembly> _patched = new();

    /// <summary>Raised at the end of Reset; other stand-in areas clear their state here.</summary>
    public static event Action Resetting;

    public static MelonMod Mod { get; private set; }

    /// <summary>Destroys every object, resets layer names, platform and the in-memory preferences, then raises Resetting.</summary>
    public static void Reset()
    {
        foreach (var o in UnityEngine.Object.Live()) UnityEngine.Object.Destroy(o);
        Time.deltaTime = Time.unscaledDeltaTime = 0f;   // time runs on, as in one game process (the mod's statics keep theirs)
        System.Array.Clear(LayerMask.Names);
        Application.platform = RuntimePlatform.WindowsPlayer;
        MelonPreferences.Forget();
        lock (MelonLogger.Lines) MelonLogger.Lines.Clear();
        Mod = null;
        Resetting?.Invoke();
    }

    /// <summary>As MelonLoader does: create the assembly's MelonMod, apply its Harmony patches (once per assembly), call OnInitializeMelon.</summary>
    public static MelonMod LoadMod(Assembly asm)
    {
        var type = asm.GetTypes().First(t => t.IsSubclassOf(typeof(MelonMod)) && !t.IsAbstract);
        Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
        Mod = (MelonMod)Activator.CreateInstance(type);
        lock (_patched)
            if (_patched.Add(asm)) new HarmonyLib.Harmony(asm.GetName().Name).PatchAll(asm);
        Mod.OnInitializeMelon();
        return Mod;
    }

    /// <summary>One frame: advance Time by dt, then call Mod.OnUpdate.</summary>
    public static void Frame(float dt = 1f / 90f)
    {
        Time.deltaTime = Time.unscaledDeltaTime = dt;
        Time.time += dt;
        Time.realtimeSinceStartup += dt;
        Time.frameCount++;
        Mod?.OnUpdate();
    }

    public static void Frames(int n, float dt = 1f / 90f)
    {
        for (int i = 0; i < n; i++) Frame(dt);
    }
}
