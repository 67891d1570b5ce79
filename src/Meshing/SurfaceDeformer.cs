using MapDestruction.Util;
using MapDestruction.Voxel;

namespace MapDestruction.Meshing;

/// <summary>
/// The display surface: the chunk's real prop mesh, shifted by the sparse displacement field, clipped
/// to the live erosion field. The mesh's own UVs and tangents are preserved — wood grain, concrete
/// noise and metal all read correctly.
/// </summary>
public static class SurfaceDeformer
{
    /// <summary>Skirt depth along the inward normal.</summary>
    private const float SkirtDepth = 0.03f;

    /// <summary>Margin around the chunk when searching for nearby damage for the tessellation pass.</summary>
    private const float NearMargin = 0.4f;

    /// <summary>Per-thread scratch for the near-damage list; DamageBoxesNear clears it before filling.</summary>
    [ThreadStatic] private static List<Box3> _near;

    // Erosion below this keeps a vertex; kept well below Cell/2.
    public static float RimEps => VoxelWorld.Cell * 0.2f;

    /// <summary>
    /// Deform a chunk's mesh. chunkBox (when given) bounds the search for nearby damage and marks the
    /// chunk faces whose open edges also get skirts.
    /// </summary>
    public static MeshData Apply(MeshData baseMesh, bool render)
        => Apply(baseMesh, render, Box3.Empty);

    public static MeshData Apply(MeshData baseMesh, bool render, Box3 chunkBox)
    {
        // Before clipping, tessellate the faces close to damage so the clip can actually follow the hole.
        _near ??= new List<Box3>();
        // Without a chunk box, the mesh's own bounds limit the damage search.
        VoxelWorld.DamageBoxesNear(chunkBox.IsEmpty ? baseMesh.ComputeBounds() : chunkBox, NearMargin, _near);
        if (_near.Count > 0)
        {
            baseMesh = baseMesh.Clone(); // never mutate the cached base
            baseMesh.Tessellate(VoxelWorld.Cell, _near, 8, 60000);
        }

        int n = baseMesh.VertexCount;
        float eps = RimEps;

        // Validity of the original surface: positive where erosion stays below the rim epsilon.
        var origVal = new float[n];
        for (int i = 0; i < n; i++)
            origVal[i] = eps - VoxelWorld.SampleErosion(baseMesh.Pos[i]);

        MeshData m = MeshData.Clip(baseMesh, origVal);
        // Null signals that the whole chunk surface is eroded away.
        if (m.TriangleCount == 0)
            return null;

        // Displace vertices; capture the displaced directions for the normal rotation.
        int vc = m.VertexCount;
        var orig = new V3[vc];
        bool anyMotion = false;
        for (int i = 0; i < vc; i++)
        {
            V3 p = m.Pos[i];
            orig[i] = p;
            V3 d = VoxelWorld.SampleDisp(p);
            // The threshold of 1e-10 on squared length means any displacement longer than 1e-5
            // counts as motion.
            if (d.SqrMag > 1e-10f) anyMotion = true;
            V3 q = p + d;
            if (render && m.HasNrm)
            {
                // Pull inward along the normal by half the erosion, clamped to the rim epsilon.
                float l = MathF.Min(VoxelWorld.SampleErosion(p), eps);
                // The inward shift is at most eps/2, because l is clamped to eps.
                if (l > 0f) q -= m.Nrm[i] * (l * 0.5f);
            }
            m.Pos[i] = q;
        }

        if (render && anyMotion && m.HasNrm) RotateNormals(m, orig);

        // Skirts thicken exposed rim edges inward along the (displaced) vertex normal, so the real
        // prop never reads as a paper sheet. Only when the displaced surface is shown.
        if (render && m.HasNrm) AddSkirts(m, orig, chunkBox);
        return m;
    }

    /// <summary>
    /// Packs the smaller index into the high 32 bits, so both triangles sharing an edge produce the
    /// same key whatever their winding. The (uint) cast stops b's sign from spilling into a's bits.
    /// </summary>
    private static long EdgeKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    /// <summary>True when both verts lie on the same face of the chunk box.</summary>
    private static bool OnSameFace(V3 a, V3 b, Box3 box)
    {
        if (box.IsEmpty) return false;
        for (int ax = 0; ax < 3; ax++)
        {
            if (MathF.Abs(a[ax] - box.Min[ax]) < 0.002f && MathF.Abs(b[ax] - box.Min[ax]) < 0.002f) return true;
            if (MathF.Abs(a[ax] - box.Max[ax]) < 0.002f && MathF.Abs(b[ax] - box.Max[ax]) < 0.002f) return true;
        }
        return false;
    }

