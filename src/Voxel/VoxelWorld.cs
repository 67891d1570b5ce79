using MapDestruction.Util;

namespace MapDestruction.Voxel;

/// <summary>
/// The voxel world state: active chunks keyed by grid position, the cell size, and the set of
/// damaged coarse cells.
/// </summary>
public static class VoxelWorld
{
    private static float _cell;
    public const float CoarseSize = 0.4f;

    private static readonly Dictionary<Int3, VoxelChunk> _chunks = new();
    private static readonly HashSet<Int3> _damaged = new();

    public static int DamagedCoarseCount => _damaged.Count;

    /// <summary>
    /// For example, p = (1.0, -0.1, 0) divided by 0.4 is (2.5, -0.25, 0), which floors to key (2,
    /// -1, 0).
    /// </summary>
    public static void MarkDamaged(V3 p) => _damaged.Add(Int3.Floor(p / CoarseSize));

    /// <summary>Damaged coarse cells whose box overlaps `region`.</summary>
    public static void DamageBoxesNear(Box3 region, float margin, List<Box3> outBoxes)
    {
        outBoxes.Clear();
        if (_damaged.Count == 0 || region.IsEmpty) return;
        // The extra coarse cell is slack around the floored bounds, so some returned cells may lie
        // slightly outside the margin.
        var r = region.Expanded(margin + CoarseSize);
        var a = Int3.Floor(r.Min / CoarseSize);
        var b = Int3.Floor(r.Max / CoarseSize);
        // This is computed as a long because large regions can overflow an int. A 10×10×10 key
        // range (1000) against 50 damaged cells walks the set instead.
        long volume = (long)(b.X - a.X + 1) * (b.Y - a.Y + 1) * (b.Z - a.Z + 1);
        if (volume > _damaged.Count)
        {
            // Region cube is big and damage is sparse: walk the damage set instead.
            foreach (var k in _damaged)
                if (k.X >= a.X && k.X <= b.X && k.Y >= a.Y && k.Y <= b.Y && k.Z >= a.Z && k.Z <= b.Z)
                    outBoxes.Add(CoarseBox(k, margin));
            return;
        }
        for (int z = a.Z; z <= b.Z; z++) for (int y = a.Y; y <= b.Y; y++) for (int x = a.X; x <= b.X; x++)
        {
            var k = new Int3(x, y, z);
            if (_damaged.Contains(k)) outBoxes.Add(CoarseBox(k, margin));
        }
    }

    private static Box3 CoarseBox(Int3 k, float margin)
    {
        var min = new V3(k.X, k.Y, k.Z) * CoarseSize;
        var max = new V3(k.X + 1, k.Y + 1, k.Z + 1) * CoarseSize;
        return new Box3(min, max).Expanded(margin);
    }

    public static float Cell => _cell;
    public static float ChunkWorld => _cell * VoxelChunk.N;
    public static int Count => _chunks.Count;
    public static IEnumerable<VoxelChunk> All => _chunks.Values;

    // ---------------------------------------------------------------- lifetime

    public static void Reset(float cell) { _chunks.Clear(); _damaged.Clear(); _cell = cell; }

    // ---------------------------------------------------------------- lookup

    public static Int3 ChunkKeyOf(V3 p) => Int3.Floor(p / ChunkWorld);

    public static VoxelChunk Get(Int3 key) => _chunks.TryGetValue(key, out var c) ? c : null;

    public static VoxelChunk GetOrCreate(Int3 key)
    {
        // A new chunk takes the current _cell, so Reset must set the size before chunks are
        // created.
        if (!_chunks.TryGetValue(key, out var c)) { c = new VoxelChunk(key, _cell); _chunks[key] = c; }
        return c;
    }

    /// <summary>Chunk keys overlapping a sphere.</summary>
    public static void ChunksInSphere(V3 c, float r, List<Int3> outKeys)
    {
        outKeys.Clear();
        // The sphere's bounding box gives a key range, and the exact box–sphere test drops corner
        // chunks the sphere misses.
        var min = ChunkKeyOf(c - new V3(r, r, r));
        var max = ChunkKeyOf(c + new V3(r, r, r));
        float cw = ChunkWorld;
        for (int z = min.Z; z <= max.Z; z++)
            for (int y = min.Y; y <= max.Y; y++)
                for (int x = min.X; x <= max.X; x++)
                {
                    var b = new Box3(new V3(x * cw, y * cw, z * cw), new V3((x + 1) * cw, (y + 1) * cw, (z + 1) * cw));
                    if (b.IntersectsSphere(c, r)) outKeys.Add(new Int3(x, y, z));
                }
    }

