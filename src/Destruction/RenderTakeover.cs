using System;
using System.Collections.Generic;
using System.Diagnostics;
using MapDestruction.Core;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;

namespace MapDestruction.Destruction
{
    /// <summary>
    /// 큰 정적 메시의 렌더 인수 + 정점 변형.
    /// 원본 MeshRenderer 를 끄고 묶음별 조각으로 대신 그린다.
    /// 원본 Mesh 는 건드리지 않음 — Restore 가 원본을 다시 켠다.
    /// </summary>
    public sealed class RenderTakeover
    {
        /// <summary>
        /// Only the prepared constructor sets this to false; the direct constructor builds every
        /// group before returning.
        /// </summary>
        public bool Ready { get; private set; } = true; // 묶음 만들기가 끝났는지
        public readonly StaticIndex.RendererEntry Entry;
        private readonly MeshRenderer _orig;
        private readonly Material[] _mats;
        private readonly ChunkedMesh _cm;
        private bool _origWasEnabled;
        private readonly string _name;

        /// <summary>묶음마다 그리는 조각</summary>
        private readonly Dictionary<Int3, GroupPiece> _groups = new();
        /// <summary>묶음에서 떼어낸 청크마다 그리는 조각</summary>
        private readonly Dictionary<Int3, ChunkPiece> _chunks = new();

        private RenderTakeover(StaticIndex.RendererEntry e, ChunkedMesh cm, Material[] overrideMats)
        {
            Entry = e;
            _orig = e.Renderer;
            _name = _orig.gameObject.name;
            IsProxy = overrideMats != null;
            if (overrideMats != null) _mats = overrideMats;
            else
            {
                var m = _orig.sharedMaterials;
                _mats = new Material[m.Length];
                for (int i = 0; i < m.Length; i++) _mats[i] = m[i];
            }
            _cm = cm;

            foreach (var g in _cm.Groups) BuildGroup(g);

            // LOD 0 is pinned while taken over; Restore passes -1 to release it.
            if (e.Lod != null) UnityApi.ForceLod(e.Lod, 0);
            // The enabled state is read before disabling, so Restore returns the renderer to its
            // prior state rather than always enabling it.
            _origWasEnabled = _orig.enabled;
            _orig.enabled = false;

            if (e.UnderBody) Watch = new MoveWatch(_orig.transform);
            Log.Debug($"렌더러 인수: {_name} (묶음 {_cm.GroupCount})");
        }

        /// <summary>
        /// Takeovers with more groups than this are refused, which bounds how many GameObjects one
        /// renderer can create.
        /// </summary>
        const int MaxGroups = 2500;

        /// <summary>렌더러를 바로 인수한다. 못하면 null + 이유.</summary>
        public static RenderTakeover? TryCreate(StaticIndex.RendererEntry e, out string? fail)
        {
            fail = null;
            MeshData? mesh;
            try
            {
                // Read exceptions become the failure reason instead of propagating.
                mesh = MeshReader.ReadRenderer(e.Renderer, out fail);
            }
            catch (Exception ex)
            {
                fail = ex.Message;
                return null;
            }
            if (mesh == null) return null;
            int max = Settings.MaxTakeoverTriangles.Value;
            if (mesh.TriangleCount > max)
            {
                fail = $"삼각형 {mesh.TriangleCount}개로 너무 큼";
                return null;
            }
            // The triangle limit also serves as the group split limit; Overflow reports it was
            // exceeded.
            var cm = new ChunkedMesh(mesh, VoxelWorld.ChunkWorld, GroupChunksFor(mesh.ComputeBounds()), max);
            if (cm.Overflow) { fail = "묶음 분할 후 삼각형이 너무 많음"; return null; }
            if (cm.GroupCount > MaxGroups) { fail = $"묶음 {cm.GroupCount}개로 너무 넓음"; return null; }
            return new RenderTakeover(e, cm, null);
        }

