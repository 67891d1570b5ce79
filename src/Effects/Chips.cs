using MapDestruction.Core;
using MapDestruction.Destruction;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using Time = UnityEngine.Time;
using UMaterial = UnityEngine.Material;

namespace MapDestruction.Effects;

/// <summary>
/// Ballistic debris: chips thrown from an impact are hand-simulated and raycast against the map each
/// frame. A chip that lands on an upward-facing static surface settles there as rubble, which fades
/// out at the end of its lifetime. Chips are batched per material. All chip positions are in WORLD space.
/// </summary>
public static class Chips
{
    private static readonly List<Chip> _flying = new();
    private static readonly List<Chip> _rubble = new();
    private static readonly Dictionary<UMaterial, FxBatch> _flyBatch = new();
    private static readonly Dictionary<UMaterial, FxBatch> _rubBatch = new();
    private static readonly Rng _rng = new(24301u);
    private static bool _rubbleDirty;
    private static float _nextRubbleBuild;
    private static float _nextFadeCheck;

    /// <summary>Shape variants: an irregular tetra per variant built ONCE with a fixed seed, so the
    /// chip identity stays a single byte.</summary>
    private static readonly V3[][] Shapes = MakeShapes();

    /// <summary>
    /// Four faces of three corner indices each. AddChip fixes the winding per chip, so the order
    /// here need not face outward.
    /// </summary>
    private static readonly int[] Faces = { 0, 1, 2, 0, 3, 1, 0, 2, 3, 1, 3, 2 };
    /// <summary>
    /// At this cap the oldest flying chip is dropped first, because Spawn removes index 0 before
    /// adding.
    /// </summary>
    private const int MaxFlying = 260;
    /// <summary>
    /// At this cap the oldest settled chip is dropped first when a new one lands.
    /// </summary>
    private const int MaxRubble = 1400;
    private const float Gravity = 9.81f;

    /// <summary>Tumbling transient chip; all chip positions are in WORLD space.</summary>
    private struct Chip
    {
        public V3 P, V, Axis, Stretch;      // Stretch: splinters are long thin slivers
        public float Ang, Spin, Size, Age, Life;
        public UMaterial Mat;               // render material, also the batch key
        public Int3 Chunk;                  // chunk the chip settled on; rechecked when it is rebuilt
        public byte Shape;
    }

    private static V3[][] MakeShapes()
    {
        // A private fixed-seed generator keeps the shapes identical every run, and spawning does
        // not shift them.
        var rng = new Rng(31337u);
        var shapes = new V3[6][];
        for (int s = 0; s < 6; s++)
        {
            var p = new V3[4];
            p[0] = new V3(1, 1, 1);
            p[1] = new V3(1, -1, -1);
            p[2] = new V3(-1, 1, -1);
            p[3] = new V3(-1, -1, 1);
            // Corners start at distance √3 from the origin, move by up to 0.45 and are halved, so
            // each ends roughly 0.64 to 1.09 out before Size and Stretch apply.
            for (int i = 0; i < 4; i++)
                p[i] = (p[i] + rng.InsideSphere() * 0.45f) * 0.5f;
            shapes[s] = p;
        }
        return shapes;
    }

    public static int Count => _flying.Count + _rubble.Count;

    // Test hooks.
    internal static int FlyingCount => _flying.Count;
    internal static int RubbleCount => _rubble.Count;
    internal static List<V3> RubblePositionsForTests()
    {
        var r = new List<V3>();
        foreach (var c in _rubble) r.Add(c.P);
        return r;
    }
    internal static int RubbleTrianglesForTests()
    {
        int t = 0;
        foreach (var fb in _rubBatch.Values) t += fb.LastTriangles;
        return t;
    }

