/*
 * Runs a pooled debris system: small shards spawned at impacts, one-off "island" meshes, and
 * larger fallen bodies built from several renderer parts. Init builds the shared rock and splinter
 * meshes, and it must run before SpawnFromImpact does anything. Acquire reuses a free piece,
 * creates one under the cap, or recycles the oldest active one. Tick runs each frame: it expires
 * and shrinks pieces, and marks settled shards as rubble with a longer lifetime. Clear destroys
 * every object and shared mesh, after which Init must run again.
 */
using System;
using System.Collections.Generic;
using MapDestruction.Core;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MapDestruction.Destruction;

/// <summary>
/// Object-pooled debris. Chunks are low-poly convex shards with REAL collider meshes — they
/// tumble, sit, and (if the user hits one) react physically. No trigger zones, no gameplay
/// coupling.
/// </summary>
public static class DebrisSystem
{
    private const int Variants = 6;
    public static int ActiveCount => _active.Count;
    private static readonly List<Piece> _all = new();
    private static readonly LinkedList<Piece> _active = new();
    private static readonly Stack<Piece> _free = new();
    /// <summary>
    /// Instance IDs of every pooled and fallen rigidbody, so IsDebris can recognise them; only
    /// Clear empties this set.
    /// </summary>
    private static readonly HashSet<int> _bodyIds = new();
    /// <summary>
    /// Fixed seed, so a run makes the same sequence of sizes, spreads and rotations for the same
    /// calls.
    /// </summary>
    private static readonly Rng _rng = new(0xC0FFEEu);
    public static bool IsDebris(Rigidbody rb) => rb != null && _bodyIds.Contains(rb.GetInstanceID());
    private static Mesh[] _rocks, _splinters;
    private const float ShrinkTime = 1.2f;

    public static void Init()
    {
        _rocks = new Mesh[Variants];
        _splinters = new Mesh[Variants];
        for (int i = 0; i < Variants; i++)
        {
            // Each variant gets its own seed, so the six rock and six splinter shapes come out the
            // same on every Init.
            var r = new Rng(1000u + (uint)(i * 7919));
            // Rocks are only slightly flattened, while splinters are stretched about 2.8 along x
            // into long thin slivers.
            _rocks[i] = BuildChunkMesh(r, new V3(1.0f, 0.75f, 0.9f), $"MD_Rock{i}");
            var s = new Rng(5000u + (uint)(i * 104729));
            _splinters[i] = BuildChunkMesh(s, new V3(2.8f, 0.45f, 0.6f), $"MD_Splinter{i}");
        }
    }

    /// <summary>Icosahedron base shape, per-axis stretching, random radius per vertex.
    /// Unit-ish size normalized to half-extent 0.5 so callers can scale by their own size.</summary>
    private static Mesh BuildChunkMesh(Rng rng, V3 stretch, string name)
    {
        // The golden ratio, which places the 12 icosahedron vertices listed below; the index table
        // gives its 20 triangles.
        float a = (1f + MathF.Sqrt(5f)) / 2f;
        var raw = new[]
        {
            new V3(-1,a,0), new V3(1,a,0), new V3(-1,-a,0), new V3(1,-a,0),
            new V3(0,-1,a), new V3(0,1,a), new V3(0,-1,-a), new V3(0,1,-a),
            new V3(a,0,-1), new V3(a,0,1), new V3(-a,0,-1), new V3(-a,0,1)
        };
        int[] faces =
        {
            0,11,5, 0,5,1, 0,1,7, 0,7,10, 0,10,11,
            1,5,9, 5,11,4, 11,10,2, 10,7,6, 7,1,8,
            3,9,4, 3,4,2, 3,2,6, 3,6,8, 3,8,9,
            4,9,5, 2,4,11, 6,2,10, 8,6,7, 9,8,1
        };

        var sc = new V3[raw.Length];
        for (int i = 0; i < raw.Length; i++)
        {
            // Each vertex is projected onto the unit sphere and then given a radius between 0.325
            // and 0.575, which makes the lumpy outline.
            var d = raw[i].Normalized;
            float r = 0.5f * rng.Range(0.65f, 1.15f);
            sc[i] = new V3(d.x * stretch.x, d.y * stretch.y, d.z * stretch.z) * r;
        }

        var bb = Box3.Empty;
        foreach (var v in sc) bb.Encapsulate(v);
        // Scales by the largest bounding-box side, so the longest axis ends up spanning 1
        // (half-extent 0.5) whatever the stretch.
        float inv = 1f / MathF.Max(bb.Size.x, MathF.Max(bb.Size.y, bb.Size.z));

        var md = new MeshData(1, true, false, true, false, false);
        for (int i = 0; i < faces.Length; i += 3)
        {
            var p0 = sc[faces[i]] * inv;
            var p1 = sc[faces[i + 1]] * inv;
            var p2 = sc[faces[i + 2]] * inv;
            var n = V3.Cross(p1 - p0, p2 - p0).Normalized;
            // The shape is star-shaped around the origin, so a face normal pointing away from the
            // centroid direction means the winding is inward; swapping two vertices flips it
            // outward.
            if (V3.Dot(n, (p0 + p1 + p2) / 3f) < 0) { (p1, p2) = (p2, p1); n = -n; }
            // Faceted — hard normals per triangle.
            foreach (var p in new[] { p0, p1, p2 })
            {
                md.Pos.Add(p); md.Nrm.Add(n);
                // Planar UV taken from position, with z mixed into both axes so side faces don't
                // collapse to a line.
                md.Uv0.Add(new V2(p.x + p.z * 0.5f, p.y + p.z * 0.5f));
                md.Sub[0].Add(md.Pos.Count - 1);
            }
        }
        var mesh = md.ToUnityMesh(null, name);
        // Pooled pieces may hold no reference to these shared meshes for a while; the flag stops
        // unused-asset unloading from removing them.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return mesh;
    }