        /// <summary>
        /// Prepare 의 결과: 나눈 메시와 묶음별로 뽑아 둔 데이터.
        /// Unity 객체 생성은 BeginPrepared 이후 BuildStep 에서.
        /// </summary>
        public sealed class Prepared
        {
            internal ChunkedMesh Cm;
            public int Triangles;
            internal readonly Dictionary<Int3, MeshData> GroupData = new();
        }

        /// <summary>
        /// Ready 가 false 인 동안 예산(ms) 안에서 묶음을 하나씩 만든다.
        /// 다 만들면 원본을 끄고 true.
        /// </summary>
        public bool BuildStep(double budgetMs)
        {
            if (Ready) return true;
            var sw = Stopwatch.StartNew();
            // Elapsed time is checked before each group, so a positive budget builds at least one
            // group per call, and a single group can overrun the budget.
            while (_buildQueue.Count > 0 && sw.Elapsed.TotalMilliseconds < budgetMs)
                BuildGroup(_buildQueue.Dequeue());
            if (_buildQueue.Count > 0) return false;
            // Dropping the prepared data releases any entries that were never consumed.
            _prep = null;
            if (Entry.Lod != null) UnityApi.ForceLod(Entry.Lod, 0);
            // The original stays visible until every group exists, so no part of the mesh goes
            // undrawn mid-build.
            _origWasEnabled = _orig.enabled;
            _orig.enabled = false;
            if (Entry.UnderBody) Watch = new MoveWatch(_orig.transform);
            Ready = true;
            Log.Debug($"렌더러 인수(큰 메시): {_name} (묶음 {_cm.GroupCount})");
            return true;
        }

        /// <summary>BuildStep 이 끝나기 전에 취소 — 만든 조각을 지운다.</summary>
        public void AbortBuild()
        {
            // Once Ready, pieces belong to the live takeover and only Restore removes them. Before
            // Ready the original was never disabled, so nothing needs re-enabling here.
            if (Ready) return;
            foreach (var p in _groups.Values) DestroyPiece(p.Go, p.Mesh);
            _groups.Clear();
            _buildQueue.Clear();
        }

        /// <summary>
        /// 큰 메시를 읽고 나눠 묶음별 데이터를 뽑아 둔다. 못하면 null + 이유.
        /// </summary>
        public static Prepared? Prepare(MeshReader.Deferred d, out string? fail)
        {
            var mesh = d.Build(out fail);
            if (mesh == null) return null;
            int max = Settings.MaxTakeoverTriangles.Value;
            if (mesh.TriangleCount > max)
            {
                fail = $"삼각형 {mesh.TriangleCount}개로 너무 큼 (한도 {max})";
                return null;
            }
            var cm = new ChunkedMesh(mesh, VoxelWorld.ChunkWorld, GroupChunksFor(mesh.ComputeBounds()), max);
            if (cm.Overflow) { fail = "묶음 분할 후 삼각형이 너무 많음"; return null; }
            if (cm.GroupCount > MaxGroups) { fail = $"묶음 {cm.GroupCount}개로 너무 넓음"; return null; }

            var p = new Prepared { Cm = cm, Triangles = mesh.TriangleCount };
            foreach (var g in cm.Groups)
            {
                // Empty groups get no prepared data; BuildGroup hides them anyway.
                if (g.TriangleCount == 0) continue;
                p.GroupData[g.Key] = cm.Src.Extract(g.Sub);
            }
            return p;
        }

        // BuildStep 이 묶음 하나씩 만들 큐 — BeginPrepared 가 채우고 BuildStep 이 비움
        readonly Queue<ChunkedMesh.Group> _buildQueue;

        /// <summary>준비된 결과로 인수를 시작한다. 묶음은 BuildStep 이 만든다.</summary>
        public static RenderTakeover BeginPrepared(StaticIndex.RendererEntry e, Prepared p)
            => new RenderTakeover(e, p);

