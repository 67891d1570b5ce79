/*
 * Holds the per-level destruction state and drives it each frame within a time budget. QueueImpact
 * stores impacts in a bounded queue. Tick then does the static scan, chunk voxelization,
 * background-prepared takeovers of big meshes, retries and moved-object checks, and last the
 * impacts themselves. An impact runs only once every chunk in its influence sphere is voxelized.
 * It then takes over nearby renderers and colliders, applies damage, marks changed chunks dirty so
 * takeovers detach or rebuild them, and spawns effects. OnLevelLoaded must run first, and
 * OnLevelUnloaded cancels pending work and restores every original.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using MapDestruction.Core;
using MapDestruction.Effects;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MapDestruction.Destruction;

/// <summary>
/// 맵 단위 상태와 충격 처리 흐름. 충격을 큐에 받아 매 프레임 예산 안에서
/// 복셀화 → 인수 → 데미지 → 재메시 → 효과 순으로 처리한다.
/// </summary>
public static class DestructionManager
{
    public static bool Ready { get; private set; }
    public static Transform Root { get; private set; }
    public static readonly List<RenderTakeover> RenderTakeovers = new();
    public static readonly List<ColliderTakeover> ColliderTakeovers = new();

    /// <summary>
    /// When the queue is full, the oldest impact is dropped to make room for the newest one.
    /// </summary>
    private const int MaxQueued = 64;
    private static readonly Queue<ImpactEvent> _impacts = new();
    private static readonly List<VoxelizeJob> _voxJobs = new();
    /// <summary>
    /// Keys that already have a job in _voxJobs, so a chunk is never queued twice.
    /// </summary>
    private static readonly HashSet<Int3> _voxQueued = new();

    /// <summary>백그라운드로 준비 중이거나 조각을 만드는 중인 큰 메시 하나.</summary>
    private sealed class Pending
    {
        public StaticIndex.RendererEntry R;
        public StaticIndex.ColliderEntry C;
        /// <summary>
        /// Background Prepare job. When it yields a Prepared result, RT or CT is started from it
        /// and built step by step.
        /// </summary>
        public BackgroundJobs.Job Job;
        public RenderTakeover RT;
        public ColliderTakeover CT;
    }
    private static readonly List<Pending> _pending = new();
    /// <summary>
    /// Entries with a Pending in flight. TakeOverIn skips them until StepPending finishes or fails
    /// them.
    /// </summary>
    private static readonly HashSet<object> _busy = new();      // 준비/빌드 중인 항목
    /// <summary>
    /// Entries whose mesh data was not ready yet. Tick retries them at most once per second.
    /// </summary>
    private static readonly List<object> _awaiting = new();     // 게임 파일 준비를 기다리는 항목
    /// <summary>
    /// Collider instance ids already checked for having no renderer, so that debug line is logged
    /// once per collider.
    /// </summary>
    private static readonly HashSet<int> _explained = new();
    private static float _nextAwait, _nextWatch;

    /// <summary>
    /// Shared scratch lists that each StaticIndex query refills. Their contents hold only until the
    /// next query.
    /// </summary>
    private static readonly List<StaticIndex.RendererEntry> _rq = new();
    private static readonly List<StaticIndex.ColliderEntry> _cq = new();

    // ------------------------------------------------------------ level

    public static void OnLevelLoaded()
    {
        Settings.ApplyPreset();
        // The voxel world is reset with the preset's voxel size before the static scan starts.
        VoxelWorld.Reset(Settings.VoxelSize);
        StaticIndex.Clear();
        MaterialPalette.Clear();
        StaticIndex.BeginScan();
        Root = new GameObject("MD_Root").transform;
        DebrisSystem.Init();
        SoundBank.Build();
        FxAssets.Build();
        MeshReader.GpuDisabledForLevel = false;
        MeshReader.DeferBig = true;
        FusionCompat.CheckOnLevelLoad();
        Ready = true;
        Log.Msg($"맵 준비 완료 (복셀 {Settings.VoxelSize * 100f:0}cm, 소리 {SoundBank.ClipCount}개)");
    }

    public static void OnLevelUnloaded()
    {
        Ready = false;
        foreach (var p in _pending)
        {
            // Pending work is abandoned: jobs are flagged cancelled and partial builds aborted.
            // The list is then cleared so StepPending never sees them.
            if (p.Job != null) p.Job.Cancelled = true;
            p.RT?.AbortBuild();
            p.CT?.AbortBuild();
        }
        _pending.Clear();
        _busy.Clear();
        _awaiting.Clear();
        foreach (var t in RenderTakeovers) { t.Restore(); t.Entry.Takeover = null; }
        foreach (var t in ColliderTakeovers) { t.Restore(); t.Entry.Takeover = null; }
        RenderTakeovers.Clear();
        ColliderTakeovers.Clear();
        ObjectSplitter.Clear();
        DebrisSystem.Clear();
        Chips.Clear();
        Cracks.Clear();
        FxAssets.Clear();
        MaterialPalette.Clear();
        StaticIndex.Clear();
        VoxelWorld.Clear();
        _impacts.Clear();
        _voxJobs.Clear();
        _voxQueued.Clear();
        _explained.Clear();
        if (Root != null) Object.Destroy(Root.gameObject);
        Root = null;
        Log.Msg("맵 정리 완료 — 원본을 모두 되돌림");
    }

    public static void QueueImpact(ImpactEvent e)
    {
        if (!Ready) return;
        // The timestamp lets Tick discard impacts that have waited more than two seconds.
        e.Time = Time.time;
        if (_impacts.Count >= MaxQueued) _impacts.Dequeue();
        _impacts.Enqueue(e);
    }

    // ------------------------------------------------------------ frame

    public static void Tick()
    {
        if (!Ready || !Settings.Enabled.Value) return;
        var sw = Stopwatch.StartNew();
        double budget = Settings.FrameBudgetMs;
        float now = Time.time;

        // The scan, voxel jobs, pending builds and impacts all share one budget measured by sw.
        // Retries, move checks and the effect ticks at the end run whether or not the budget is
        // spent.
        if (StaticIndex.Scanning) StaticIndex.StepScan(sw, budget);

        while (_voxJobs.Count > 0 && sw.Elapsed.TotalMilliseconds < budget)
        {
            var j = _voxJobs[0];
            // Jobs run in order. A head job that does not finish within the budget stays at the
            // front and holds back the rest until the next frame.
            if (!j.Step(sw, budget)) break;
            _voxJobs.RemoveAt(0);
            _voxQueued.Remove(j.Chunk.Key);
        }

        StepPending(sw, budget);

        if (now >= _nextAwait && _awaiting.Count > 0)
        {
            _nextAwait = now + 1f;
            // The list is copied and cleared first because TryTake can put the same entry back on
            // _awaiting.
            var again = _awaiting.ToArray();
            _awaiting.Clear();
            foreach (var o in again) TryTake(o);
        }

        if (now >= _nextWatch)
        {
            _nextWatch = now + 0.5f;
            CheckMoved();
        }

        while (_impacts.Count > 0 && sw.Elapsed.TotalMilliseconds < budget)
        {
            var e = _impacts.Peek();
            if (now - e.Time > 2f) { _impacts.Dequeue(); continue; }
            // A not-ready impact stays at the head, so every impact behind it waits too. Its
            // missing chunks were already queued by Process.
            if (!Process(e)) break;          // 복셀화 대기 — 다음 프레임
            _impacts.Dequeue();
        }

        ObjectSplitter.Step();
        DebrisSystem.Tick();
        Chips.Tick(Time.deltaTime);
        Cracks.Tick(Time.deltaTime);
    }

    /// <summary>충격 하나를 처리한다. 복셀이 아직 준비되지 않았으면 false.</summary>
    private static bool Process(ImpactEvent e)
    {
        byte pal = MaterialPalette.ForCollider(e.Collider);
        var pe = MaterialPalette.Get(pal);
        var prof = pe?.Profile ?? MaterialProfiles.Default;

        float r = DamageModel.InfluenceRadius(e, prof);
        var keys = new List<Int3>();
        VoxelWorld.ChunksInSphere(e.Point, r, keys);
        // EnsureVoxelized runs for every key even after a chunk is found not ready, so one pass
        // queues all the missing chunks.
        bool ready = true;
        foreach (var k in keys)
        {
            EnsureVoxelized(k);
            if (!VoxelWorld.Get(k).Voxelized) ready = false;
        }
        if (!ready) return false;

        // The takeover region is the cube around the influence sphere. Each chunk's capability is
        // recomputed against that cube before damage is applied.
        var sphereBox = new Box3(e.Point - new V3(r, r, r), e.Point + new V3(r, r, r));
        TakeOverIn(sphereBox);
        foreach (var k in keys) VoxelWorld.Get(k).Capability = CapabilityOf(k, sphereBox);

        var flipped = new HashSet<Int3>();
        var res = DamageModel.Apply(e, prof, keys, flipped);
        if (res.Changed)
        {
            var dirty = res.ChangedChunks ?? new HashSet<Int3>();
            if (res.NeighborChunks != null) dirty.UnionWith(res.NeighborChunks);
            MarkDirty(dirty);
        }

        float crater = DamageModel.CraterRadius(e, prof);
        if (res.AnyErosion)
        {
            // Strength compares the removed volume with a hemisphere of crater radius. A crater of
            // 0.5 gives about 0.262, so removing 0.131 gives 0.5, and removing more than the
            // hemisphere clamps to 1.
            float craterVol = 2f / 3f * MathF.PI * crater * crater * crater;   // 반구
            float strength = MathUtil.Clamp01(res.RemovedVolume / MathF.Max(craterVol, 1e-6f));
            DebrisSystem.SpawnFromImpact(e, pe, res.RemovedVolume, crater);
            Chips.Spawn(e, pe, strength, crater);
            Cracks.Spawn(e, prof, crater, strength);
            SoundBank.PlayBreak(e.Point, prof, strength, e.Kind);
            Haptics.OnImpact(e, strength > 0.5f);
        }
        else if (res.AnyDisp)
        {
            // Dent loudness is energy divided by 400, clamped to 0 to 1; energy 200 plays at 0.5.
            SoundBank.PlayDent(e.Point, MathUtil.Clamp01(e.Energy / 400f));
            Haptics.OnImpact(e, false);
        }

        var dirtyI = new HashSet<Int3>();
        IslandDetector.Run(e, r, flipped, dirtyI);
        MarkDirty(dirtyI);
        ObjectSplitter.Consider(e, flipped, RenderTakeovers);

        // Add returns true only the first time for a collider, so this renderer lookup happens
        // once per collider per level.
        if (e.Collider != null && _explained.Add(e.Collider.GetInstanceID()))
        {
            StaticIndex.QueryRenderers(Box3.FromBounds(e.Collider.bounds), _rq);
            if (_rq.Count == 0) Log.Debug($"보이지 않는 충돌체 '{e.Collider.gameObject.name}': {StaticIndex.ExplainAt(e.Point)}");
        }
        return true;
    }

    /// <summary>충격 범위 안에서 청크 위 렌더러들이 모양 변화를 따라갈 수 있는 정도 (OpMesh.Caps).</summary>
    private static int CapabilityOf(Int3 k, Box3 sphereBox)
    {
        // Chunk k spans k to k+1 times ChunkWorld on each axis. With a size of 2, key (1,0,-1)
        // gives the box from (2,0,-2) to (4,2,0).
        float cw = VoxelWorld.ChunkWorld;
        var box = new Box3(new V3(k.X, k.Y, k.Z) * cw, new V3(k.X + 1, k.Y + 1, k.Z + 1) * cw);
        int cap = OpMesh.Caps.Full;
        StaticIndex.QueryRenderers(box, _rq);
        foreach (var re in _rq)
        {
            if (!re.Box.Intersects(sphereBox)) continue;
            var t = re.Takeover;
            // Any overlapping renderer that is not taken over, or not ready, makes the whole chunk
            // None at once. A proxy covering the chunk only lowers Full to BreakOnly.
            if (t == null || !t.Ready) return OpMesh.Caps.None;
            if (t.IsProxy && t.HasChunk(k)) cap = OpMesh.Caps.BreakOnly;
        }
        return cap;
    }

    // ------------------------------------------------------------ voxels / takeovers

    public static void EnsureVoxelized(Int3 key)
    {
        var ch = VoxelWorld.GetOrCreate(key);
        if (ch.Voxelized || !_voxQueued.Add(key)) return;
        _voxJobs.Add(new VoxelizeJob(ch));
    }

    public static void TakeOverIn(Box3 b)
    {
        StaticIndex.QueryRenderers(b, _rq);
        foreach (var e in _rq)
            if (e.Takeover == null && !e.Failed && !e.AwaitingMesh && !_busy.Contains(e)) TryTake(e);
        StaticIndex.QueryColliders(b, _cq);
        foreach (var e in _cq)
            if (e.Takeover == null && !e.Failed && !e.AwaitingMesh && !_busy.Contains(e)) TryTake(e);
    }

    /// <summary>렌더러 또는 콜라이더 항목 하나를 인수해 본다.</summary>
    private static void TryTake(object o)
    {
        // o is always one of the two entry types, and the other cast gives null.
        var re = o as StaticIndex.RendererEntry;
        var ce = o as StaticIndex.ColliderEntry;
        bool gpuOn = Settings.GpuMeshRead.Value && !MeshReader.GpuDisabledForLevel && UnityApi.GpuReadAvailable;
        string fail;
        if (re != null)
        {
            // AwaitingMesh is cleared before each attempt and set again below if the mesh data is
            // still pending.
            re.AwaitingMesh = false;
            var t = RenderTakeover.TryCreate(re, out fail);
            if (t != null) { re.Takeover = t; RenderTakeovers.Add(t); return; }
        }
        else
        {
            ce.AwaitingMesh = false;
            var t = ColliderTakeover.TryCreate(ce, out fail);
            if (t != null) { ce.Takeover = t; ColliderTakeovers.Add(t); return; }
        }

        // The reader state is read straight after TryCreate, with no other read in this method in
        // between. Deferred data sends the entry to a background Prepare; a pending read sends it
        // to the retry list.
        var d = MeshReader.LastDeferred;
        if (d != null)
        {
            _busy.Add(o);
            var p = new Pending { R = re, C = ce };
            p.Job = BackgroundJobs.Run(() =>
            {
                string f;
                object res = re != null ? RenderTakeover.Prepare(d, out f) : ColliderTakeover.Prepare(d, out f);
                // The job result is a Prepared object or a reason string, and StepPending tells
                // them apart by type.
                return res ?? f ?? "?";
            });
            _pending.Add(p);
            return;
        }
        if (MeshReader.LastPending)
        {
            if (re != null) re.AwaitingMesh = true; else ce.AwaitingMesh = true;
            _awaiting.Add(o);
            return;
        }
        // A failure with GPU reads on, whose source was GPU or unknown, turns GPU reads off for
        // the rest of the level.
        if (gpuOn && (MeshReader.LastSource == null || MeshReader.LastSource == "GPU"))
        {
            MeshReader.GpuDisabledForLevel = true;   // 자가진단: 이 맵에서는 GPU 읽기를 끈다
            Log.Msg("GPU 메시 읽기 실패 — 이 맵에서는 더 시도하지 않음: " + fail);
        }
        if (re != null && Settings.ProxyVisuals.Value)
        {
            var t = RenderTakeover.TryCreateProxy(re, out re.ProxyFail);
            if (t != null) { re.Takeover = t; RenderTakeovers.Add(t); return; }
            fail += " / 대리: " + re.ProxyFail;
        }
        // Failed keeps TakeOverIn from trying the entry again on this level.
        if (re != null) re.Failed = true; else ce.Failed = true;
        Log.Debug($"인수 실패 '{(re != null ? re.Renderer.gameObject.name : ce.Collider.gameObject.name)}': {fail}");
    }

    private static void StepPending(Stopwatch sw, double budget)
    {
        for (int i = 0; i < _pending.Count; i++)
        {
            var p = _pending[i];
            // First phase: wait for the job, then start the build from its Prepared result. Any
            // other result fails the entry.
            if (p.RT == null && p.CT == null)
            {
                if (!p.Job.Done) continue;
                if (p.Job.Result is RenderTakeover.Prepared rp) p.RT = RenderTakeover.BeginPrepared(p.R, rp);
                else if (p.Job.Result is ColliderTakeover.Prepared cp) p.CT = ColliderTakeover.BeginPrepared(p.C, cp);
                else
                {
                    if (p.R != null) p.R.Failed = true; else p.C.Failed = true;
                    Log.Debug("큰 메시 준비 실패: " + (p.Job.Error ?? p.Job.Result as string));
                    // The cast makes ?? return whichever of R or C is set, which is the same
                    // object TryTake added to _busy.
                    _busy.Remove((object)p.R ?? p.C);
                    _pending.RemoveAt(i--);
                    continue;
                }
            }
            // Each build step gets only the time left. Once the budget is spent, the remaining
            // entries wait for the next frame.
            double left = budget - sw.Elapsed.TotalMilliseconds;
            if (left <= 0) return;
            // BuildStep returns true when the build is complete, and only then is the takeover
            // registered and the Pending removed.
            if (p.RT != null && p.RT.BuildStep(left)) { p.R.Takeover = p.RT; RenderTakeovers.Add(p.RT); }
            else if (p.CT != null && p.CT.BuildStep(left)) { p.C.Takeover = p.CT; ColliderTakeovers.Add(p.CT); }
            else continue;
            _busy.Remove((object)p.R ?? p.C);
            _pending.RemoveAt(i--);
        }
    }

    /// <summary>움직인 원본의 인수를 되돌리고 그 자리의 복셀을 버린다.</summary>
    private static void CheckMoved()
    {
        var removed = new List<Int3>();
        // The loop walks backwards so that RemoveAt does not skip the next takeover.
        for (int i = RenderTakeovers.Count - 1; i >= 0; i--)
        {
            var t = RenderTakeovers[i];
            if (t.Watch == null || !t.Watch.Moved()) continue;
            t.Restore();
            t.Entry.Takeover = null;
            t.Entry.Failed = true;               // 움직이는 물체 — 다시 인수하지 않는다
            RenderTakeovers.RemoveAt(i);
            // Voxels inside the original's box are dropped, along with queued voxelize jobs for
            // those chunks.
            DropVoxels(t.Entry.Box, removed);
            Log.Debug($"움직인 렌더러를 되돌림: {t.Original.gameObject.name}");
        }
        for (int i = ColliderTakeovers.Count - 1; i >= 0; i--)
        {
            var t = ColliderTakeovers[i];
            if (t.Watch == null || !t.Watch.Moved()) continue;
            t.Restore();
            t.Entry.Takeover = null;
            t.Entry.Failed = true;
            ColliderTakeovers.RemoveAt(i);
            DropVoxels(t.Entry.Box, removed);
        }
    }

    private static void DropVoxels(Box3 box, List<Int3> removed)
    {
        VoxelWorld.RemoveInBox(box, removed);
        foreach (var k in removed) _voxQueued.Remove(k);
        _voxJobs.RemoveAll(j => removed.Contains(j.Chunk.Key));
    }

    public static void MarkDirty(HashSet<Int3> chunks)
    {
        foreach (var k in chunks)
        {
            // The first time a chunk is dirtied, a takeover detaches it into its own piece; later
            // changes rebuild that piece.
            foreach (var t in RenderTakeovers)
                if (t.HasChunk(k)) { if (!t.IsDetached(k)) t.Detach(k); else t.RebuildChunk(k); }
            foreach (var t in ColliderTakeovers)
                if (t.HasChunk(k)) { if (!t.IsDetached(k)) t.Detach(k); else t.RebuildChunk(k); }
            Chips.ValidateChunk(k);
            Cracks.ValidateChunk(k);
        }
    }
}
