/*
 * Gathers the game's own audio clips into per-material lists of break sounds and impact sounds,
 * then plays a randomly chosen clip at a world position through the game's 3D audio manager. Build
 * fills the lists from ImpactSFX components first, then from every loaded AudioClip whose name
 * passes the word filters. Every public Play method goes through the same steps: Ready may rebuild
 * an empty bank, TakePlaySlot applies the rate limit, and Pick falls back across materials. The
 * lists, the seen-ID set, ClipCount and the timing fields are static state shared by all of these
 * calls.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MapDestruction.Core;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;

namespace MapDestruction.Destruction;

/// <summary>
/// 맵이 깨질 때 나는 소리.
///
/// 두 가지 출처를 쓴다:
///  1. ImpactSFX 소품 — `destruction` / `impactHard` 소리를 그대로 끌어온다(정확한 재료 대응)
///  2. 일반 AudioClip — 이름으로 분류. 단 너무 짧거나 긴 소리(음악·대사)는 거른다
/// 재료는 소리 이름("..._Stone_...")으로도 분류해, 같은 맵이라도 벽·바닥마다 소리가 다르게 난다.
/// </summary>
public static class SoundBank
{
    /// <summary>
    /// The members double as array indexes 0 to 4, and Build's log reads them by those indexes, so
    /// CatCount must match the member count and the order must stay fixed.
    /// </summary>
    public enum Cat { Stone, Metal, Wood, Glass, Generic }
    private const int CatCount = 5;

    /// <summary>
    /// Each array holds one list per Cat, indexed by (int)Cat.
    /// </summary>
    private static readonly List<AudioClip>[] _break = NewLists();
    private static readonly List<AudioClip>[] _impact = NewLists();
    /// <summary>
    /// Ready treats zero as "nothing collected yet", and only Clear resets it.
    /// </summary>
    public static int ClipCount { get; private set; }

    private static List<AudioClip>[] NewLists()
    {
        var a = new List<AudioClip>[CatCount];
        for (int i = 0; i < CatCount; i++) a[i] = new List<AudioClip>();
        return a;
    }

    // ---------------------------------------------------------------- 수집

    // 아예 쓰지 않는 소리(걸음·음악·대사·총…). 엉뚱한 소리가 잡히는 것을 막는다.
    private static readonly string[] Exclude =
    {
        "music", "vo_", "voice", "amb", "loop", "ui_", "foot", "step", "gun", "shot", "fire",
        "reload", "mag", "whoosh", "swing", "grab", "npc", "scream", "pain", "death", "breath",
        "heart", "engine", "hum", "talk", "song", "beep", "click", "zap", "laser", "button",
        "menu", "flesh", "blood", "gore"
    };

    private static readonly string[] BreakWords =
    {
        "break", "destr", "shatter", "crumble", "debris", "rubble", "smash", "crash", "collapse",
        "crack", "splinter"
    };

    private static readonly string[] ImpactWords =
    {
        "impact", "hit", "thud", "bang", "clang", "slam", "drop", "bump", "knock", "collide",
        "collision"
    };

    /// <summary>
    /// Holds the instance IDs of added clips, so a clip lands in only one list overall. A clip
    /// already taken from a prop's destruction set is not added again by the name pass or as an
    /// impact sound.
    /// </summary>
    private static readonly HashSet<int> _seen = new();

    /// <summary>
    /// This is a plain case-sensitive substring test, so it only works because callers lowercase
    /// the input and the word lists are lowercase.
    /// </summary>
    private static bool Has(string s, string[] words)
    {
        foreach (var w in words)
            if (s.Contains(w)) return true;
        return false;
    }

    /// <summary>이름이나 경로로 재료를 정한다. 못 알아보면 "기타".</summary>
    private static Cat Classify(string s)
    {
        // The first match wins, so the order matters. For example, "glass_crate" becomes Glass
        // rather than Wood, and "wood_pipe" becomes Metal.
        if (s.Contains("glass") || s.Contains("window") || s.Contains("shatter")) return Cat.Glass;
        if (s.Contains("metal") || s.Contains("steel") || s.Contains("iron") || s.Contains("clang") ||
            s.Contains("sheet") || s.Contains("pipe")) return Cat.Metal;
        if (s.Contains("wood") || s.Contains("plank") || s.Contains("crate") || s.Contains("splinter") ||
            s.Contains("timber")) return Cat.Wood;
        if (s.Contains("concrete") || s.Contains("stone") || s.Contains("rock") || s.Contains("brick") ||
            s.Contains("rubble") || s.Contains("debris") || s.Contains("gravel") || s.Contains("cement") ||
            s.Contains("dirt") || s.Contains("tile") || s.Contains("plaster") || s.Contains("crumble")) return Cat.Stone;
        return Cat.Generic;
    }

    /// <summary>지형 재료 프로필에서 소리 재료로.</summary>
    public static Cat FromProfile(MaterialProfile? p)
    {
        // The match is by reference identity, and null or any other profile maps to Stone.
        if (p is null) return Cat.Stone;
        if (ReferenceEquals(p, MaterialProfiles.Metal)) return Cat.Metal;
        if (ReferenceEquals(p, MaterialProfiles.Wood)) return Cat.Wood;
        if (ReferenceEquals(p, MaterialProfiles.Glass)) return Cat.Glass;
        return Cat.Stone;
    }

    private static void Add(List<AudioClip> list, AudioClip? c)
    {
        if (c is null) return;
        // HashSet.Add returns false for an ID it already holds, so duplicates stop here before
        // ClipCount grows.
        if (!_seen.Add(c.GetInstanceID())) return;
        list.Add(c);
        ClipCount++;
    }

    public static void Build()
    {
        // Clearing first stops repeated builds from piling up, and stamping _lastRescan makes
        // Ready wait another 20 seconds before retrying.
        Clear();
        _lastRescan = Time.time;
        int byProp = 0, byName = 0;

        // 1) 소품이 갖고 있는 소리 그대로
        try
        {
            foreach (var sfx in Resources.FindObjectsOfTypeAll<Il2CppSLZ.Marrow.ImpactSFX>())
            {
                if (sfx == null) continue;
                // The object name and surface name are joined and lowercased so that Classify's
                // lowercase words can match either one.
                var cat = Classify((sfx.gameObject.name + " " + SlzBridge.SurfaceName(sfx.gameObject)).ToLowerInvariant());
                int before = ClipCount;
                if (sfx.destruction != null)
                    foreach (var c in sfx.destruction) Add(_break[(int)cat], c);
                if (sfx.impactHard != null)
                    foreach (var c in sfx.impactHard) Add(_impact[(int)cat], c);
                // Only clips that were actually new are counted, taken from the change in
                // ClipCount.
                byProp += ClipCount - before;
            }
        }
        catch (System.Exception ex) { Log.Debug("ImpactSFX 소리 수집 실패: " + ex.Message); }

        // 2) 일반 AudioClip — 이름으로 분류
        try
        {
            foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
            {
                if (c == null) continue;
                var s = (c.name ?? "").ToLowerInvariant();
                if (s.Length == 0 || Has(s, Exclude)) continue;
                // 충돌·파괴 소리는 짧다. 4초가 넘는 건 음악이나 대사일 가능성이 높다.
                try { if (c.length > 4f || c.length < 0.05f) continue; } catch { }
                int before = ClipCount;
                var cat = Classify(s);
                // Break words win over impact words, so "crate_break_hit" goes to the break list.
                // A name with neither kind of word is dropped.
                if (Has(s, BreakWords)) Add(_break[(int)cat], c);
                else if (Has(s, ImpactWords)) Add(_impact[(int)cat], c);
                byName += ClipCount - before;
            }
        }
        catch (System.Exception ex) { Log.Debug("AudioClip 수집 실패: " + ex.Message); }

        Log.Msg($"게임 소리 수집: 소품 {byProp}개 + 이름 {byName}개 " +
                $"(파괴 돌{_break[0].Count}/금속{_break[1].Count}/나무{_break[2].Count}/유리{_break[3].Count}/기타{_break[4].Count}, " +
                $"충돌 돌{_impact[0].Count}/금속{_impact[1].Count}/나무{_impact[2].Count}/유리{_impact[3].Count}/기타{_impact[4].Count})");
    }

    public static void Clear()
    {
        foreach (var l in _break) l.Clear();
        foreach (var l in _impact) l.Clear();
        _seen.Clear();
        ClipCount = 0;
    }
    /// <summary>
    /// Starting at -100 lets the first Ready call with an empty bank rebuild at once, since 0 minus
    /// -100 is more than 20.
    /// </summary>
    private static float _lastRescan = -100f;

    // ---------------------------------------------------------------- 선택·재생

    /// <summary>같은 재료의 소리. 없으면 다른 재료로 넘긴다.</summary>
    private static AudioClip? Pick(List<AudioClip>[] primary, List<AudioClip>[] secondary, Cat cat)
    {
        // Fallbacks run in this order: the same category in primary, then Generic in primary, then
        // the same category in secondary. Next come Stone lists (skipped for Metal), and last the
        // first non-empty primary list from Stone onward.
        var c = PickFrom(primary[(int)cat]) ?? PickFrom(primary[(int)Cat.Generic])
                ?? PickFrom(secondary[(int)cat]);
        if (c is null && cat != Cat.Metal) c = PickFrom(primary[(int)Cat.Stone]) ?? PickFrom(secondary[(int)Cat.Stone]);
        if (c is null) for (int i = 0; i < CatCount && c is null; i++) c = PickFrom(primary[i]);
        return c;
    }

    private static AudioClip? PickFrom(List<AudioClip> l)
    {
        // Makes at most three random draws. Dead entries, meaning destroyed Unity clips, are
        // removed as they are found, so null can come back after three dead draws even while live
        // clips remain.
        for (int tries = 0; tries < 3 && l.Count > 0; tries++)
        {
            int i = _rng.Range(0, l.Count);
            var c = l[i];
            if (c != null) return c;
            l.RemoveAt(i);
        }
        return null;
    }

    private static bool TakePlaySlot()
    {
        float now = Time.time;
        // Two limits apply: a 0.05 s gap between plays, and at most eight plays per 0.5 s window.
        // A request every 0.05 s gets eight through, and the next ones fail until the window
        // resets.
        if (now < _nextAllowed) return false;
        // 0.5초 동안 8번까지만 — 와르르 무너질 때 소리가 겹쳐 시끄럽지 않게.
        if (now - _windowStart > 0.5f) { _windowStart = now; _windowCount = 0; }
        if (_windowCount >= 8) return false;
        _windowCount++;
        _nextAllowed = now + 0.05f;
        return true;
    }
    private static float _nextAllowed, _windowStart;
    private static int _windowCount;

    private static void Play(AudioClip? clip, V3 pos, float volume, float pitch)
    {
        if (clip is null) return;
        try
        {
            var group = Il2CppSLZ.Marrow.Audio.Audio3dManager.impact;
            Il2CppSLZ.Marrow.Audio.Audio3dManager.PlayAtPoint(
                clip, pos.U, group,
                MathUtil.Clamp(volume, 0f, 1.5f), pitch,
                new Il2CppSystem.Nullable<float>(0f),
                new Il2CppSystem.Nullable<float>(1.5f),
                new Il2CppSystem.Nullable<float>(1f));
        }
        catch (System.Exception ex) { Log.Debug("소리 재생 실패: " + ex.Message); }
    }

    private static bool Ready()
    {
        if (!Settings.SoundEnabled.Value) return false;
        // 맵을 읽은 뒤에 재료별 음원이 로드되는 경우가 많아, 시간이 지나면 다시 모은다.
        if (ClipCount == 0 && Time.time - _lastRescan > 20f) Build();
        return ClipCount > 0;
    }

    /// <summary>큰 쪼개짐. 재료에 맞는 소리.</summary>
    public static void PlayBreak(V3 pos, MaterialProfile prof, float amount, ImpactKind kind)
    {
        if (!Ready() || !TakePlaySlot()) return;
        var cat = FromProfile(prof);
        var clip = Pick(_break, _impact, cat);
        // Bullets use 0.35 of the setting. Other impacts scale from 0.55 to 1.0, so an amount of
        // 0.5 gives 0.775. For non-bullets, pitch drops as amount grows and reaches 0.88 at amount
        // 1, while bullets are raised by 1.15.
        float vol = Settings.SoundVolume.Value * (kind == ImpactKind.Bullet ? 0.35f : 0.55f + 0.45f * MathUtil.Clamp01(amount));
        float pitch = _rng.Range(0.9f, 1.08f) * (kind == ImpactKind.Bullet ? 1.15f : 1f - 0.12f * MathUtil.Clamp01(amount));
        Play(clip, pos, vol, pitch);
    }

    /// <summary>약한 찌그러짐. 쇠 충돌 소리.</summary>
    public static void PlayDent(V3 pos, float amount)
    {
        if (!Ready() || !TakePlaySlot()) return;
        // Dents prefer impact lists under Metal, and since the category is Metal, the Stone
        // fallback is skipped.
        var clip = Pick(_impact, _break, Cat.Metal);
        // Volume runs from 0.5 to 1.0 of the setting as amount goes from 0 to 1, with a lowered
        // pitch.
        Play(clip, pos, Settings.SoundVolume.Value * (0.5f + 0.5f * MathUtil.Clamp01(amount)), _rng.Range(0.8f, 0.95f));
    }

    /// <summary>조각이 떨어질 때의 묵직한 소리.</summary>
    public static void PlayChunkFall(V3 pos, MaterialProfile? prof)
    {
        if (!Ready() || !TakePlaySlot()) return;
        var clip = Pick(_break, _impact, FromProfile(prof));
        // A lower pitch range than PlayBreak's gives falling chunks a heavier sound.
        Play(clip, pos, Settings.SoundVolume.Value * 1.1f, _rng.Range(0.7f, 0.82f));
    }

    /// <summary>
    /// Shared by the clip picks and the pitch variation.
    /// </summary>
    private static readonly Rng _rng = new(0xA0D10u);
}
