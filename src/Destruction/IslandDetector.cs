// 떨어져 나간 덩어리(아일랜드) 감지.
//
// 판정: 충격 지점 주변 격자에서 6방향 플러드. 격자 경계에 닿은 암석 점과
//   필드 격자 바깥(VoxelWorld.TryGetPoint 실패) 점에서 출발해 이어진 암석을
//   모두 "붙어 있음"으로 표시합니다. 남은 암석 덩어리가 이번 충돌로 바뀐
//   격자점에 닿아 있고 크기가 범위 안이면 아일랜드로 봅니다.
//
// 잘라 낼 격자점에서 지형의 SDF를 다시 쓰고(침식), 분리된 덩어리는
// 표면넷 메쉬 + 분리편 파편(물리)으로 만듭니다.
using System;
using System.Collections.Generic;
using MapDestruction.Core;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;

namespace MapDestruction.Destruction {
    /// <summary>
    /// Marks rock near an impact that is still joined to the region's border or to points the world
    /// has no data for, and detaches every other rock component that this impact created.
    /// </summary>
    public static class IslandDetector {
        /// <summary>
        /// Sizes count lattice points, so a component with fewer than 6 or more than 6000 points
        /// stays in the terrain.
        /// </summary>
        private const int MinPoints = 6;
        private const int MaxPoints = 6000;

        /// <summary>
        /// Entry d of DX, DY and DZ together gives one of the six face-neighbour offsets.
        /// </summary>
        private static readonly int[] DX = { 1, -1, 0, 0, 0, 0 };
        private static readonly int[] DY = { 0, 0, 1, -1, 0, 0 };
        private static readonly int[] DZ = { 0, 0, 0, 0, 1, -1 };

