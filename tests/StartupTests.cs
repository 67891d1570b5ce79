/*
 * Tests the mod's startup and lifetime against a simulated game: each test starts the fixture with
 * settings text and an optional hook that runs before load, then drives it with Sim commands and
 * Fixture frames. The checks read back the in-memory settings, the saved preferences file, the
 * log, sent notifications and the scanned static index. Saved settings, crash markers, level scan
 * filters, unload and reload, menu edits, a LabFusion warning, adaptive effect scale and worker
 * log timing are each covered by their own test.
 */
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MapDestruction.Core;
using MapDestruction.Destruction;
using MapDestruction.Util;
using MapDestruction.Voxel;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MapDestruction.Tests;

public class StartupTests
{
    const string Budget = "FrameBudgetMs = 1000\n";
    /// <summary>
    /// Reads the preferences file as written on disk, so a test can check that a value was
    /// persisted and not only set in memory.
    /// </summary>
    static string Saved => File.ReadAllText(MelonPreferences.FilePath);
    /// <summary>
    /// Written by a test's before-load hook to stand for a crash recorded on an earlier run; the
    /// test expects startup to consume and delete it.
    /// </summary>
    static string Marker => Path.Combine(Fixture.Dir, "UserData", "MapDestruction_native.lock");

    [Fact]
    public void OlderSettingsAreCarriedOverAndAutoQualityFollowsThePlatform()
    {
        // A version-1 file with older values, loaded with the platform set to Android; the asserts
        // expect 20, 160, false and version 4 both in memory and in the saved file.
        Fixture.Start(Budget + "ConfigVersion = 1\nMinImpactEnergy = 60\nBulletEnergy = 220\nFxCracks = true",
            _ => Application.platform = RuntimePlatform.Android);
        Assert.Equal((20f, 160f, false, 4), (Settings.MinImpactEnergy.Value, Settings.BulletEnergy.Value,
            Settings.FxCracks.Value, Settings.ConfigVersion.Value));
        foreach (var l in new[] { "MinImpactEnergy = 20", "BulletEnergy = 160", "FxCracks = false", "ConfigVersion = 4" })
            Assert.Contains(l, Saved);
        // With Android as the platform the automatic quality resolves to the Quest tier, which
        // sets 15 cm voxels, as the load log line also states.
        Assert.Equal(QualityTier.Quest, Settings.Tier);
        Assert.Equal(0.15f, VoxelWorld.Cell, 4);
        Assert.True(Fixture.Logged("MapDestruction 로드 완료 (품질 Quest, 복셀 15cm)"));
    }

    [Theory]
    [InlineData("gpu|Brick_Pillar", "GpuMeshRead", true)]
    [InlineData("meshinfo|Terrain_Ground", "MeshInfoQueries", false)]
    public void CrashMarkerTurnsItsFeatureOffAndNoticesOnce(string tag, string feature, bool notifications)
    {
        // The marker holds a tag of the form feature|object name; loading with it must turn that
        // feature off, save false, delete the marker and log a line tagged as checked.
        Fixture.Start(Budget + $"{feature} = true\nNotifications = {(notifications ? "true" : "false")}",
            _ => File.WriteAllText(Marker, tag));
        var entry = (MelonPreferences_Entry<bool>)MelonPreferences.GetCategory("MapDestruction").Entries.First(e => e.Identifier == feature);
        Assert.False(entry.Value);
        Assert.Contains(feature + " = false", Saved);
        Assert.False(File.Exists(Marker));
        Assert.True(Fixture.Logged("[안전장치]"));
        // Frames let a queued notice go out; with notifications off nothing is sent and GpuGuard
        // keeps no pending notice, otherwise exactly one warning is sent.
        Fixture.Frames(200);
        if (!notifications) { Assert.Empty(Notifier.Sent); Assert.Null(GpuGuard.PendingNotice); return; }
        var n = Assert.Single(Notifier.Sent);
        Assert.Equal((NotificationType.Warning, "MapDestruction"), (n.Type, n.Title));
    }

    [Fact]
    public void LevelScanLeavesOutLodTransparentMovingAndExcludedLayers()
    {
        // a plain static block on the player's layer: only the layer rule keeps it out
        Fixture.Start(beforeLoad: _ =>
        {
            var go = new GameObject("OnPlayerLayer") { layer = 8 };
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        });
        var rends = StaticIndex.AllRenderers.Select(e => e.Renderer.gameObject.name).ToList();
        var cols = StaticIndex.AllColliders.Select(e => e.Collider.gameObject.name).ToList();
        foreach (var n in new[] { "Concrete_Wall", "Wood_Plank", "Metal_Sheet", "Brick_Pillar", "Terrain_Ground", "Concrete_Block" })
            Assert.Contains(n, rends);
        foreach (var n in new[] { "Concrete_Wall_LOD1", "Glass_Window", "Crate_Prop", "OnPlayerLayer" })
            Assert.DoesNotContain(n, rends);
        Assert.Contains("Concrete_Wall", cols);
        Assert.Contains("InvisibleWall", cols);
        foreach (var n in new[] { "Pelvis", "Crate_Prop", "OnPlayerLayer" })
            Assert.DoesNotContain(n, cols);
        Assert.True(DestructionManager.Ready);
        Assert.NotNull(Example.Sim.Find("MD_Root"));
    }

