/*
 * Applies one impact to the voxel chunks it reaches. Run scans each listed chunk's voxel window
 * inside the influence radius. It adds falloff-weighted damage (Apply only), turns damage above
 * the material threshold into noisy erosion capped per chunk and material, and for ductile
 * materials pushes a capped plastic displacement along a kick direction. Recompute rebuilds
 * erosion from stored damage without adding any, and PotentialErosion only reads a would-be
 * maximum. The Result reports removed volume, changed chunks and neighbours touched near chunk
 * edges, and Apply and Recompute also collect points that flipped from solid to empty.
 */
using System;
using System.Collections.Generic;
using MapDestruction.Core;
using MapDestruction.Destruction;
using MapDestruction.Util;

namespace MapDestruction.Voxel
{
    /// <summary>
    /// 복셀 지점별 데미지 모델.
    ///
    /// 충격점으로부터의 거리 감쇠(Falloff)로 지점마다 데미지를 누적한다.
    /// 재료의 임계치를 넘은 데미지만큼 표면을 침식하며, 에너지는 재료 Toughness 로 나누어
    /// 환산하므로 같은 충격이라도 재료마다 반응이 달라진다.
    /// 연성 재료는 충격 방향으로 소성 변형장 Disp 를 밀어 국소적으로 찌그러뜨린다.
    /// 변형은 재료·청크별 상한(MaxDent)으로 제한되며 충격이 끝나도 그대로 남는다.
    /// </summary>
    public static class DamageModel
    {
        /// <summary>
        /// Returned by value; ChangedChunks and NeighborChunks stay null until something is added,
        /// so callers must check them for null.
        /// </summary>
        public struct Result
        {
            public float RemovedVolume;       // 침식으로 제거된 체적
            public bool AnyErosion;           // 새로 더 파인 지점이 있으면 true
            public bool AnyDisp;              // 소성 변형장(찌그러짐)이 변했으면 true
            public float MaxPotential;        // Potential: 표면 대기 복셀의 최대 침식량(m)
            public HashSet<Int3> ChangedChunks;
            public HashSet<Int3> NeighborChunks;
            public bool Changed { get { return AnyErosion || AnyDisp; } }
        }

        /// <summary>
        /// Apply adds damage and writes erosion and displacement; Recompute only rewrites erosion
        /// from the damage already stored; Potential writes nothing and fills only MaxPotential.
        /// </summary>
        private enum Mode { Apply, Recompute, Potential }
        private const float DeepCarry = 0.95f;  // 표면 밑 깊이의 95%

        /// <summary>충격 종류별 크레이터 반경 배율. 폭발 1.6배, 총탄 0.45배</summary>
        private static float KindScale(ImpactKind k)
        {
            switch (k)
            {
                case ImpactKind.Explosion: return 1.6f;
                case ImpactKind.Bullet: return 0.45f;
                default: return 1f;
            }
        }

        /// <summary>충격 에너지 × 데미지 배율을 재료 Toughness 로 나눈 데미지 단위</summary>
        public static float Units(in ImpactEvent e, MaterialProfile p)
        {
            // Toughness is raised to at least 1 so a zero or tiny value cannot inflate the result;
            // e.g. energy 280 with multiplier 1 on Concrete (140) gives 2 units.
            return e.Energy * Settings.DamageMultiplier.Value / MathF.Max(p.Toughness, 1f);
        }

        public static float CraterRadius(in ImpactEvent e, MaterialProfile p)
        {
            // Negative units are clamped to zero so the cube root never pulls the radius below the
            // contact radius.
            float u = MathF.Max(Units(e, p), 0f);
            // The radius grows with the cube root of the units and is capped at 1.5; e.g. a bullet
            // with contact 0.01 and 8 units on Concrete gives 0.01 + 0.13·0.45·2 ≈ 0.127.
            return MathF.Min(e.ContactRadius + p.CraterScale * KindScale(e.Kind) * MathF.Cbrt(u), 1.5f);
        }

        public static float InfluenceRadius(in ImpactEvent e, MaterialProfile p)
        {
            // Ductile materials get a wider influence (1.6× crater) than brittle ones (1.35×); Run
            // scans only voxels within this radius.
            return CraterRadius(e, p) * (p.Ductility > 0.01f ? 1.6f : 1.35f);
        }

