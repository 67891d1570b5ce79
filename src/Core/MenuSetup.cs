/*
 * Builds a MapDestruction page under BoneMenu's root with one control per setting. Each control
 * writes its preference entry and saves the file at once, either through the Bool and Float
 * helpers or through the Quality callback. TryBuild may be called many times and does work only
 * when Page.Root exists and differs from the last root seen. Tick hands GpuGuard.PendingNotice to
 * Notify once DestructionManager is ready.
 */
using System;
using BoneLib.BoneMenu;
using MapDestruction.Destruction;
using MapDestruction.Util;
using MelonLoader;
using UnityEngine;

namespace MapDestruction.Core;

/// <summary>
/// BoneMenu 페이지: 코드가 읽는 설정마다 항목 하나. 바꾸면 바로 저장한다.
/// </summary>
public static class MenuSetup
{
    private enum QualityChoice { Auto, PC, Quest }
    private static Page _builtIn;   // the root our page was built under (BoneMenu may come up later)

    public static void TryBuild()
    {
        // The page is built again only for a new root object, so a BoneMenu that comes up later,
        // or that replaces its root, still gets it. _builtIn is set before building so that a
        // build which throws is not retried on the same root.
        if (Page.Root == null || _builtIn == Page.Root) return;
        _builtIn = Page.Root;
        try
        {
            var p = Page.Root.CreatePage("MapDestruction", Color.white);
            Bool(p, "Enabled", Settings.Enabled);
            // The stored Quality text is matched ignoring case, so quest shows as Quest and
            // unknown text shows as Auto. Picking a choice stores the enum name, reapplies the
            // preset, then saves.
            p.CreateEnum("Quality", Color.white, Enum.TryParse(Settings.Quality.Value, true, out QualityChoice q) ? q : QualityChoice.Auto, v =>
            {
                Settings.Quality.Value = v.ToString();
                Settings.ApplyPreset();
                Settings.Save();
            });
            Float(p, "DamageMultiplier", Settings.DamageMultiplier, 0.1f, 0.1f, 5f);
            Float(p, "MinImpactEnergy", Settings.MinImpactEnergy, 5f, 0f, 500f);
            Bool(p, "AllowHoles", Settings.AllowHoles);
            Bool(p, "BulletDamage", Settings.BulletDamage);
            Float(p, "BulletEnergy", Settings.BulletEnergy, 10f, 0f, 2000f);
            Bool(p, "PlayerBodyImpacts", Settings.PlayerBodyImpacts);
            Bool(p, "NpcBodyImpacts", Settings.NpcBodyImpacts);
            Float(p, "DebrisAmount", Settings.DebrisAmount, 0.1f, 0f, 3f);
            Bool(p, "FxChips", Settings.FxChips);
            Bool(p, "FxCracks", Settings.FxCracks);
            Bool(p, "FallingParts", Settings.FallingParts);
            Bool(p, "Haptics", Settings.Haptics);
            Bool(p, "Notifications", Settings.Notifications);
            Bool(p, "SoundEnabled", Settings.SoundEnabled);
            Float(p, "SoundVolume", Settings.SoundVolume, 0.1f, 0f, 1.5f);
            Bool(p, "AutoPerformance", Settings.AutoPerformance);
            Bool(p, "ProxyVisuals", Settings.ProxyVisuals);
            Bool(p, "BundleMeshRead", Settings.BundleMeshRead);
            Bool(p, "GpuMeshRead", Settings.GpuMeshRead);
            Bool(p, "MeshInfoQueries", Settings.MeshInfoQueries);
            Bool(p, "DebugLog", Settings.DebugLog);
            Log.Msg("[메뉴] BoneMenu에 MapDestruction 페이지를 만들었습니다");
        }
        catch (Exception ex) { Log.Warn("[메뉴] BoneMenu 페이지 생성 실패: " + ex.Message); }
    }

    /// <summary>Once a level is loaded, shows the crash guard's notice (once).</summary>
    public static void Tick()
    {
        if (GpuGuard.PendingNotice == null || !DestructionManager.Ready) return;
        string s = GpuGuard.PendingNotice;
        // The notice is cleared before Notify.Warning runs, so it is used up even when
        // notifications are off and never shows again.
        GpuGuard.PendingNotice = null;
        Notify.Warning(s, 8f);
    }

    private static void Bool(Page p, string name, MelonPreferences_Entry<bool> e)
        => p.CreateBool(name, Color.white, e.Value, v => { e.Value = v; Settings.Save(); });

    private static void Float(Page p, string name, MelonPreferences_Entry<float> e, float step, float min, float max)
        => p.CreateFloat(name, Color.white, e.Value, step, min, max, v => { e.Value = v; Settings.Save(); });
}