    public static void Spawn(in ImpactEvent e, PaletteEntry pe, float strength, float craterRadius)
    {
        // Near-fully ductile materials throw nothing, and neither does a missing palette entry or
        // render material.
        if (!Settings.FxChips.Value || pe?.RenderMaterial == null || pe.Profile.Ductility >= 0.99f) return;
        if (ReferenceEquals(pe.Profile, MaterialProfiles.Glass))
            return; // glass throws no chips
        float amt = Settings.DebrisAmount.Value * PerfGuard.FxScale;
        if (amt <= 0.01f) return;
        bool bullet = e.Kind == ImpactKind.Bullet;
        // The bullet case ignores strength: 6 × amt. Otherwise it is (8 + 18 × strength) × amt, so
        // strength 0.5 and amt 1 give 17.
        int n = (int)MathF.Round((bullet ? 6 : 8 + 18f * strength) * amt);
        // Any amount above 0.01 still throws at least two chips.
        n = Math.Max(n, 2);

        V3 normal = e.Normal;
        // Mirror of the impact direction about the normal: d − 2(d·n)n.
        V3 reflect = e.Direction - normal * (2f * V3.Dot(e.Direction, normal));

        for (int i = 0; i < n; i++)
        {
            // RemoveAt(0) drops the oldest chip and shifts the list.
            if (_flying.Count >= MaxFlying) _flying.RemoveAt(0);

            float size = (bullet ? _rng.Range(0.006f, 0.018f) : _rng.Range(0.008f, 0.032f))
                         * Math.Max(0.6f, pe.Profile.DebrisSize);
            // Spread covers part of the crater, but at least 0.02.
            V3 jitter = _rng.InsideSphere() * Math.Max(0.02f, craterRadius * 0.4f);
            // The normal component is removed, so the spawn offset stays in the surface plane.
            jitter -= normal * V3.Dot(jitter, normal);
            // Thrown off along the surface normal with a random spread and a share of the reflected
            // impact direction.
            float speed = bullet ? _rng.Range(2.5f, 7f) : _rng.Range(1f, 4.5f);
            V3 vel = normal * speed * _rng.Range(0.5f, 1f)
                   + _rng.InsideSphere() * (speed * 0.6f)
                   + reflect.Normalized * _rng.Range(0f, 1f);
            var c = new Chip
            {
                P = e.Point + normal * 0.015f + jitter,
                V = vel,
                Axis = _rng.InsideSphere().Normalized,
                Ang = _rng.Range(0f, 6.283f),
                Spin = _rng.Range(-25f, 25f),
                Size = size,
                Stretch = pe.Profile.Splinters
                    ? new V3(3.2f, 0.6f, 0.7f)
                    : new V3(1f, _rng.Range(0.6f, 1f), _rng.Range(0.7f, 1f)),
                Life = Settings.RubbleLifetime.Value,
                Mat = _rng.Value < 0.6f ? pe.Broken : pe.RenderMaterial
            };
            // Broken may be null, so fall back to the render material. BuildBatches skips a chip
            // whose material is null.
            if (c.Mat is null) c.Mat = pe.RenderMaterial;
            // Shape indexes Shapes in AddChip and must stay below Shapes.Length.
            c.Shape = (byte)_rng.Range(0, Shapes.Length);
            // A near-zero random vector does not normalize to a unit axis. Rotate needs one, so
            // fall back to straight up.
            if (c.Axis.SqrMag < 0.5f) c.Axis = new V3(0, 1, 0);
            _flying.Add(c);
        }
    }