        // ----- 청크 능력별 상한 -----
        private static float MaxErosionFor(VoxelChunk ch, MaterialProfile p)
        {
            // Each limit is applied as a further minimum, so the tightest one wins; a capability
            // at or below None turns erosion off completely.
            float cap = p.MaxErosion;
            if (!Settings.AllowHoles.Value) cap = MathF.Min(cap, 0.06f);   // 구멍 허용 off → 안쪽까지 절대 안 뚫림
            if (ch.Capability == OpMesh.Caps.BreakOnly) cap = MathF.Min(cap, 0.02f);
            if (ch.Capability <= OpMesh.Caps.None) cap = 0f;
            return cap;
        }
        private static float MaxDentFor(VoxelChunk ch, MaterialProfile p)
        {
            // AllowHoles does not affect denting, only the capability limits do.
            float cap = p.MaxDent;
            if (ch.Capability == OpMesh.Caps.BreakOnly) cap = MathF.Min(cap, 0.02f);
            if (ch.Capability <= OpMesh.Caps.None) cap = 0f;
            return cap;
        }

        // ---------------------------------------------------------
        public static Result Apply(in ImpactEvent e, MaterialProfile hitProf,
                                   List<Int3> chunkKeys, HashSet<Int3> flipped)
            => Run(e, hitProf, chunkKeys, flipped, Mode.Apply);

        /// <summary>데미지를 더하지 않고 누적 데미지로 침식을 다시 계산한다</summary>
        public static Result Recompute(in ImpactEvent e, MaterialProfile hitProf,
                                       List<Int3> chunkKeys, HashSet<Int3> flipped)
            => Run(e, hitProf, chunkKeys, flipped, Mode.Recompute);

        /// <summary>비파괴 읽기(Probe): 표면 대기 복셀(|Sdf0| < 0.6·cell)의 "가상 침식량"(m) 최댓값 — MaxErosion 상한·누적 상태 반영</summary>
        public static float PotentialErosion(in ImpactEvent e, MaterialProfile hitProf, List<Int3> chunkKeys)
            => Run(e, hitProf, chunkKeys, null, Mode.Potential).MaxPotential;

        /// <summary>
        /// Grows the per-chunk box of changed point indices that later decides which neighbour
        /// chunks also need regeneration.
        /// </summary>
        private static void ExpandBounds(ref int mnx, ref int mny, ref int mnz, ref int mxx, ref int mxy, ref int mxz,
                                         int x, int y, int z)
        {
            if (x < mnx) mnx = x;
            if (x > mxx) mxx = x;
            if (y < mny) mny = y;
            if (y > mxy) mxy = y;
            if (z < mnz) mnz = z;
            if (z > mxz) mxz = z;
        }

