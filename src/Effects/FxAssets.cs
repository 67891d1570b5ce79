using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MapDestruction.Core;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Effects
{
    /// <summary>
    /// Procedural textures + translucent materials for our own visual effects (dust / sparks / cracks).
    /// We clone the material of an existing Particles/... shader and apply all the right properties explicitly.
    /// </summary>
    public static class FxAssets
    {
        /// <summary>
        /// The crack texture is CrackVariants × n pixels wide. Each decal uses one cell, which is
        /// 1/CrackVariants of u.
        /// </summary>
        public const int CrackVariants = 3; // crack atlas cells side by side along the texture's u axis (one cell used per decal)

        public static Material? Dust { get; private set; }
        public static Material? Spark { get; private set; }
        public static Material? Crack { get; private set; }
        public static bool Ready { get; private set; }

        /// <summary>Tracks every texture/material we create so Clear can destroy them.</summary>
        private static readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();

        /// <summary>
        /// Clears first so a rebuild destroys the previous textures and materials instead of
        /// leaking them. With no particle material, all effect materials stay null.
        /// </summary>
        public static void Build()
        {
            Clear();
            var mat = FindParticleMaterial(out var src);
            if (mat == null) { Log.Msg("[효과] 게임 안에서 파티클 재질을 못 찾아 먼지·불꽃·균열은 끔 (튀는 조각·철근은 동작)"); Ready = false; return; }
            try
            {
                Dust = MakeMat(mat, "MD_Dust", PuffTexture(64), false);
                Spark = MakeMat(mat, "MD_Spark", SparkTexture(32), true);
                Crack = MakeMat(mat, "MD_Crack", CrackTexture(256), false);
                // Ready depends only on Dust. Crack can still be null, which is why Cracks checks
                // it separately.
                Ready = Dust != null;
                Log.Msg("[효과] 반투명 재질 준비 (원본: " + src + ")");
            }
            catch (System.Exception ex) { Ready = false; Log.Warn("[효과] 재질 준비 실패: " + ex.Message); }
        }

        // prefer a *material instance* that's actually using an unlit particle shader (clone its known-good properties)
        static Material? FindParticleMaterial(out string? found)
        {
            // Scores every loaded particle-shader material: 1 base, +2 unlit, +2 URP, +3 for a
            // dust-like name, +2 if already transparent. Strict > keeps the first of equal scores.
            found = null; Material? best = null; int bestScore = -1;
            try
            {
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (m == null) continue;
                    string shName;
                    try { var sh = m.shader; if (sh == null) continue; shName = sh.name ?? ""; } catch { continue; }
                    var l = shName.ToLowerInvariant();
                    if (!l.Contains("particle")) continue;                                // e.g. "Particles/Unlit"
                    string mname = (m.name ?? "").ToLowerInvariant();
                    int score = 1;
                    if (l.Contains("unlit")) score += 2;
                    if (l.Contains("universal render pipeline")) score += 2;              // URP build (game uses URP)
                    if (mname.Contains("dust") || mname.Contains("smoke") || mname.Contains("puff") || mname.Contains("cloud")) score += 3;
                    try { if (m.HasProperty("_Surface") && m.GetFloat("_Surface") > 0.5f) score += 2; } catch { }
                    if (score > bestScore) { bestScore = score; best = m; found = m.name + " / " + shName; }
                }
            }
            catch (System.Exception ex) { Log.Warn("[효과] 재질 검색 실패: " + ex.Message); }
            return best;
        }

        static Material MakeMat(Material src, string name, Texture2D? tex, bool additive)
        {
            // The clone inherits the source's properties. It is tracked in _owned so Clear
            // destroys it.
            var m = new Material(src) { name = name };
            _owned.Add(m);
            if (tex != null)
            {
                try { m.mainTexture = tex; } catch { }
                // Sets both the URP (_BaseMap) and built-in (_MainTex) slots, whichever the shader
                // has.
                foreach (var prop in new[] { "_BaseMap", "_MainTex" }) if (m.HasProperty(prop)) m.SetTexture(prop, tex);
            }
            var white = C(1, 1, 1, 1);
            // White tint, so the texture's own colour and alpha pass through unchanged.
            foreach (var prop in new[] { "_BaseColor", "_Color", "_TintColor" }) if (m.HasProperty(prop)) m.SetColor(prop, white);
            // full translucent particle-style state, everything explicit (never rely on the clone's defaults)
            Set(m, "_Surface", 1f);
            Set(m, "_Blend", additive ? 2f : 0f);     // 0 Alpha · 1 Premultiply · 2 Additive
            Set(m, "_SrcBlend", 5f);                  // SrcAlpha
            Set(m, "_DstBlend", additive ? 1f : 10f); // One (additive) · OneMinusSrcAlpha (alpha)
            Set(m, "_ZWrite", 0f);
            Set(m, "_Cull", 0f);                      // double-sided quad
            Set(m, "_SoftParticlesEnabled", 0f);
            Set(m, "_FlipbookBlending", 0f);
            try { m.renderQueue = 3000; } catch { }   // Transparent
            return m;
        }

        /// <summary>
        /// Missing properties and property errors are ignored, so one shader variant lacking a
        /// field cannot abort the material setup.
        /// </summary>
        static void Set(Material m, string p, float v) { try { if (m.HasProperty(p)) m.SetFloat(p, v); } catch { } }
        static Color C(float r, float g, float b, float a) => new Color(r, g, b, a);
        static Texture2D NewTex(int w, int h, Color32[] px, string name)
        {
            // Clamp stops edge texels from wrapping to the opposite border. Apply(true) also
            // regenerates mipmaps before upload.
            var t = new Texture2D(w, h) { name = name }; t.SetPixels32(new Il2CppStructArray<Color32>(px)); t.wrapMode = TextureWrapMode.Clamp; t.Apply(true); _owned.Add(t); return t;
        }
        /// <summary>
        /// White texel whose shape comes only from alpha; the colour is left to the material tint.
        /// </summary>
        static Color32 W(byte a) => new Color32(255, 255, 255, a);

        static Texture2D PuffTexture(int n)
        {
            // Fixed seed, so the puff looks identical on every build.
            var p = new Color32[n * n]; var rng = new Rng(77);
            var bumps = new (float, float, float)[7];
            // Bump centres stay within 0.3..0.7 and radii within 0.18..0.32, keeping the blob
            // inside the tile.
            for (int i = 0; i < bumps.Length; i++) bumps[i] = (rng.Range(0.3f, 0.7f), rng.Range(0.3f, 0.7f), rng.Range(0.18f, 0.32f));   // cx, cy, radius
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n, v = (y + 0.5f) / n;
                    float cov = 0f; for (int i = 0; i < bumps.Length; i++)
                    {
                        float dx = (u - bumps[i].Item1) / bumps[i].Item3, dy = (v - bumps[i].Item2) / bumps[i].Item3;
                        // Each bump adds (1 − d²)², which is 1 at its centre and 0 at its radius.
                        float r = 1f - (dx * dx + dy * dy); if (r > 0) cov += r * r;
                    }
                    // The vignette is 1 at the centre and 0 outside the inscribed circle, so
                    // corners are always fully transparent.
                    float vig = System.MathF.Max(0f, 1f - (System.MathF.Pow((u - 0.5f) * 2f, 2f) + System.MathF.Pow((v - 0.5f) * 2f, 2f)));
                    float a = MathUtil.Clamp01(cov * 0.55f) * vig;
                    p[y * n + x] = W((byte)(a * 255f));
                }
            return NewTex(n, n, p, "MD_PuffTex");
        }

        static Texture2D SparkTexture(int n)
        {
            var p = new Color32[n * n];
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    float dx = (x + 0.5f) / n * 2f - 1f, dy = (y + 0.5f) / n * 2f - 1f;
                    float r = System.MathF.Sqrt(dx * dx + dy * dy);
                    // Squared radial falloff. Example: halfway out, r = 0.5, gives alpha 0.25,
                    // which is 63/255.
                    float a = MathUtil.Clamp01(1f - r); a = a * a;
                    p[y * n + x] = W((byte)(a * 255));
                }
            return NewTex(n, n, p, "MD_SparkTex");
        }

        /// <summary>
        /// 3-variant crack atlas: CrackVariants cells of n×n side by side along u, so variant i lives at the u strip [i/3, (i+1)/3].
        /// Each cell holds meandering rays running outward from a clear central disc, plus occasional arc segments
        /// joining neighbouring rays at a random radius.
        /// </summary>
        static Texture2D CrackTexture(int n)
        {
            // CRACK ATLAS = CrackVariants cells wide (n px each) × 1 cell tall. Each decal samples one cell via its u-offset (Variant * 1/CrackVariants).
            int w = n * CrackVariants, h = n;
            var a = new float[w * h];
            for (int vi = 0; vi < CrackVariants; vi++)
            {
                // A per-variant fixed seed makes every variant deterministic and different from
                // the others.
                var rng = new Rng((uint)(4242 + vi * 977));
                int ox = vi * n;
                // rays spread evenly around the cell with a little angular jitter
                int rayCount = 6 + rng.Range(0, 4);
                var rayAngles = new float[rayCount];
                for (int c = 0; c < rayCount; c++)
                {
                    // Each ray sits in its own 1/rayCount slot, jittered by up to ±0.35 of a slot.
                    rayAngles[c] = (c + rng.Range(-0.35f, 0.35f)) / rayCount * System.MathF.PI * 2f;
                    // Rays start at radius 0.15, the edge of the clear disc, and aim for
                    // 0.39..0.51. DrawCrack stops any ray past 0.48.
                    DrawCrack(a, w, n, ox, rayAngles[c], r0: 0.15f, r1: 0.15f + rng.Range(0.24f, 0.36f), width: 2.1f, rng: rng, depth: 0);
                }
                // some arc segments between neighbouring rays (read as ring fractures)
                for (int c = 0; c < rayCount; c++)
                {
                    // About 55% of neighbouring ray gaps get an arc.
                    if (rng.Value < 0.45f) continue;
                    float rr = rng.Range(0.22f, 0.32f);
                    float a0 = rayAngles[c], a1 = rayAngles[(c + 1) % rayCount];
                    // Unwraps across 2π so the last-to-first arc runs forward rather than back
                    // around the circle.
                    if (a1 < a0) a1 += 2f * System.MathF.PI;
                    int segs = 5 + rng.Range(0, 4);
                    for (int s = 0; s < segs; s++)
                    {
                        float t0 = (float)s / segs, t1 = (float)(s + 1) / segs;
                        float rr0 = rr + rng.Range(-0.015f, 0.015f), rr1 = rr + rng.Range(-0.015f, 0.015f);
                        float aa0 = a0 + (a1 - a0) * t0, aa1 = a0 + (a1 - a0) * t1;
                        Line(a, w, n, ox, 0.5f + System.MathF.Cos(aa0) * rr0, 0.5f + System.MathF.Sin(aa0) * rr0,
                            0.5f + System.MathF.Cos(aa1) * rr1, 0.5f + System.MathF.Sin(aa1) * rr1, 0.8f);
                    }
                }
            }

            var px = new Color32[w * h];
            // Every texel shares one dark colour. Coverage only drives alpha, capped at 225/255,
            // about 88%.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(18, 16, 14, (byte)(MathUtil.Clamp01(a[i]) * 225f)); // charcoal, alpha up to ~88%
            return NewTex(w, h, px, "MD_CrackTex");
        }

        /// <summary>One meandering main line from <paramref name="r0"/> out to <paramref name="r1"/> (in tile-local
        /// UV space, i.e. 0..1 within the cell starting at pixel x offset <paramref name="ox"/>). The heading is pulled
        /// every step toward the radial direction, with small jitter (±~10°) and a rare larger kink; the width tapers
        /// toward the tip and thins near the cell edge, and the line may fork into short branches.</summary>
        static void DrawCrack(float[] a, int w, int n, int ox, float ang, float r0, float r1, float width, Rng rng, int depth)
        {
            float x = .5f + System.MathF.Cos(ang) * r0, y = .5f + System.MathF.Sin(ang) * r0;
            float dir = ang; float step = 0.02f;
            for (float t = r0; t < r1;)
            {
                float local = System.MathF.Atan2(y - .5f, x - .5f);
                dir += System.MathF.IEEERemainder(local - dir, 2f * System.MathF.PI) * 0.35f + rng.Range(-0.18f, 0.18f) + (rng.Value < 0.12f ? rng.Range(-0.6f, 0.6f) : 0f); // smooth toward local dir (shorter way round) + small jitter + rare kink
                float L = step * rng.Range(0.6f, 1.6f);
                float nx = x + System.MathF.Cos(dir) * L, ny = y + System.MathF.Sin(dir) * L;
                // fr runs from 0 at the start radius to 1 at r1, and drives the taper. The Max
                // guards against a zero-length span.
                float fr = (t - r0) / System.MathF.Max(0.001f, r1 - r0);
                float pw = width * (1f - fr * 0.7f);                                   // thick near the origin, thinner at the tip
                // Thins only past radius 0.39. At 0.47 this gives 0.2, which the 0.35 floor below
                // lifts.
                float endf = MathUtil.Clamp01((0.49f - t) * 10f);                      // thin the line near the cell edge
                Line(a, w, n, ox, x, y, nx, ny, pw * System.MathF.Max(0.35f, endf));
                x = nx; y = ny;
                t = System.MathF.Sqrt((x - .5f) * (x - .5f) + (y - .5f) * (y - .5f));
                // Stops before the cell's 0.5 half-width, so the stroke never touches the cell
                // border.
                if (t > 0.48f) return;
                if (depth < 2 && rng.Value < 0.10f)                                    // occasional short fork
                {
                    float da = rng.Value < 0.5f ? -1f : 1f;
                    DrawBranch(a, w, n, ox, x, y, dir + da * rng.Range(0.5f, 1.1f), rng.Range(0.04f, 0.1f), pw * 0.6f, rng);
                }
            }
        }

        static void DrawBranch(float[] a, int w, int n, int ox, float x, float y, float dir, float len, float width, Rng rng)
        {
            for (float t = 0; t < len;)
            {
                dir += rng.Range(-0.3f, 0.3f);
                float L = 0.015f * rng.Range(0.6f, 1.4f);
                float nx = x + System.MathF.Cos(dir) * L, ny = y + System.MathF.Sin(dir) * L;
                float rad = System.MathF.Sqrt((nx - .5f) * (nx - .5f) + (ny - .5f) * (ny - .5f));
                if (rad > 0.48f || rad < 0.15f) return;                                // stay inside the cell and out of the clear centre
                Line(a, w, n, ox, x, y, nx, ny, width * (1f - t / len * 0.8f));
                x = nx; y = ny;
                t += L;
            }
        }

        static void Line(float[] a, int w, int n, int ox, float x0, float y0, float x1, float y1, float width)
        {
            // Works in cell pixel units. ox is added only when writing in Stamp.
            float px0 = x0 * n, py0 = y0 * n, px1 = x1 * n, py1 = y1 * n;
            float len = System.MathF.Sqrt((px1 - px0) * (px1 - px0) + (py1 - py0) * (py1 - py0));
            // Stamps roughly every half pixel. Example: a 10 px segment gives 20 steps and 21
            // stamps.
            int steps = System.Math.Max(1, (int)(len * 2f));
            for (int s = 0; s <= steps; s++)
            {
                float t = (float)s / steps;
                float cx = px0 + (px1 - px0) * t, cy = py0 + (py1 - py0) * t;
                // Skips any stamp inside the clear central disc (radius 0.15), so every stroke
                // leaves the centre empty.
                float uu = cx / n, vv = cy / n; if (System.MathF.Sqrt((uu - .5f) * (uu - .5f) + (vv - .5f) * (vv - .5f)) < 0.15f) continue;
                // Stamp radius is half the width, never below 0.5 px.
                Stamp(a, w, n, ox, cx, cy, System.MathF.Max(0.5f, width * 0.5f), 1f);
            }
        }

        /// <summary>
        /// Writes the max rather than a sum, so overlapping strokes never exceed full coverage. The
        /// bounds check clips to this n×n cell, so strokes never bleed into a neighbouring variant.
        /// </summary>
        static void Stamp(float[] a, int w, int n, int ox, float cx, float cy, float rad, float strength)
        {
            int r = (int)System.MathF.Ceiling(rad);
            for (int dy = -r; dy <= r; dy++) for (int dx = -r; dx <= r; dx++)
                {
                    int xi = (int)cx + dx, yi = (int)cy + dy; if (xi < 0 || yi < 0 || xi >= n || yi >= n) continue;
                    float d = System.MathF.Sqrt(dx * dx + dy * dy);
                    // Full strength within rad − 0.5 of the centre, fading linearly to 0 at rad +
                    // 0.5.
                    float fall = MathUtil.Clamp01(rad - d + 0.5f) * strength;
                    int k = yi * w + ox + xi; if (fall > a[k]) a[k] = fall;
                }
        }

        /// <summary>Local player's head position, falling back to the main camera.</summary>
        public static bool HeadPosition(out V3 pos)
        {
            // Tries the player head first, then the main camera. Exceptions from either are
            // swallowed, and false means neither is available.
            pos = default;
            try { var head = Player.Head; if (head != null) { pos = V3.F(head.position); return true; } } catch { }
            try { var cam = Camera.main; if (cam != null) { pos = V3.F(cam.transform.position); return true; } } catch { }
            return false;
        }

        /// <summary>Destroys our textures + effect materials.</summary>
        public static void Clear()
        {
            // Destroying the materials leaves Ready false until Build runs again.
            foreach (var o in _owned) if (o != null) UnityEngine.Object.Destroy(o);
            _owned.Clear();
            Crack = null; Spark = null; Dust = null; Ready = false;
        }
    }
}
