using MapDestruction.Util;

namespace MapDestruction.Meshing;

/// <summary>
/// Surface Nets on a voxel grid. Each grid edge with a sign change yields a quad between the four
/// surrounding cell vertices; UVs are projected per dominant axis (UV = position × uvScale). Winding
/// follows which end of the edge is inside.
/// </summary>
public static class SurfaceNets
{
    /// <summary>
    /// Triangulate the zero isosurface of field (nx·ny·nz corners, x-fastest). Vertices are placed at
    /// origin + (idx + centroid) × cell; UVs across the three axis-aligned projections.
    /// </summary>
    public static MeshData Build(float[] field, int nx, int ny, int nz, V3 origin, float cell, float uvScale)
    {
        int cx = nx - 1, cy = ny - 1, cz = nz - 1;
        var cellVert = new int[cx * cy * cz];
        // -2 means "not computed yet" and -1 means "no vertex". Keeping them apart lets a cell
        // with no crossing be cached, so it is never re-examined.
        for (int i = 0; i < cellVert.Length; i++) cellVert[i] = -2;

        // One submesh with UV0, normals and tangents.
        var md = new MeshData(1, uv0: true, nrm: true, tan: true, uv1: false, col: false);
        var l = md.Sub[0];
        // This is scratch space shared by all CellVertex calls; it is filled and fully consumed
        // before each call returns.
        var cf = new float[8];

        // Corners are x-fastest. With nx = 4 and ny = 3, corner (1, 2, 0) is 1 + 4·2 = 9.
        int Idx(int px, int py, int pz) => px + nx * (py + ny * pz);

        int CellVertex(int i, int j, int k)
        {
            if (i < 0 || j < 0 || k < 0 || i >= cx || j >= cy || k >= cz) return -1;
            int key = i + cx * (j + cy * k);
            if (cellVert[key] != -2) return cellVert[key];

            // Bits 0, 1 and 2 of c select +x, +y and +z, so corner 5 is (1, 0, 1), corner 3 is (1,
            // 1, 0) and corner 7 is (1, 1, 1).
            for (int c = 0; c < 8; c++)
                cf[c] = field[Idx(i + (c & 1), j + ((c >> 1) & 1), k + ((c >> 2) & 1))];

            // Mean of interpolated edge crossings (local coords).
            var sum = V3.Zero;
            int n = 0;
            for (int c = 0; c < 8; c++)
            for (int b = 1; b <= 4; b <<= 1)
            {
                // Starting only from the corner whose bit b is clear visits each of the 12 cube
                // edges exactly once.
                if ((c & b) != 0) continue;
                int d = c | b;
                // Zero counts as outside on both ends, matching the inside test on grid edges
                // below. A vertex therefore exists exactly where quads can ask for one.
                if (cf[c] < 0 != cf[d] < 0)
                {
                    // The signs differ, so the denominator is never zero and it lies in [0, 1].
                    // For example, cf[c] = -1 and cf[d] = 3 give it = 0.25, a quarter of the way
                    // from c to d.
                    float it = cf[c] / (cf[c] - cf[d]);
                    sum += V3.Lerp(new V3(c & 1, (c >> 1) & 1, (c >> 2) & 1), new V3(d & 1, (d >> 1) & 1, (d >> 2) & 1), it);
                    n++;
                }
            }
            if (n == 0) { cellVert[key] = -1; return -1; }

            V3 cen = sum / n;

            // Local field gradient (trilinear) points outward at the surface; used as the normal.
            V3 grad = new V3(
                (1 - cen.y) * (1 - cen.z) * (cf[1] - cf[0]) + cen.y * (1 - cen.z) * (cf[3] - cf[2]) + (1 - cen.y) * cen.z * (cf[5] - cf[4]) + cen.y * cen.z * (cf[7] - cf[6]),
                (1 - cen.x) * (1 - cen.z) * (cf[2] - cf[0]) + cen.x * (1 - cen.z) * (cf[3] - cf[1]) + (1 - cen.x) * cen.z * (cf[6] - cf[4]) + cen.x * cen.z * (cf[7] - cf[5]),
                (1 - cen.x) * (1 - cen.y) * (cf[4] - cf[0]) + cen.x * (1 - cen.y) * (cf[5] - cf[1]) + (1 - cen.x) * cen.y * (cf[6] - cf[2]) + cen.x * cen.y * (cf[7] - cf[3]));
            V3 nrm = grad.Normalized;
            // A unit normal has SqrMag 1. Anything under 0.5 means the gradient could not be
            // normalised (flat or zero field), and +Y is used instead.
            if (nrm.SqrMag < 0.5f) nrm = new V3(0, 1, 0); // degenerate gradient

            // World = origin + (idx + cen) × cell — absolute, from the grid origin, so chunk meshes
            // seam with each other.
            V3 p = origin + new V3(i + cen.x, j + cen.y, k + cen.z) * cell;
            md.Pos.Add(p);
            md.Nrm.Add(nrm);

            // Projection: dominant normal axis (tie → first in xyz order).
            float ax = MathF.Abs(nrm.x), ay = MathF.Abs(nrm.y), az = MathF.Abs(nrm.z);
            // X-dominant normals project onto (z, y). Y-dominant normals use (x, z) and z-dominant
            // ones use (x, y). axisV below follows the same three cases.
            V3 axisU = ax >= ay && ax >= az ? new V3(0, 0, 1) : (ay >= az ? new V3(1, 0, 0) : new V3(1, 0, 0));
            V3 axisV = ax >= ay && ax >= az ? new V3(0, 1, 0) : (ay >= az ? new V3(0, 0, 1) : new V3(0, 1, 0));
            md.Uv0.Add(new V2(V3.Dot(p, axisU) * uvScale, V3.Dot(p, axisV) * uvScale));

            // Deterministic tangent: projection axis minus normal, orthogonalised; handed.
            V3 u = (axisU - nrm * V3.Dot(nrm, axisU)).Normalized;
            // The tangent's w is the handedness sign: +1 when n × u agrees with the V axis,
            // otherwise -1.
            float h = V3.Dot(V3.Cross(nrm, u), axisV) >= 0 ? 1f : -1f;
            md.Tan.Add(new V4(u.x, u.y, u.z, h));

            // Pos, Nrm, Uv0 and Tan each get exactly one entry per vertex, so the last Pos index
            // addresses all four lists.
            cellVert[key] = md.Pos.Count - 1;
            return cellVert[key];
        }

        // Quads across each crossing grid edge, in all three directions. Axes within a grid:
        // d = crossing direction; (e, f) = the two perpendicular grid axes.
        for (int d = 0; d < 3; d++)
        {
            // e and f are the two axes that follow d cyclically, so d = 2 gives e = 0 and f = 1.
            int e = (d + 1) % 3, f = (d + 2) % 3;
            int sizeD = d == 0 ? nx : (d == 1 ? ny : nz);
            for (int k = 0; k < nz; k++)
            for (int j = 0; j < ny; j++)
            for (int i = 0; i < nx; i++)
            {
                int[] u = { i, j, k };
                int[] v = { i, j, k };
                v[d]++;
                // The last layer along d has no neighbour to pair with.
                if (v[d] >= sizeD) continue;
                // The quad uses cells at u-e and u-f; at index 0 those would be -1, so such edges
                // are skipped up front.
                if (u[e] < 1 || u[f] < 1) continue; // border cells that would touch a boundary corner
                float a = field[Idx(u[0], u[1], u[2])];
                float b = field[Idx(v[0], v[1], v[2])];
                bool inside = a < 0;
                if (inside == b < 0) continue;

                int[] ck00 = { i, j, k }; ck00[e]--; ck00[f]--; // corner at u - e - f
                int[] ck01 = { i, j, k }; ck01[f]--;            // corner at u - f
                int[] ck10 = { i, j, k }; ck10[e]--;            // corner at u - e
                int k00 = CellVertex(ck00[0], ck00[1], ck00[2]);
                int k01 = CellVertex(ck01[0], ck01[1], ck01[2]);
                int k11 = CellVertex(i, j, k);
                int k10 = CellVertex(ck10[0], ck10[1], ck10[2]);
                // Cells on the upper border (index cx, cy or cz) and cells without a crossing
                // return -1, so a quad is emitted only when all four cells produced a vertex.
                if (k00 < 0 || k01 < 0 || k10 < 0 || k11 < 0) continue;

                // Swapping the two middle indices reverses the winding, so faces keep a consistent
                // side whichever end of the edge is inside.
                if (inside)
                {
                    l.Add(k00); l.Add(k01); l.Add(k11);
                    l.Add(k00); l.Add(k11); l.Add(k10);
                }
                else
                {
                    l.Add(k00); l.Add(k11); l.Add(k01);
                    l.Add(k00); l.Add(k10); l.Add(k11);
                }
            }
        }

        return md;
    }
}
