/*
 * Cuts a two-submesh sample into unit grid cells and checks what the cut keeps: surface area,
 * bounds, linearly interpolated attributes, and one cell per triangle. The tests then check that
 * Detach and SplitOff move triangles out of the chunk groups without losing or duplicating any,
 * and that the Overflow limit counts triangles after the cut. The ChunkedMesh arguments are a cell
 * size of 1, groups of 2 cells per axis (as the group-key comment below says) and a triangle
 * limit.
 */
using MapDestruction.Meshing;
using MapDestruction.Util;
using Xunit;

namespace MapDestruction.Tests;

public class ChunkedMeshTests
{
    // Floor quad lying exactly on the grid plane y = 0 (submesh 0) and a slanted triangle across many cells (submesh 1).
    // UV = (x + y, z), so a cut vertex's UV can be checked against its position.
    static MeshData Sample()
    {
        var m = new MeshData(2, true, true, true, false, false);
        void V(float x, float y, float z, int s)
        {
            // Every vertex gets the same up normal, so any normal made at a cut must still have y
            // = 1.
            m.Pos.Add(new V3(x, y, z)); m.Nrm.Add(new V3(0, 1, 0)); m.Tan.Add(new V4(1, 0, 0, 1)); m.Uv0.Add(new V2(x + y, z));
            m.Sub[s].Add(m.Pos.Count - 1);
        }
        // The floor is a 5 by 5 quad of area 25 spanning x and z from -2.5 to 2.5, so it crosses
        // cells -3 through 2 on both axes.
        V(-2.5f, 0, -2.5f, 0); V(-2.5f, 0, 2.5f, 0); V(2.5f, 0, 2.5f, 0);
        V(-2.5f, 0, -2.5f, 0); V(2.5f, 0, 2.5f, 0); V(2.5f, 0, -2.5f, 0);
        // The slanted triangle spans y from -0.7 to 2.6, so it is cut along all three axes.
        V(-1.3f, -0.7f, 0.2f, 1); V(2.2f, 1.9f, -0.4f, 1); V(0.3f, 2.6f, 1.8f, 1);
        return m;
    }

    /// <summary>
    /// Half the cross-product magnitude of each full triangle, summed over every submesh; a
    /// trailing index count below three is skipped by the i + 2 test.
    /// </summary>
    static float Area(MeshData m)
    {
        float a = 0;
        foreach (var t in m.Sub)
            for (int i = 0; i + 2 < t.Count; i += 3)
                a += 0.5f * V3.Cross(m.Pos[t[i + 1]] - m.Pos[t[i]], m.Pos[t[i + 2]] - m.Pos[t[i]]).Mag;
        return a;
    }

    static float GroupArea(ChunkedMesh cm) => cm.Groups.Sum(g => Area(cm.Src.Extract(g.Sub)));

    [Fact]
    public void CutKeepsSurfaceAndPutsEveryTriangleInOneChunk()
    {
        var src = Sample();
        var cm = new ChunkedMesh(src, 1f, 2, 10000);
        var m = cm.Src;
        Assert.False(cm.Overflow);
        // The source has 3 triangles, so more than 30 proves the grid really cut them.
        Assert.True(m.TriangleCount > 30);
        Assert.Equal(Area(src), Area(m), 3);
        Box3 b0 = src.ComputeBounds(), b1 = m.ComputeBounds();
        // Equal bounds to 4 decimals show that cutting adds no vertex outside the source's extent.
        for (int a = 0; a < 3; a++) { Assert.Equal(b0.Min[a], b1.Min[a], 4); Assert.Equal(b0.Max[a], b1.Max[a], 4); }
        Assert.Equal(2, m.Sub.Length);
        // Passing null for submesh 1 measures the floor alone, so no area moved between submeshes.
        Assert.Equal(Area(src.Extract(new[] { src.Sub[0], null })), Area(m.Extract(new[] { m.Sub[0], null })), 3);
        for (int i = 0; i < m.VertexCount; i++)
        {
            // UV u was x + y at every source vertex; interpolation along an edge is linear, so a
            // cut vertex keeps u = x + y.
            Assert.Equal(m.Pos[i].x + m.Pos[i].y, m.Uv0[i].x, 3);
            Assert.Equal(1f, m.Nrm[i].y, 4);
        }
        foreach (var t in m.Sub)
            for (int i = 0; i + 2 < t.Count; i += 3)
            {
                // The floored centroid names the triangle's cell, and each vertex must lie in [k,
                // k + 1] per axis within 1e-4, so no triangle straddles a cell face.
                var key = Int3.Floor((m.Pos[t[i]] + m.Pos[t[i + 1]] + m.Pos[t[i + 2]]) / 3f);
                Assert.True(cm.Covers(key));
                for (int j = 0; j < 3; j++)
                    for (int a = 0; a < 3; a++)
                    {
                        float c = m.Pos[t[i + j]][a], k = a == 0 ? key.X : a == 1 ? key.Y : key.Z;
                        Assert.InRange(c, k - 1e-4f, k + 1 + 1e-4f);
                    }
            }
        // groups: key = chunk key floor-divided by 2, together holding every triangle once
        Assert.Equal(m.TriangleCount, cm.Groups.Sum(g => g.TriangleCount));
        Assert.Equal(cm.Groups.Count, cm.Groups.Select(g => g.Key).Distinct().Count());
        Assert.Equal(Area(m), GroupArea(cm), 3);
        // Floor cell x = -3 floor-divides by 2 to -2, not -1, so negative keys round down.
        Assert.Contains(cm.Groups, g => g.Key == new Int3(-2, 0, -2));
    }