        /// <summary>
        /// flipped holds the world lattice coordinates this impact changed, and dirtyChunks
        /// collects the keys of chunks whose erosion gets written.
        /// </summary>
        public static void Run(in ImpactEvent e, float radius,
                               HashSet<Int3> flipped, HashSet<Int3> dirtyChunks) {
            // With no changed points, this impact cannot have separated anything.
            if (flipped.Count == 0) return;

            // 영역 격자: 충격 중심에서 반경만큼
            float cell = VoxelWorld.Cell;
            // Half-width in cells is radius/cell rounded up plus one, capped at 14 on the PC tier
            // and 9 otherwise. For example, radius 2.2 with cell 0.5 gives ceil(4.4)+1 = 6, so S =
            // 13 and the region has 2197 points.
            int r = Math.Min((int)MathF.Ceiling(radius / cell) + 1,
                Settings.Tier == QualityTier.PC ? 14 : 9);
            // Local (lx, ly, lz) maps to the world lattice point c + l - r, so c sits at the
            // centre of the cube.
            Int3 c = Int3.Floor(e.Point / cell);
            int S = 2 * r + 1;

            // Flattens the index with x fastest, then y, then z; the loops below decode it with
            // %S, /S%S and /(S*S).
            int Li(int lx, int ly, int lz) {
                return lx + S * (ly + S * lz);
            }

            int total = S * S * S;
            // 상태: 0=빈 공간, 1=암석, 2=방문함, 3=필드 격자 바깥(붙어 있는 암석으로 봄)
            byte[] state = new byte[total];
            // field and mats are filled only for points the world has data for.
            float[] field = new float[total];
            byte[] mats = new byte[total];
            Queue<int> queue;
            List<int> comp;

            for (int lz = 0; lz < S; lz++) {
                for (int ly = 0; ly < S; ly++) {
                    for (int lx = 0; lx < S; lx++) {
                        int li = Li(lx, ly, lz);
                        int wx = c.X + lx - r;
                        int wy = c.Y + ly - r;
                        int wz = c.Z + lz - r;
                        // Points without data get state 3 and act as anchors that hold rock in
                        // place.
                        if (!VoxelWorld.TryGetPoint(wx, wy, wz, out VoxelChunk ch, out int idx)) {
                            state[li] = 3;
                        } else {
                            float f = VoxelWorld.FieldAt(ch, idx, new V3(wx * cell, wy * cell, wz * cell));
                            field[li] = f;
                            mats[li] = ch.Mat[idx];
                            // A negative field value means rock.
                            state[li] = (byte)(f < 0f ? 1 : 0);
                        }
                    }
                }
            }

            // 출발점: 필드 바깥 점과 영역 경계의 암석 점
            queue = new Queue<int>();
            // Seed points of state 3 keep their state, while border rock is set to 2 before it is
            // queued so the flood cannot queue it a second time.
            for (int lz = 0; lz < S; lz++) {
                for (int ly = 0; ly < S; ly++) {
                    for (int lx = 0; lx < S; lx++) {
                        int li = Li(lx, ly, lz);
                        bool onBorder = lx == 0 || ly == 0 || lz == 0 || lx == S - 1 || ly == S - 1 || lz == S - 1;
                        if (state[li] == 3) {
                            queue.Enqueue(li);
                        } else if (state[li] == 1 && onBorder) {
                            state[li] = 2;
                            queue.Enqueue(li);
                        }
                    }
                }
            }

            // 붙어 있는 암석 표시
            while (queue.Count > 0) {
                // This breadth-first flood only takes neighbours in state 1 and sets them to 2 at
                // once, so each point is queued at most once.
                int cur = queue.Dequeue();
                int cx = cur % S;
                int cy = cur / S % S;
                int cz = cur / (S * S);
                for (int d = 0; d < 6; d++) {
                    int nx = cx + DX[d];
                    int ny = cy + DY[d];
                    int nz = cz + DZ[d];
                    if (nx >= 0 && ny >= 0 && nz >= 0 && nx < S && ny < S && nz < S) {
                        int ni = Li(nx, ny, nz);
                        if (state[ni] == 1) {
                            state[ni] = 2;
                            queue.Enqueue(ni);
                        }
                    }
                }
            }

            // 남은 암석 = 떨어진 덩어리 후보
            comp = new List<int>();
            // Any point still in state 1 is rock with no path to an anchor, and each such point
            // starts one component. Marking it 2 keeps later starts from picking it up again.
            for (int start = 0; start < total; start++) {
                if (state[start] != 1) continue;
                comp.Clear();
                state[start] = 2;
                queue.Enqueue(start);
                bool touchesFlipped = false;
                while (queue.Count > 0) {
                    int cur = queue.Dequeue();
                    comp.Add(cur);
                    int cx = cur % S;
                    int cy = cur / S % S;
                    int cz = cur / (S * S);
                    for (int d = 0; d < 6; d++) {
                        int nx = cx + DX[d];
                        int ny = cy + DY[d];
                        int nz = cz + DZ[d];
                        // The neighbour's world coordinate is tested even when it lies outside the
                        // cube, so a changed point just past the border still counts.
                        if (!touchesFlipped && flipped.Contains(new Int3(c.X + nx - r, c.Y + ny - r, c.Z + nz - r))) {
                            touchesFlipped = true;
                        }
                        if (nx >= 0 && ny >= 0 && nz >= 0 && nx < S && ny < S && nz < S) {
                            int ni = Li(nx, ny, nz);
                            if (state[ni] == 1) {
                                state[ni] = 2;
                                queue.Enqueue(ni);
                            }
                        }
                    }
                }
                // Components that touch no changed point were already cut off before this impact
                // and are left alone.
                if (touchesFlipped && comp.Count >= MinPoints && comp.Count <= MaxPoints) {
                    DetachComponent(in e, comp, S, r, c, field, mats, dirtyChunks);
                }
            }
        }

