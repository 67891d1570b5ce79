namespace MapDestruction.Util;

/// <summary>
/// Remembers risky native calls across a crash. Before such a call Begin() writes a marker file
/// naming the feature and what it was reading; End() deletes it. If the next launch finds the
/// marker, CheckPreviousCrash() turns that feature off, saves the settings and logs why.
///
/// Two features are guarded:
///   "gpu"      — reading mesh data from graphics memory.
///   "meshinfo" — triangle-count queries on locked meshes.
/// </summary>
public static class GpuGuard
{
    public const string Gpu = "gpu";
    public const string MeshInfo = "meshinfo";

    private static string _path;
    private static bool _active;
    public static string PendingNotice; // shown once if the last run crashed

    private static string PathOf()
    {
        // The path is resolved once and cached.
        if (_path != null) return _path;
        try { _path = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MapDestruction_native.lock"); }
        catch { _path = "MapDestruction_native.lock"; }
        return _path;
    }

    public static void CheckPreviousCrash()
    {
        try
        {
            var p = PathOf();
            if (!File.Exists(p)) return;
            string tag = "";
            try { tag = File.ReadAllText(p).Trim(); } catch { }
            // The marker is deleted before acting on it, so one crash disables a feature only
            // once.
            try { File.Delete(p); } catch { }
            // The marker reads "feature|what". With no bar, the whole text is the feature.
            int bar = tag.IndexOf('|');
            string feature = bar >= 0 ? tag.Substring(0, bar) : tag;
            string what = bar >= 0 ? tag.Substring(bar + 1) : "";
            string named;
            // Anything other than "meshinfo" turns off the GPU read, including an unreadable or
            // empty marker.
            if (feature == MeshInfo)
            {
                Core.Settings.MeshInfoQueries.Value = false;
                named = "잠긴 메시의 삼각형 수 조회";
            }
            else
            {
                Core.Settings.GpuMeshRead.Value = false;
                named = "그래픽 카드 메모리 읽기";
            }
            Core.Settings.Save();
            Core.Log.Warn($"[안전장치] 지난번 실행에서 {named} 도중 게임이 꺼졌습니다"
                + (what.Length > 0 ? $" (대상: {what})" : "") + ". 이 기능을 자동으로 껐습니다.");
            PendingNotice = "Safety: a risky feature was turned off after the last crash (see log)";
        }
        catch { }
    }

    public static void Begin(string feature, string what)
    {
        // _active is set only after the write succeeds, so End never deletes a marker this run
        // didn't write. Begin("gpu", null) writes "gpu|?".
        try { File.WriteAllText(PathOf(), feature + "|" + (what ?? "?")); _active = true; } catch { }
    }

    public static void End()
    {
        // End without a successful Begin does nothing.
        if (!_active) return;
        _active = false;
        try { File.Delete(PathOf()); } catch { }
    }
}