    /// <summary>
    /// Takes a piece in this order: a free piece, then a new one while under MaxDebris, then the
    /// oldest active piece. The active list is appended at the tail, so First is the oldest.
    /// </summary>
    private static Piece Acquire()
    {
        if (_free.Count > 0) return _free.Pop();
        // With no active piece to steal, a new one is created even past the cap.
        if (_all.Count < Settings.MaxDebris || _active.First == null)
        {
            return Create();
        }
        var oldest = _active.First.Value;
        // Release pushes the piece onto the free stack, and the Pop takes that same piece back
        // off.
        Release(oldest);
        _free.Pop();
        return oldest;
    }

    private static Piece Create()
    {
        var go = new GameObject("MD_Debris");
        go.transform.SetParent(DestructionManager.Root, false);
        var p = new Piece
        {
            Go = go,
            Tr = go.transform,
            Mf = go.AddComponent<MeshFilter>(),
            Mr = go.AddComponent<MeshRenderer>(),
            Mc = go.AddComponent<MeshCollider>(),
            Rb = go.AddComponent<Rigidbody>(),
        };
        p.Mc.convex = true;
        p.Rb.interpolation = RigidbodyInterpolation.Interpolate;
        // The id is cached so Tick and Clear never need a live Unity call to identify the body.
        p.RbId = p.Rb.GetInstanceID(); _bodyIds.Add(p.RbId);
        // Created hidden; only Activate shows it.
        go.SetActive(false);
        _all.Add(p);
        return p;
    }

    private static void Release(Piece p)
    {
        if (!p.Active) return;
        p.Active = false;
        _active.Remove(p);
        if (p.Go != null) p.Go.SetActive(false);
        // Unique meshes belong to one piece (SpawnIsland) and are destroyed here, while the shared
        // variant meshes are never destroyed.
        if (p.Unique != null) { Object.Destroy(p.Unique); p.Unique = null; }
        _free.Push(p);
    }

    private static void Activate(Piece p, Mesh mesh, Material mat, V3 pos, float scale, float mass, V3 vel, float life)
    {
        p.Mf.sharedMesh = mesh;
        p.Mc.sharedMesh = null; // force collider refresh under Il2Cpp
        p.Mc.sharedMesh = mesh;
        p.Mr.sharedMaterial = mat;
        p.Tr.position = pos.U;
        p.Tr.rotation = RandomRotation();
        p.Tr.localScale = new V3(scale, scale, scale).U;
        p.BaseScale = scale;
        // Pieces smaller than scale 0.07 cast no shadow; an exception from this setter is
        // swallowed so activation still completes.
        try { p.Mr.shadowCastingMode = scale < 0.07f ? ShadowCastingMode.Off : ShadowCastingMode.On; } catch { }
        p.Go.SetActive(true);
        p.Rb.mass = MathUtil.Clamp(mass, 0.02f, 400f);
        p.Rb.velocity = vel.U;
        p.Rb.angularVelocity = (_rng.InsideSphere() * 12f).U;
        // Expire is an absolute Time.time value, which Tick compares against.
        p.Expire = Time.time + life;
        p.Rested = false;
        p.Active = true;
        _active.AddLast(p);
    }