        /// <summary>
        /// Meshes one component, finds its main material, carves it out of the terrain and then
        /// spawns it as debris.
        /// </summary>
        private static void DetachComponent(in ImpactEvent e, List<int> comp, int S, int r, Int3 c,
                                            float[] field, byte[] mats, HashSet<Int3> dirty) {
            float cell = VoxelWorld.Cell;
            int minX = S, minY = S, minZ = S;
            int maxX = 0, maxY = 0, maxZ = 0;
            var matCounts = new Dictionary<byte, int>();
            foreach (int li in comp) {
                int lx = li % S;
                int ly = li / S % S;
                int lz = li / (S * S);
                minX = Math.Min(minX, lx);
                minY = Math.Min(minY, ly);
                minZ = Math.Min(minZ, lz);
                maxX = Math.Max(maxX, lx);
                maxY = Math.Max(maxY, ly);
                maxZ = Math.Max(maxZ, lz);
                matCounts.TryGetValue(mats[li], out int n);
                matCounts[mats[li]] = n + 1;
            }

            // 한 칸씩 여유를 둔 덩어리 전용 필드(바깥은 빈 공간)
            int sx = maxX - minX + 3;
            int sy = maxY - minY + 3;
            int sz = maxZ - minZ + 3;
            float[] local = new float[sx * sy * sz];
            for (int i = 0; i < local.Length; i++) local[i] = cell * 0.5f;
            foreach (int li in comp) {
                int lx = li % S;
                int ly = li / S % S;
                int lz = li / (S * S);
                // Values are clamped to at most -0.05 cell so that points close to zero still
                // count as inside.
                local[lx - minX + 1 + sx * (ly - minY + 1 + sy * (lz - minZ + 1))] = MathF.Min(field[li], -cell * 0.05f);
            }
            // origin is the world position of the padded box's corner, which is one cell before
            // the component's minimum.
            V3 origin = new V3(c.X + minX - 1 - r, c.Y + minY - 1 - r, c.Z + minZ - 1 - r) * cell;
            MeshData mesh = SurfaceNets.Build(local, sx, sy, sz, origin, cell, 1f);

            // 가장 많은 재료
            byte mat = 0;
            // The count must be strictly greater to win, so a tie keeps the material met first
            // while enumerating.
            int best = -1;
            foreach (KeyValuePair<byte, int> kv in matCounts) {
                if (kv.Value > best) {
                    best = kv.Value;
                    mat = kv.Key;
                }
            }
            PaletteEntry entry = MaterialPalette.Get(mat);

            // 지형에서 덩어리를 깎아 냄
            foreach (int li in comp) {
                int lx = li % S;
                int ly = li / S % S;
                int lz = li / (S * S);
                int wx = c.X + lx - r;
                int wy = c.Y + ly - r;
                int wz = c.Z + lz - r;
                V3 wp = new V3(wx * cell, wy * cell, wz * cell);
                // The same erosion is applied in every callback VoxelWorld.ForEachCopy makes for
                // this world point.
                VoxelWorld.ForEachCopy(wx, wy, wz, (ch, idx) => {
                    // Taking the existing erosion out before negating pushes the point 0.6 cell
                    // into empty space. For example, a field of -0.3 with no erosion and cell 0.5
                    // gives 0.3 + 0.3 = 0.6.
                    float erosion = -(VoxelWorld.FieldAt(ch, idx, wp) - (ch.HasErosion ? ch.Erosion[idx] : 0f)) + cell * 0.6f;
                    // Erosion only grows, so a smaller value from an overlapping carve cannot
                    // refill space that is already cut.
                    if (ch.Erosion[idx] < erosion) ch.Erosion[idx] = erosion;
                    ch.HasErosion = true;
                    dirty.Add(ch.Key);
                    VoxelWorld.MarkDamaged(wp);
                });
            }

            // The terrain has been carved at this point whether or not any debris or sound
            // follows.
            if (entry != null && entry.RenderMaterial != null && mesh.TriangleCount > 0) {
                // Mass is points × cell³ × density. For example, 100 points at cell 0.5 with
                // density 2000 gives 25000.
                float mass = comp.Count * cell * cell * cell * entry.Profile.Density;
                V3 velocity = e.Direction * 1.5f + e.Normal * 0.3f;
                DebrisSystem.SpawnIsland(mesh, entry.Broken ?? entry.RenderMaterial, mass, velocity);
                // The sound plays at the centre of the padded box.
                SoundBank.PlayChunkFall(origin + new V3(sx, sy, sz) * (cell * 0.5f), entry.Profile);
            }
            Log.Debug($"떨어져나간 덩어리: 격자점 {comp.Count}개");
        }
    }
}
