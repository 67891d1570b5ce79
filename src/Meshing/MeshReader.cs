/*
 * Turns a renderer's or collider's shape into world-space MeshData and rejects any result whose
 * bounds don't match the source's world bounds. Mesh reads try the CPU arrays first, then decoded
 * game files, then GPU buffers. ReadRenderer and ReadCollider both go through ReadAny, which
 * resets and then sets static status values (LastSource, LastPending, LastPendingIndex,
 * LastGpuWhy, LastBundleWhy) that callers read straight after a call, so those values only
 * describe the latest read. When DeferBig is set, a large decoded mesh is parked in _deferRaw,
 * wrapped by the caller into LastDeferred, and built later through Deferred.Build. Box, sphere and
 * capsule colliders are generated directly as triangle meshes with outward-facing winding.
 */
using System;
using System.Collections.Generic;
using MapDestruction.Assets;
using MapDestruction.Core;
using MapDestruction.Util;
using UnityEngine;
using UnityEngine.Rendering;

namespace MapDestruction.Meshing;

public static class MeshReader
{
    /// <summary>이번 빌드에서 큰 메시 생성을 미룬다. 미뤄진 메시는
    ///  <see cref="LastDeferred"/>에 남고, 나중에 만든다.</summary>
    public static bool DeferBig;
    /// <summary>
    /// Triangle threshold for deferral, compared against the summed index count of the requested
    /// submeshes divided by three: 120003 indices gives 40001 triangles and is deferred, while
    /// 120000 gives exactly 40000 and is built at once.
    /// </summary>
    public const int BigTriangles = 40000;
    /// <summary>
    /// Decoded mesh handed from ReadFromBundle back to its caller when the build is deferred.
    /// ReadAny clears it at the start of every read, and ReadRenderer/ReadCollider move it into a
    /// Deferred and clear it again, so a non-null value only means something right after ReadAny
    /// returns null.
    /// </summary>
    private static DecodedMesh? _deferRaw;

    /// <summary>이번 맵에서 GPU 읽기를 끌 때 켠다 — 자가진단에서 실패하면
    ///  이 맵에서는 그 경로를 쓰지 않는다.</summary>
    public static bool GpuDisabledForLevel;

    // ---------------------------- 실제 모양 읽기 (실패는 null) ----------------------------

    public static MeshData? ReadRenderer(MeshRenderer r, out string? fail)
    {
        // A null mesh or an empty material list fails early, because the submesh range below is
        // bounded by the material count.
        fail = null;
        var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null) { fail = "메시 없음"; return null; }
        var mats = r.sharedMaterials;
        int matCount = mats?.Length ?? 0;
        if (matCount == 0) { fail = "재질 없음"; return null; }

        // A statically batched renderer shares one combined mesh with others, so its own submeshes
        // start at an offset inside that mesh; a negative start means the offset could not be
        // found.
        bool batched = UnityApi.IsStaticBatched(r);
        int subStart = 0;
        Mat4 xf;
        if (batched)
        {
            subStart = UnityApi.SubMeshStartIndex(r);
            if (subStart < 0) { fail = "정적 배칭 서브메시 위치 불명"; return null; }
            // 정적 배칭된 메시는 이미 월드 공간인데 Unity는 localToWorldMatrix를 여전히
            // 주므로 그대로 적용하면 이중 변환된다. 정점은 월드 공간으로 친다.
            xf = Mat4.Identity;
        }
        else xf = Mat4.F(r.transform.localToWorldMatrix);
        // 정적 배칭된 렌더러의 subMeshCount는 원본 전체의 서브메시 수라서 같은 원본을 쓰는 다른 렌더러의
        // 범위까지 포함한다. 우리 범위는 [subStart, 렌더러 실제 재질 수]로 좁힌다.
        int subCount = System.Math.Min(matCount, mesh.subMeshCount - subStart);
        // Example: 3 materials, subStart 5 and a combined mesh with 6 submeshes gives min(3, 1) =
        // 1 submesh; subStart at or past subMeshCount gives zero or less and fails.
        if (subCount <= 0) { fail = "서브메시 범위 오류"; return null; }

        // Cleared before reading so a deferral left over from an earlier renderer is never
        // reported for this one.
        LastDeferred = null;
        // The transform and the world flag are passed so the game-file path can compare candidate
        // meshes in world space before a shape is chosen; the CPU and GPU paths return local
        // positions, which are transformed further down.
        var md = ReadAny(mesh, subStart, subCount, attrs: true, xf, batched, Box3.FromBounds(r.bounds));
        // A null result with _deferRaw set means the game-file path found the mesh but held back
        // the build; every value needed to finish it later is captured here, including the
        // renderer's bounds for the final check.
        if (md == null && _deferRaw != null)
        {
            LastDeferred = new Deferred
            {
                Raw = _deferRaw, SubStart = subStart, SubCount = subCount, Attrs = true, MatCount = matCount,
                Xf = xf, World = batched, Expect = Box3.FromBounds(r.bounds), IsCollider = false,
            };
            _deferRaw = null;
            fail = "큰 메시 — 백그라운드에서 준비 중";
            return null;
        }
        if (md == null) { fail = "메시 읽기 실패 — " + (LastGpuWhy ?? "CPU 읽기 실패"); return null; }
        // The padded lists keep the submesh array the same length as the material array, e.g. 2
        // read submeshes and 4 materials gives two extra empty lists.
        if (md.Sub.Length < matCount)   // 서브메시 수가 재질 수보다 적으면 호출부에서 배열 범위 오류 → 빈 목록으로 채운다
        {
            var fill = new List<int>[matCount];
            for (int i = 0; i < matCount; i++) fill[i] = i < md.Sub.Length ? md.Sub[i] : new List<int>();
            md.Sub = fill;
        }

        // Batched vertices are already in world space (xf is identity for them), so only
        // non-batched meshes are moved here.
        if (!batched)
        {
            TransformToWorld(md, xf);
        }