        private Prepared? _prep;
        private RenderTakeover(StaticIndex.RendererEntry e, Prepared p)
        {
            Entry = e;
            _orig = e.Renderer;
            _name = _orig.gameObject.name;
            var m = _orig.sharedMaterials;
            _mats = new Material[m.Length];
            for (int i = 0; i < m.Length; i++) _mats[i] = m[i];
            _cm = p.Cm;
            _prep = p;
            // The queue snapshots the group list at start.
            _buildQueue = new Queue<ChunkedMesh.Group>(_cm.Groups);
            Ready = false; // BuildStep 이 다 만들 때까지
        }

        /// <summary>
        /// 충돌체 면으로 만든 인수본(대리). 재질이 하나뿐이고 원본 삼각형이
        /// Settings.ProxyMaxTriangles 이하이며 충돌체 모양이 외형과 맞을 때만.
        /// </summary>
        public static RenderTakeover? TryCreateProxy(StaticIndex.RendererEntry e, out string? fail)
        {
            var cm = BuildProxy(e, out fail, out Material? mat);
            if (cm == null) return null;
            // mat is set whenever BuildProxy returns non-null.
            return new RenderTakeover(e, cm, new[] { mat! });
        }

        /// <summary>인수본을 만들 수 있는지만 확인</summary>
        public static bool CanProxy(StaticIndex.RendererEntry e, out string? fail)
            => BuildProxy(e, out fail, out _) != null;

        private static ChunkedMesh? BuildProxy(StaticIndex.RendererEntry e, out string? fail, out Material? mat)
        {
            fail = null;
            mat = null;
            var src = e.Renderer.sharedMaterials;
            // Proxies need a material in the first slot.
            if (src == null || src.Length == 0 || src[0] == null)
            {
                fail = "재질 없음";
                return null;
            }
            mat = src[0];
            // 인수본은 재질 하나로 그리므로 슬롯마다 재질이 다르면 못 씀.
            // 같은 재질이 여러 슬롯에 있는 것은 통과.
            for (int i = 1; i < src.Length; i++)
                if (src[i] != null && src[i] != mat)
                {
                    fail = $"재질이 여러 개인 복잡한 물체({src.Length}개)";
                    return null;
                }
            var bounds = e.Box;
            int max = Settings.ProxyMaxTriangles.Value;
            // A limit of zero or less turns off the complexity check.
            if (max > 0)
            {
                int tri = MeshReader.RendererTriangleCount(e.Renderer, out bool est);
                // A negative count means the triangle count could not be determined.
                if (tri < 0) { fail = "원본이 얼마나 복잡한지 확인 불가"; return null; }
                if (tri > max) { fail = $"원본이 복잡함(삼각형 {tri}개{(est ? " 추정" : "")} > 한도 {max})"; return null; }
            }
            // 가까운 충돌체를 모은 뒤, 중심이 조금 넓힌 바운드 안에 드는 삼각형만 쓴다.
            var containBox = bounds.Expanded(MathF.Max(0.03f, bounds.Size.Mag * 0.01f));
            var nearby = new List<StaticIndex.ColliderEntry>();
            StaticIndex.QueryColliders(bounds.Expanded(0.05f), nearby);

            // 충돌체 삼각형은 월드 좌표 — UV/탄젠트 계산에 렌더러 로컬 변환을 쓴다.
            Mat4 worldToLocal, localToWorld;
            try
            {
                var rt = e.Renderer.transform;
                worldToLocal = Mat4.F(rt.worldToLocalMatrix);
                localToWorld = Mat4.F(rt.localToWorldMatrix);
            }
            catch
            {
                // With no transform, local equals world, and UVs project along world axes.
                worldToLocal = localToWorld = Mat4.Identity;
            }

            // A single submesh, since a proxy draws with one material.
            var pm = new MeshData(1, true, true, true, false, false);
            foreach (var ce in nearby)
            {
                if (ce.Collider == null || !BelongsTo(ce.Box, bounds)) continue;
                var d = MeshReader.ReadCollider(ce.Collider, ce.Box, out _);
                if (d == null) continue;
                var t = d.Sub[0];
                // A trailing incomplete triangle in the index list is ignored.
                for (int k = 0; k + 2 < t.Count; k += 3)
                {
                    var a = d.Pos[t[k]];
                    var b = d.Pos[t[k + 1]];
                    var c = d.Pos[t[k + 2]];
                    var cen = (a + b + c) / 3f;
                    // A collider may span several renderers, so only triangles whose centroid
                    // falls inside this renderer's box are kept.
                    if (!containBox.Contains(cen)) continue;
                    AddFlatTri(pm, a, b, c, worldToLocal, localToWorld);
                }
            }
            if (pm.TriangleCount == 0)
            {
                fail = "대신할 충돌체 없음";
                return null;
            }
            // 모양 검사: 모은 면의 바운드를 원본 바운드와 비교.
            // 어긋난 것(잘못 귀속됐거나 실제와 다른 충돌체)은 인수하지 않음
            var got = pm.ComputeBounds();
            if (!ShapeMatches(got, bounds, out var why))
            {
                fail = "충돌체 모양이 외형과 다름 — " + why;
                return null;
            }
            // Proxies use the default group size, not GroupChunksFor.
            var cm = new ChunkedMesh(pm, VoxelWorld.ChunkWorld, Settings.GroupChunks, Settings.MaxTakeoverTriangles.Value);
            if (cm.Overflow || cm.GroupCount > MaxGroups) { fail = "대체 외형이 너무 큼"; return null; }
            return cm;
        }