    public static void Tick(float dt)
    {
        if (dt <= 0f) return;
        // A long frame is integrated as at most 50 ms, so a hitch slows chips instead of moving
        // them far.
        dt = MathF.Min(dt, 0.05f);
        int mask = StaticIndex.MapLayerMask;

        // Flying chips: free-flight ballistics + a scene raycast; on contact with an upward-facing
        // static map surface they settle as rubble, otherwise they bounce off with damping.
        // Unsettled chips expire after 4 s.
        for (int i = _flying.Count - 1; i >= 0; i--)
        {
            var c = _flying[i];
            c.Age += dt;
            // Linear drag of 0.6 per second. With dt ≤ 0.05 the factor is at least 0.97, and the
            // clamp keeps it from going negative.
            V3 nv = c.V * MathF.Max(0f, 1f - 0.6f * dt) - new V3(0, Gravity * dt, 0);
            V3 np = c.P + nv * dt;
            V3 seg = np - c.P;
            float dist = seg.Mag;
            bool settled = false;
            if (dist > 1e-5f)
            {
                // Any exception from the physics query is swallowed, and the chip keeps its
                // uncollided path.
                try
                {
                    // The ray reaches one chip size past the step, so a chip is caught before its
                    // centre crosses the surface.
                    if (UnityEngine.Physics.Raycast(c.P.U, (seg / dist).U, out var hit,
                            dist + c.Size, mask, UnityEngine.QueryTriggerInteraction.Ignore))
                    {
                        V3 n = V3.F(hit.normal);
                        // No rigidbody means static map geometry. n.y > 0.35 accepts slopes up to
                        // about 70° from horizontal.
                        if (hit.rigidbody == null && n.y > 0.35f)
                        {
                            // Settle at the contact with its own material and size.
                            c.P = V3.F(hit.point) + n * (c.Size * 0.3f);
                            // ValidateChunk uses this key to find rubble when the chunk is
                            // rebuilt.
                            c.Chunk = VoxelWorld.ChunkKeyOf(c.P);
                            // Rubble lifetime counts from landing, not from the throw.
                            c.Age = 0f;
                            settled = true;
                        }
                        else
                        {
                            // Mirror off the hit normal and keep 30% of the speed. The new
                            // position sits half a size off the surface, so the next ray does not
                            // start inside it.
                            nv = (nv - n * (2f * V3.Dot(nv, n))) * 0.3f;
                            np = V3.F(hit.point) + n * (c.Size * 0.5f);
                        }
                    }
                }
                catch { }
            }

            if (settled)
            {
                _flying.RemoveAt(i);
                if (_rubble.Count >= MaxRubble) _rubble.RemoveAt(0);
                _rubble.Add(c);
                _rubbleDirty = true;
            }
            else
            {
                c.V = nv;
                c.P = np;
                c.Ang += c.Spin * dt;
                // Flying age counts from the spawn or from FallAgain, so a chip that never settles
                // lives 4 s.
                if (c.Age > 4f) { _flying.RemoveAt(i); continue; }
                _flying[i] = c;
            }
        }

        float now = Time.time;
        // Rubble ages in 0.2 s steps rather than every frame.
        if (now >= _nextFadeCheck)
        {
            _nextFadeCheck = now + 0.2f;
            for (int i = _rubble.Count - 1; i >= 0; i--)
            {
                var r = _rubble[i];
                // Each check adds exactly 0.2 s, so with frames longer than that, rubble ages
                // slower than real time.
                r.Age += 0.2f;
                if (r.Age >= r.Life) { _rubble.RemoveAt(i); _rubbleDirty = true; }
                else
                {
                    // Shrinks through the last 2 s, so keep rebuilding.
                    if (r.Life - r.Age < 2f) _rubbleDirty = true;
                    // The copy is written back because Chip is a struct.
                    _rubble[i] = r;
                }
            }
        }

        // Flying chips are rebuilt every frame; rubble at most every 0.25 s and only when changed.
        BuildBatches(_flying, _flyBatch, "MD_Chips");
        // A dirty flag that is not yet due stays set, and the rebuild happens on a later frame.
        if (_rubbleDirty && now >= _nextRubbleBuild)
        {
            _rubbleDirty = false;
            _nextRubbleBuild = now + 0.25f;
            BuildBatches(_rubble, _rubBatch, "MD_Rubble");
        }
    }

    private static void BuildBatches(List<Chip> list, Dictionary<UMaterial, FxBatch> batches, string name)
    {
        // Keyed by material.
        var mds = new Dictionary<UMaterial, MeshData>();
        // Every existing batch is begun, so a material with no chips left ends empty instead of
        // keeping its old mesh.
        foreach (var kv in batches)
            mds[kv.Key] = kv.Value.Begin();
        foreach (var c in list)
        {
            if (c.Mat == null) continue;
            if (!mds.TryGetValue(c.Mat, out var md))
            {
                // Batches are created per new material and only removed by Clear.
                var fb = new FxBatch(c.Mat, name, true, false);
                batches[c.Mat] = fb;
                md = mds[c.Mat] = fb.Begin();
            }
            float scale = c.Size;
            // Rubble scales linearly to zero. With 1 s left it is drawn at half size.
            if (c.Life - c.Age < 2f && ReferenceEquals(list, _rubble)) // shrink in the last 2 s
                scale *= MathF.Max(0f, (c.Life - c.Age) / 2f);
            AddChip(md, c, scale);
        }
        foreach (var fb in batches.Values)
            fb.End();
    }

