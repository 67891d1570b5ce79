/*
 * Holds the mod's user preferences in one MelonLoader category and derives the per-platform tuning
 * values the rest of the code reads. Init must run first: it registers every entry, lifts values
 * saved under older config versions step by step, then calls ApplyPreset. ApplyPreset turns the
 * Quality entry into a tier, sets base limits for that tier, then lets the override entries
 * replace some of them. It can be called again later to recompute the derived values from the
 * current entries. Until Init runs, every entry field is null, which is why Log.Debug checks
 * DebugLog for null.
 */
using MelonLoader;
using UnityEngine;

namespace MapDestruction.Core;

/// <summary>
/// User settings stored in the MelonLoader preferences category.
/// </summary>
public static class Settings
{
    /// <summary>
    /// Null until Init, so a Save call before Init throws inside its try and is silently ignored.
    /// </summary>
    private static MelonPreferences_Category _cat;

    public static MelonPreferences_Entry<bool> Enabled;
    public static MelonPreferences_Entry<string> Quality;
    public static MelonPreferences_Entry<float> DamageMultiplier;
    public static MelonPreferences_Entry<float> MinImpactEnergy;
    public static MelonPreferences_Entry<bool> AllowHoles;
    public static MelonPreferences_Entry<bool> BulletDamage;
    public static MelonPreferences_Entry<float> BulletEnergy;
    public static MelonPreferences_Entry<float> BulletDamageReference;
    public static MelonPreferences_Entry<bool> PlayerBodyImpacts;
    public static MelonPreferences_Entry<bool> NpcBodyImpacts;
    public static MelonPreferences_Entry<float> DebrisAmount;
    public static MelonPreferences_Entry<float> DebrisLifetimeOverride;
    public static MelonPreferences_Entry<int> MaxDebrisOverride;
    public static MelonPreferences_Entry<float> VoxelSizeOverride;
    public static MelonPreferences_Entry<float> FrameBudgetOverride;
    public static MelonPreferences_Entry<float> AssumedThickness;
    public static MelonPreferences_Entry<int> MaxTakeoverTriangles;
    public static MelonPreferences_Entry<string> ExcludedLayerKeywords;
    public static MelonPreferences_Entry<bool> FallingParts;
    public static MelonPreferences_Entry<float> FallMaxSize;
    public static MelonPreferences_Entry<float> FallenLifetime;
    public static MelonPreferences_Entry<int> MaxFallen;
    public static MelonPreferences_Entry<bool> ProxyVisuals;
    public static MelonPreferences_Entry<int> ProxyMaxTriangles;
    public static MelonPreferences_Entry<bool> BundleMeshRead;
    public static MelonPreferences_Entry<bool> GpuMeshRead;
    public static MelonPreferences_Entry<bool> MeshInfoQueries;
    public static MelonPreferences_Entry<bool> FxChips;
    public static MelonPreferences_Entry<bool> FxDust;
    public static MelonPreferences_Entry<bool> FxCracks;
    public static MelonPreferences_Entry<bool> FxRebar;
    public static MelonPreferences_Entry<float> RubbleLifetime;
    public static MelonPreferences_Entry<bool> Haptics;
    public static MelonPreferences_Entry<bool> Notifications;
    public static MelonPreferences_Entry<bool> AutoPerformance;
    public static MelonPreferences_Entry<string> Preset;
    public static MelonPreferences_Entry<bool> SoundEnabled;
    public static MelonPreferences_Entry<float> SoundVolume;
    public static MelonPreferences_Entry<bool> DebugLog;
    public static MelonPreferences_Entry<int> ConfigVersion;

    /// <summary>
    /// Derived values are written only by ApplyPreset; before it runs they hold type defaults,
    /// except FallPointBudget, whose initializer matches the PC figure.
    /// </summary>
    public static QualityTier Tier { get; private set; }
    public static float VoxelSize { get; private set; }
    public static float FrameBudgetMs { get; private set; }
    public static float DebrisLifetime { get; private set; }
    public static int MaxDebris { get; private set; }
    public static int MaxDebrisPerImpact { get; private set; }
    public static int FallPointBudget { get; private set; } = 220000;
    /// <summary>
    /// Recomputed on each read. For example, PC gives 0.10 * 16 = 1.6 m and Quest gives 0.15 * 16 =
    /// 2.4 m; a VoxelSize override of 0.2 gives 3.2 m.
    /// </summary>
    public static float ChunkSize => VoxelSize * ChunkCells;

    public const int ChunkCells = 16;
    public const int GroupChunks = 8;

