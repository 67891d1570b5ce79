/*
 * Splits a world-space mesh along a chunk grid so that parts of it can be removed and rebuilt on
 * their own. The constructor first cuts triangles at the grid planes of each axis in turn. It then
 * assigns each triangle to the chunk holding its centroid and gathers chunks into cubic groups.
 * Detach and SplitOff take triangles out and call Refresh on the groups they touch, so each
 * group's lists, count and bounds cover only chunks that are not detached. If the cut mesh still
 * has more than maxTriangles triangles, Overflow is set and no chunks or groups are built.
 */
using System;
using System.Collections.Generic;
using MapDestruction.Util;

namespace MapDestruction.Meshing;

/// <summary>
/// 월드 좌표 메시를 청크 격자면에서 잘라(삼각형마다 청크 하나) 청크별·묶음별로 나눈다.
/// 묶음 = groupChunks³ 청크. 떼어낸 청크와 잘라낸 삼각형은 묶음에서 빠진다.
/// </summary>
public sealed class ChunkedMesh
{
    public sealed class Group
    {
        public Int3 Key { get; }
        /// <summary>
        /// The indices point into Src.Pos, the cut mesh, not the mesh passed to the constructor.
        /// </summary>
        public List<int>[] Sub { get; internal set; }   // 떼어내지 않은 삼각형 (Src 정점 인덱스, 서브메시별)
        public int TriangleCount { get; internal set; }
        public Box3 Box { get; internal set; }
        internal readonly List<Chunk> Chunks = new();
        internal Group(Int3 key, int subs) { Key = key; Sub = NewSubs(subs); Box = Box3.Empty; }
    }

    internal sealed class Chunk
    {
        public List<int>[] Tris;
        /// <summary>
        /// A detached chunk keeps its Tris, but Refresh leaves it out of its group.
        /// </summary>
        public bool Detached;
        public Group Group;
    }

    public MeshData Src { get; }
    public bool Overflow { get; }
    public List<Group> Groups { get; } = new();
    public int GroupCount => Groups.Count;

    private readonly float _cw;
    private readonly Dictionary<Int3, Chunk> _chunks = new();