    public static void SpawnFromImpact(in ImpactEvent e, PaletteEntry pe, float removedVolume, float craterRadius)
    {
        if (pe == null || !pe.RenderMaterial || removedVolume <= 0 || _rocks == null) return;
        var prof = pe.Profile;
        if (prof.Ductility >= 0.99f) return; // cannot chip

        // Example: crater radius 0.3 gives 0.084, inside the [0.025, 0.14] clamp, then multiplied
        // by the profile's DebrisSize.
        float avg = MathUtil.Clamp(craterRadius * 0.28f, 0.025f, 0.14f) * prof.DebrisSize;
        float vol = avg * avg * avg * 0.5f;
        // Continuing with avg 0.084: vol ≈ 0.000296, so 0.01 removed gives 0.01/0.000296*0.35 ≈
        // 11.8, rounded to 12 when both multipliers are 1.
        int count = (int)MathF.Round(removedVolume / vol * 0.35f * Settings.DebrisAmount.Value * PerfGuard.FxScale);
        count = Math.Min(count, Settings.MaxDebrisPerImpact);
        // Bullets always throw at least two small chips (size ≤ 0.04); other impacts throw at
        // least one.
        if (e.Kind == ImpactKind.Bullet)
        {
            count = Math.Max(count, 2);
            avg = MathF.Min(avg, 0.04f);
        }
        else count = Math.Max(count, 1);
        if (Settings.DebrisAmount.Value <= 0.01f) return;

        V3 n = e.Normal;
        // Mirrors the incoming direction about the surface for a unit normal. For example,
        // direction (0,0,1) and normal (0,0,-1) give (0,0,-1), so chips scatter back out.
        V3 tangent = e.Direction - n * (2f * V3.Dot(e.Direction, n));

        for (int i = 0; i < count; i++)
        {
            float s = avg * _rng.Range(0.55f, 1.35f);
            V3 spread = _rng.InsideSphere() * (craterRadius * 0.45f);
            spread -= n * V3.Dot(spread, n);   // no chunks flying INTO the surface, no mush inside it
            // Lifted off the surface by 0.7 of the chip size plus 1 cm, so the collider does not
            // start inside the wall.
            V3 pos = e.Point + n * (s * 0.7f + 0.01f) + spread;
            float speed = e.Kind == ImpactKind.Bullet ? _rng.Range(3f, 7f) : _rng.Range(1.2f, 4.2f);
            var vel = n * speed + _rng.InsideSphere() * 1.6f + tangent.Normalized * _rng.Range(0f, 1.2f);
            var mesh = prof.Splinters ? _splinters[_rng.Range(0, Variants)] : _rocks[_rng.Range(0, Variants)];
            Material mat = _rng.Value < 0.5f ? pe.Broken : pe.RenderMaterial;
            // Half the chips take the Broken material, falling back to the render material when
            // Broken is missing.
            if (mat is null) mat = pe.RenderMaterial;
            // Mass follows the same half-cube volume estimate as vol above, times the density;
            // Activate then clamps it.
            float mass = prof.Density * s * s * s * 0.5f;
            Activate(Acquire(), mesh, mat, pos, s, mass, vel, Settings.DebrisLifetime * _rng.Range(0.8f, 1.2f));
        }
    }

    /// <summary>
    /// Recentres the caller's MeshData in place around its bounds centre, so the piece's position
    /// is that centre and its vertices stay in world orientation.
    /// </summary>
    public static void SpawnIsland(MeshData md, Material mat, float mass, V3 vel)
    {
        if (md == null || md.TriangleCount == 0 || mat == null || DestructionManager.Root == null) return;
        V3 c = md.ComputeBounds().Center;
        for (int i = 0; i < md.Pos.Count; i++) md.Pos[i] = md.Pos[i] - c;
        var mesh = md.ToUnityMesh(null, "MD_Island");
        var p = Acquire();
        Activate(p, mesh, mat, c, 1f, mass, vel, Settings.DebrisLifetime * 2f);
        // Activate applies a random rotation, which is reset here because the vertices are already
        // in world orientation.
        p.Tr.rotation = Quaternion.identity;
        // Set after Activate, so Release destroys this one-off mesh when the piece is recycled.
        p.Unique = mesh;
    }