        // 최종 검증은 Renderer.bounds와 같은 월드 바운드로 한다.
        var got = md.ComputeBounds();
        var expect = Box3.FromBounds(r.bounds);
        // The read shape is only accepted if its world bounds are close to Renderer.bounds; see
        // BoundsMatch for the tolerance.
        if (!BoundsMatch(got, expect))
        {
            fail = $"읽은 모양이 원본과 불일치 (읽음 {got.Center}/{got.Size}, 원본 {expect.Center}/{expect.Size}{(batched ? ", 정적배칭" : "")})";
            return null;
        }
        return md;
    }

    /// <summary>삼각형 수만 빠르게 센다(읽기 가능한 메시는 진짜 개수, 설정 시 메타데이터 질의, 그 밖엔 어림).
    ///  반환: 개수(-1=모름), approx=어림값 여부.</summary>
    public static int RendererTriangleCount(MeshRenderer r, out bool approx)
    {
        approx = false;
        var mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null) return -1;
        var mats = r.sharedMaterials;
        int matCount = mats?.Length ?? 0;
        if (matCount == 0) return -1;
        bool batched = UnityApi.IsStaticBatched(r);
        int subStart = 0;
        if (batched) { subStart = UnityApi.SubMeshStartIndex(r); if (subStart < 0) return -1; }
        int subCount = System.Math.Min(matCount, mesh.subMeshCount - subStart);
        if (subCount <= 0) return -1;

        // A value of 1 means the mesh is readable, so exact index arrays can be summed; if any
        // submesh returns null, the count falls through to the slower methods below.
        if (UnityApi.IsReadable(mesh) == 1)   // 이미 읽혀 있으면 진짜 개수
        {
            long tri = 0; bool ok = true;
            for (int s = 0; s < subCount && ok; s++)
            {
                var t = UnityApi.GetTriangles(mesh, subStart + s);
                if (t != null) tri += t.Length / 3; else ok = false;
            }
            if (ok) return (int)System.Math.Min(tri, int.MaxValue);
        }
        // 메시 메타데이터(인덱스 수)로 센다.
        if (Settings.MeshInfoQueries.Value)
        {
            string n = "?"; try { n = mesh.name; } catch { }
            GpuGuard.Begin(GpuGuard.MeshInfo, n);
            try
            {
                long tri = 0; bool ok = true;
                for (int s = 0; s < subCount && ok; s++)
                {
                    int sub = subStart + s;
                    long idx = UnityApi.GetIndexCount(mesh, sub);
                    // A negative index count means the direct query failed, so the submesh
                    // descriptor is tried next; if that fails too, the whole count is given up.
                    if (idx >= 0) { tri += idx / 3; continue; }
                    if (UnityApi.TryGetSubMesh(mesh, sub, out var sm))
                        tri += sm.Topology == 0 ? sm.IndexCount / 3 : sm.IndexCount;   // 0 = 삼각형
                    else ok = false;
                }
                if (ok) return (int)System.Math.Min(tri, int.MaxValue);
            }
            finally { GpuGuard.End(); }
        }
        // A batched renderer's vertexCount belongs to the whole combined mesh, so no estimate is
        // given for it.
        if (batched) return -1;
        approx = true;
        // Rough estimate of about one triangle per two vertices, e.g. 1000 vertices gives 500;
        // never less than 1.
        return System.Math.Max(1, mesh.vertexCount / 2);
    }

    public static MeshData? ReadCollider(Collider c, out string? fail)
    {
        // Uses the collider's own world bounds as the expected shape.
        return ReadCollider(c, Box3.FromBounds(c.bounds), out fail);
    }

    /// <summary>충돌체 하나를 월드 공간으로 읽는다. <paramref name="expect"/>는 찾아 나선 모양의
    ///  월드 바운드(빈 값이면 비교 생략).</summary>
    public static MeshData? ReadCollider(Collider c, Box3 expect, out string? fail)
    {
        fail = null;
        MeshData? md = null;
        var tr = c.transform;
        // Every collider type here starts from the collider transform's local-to-world matrix;
        // mesh colliders use it after the read and primitives use it while their vertices are
        // generated.
        var xf = Mat4.F(tr.localToWorldMatrix);

        var mc = c.TryCast<MeshCollider>();
        if (mc != null)
        {
            var mesh = mc.sharedMesh;
            if (mesh == null) { fail = "충돌 메시 없음"; return null; }
            int subCount = mesh.subMeshCount;
            LastDeferred = null;
            // Attributes are not requested because a collision shape only needs positions and
            // indices; world is false because collider meshes are stored in local space.
            md = ReadAny(mesh, 0, subCount, attrs: false, xf, world: false, expect);
            if (md == null && _deferRaw != null)
            {
                // For colliders MatCount equals the submesh count, so Deferred.Build does no
                // padding; IsCollider makes it merge the submeshes instead.
                LastDeferred = new Deferred
                {
                    Raw = _deferRaw, SubStart = 0, SubCount = subCount, Attrs = false, MatCount = subCount,
                    Xf = xf, World = false, Expect = expect, IsCollider = true,
                };
                _deferRaw = null;
                fail = "큰 충돌 메시 — 백그라운드에서 준비 중";
                return null;
            }
            if (md == null) { fail = "충돌 메시 읽기 실패 — " + (LastGpuWhy ?? "CPU 읽기 실패"); return null; }
            // 충돌용으로는 모든 서브메시를 하나로 합쳐도 된다
            var all = new List<int>();
            foreach (var s in md.Sub) all.AddRange(s);
            md.Sub = new List<int>[] { all };
            TransformToWorld(md, xf);
        }
        else
        {
            var bc = c.TryCast<BoxCollider>();
            if (bc != null)
                md = BoxMesh(xf, V3.F(bc.center), V3.F(bc.size));
            else
            {
                var sc = c.TryCast<SphereCollider>();
                if (sc != null)
                {
                    var ls = V3.F(tr.lossyScale);
                    // The sphere stays round and takes the largest absolute scale axis: radius 0.5
                    // with lossy scale (1, 3, -2) gives 1.5.
                    float r = sc.radius * System.MathF.Max(System.MathF.Abs(ls.x), System.MathF.Max(System.MathF.Abs(ls.y), System.MathF.Abs(ls.z)));
                    md = SphereMesh(xf.Point(V3.F(sc.center)), r, 2);
                }
                else
                {
                    // Any other collider type leaves md null and is reported as unsupported.
                    if (c.TryCast<CapsuleCollider>() is { } cc)
                        md = CapsuleMesh(xf, V3.F(tr.lossyScale), V3.F(cc.center), cc.radius, cc.height, cc.direction);
                }
            }
        }

        if (md == null) { fail = "지원하지 않는 콜라이더 형태"; return null; }
        var bounds = md.ComputeBounds();
        if (!BoundsMatch(bounds, expect))
        {
            fail = $"읽은 충돌 모양이 원본과 불일치 (읽음 {bounds.Center}/{bounds.Size}, 원본 {expect.Center}/{expect.Size})";
            return null;
        }
        return md;
    }

    // ---------------------------- 읽기 경로: CPU → 게임 파일 → GPU ----------------------------
    // 잠긴 메시는 게임 파일에서 먼저 읽고, GPU는 그 뒤의 마지막 수단.

    /// <summary>마지막 읽기가 "준비 중"이라서 실패했는지(다음 스캔 때 재시도하게).</summary>
    public static bool LastPending { get; private set; }
    /// <summary>대기 사유가 인덱스 쪽일 때 true.</summary>
    public static bool LastPendingIndex { get; private set; }
    public static string? LastSource { get; private set; }

    private static MeshData? ReadAny(Mesh mesh, int subStart, int subCount, bool attrs, Mat4 xf, bool world, Box3 expect)
    {
        // Every status value is reset first, so callers always see the outcome of this read alone.
        LastPending = false;
        LastPendingIndex = false;
        LastSource = null;
        _deferRaw = null;
        MeshData? md = null;
        // IsReadable is tried for any nonzero result, not only 1; a CPU failure simply falls
        // through to the game-file path.
        if (UnityApi.IsReadable(mesh) != 0) md = ReadCpu(mesh, subStart, subCount, attrs);
        if (md != null) { LastSource = "CPU"; return md; }

        md = ReadFromBundle(mesh, subStart, subCount, attrs, xf, world, expect, out string? bundleFail, out bool pending);
        if (md != null) { LastSource = "게임 파일"; return md; }
        // Pending means the game-file data is still being prepared; nothing else is tried, so the
        // next scan can retry instead of falling back to GPU.
        if (pending) { LastPending = true; LastPendingIndex = BundleMeshLibrary.LastPendingWasIndex; LastGpuWhy = bundleFail; return null; }
        // A deferred build counts as a game-file hit, so the GPU path is skipped even though null
        // is returned.
        if (_deferRaw != null) { LastSource = "게임 파일"; return null; }   // 빌드를 미룸 — 실패(폴백 금지)

        LastBundleWhy = bundleFail;
        // The GPU path only runs when enabled in settings, not disabled for this map, and when the
        // runtime offers the read functions; each gate leaves its reason in LastGpuWhy.
        if (!Settings.GpuMeshRead.Value) { LastGpuWhy = "메시가 잠겨 있고 게임 파일에서도 못 읽음 — " + (bundleFail ?? "?"); return null; }
        // 이 맵에서 GPU 읽기가 자가진단에 실패했으면 매 렌더러마다 GPU 큐를 넣지 않는다.
        if (GpuDisabledForLevel) { LastGpuWhy = "이 맵에서는 GPU 읽기가 안 됨(자가진단)"; return null; }
        if (!UnityApi.GpuReadAvailable)
        {
            LastGpuWhy = "GPU 읽기 함수 없음";
            return null;
        }
        string gname = "?"; try { gname = mesh.name; } catch { }
        // The GpuGuard bracket is closed in finally, so an exception in ReadGpu still ends it.
        GpuGuard.Begin(GpuGuard.Gpu, gname);
        try { md = ReadGpu(mesh, subStart, subCount, attrs); }
        finally { GpuGuard.End(); }
        if (md != null) LastSource = "GPU";
        return md;
    }

    /// <summary>게임 파일 읽기 실패 사유 (마지막 값)</summary>
    public static string? LastBundleWhy { get; private set; }

    private static MeshData? ReadFromBundle(Mesh mesh, int subStart, int subCount, bool attrs,
        Mat4 xf, bool world, Box3 expect, out string? why, out bool pending)
    {
        why = null; pending = false;
        if (!Settings.BundleMeshRead.Value) { why = "게임 파일 읽기 꺼짐"; return null; }

        string name; int vc, subs;
        // Name, vertex count and submesh count are the lookup key for the game-file library; if
        // any of them throws, the reason is returned instead of an exception.
        try { name = mesh.name; vc = mesh.vertexCount; subs = mesh.subMeshCount; }
        catch (System.Exception e) { why = e.Message; return null; }

        // 위치 검증 — 월드 메시는 그대로, 로컬 메시는 모델→월드로 바꿔서 비교한다.
        System.Func<V3, V3, float> pick = (cen, ext) =>
        {
            if (expect.IsEmpty) return 0f;
            Box3 b;
            if (world) b = new Box3(cen - ext, cen + ext);
            else
            {
                b = Box3.Empty;
                // Each bit of c picks the sign of one extent axis, so the eight values of c cover
                // all box corners; each corner goes through xf and the world box around them is
                // grown.
                for (int c = 0; c < 8; c++)
                {
                    var co = new V3((c & 1) != 0 ? ext.x : -ext.x, (c & 2) != 0 ? ext.y : -ext.y, (c & 4) != 0 ? ext.z : -ext.z);
                    b.Encapsulate(xf.Point(cen + co));
                }
            }
            // 월드 메시는 원본 바운드가 후보 안에 들어야 하고, 크기 차이가 작을수록 좋다.
            if (world)
            {
                // Example: an expected size magnitude of 10 gives a slack of 0.55, and the
                // expected min and max corners must both lie inside the candidate box grown by
                // that much.
                float slack = 0.05f + expect.Size.Mag * 0.05f;
                if (!b.Expanded(slack).Contains(expect.Min) || !b.Expanded(slack).Contains(expect.Max)) return -1f;
                return (b.Size - expect.Size).Mag;
            }
            float off = (b.Center - expect.Center).Mag + (b.Size - expect.Size).Mag;
            // 후보가 여러 개면 중심과 크기가 가장 가까운 것.
            float tol = expect.Size.Mag * 0.2f + 0.1f;
            return off <= tol ? off : -1f;
        };

        var st = BundleMeshLibrary.TryGet(name, vc, subs, pick, out var dm, out why);
        if (st == BundleMeshLibrary.Status.Pending) { pending = true; return null; }
        if (st != BundleMeshLibrary.Status.Ok || dm == null) return null;

        // The decoded data is checked against the live mesh before use, because index values
        // address the full vertex array.
        if (dm.Pos.Length != vc) { why = "정점 수 불일치"; return null; }
        // Example: subStart 2 and subCount 3 needs at least 5 decoded submeshes.
        if (subStart + subCount > dm.SubTris.Length) { why = "서브메시 수 불일치"; return null; }

        // 큰 메시는 바로 만들면 프레임이 멈춘다 — 빌드를 미루고 나중에 만든다.
        if (DeferBig)
        {
            long tris = 0;
            for (int s = 0; s < subCount; s++) tris += dm.SubTris[subStart + s].Length;
            if (tris / 3 > BigTriangles)
            {
                // The decoded mesh is kept, and null is returned with no build; ReadAny sees
                // _deferRaw and stops there.
                _deferRaw = dm;
                why = "큰 메시";
                return null;
            }
        }
        return BuildFromDecoded(dm, subStart, subCount, attrs);
    }

    /// <summary>
    /// Copies only the vertices the requested submeshes use, numbered in order of first use.
    /// Example: indices [5, 2, 5] give Pos [p5, p2] and indices [0, 1, 0]. The remap table is
    /// shared by all submeshes, so a vertex used by two submeshes is stored once. An optional
    /// attribute is copied only when attributes are requested and the decoded mesh has it.
    /// </summary>
    internal static MeshData BuildFromDecoded(DecodedMesh dm, int subStart, int subCount, bool attrs)
    {
        bool hasN = attrs && dm.Nrm != null;
        bool hasT = attrs && dm.Tan != null;
        bool hasU0 = attrs && dm.Uv0 != null;
        bool hasU1 = attrs && dm.Uv1 != null;
        bool hasC = attrs && dm.Col != null;
        var md = new MeshData(subCount, hasN, hasT, hasU0, hasU1, hasC);
        // 우리 인덱스로 재배열 — 쓰인 정점만 처음 나온 순서대로 모은다.
        var remap = new int[dm.Pos.Length];
        for (int i = 0; i < remap.Length; i++) remap[i] = -1;
        for (int s = 0; s < subCount; s++)
        {
            var src = dm.SubTris[subStart + s];
            // The capacity is set to the source index count because each source index adds exactly
            // one output index.
            var dst = md.Sub[s]; dst.Capacity = src.Length;
            foreach (var raw in src)
            {
                int v = remap[raw];
                if (v < 0)
                {
                    v = md.Pos.Count;
                    md.Pos.Add(dm.Pos[raw]);
                    if (hasN) md.Nrm.Add(dm.Nrm![raw]);
                    if (hasT) md.Tan.Add(dm.Tan![raw]);
                    if (hasU0) md.Uv0.Add(dm.Uv0![raw]);
                    if (hasU1) md.Uv1.Add(dm.Uv1![raw]);
                    if (hasC) md.Col.Add(dm.Col![raw]);
                    remap[raw] = v;
                }
                dst.Add(v);
            }
        }
        return md;
    }

    /// <summary>
    /// Where one vertex attribute lives: the vertex stream, the byte offset inside a vertex, a
    /// format code and the component count.
    /// </summary>
    private sealed class AttrLayout { public int Stream, Offset, Format, Dim; }

    /// <summary>아직 재생성이 남은 큰 메시(있으면).</summary>
    public static Deferred? LastDeferred { get; private set; }

    /// <summary>나중에 만들어 쓸 큰 메시 하나 — 디코딩된 원본과 변환 정보를 들고 있다가 만든다.</summary>
    public sealed class Deferred
    {
        /// <summary>
        /// Holds everything ReadRenderer or ReadCollider had captured at the moment of deferral, so
        /// Build can finish the same steps later without the renderer or collider.
        /// </summary>
        internal DecodedMesh Raw = null!;
        internal int SubStart, SubCount, MatCount;
        internal bool Attrs, World, IsCollider;
        internal Mat4 Xf;
        internal Box3 Expect;
        /// <summary>
        /// Counts triangles the same way as the deferral check, from the index lengths of the
        /// captured submeshes.
        /// </summary>
        public int TriangleEstimate { get { long t = 0; for (int s = 0; s < SubCount; s++) t += Raw.SubTris[SubStart + s].Length; return (int)(t / 3); } }

        /// <summary>메인 스레드에서 만든다 — 재생성만 한다.</summary>
        public MeshData? Build(out string? fail)
        {
            fail = null;
            var md = MeshReader.BuildFromDecoded(Raw, SubStart, SubCount, Attrs);
            if (IsCollider)
            {
                var all = new List<int>();
                foreach (var s in md.Sub) all.AddRange(s);
                md.Sub = new List<int>[] { all };
                TransformToWorld(md, Xf);
            }
            else
            {
                if (md.Sub.Length < MatCount)
                {
                    var fill = new List<int>[MatCount];
                    for (int i = 0; i < MatCount; i++) fill[i] = i < md.Sub.Length ? md.Sub[i] : new List<int>();
                    md.Sub = fill;
                }
                if (!World) TransformToWorld(md, Xf);
            }
            var bounds = md.ComputeBounds();
            if (!MeshReader.BoundsMatch(bounds, Expect))
            {
                fail = $"읽은 모양이 원본과 불일치 (읽음 {bounds.Center}/{bounds.Size}, 원본 {Expect.Center}/{Expect.Size})";
                return null;
            }
            return md;
        }
    }

    /// <summary>
    /// Reads the managed mesh arrays. An optional attribute is kept only if its array length equals
    /// the vertex count, so a partial or missing channel is dropped instead of being misindexed.
    /// Vertices are compacted in first-use order, like BuildFromDecoded. Any out-of-range index, a
    /// null index array or an exception returns null so the next path can be tried.
    /// </summary>
    private static MeshData? ReadCpu(Mesh mesh, int subStart, int subCount, bool attrs)
    {
        try
        {
            Vector3[]? vArr = mesh.vertices;
            if (vArr == null || vArr.Length == 0) return null;
            Vector3[]? nArr = attrs ? mesh.normals : null;
            var tArr = attrs ? UnityApi.GetTangents(mesh) : null;
            Vector2[]? uvArr = attrs ? mesh.uv : null;
            var u2Arr = attrs ? UnityApi.GetUv2(mesh) : null;
            var colArr = attrs ? UnityApi.GetColors(mesh) : null;
            int vc = vArr.Length;
            bool hasN = nArr != null && nArr.Length == vc;
            bool hasT = tArr != null && tArr.Length == vc;
            bool hasU0 = uvArr != null && uvArr.Length == vc;
            bool hasU1 = u2Arr != null && u2Arr.Length == vc;
            bool hasC = colArr != null && colArr.Length == vc;
            var md = new MeshData(subCount, hasN, hasT, hasU0, hasU1, hasC);
            var remap = new Dictionary<int, int>();
            for (int s = 0; s < subCount; s++)
            {
                var tris = UnityApi.GetTriangles(mesh, subStart + s);
                if (tris == null) return null;
                var dst = md.Sub[s];
                foreach (int raw in tris)
                {
                    if (raw < 0 || raw >= vc) return null;
                    if (!remap.TryGetValue(raw, out int v))
                    {
                        v = md.Pos.Count;
                        md.Pos.Add(V3.F(vArr[raw]));
                        if (hasN) md.Nrm.Add(V3.F(nArr![raw]));
                        if (hasT) md.Tan.Add(V4.F(tArr![raw]));
                        if (hasU0) md.Uv0.Add(V2.F(uvArr![raw]));
                        if (hasU1) md.Uv1.Add(V2.F(u2Arr![raw]));
                        if (hasC) md.Col.Add(C4.F(colArr![raw]));
                        remap[raw] = v;
                    }
                    dst.Add(v);
                }
            }
            return md;
        }
        catch (System.Exception e)
        {
            Log.Debug($"CPU 메시 읽기 예외: {e.Message}");
            return null;
        }
    }

    /// <summary>실패 원인 진단(마지막 한 건) — 로그/HUD에서 어떤 단계가 실패했는지 보기 위함.</summary>
    public static string? LastGpuWhy { get; private set; }

    /// <summary>
    /// Records the failure reason in LastGpuWhy and returns null, so each failure point can return
    /// in one statement.
    /// </summary>
    private static MeshData? GpuFail(string why)
    {
        LastGpuWhy = why;
        return null;
    }

    /// <summary>
    /// Reads positions and optional attributes straight from the mesh's GPU buffers. Only triangle
    /// submeshes are accepted. The referenced vertex range is found from the indices first, and
    /// then only that slice of each vertex stream is read and decoded. Every failure returns null
    /// with a reason in LastGpuWhy.
    /// </summary>
    private static MeshData? ReadGpu(Mesh mesh, int subStart, int subCount, bool attrs)
    {
        LastGpuWhy = null;
        try
        {
            // 서브메시 범위 + 필요한 정점 속성의 스트림/오프셋
            var subs = new UnityApi.SubMeshInfo[subCount];
            for (int s = 0; s < subCount; s++)
            {
                if (!UnityApi.TryGetSubMesh(mesh, subStart + s, out subs[s]))
                    return GpuFail("서브메시 정보 없음");
                if (subs[s].Topology != 0)   // 0 = 삼각형
                    return GpuFail($"삼각형이 아닌 메시(토폴로지 {subs[s].Topology})");
            }
            AttrLayout? Layout(int attr)
            {
                if (!UnityApi.TryGetAttribute(mesh, attr, out int st, out int off, out int fmt, out int dim)) return null;
                return new AttrLayout { Stream = st, Offset = off, Format = fmt, Dim = dim };
            }
            // 모든 서브메시에서 실제로 참조된 정점 범위를 잡고, GPU 버퍼에서 그 범위만 읽어
            // 0부터 다시 번호를 매긴다.
            var idxList = new int[subCount][];
            int vMin = int.MaxValue, vMax = -1;
            for (int s = 0; s < subCount; s++)
            {
                var info = subs[s];
                if (info.IndexCount <= 0) { idxList[s] = System.Array.Empty<int>(); continue; }
                var rawIdx = UnityApi.ReadIndices(mesh, info.IndexStart, info.IndexCount);
                if (rawIdx == null)
                    return GpuFail("인덱스 버퍼 읽기 실패: " + (UnityApi.LastError ?? "?"));
                for (int i = 0; i < rawIdx.Length; i++)
                {
                    // BaseVertex is added so each index addresses the mesh's full vertex buffer,
                    // and the array is overwritten in place with these absolute numbers.
                    int v = rawIdx[i] + info.BaseVertex;
                    rawIdx[i] = v;
                    if (v < vMin) vMin = v;
                    if (v > vMax) vMax = v;
                }
                idxList[s] = rawIdx;
            }
            // vMax stays below vMin only when every submesh had zero indices.
            if (vMax < vMin) return GpuFail("삼각형 없음");
            int totalV = mesh.vertexCount;
            if (vMin < 0 || vMax >= totalV)
                return GpuFail($"인덱스 범위 이상 ({vMin}~{vMax}, 정점 {totalV}개)");
            // Example: indices spanning 100 to 349 give first 100 and count 250; only those 250
            // vertices are read.
            int first = vMin, count = vMax - vMin + 1;

            var pos = Layout((int)VertexAttribute.Position);
            if (pos == null) return GpuFail("정점 위치 정보 없음");
            var nrm = attrs ? Layout((int)VertexAttribute.Normal) : null;
            var tan = attrs ? Layout((int)VertexAttribute.Tangent) : null;
            var uv0 = attrs ? Layout((int)VertexAttribute.TexCoord0) : null;
            var uv1 = attrs ? Layout((int)VertexAttribute.TexCoord1) : null;
            var col = attrs ? Layout((int)VertexAttribute.Color) : null;

            var streams = new Dictionary<int, (byte[]? data, int stride)>();
            string? streamWhy = null;
            // Reads each vertex stream once and caches the result; several attributes often share
            // a stream. A failed stream is cached as null, so later attributes on it also report
            // false without reading again. The check rejects a layout whose attribute would run
            // past the end of a vertex.
            bool Need(AttrLayout? l)
            {
                if (l == null) return false;
                if (streams.ContainsKey(l.Stream)) return streams[l.Stream].data != null;
                int stride = UnityApi.GetVertexBufferStride(mesh, l.Stream);
                byte[]? bytes = null;
                if (stride <= 0) streamWhy = $"정점 버퍼 {l.Stream} 간격 0";
                else
                {
                    // Byte offset and length are both in whole vertices times the stream stride,
                    // so only the referenced slice is copied.
                    bytes = UnityApi.ReadVertexBytes(mesh, l.Stream, first * stride, count * stride);
                    if (bytes == null)
                        streamWhy = "정점 버퍼 읽기 실패: " + (UnityApi.LastError ?? "?");
                    else if (l.Offset + UnityApi.FormatSize(l.Format) * l.Dim > stride)
                    {
                        streamWhy = "정점 레이아웃 이상"; bytes = null;
                    }
                }
                streams[l.Stream] = (bytes, stride);
                return bytes != null;
            }
            // Positions are required; the optional attributes just turn off when their stream
            // can't be read.
            if (!Need(pos)) return GpuFail(streamWhy ?? "정점 위치 읽기 실패");
            bool hasN = Need(nrm), hasT = Need(tan), hasU0 = Need(uv0), hasU1 = Need(uv1), hasC = Need(col);

            var md = new MeshData(subCount, hasN, hasT, hasU0, hasU1, hasC);
            var tmp = new float[4];
            for (int v = 0; v < count; v++)
            {
                md.Pos.Add(ReadV3(streams, pos, v, tmp));
                if (hasN) md.Nrm.Add(ReadV3(streams, nrm!, v, tmp).Normalized);
                if (hasT)
                {
                    Decode(streams, tan!, v, tmp);
                    // Only the sign of the tangent's fourth component is kept, as -1 or 1; with
                    // fewer than 4 components it defaults to 1.
                    md.Tan.Add(new V4(tmp[0], tmp[1], tmp[2], tan!.Dim >= 4 ? (tmp[3] < 0 ? -1f : 1f) : 1f));
                }
                if (hasU0) { Decode(streams, uv0!, v, tmp); md.Uv0.Add(new V2(tmp[0], tmp[1])); }
                if (hasU1) { Decode(streams, uv1!, v, tmp); md.Uv1.Add(new V2(tmp[0], tmp[1])); }
                // With fewer than 4 color components, alpha defaults to 1.
                if (hasC) { Decode(streams, col!, v, tmp); md.Col.Add(new C4(tmp[0], tmp[1], tmp[2], col!.Dim >= 4 ? tmp[3] : 1f)); }
            }
            // ReadIndices가 BaseVertex까지 더한 정점 번호에서 정점 범위 시작만큼 뺀다 — 0부터 번호로.
            for (int s = 0; s < subCount; s++)
            {
                var dst = md.Sub[s];
                // Example: with first 100, index 103 becomes vertex 3 of the sliced data.
                foreach (int raw in idxList[s]) dst.Add(raw - first);
            }
            // 못 읽은 버퍼에서 온 전부 0인 데이터만 막는다.
            var b = md.ComputeBounds();
            // Bounds that are empty or have a squared size below 1e-10 are treated as failed
            // reads.
            if (b.IsEmpty || b.Size.SqrMag < 1e-10f)
                return GpuFail("GPU 데이터가 비어 있음(전부 0)");
            return md;
        }
        catch (System.Exception e)
        {
            return GpuFail("예외: " + (e.InnerException ?? e).Message);
        }
    }

    private static V3 ReadV3(Dictionary<int, (byte[]? data, int stride)> streams, AttrLayout l, int v, float[] tmp)
    {
        Decode(streams, l, v, tmp);
        return new V3(tmp[0], tmp[1], l.Dim >= 3 ? tmp[2] : 0f);
    }

    /// <summary>
    /// Decodes one attribute of slice vertex v into tmp. The byte position is v * stride + Offset
    /// inside the sliced stream. Unused components stay (0, 0, 0, 1), and at most 4 components are
    /// read. An unknown format gives zeros.
    /// </summary>
    private static void Decode(Dictionary<int, (byte[]? data, int stride)> streams, AttrLayout l, int v, float[] tmp)
    {
        var (bytes, stride) = streams[l.Stream];
        int o = v * stride + l.Offset;
        tmp[0] = tmp[1] = tmp[2] = 0; tmp[3] = 1;
        // 형식별 디코딩 — 법선/접선/색은 형식이 다양하다
        // (VertexAttributeFormat: 0 Float32, 1 Float16, 2 UNorm8, 3 SNorm8, 4 UNorm16, 5 SNorm16)
        int d = System.Math.Min(l.Dim, 4);
        for (int i = 0; i < d; i++)
        {
            switch (l.Format)
            {
                case UnityApi.FmtFloat32: tmp[i] = System.BitConverter.ToSingle(bytes!, o + i * 4); break;
                case UnityApi.FmtFloat16: tmp[i] = HalfToFloat(System.BitConverter.ToUInt16(bytes!, o + i * 2)); break;
                case UnityApi.FmtUNorm8: tmp[i] = bytes![o + i] / 255f; break;                                 // 색/UV
                // SNorm values are clamped at -1 because the most negative raw value goes just
                // below it: -128 / 127 is about -1.008.
                case UnityApi.FmtSNorm8: tmp[i] = System.MathF.Max((sbyte)bytes![o + i] / 127f, -1f); break; // 법선/접선
                case UnityApi.FmtUNorm16: tmp[i] = System.BitConverter.ToUInt16(bytes!, o + i * 2) / 65535f; break;
                case UnityApi.FmtSNorm16: tmp[i] = System.MathF.Max(System.BitConverter.ToInt16(bytes!, o + i * 2) / 32767f, -1f); break;
                default: tmp[i] = 0; break;
            }
        }
    }

    /// <summary>
    /// Converts an IEEE half-precision value: 1 sign bit, 5 exponent bits with bias 15, and 10
    /// mantissa bits. Example: 0x3C00 has exponent 15 and mantissa 0, giving 1.0; 0xC000 has the
    /// sign set and exponent 16, giving -2.0. Exponent 0 is subnormal (mantissa / 1024 × 2^-14),
    /// and exponent 31 is infinity or NaN.
    /// </summary>
    public static float HalfToFloat(ushort h)
    {
        int sign = (h >> 15) & 1, exp = (h >> 10) & 0x1F, mant = h & 0x3FF;
        float v;
        if (exp == 0) v = (mant / 1024f) * (1f / 16384f);
        else if (exp == 31) v = mant == 0 ? float.PositiveInfinity : float.NaN;
        else v = (1f + mant / 1024f) * System.MathF.Pow(2f, exp - 15);
        return sign == 1 ? -v : v;
    }

    // ---------------------------- 위치 변환 ----------------------------

    private static void TransformToWorld(MeshData md, Mat4 xf)
    {
        // Normals go through the matrix returned by NormalMatrix and are renormalized, while
        // tangent directions go through xf.Vector.
        var nm = xf.NormalMatrix();
        for (int i = 0; i < md.Pos.Count; i++) md.Pos[i] = xf.Point(md.Pos[i]);
        if (md.HasNrm) for (int i = 0; i < md.Nrm.Count; i++) md.Nrm[i] = nm.Vector(md.Nrm[i]).Normalized;
        // A negative determinant of the 3×3 part means the transform mirrors, which flips each
        // tangent's handedness sign and the winding of every triangle.
        bool mirror = xf.Det3 < 0;
        if (md.HasTan)
            for (int i = 0; i < md.Tan.Count; i++)
            {
                var t = md.Tan[i];
                var w = xf.Vector(t.Xyz).Normalized;
                md.Tan[i] = new V4(w.x, w.y, w.z, mirror ? -t.w : t.w);
            }
        if (mirror)  // 미러 변환이면 삼각형 권선이 뒤집힘 → 둘째·셋째 꼭짓점을 바꿔 뒷면 컬링을 바로잡는다
            foreach (var s in md.Sub)
                for (int i = 0; i + 2 < s.Count; i += 3)
                    (s[i + 1], s[i + 2]) = (s[i + 2], s[i + 1]);
    }

    // ---------------------------- 검증 ----------------------------

    /// <summary>읽힌 메시가 원본(렌더러/콜라이더의 월드 바운드)과 맞는지 — 엉뚱한 형상을
    ///  집었을 때의 최종 방어선. 중심이 어긋나거나 크기가 다르면 버린다.</summary>
    public static bool BoundsMatch(Box3 got, Box3 expect)
    {
        // The tolerance is 15% of the expected diagonal, with a floor of 0.05, plus 0.05. Example:
        // an expected diagonal of 4 gives 0.65, so a center offset of 0.5 passes and 0.7 fails.
        // Sizes are compared only by diagonal length, so sizes (2, 1, 1) and (1, 2, 1) count as
        // equal.
        if (got.IsEmpty) return false;
        float sz = System.MathF.Max(expect.Size.Mag, 0.05f);
        var tol = sz * 0.15f + 0.05f;
        if ((got.Center - expect.Center).Mag > tol) return false;
        return System.MathF.Abs(got.Size.Mag - expect.Size.Mag) <= tol;
    }

    // ---------------------------- 콜라이더 → 메시 ----------------------------

    private static MeshData? BoxMesh(Mat4 xf, V3 center, V3 size)
    {
        var md = new MeshData(1, false, false, false, false, false);
        // Corner i takes +half on each axis whose bit is set in i, matching the face table below.
        var h = size * 0.5f;
        for (int i = 0; i < 8; i++)
            md.Pos.Add(xf.Point(center + new V3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
        // 8개 꼭짓점 비트: bit0=x+, bit1=y+, bit2=z+
        int[][] faces =
        {
            new[] { 0, 2, 3, 1 },   // -z
            new[] { 4, 5, 7, 6 },   // +z
            new[] { 0, 1, 5, 4 },   // -y
            new[] { 2, 6, 7, 3 },   // +y
            new[] { 0, 4, 6, 2 },   // -x
            new[] { 1, 3, 7, 5 },   // +x
        };
        // The transformed box center is the reference that AddQuadOutward orients each face away
        // from.
        V3 c = xf.Point(center);
        foreach (var f in faces) AddQuadOutward(md, c, f[0], f[1], f[2], f[3]);
        return md;
    }

    private static MeshData? SphereMesh(V3 center, float radius, int subdiv)
    {
        var md = new MeshData(1, false, false, false, false, false);
        // t is the golden ratio; the 12 points below, normalized, are the vertices of an
        // icosahedron, and the 20 triangles are its faces.
        float t = (1f + MathF.Sqrt(5f)) / 2f;
        V3[] verts =
        {
            new(-1,t,0), new(1,t,0), new(-1,-t,0), new(1,-t,0),
            new(0,-1,t), new(0,1,t), new(0,-1,-t), new(0,1,-t),
            new(t,0,-1), new(t,0,1), new(-t,0,-1), new(-t,0,1),
        };
        foreach (var v in verts) md.Pos.Add(v.Normalized);
        int[] tris =
        {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11,
            1,5,9,  5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4,  3,4,2,  3,2,6,   3,6,8,  3,8,9,
            4,9,5,  2,4,11, 6,2,10,  8,6,7,  9,8,1
        };
        md.Sub[0].AddRange(tris);
        md.Tessellate(1.2f / (1 << subdiv), subdiv + 1, 200_000);
        // After tessellation every vertex is pushed back onto the unit sphere and then scaled and
        // moved to the world center.
        for (int i = 0; i < md.Pos.Count; i++) md.Pos[i] = center + md.Pos[i].Normalized * radius;
        var t0 = md.Sub[0];
        for (int i = 0; i + 2 < t0.Count; i += 3)  // 바깥을 향하도록 면 방향 정리
        {
            var a = md.Pos[t0[i]]; var b = md.Pos[t0[i + 1]]; var cc = md.Pos[t0[i + 2]];
            // A face whose normal points toward the center has its last two indices swapped so it
            // faces outward.
            if (V3.Dot(V3.Cross(b - a, cc - a), (a + b + cc) / 3f - center) < 0)
                (t0[i + 1], t0[i + 2]) = (t0[i + 2], t0[i + 1]);
        }
        return md;
    }

    private static MeshData? CapsuleMesh(Mat4 xf, V3 lossy, V3 center, float radius, float height, int axis)
    {
        // Axis values outside 0 to 2 are clamped; a1 and a2 are the two other axes in cyclic
        // order.
        axis = System.Math.Clamp(axis, 0, 2);
        int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
        float axisScale = System.MathF.Abs(lossy[axis]);
        float crossScale = System.MathF.Max(System.MathF.Abs(lossy[a1]), System.MathF.Abs(lossy[a2]));
        float r = radius * crossScale;
        // Example: height 2, radius 0.5 and scale 1 give r 0.5 and a cylinder half-length of 0.5;
        // a height under 2r gives 0, which leaves a sphere.
        float halfCyl = System.MathF.Max(height * axisScale * 0.5f - r, 0f);
        V3 worldCenter = xf.Point(center);
        // The world axis and the first cross axis are orthogonalized with two cross products, so
        // the rings stay circular under skewed transforms.
        V3 axisDir = xf.Vector(V3.Axis(axis)).Normalized;
        V3 r1 = xf.Vector(V3.Axis(a1)).Normalized;
        V3 n2 = V3.Cross(axisDir, r1).Normalized;
        r1 = V3.Cross(n2, axisDir).Normalized;
        var md = new MeshData(1, false, false, false, false, false);

        const int seg = 16; const int rings = 4;
        var ringStart = new List<int>();
        for (int hemisphere = 0; hemisphere < 2; hemisphere++)
        {
            for (int ring = 0; ring <= rings; ring++)
            {
                // Rings run from the top pole (u = 0 at +r + halfCyl) to the top equator at
                // +halfCyl, and then from the bottom equator at -halfCyl to the bottom pole, so
                // neighboring rings also span the cylinder band.
                float u = (hemisphere == 0 ? ring : (rings - ring)) * MathF.PI / 2f / rings;
                float y = MathF.Cos(u) * r * (hemisphere == 0 ? 1f : -1f) + (hemisphere == 0 ? halfCyl : -halfCyl);
                float rr = MathF.Sin(u) * r;
                ringStart.Add(md.Pos.Count);
                for (int i = 0; i < seg; i++)
                {
                    float th = i * MathF.PI * 2f / seg;
                    md.Pos.Add(worldCenter + axisDir * y + r1 * (MathF.Cos(th) * rr) + n2 * (MathF.Sin(th) * rr));
                }
            }
        }
        var tris = md.Sub[0];
        // Each pair of neighboring rings is joined by two triangles per segment; segment indices
        // wrap with % seg.
        for (int ring = 0; ring + 1 < ringStart.Count; ring++)
        {
            for (int i = 0; i < seg; i++)
            {
                int a = ringStart[ring] + i, b = ringStart[ring] + (i + 1) % seg;
                int c = ringStart[ring + 1] + i, d = ringStart[ring + 1] + (i + 1) % seg;
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }
        }
        // 면이 바깥을 향하도록 방향 정리(퇴화 삼각형은 버림)
        var kept = new List<int>();
        for (int i = 0; i + 2 < tris.Count; i += 3)
        {
            var a = md.Pos[tris[i]]; var b = md.Pos[tris[i + 1]]; var cc = md.Pos[tris[i + 2]];
            var nrm = V3.Cross(b - a, cc - a);
            // Pole rings have zero radius, so triangles touching them collapse and are dropped
            // here.
            if (nrm.SqrMag < 1e-12f) continue;  // 퇴화 삼각형 제거
            var c = (a + b + cc) / 3f;
            // The outward direction is taken from the nearest point on the capsule's center
            // segment, which works on both the cylinder and the caps.
            float t = MathUtil.Clamp(V3.Dot(c - worldCenter, axisDir), -halfCyl, halfCyl);
            var radial = c - (worldCenter + axisDir * t);
            if (V3.Dot(nrm, radial) < 0)
            {
                kept.Add(tris[i]);
                kept.Add(tris[i + 2]);
                kept.Add(tris[i + 1]);
            }
            else
            {
                kept.Add(tris[i]);
                kept.Add(tris[i + 1]);
                kept.Add(tris[i + 2]);
            }
        }
        md.Sub[0] = kept;
        return md;
    }

    /// <summary>
    /// Splits quad a-b-c-d into triangles a-b-c and a-c-d, reversing both when their normal points
    /// toward the given center.
    /// </summary>
    private static void AddQuadOutward(MeshData md, V3 center, int a, int b, int c, int d)
    {
        var pa = md.Pos[a]; var pb = md.Pos[b]; var pc = md.Pos[c]; var pd = md.Pos[d];
        var centroid = (pa + pb + pc + pd) * 0.25f;
        bool flip = V3.Dot(V3.Cross(pb - pa, pc - pa), centroid - center) < 0;
        var idx = md.Sub[0];
        if (!flip) { idx.Add(a); idx.Add(b); idx.Add(c); idx.Add(a); idx.Add(c); idx.Add(d); }
        else { idx.Add(a); idx.Add(c); idx.Add(b); idx.Add(a); idx.Add(d); idx.Add(c); }
    }
}