    public ChunkedMesh(MeshData src, float chunkWorld, int groupChunks, int maxTriangles)
    {
        _cw = chunkWorld;
        MeshData m = src;
        // Axes are cut x, then y, then z. A pass is skipped once the triangle count already
        // exceeds maxTriangles.
        for (int a = 0; a < 3 && m.TriangleCount <= maxTriangles; a++) m = CutAxis(m, a, maxTriangles);
        Src = m;
        Overflow = m.TriangleCount > maxTriangles;
        if (Overflow) return;

        var groups = new Dictionary<Int3, Group>();
        for (int s = 0; s < m.Sub.Length; s++)
        {
            var tris = m.Sub[s];
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                Int3 k = KeyOf((m.Pos[tris[t]] + m.Pos[tris[t + 1]] + m.Pos[tris[t + 2]]) / 3f);
                if (!_chunks.TryGetValue(k, out var c))
                {
                    // Group keys use floor division: with groupChunks 4, chunk x -1 falls in group
                    // -1 and chunk x 5 in group 1.
                    var gk = new Int3(Int3.FloorDiv(k.X, groupChunks), Int3.FloorDiv(k.Y, groupChunks), Int3.FloorDiv(k.Z, groupChunks));
                    if (!groups.TryGetValue(gk, out var g)) { groups[gk] = g = new Group(gk, m.Sub.Length); Groups.Add(g); }
                    _chunks[k] = c = new Chunk { Tris = NewSubs(m.Sub.Length), Group = g };
                    g.Chunks.Add(c);
                }
                c.Tris[s].Add(tris[t]); c.Tris[s].Add(tris[t + 1]); c.Tris[s].Add(tris[t + 2]);
            }
        }
        foreach (var g in Groups) Refresh(g);
    }

    private Int3 KeyOf(V3 p) => Int3.Floor(p / _cw);

    private static List<int>[] NewSubs(int n)
    {
        var l = new List<int>[n];
        for (int i = 0; i < n; i++) l[i] = new List<int>();
        return l;
    }

    /// <summary>
    /// 축 a 의 격자면으로 자른다. 면을 걸치는 삼각형만 오름차순으로 면마다 MeshData.Clip 으로 나눈다.
    /// 면 위(±eps)의 정점은 양쪽 모두 바깥으로 쳐서, 면에 놓인 삼각형이 겹치거나 납작한 조각이 생기지 않게 한다.
    /// </summary>
    private MeshData CutAxis(MeshData m, int a, int maxTriangles)
    {
        float eps = _cw * 1e-4f;
        var keep = NewSubs(m.Sub.Length);
        var cross = NewSubs(m.Sub.Length);
        int kLo = int.MaxValue, kHi = int.MinValue;
        for (int s = 0; s < m.Sub.Length; s++)
        {
            var tris = m.Sub[s];
            for (int t = 0; t + 2 < tris.Count; t += 3)
            {
                float x0 = m.Pos[tris[t]][a], x1 = m.Pos[tris[t + 1]][a], x2 = m.Pos[tris[t + 2]][a];
                // lo and hi are the first and last grid planes strictly inside the triangle's span
                // on axis a. With a chunk size of 1, a span of 0.2 to 2.7 gives planes 1 and 2. A
                // span of 1.0 to 1.5 gives lo 2 and hi 1, so that triangle is kept whole.
                int lo = (int)MathF.Floor((MathF.Min(x0, MathF.Min(x1, x2)) + eps) / _cw) + 1;
                int hi = (int)MathF.Ceiling((MathF.Max(x0, MathF.Max(x1, x2)) - eps) / _cw) - 1;
                var dst = lo <= hi ? cross : keep;
                dst[s].Add(tris[t]); dst[s].Add(tris[t + 1]); dst[s].Add(tris[t + 2]);
                if (lo <= hi) { kLo = Math.Min(kLo, lo); kHi = Math.Max(kHi, hi); }
            }
        }
        // No triangle crosses a plane on this axis, so the mesh is returned unchanged.
        if (kLo > kHi) return m;
        MeshData done = m.Extract(keep), work = m.Extract(cross);
        // Cutting stops once the total exceeds maxTriangles. The uncut work is still appended to
        // done, so the constructor then reports Overflow.
        for (int k = kLo; k <= kHi && done.TriangleCount + work.TriangleCount <= maxTriangles; k++)
        {
            float p = k * _cw;
            var below = NewSubs(work.Sub.Length);
            var above = NewSubs(work.Sub.Length);
            var on = NewSubs(work.Sub.Length);
            for (int s = 0; s < work.Sub.Length; s++)
            {
                var tris = work.Sub[s];
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    float f0 = work.Pos[tris[t]][a] - p, f1 = work.Pos[tris[t + 1]][a] - p, f2 = work.Pos[tris[t + 2]][a] - p;
                    float mn = MathF.Min(f0, MathF.Min(f1, f2)), mx = MathF.Max(f0, MathF.Max(f1, f2));
                    // Within eps, a triangle lying wholly on or below the plane counts as below,
                    // and one wholly on or above counts as above. Only the rest are clipped.
                    var dst = mx <= eps ? below : mn >= -eps ? above : on;
                    dst[s].Add(tris[t]); dst[s].Add(tris[t + 1]); dst[s].Add(tris[t + 2]);
                }
            }
            MeshData c = work.Extract(on);
            float[] fp = new float[c.VertexCount], fn = new float[c.VertexCount];
            for (int i = 0; i < fp.Length; i++)
            {
                float f = c.Pos[i][a] - p;
                bool onPlane = MathF.Abs(f) <= eps;
                // fn is the negated distance. Clipping with fn gives the piece below the plane,
                // which goes to done; clipping with fp gives the piece above, which stays in work
                // for the next plane.
                fp[i] = onPlane ? -1e-30f : f;
                fn[i] = onPlane ? -1e-30f : -f;
            }
            done.Append(work.Extract(below));
            done.Append(MeshData.Clip(c, fn));
            // Planes go in ascending order, so only the part above this plane can still cross the
            // next one.
            work = work.Extract(above);
            work.Append(MeshData.Clip(c, fp));
        }
        done.Append(work);
        return done;
    }

    /// <summary>묶음의 Sub/삼각형 수/바운드를 떼어내지 않은 청크로 다시 만든다.</summary>
    private void Refresh(Group g)
    {
        // Sub gets fresh lists rather than being edited. A group with every chunk detached ends
        // with a count of zero and Box3.Empty.
        g.Sub = NewSubs(Src.Sub.Length);
        var box = Box3.Empty;
        int n = 0;
        foreach (var c in g.Chunks)
        {
            if (c.Detached) continue;
            for (int s = 0; s < c.Tris.Length; s++)
            {
                g.Sub[s].AddRange(c.Tris[s]);
                n += c.Tris[s].Count / 3;
                foreach (int v in c.Tris[s]) box.Encapsulate(Src.Pos[v]);
            }
        }
        g.TriangleCount = n;
        g.Box = box;
    }

    public bool Covers(Int3 chunk) => _chunks.ContainsKey(chunk);

    public bool IsDetached(Int3 chunk) => _chunks.TryGetValue(chunk, out var c) && c.Detached;

    /// <summary>청크의 삼각형을 묶음에서 빼 새 메시로 돌려준다. touched = 다시 만들 묶음.</summary>
    public MeshData? Detach(Int3 chunk, out Group? touched)
    {
        touched = null;
        // An unknown or already detached chunk returns null and leaves touched null.
        if (!_chunks.TryGetValue(chunk, out var c) || c.Detached) return null;
        c.Detached = true;
        touched = c.Group;
        Refresh(c.Group);
        // The chunk's triangles stay recorded and the chunk is only flagged, so the piece is
        // extracted from Src as it stands.
        return Src.Extract(c.Tris);
    }

    /// <summary>상자가 구와 닿는, 덮은 청크 키를 더한다.</summary>
    public void CollectChunks(V3 c, float r, List<Int3> outKeys)
    {
        // Detached chunks are included too.
        foreach (var k in _chunks.Keys)
            if (ChunkBox(k).IntersectsSphere(c, r)) outKeys.Add(k);
    }

    private Box3 ChunkBox(Int3 k) => new(new V3(k.X, k.Y, k.Z) * _cw, new V3(k.X + 1, k.Y + 1, k.Z + 1) * _cw);

    /// <summary>
    /// 떼어내지 않은 삼각형 중 중심이 region 안이고 pred(중심, 법선) 인 것을 빼 한 메시로 돌려준다 (없으면 null).
    /// 바뀐 묶음은 touched 에 더한다.
    /// </summary>
    public MeshData? SplitOff(Func<V3, V3, bool> pred, Box3 region, List<Group> touched)
    {
        var off = NewSubs(Src.Sub.Length);
        var changed = new List<Group>();
        foreach (var kv in _chunks)
        {
            var c = kv.Value;
            // The chunk box is grown by a thousandth of the chunk size, so chunks that only touch
            // the region's boundary are still scanned.
            if (c.Detached || !ChunkBox(kv.Key).Expanded(_cw * 1e-3f).Intersects(region)) continue;
            bool any = false;
            for (int s = 0; s < c.Tris.Length; s++)
            {
                var tris = c.Tris[s];
                var keep = new List<int>(tris.Count);
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    V3 A = Src.Pos[tris[t]], B = Src.Pos[tris[t + 1]], C = Src.Pos[tris[t + 2]];
                    V3 ctr = (A + B + C) / 3f;
                    // The normal follows the winding order A, B, C.
                    bool take = region.Contains(ctr) && pred(ctr, V3.Cross(B - A, C - A).Normalized);
                    var dst = take ? off[s] : keep;
                    dst.Add(tris[t]); dst.Add(tris[t + 1]); dst.Add(tris[t + 2]);
                    any |= take;
                }
                // Taken triangles leave the chunk for good, so later calls never return them and
                // no group includes them again.
                c.Tris[s] = keep;
            }
            if (any && !changed.Contains(c.Group)) changed.Add(c.Group);
        }
        foreach (var g in changed)
        {
            Refresh(g);
            if (!touched.Contains(g)) touched.Add(g);
        }
        // Triangles taken from all chunks come back as a single mesh built from Src.
        return changed.Count > 0 ? Src.Extract(off) : null;
    }
}