    private static Quaternion RandomRotation()
    {
        float u = _rng.Value;
        float a1 = _rng.Value * MathF.PI * 2f;
        float a2 = _rng.Value * MathF.PI * 2f;
        float s1 = MathF.Sqrt(1f - u);
        float s2 = MathF.Sqrt(u);
        return new Quaternion(s1 * MathF.Sin(a1), s1 * MathF.Cos(a1), s2 * MathF.Sin(a2), s2 * MathF.Cos(a2));
    }

    /// <summary>True when a piece was actually spawned — callers must only then destroy the
    /// source part; otherwise it would just vanish into thin air.</summary>
    public static bool SpawnFallen(List<(MeshData mesh, Material[] mats, Renderer src)> parts, MeshData hull, float mass, V3 vel)
    {
        // Any early false return leaves the caller's source untouched.
        if (parts == null || parts.Count == 0) return false;
        var bb = Box3.Empty;
        foreach (var q in parts) bb.Encapsulate(q.mesh.ComputeBounds());
        if (bb.IsEmpty) return false;
        V3 c = bb.Center;

        // Bounded ledger: a collapsing overhang must never crowd the scene until frames die.
        while (_fallen.Count >= Math.Max(1, Settings.MaxFallen.Value)) DestroyFallen(0);

        var f = new Fallen();
        f.Go = new GameObject("MD_Fallen");
        if (DestructionManager.Root != null) f.Go.transform.SetParent(DestructionManager.Root, false);
        f.Tr = f.Go.transform;
        // The root sits at the combined bounds centre, and every part and the hull are shifted by
        // the same offset below.
        f.Tr.position = c.U;

        foreach (var (mesh, mats, src) in parts)
        {
            // This mutates the caller's MeshData in place.
            for (int i = 0; i < mesh.Pos.Count; i++) mesh.Pos[i] = mesh.Pos[i] - c; // pivot at the body CoM
            var go = new GameObject("MD_FallenPart");
            go.transform.SetParent(f.Tr, false);
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            var m = mesh.ToUnityMesh(null, "MD_Fallen");
            f.Meshes.Add(m);
            mf.sharedMesh = m;
            // Renderer arrays cross into Il2Cpp, so the managed array is wrapped in an Il2Cpp
            // reference array.
            mr.sharedMaterials = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(mats);
            if (src != null) UnityApi.CopyProperties(src, mr, UnityApi.RendererProps);
            // Re-baked pieces render lit — keep them tonally consistent with the native world.
            UnityApi.MakeProbeLit(mr);
        }
        // Hull = the unmodified original mesh so the fallen piece keeps a sensible convex collider.
        var mc = f.Go.AddComponent<MeshCollider>();
        mc.convex = true;
        if (hull != null && hull.TriangleCount > 0)
        {
            for (int i = 0; i < hull.Pos.Count; i++) hull.Pos[i] = hull.Pos[i] - c;
            var hm = new Mesh();
            // Tracked in Meshes so DestroyFallen frees it along with the render meshes.
            ColliderTakeover.ApplyMesh(mc, ref hm, hull.Pos, hull.Sub[0], "MD_FallenHull");
            f.Meshes.Add(hm);
        }
        var rb = f.Go.AddComponent<Rigidbody>();
        rb.mass = MathUtil.Clamp(mass, 1f, 3000f);
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.velocity = vel.U;
        // Registered like pooled pieces, so IsDebris also reports fallen bodies.
        _bodyIds.Add(rb.GetInstanceID());
        // A non-positive lifetime means the body never expires on its own and only leaves through
        // the MaxFallen cap or Clear.
        f.Expire = Settings.FallenLifetime.Value > 0 ? Time.time + Settings.FallenLifetime.Value : float.MaxValue;
        _fallen.Add(f);
        return true;
    }