    /// <summary>
    /// Locate the chunk and in-chunk cell containing world p, with the fractional offsets inside
    /// that cell. True only when the chunk exists and is voxelized.
    /// </summary>
    private static bool Locate(V3 p, out VoxelChunk ch, out int x, out int y, out int z,
                               out float fx, out float fy, out float fz)
    {
        float gx = p.x / _cell, gy = p.y / _cell, gz = p.z / _cell;
        // Floor, not truncation, keeps negative positions in the lower cell with fractions in
        // [0,1). With cell 0.25, x = -0.1 gives gx = -0.4, ix = -1, fx = 0.6.
        int ix = (int)MathF.Floor(gx), iy = (int)MathF.Floor(gy), iz = (int)MathF.Floor(gz);
        fx = gx - ix; fy = gy - iy; fz = gz - iz;
        var key = new Int3(Int3.FloorDiv(ix, VoxelChunk.N), Int3.FloorDiv(iy, VoxelChunk.N), Int3.FloorDiv(iz, VoxelChunk.N));
        // FloorDiv keeps the local index in 0..N-1 for negative grid indices too.
        x = ix - key.X * VoxelChunk.N; y = iy - key.Y * VoxelChunk.N; z = iz - key.Z * VoxelChunk.N;
        _chunks.TryGetValue(key, out ch);
        return ch != null && ch.Voxelized;
    }

    /// <summary>Trilinear combine of an 8-corner sample block at (x,y,z)+fraction.</summary>
    private static float Tri(float[] a, int x, int y, int z, float fx, float fy, float fz)
    {
        const int P2 = VoxelChunk.P * VoxelChunk.P;
        // The offsets +1, +P and +P² step one point along x, y and z, so arrays need a point at
        // local index N on each axis.
        int b = VoxelChunk.Idx(x, y, z);
        float c00 = a[b] + (a[b + 1] - a[b]) * fx;
        float c10 = a[b + VoxelChunk.P] + (a[b + VoxelChunk.P + 1] - a[b + VoxelChunk.P]) * fx;
        float c01 = a[b + P2] + (a[b + P2 + 1] - a[b + P2]) * fx;
        float c11 = a[b + P2 + VoxelChunk.P] + (a[b + P2 + VoxelChunk.P + 1] - a[b + P2 + VoxelChunk.P]) * fx;
        float c0 = c00 + (c10 - c00) * fy, c1 = c01 + (c11 - c01) * fy;
        return c0 + (c1 - c0) * fz;
    }

    /// <summary>Trilinear Sdf0 at a world position; `fallback` where no voxelized chunk holds it.</summary>
    public static float SampleSdf0(V3 p, float fallback)
    {
        if (!Locate(p, out var ch, out int x, out int y, out int z, out float fx, out float fy, out float fz))
            return fallback;
        return Tri(ch.Sdf0, x, y, z, fx, fy, fz);
    }

    public static float SampleErosion(V3 p)
    {
        if (!Locate(p, out var ch, out int x, out int y, out int z, out float fx, out float fy, out float fz) || !ch.HasErosion) return 0f;
        return Tri(ch.Erosion, x, y, z, fx, fy, fz);
    }

    public static V3 SampleDisp(V3 p)
    {
        const int P2 = VoxelChunk.P * VoxelChunk.P;
        if (!Locate(p, out var ch, out int x, out int y, out int z, out float fx, out float fy, out float fz) || !ch.HasDisp) return V3.Zero;
        var d = ch.Disp;
        int b = VoxelChunk.Idx(x, y, z);
        V3 Lerp(int i) => V3.Lerp(d[i], d[i + 1], fx);
        var c00 = Lerp(b); var c10 = Lerp(b + VoxelChunk.P);
        var c01 = Lerp(b + P2); var c11 = Lerp(b + P2 + VoxelChunk.P);
        return V3.Lerp(V3.Lerp(c00, c10, fy), V3.Lerp(c01, c11, fy), fz);
    }