        private static Result Run(in ImpactEvent e, MaterialProfile hitProf,
                                  List<Int3> chunkKeys, HashSet<Int3> flipped, Mode mode)
        {
            var res = new Result();
            float cell = VoxelWorld.Cell;
            // R is floored at three quarters of a cell so even the smallest impact reaches nearby
            // grid points.
            float R = MathF.Max(CraterRadius(e, hitProf), cell * 0.75f);
            float Rd = R * 1.6f;                       // 소성 일그러짐 반경
            float Rinf = InfluenceRadius(e, hitProf);  // 영향 반경(=AABB) 밖은 계산하지 않는다.
            var p = e.Point;
            // The kick mixes the inward normal (60%) with the travel direction (40%); if the
            // normalized result has squared length under 0.5, as when the two nearly cancel, the
            // pure inward normal is used.
            var kickDir = (-e.Normal * 0.6f + e.Direction * 0.4f).Normalized;
            if (kickDir.SqrMag < 0.5f) kickDir = -e.Normal;
            float freqScale = 1f / (cell * 2.5f);      // 침식 노이즈 주파수

            // 딥 캐리: 충격점이 표면 밑 깊숙이 있으면 그 깊이의 95%를 추가 침식으로 전달
            float deep = mode == Mode.Potential ? 0f : MathF.Max(0f, -VoxelWorld.SampleSdf0(p, 1f));
            // deep is how far the impact point lies inside the original surface; the carry ramps
            // in between half a cell and 1.5 cells deep, e.g. cell 0.1 and deep 0.1 give
            // 0.1·0.5·0.95 = 0.0475. Potential mode sets deep to 0, so it never includes this.
            float deepCover = deep * MathUtil.Clamp01((deep - cell * 0.5f) / cell) * DeepCarry;

            foreach (var k in chunkKeys)
            {
                var ch = VoxelWorld.Get(k);
                // Chunks that are missing or not yet voxelized have no SDF or damage arrays to use
                // and are skipped.
                if (ch == null || !ch.Voxelized) continue;
                bool chunkChanged = false;
                // The bounds start inverted (min at N, max at 0) so that the first changed point
                // sets them.
                int mnx = VoxelChunk.N, mny = VoxelChunk.N, mnz = VoxelChunk.N, mxx = 0, mxy = 0, mxz = 0;

                // 이 청크 안에서 영향을 받을 수 있는 복셀 창(AABB 교차)만 순회
                int x0 = Math.Max(0, (int)MathF.Floor((p.x - Rinf - ch.Origin.x) / cell));
                int y0 = Math.Max(0, (int)MathF.Floor((p.y - Rinf - ch.Origin.y) / cell));
                int z0 = Math.Max(0, (int)MathF.Floor((p.z - Rinf - ch.Origin.z) / cell));
                // Indices are clamped to 0..N because each side has N+1 points; the loops below
                // include both ends.
                int x1 = Math.Min(VoxelChunk.N, (int)MathF.Ceiling((p.x + Rinf - ch.Origin.x) / cell));
                int y1 = Math.Min(VoxelChunk.N, (int)MathF.Ceiling((p.y + Rinf - ch.Origin.y) / cell));
                int z1 = Math.Min(VoxelChunk.N, (int)MathF.Ceiling((p.z + Rinf - ch.Origin.z) / cell));

                for (int kz = z0; kz <= z1; kz++)
                    for (int jy = y0; jy <= y1; jy++)
                        for (int ix = x0; ix <= x1; ix++)
                        {
                            var pos = ch.PointPos(ix, jy, kz);
                            float d = (pos - p).Mag;
                            // The window is a box, so its corners beyond the spherical influence
                            // radius are dropped here.
                            if (d >= Rinf) continue;
                            int id = VoxelChunk.Idx(ix, jy, kz);
                            // Each point uses its own stored material, or the hit material when
                            // its palette slot is empty, so damage units can differ from point to
                            // point.
                            var pm = MaterialPalette.ProfileOf(ch.Mat[id]) ?? hitProf;
                            float E = Units(e, pm);

                            // 침식
                            float inside = MathUtil.Falloff(d / R);
                            // Materials with zero ErosionScale, such as Glass in the table, never
                            // erode.
                            if (inside > 0f && pm.ErosionScale > 0f)
                            {
                                // Only Apply accumulates damage; Recompute reuses stored damage,
                                // so running it again does not compound.
                                if (mode == Mode.Apply) ch.Damage[id] += E * inside;
                                // The noise multiplies erosion by 0.6 + 0.8·noise to roughen the
                                // crater; positions are scaled by 1/(2.5·cell) before sampling.
                                float noise = MathUtil.Fbm(pos * freqScale, 1337);
                                // Depth is the damage over the threshold times ErosionScale; e.g.
                                // Concrete with damage 1.06 gives (1.06 − 0.06)·0.075 = 0.075
                                // before noise.
                                float want = MathF.Max(0f, ch.Damage[id] - pm.Threshold)
                                             * pm.ErosionScale * (0.6f + 0.8f * noise);
                                // 딥 캐리(거리 R 에서 0)
                                if (deepCover > 0f && want > 0f)
                                    want += deepCover * MathUtil.Clamp01((1f - d / R) * 2.5f);
                                if (mode == Mode.Potential)
                                {
                                    // 표면 대기 복셀(|Sdf0| < 0.6·cell)만 "가상 침식량" 수집
                                    if (MathF.Abs(ch.Sdf0[id]) < cell * 0.6f)
                                        res.MaxPotential = MathF.Max(res.MaxPotential,
                                            MathF.Min(want, pm.MaxErosion));
                                }
                                else
                                {
                                    want = MathF.Min(want, MaxErosionFor(ch, pm));  // 청크·재료 상한
                                    float cur = ch.Erosion[id];
                                    // Erosion only grows: a wanted depth at or below the stored
                                    // one leaves the point unchanged, and the 1e-4 margin ignores
                                    // negligible gains.
                                    if (want > cur + 1e-4f)
                                    {
                                        float oldSdf = ch.Sdf0[id];
                                        // 표면 0.5·cell 안쪽만 세어 체적 이중계상 방지
                                        if (oldSdf >= -cell * 0.5f && oldSdf < cell * 0.5f)
                                            res.RemovedVolume += (want - cur) * cell * cell;
                                        // Sdf0 plus erosion is the eroded distance, where negative
                                        // means solid; a point flips when erosion moves it from
                                        // negative to non-negative.
                                        bool wasSolid = oldSdf + cur < 0f;
                                        bool nowSolid = oldSdf + want < 0f;
                                        if (wasSolid && !nowSolid && oldSdf < -cell * 0.5f)
                                            res.RemovedVolume += cell * cell * cell;  // 고체 속 지점이 전부 파임
                                        ch.Erosion[id] = want;
                                        ch.HasErosion = true;
                                        res.AnyErosion = true;
                                        chunkChanged = true;
                                        VoxelWorld.MarkDamaged(pos);
                                        ExpandBounds(ref mnx, ref mny, ref mnz, ref mxx, ref mxy, ref mxz, ix, jy, kz);
                                        // Flipped points are stored in world voxel coordinates:
                                        // chunk key times N plus the local index.
                                        if (wasSolid && !nowSolid && flipped != null)
                                            flipped.Add(new Int3(k.X * VoxelChunk.N + ix, k.Y * VoxelChunk.N + jy, k.Z * VoxelChunk.N + kz));
                                    }
                                }
                            }

                            // 소성 일그러짐
                            if (mode == Mode.Apply && pm.Ductility > 0.001f)
                            {
                                // Displacement uses the wider radius Rd = 1.6·R, so denting
                                // reaches past the erosion zone.
                                float dn = MathUtil.Falloff(d / Rd);
                                float maxDent = MaxDentFor(ch, pm);
                                if (dn > 0f && maxDent > 0f)
                                {
                                    // Displacement accumulates along kickDir and is then rescaled
                                    // to at most maxDent; e.g. Metal (Ductility 1, DentScale 0.06)
                                    // with 10 units at full falloff adds 0.6, clamped to 0.3.
                                    var newDisp = ch.Disp[id] + kickDir * (pm.Ductility * pm.DentScale * E * dn);
                                    float mag = newDisp.Mag;
                                    if (mag > maxDent) newDisp *= maxDent / mag;
                                    // Changes shorter than 0.001 are still written but do not mark
                                    // the chunk changed, so they cause no rebuild.
                                    if ((newDisp - ch.Disp[id]).SqrMag > 1e-6f)
                                    {
                                        chunkChanged = true;
                                        res.AnyDisp = true;
                                        VoxelWorld.MarkDamaged(pos);
                                        ExpandBounds(ref mnx, ref mny, ref mnz, ref mxx, ref mxy, ref mxz, ix, jy, kz);
                                    }
                                    ch.Disp[id] = newDisp;
                                    ch.HasDisp = true;
                                }
                            }
                        }

                if (chunkChanged)
                {
                    // Both sets are created only on the first change that needs them.
                    res.ChangedChunks ??= new HashSet<Int3>();
                    res.ChangedChunks.Add(k);
                    // 변경 AABB가 청크 경계 근처에 닿은 쪽의 이웃 청크도
                    // 함께 재생성 대상에 넣는다.
                    int dx0 = mnx <= 2 ? -1 : 0, dx1 = mxx >= 14 ? 1 : 0;
                    // A neighbour on a given side is added when the changed box is at index 2 or
                    // below on the low side or 14 or above on the high side; combining axes gives
                    // up to 26 neighbours, and only chunks that exist in VoxelWorld are added.
                    int dy0 = mny <= 2 ? -1 : 0, dy1 = mxy >= 14 ? 1 : 0;
                    int dz0 = mnz <= 2 ? -1 : 0, dz1 = mxz >= 14 ? 1 : 0;
                    for (int dz = dz0; dz <= dz1; dz++)
                        for (int dy = dy0; dy <= dy1; dy++)
                            for (int dx = dx0; dx <= dx1; dx++)
                            {
                                if (dx == 0 && dy == 0 && dz == 0) continue;
                                var nk = new Int3(k.X + dx, k.Y + dy, k.Z + dz);
                                if (VoxelWorld.Get(nk) == null) continue;
                                res.NeighborChunks ??= new HashSet<Int3>();
                                res.NeighborChunks.Add(nk);
                            }
                }
            }
            return res;
        }
    }
}