    private static void DestroyFallen(int i)
    {
        var f = _fallen[i];
        _fallen.RemoveAt(i);
        if (f.Go != null) Object.Destroy(f.Go);
        foreach (var m in f.Meshes) if (m != null) Object.Destroy(m);
    }

    private sealed class Fallen
    {
        public GameObject Go;
        public Transform Tr;
        public float Expire;
        public readonly List<Mesh> Meshes = new();
        public float BaseScale = 1f;
    }

    private static readonly List<Fallen> _fallen = new();
    public static int FallenCount => _fallen.Count;

    private static float _nextRestCheck;

    public static void Tick()
    {
        float t = Time.time;
        // Walks backwards so RemoveAt inside DestroyFallen does not skip the next entry.
        for (int i = _fallen.Count - 1; i >= 0; i--)
        {
            var f = _fallen[i];
            if (f.Go == null) { _fallen.RemoveAt(i); continue; }
            float left = f.Expire - t;
            if (left <= 0) DestroyFallen(i);
            else if (left < ShrinkTime)
            {
                // Linear shrink from full size to zero over the last 1.2 s; for example, 0.6 s
                // left gives scale 0.5.
                float k = left / ShrinkTime; f.Tr.localScale = new V3(k, k, k).U;
            }
        }
        if (_active.Count == 0) return;
        // Rest checks are throttled to every 0.5 s of game time, while expiry and shrinking still
        // run every frame.
        bool judge = t >= _nextRestCheck;
        if (judge) _nextRestCheck = t + 0.5f;
        // Natural rest → the debris is scenery now (that IS the leftover rubble); it decays
        // after the rubble lifetime. Shrink + release only once its time is nearly up (< ShrinkTime).
        var node = _active.First;
        while (node != null)
        {
            // Taken before Release, which removes this node from the list.
            var next = node.Next;
            var p = node.Value;
            float life = p.Expire - t;
            // A piece whose object was destroyed elsewhere leaves the active list but is not
            // pushed to the free stack.
            if (p.Go == null) { _active.Remove(node); }
            // Only a piece that is still under its own power gets judged asleep. A rested one
            // skips this forever — no Unity call, no allocation, every frame after settling.
            else if (judge && !p.Rested && life > ShrinkTime)
            {
                try
                {
                    // The thresholds are squared values: about 0.05 units/s linear and 0.1 rad/s
                    // angular.
                    if (V3.F(p.Rb.velocity).SqrMag < 0.0025f && V3.F(p.Rb.angularVelocity).SqrMag < 0.01f)
                    {
                        p.Rested = true;
                        // Resting can only extend the lifetime, never shorten it.
                        p.Expire = MathF.Max(p.Expire, t + Settings.RubbleLifetime.Value);
                    }
                }
                catch { }
            }
            else if (life <= 0) Release(p);
            else if (life < ShrinkTime)
            {
                float s = p.BaseScale * (life / ShrinkTime);
                p.Tr.localScale = new V3(s, s, s).U; // gets eaten → fast shrink
            }
            node = next;
        }
    }

    public static void Clear()
    {
        while (_fallen.Count > 0) DestroyFallen(_fallen.Count - 1);
        foreach (var p in _all)
        {
            if (p.Unique != null) Object.Destroy(p.Unique);
            if (p.Go != null) Object.Destroy(p.Go);
        }
        // The pools and the id set are emptied together, so no stale instance id survives for
        // IsDebris.
        _all.Clear(); _active.Clear(); _free.Clear(); _bodyIds.Clear();
        if (_rocks != null) foreach (var m in _rocks) if (m != null) Object.Destroy(m);
        if (_splinters != null) foreach (var m in _splinters) if (m != null) Object.Destroy(m);
        // Nulling these makes SpawnFromImpact return early until Init runs again.
        _splinters = null; _rocks = null;
    }

    /// <summary>
    /// One pooled body: cached components, absolute Expire time, BaseScale for the shrink, and the
    /// Active and Rested flags that Release and Tick check.
    /// </summary>
    private sealed class Piece
    {
        public GameObject Go;
        public Transform Tr;
        public Rigidbody Rb;
        public MeshFilter Mf;
        public MeshRenderer Mr;
        public MeshCollider Mc;
        public Mesh Unique;
        public float Expire;
        public float BaseScale;
        public bool Active;
        public int RbId;
        public bool Rested;
    }
}
