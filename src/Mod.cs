/*
 * Connects the destruction system to the game's lifecycle. Startup runs settings, GPU guard, Unity
 * API and bundle mesh setup in that order, then subscribes to the level load, level unload and
 * post-fire gun hooks. Each frame it pumps the log, ticks destruction and the menu, and sends
 * frame timing plus debris and chip counts to Prof.
 */
using BoneLib;
using MapDestruction.Assets;
using MapDestruction.Core;
using MapDestruction.Detection;
using MapDestruction.Destruction;
using MapDestruction.Effects;
using MapDestruction.Util;
using MelonLoader;
using UnityEngine;

namespace MapDestruction
{
    public class Mod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            Settings.Init();
            GpuGuard.CheckPreviousCrash();
            UnityApi.Init();
            BundleMeshSetup.Start();

            // The menu build is tried again on every level load, not just once at startup.
            Hooking.OnLevelLoaded += _ =>
            {
                DestructionManager.OnLevelLoaded();
                MenuSetup.TryBuild();
            };
            Hooking.OnLevelUnloaded += DestructionManager.OnLevelUnloaded;

            Hooking.OnPostFireGun += ImpactRouter.OnGunFired;

            MenuSetup.TryBuild();
            LoggerInstance.Msg($"MapDestruction 로드 완료 (품질 {Settings.Tier}, 복셀 {Settings.VoxelSize * 100f:0}cm)");
        }

        public override void OnUpdate()
        {
            Log.Pump();
            DestructionManager.Tick();
            MenuSetup.Tick();
            Prof.Frame(Time.unscaledDeltaTime, Time.realtimeSinceStartup,
                       DebrisSystem.ActiveCount, Chips.Count);
        }
    }
}
