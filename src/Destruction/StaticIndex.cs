/*
 * Keeps a spatial index of static map colliders and mesh renderers that count as breakable.
 * BeginScan builds the layer mask and snapshots every Collider and MeshRenderer. StepScan then
 * vets and registers them within a per-call time budget, colliders first. Each accepted entry's
 * list position goes into every 6-unit grid cell its bounds touch, or into a large list when that
 * would pass 512 cells. Queries check the large list plus the covered cells, deduped through one
 * shared set. IsMapCollider can also register colliders lazily, and spawned pieces are tracked
 * apart by palette byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MapDestruction.Core;
using MapDestruction.Detection;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Destruction;

/// <summary>
/// 맵의 정적(비이동) 렌더러와 콜라이더를 스캔하여 공간 해시에 등록한다.
///
/// 구현 주의(IL2CPP):
/// • FindObjectsOfType&lt;T&gt;()는 프로세스 내 모든 씬의 모든 렌더러를 건드린다.
///   그래서 스캔은 레벨 로드 시 1회만 한다.
/// </summary>
public static class StaticIndex
{
    private static readonly List<RendererEntry> _renderers = new();
    private static readonly List<ColliderEntry> _colliders = new();

    // 공간 해시 — MaxHashCells개 셀을 넘는 큰 물체는 여기 넣지 않고 전역(_large) 목록으로 분리한다.
    private const float HashCell = 6f;
    private const int MaxHashCells = 512;

    /// <summary>
    /// Keys are grid cells (bounds divided by HashCell, then floored). Values are positions in
    /// _renderers or _colliders, so those lists must only grow until Clear, or the stored positions
    /// would point at the wrong entries.
    /// </summary>
    private static readonly Dictionary<Int3, List<int>> _rHash = new();
    private static readonly Dictionary<Int3, List<int>> _cHash = new();
    /// <summary>
    /// Accepted collider entries by instance ID, so TryAddCollider hands back an existing entry
    /// instead of registering a duplicate.
    /// </summary>
    private static readonly Dictionary<int, ColliderEntry> _colById = new();
    private static readonly HashSet<int> _rendIds = new();
    /// <summary>
    /// Instance IDs of colliders on spawned pieces, mapped to their palette byte. Such colliders
    /// are never registered as map colliders.
    /// </summary>
    private static readonly Dictionary<int, byte> _pieceIds = new();
    /// <summary>
    /// Collider IDs that failed QualifiesCollider, cached so repeat IsMapCollider calls skip the
    /// checks. Renderer rejections are not cached.
    /// </summary>
    private static readonly HashSet<int> _rejected = new();
    private static readonly List<int> _rLarge = new();
    private static readonly List<int> _cLarge = new();

    /// <summary>
    /// Matches names such as "Wall_LOD1" or "wall lod 2". "Wall_LOD0" does not match, so only the
    /// base level of detail is indexed.
    /// </summary>
    private static readonly Regex LodRx = new(@"lod[_\s]?[1-9]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ---- 레이어 마스크 ----
    private static string[] _excludedKeywords = Array.Empty<string>();
    /// <summary>
    /// Starts as every layer until BeginScan rebuilds it from the excluded-keyword setting.
    /// </summary>
    public static int MapLayerMask { get; private set; } = ~0;

    private const float MaxRendererSize = 1500f;

    /// <summary>어떤 렌더러가 왜 제외되는지 집계하기 위함.</summary>
    private static readonly Dictionary<string, int> _rejectCounts = new();
    /// <summary>
    /// Shared scratch set for Query deduplication. Query is therefore not reentrant, and each call
    /// wipes the previous call's set.
    /// </summary>
    private static readonly HashSet<int> _seen = new();
    /// <summary>
    /// Reused buffer for FindRendererOverlapping; its contents are overwritten on every call.
    /// </summary>
    private static readonly List<RendererEntry> _tmpR = new();

    /// <summary>스캔이 하나라도 켜져 있으면 true.</summary>
    public static bool Scanning => _scanCols != null || _scanRends != null;

    public static int RendererCount => _renderers.Count;
    public static int ColliderCount => _colliders.Count;

    // ---------------- 레벨 로드 시 1회 스캔 ----------------

    // 스캔은 프레임당 조금씩 나눠 한다. 한 번에 하면 로드 순간 프레임이 수백 ms
    // 멈추고, 등록 도중에도 레이캐스트가 그 슬라이스만 등록된 반쪽 인덱스를 보게 된다.
    private static Collider[]? _scanCols;
    private static MeshRenderer[]? _scanRends;
    /// <summary>
    /// One cursor serves both arrays: it walks _scanCols, then is reset to 0 for _scanRends.
    /// </summary>
    private static int _scanIdx;
    private static int _scanAddedC;
    private static int _scanAddedR;

    /// <summary>레벨 로드 시 1회: 렌더러/콜라이더 스캔을 시작한다(등록은 StepScan이 나눠 한다).</summary>
    public static void BeginScan()
    {
        BuildLayerMask();

        // 씬의 모든 Collider/MeshRenderer를 훑는다. 레벨 로드 때 1회만 호출된다.
        _scanCols = UnityEngine.Object.FindObjectsOfType<Collider>();
        _scanRends = UnityEngine.Object.FindObjectsOfType<MeshRenderer>();
        _scanIdx = 0; _scanAddedC = 0; _scanAddedR = 0;
        _rejectCounts.Clear();
        Log.Msg($"맵 스캔 시작: 콜라이더 {_scanCols.Length}개, 렌더러 {_scanRends.Length}개 검사");
    }

    /// <summary>호출자가 준 시간 예산 동안만 등록을 계속한다. 끝나면 true.</summary>
    public static bool StepScan(Stopwatch sw, double budgetMs)
    {
        // Returns true at once when no scan is pending, so repeated calls after completion do
        // nothing.
        if (!Scanning) return true;
        if (_scanCols != null)
        {
            // 충돌체를 먼저 다 등록해 "충돌은 되는데 안 부서지는" 구간을 없앤다.
            while (_scanIdx < _scanCols.Length)
            {
                // A failing item is skipped without being counted. The cursor still advances, so
                // one bad object cannot stall the scan.
                try { if (TryAddCollider(_scanCols[_scanIdx]) != null) _scanAddedC++; } catch { }
                _scanIdx++;
                // The budget is checked after each item, so every call registers at least one item
                // even with a tiny budget. The stopwatch belongs to the caller, so time spent
                // before this call counts against the budget.
                if (sw.Elapsed.TotalMilliseconds > budgetMs) return false;
            }
            // Nulling the array ends the collider phase. Scanning stays true until _scanRends is
            // nulled as well.
            _scanCols = null; _scanIdx = 0;
        }
        if (_scanRends != null)
        {
            while (_scanIdx < _scanRends.Length)
            {
                try { if (TryAddRenderer(_scanRends[_scanIdx])) _scanAddedR++; } catch { }
                _scanIdx++;
                if (sw.Elapsed.TotalMilliseconds > budgetMs) return false;
            }
            _scanRends = null; _scanIdx = 0;
        }
        Log.Msg($"맵 스캔 완료: 콜라이더 +{_scanAddedC} (총 {_colliders.Count}, 큰 것 {_cLarge.Count}), 렌더러 +{_scanAddedR} (총 {_renderers.Count}, 큰 것 {_rLarge.Count})");
        Log.Msg("렌더러 제외 사유: " + RejectSummary());
        return true;
    }

    /// <summary>설정의 제외 키워드로 레이어 마스크를 만든다.</summary>
    private static void BuildLayerMask()
    {
        // Example: " Player, UI ," becomes "player" and "ui". The split drops the empty piece, and
        // the loop below trims the rest.
        _excludedKeywords = (Settings.ExcludedLayerKeywords.Value ?? "")
            .ToLowerInvariant()
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < _excludedKeywords.Length; i++) _excludedKeywords[i] = _excludedKeywords[i].Trim();

        int mask = 0;
        for (int l = 0; l < 32; l++)
        {
            // Unnamed layers above 0 are always included, since there is no name to match. Named
            // layers are included unless a keyword matches.
            if (string.IsNullOrEmpty(LayerMask.LayerToName(l)) && l > 0) { mask |= 1 << l; continue; }
            if (!LayerExcluded(l)) mask |= 1 << l;
        }
        MapLayerMask = mask;
    }

    private static bool LayerExcluded(int layer)
    {
        string name = (LayerMask.LayerToName(layer) ?? "").ToLowerInvariant();
        // Unnamed layers never count as excluded.
        if (name.Length == 0) return false;
        foreach (var kw in _excludedKeywords)
            if (kw.Length > 0 && name.Contains(kw)) return true;
        return false;
    }

    /// <summary>모드가 만든 오브젝트(MD_ 접두사)인지.</summary>
    private static bool IsOurs(GameObject go) => go.name.StartsWith("MD_", StringComparison.Ordinal);

    // ---------------- 충돌체 ----------------

    public static ColliderEntry? TryAddCollider(Collider c)
    {
        if (c == null) return null;
        int id = c.GetInstanceID();
        // An already registered collider returns the same entry, so repeat calls are cheap and
        // never add a duplicate.
        if (_colById.TryGetValue(id, out var found)) return found;
        // Known rejects and spawned pieces return null without being checked again.
        if (_rejected.Contains(id) || _pieceIds.ContainsKey(id)) return null;
        if (!QualifiesCollider(c)) { _rejected.Add(id); return null; }

        // The box is taken once here and never refreshed, so it reflects where the collider was at
        // registration.
        var e = new ColliderEntry { Collider = c, Id = id, Box = Box3.FromBounds(c.bounds) };
        try { e.UnderBody = c.attachedRigidbody != null; } catch { }
        _colById[id] = e;
        _colliders.Add(e);
        // The position just appended is what the hash stores.
        Insert(_cHash, _cLarge, e.Box, _colliders.Count - 1);
        // Every registered collider gets an ImpactSensor, added only when the object has none yet.
        AttachSensor(c.gameObject);
        return e;
    }

    private static bool QualifiesCollider(Collider c)
    {
        try
        {
            if (!c.enabled || c.isTrigger) return false;
            var rb = c.attachedRigidbody;
            // A collider on a rigidbody still qualifies when SlzBridge.IsStaticBody accepts it.
            if (rb != null && !SlzBridge.IsStaticBody(rb, c)) return false;

            GameObject go = c.gameObject;
            if (!go.activeInHierarchy || IsOurs(go)) return false;
            if (LayerExcluded(go.layer)) return false;                  // 부서지지 않을 것의 충돌체는 두지 않는다
            // Anything under a player rig is skipped.
            if (c.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null) return false;

            // Only mesh, box, sphere and capsule colliders qualify; any other collider type is
            // rejected.
            if (c.TryCast<MeshCollider>() == null && c.TryCast<BoxCollider>() == null &&
                c.TryCast<SphereCollider>() == null && c.TryCast<CapsuleCollider>() == null) return false;
            var s = Box3.FromBounds(c.bounds).Size;
            // 하늘 돔·맵 전체 같은 초대형 충돌체는 제외한다.
            if (s.x > 3000f || s.y > 3000f || s.z > 3000f) return false;
            return true;
        }
        catch { return false; }
    }

    // ---------------- 렌더러 ----------------

    private static bool TryAddRenderer(MeshRenderer r)
    {
        if (r == null) return false;
        int id = r.GetInstanceID();
        // A duplicate returns false. Rejected renderers are not remembered and would be vetted
        // again if passed in.
        if (_rendIds.Contains(id)) return false;
        if (!QualifiesRenderer(r)) return false;

        _rendIds.Add(id);
        var e = new RendererEntry { Renderer = r, Id = id, Box = Box3.FromBounds(r.bounds) };
        // 리지드바디 아래 있는지 기억해 둔다.
        try { e.UnderBody = r.GetComponentInParent<Rigidbody>() != null; } catch { }
        // 속한 LODGroup을 기억해 둔다.
        try { e.Lod = r.GetComponentInParent<LODGroup>(); } catch { }
        _renderers.Add(e);
        // Uses the same list-position scheme as colliders, so _renderers must only grow until
        // Clear.
        Insert(_rHash, _rLarge, e.Box, _renderers.Count - 1);
        return true;
    }

    private static bool QualifiesRenderer(MeshRenderer r)
    {
        // The rejection counts gathered here feed RejectSummary's log line at the end of the scan.
        var reason = RendererRejectReason(r);
        if (reason == null) return true;
        // The key is the reason string itself. For excluded layers and errors it includes the
        // layer name or exception message, so each of those gets its own count.
        _rejectCounts.TryGetValue(reason, out int n);
        _rejectCounts[reason] = n + 1;
        return false;
    }

    /// <summary>왜 파괴 대상이 아닌지 (맞으면 null). 천장 진단에서 이웃을 하나씩 설명할 때도 쓴다.</summary>
    public static string? RendererRejectReason(MeshRenderer r)
    {
        try
        {
            if (!r.enabled) return "꺼진 렌더러";
            var go = r.gameObject;
            if (!go.activeInHierarchy) return "비활성 오브젝트";
            if (IsOurs(go)) return "모드가 만든 조각";
            if (LayerExcluded(go.layer)) return "제외 레이어(" + LayerMask.LayerToName(go.layer) + ")";
            if (LodRx.IsMatch(go.name)) return "LOD1 이상";                  // LOD0만 처리한다
            // 하늘 돔처럼 거대한 렌더러는 제외
            var sz = Box3.FromBounds(r.bounds).Size;
            // The limit is 1500 units on any axis, half the 3000 limit used for colliders.
            if (sz.x > MaxRendererSize || sz.y > MaxRendererSize || sz.z > MaxRendererSize) return "너무 큼(하늘 등)";

            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return "메시 없음";
            var rb = r.GetComponentInParent<Rigidbody>();
            // The rigidbody is searched up the parent chain here, while colliders use
            // attachedRigidbody.
            if (rb != null && !SlzBridge.IsStaticBody(rb, r))
                return SlzBridge.IsPropOrEntity(r) ? "소품/NPC" : "움직이는 물체(리지드바디)";
            if (r.GetComponentInParent<Il2CppSLZ.Marrow.RigManager>() != null) return "플레이어";
            Il2CppReferenceArray<Material>? mats = r.sharedMaterials;
            if (mats == null || mats.Length == 0) return "재질 없음";
            // 렌더 큐가 반투명 이상이면 제외한다.
            foreach (var m in mats)
            {
                if (m == null) return "빈 재질";
                // One material above 2500 rejects the whole renderer. For example, Unity's
                // standard transparent queue of 3000 fails this check.
                if (m.renderQueue > 2500) return "투명 재질";
            }
            return null;
        }
        catch (Exception ex) { return "검사 오류: " + ex.Message; }
    }

    /// <summary>
    /// Lists each reason with its count in dictionary order, or "없음" when nothing was rejected.
    /// </summary>
    public static string RejectSummary()
    {
        var parts = new List<string>();
        foreach (var kv in _rejectCounts) parts.Add($"{kv.Key} {kv.Value}");
        return parts.Count > 0 ? string.Join(", ", parts) : "없음";
    }

    /// <summary>특정 월드 지점을 덮는 렌더러가 왜 목록에 없는지 설명한다(천장 진단용).</summary>
    public static string ExplainAt(V3 p)
    {
        // This is a 0.3-unit cube around the point. Any renderer whose bounds touch it is
        // explained.
        var box = new Box3(p - new V3(0.15f, 0.15f, 0.15f), p + new V3(0.15f, 0.15f, 0.15f));
        var parts = new List<string>();
        try
        {
            // Searches every live Renderer in all scenes rather than the index, so it also reports
            // renderers the scan never registered. This is a full scene search on each call.
            foreach (var rend in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (rend == null) continue;
                Box3 rendBox;
                try { rendBox = Box3.FromBounds(rend.bounds); } catch { continue; }
                if (!rendBox.Intersects(box)) continue;

                string name;
                try { name = rend.gameObject.name; } catch { name = "?"; }

                var mr = rend.TryCast<MeshRenderer>();
                string verdict;
                if (mr == null) verdict = "MeshRenderer 가 아님(스킨드/파티클 등)";
                else
                {
                    // Linear search of the whole renderer list by instance ID.
                    var ent = _renderers.Find(e => e.Renderer != null && e.Id == mr.GetInstanceID());
                    if (ent != null)
                        verdict = ent.Takeover != null ? "인수 성공" : ent.Failed ? "인수 실패" : "대상(아직 인수 전)";
                    else
                        verdict = RendererRejectReason(mr) ?? "대상 조건은 맞지만 목록에 없음(스캔 후 생성됨)";
                }
                parts.Add("'" + name + "': " + verdict);
                // Stops after eight renderers.
                if (parts.Count >= 8) break;
            }
        }
        catch (Exception ex) { parts.Add("진단 오류: " + ex.Message); }
        return parts.Count > 0 ? string.Join(" | ", parts) : "이 지점을 덮는 렌더러가 하나도 없음 (보이지 않는 충돌체)";
    }

    private static void AttachSensor(GameObject go)
    {
        try { if (go.GetComponent<ImpactSensor>() == null) go.AddComponent<ImpactSensor>(); }
        catch (Exception e) { Log.Debug("센서 부착 실패: " + e.Message); }
    }

    // ---------------- 파편(우리가 만든 조각) ----------------

    public static void RegisterPiece(Collider c, byte palette)
    {
        // Records the palette and attaches a sensor. After this, TryAddCollider refuses the
        // collider and IsMapCollider reports it as map without indexing it.
        if (c == null) return;
        _pieceIds[c.GetInstanceID()] = palette;
        AttachSensor(c.gameObject);
    }

    public static void UnregisterPiece(Collider c)
    {
        // Only the palette mapping is dropped; a sensor already on the object stays.
        if (c != null) _pieceIds.Remove(c.GetInstanceID());
    }

    public static bool TryGetPiecePalette(int colliderId, out byte palette)
        => _pieceIds.TryGetValue(colliderId, out palette);

    /// <summary>맵 충돌체인지 판정한다(자동 등록 포함, 제외 레이어/제외 목록 반영).</summary>
    public static bool IsMapCollider(Collider c)
    {
        if (c == null) return false;
        int id = c.GetInstanceID();
        // Pieces count as map colliders here even though they are never in the index.
        if (_pieceIds.ContainsKey(id) || _colById.ContainsKey(id)) return true;
        if (_rejected.Contains(id)) return false;
        // Unknown colliders are vetted and registered on the spot, so the index can grow after the
        // scan.
        return TryAddCollider(c) != null;
    }

    public static ColliderEntry? GetCollider(Collider c)
        => c != null && _colById.TryGetValue(c.GetInstanceID(), out var e) ? e : null;

    // ---------------- 공간 해시 ----------------

    private static void Insert(Dictionary<Int3, List<int>> hash, List<int> large, Box3 b, int index)
    {
        // Example: bounds from (0,0,0) to (13,5,1) give cells (0,0,0) through (2,0,0). That is 3
        // cells, and each one stores this index.
        var lo = Int3.Floor(b.Min / HashCell);
        var hi = Int3.Floor(b.Max / HashCell);
        long cells = (long)(hi.X - lo.X + 1) * (hi.Y - lo.Y + 1) * (hi.Z - lo.Z + 1);
        // A 60-unit cube spans 11 cells per axis, 1331 in all, so it goes to the large list, which
        // every query scans. A non-positive count also lands there, so the entry stays findable.
        if (cells > MaxHashCells || cells <= 0) { large.Add(index); return; }
        for (int x = lo.X; x <= hi.X; x++)
            for (int y = lo.Y; y <= hi.Y; y++)
                for (int z = lo.Z; z <= hi.Z; z++)
                {
                    var key = new Int3(x, y, z);
                    if (!hash.TryGetValue(key, out var arr)) hash[key] = arr = new List<int>(4);
                    arr.Add(index);
                }
    }

    /// <summary>인덱스 기반 질의. 중간 리스트를 거치지 않으므로 매 프레임 할당이 없다.</summary>
    private static void Query<T>(Dictionary<Int3, List<int>> hash, List<int> large, List<T> src,
                                 Box3 q, Func<T, Box3> box, List<T> outList)
    {
        outList.Clear();
        _seen.Clear();
        // Large entries are tested first, against the exact query box.
        foreach (int i in large)
        {
            if (!_seen.Add(i)) continue;
            if (box(src[i]).Intersects(q)) outList.Add(src[i]);
        }

        var lo = Int3.Floor(q.Min / HashCell);
        var hi = Int3.Floor(q.Max / HashCell);
        long cells = (long)(hi.X - lo.X + 1) * (hi.Y - lo.Y + 1) * (hi.Z - lo.Z + 1);
        // A query covering more than 4096 cells returns only large-list hits. For example, a
        // radius-60 sphere query at the origin spans 21 cells per axis, 9261 in all, so grid
        // entries are not visited.
        if (cells > 4096 || cells <= 0) return;
        for (int x = lo.X; x <= hi.X; x++)
            for (int y = lo.Y; y <= hi.Y; y++)
                for (int z = lo.Z; z <= hi.Z; z++)
                {
                    var key = new Int3(x, y, z);
                    if (!hash.TryGetValue(key, out var arr)) continue;
                    for (int k = 0; k < arr.Count; k++)
                    {
                        int i = arr[k];
                        // An entry stored in several cells is added only once, because _seen
                        // records it.
                        if (!_seen.Add(i)) continue;
                        if (box(src[i]).Intersects(q)) outList.Add(src[i]);
                    }
                }
    }

    public static void QueryRenderers(V3 c, float r, List<RendererEntry> outList)
    {
        Query(_rHash, _rLarge, _renderers, new Box3(c - new V3(r, r, r), c + new V3(r, r, r)), e => e.Box, outList);
        // 박스 질의에 걸렸어도 구와 교차하지 않는 것은 뺀다
        outList.RemoveAll(e => !e.Box.IntersectsSphere(c, r));
    }

    public static void QueryColliders(V3 c, float r, List<ColliderEntry> outList)
    {
        Query(_cHash, _cLarge, _colliders, new Box3(c - new V3(r, r, r), c + new V3(r, r, r)), e => e.Box, outList);
        outList.RemoveAll(e => !e.Box.IntersectsSphere(c, r));
    }

    /// <summary>
    /// Box-only queries keep every box hit, with no sphere filter.
    /// </summary>
    public static void QueryRenderers(Box3 b, List<RendererEntry> outList)
        => Query(_rHash, _rLarge, _renderers, b, e => e.Box, outList);

    public static void QueryColliders(Box3 b, List<ColliderEntry> outList)
        => Query(_cHash, _cLarge, _colliders, b, e => e.Box, outList);

    /// <summary>붙임 지점 보정용. 가장 크게 겹치는 렌더러.</summary>
    public static RendererEntry? FindRendererOverlapping(Box3 b)
    {
        // Results land in the shared _tmpR buffer.
        QueryRenderers(b, _tmpR);
        // 겹친 부피 순으로 고른다.
        RendererEntry? best = null;
        float bestVol = -1f;
        foreach (var e in _tmpR)
        {
            var ov = V3.Min(e.Box.Max, b.Max) - V3.Max(e.Box.Min, b.Min);
            // Each axis overlap is clamped to at least 0.01, so boxes that only touch still score.
            // Overlaps of 2, 0 and 1 give 2 × 0.01 × 1 = 0.02. The method returns null when the
            // query finds nothing.
            float vol = MathF.Max(ov.x, 0.01f) * MathF.Max(ov.y, 0.01f) * MathF.Max(ov.z, 0.01f);
            if (vol > bestVol) { bestVol = vol; best = e; }
        }
        return best;
    }

    /// <summary>
    /// These are live views of the lists, and they grow as IsMapCollider registers colliders
    /// lazily.
    /// </summary>
    public static IEnumerable<RendererEntry> AllRenderers => _renderers;
    public static IEnumerable<ColliderEntry> AllColliders => _colliders;

    /// <summary>씬 전환 시 인덱스와 진행 중인 스캔을 모두 비운다.</summary>
    public static void Clear()
    {
        _renderers.Clear();
        _colliders.Clear();
        _rHash.Clear();
        _cHash.Clear();
        _rLarge.Clear();
        _cLarge.Clear();
        // Dropping both arrays stops any scan in progress, and StepScan then returns true right
        // away.
        _scanCols = null;
        _scanRends = null;
        _scanIdx = 0;
        _rejectCounts.Clear();
        _colById.Clear();
        _rendIds.Clear();
        _pieceIds.Clear();
        _rejected.Clear();
    }

    /// <summary>
    /// One accepted renderer with its registration-time box, LODGroup and parent-rigidbody flag.
    /// ExplainAt reads Takeover and Failed to report its takeover state.
    /// </summary>
    public sealed class RendererEntry
    {
        public MeshRenderer Renderer = null!;
        public int Id;
        public Box3 Box;
        public LODGroup? Lod;
        public RenderTakeover? Takeover;
        public bool Failed;
        public bool UnderBody;
        public bool ProxyPending;
        public string? ProxyFail;
        public bool AwaitingMesh;
    }

    /// <summary>
    /// One accepted collider with its registration-time box. UnderBody comes from
    /// attachedRigidbody.
    /// </summary>
    public sealed class ColliderEntry
    {
        public Collider Collider = null!;
        public int Id;
        public Box3 Box;
        public ColliderTakeover? Takeover;
        public bool Failed;
        public bool UnderBody;
        public bool AwaitingMesh;
    }
}