    public static void Init()
    {
        // Values stored in the preferences file from an earlier run take the place of the defaults
        // given here.
        _cat = MelonPreferences.CreateCategory("MapDestruction");
        Enabled = _cat.CreateEntry("Enabled", true, "Enabled");
        Quality = _cat.CreateEntry("Quality", "Auto", "Quality (Auto/PC/Quest)");
        DamageMultiplier = _cat.CreateEntry("DamageMultiplier", 1.0f, "Damage multiplier");
        MinImpactEnergy = _cat.CreateEntry("MinImpactEnergy", 20f, "Min impact energy (J)");
        AllowHoles = _cat.CreateEntry("AllowHoles", true, "Allow through-holes");
        BulletDamage = _cat.CreateEntry("BulletDamage", true, "Bullets damage the map");
        BulletEnergy = _cat.CreateEntry("BulletEnergy", 160f, "Bullet energy (J)");
        BulletDamageReference = _cat.CreateEntry("BulletDamageReference", 1.0f, "Gun damage value treated as 1x");
        PlayerBodyImpacts = _cat.CreateEntry("PlayerBodyImpacts", false, "Player body impacts break the map");
        NpcBodyImpacts = _cat.CreateEntry("NpcBodyImpacts", false, "NPC ragdoll impacts break the map");
        DebrisAmount = _cat.CreateEntry("DebrisAmount", 1.0f, "Debris amount multiplier");
        // For these four override entries, zero or small values mean "keep the tier preset";
        // ApplyPreset sets the exact thresholds.
        DebrisLifetimeOverride = _cat.CreateEntry("DebrisLifetime", 0f, "Debris lifetime (0 = preset)");
        MaxDebrisOverride = _cat.CreateEntry("MaxDebris", 0, "Max debris (0 = preset)");
        VoxelSizeOverride = _cat.CreateEntry("VoxelSize", 0f, "Voxel size in m (0 = preset, applies next level)");
        FrameBudgetOverride = _cat.CreateEntry("FrameBudgetMs", 0f, "Frame budget ms (0 = preset)");
        AssumedThickness = _cat.CreateEntry("AssumedThickness", 0.6f, "Assumed thickness of one-sided surfaces (m)");
        MaxTakeoverTriangles = _cat.CreateEntry("MaxTakeoverTriangles", 2000000, "Skip meshes larger than this (big ground meshes are prepared in the background)");
        // A single comma-separated string; this class only stores it and does not split it.
        ExcludedLayerKeywords = _cat.CreateEntry("ExcludedLayerKeywords", "player,ui,nocollide,ignore raycast,trigger,socket,hand,feet,physicsrig,deciverse", "Layers containing these words are not treated as map");
        FallingParts = _cat.CreateEntry("FallingParts", true, "Cut-off parts of small objects fall");
        FallMaxSize = _cat.CreateEntry("FallMaxSize", 8.0f, "Max object size for falling parts (m)");
        FallenLifetime = _cat.CreateEntry("FallenLifetime", 120f, "Fallen part lifetime (s, 0 = forever)");
        MaxFallen = _cat.CreateEntry("MaxFallen", 10, "Max fallen parts at once");
        ProxyVisuals = _cat.CreateEntry("ProxyVisuals", false, "Use collider shape when a mesh can't be read (textures may look wrong)");
        ProxyMaxTriangles = _cat.CreateEntry("ProxyMaxTriangles", 400, "Proxy only for simple objects: max original triangles (0 = no limit)");
        BundleMeshRead = _cat.CreateEntry("BundleMeshRead", true, "Read locked meshes from the game's asset bundle files (original UVs and shape)");
        GpuMeshRead = _cat.CreateEntry("GpuMeshRead", false, "Experimental: read locked meshes from GPU memory (can crash the game; auto-disabled after a crash)");
        MeshInfoQueries = _cat.CreateEntry("MeshInfoQueries", true, "Query triangle counts of locked meshes (auto-disabled after a crash)");
        FxChips = _cat.CreateEntry("FxChips", true, "Flying chips and rubble piles");
        FxDust = _cat.CreateEntry("FxDust", true, "Dust clouds and metal sparks");
        FxCracks = _cat.CreateEntry("FxCracks", false, "Crack marks on concrete and stone");
        FxRebar = _cat.CreateEntry("FxRebar", true, "Exposed rebar in concrete holes");
        RubbleLifetime = _cat.CreateEntry("RubbleLifetime", 240f, "How long rubble and settled debris stay (s)");
        Haptics = _cat.CreateEntry("Haptics", true, "Controller vibration when you break things");
        Notifications = _cat.CreateEntry("Notifications", true, "In-game notification popups");
        AutoPerformance = _cat.CreateEntry("AutoPerformance", true, "Reduce effects automatically when the frame rate drops");
        Preset = _cat.CreateEntry("Preset", "Realistic", "Last applied preset (Realistic/Arcade/Performance/Ultra)");
        SoundEnabled = _cat.CreateEntry("SoundEnabled", true, "Destruction sounds (game's own clips)");
        SoundVolume = _cat.CreateEntry("SoundVolume", 1.0f, "Destruction sound volume");
        DebugLog = _cat.CreateEntry("DebugLog", false, "Verbose logging");
        ConfigVersion = _cat.CreateEntry("ConfigVersion", 0, "Internal: settings version");

        // update carry-over: older files had harsher defaults
        if (ConfigVersion.Value < 2)
        {
            // This replaces only values that still match the old defaults. MinImpactEnergy of 59
            // or more is reset to 20. BulletEnergy is reset only when within 0.5 of 220, so a
            // user-chosen 200 is kept.
            if (MinImpactEnergy.Value >= 59f) MinImpactEnergy.Value = 20f;
            if (Mathf.Abs(BulletEnergy.Value - 220f) < 0.5f) BulletEnergy.Value = 160f;
            // The version is saved right away, so each step runs only once per preferences file. A
            // file at version 0 passes through all three blocks in order and ends at 4.
            ConfigVersion.Value = 2;
            Save();
        }
        if (ConfigVersion.Value < 3)
        {
            // Unlike MaxTakeoverTriangles, which changes only when it is exactly 250000,
            // ProxyVisuals is forced off whatever the user had set.
            ProxyVisuals.Value = false;
            if (MaxTakeoverTriangles.Value == 250000) MaxTakeoverTriangles.Value = 2000000;
            ConfigVersion.Value = 3;
            Save();
        }
        if (ConfigVersion.Value < 4)
        {
            // Both are forced off for files older than version 4, even if the user had turned them
            // on.
            FxCracks.Value = false;
            DebugLog.Value = false;
            ConfigVersion.Value = 4;
            Save();
        }
        // This runs after the migrations so the derived values see the corrected entries.
        ApplyPreset();
    }