    [Fact]
    public void UnloadGivesEveryOriginalBackAndLoadWorksAgain()
    {
        // FallingParts is off, and 400 frames after the throw give the wall time to be taken over
        // before unloading.
        var sim = Fixture.Start(Budget + "FallingParts = false");
        int rendCount = StaticIndex.RendererCount;
        Assert.Equal("hit Concrete_Wall", sim.Run("throw 0 1.5 1 0 0 6 10"));
        Fixture.Frames(400);
        Assert.NotEmpty(DestructionManager.RenderTakeovers);
        // Unload must re-enable every renderer and collider in the scene, remove every MD_ object
        // and clear the voxel world, the index and the root.
        sim.Run("unload");
        Assert.All(Object.FindObjectsOfType<Renderer>(), r => Assert.True(r.enabled, r.gameObject.name));
        Assert.All(Object.FindObjectsOfType<Collider>(), c => Assert.True(c.enabled, c.gameObject.name));
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.gameObject.name.StartsWith("MD_"));
        Assert.Empty(DestructionManager.RenderTakeovers);
        Assert.Empty(DestructionManager.ColliderTakeovers);
        Assert.Equal((0, 0, false), (VoxelWorld.Count, StaticIndex.RendererCount, DestructionManager.Ready));
        Assert.Null(DestructionManager.Root);

        // Loading again must rebuild an index of the same size, and a second throw must still
        // produce takeovers.
        sim.Run("load");
        Assert.True(DestructionManager.Ready);
        Assert.Equal(rendCount, StaticIndex.RendererCount);
        sim.Run("throw 0 1.5 1 0 0 6 10");
        Fixture.Frames(400);
        Assert.NotEmpty(DestructionManager.RenderTakeovers);
    }

    [Fact]
    public void MenuChangesReachTheSettingAndTheFile()
    {
        var sim = Fixture.Start();
        // The menu command echoes the entry and value; the value must reach both the setting and
        // the file.
        Assert.Equal("DamageMultiplier -> 2.5", sim.Run("menu DamageMultiplier 2.5"));
        Assert.Equal(2.5f, Settings.DamageMultiplier.Value);
        Assert.Contains("DamageMultiplier = 2.5", Saved);
        // Choosing Quest from the menu also changes the voxel size to 0.15, and the tier is saved
        // as a quoted string.
        sim.Run("menu Quality Quest");
        Assert.Equal((QualityTier.Quest, 0.15f), (Settings.Tier, Settings.VoxelSize));
        Assert.Contains("Quality = \"Quest\"", Saved);
        // These entries must not appear on the menu page.
        foreach (var n in new[] { "FxDust", "FxRebar", "Preset" })
            Assert.Null(Page.Root.Find(n));
    }

    [Fact]
    public void LabFusionServerWarnsOnce()
    {
        // FusionCompat warns once a process; with notifications off nothing is sent (the crash-marker test covers that).
        var sim = Fixture.Start();
        Assert.Empty(Notifier.Sent);
        // Fusion is switched on between unload and load; the second reload sends nothing more,
        // since the warning is given once a process.
        sim.Run("unload"); sim.Run("fusion on"); sim.Run("load");
        var n = Assert.Single(Notifier.Sent);
        Assert.Equal((NotificationType.Warning, "MapDestruction"), (n.Type, n.Title));
        sim.Run("unload"); sim.Run("load");
        Assert.Single(Notifier.Sent);
    }

    [Fact]
    public void FxScaleDropsUnderSlowFramesAndRecovers()
    {
        // With AutoPerformance off, 300 frames at 30 fps leave the effect scale untouched at 1.
        var sim = Fixture.Start(Budget + "AutoPerformance = false");
        StandIn.Host.Frames(300, 1f / 30f);
        Assert.Equal(1f, PerfGuard.FxScale);
        // Once it is on, 60 slow frames lower the scale part way, 600 more drive it to MinScale,
        // and 1000 frames at the default step bring it back to 1.
        sim.Run("set AutoPerformance true");
        sim.Run("frames 60 30");             // 2 s of a slow game, as the example plays it
        Assert.InRange(PerfGuard.FxScale, 0.26f, 0.99f);
        StandIn.Host.Frames(600, 1f / 30f);
        Assert.Equal(PerfGuard.MinScale, PerfGuard.FxScale);
        StandIn.Host.Frames(1000);
        Assert.Equal(1f, PerfGuard.FxScale);
    }

    [Fact]
    public void WorkerLogLinesAppearOnlyAfterAFrame()
    {
        Fixture.Start();
        // Cleared under the same lock the logger uses, since worker threads may write to it.
        lock (MelonLogger.Lines) MelonLogger.Lines.Clear();
        MapDestruction.Assets.BundleMeshSetup.Start();
        // Waiting for a job queued after the index setup means the index job has finished on the
        // worker.
        var after = BackgroundJobs.Run(() => null);   // jobs run in order: this one ends after the index
        while (!after.Done) Thread.Sleep(5);
        // The worker's line is held back until a frame runs, then appears with its bundle count.
        Assert.False(Fixture.Logged("게임 파일 색인 완료"));
        Fixture.Frames(1);
        Assert.True(Fixture.Logged("게임 파일 색인 완료: 번들 1개"));
    }
}
