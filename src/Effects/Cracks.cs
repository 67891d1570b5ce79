using MapDestruction.Destruction;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;

namespace MapDestruction.Effects
{
    /// <summary>
    /// Surface cracks / craters / discoloration: small scorch decals stamped onto the surface at the impact point
    /// (one batched mesh). They animate to full size over ~0.22 s so the player sees the crack begin to spread. They are capped in total count, are cleared per map, and are validated
    /// against the current SDF when a chunk is remeshed (so a crater that later opens up under them takes them with it).
    /// </summary>
    public static class Cracks
    {
        /// <summary>
        /// Per-decal state. C is the centre, already lifted off the surface. U and V are the
        /// rotated in-plane axes, scaled by Size to give half-extents. Age counts time since spawn
        /// or since the last merge. Chunk is the key that ValidateChunk matches against.
        /// </summary>
        private struct Decal
        {
            public V3 C, N, U, V;
            public float Size, Target, Age;
            public int Variant;
            public Int3 Chunk;
        }

        /// <summary>
        /// Hard cap on live decals. Once it is reached, Spawn removes the oldest one (index 0)
        /// before adding a new one.
        /// </summary>
        private const int Max = 140;
        private static readonly System.Collections.Generic.List<Decal> _list = new System.Collections.Generic.List<Decal>();
        private static FxBatch? _batch;
        private static bool _dirty;
        private static bool _animating;
        private static readonly Rng _rng = new Rng(0xC4AC);

        // Decals grow to their target size over this duration, giving a ~0.2s smooth fade-in.
        private const float GrowTime = 0.22f;
        internal static int Count => _list.Count;
        internal static float MaxSizeForTests() { float m = 0; foreach (var c in _list) m = System.MathF.Max(m, c.Size); return m; }
        internal static int Triangles => _batch?.LastTriangles ?? 0;

        /// <summary>Cracks don't form on soft materials (dirt/sand/gravel/soil).</summary>
        static bool CanCrack(MaterialProfile p) => p == MaterialProfiles.Concrete || p == MaterialProfiles.Brick || p == MaterialProfiles.Rock || p == MaterialProfiles.Plaster || p == MaterialProfiles.Default;

        public static void Spawn(in ImpactEvent e, MaterialProfile prof, float craterRadius, float strength)
        {
            if (!Core.Settings.FxCracks.Value || !FxAssets.Ready || FxAssets.Crack == null || !CanCrack(prof)) return;
            // Roughly half of the weak bullet hits are dropped.
            if (e.Kind == ImpactKind.Bullet && strength < 0.3f && _rng.Value < 0.5f) return;   // small ballistic nips rarely leave a visible scar
            V3 n = e.Normal; if (n.SqrMag < 0.5f) return;     // degenerate contact normal → skip
            V3 center = e.Point;
            // Walks outward in 0.02 steps up to 0.6 until the SDF is non-negative. If every sample
            // is still inside, the centre stays at the raw contact point.
            for (float i = 0f; i <= 0.6f; i += 0.02f)          // nudge out onto the surface (along the normal) in case the contact point lies a hair inside
                if (VoxelWorld.SampleSdf0(e.Point + n * i, 1f) >= 0f) { center = e.Point + n * i; break; }
            // Spawn size grows with crater radius and strength. Example: radius 0.1 at strength
            // 0.5 gives 0.1 × 4.7 = 0.47, and the result is clamped to 0.18..1.3.
            float target = MathUtil.Clamp(craterRadius * (3.2f + 3f * strength), 0.18f, 1.3f);
            for (int i = 0; i < _list.Count; i++)             // merge into a nearby decal instead of stacking identical ones
            {
                var d = _list[i];
                // Merges only when the new point lies within 35% of the existing decal's current
                // size and the normals are within about 37° (dot > 0.8). A decal still at Size 0
                // can never absorb one.
                if ((d.C - center).Mag < d.Size * 0.35f && V3.Dot(d.N, n) > 0.8f)
                {
                    // Merged targets may reach 1.6, above the 1.3 spawn cap. Example: targets 1.0
                    // and 0.5 give min(1.6, 1.0 × 1.15) = 1.15.
                    d.Target = System.MathF.Min(1.6f, System.MathF.Max(d.Target, target) * 1.15f);   // slightly bigger and a touch more pronounced — restarts its growth from "now"
                    d.Age = 0f;
                    // Half the time the loop breaks and a fresh decal is still spawned beside the
                    // merged one. Otherwise Spawn returns here.
                    _list[i] = d; _dirty = _animating = true; if (_rng.Value >= 0.5f) break; return;
                }
            }
            // build a tangent basis in the surface plane and pick a random rotation for this decal
            V3 up = System.MathF.Abs(n.y) < 0.9f ? new V3(0, 1, 0) : new V3(1, 0, 0);
            V3 u = V3.Cross(up, n).Normalized, v = V3.Cross(n, u);
            float ang = _rng.Range(0f, 6.283f), ca = System.MathF.Cos(ang), sa = System.MathF.Sin(ang);
            if (_list.Count >= Max) _list.RemoveAt(0);
            // Offsets the decal 0.004 along the normal so the quad sits just above the surface.
            // The chunk key is taken from the un-offset centre.
            _list.Add(new Decal { C = center + n * 0.004f, N = n, U = u * ca + v * sa, V = v * ca - u * sa, Size = 0f, Target = target, Variant = _rng.Range(0, FxAssets.CrackVariants), Chunk = VoxelWorld.ChunkKeyOf(center) });
            _dirty = _animating = true;
        }

