using MapDestruction.Core;
using MapDestruction.Voxel;

namespace MapDestruction.Util;

/// <summary>
/// 프레임 시간을 부드럽게 재서 PerfGuard에 넘기고, DebugLog가 켜져 있으면 10초마다 요약을 한 줄 남긴다.
/// </summary>
public static class Prof
{
    public static float SmoothDt { get; private set; } = 1f / 90f;
    private static float _lastLog;

    public static void Frame(float dt, float now, int debris, int chips)
    {
        // Zero or negative frame times are ignored entirely.
        if (dt <= 0f) return;
        dt = MathF.Min(dt, 0.25f);            // one long hitch (level load) should not count as many slow frames
        // This is an exponential average with weight 0.1. From 11.1 ms, a single 25 ms frame moves
        // it to about 12.5 ms.
        SmoothDt += (dt - SmoothDt) * 0.1f;
        PerfGuard.Update(SmoothDt, dt);

        if (Settings.DebugLog == null || !Settings.DebugLog.Value) return;
        // If now falls below _lastLog, for example after a clock reset, a line is logged at once
        // instead of being held back.
        if (now >= _lastLog && now - _lastLog < 10f) return;
        _lastLog = now;
        Log.Debug($"[프레임] {1f / SmoothDt:0} fps ({SmoothDt * 1000f:0.0}ms), 파편 {debris}, 조각 {chips}, 복셀 청크 {VoxelWorld.Count}, 효과 배율 {PerfGuard.FxScale:0.00}");
    }
}
