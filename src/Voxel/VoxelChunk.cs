using MapDestruction.Util;

namespace MapDestruction.Voxel;

/// <summary>
/// One 16³-cell region on the world grid. Points are stored openvdb-style: point (x,y,z) has
/// the same coordinate as cell (x,y,z) (which spans x..x+1), indices 0..16 → 17³ shared points.
/// Adjacent chunks therefore overlap their boundary points.
///
///   Sdf0      = the terrain's signed distance field at each point.
///   Mat       = material id of that surface.
///   Damage    = damage taken at this point, accumulated over hits.
///   Erosion   = how deep we've carved into this point, added onto the field.
///   Disp      = world-space displacement field.
///
/// The editable field is   field(p) = Sdf0(p − Disp(p)) + Erosion(p).
/// </summary>
public sealed class VoxelChunk
{
    public const int N = 16, P = N + 1, PointCount = P * P * P;

    public readonly Int3 Key;
    public readonly V3 Origin;
    public readonly float Cell;

    public readonly float[] Sdf0 = new float[PointCount];
    public readonly byte[] Mat = new byte[PointCount];
    public readonly float[] Damage = new float[PointCount];
    public readonly float[] Erosion = new float[PointCount];
    public readonly V3[] Disp = new V3[PointCount];

    public int Capability = OpMesh.Caps.Full;

    public static int Idx(int x, int y, int z) => x + P * (y + P * z);

    /// <summary>World position of point (x,y,z) — same coordinate as cell (x,y,z) in openvdb.</summary>
    public V3 PointPos(int x, int y, int z) => new(Origin.x + x * Cell, Origin.y + y * Cell, Origin.z + z * Cell);

    public bool Voxelized, HasErosion, HasDisp;

    public VoxelChunk(Int3 key, float cell)
    {
        Key = key; Cell = cell;
        Origin = new V3(key.X * N * cell, key.Y * N * cell, key.Z * N * cell);
    }

    public Box3 Bounds => new(Origin, Origin + new V3(N * Cell, N * Cell, N * Cell));
}