    /// <summary>
    /// Direct point access for the damage writer: resolve a world-voxel coordinate to the
    /// chunk+index whose cell range (0..15 per axis) holds it.
    /// </summary>
    public static bool TryGetPoint(int gx, int gy, int gz, out VoxelChunk ch, out int idx)
    {
        // A point shared by neighbouring chunks resolves only to the chunk where its local index
        // is 0..N-1. ForEachCopy reaches every copy.
        var key = new Int3(Int3.FloorDiv(gx, VoxelChunk.N), Int3.FloorDiv(gy, VoxelChunk.N), Int3.FloorDiv(gz, VoxelChunk.N));
        idx = 0;
        if (!_chunks.TryGetValue(key, out ch) || !ch.Voxelized) return false;
        idx = VoxelChunk.Idx(gx - key.X * VoxelChunk.N, gy - key.Y * VoxelChunk.N, gz - key.Z * VoxelChunk.N);
        return true;
    }

    /// <summary>Apply an op to all (chunk, index) copies of a global point — the 17³ overlap writes.</summary>
    public static void ForEachCopy(int gx, int gy, int gz, Action<VoxelChunk, int> act)
    {
        int n = VoxelChunk.N;
        int kx = Int3.FloorDiv(gx, n), ky = Int3.FloorDiv(gy, n), kz = Int3.FloorDiv(gz, n);
        int lx = gx - kx * n, ly = gy - ky * n, lz = gz - kz * n;
        // A local index of 0 on an axis also appears as index N in the chunk below, so up to 2×2×2
        // = 8 copies are visited. For example, gx = 0 is also chunk -1 at x = N.
        for (int dz = 0; dz <= (lz == 0 ? 1 : 0); dz++)
        for (int dy = 0; dy <= (ly == 0 ? 1 : 0); dy++)
        for (int dx = 0; dx <= (lx == 0 ? 1 : 0); dx++)
        {
            var key = new Int3(kx - dx, ky - dy, kz - dz);
            if (_chunks.TryGetValue(key, out var ch) && ch.Voxelized)
                act(ch, VoxelChunk.Idx(lx + dx * n, ly + dy * n, lz + dz * n));
        }
    }

    /// <summary>The full editable field at a chunk point.</summary>
    public static float FieldAt(VoxelChunk ch, int idx, V3 pointPos)
    {
        float f = ch.Sdf0[idx];
        if (ch.HasDisp)
        {
            var disp = ch.Disp[idx];
            // The field is sampled at the position shifted back by the displacement, keeping the
            // stored value outside voxelized chunks. Displacements shorter than 1e-4 skip the
            // sample.
            if (disp.SqrMag > 1e-8f) f = SampleSdf0(pointPos - disp, f);
        }
        return f + (ch.HasErosion ? ch.Erosion[idx] : 0f);
    }

    /// <summary>Field value at a global point index, with its erosion and material.</summary>
    public static float FieldAtGlobal(int gx, int gy, int gz, out float erosion, out byte mat)
    {
        erosion = 0f; mat = 0;
        // A missing or unvoxelized point reports a field of two cells, zero erosion and material
        // 0.
        if (!TryGetPoint(gx, gy, gz, out var ch, out int idx)) return _cell * 2f;
        erosion = ch.HasErosion ? ch.Erosion[idx] : 0f; mat = ch.Mat[idx];
        return FieldAt(ch, idx, new V3(gx * _cell, gy * _cell, gz * _cell));
    }

    /// <summary>
    /// Unlike Reset, Clear keeps the cell size.
    /// </summary>
    public static void Clear() { _chunks.Clear(); _damaged.Clear(); }

    /// <summary>Drop every chunk whose bounds overlap `b`; the dropped keys are returned in `removed`.</summary>
    public static void RemoveInBox(Box3 b, List<Int3> removed)
    {
        removed.Clear();
        foreach (var kv in _chunks)
            if (kv.Value.Bounds.Intersects(b)) removed.Add(kv.Key);
        foreach (var k in removed) _chunks.Remove(k);
    }
}