        /// <summary>충돌체가 이 렌더러의 것인지 — 축마다 충분히 겹치고 렌더러보다 너무 크지 않을 때</summary>
        internal static bool BelongsTo(Box3 c, Box3 r)
        {
            var cs = c.Size;
            var rs = r.Size;
            for (int i = 0; i < 3; i++)
            {
                float lo = MathF.Max(c.Min[i], r.Min[i]);
                float hi = MathF.Min(c.Max[i], r.Max[i]);
                // Boxes may sit up to 3cm apart on an axis and still count as touching.
                if (hi < lo - 0.03f) return false;
                // 충돌체가 렌더러보다 많이 크면 다른 것
                if (rs[i] > 0.05f)
                {
                    if (hi - lo < rs[i] * 0.5f) return false;
                    if (cs[i] > rs[i] * 1.3f + 1.0f) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 인수본 바운드가 원본 바운드와 맞는지 (축별 5cm + 가장 긴 변의 1% 허용).
        /// 잘못 귀속됐거나 실제와 다른 충돌체를 거른다.
        /// </summary>
        public static bool ShapeMatches(Box3 got, Box3 exp, out string? why)
        {
            why = null;
            if (got.IsEmpty) { why = "면이 없음"; return false; }
            var es = exp.Size;
            float longest = MathF.Max(es.x, MathF.Max(es.y, es.z));
            // Example: a longest side of 10m gives a tolerance of 0.15m, i.e. 15cm.
            float tol = 0.05f + 0.01f * longest; // 5cm + 1%
            for (int i = 0; i < 3; i++)
            {
                // Both the min and the max face must be within tolerance; the larger deviation
                // decides.
                float d = MathF.Max(MathF.Abs(got.Min[i] - exp.Min[i]), MathF.Abs(got.Max[i] - exp.Max[i]));
                if (d > tol) { why = $"{"XYZ"[i]}축 {d * 100f:0}cm 어긋남 (허용 {tol * 100f:0}cm)"; return false; }
            }
            return true;
        }

        /// <summary>월드 삼각형 하나를 인수본에 추가. UV 는 렌더러 로컬 축에 맞춰 평면 투영.</summary>
        static void AddFlatTri(MeshData md, V3 a, V3 b, V3 c, Mat4 w2l, Mat4 l2w)
        {
            // A zero or near-zero cross product cannot normalize to unit length, so the 0.5
            // squared-length test drops degenerate triangles while keeping every valid unit
            // normal.
            var wn = V3.Cross(b - a, c - a).Normalized;
            if (wn.SqrMag < 0.5f) return; // 퇴화 삼각형
            var pa = w2l.Point(a);
            var pb = w2l.Point(b);
            var pc = w2l.Point(c);
            var ln = V3.Cross(pb - pa, pc - pa).Normalized;
            // If the world-to-local transform flattens the triangle, as a zero scale axis would,
            // fall back to the world normal carried into local space.
            if (ln.SqrMag < 0.5f) ln = w2l.Vector(wn).Normalized; // 로컬에서 퇴화
            // 축정렬 근사: 법선이 X에 가까우면 면은 YZ에 놓임 등.
            float ax = MathF.Abs(ln.x), ay = MathF.Abs(ln.y), az = MathF.Abs(ln.z);
            V3 u, w;
            // The dominant normal axis picks the projection plane; ties go to X, then Y.
            if (ax >= ay && ax >= az)
            {
                u = new V3(0, 0, ln.x >= 0 ? -1 : 1);
                w = new V3(0, 1, 0);
            }
            else if (ay >= az)
            {
                u = new V3(1, 0, 0);
                w = new V3(0, 0, ln.y >= 0 ? 1 : -1);
            }
            else
            {
                u = new V3(ln.z >= 0 ? 1 : -1, 0, 0);
                w = new V3(0, 1, 0);
            }
            var uW = l2w.Vector(u);
            var vW = l2w.Vector(w);
            // Remove the normal component from u so the tangent is perpendicular to the normal; if
            // u was parallel to the normal, build a tangent from world up instead.
            var tw = (uW - wn * V3.Dot(wn, uW)).Normalized; // 법선에 직교하도록 보정
            if (tw.SqrMag < 0.5f) tw = V3.Cross(wn, new V3(0, 1, 0)).Normalized;
            // The tangent w holds the bitangent sign, i.e. the handedness.
            float sg = V3.Dot(V3.Cross(wn, tw), vW) >= 0 ? 1 : -1; // 탄젠트 w = 바이탄젠트 부호

            // Each triangle adds three new vertices and never shares them, so every face keeps its
            // own flat normal and tangent.
            Span<V3> wv = stackalloc V3[] { a, b, c };
            Span<V3> lv = stackalloc V3[] { pa, pb, pc };
            for (int i = 0; i < 3; i++)
            {
                md.Pos.Add(wv[i]);
                md.Nrm.Add(wn);
                md.Tan.Add(new V4(tw.x, tw.y, tw.z, sg));
                md.Uv0.Add(new V2(V3.Dot(lv[i], u), V3.Dot(lv[i], w)));
                md.Sub[0].Add(md.Pos.Count - 1);
            }
        }

        public bool IsProxy { get; } // true = 인수본

        public MoveWatch? Watch { get; private set; } // 원본이 움직이는지 감시

        /// <summary>
        /// 묶음 크기(청크 수). 바운드가 넓으면 묶음을 키워 묶음 수를 줄인다 (최대 128).
        /// </summary>
        internal static int GroupChunksFor(Box3 b)
        {
            int def = Settings.GroupChunks;
            // Empty bounds keep the default size.
            if (b.IsEmpty) return def;
            var s = b.Size;
            float ext = MathF.Max(s.x, MathF.Max(s.y, s.z));
            float cw = VoxelWorld.ChunkWorld;
            // 충분히 작은 메시는 기본 크기 그대로
            if (cw <= 0 || ext <= cw * def * 10f) return def;
            return Math.Min(128, (int)MathF.Ceiling(ext / (cw * 10f)));
        }

        /// <summary>묶음 하나를 그리는 조각.</summary>
        private sealed class GroupPiece
        {
            public GameObject? Go;
            public MeshFilter? Mf;
            public Mesh? Mesh;
        }

        /// <summary>떼어낸 청크 하나를 그리는 조각 — 재빌드용 원래 정점을 보관.</summary>
        private sealed class ChunkPiece
        {
            public MeshData? Base;
            public GameObject? Go;
            public MeshFilter? Mf;
            public Mesh? Mesh;
        }

        /// <summary>region 안에서 pred 를 만족하는 삼각형을 잘라내 반환</summary>
        public MeshData? SplitOff(Func<V3, V3, bool> pred, Box3 region)
        {
            var touched = new List<ChunkedMesh.Group>();
            var detach = _cm.SplitOff(pred, region, touched);

            // 떼어낸 청크에서도 잘라낸다
            var keys = new List<Int3>(_chunks.Keys);
            foreach (var key in keys)
            {
                var cp = _chunks[key];
                if (cp.Base == null) continue;
                if (!cp.Base.ComputeBounds().Intersects(region)) continue;
                // The cut part comes from the undeformed Base, so it is deformed before joining
                // the result to match what was drawn.
                var part = cp.Base.SplitOff(pred);
                if (part == null) continue;
                var piece = SurfaceDeformer.Apply(part, render: true);
                if (piece == null) continue;
                // The group split can return null, in which case the first chunk piece becomes the
                // result.
                if (detach == null) detach = piece;
                else detach.Append(piece);
                RebuildChunk(key);
            }
            // 잘린 묶음은 다시 만든다
            foreach (var g in touched) BuildGroup(g);
            return detach;
        }

        /// <summary>
        /// 남아 있는 면의 바운드와 삼각형 수.
        /// </summary>
        public Box3 RemainingBounds(out int triangles)
        {
            var box = Box3.Empty;
            triangles = 0;
            foreach (var g in _cm.Groups)
            {
                if (g.TriangleCount == 0) continue;
                triangles += g.TriangleCount;
                box.Encapsulate(g.Box);
            }
            foreach (var cp in _chunks.Values)
            {
                if (cp.Base == null || cp.Base.TriangleCount == 0) continue;
                // 떼어낸 청크는 변형된 모양으로 센다
                var surface = SurfaceDeformer.Apply(cp.Base, render: false);
                if (surface == null || surface.TriangleCount == 0) continue;
                triangles += surface.TriangleCount;
                box.Encapsulate(surface.ComputeBounds());
            }
            return box;
        }

        /// <summary>구 안에 걸치는 청크 키를 모은다</summary>
        public void CollectChunksInSphere(V3 c, float r, List<Int3> outKeys) => _cm.CollectChunks(c, r, outKeys);

        public bool IsDetached(Int3 key) => _cm.IsDetached(key);

        /// <summary>이 렌더러가 그 청크를 덮는지</summary>
        public bool HasChunk(Int3 key) => _cm.Covers(key);

        /// <summary>
        /// 청크 하나를 묶음에서 떼어 따로 그린다. 떼어낸 묶음은 다시 만든다.
        /// </summary>
        public void Detach(Int3 key)
        {
            var d = _cm.Detach(key, out var touched);
            if (d != null)
            {
                // Base keeps the undeformed vertices, and every rebuild deforms from it, so
                // deformation never accumulates across rebuilds.
                _chunks[key] = new ChunkPiece { Base = d };
                RebuildChunk(key);
            }
            // The group that lost the chunk is rebuilt even when no geometry came out.
            if (touched != null) BuildGroup(touched);
        }

        static Box3 ChunkBox(Int3 k)
        {
            float cw = VoxelWorld.ChunkWorld;
            // Chunk k covers [k*cw, (k+1)*cw) on each axis. Example: k=(2,0,-1) with cw 4 spans
            // (8,0,-4) to (12,4,0).
            return new Box3(new V3(k.X, k.Y, k.Z) * cw, new V3(k.X + 1, k.Y + 1, k.Z + 1) * cw);
        }

        /// <summary>떼어낸 청크를 원래 정점에서 변형해 다시 만든다</summary>
        public void RebuildChunk(Int3 key)
        {
            if (!_chunks.TryGetValue(key, out var cp)) return;
            var d = SurfaceDeformer.Apply(cp.Base!, render: true, chunkBox: ChunkBox(key));
            // Empty results only hide the piece, keeping its GameObject and mesh for reuse;
            // Restore destroys them.
            if (d == null || d.TriangleCount == 0) { if (cp.Go != null) cp.Go.SetActive(false); return; }
            if (cp.Go == null) cp.Go = CreatePiece("MD_RD_" + _name, out cp.Mf);
            // The previous mesh is passed in for reuse.
            cp.Mesh = d.ToUnityMesh(cp.Mesh, "MD_RD_" + _name);
            cp.Mf!.sharedMesh = cp.Mesh;
            cp.Go.SetActive(true);
        }

        /// <summary>
        /// 묶음에 남아 있는 원본 삼각형을 하나의 메시로 뽑는다.
        /// </summary>
        public MeshData SourceGeometry()
        {
            var idx = new List<int>();
            foreach (var g in _cm.Groups)
                foreach (var s in g.Sub) idx.AddRange(s);
            // Only geometry still in groups is included; detached chunks are not.
            return _cm.Src.Extract(new[] { idx });
        }

        /// <summary>원본 렌더러.</summary>
        public MeshRenderer Original => _orig;

        /// <summary>원본 메시의 삼각형 수.</summary>
        public int SourceTriangles => _cm.Src.TriangleCount;

        public Material[] Materials => _mats;

        /// <summary>묶음 하나의 조각을 만들거나 갱신</summary>
        private void BuildGroup(ChunkedMesh.Group g)
        {
            _groups.TryGetValue(g.Key, out var gp);
            if (g.TriangleCount == 0) // 빈 묶음
            {
                if (gp?.Go != null) gp.Go.SetActive(false);
                return;
            }
            if (gp == null) _groups[g.Key] = gp = new GroupPiece();
            // 준비해 둔 데이터가 있으면 그것을 쓰고, 없으면 원본에서 뽑는다
            MeshData? mesh = null;
            // Prepared data is used once and then removed, because a later rebuild after SplitOff
            // or Detach must extract from the group's current Sub, not from the stale copy.
            if (_prep != null && _prep.GroupData.TryGetValue(g.Key, out var pre))
            {
                mesh = pre;
                _prep.GroupData.Remove(g.Key);
            }
            mesh ??= _cm.Src.Extract(g.Sub);
            if (gp.Go == null) gp.Go = CreatePiece("MD_R_" + _name, out gp.Mf);
            gp.Mesh = mesh.ToUnityMesh(gp.Mesh, "MD_R_" + _name);
            gp.Mf!.sharedMesh = gp.Mesh;
            gp.Go.SetActive(true);
        }

        private GameObject CreatePiece(string name, out MeshFilter mf)
        {
            var go = new GameObject(name);
            go.transform.SetParent(DestructionManager.Root, false);
            go.layer = _orig.gameObject.layer;
            mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(_mats);
            // 원본 렌더러 설정을 그대로 옮긴다
            UnityApi.CopyProperties(_orig, mr, UnityApi.RendererProps);
            // Proxies are lit by light probes.
            if (IsProxy) UnityApi.MakeProbeLit(mr); // 인수본: 프로브 조명
            return go;
        }

        /// <summary>조각을 지우고 원본을 되살린다.</summary>
        public void Restore()
        {
            foreach (var p in _groups.Values) DestroyPiece(p.Go, p.Mesh);
            foreach (var p in _chunks.Values) DestroyPiece(p.Go, p.Mesh);
            _groups.Clear();
            _chunks.Clear();
            // The original may already be destroyed; failures while restoring it are ignored.
            try
            {
                if (_orig != null) _orig.enabled = _origWasEnabled;
                if (Entry.Lod != null) UnityApi.ForceLod(Entry.Lod, -1);
            }
            catch { }
        }

        private static void DestroyPiece(GameObject? go, Mesh? mesh)
        {
            // Destroying a GameObject does not destroy a mesh assigned to it, so the mesh is
            // destroyed separately.
            if (go != null) UnityEngine.Object.Destroy(go);
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        }
    }
}