    private static void AddChip(MeshData md, in Chip c, float scale)
    {
        V3[] proto = Shapes[c.Shape];
        Span<V3> world = stackalloc V3[4];
        for (int i = 0; i < 4; i++)
        {
            V3 local = new V3(proto[i].x * c.Stretch.x, proto[i].y * c.Stretch.y, proto[i].z * c.Stretch.z) * scale;
            world[i] = c.P + Rotate(local, c.Axis, c.Ang);
        }
        // One UV per chip, varied by shape and position. % keeps the sign, so negative coordinates
        // give values in (−1, 0].
        var uv = new V2((c.Shape * 0.173f + c.P.x * 0.31f) % 1f, (c.Shape * 0.291f + c.P.z * 0.27f) % 1f);
        for (int f = 0; f < Faces.Length; f += 3)
        {
            V3 a = world[Faces[f]], b = world[Faces[f + 1]], cc = world[Faces[f + 2]];
            // If the face normal points back toward the chip centre, swap two corners so every
            // face winds outward.
            if (V3.Dot(V3.Cross(b - a, cc - a), (a + b + cc) / 3f - c.P) < 0f)
            {
                var t = b; b = cc; cc = t;
            }
            FxBatch.FlatTri(md, a, b, cc,
                uv, 0.08f, C4.White);
        }
    }

    private static V3 Rotate(V3 v, V3 axis, float ang)
    {
        float c = MathF.Cos(ang), s = MathF.Sin(ang);
        // Rodrigues rotation. It is only length-preserving for a unit axis.
        return v * c + V3.Cross(axis, v) * s + axis * (V3.Dot(axis, v) * (1f - c));
    }

    /// <summary>Settled chips on a regenerated chunk are checked for support below them; those left
    /// without it are taken out of the rubble and start falling again.</summary>
    public static void ValidateChunk(Int3 key)
    {
        int mask = StaticIndex.MapLayerMask;
        // Backwards, because rubble is removed inside the loop.
        for (int i = _rubble.Count - 1; i >= 0; i--)
        {
            var c = _rubble[i];
            if (!c.Chunk.Equals(key)) continue;
            bool onSurface = false;
            // The ray starts 1 cm above the chip and reaches Size + 5 cm down. If the query
            // throws, the chip counts as supported.
            try { onSurface = UnityEngine.Physics.Raycast((c.P + new V3(0, 0.01f, 0)).U, new V3(0, -1, 0).U,
                out _, c.Size + 0.05f, mask, UnityEngine.QueryTriggerInteraction.Ignore); }
            catch { onSurface = true; }
            // FallAgain may discard the chip if the flying list is full.
            if (!onSurface) { _rubble.RemoveAt(i); FallAgain(c); _rubbleDirty = true; }
        }
    }

    /// <summary>Rubble whose support was removed restarts a slow fall as a flying chip, if there is room.</summary>
    private static void FallAgain(Chip c)
    {
        // A slow downward start. The age reset gives it a fresh 4 s of flight, while Life keeps
        // its value.
        c.V = new V3(0f, -0.5f, 0f);
        c.Age = 0f;
        if (_flying.Count < MaxFlying) _flying.Add(c);
    }

    public static void Clear()
    {
        _flying.Clear();
        _rubble.Clear();
        // Batches are destroyed before the dictionaries drop them.
        foreach (var fb in _flyBatch.Values) fb.Destroy();
        foreach (var fb in _rubBatch.Values) fb.Destroy();
        _flyBatch.Clear();
        _rubBatch.Clear();
    }
}