    [Fact]
    public void DetachAndSplitOffMoveTrianglesWithoutLossOrDuplicates()
    {
        var cm = new ChunkedMesh(Sample(), 1f, 2, 10000);
        int total = cm.Src.TriangleCount;
        float area = Area(cm.Src);
        var k = new Int3(0, 0, 0);

        var keys = new List<Int3>();
        // A sphere of radius 0.45 around (0.5, 0.5, 0.5) stays inside cell (0,0,0), so only that
        // key is collected.
        cm.CollectChunks(new V3(0.5f, 0.5f, 0.5f), 0.45f, keys);
        Assert.Equal(new[] { k }, keys);

        // Detach hands back the cell's triangles as their own two-submesh mesh and reports the
        // group they came from.
        var d = cm.Detach(k, out var touched);
        Assert.NotNull(d);
        Assert.Equal(2, d.Sub.Length);
        Assert.Equal(new Int3(0, 0, 0), touched.Key);
        Assert.True(cm.IsDetached(k) && cm.Covers(k));
        // A second Detach of the same cell, or of a cell with no triangles, returns null and
        // clears touched.
        Assert.Null(cm.Detach(k, out touched));
        Assert.Null(touched);
        Assert.Null(cm.Detach(new Int3(9, 9, 9), out touched));
        Assert.Equal(total, cm.Groups.Sum(g => g.TriangleCount) + d.TriangleCount);
        Assert.Equal(area, GroupArea(cm) + Area(d), 3);

        // split off the floor (normal up) left of x = 0: detached chunk (0,0,0) is not touched
        var dirty = new List<ChunkedMesh.Group>();
        var region = new Box3(new V3(-10, -0.1f, -10), new V3(0, 0.1f, 10));
        // The predicate takes a triangle and its normal; n.y > 0.9 keeps only upward faces, so the
        // slanted triangle's pieces stay.
        var s = cm.SplitOff((c, n) => n.y > 0.9f, region, dirty);
        // 12.5 is half the 25 m² floor: the part from x = -2.5 to 0.
        Assert.Equal(12.5f, Area(s), 3);
        // Cells x -3..-1 floor-divide to groups -2 and -1, and z cells -3..2 to groups -2..1,
        // giving 2 × 4 groups.
        Assert.Equal(8, dirty.Count); // groups x -2..-1, z -2..1
        Assert.All(dirty, g => Assert.True(g.Key.X < 0));
        Assert.Equal(total, cm.Groups.Sum(g => g.TriangleCount) + d.TriangleCount + s.TriangleCount);
        Assert.Equal(area, GroupArea(cm) + Area(d) + Area(s), 3);
        // Nothing upward is left in the region, so SplitOff returns null rather than an empty
        // mesh.
        Assert.Null(cm.SplitOff((c, n) => n.y > 0.9f, region, dirty));

        // everything left goes; the detached chunk's triangles stay out of it
        var rest = cm.SplitOff((c, n) => true, new Box3(new V3(-10, -10, -10), new V3(10, 10, 10)), dirty);
        Assert.Equal(total, rest.TriangleCount + d.TriangleCount + s.TriangleCount);
        Assert.All(cm.Groups, g => Assert.True(g.TriangleCount == 0 && g.Box.IsEmpty));
    }

    [Fact]
    public void OverflowTripsWhenTheCutMeshPassesTheLimit()
    {
        var src = Sample();
        // A limit of 3 equals the source's triangle count yet still trips, because the count is
        // taken after cutting.
        Assert.True(new ChunkedMesh(src, 1f, 2, 3).Overflow); // the source has 3: the limit is on the cut mesh
        int cut = new ChunkedMesh(src, 1f, 2, 10000).Src.TriangleCount;
        // The cut count itself passes and one fewer trips, so the check allows the limit exactly.
        Assert.False(new ChunkedMesh(src, 1f, 2, cut).Overflow);
        Assert.True(new ChunkedMesh(src, 1f, 2, cut - 1).Overflow);
    }
}
