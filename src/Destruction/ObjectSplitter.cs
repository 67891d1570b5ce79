/*
 * When an impact lands on a small object, this queues a job over its bounds plus two cells. Once
 * every voxel chunk there is voxelized, it finds solid islands cut off from the job border and
 * drops those next to flipped grid points as falling debris. Consider is called per impact and
 * merges flipped points into one static job list shared by all callers. Step is polled and runs at
 * most one ready job per call, and Clear empties the list. Run labels grid points, Flood spreads
 * the anchored state, and Drop splits the takeover meshes, builds the island mesh, erodes the
 * voxels and spawns debris.
 */
using System;
using System.Collections.Generic;
using MapDestruction.Core;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;

namespace MapDestruction.Destruction
{
    public static class ObjectSplitter
    {
        /// <summary>
        /// A pending split for one takeover. Flipped collects points from every impact merged into
        /// it, and Chunks lists the chunk keys covering Region, which must all be voxelized before
        /// the job can run.
        /// </summary>
        private sealed class Job
        {
            public RenderTakeover Target;
            public Box3 Region;
            public V3 Push;
            public readonly HashSet<Int3> Flipped = new HashSet<Int3>();
            public readonly List<Int3> Chunks = new List<Int3>();
        }

        /// <summary>
        /// Static and shared, with at most one job per Target, because Consider looks up an
        /// existing job before adding one.
        /// </summary>
        private static readonly List<Job> _jobs = new List<Job>();

        public static int PendingCount { get { return _jobs.Count; } }

        private const int MinPoints = 8;
        private const float MaxVolume = 60f;

        /// <summary>
        /// Both limits must hold. For example, a 2x3x4 box has largest side 4 and volume 24, so it
        /// is small only if FallMaxSize is at least 4.
        /// </summary>
        private static bool IsSmall(Box3 b)
        {
            var sz = b.Size;
            return Mathf.Max(sz.x, Mathf.Max(sz.y, sz.z)) <= Settings.FallMaxSize.Value
                && sz.x * sz.y * sz.z <= MaxVolume;
        }

        /// <summary>
        /// Picks the smallest small takeover whose box, grown by 0.15, contains the impact point.
        /// Returns false when there is no candidate or the grid would exceed the point budget.
        /// Otherwise it returns true, even when nothing is flipped and no job is made.
        /// </summary>
        public static bool Consider(in ImpactEvent e, HashSet<Int3> flipped, List<RenderTakeover> takeovers)
        {
            if (!Settings.FallingParts.Value) return false;

            RenderTakeover best = null;
            float bestVol = float.MaxValue;
            foreach (var t in takeovers)
            {
                var box = t.Entry.Box;
                if (!box.Expanded(0.15f).Contains(e.Point)) continue;
                if (!IsSmall(box)) continue;
                var sz = box.Size;
                // Each side is floored at 0.05 so flat boxes still rank by size instead of all
                // scoring zero.
                float vol = Mathf.Max(sz.x, 0.05f)
                          * Mathf.Max(sz.y, 0.05f)
                          * Mathf.Max(sz.z, 0.05f);
                if (vol < bestVol) { bestVol = vol; best = t; }
            }
            if (best == null) return false;

            float cell = VoxelWorld.Cell;
            float margin = cell * 2f;
            var region = best.Entry.Box.Expanded(margin);
            var rs = region.Size;
            // Estimates grid points as size/cell+2 per axis, multiplied in long to avoid overflow.
            // For example, cell 0.25 and a 2x1x1 region give 10*6*6=360.
            long points = (long)(rs.x / cell + 2) * (long)(rs.y / cell + 2) * (long)(rs.z / cell + 2);
            if (points > Settings.FallPointBudget) return false;

            if (flipped.Count == 0) return true;   // 아직 떨어질 게 없음 — 그냥 지나감

            // A later impact on the same target reuses its job, so flipped points accumulate while
            // Push is overwritten by the newest impact direction.
            Job job = _jobs.Find(j => j.Target == best);
            if (job == null)
            {
                job = new Job { Target = best, Region = region };
                // The chunk keys of the min and max corners bound an inclusive chunk range. Each
                // chunk is requested here so that Step can later find all of them voxelized.
                var k0 = VoxelWorld.ChunkKeyOf(region.Min);
                var k1 = VoxelWorld.ChunkKeyOf(region.Max);
                for (int x = k0.X; x <= k1.X; x++)
                for (int y = k0.Y; y <= k1.Y; y++)
                for (int z = k0.Z; z <= k1.Z; z++)
                {
                    var k = new Int3(x, y, z);
                    job.Chunks.Add(k);
                    DestructionManager.EnsureVoxelized(k);
                }
                _jobs.Add(job);
            }
            foreach (var f in flipped) job.Flipped.Add(f);
            job.Push = e.Direction;
            return true;
        }