    private static void AddSkirts(MeshData o, V3[] orig, Box3 chunkBox)
    {
        var cnt = new Dictionary<long, int>();
        var info = new Dictionary<long, (int va, int vb, int sub)>();
        for (int s = 0; s < o.Sub.Length; s++)
        {
            var t = o.Sub[s];
            for (int i = 0; i + 2 < t.Count; i += 3)
                for (int k = 0; k < 3; k++)
                {
                    int a = t[i + k], b = t[i + (k + 1) % 3];
                    long key = EdgeKey(a, b);
                    cnt.TryGetValue(key, out int c);
                    cnt[key] = c + 1;
                    // For an edge counted once this is its only entry, so overwriting it loses
                    // nothing.
                    info[key] = (a, b, s);
                }
        }
        foreach (var kv in cnt)
        {
            // An edge used by exactly one triangle is an open edge. Interior edges are counted
            // twice and get no skirt.
            if (kv.Value != 1) continue;
            (int va, int vb, int sub) = info[kv.Key];
            // Only indices below the pre-skirt vertex count have a recorded original position.
            if (va >= orig.Length || vb >= orig.Length) continue;
            V3 a0 = orig[va], b0 = orig[vb];
            // Open edges where neither end is eroded are the mesh's own border and are skipped.
            // Edges lying on a chunk face still get skirts.
            if (VoxelWorld.SampleErosion(a0) <= 0.002f && VoxelWorld.SampleErosion(b0) <= 0.002f
                && !OnSameFace(a0, b0, chunkBox)) continue; // untouched mesh border, not a carved rim

            // The skirt starts from the displaced position and rotated normal, so it follows the
            // moved surface.
            int ta = o.CopyVertex(o, va); o.Pos[ta] = o.Pos[va] - o.Nrm[va] * SkirtDepth;
            int tb = o.CopyVertex(o, vb); o.Pos[tb] = o.Pos[vb] - o.Nrm[vb] * SkirtDepth;
            var w = o.Sub[sub];
            // Both windings are emitted so the band is never culled.
            w.Add(vb); w.Add(va); w.Add(ta);   w.Add(vb); w.Add(ta); w.Add(tb);   w.Add(vb); w.Add(ta); w.Add(va);   w.Add(vb); w.Add(tb); w.Add(ta);
        }
    }

    /// <summary>Rotate the normals by the change of the surrounding faces: area-weighted original face
    /// normal → displaced face normal, same for tangents.</summary>
    private static void RotateNormals(MeshData o, V3[] orig)
    {
        int n = o.VertexCount;
        var accO = new V3[n];
        var accN = new V3[n];
        foreach (var sub in o.Sub)
            for (int i = 0; i + 2 < sub.Count; i += 3)
            {
                int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                V3 fo = V3.Cross(orig[b] - orig[a], orig[c] - orig[a]); // area-weighted (not normalized)
                V3 fd = V3.Cross(o.Pos[b] - o.Pos[a], o.Pos[c] - o.Pos[a]);
                accO[a] += fo; accO[b] += fo; accO[c] += fo;
                accN[a] += fd; accN[b] += fd; accN[c] += fd;
            }

        for (int v = 0; v < n; v++)
        {
            V3 no = accO[v].Normalized, nd = accN[v].Normalized;
            // A normalized vector has SqrMag near 1. Below 0.5 the accumulated face normal was
            // degenerate, so the vertex keeps its normal.
            if (no.SqrMag < 0.5f || nd.SqrMag < 0.5f) continue;
            o.Nrm[v] = V3.RotateFromTo(o.Nrm[v], no, nd).Normalized;
            if (o.HasTan)
            {
                V4 t = o.Tan[v];
                V3 td = V3.RotateFromTo(t.Xyz, no, nd).Normalized;
                // Only the direction is rotated; w (tangent handedness) is carried over unchanged.
                o.Tan[v] = new V4(td.x, td.y, td.z, t.w);
            }
        }
    }
}
