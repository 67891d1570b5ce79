using MapDestruction.Core;

namespace MapDestruction.Util;

/// <summary>
/// 프레임이 목표(PC 90Hz, Quest 72Hz)를 못 따라가면 효과 수(파편, 조각)를 단계적으로 줄이고,
/// 다시 빨라지면 되돌린다. AutoPerformance가 꺼져 있으면 항상 1.
/// </summary>
public static class PerfGuard
{
    public const float MinScale = 0.25f;
    public static float FxScale { get; private set; } = 1f;
    private static float _slow, _fast;   // how long frames have been slow / fast (s)

    public static void Update(float smoothDt, float dt)
    {
        // The timers are cleared too, so re-enabling starts from a clean count.
        if (Settings.AutoPerformance == null || !Settings.AutoPerformance.Value) { FxScale = 1f; _slow = _fast = 0f; return; }
        float target = 1f / (Settings.Tier == QualityTier.Quest ? 72f : 90f);
        // With the 90 Hz target (1/90 ≈ 11.1 ms), frames count as slow above about 11.67 ms.
        if (smoothDt > target * 1.05f)  // 5% for timer jitter
        {
            // Any fast frame clears the slow timer, so a step down needs about one second of
            // uninterrupted slow frames.
            _fast = 0f; _slow += dt;
            if (_slow < 1f) return;
            _slow = 0f;
            FxScale = MathF.Max(MinScale, FxScale - 0.25f);
        }
        else
        {
            _slow = 0f; _fast += dt;
            // Raising waits twice as long as lowering. Dropping from 1 to MinScale takes three
            // steps, roughly 3 s.
            if (_fast < 2f) return;
            _fast = 0f;
            FxScale = MathF.Min(1f, FxScale + 0.25f);
        }
    }
}