        /// <summary>
        /// Drops jobs whose target entry now points to a different takeover. The first job with
        /// every chunk present and voxelized is removed before it runs, so a throwing job is not
        /// retried, and the break limits work to one job per call.
        /// </summary>
        public static void Step()
        {
            for (int i = 0; i < _jobs.Count; i++)
            {
                var j = _jobs[i];
                // i-- keeps the loop index on the element that slid into the removed slot.
                if (j.Target.Entry.Takeover != j.Target) { _jobs.RemoveAt(i--); continue; }

                bool ready = true;
                foreach (var k in j.Chunks)
                {
                    var ch = VoxelWorld.Get(k);
                    if (ch == null || !ch.Voxelized) { ready = false; break; }
                }
                if (!ready) continue;

                _jobs.RemoveAt(i);
                try { Run(j); }
                catch (Exception ex) { Log.Warn("쓰러짐 계산 오류: " + ex.Message); }
                break;
            }
        }

        public static void Clear() => _jobs.Clear();

        private static readonly int[] DX = { 1, -1, 0, 0, 0, 0 };
        private static readonly int[] DY = { 0, 0, 1, -1, 0, 0 };
        private static readonly int[] DZ = { 0, 0, 0, 0, 1, -1 };

        // 금간 결과면에 안 닿은 덩어리는 안 떨어진다 — 허공에 떠 있는 게 안 나오게.
        // 단 결과면 전체가 떠 있으면(가장자리가 아예 없음) 큰 덩어리 하나는 남긴다.
        private static void Run(Job j)
        {
            // The grid runs from floor(min/cell) to floor(max/cell)+1 inclusive on each axis, and
            // Li stores x fastest, then y, then z.
            float cell = VoxelWorld.Cell;
            var g0 = Int3.Floor(j.Region.Min / cell);
            var g1 = Int3.Floor(j.Region.Max / cell) + new Int3(1, 1, 1);
            int nx = g1.X - g0.X + 1, ny = g1.Y - g0.Y + 1, nz = g1.Z - g0.Z + 1;
            int Li(int x, int y, int z) => x + nx * (y + ny * z);

            int n = nx * ny * nz;
            // The budget is checked again here because this count is computed differently from the
            // estimate in Consider.
            if (n <= 0 || n > Settings.FallPointBudget) return;

            var st = new byte[n];      // 0 = 빈 곳, 1 = 몸통, 2 = 가장자리에 이어진 몸통, 3 = 아직 안 만들어진 곳
            var F = new float[n];
            var mat = new byte[n];
            for (int z = 0; z < nz; z++)
            for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
            {
                int i = Li(x, y, z);
                int gx = g0.X + x, gy = g0.Y + y, gz = g0.Z + z;
                if (!VoxelWorld.TryGetPoint(gx, gy, gz, out var ch, out int idx)) { st[i] = 3; continue; }
                var p = new V3(gx * cell, gy * cell, gz * cell);
                float f = VoxelWorld.FieldAt(ch, idx, p);
                F[i] = f;
                mat[i] = ch.Mat[idx];
                // A negative field value means solid.
                st[i] = (byte)(f < 0f ? 1 : 0);
            }

            var q = new Queue<int>();
            bool anyOuter = false;
            // Seeds are every unbuilt point and every solid point on the grid border. Flood turns
            // all solid reachable from them into state 2, so solid touching unbuilt space also
            // counts as anchored. anyOuter records whether any border solid existed.
            for (int z = 0; z < nz; z++)
            for (int y = 0; y < ny; y++)
            for (int x = 0; x < nx; x++)
            {
                int i = Li(x, y, z);
                bool onEdge = x == 0 || y == 0 || z == 0 || x == nx - 1 || y == ny - 1 || z == nz - 1;
                if (st[i] == 3) q.Enqueue(i);
                else if (st[i] == 1 && onEdge) { st[i] = 2; q.Enqueue(i); anyOuter = true; }
            }
            Flood(st, q, nx, ny, nz, 1, 2);

            // Labels start at 1 so that 0 means unvisited. A breadth-first search over six
            // neighbours gathers each component of still-unanchored solid.
            var island = new int[n];
            var components = new List<List<int>>();
            for (int i0 = 0; i0 < n; i0++)
            {
                if (st[i0] != 1 || island[i0] != 0) continue;
                var members = new List<int>();
                components.Add(members);
                int label = components.Count;
                island[i0] = label;
                q.Enqueue(i0);
                while (q.Count > 0)
                {
                    int i = q.Dequeue();
                    members.Add(i);
                    // This inverts Li to recover x, y and z from the flat index.
                    int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                    for (int d = 0; d < 6; d++)
                    {
                        int x2 = x + DX[d], y2 = y + DY[d], z2 = z + DZ[d];
                        if (x2 < 0 || y2 < 0 || z2 < 0 || x2 >= nx || y2 >= ny || z2 >= nz) continue;
                        int nb = Li(x2, y2, z2);
                        if (st[nb] == 1 && island[nb] == 0) { island[nb] = label; q.Enqueue(nb); }
                    }
                }
            }
            if (components.Count == 0) return;

            if (!anyOuter)
            {
                // When counts tie, the earliest component found stays anchored. Nulling the entry
                // keeps it out of the drop loop below.
                int big = 0;
                for (int i = 1; i < components.Count; i++)
                    if (components[i].Count > components[big].Count) big = i;
                foreach (int i in components[big]) st[i] = 2;    // 다시 몸통이다
                components[big] = null;
            }

            foreach (var members in components)
            {
                // Components with fewer than MinPoints points are skipped, as are those with no
                // flipped neighbour.
                if (members == null || members.Count < MinPoints) continue;
                if (!TouchesFlip(members, j.Flipped, g0, nx, ny, nz)) continue;   // 한 장도 안 뒤집힘
                Drop(j, members, st, F, mat, g0, nx, ny, nz);
            }
        }