    public static void ApplyPreset()
    {
        // Matching ignores case and surrounding spaces, and null counts as "Auto". Any other text,
        // such as "Ultra", falls through to platform detection: Android gives Quest and everything
        // else gives PC.
        string q = (Quality.Value ?? "Auto").Trim().ToLowerInvariant();
        if (q == "pc") Tier = QualityTier.PC;
        else if (q == "quest") Tier = QualityTier.Quest;
        else Tier = Application.platform == RuntimePlatform.Android
            ? QualityTier.Quest : QualityTier.PC;
        // These are the base values for each tier. MaxDebrisPerImpact has no override entry, so it
        // always follows the tier.
        if (Tier == QualityTier.PC)
        {
            VoxelSize = 0.10f;
            FrameBudgetMs = 2.5f;
            DebrisLifetime = 30f;
            MaxDebris = 160;
            MaxDebrisPerImpact = 18;
        }
        else
        {
            VoxelSize = 0.15f;
            FrameBudgetMs = 1.2f;
            DebrisLifetime = 12f;
            MaxDebris = 40;
            MaxDebrisPerImpact = 6;
        }
        // This has no override entry and is set on every call. Otherwise a tier switch from Quest
        // back to PC would leave the Quest figure in place.
        FallPointBudget = Tier == QualityTier.PC ? 220000 : 70000;
        // Each override applies only above its threshold. For example, a VoxelSize of 0.02 is
        // ignored while 0.05 is used; the other limits are 0.1 ms, 0.5 s and a MaxDebris above 0.
        if (VoxelSizeOverride.Value > 0.03f) VoxelSize = VoxelSizeOverride.Value;
        if (FrameBudgetOverride.Value > 0.1f) FrameBudgetMs = FrameBudgetOverride.Value;
        if (DebrisLifetimeOverride.Value > 0.5f) DebrisLifetime = DebrisLifetimeOverride.Value;
        if (MaxDebrisOverride.Value > 0) MaxDebris = MaxDebrisOverride.Value;
    }

    public static void Save()
    {
        // Every exception is swallowed, so a failed write keeps the in-memory values active but
        // not persisted.
        try { _cat.SaveToFile(); } catch { }
    }
}
