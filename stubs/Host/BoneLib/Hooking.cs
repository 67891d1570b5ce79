// Stand-in for BoneLib.Hooking (game event hooks) — BoneLib is not on this machine.
using Il2CppSLZ.Marrow;

namespace BoneLib
{
    public struct LevelInfo { public string title; }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;
        public static event Action<Gun> OnPostFireGun;

        static Hooking() => StandIn.Host.Resetting += () => { OnLevelLoaded = null; OnLevelUnloaded = null; OnPostFireGun = null; };

        // Host side: the game raising its events.
        public static void RaiseLevelLoaded(string title = "Level") => OnLevelLoaded?.Invoke(new LevelInfo { title = title });
        public static void RaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();
        public static void RaisePostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);
    }
}