        /// <summary>
        /// A breadth-first relabel from one state to another over six neighbours. The caller must
        /// seed the queue with points already in the target state.
        /// </summary>
        private static void Flood(byte[] st, Queue<int> q, int nx, int ny, int nz, byte from, byte to)
        {
            while (q.Count > 0)
            {
                int i = q.Dequeue();
                int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                for (int d = 0; d < 6; d++)
                {
                    int x2 = x + DX[d], y2 = y + DY[d], z2 = z + DZ[d];
                    if (x2 < 0 || y2 < 0 || z2 < 0 || x2 >= nx || y2 >= ny || z2 >= nz) continue;
                    int j = x2 + nx * (y2 + ny * z2);
                    if (st[j] != from) continue;
                    st[j] = to; q.Enqueue(j);
                }
            }
        }

        /// <summary>
        /// Flipped holds world grid coordinates, so each local point is shifted by g0. Only the six
        /// neighbours are tested, never the point itself.
        /// </summary>
        private static bool TouchesFlip(List<int> members, HashSet<Int3> flipped, Int3 g0, int nx, int ny, int nz)
        {
            foreach (int i in members)
            {
                int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                for (int d = 0; d < 6; d++)
                {
                    int gx = g0.X + x + DX[d], gy = g0.Y + y + DY[d], gz = g0.Z + z + DZ[d];
                    if (flipped.Contains(new Int3(gx, gy, gz))) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false without touching voxels when no render takeover yields triangles.
        /// Otherwise it returns whether DebrisSystem spawned the pieces.
        /// </summary>
        private static bool Drop(Job j, List<int> members, byte[] st, float[] F, byte[] mat,
                                 Int3 g0, int nx, int ny, int nz)
        {
            float cell = VoxelWorld.Cell;
            var island = new bool[nx * ny * nz];

            // 떨어지는 덩어리를 감싸는 상자
            var box = Box3.Empty;
            var tally = new Dictionary<byte, int>();
            foreach (int i in members)
            {
                island[i] = true;
                int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                int gx = g0.X + x, gy = g0.Y + y, gz = g0.Z + z;
                box.Encapsulate(new V3(gx, gy, gz) * cell);
                tally.TryGetValue(mat[i], out int c);
                tally[mat[i]] = c + 1;
            }
            box = box.Expanded(cell);
            DestructionManager.TakeOverIn(box);

            var work = box.Expanded(cell);
            var dirty = new HashSet<Int3>();
            // A boundary is each face between an island point and an anchored neighbour, or an
            // empty neighbour where sampled erosion is positive. The chunk keys on both sides of
            // every boundary go into dirty, and those chunks are detached below.
            foreach (int i in members)
            {
                int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                for (int d = 0; d < 6; d++)
                {
                    int x2 = x + DX[d], y2 = y + DY[d], z2 = z + DZ[d];
                    if (x2 < 0 || y2 < 0 || z2 < 0 || x2 >= nx || y2 >= ny || z2 >= nz) continue;
                    int j2 = x2 + nx * (y2 + ny * z2);
                    if (island[j2]) continue;
                    if (st[j2] != 2 && st[j2] != 0) continue;
                    if (st[j2] == 0 && VoxelWorld.SampleErosion(new V3(g0.X + x2, g0.Y + y2, g0.Z + z2) * cell) <= 0f)
                        continue;
                    dirty.Add(VoxelWorld.ChunkKeyOf(new V3(g0.X + x, g0.Y + y, g0.Z + z) * cell));
                    dirty.Add(VoxelWorld.ChunkKeyOf(new V3(g0.X + x2, g0.Y + y2, g0.Z + z2) * cell));
                }
            }

            // 영역에 걸린 옛 조각들을 몽땅 잡업창에 올리고, 결과면에 닿은 조각만 덜어낸다.
            foreach (var t in DestructionManager.RenderTakeovers)
                if (t.Entry.Box.Intersects(work))
                    foreach (var k in dirty)
                        if (t.HasChunk(k) && !t.IsDetached(k)) t.Detach(k);

            foreach (var t in DestructionManager.ColliderTakeovers)
                if (t.Entry.Box.Intersects(work))
                    foreach (var k in dirty)
                        if (t.HasChunk(k) && !t.IsDetached(k)) t.Detach(k);

            // SplitOff receives OnIsland as the per-face test and the work box as the limit. Only
            // render takeovers that return triangles contribute pieces, keeping their materials
            // and original renderer.
            var pieces = new List<(MeshData, Material[], Renderer)>();
            foreach (var t in DestructionManager.RenderTakeovers.ToArray())
            {
                if (!t.Entry.Box.Intersects(work)) continue;
                var m = t.SplitOff(OnIsland, work);
                if (m == null || m.TriangleCount <= 0) continue;
                pieces.Add((m, t.Materials, t.Original));
            }
            if (pieces.Count == 0) return false;

            foreach (var t in DestructionManager.ColliderTakeovers.ToArray())
            {
                if (!t.Entry.Box.Intersects(work)) continue;
                t.SplitOff(OnIsland, work);
            }

            // Looks at the 8 corners of the cell containing p. Island corners count as inside, and
            // anchored, unbuilt or out-of-grid corners count as outside. If the counts tie, the
            // result is 1 when any corner is inside, or 0 when the corners are empty. For example,
            // 3 island, 3 anchored and 2 empty corners give 1.
            int InsideSign(V3 p)
            {
                int px = Mathf.FloorToInt(p.x / cell) - g0.X;
                int py = Mathf.FloorToInt(p.y / cell) - g0.Y;
                int pz = Mathf.FloorToInt(p.z / cell) - g0.Z;
                int inside = 0, outside = 0;
                for (int corner = 0; corner < 8; corner++)
                {
                    int x = px + (corner & 1), y = py + (corner >> 1 & 1), z = pz + (corner >> 2 & 1);
                    if (x < 0 || y < 0 || z < 0 || x >= nx || y >= ny || z >= nz) { outside++; continue; }
                    int k = x + nx * (y + ny * z);
                    if (island[k]) inside++;
                    else if (st[k] == 2 || st[k] == 3) outside++;
                }
                if (inside > outside) return 1;
                if (outside > inside) return -1;
                return inside > 0 ? 1 : 0;
            }

            // Tests a point half a cell back along -n first. If that is undecided, it compares
            // island and anchored counts in cubes of radius 1 to 4 around the rounded point.
            // Radius 1 covers 27 points, and if every cube is empty it returns false.
            bool OnIsland(V3 c, V3 n)
            {
                int side = InsideSign(c - n * (cell * 0.5f));
                if (side != 0) return side > 0;
                int px = Mathf.RoundToInt(c.x / cell) - g0.X;
                int py = Mathf.RoundToInt(c.y / cell) - g0.Y;
                int pz = Mathf.RoundToInt(c.z / cell) - g0.Z;
                for (int s = 1; s <= 4; s++)
                {
                    int islandCells = 0, body = 0;
                    for (int z = pz - s; z <= pz + s; z++)
                    for (int y = py - s; y <= py + s; y++)
                    for (int x = px - s; x <= px + s; x++)
                    {
                        if (x < 0 || y < 0 || z < 0 || x >= nx || y >= ny || z >= nz) continue;
                        int k = x + nx * (y + ny * z);
                        if (island[k]) islandCells++;
                        else if (st[k] == 2) body++;
                    }
                    if (islandCells + body > 0) return islandCells > body;
                }
                return false;
            }

            // The grid pads one cell below and two above the box. Every point starts at +half a
            // cell, which is outside, and each member is set to at most -0.05 cell so it stays
            // solid even when its field is near zero.
            int x0 = Mathf.FloorToInt(box.Min.x / cell) - 1;
            int y0 = Mathf.FloorToInt(box.Min.y / cell) - 1;
            int z0 = Mathf.FloorToInt(box.Min.z / cell) - 1;
            int x1 = Mathf.FloorToInt(box.Max.x / cell) + 2;
            int y1 = Mathf.FloorToInt(box.Max.y / cell) + 2;
            int z1 = Mathf.FloorToInt(box.Max.z / cell) + 2;
            int aw = x1 - x0 + 1, ah = y1 - y0 + 1, ad = z1 - z0 + 1;
            var islandField = new float[aw * ah * ad];
            for (int i = 0; i < islandField.Length; i++) islandField[i] = cell * 0.5f;
            foreach (int i in members)
            {
                int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                int ax = g0.X + x - x0, ay = g0.Y + y - y0, az = g0.Z + z - z0;
                if (ax < 0 || ay < 0 || az < 0 || ax >= aw || ay >= ah || az >= ad) continue;
                islandField[ax + aw * (ay + ah * az)] = Mathf.Min(F[i], -cell * 0.05f);
            }
            var islandMesh = SurfaceNets.Build(islandField, aw, ah, ad,
                new V3(x0, y0, z0) * cell, cell, uvScale: 1f);

            // The dominant material is the most frequent one. On a tie, whichever the dictionary
            // enumeration meets first wins.
            byte dominant = 0;
            int dominantCount = -1;
            foreach (var kv in tally)
                if (kv.Value > dominantCount) { dominantCount = kv.Value; dominant = kv.Key; }
            var entry = MaterialPalette.Get(dominant);

            // When the material has a Broken variant, island faces where erosion exceeds 0.01 are
            // copied into an extra piece with no renderer.
            if (entry?.Broken != null)
            {
                var fragment = islandMesh.SplitOffCopy((c, n) => VoxelWorld.SampleErosion(c) > 0.01f);
                if (fragment != null && fragment.TriangleCount > 0)
                    pieces.Add((fragment, new[] { entry.Broken }, null));
            }

            // Raises erosion at every copy of each member point, never lowers it. For example,
            // field -0.3 with existing erosion 0.1 and cell 0.25 gives a target of 0.4+0.15=0.55.
            dirty = new HashSet<Int3>();
            foreach (int i in members)
            {
                int x = i % nx, y = i / nx % ny, z = i / (nx * ny);
                var p = new V3((g0.X + x) * cell, (g0.Y + y) * cell, (g0.Z + z) * cell);
                VoxelWorld.ForEachCopy(g0.X + x, g0.Y + y, g0.Z + z, (ch, idx) =>
                {
                    float t = -(VoxelWorld.FieldAt(ch, idx, p) - (ch.HasErosion ? ch.Erosion[idx] : 0f)) + cell * 0.6f;
                    if (ch.Erosion[idx] < t) ch.Erosion[idx] = t;
                    ch.HasErosion = true;
                    dirty.Add(ch.Key);
                    VoxelWorld.MarkDamaged(p);
                });
            }
            DestructionManager.MarkDirty(dirty);

            // Mass is points × cell³ × density, with 1500 as the default density. For example, 200
            // points at cell 0.25 gives about 4688 kg.
            float density = entry?.Profile?.Density ?? 1500f;
            float mass = members.Count * cell * cell * cell * density;
            bool ok = DebrisSystem.SpawnFallen(pieces, islandMesh, mass, j.Push * 0.5f);
            Log.Msg($"[쓰러짐] '{SafeName(j.Target.Original)}' 의 끊어진 부분이 떨어짐" +
                    $" (격자점 {members.Count}개, 약 {mass:0}kg)" + (ok ? "" : " — 조각 생성 실패"));
            // The sound plays only after a successful spawn with a known material.
            if (ok && entry != null) SoundBank.PlayChunkFall(box.Center, entry.Profile);
            return ok;
        }

        /// <summary>
        /// Any exception while reading the name yields "?", so logging cannot fail here.
        /// </summary>
        private static string SafeName(UnityEngine.Component c)
        {
            try { return c != null ? c.gameObject.name : "?"; } catch { return "?"; }
        }
    }
}