        /// <summary>Grows decals toward their target size (easeOutQuad over ~0.22 s) and rebuilds the batch
        /// while any are still animating; once they've settled it only rebuilds on spawn/cull.</summary>
        public static void Tick(float dt)
        {
            // Only decals below their target advance. The flag stays set while any of them is
            // still short of its target.
            if (_animating)
            {
                _animating = false;
                for (int i = 0; i < _list.Count; i++)
                {
                    var d = _list[i];
                    if (d.Size < d.Target)
                    {
                        d.Age += dt;
                        float t = MathUtil.Clamp01(d.Age / GrowTime);
                        float e = 1f - (1f - t) * (1f - t); // easeOutQuad
                        // Max keeps the size from shrinking after a merge resets Age to 0; it
                        // holds until the eased curve catches up. Example: target 1 at Age 0.11 s
                        // gives t 0.5 and size 0.75.
                        d.Size = System.MathF.Max(d.Size, d.Target * e);
                        // Snaps to the exact target once within 1e-4, so the animation flag can
                        // clear.
                        if (d.Size < d.Target - 1e-4f) _animating = true; else d.Size = d.Target;
                        _list[i] = d;
                        _dirty = true;
                    }
                }
            }
            // Settled decals cost nothing per frame. The mesh is rebuilt only after a spawn,
            // growth step or cull.
            if (!_dirty) return;
            _dirty = false;
            if (_batch == null)
            {
                if (FxAssets.Crack == null) return;
                _batch = new FxBatch(FxAssets.Crack, "MD_Cracks", false, true);
            }
            var md = _batch.Begin();
            const float uinv = 1f / FxAssets.CrackVariants;   // atlas cell width along u = 1 / CrackVariants (~0.333)
            foreach (var d in _list)
            {
                if (d.Size <= 1e-3f) continue;
                // Size is a half-extent, so each quad spans 2 × Size along U and along V.
                V3 du = d.U * d.Size, dv = d.V * d.Size;
                float u0 = d.Variant * uinv;
                float u1 = u0 + uinv;
                // white modulate colour so the atlas's charcoal crack lines draw as-is
                FxBatch.Quad(md, d.C - du - dv, d.C + du - dv, d.C + du + dv, d.C - du + dv, d.N, u0, 0f, u1, 1f, C4.White);
            }
            _batch.End();
        }

        /// <summary>Called from the remesh path: drop decals on this chunk whose surface was carved away, i.e. most of their probe points are no longer solid.</summary>
        public static void ValidateChunk(Int3 key)
        {
            // Iterates backwards so RemoveAt does not skip the element that follows.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                var d = _list[i];
                if (!d.Chunk.Equals(key)) continue;
                int carved = 0, n = 0;
                for (int k = 0; k < 8; k++)
                {
                    float ang = k * 0.785f;
                    // Eight probes at 45° steps on a ring of 0.7 × Target, each placed 0.03 below
                    // the surface, where solid material is expected.
                    V3 p = d.C + (d.U * System.MathF.Cos(ang) + d.V * System.MathF.Sin(ang)) * (d.Target * 0.7f) - d.N * 0.03f;
                    float base0 = VoxelWorld.SampleSdf0(p, -1f), er = VoxelWorld.SampleErosion(p);
                    n++;
                    // A probe counts as carved when base SDF plus erosion is positive, which is
                    // the same outside-is-positive sign Spawn relies on.
                    if (base0 + er > 0f) carved++;
                }
                // Removed only when a strict majority is carved, which means at least 5 of the 8
                // probes.
                if (carved * 2 > n) { _list.RemoveAt(i); _dirty = true; }
            }
        }

        /// <summary>
        /// Drops every decal and the batch object; the batch is recreated lazily on the next
        /// rebuild.
        /// </summary>
        public static void Clear()
        {
            _list.Clear();
            _batch?.Destroy();
            _batch = null;
        }
    }
}
