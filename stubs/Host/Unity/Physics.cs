// Stand-in for UnityEngine physics (colliders, Rigidbody, Joint, Physics.Raycast, Collision) — PhysX is not on this machine: raycasts are computed exactly, nothing is simulated.
namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
[Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
[Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }

/// <summary>
/// Holds only a name here, whereas Unity's PhysicMaterial also holds friction, bounciness and
/// combine modes.
/// </summary>
public class PhysicMaterial : Object
{
    public PhysicMaterial() { }
    public PhysicMaterial(string name) { this.name = name; }
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    public Transform transform => rigidbody != null ? rigidbody.transform : collider != null ? collider.transform : null;
}

public abstract class Collider : Component
{
    internal static readonly List<Collider> All = new();
    protected Collider() { All.Add(this); }

    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public PhysicMaterial sharedMaterial { get; set; }
    /// <summary>The nearest Rigidbody up the hierarchy.</summary>
    public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>(true);
    /// <summary>World-space box.</summary>
    public abstract Bounds bounds { get; }

    /// <summary>Ray against this collider only (world space, d unit); a ray starting inside a solid shape misses it.</summary>
    internal abstract bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n);

    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        var d = ray.direction.normalized;
        if (!enabled || d.sqrMagnitude == 0f || !Cast(ray.origin, d, maxDistance, out float t, out var n)) return false;
        hitInfo = new RaycastHit { point = ray.origin + d * t, normal = n.normalized, distance = t, collider = this };
        return true;
    }

    // ---- helpers ----
    internal static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
    internal static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
    internal static float MaxAbs(Vector3 v) => MathF.Max(MathF.Abs(v.x), MathF.Max(MathF.Abs(v.y), MathF.Abs(v.z)));
    /// <summary>Local normal to world: the transpose of worldToLocal.</summary>
    internal static Vector3 NormalToWorld(Matrix4x4 w2l, Vector3 n) => new(
        w2l.m00 * n.x + w2l.m10 * n.y + w2l.m20 * n.z, w2l.m01 * n.x + w2l.m11 * n.y + w2l.m21 * n.z, w2l.m02 * n.x + w2l.m12 * n.y + w2l.m22 * n.z);

    /// <summary>Ray from outside a sphere; false when it starts inside or misses.</summary>
    internal static bool SphereCast(Vector3 c, float r, Vector3 o, Vector3 d, out float t)
    {
        t = 0f;
        var oc = o - c;
        float b = Vector3.Dot(oc, d), cc = oc.sqrMagnitude - r * r, disc = b * b - cc;
        if (cc <= 0f || disc < 0f) return false;
        t = -b - MathF.Sqrt(disc);
        return t >= 0f;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    /// <summary>
    /// This is computed even when the collider is disabled or its object is inactive, and the other
    /// colliders' bounds here behave the same way, whereas Unity then reports an empty box.
    /// </summary>
    public override Bounds bounds => Renderer.WorldBox(new Bounds(center, size), transform.localToWorldMatrix);

    internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        t = 0f; n = default;
        var w2l = transform.worldToLocalMatrix;
        var lo = w2l.MultiplyPoint3x4(o) - center;   // the ray parameter is the same in local space
        var ld = w2l.MultiplyVector(d);
        float tn = float.NegativeInfinity, tf = float.PositiveInfinity; int axis = -1;
        for (int k = 0; k < 3; k++)
        {
            float e = MathF.Abs(At(size, k)) * 0.5f, p = At(lo, k), v = At(ld, k);
            if (MathF.Abs(v) < 1e-12f) { if (MathF.Abs(p) > e) return false; continue; }
            float t1 = (-e - p) / v, t2 = (e - p) / v;
            if (t1 > t2) (t1, t2) = (t2, t1);
            if (t1 > tn) { tn = t1; axis = k; }
            tf = MathF.Min(tf, t2);
        }
        if (axis < 0 || tn > tf || tn < 0f || tn > max) return false;   // tn < 0: starts inside or behind
        t = tn;
        n = NormalToWorld(w2l, Axis(axis) * (At(ld, axis) > 0 ? -1f : 1f)).normalized;
        return true;
    }
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    Vector3 WorldCenter => transform.TransformPoint(center);
    float WorldRadius => radius * MaxAbs(transform.lossyScale);
    public override Bounds bounds => new(WorldCenter, Vector3.one * (2f * WorldRadius));

    internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        n = default;
        var c = WorldCenter;
        if (!SphereCast(c, WorldRadius, o, d, out t) || t > max) return false;
        n = (o + d * t - c).normalized;
        return true;
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    /// <summary>0 = x, 1 = y, 2 = z.</summary>
    public int direction { get; set; } = 1;

    /// <summary>World segment ends and radius (radius scaled by the larger cross axis, as Unity does).</summary>
    void World(out Vector3 p0, out Vector3 p1, out float r)
    {
        var m = transform.localToWorldMatrix; var s = transform.lossyScale;
        int a = Math.Clamp(direction, 0, 2);
        r = radius * MathF.Max(MathF.Abs(At(s, (a + 1) % 3)), MathF.Abs(At(s, (a + 2) % 3)));
        float half = MathF.Max(height * MathF.Abs(At(s, a)) * 0.5f - r, 0f);
        var c = m.MultiplyPoint3x4(center); var ax = m.MultiplyVector(Axis(a)).normalized;
        p0 = c - ax * half; p1 = c + ax * half;
    }

    public override Bounds bounds
    {
        get
        {
            World(out var p0, out var p1, out float r);
            var b = new Bounds(p0, Vector3.one * (2f * r));
            b.Encapsulate(new Bounds(p1, Vector3.one * (2f * r)));
            return b;
        }
    }

    internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        t = float.PositiveInfinity; n = default;
        World(out var p0, out var p1, out float r);
        var seg = p1 - p0; float len = seg.magnitude;
        var a = len > 1e-9f ? seg / len : Vector3.up;
        var oa = o - p0;
        float so = Math.Clamp(Vector3.Dot(oa, a), 0f, len);
        if ((o - (p0 + a * so)).sqrMagnitude <= r * r) return false;   // starts inside
        // the side of the cylinder
        var dp = d - a * Vector3.Dot(d, a); var op = oa - a * Vector3.Dot(oa, a);
        float A = dp.sqrMagnitude, B = 2f * Vector3.Dot(dp, op), C = op.sqrMagnitude - r * r, disc = B * B - 4f * A * C;
        if (A > 1e-12f && disc >= 0f)
        {
            float tc = (-B - MathF.Sqrt(disc)) / (2f * A), s = Vector3.Dot(oa + d * tc, a);
            if (tc >= 0f && s >= 0f && s <= len) { t = tc; n = o + d * tc - (p0 + a * s); }
        }
        // the two caps
        foreach (var c in new[] { p0, p1 })
            if (SphereCast(c, r, o, d, out float ts) && ts < t) { t = ts; n = o + d * ts - c; }
        if (float.IsPositiveInfinity(t) || t > max) return false;
        n = n.normalized;
        return true;
    }
}

public class MeshCollider : Collider
{
    Mesh _mesh;
    Vector3[] _v = System.Array.Empty<Vector3>();
    int[] _tri = System.Array.Empty<int>();
    Bounds _local;

    /// <summary>
    /// convex and cookingOptions are stored but never read, because Cast always tests the mesh's
    /// own triangles, whereas Unity casts against the convex hull when convex is set.
    /// </summary>
    public bool convex { get; set; }
    public MeshColliderCookingOptions cookingOptions { get; set; }

    /// <summary>Assigning cooks the mesh (a copy of its triangles, locked meshes included); later edits need a new assignment.</summary>
    public Mesh sharedMesh
    {
        get => _mesh;
        set
        {
            _mesh = value;
            _v = value != null ? (Vector3[])value.V.Clone() : System.Array.Empty<Vector3>();
            _tri = value != null ? value.Subs.SelectMany(s => s).ToArray() : System.Array.Empty<int>();
            _local = default;
            if (_v.Length > 0) { _local = new Bounds(_v[0], Vector3.zero); foreach (var p in _v) _local.Encapsulate(p); }
            _order = Enumerable.Range(0, _tri.Length / 3).ToArray();
            _root = _order.Length > 0 ? Cook(0, _order.Length) : null;
        }
    }

    /// <summary>A bounding-volume tree over the triangles (as PhysX's midphase), so a ray tests only the triangles near it.</summary>
    sealed class Node { public Bounds Box; public Node L, R; public int Start, Count; }
    int[] _order = System.Array.Empty<int>();
    Node _root;
    [ThreadStatic] static Stack<Node> _stack;

    Node Cook(int start, int count)
    {
        var n = new Node { Start = start, Count = count, Box = new Bounds(_v[_tri[_order[start] * 3]], Vector3.zero) };
        for (int i = start; i < start + count; i++)
            for (int k = 0; k < 3; k++) n.Box.Encapsulate(_v[_tri[_order[i] * 3 + k]]);
        if (count <= 8) return n;
        var size = n.Box.size;
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        float Key(int t) => At(_v[_tri[t * 3]] + _v[_tri[t * 3 + 1]] + _v[_tri[t * 3 + 2]], axis);
        System.Array.Sort(_order, start, count, Comparer<int>.Create((a, b) => Key(a).CompareTo(Key(b))));
        n.L = Cook(start, count / 2);
        n.R = Cook(start + count / 2, count - count / 2);
        return n;
    }

    public override Bounds bounds => _mesh == null ? new Bounds(transform.position, Vector3.zero) : Renderer.WorldBox(_local, transform.localToWorldMatrix);

    /// <summary>Hits the front side of triangles only (a ray from inside a closed mesh passes out).</summary>
    internal override bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
    {
        t = float.PositiveInfinity; n = default;
        if (_tri.Length == 0) return false;
        var w2l = transform.worldToLocalMatrix;
        var lo = w2l.MultiplyPoint3x4(o); var ld = w2l.MultiplyVector(d);
        Vector3 best = default;
        var stack = _stack ??= new Stack<Node>();
        stack.Clear();
        stack.Push(_root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!SlabHit(node.Box, lo, ld, MathF.Min(max, t))) continue;
            if (node.L != null) { stack.Push(node.L); stack.Push(node.R); continue; }
            for (int j = node.Start; j < node.Start + node.Count; j++)
            {
                int i = _order[j] * 3;
                Vector3 a = _v[_tri[i]], e1 = _v[_tri[i + 1]] - a, e2 = _v[_tri[i + 2]] - a;
                var fn = Vector3.Cross(e1, e2);
                if (Vector3.Dot(fn, ld) >= 0f) continue;   // back side (a mirroring scale keeps faces outward, as PhysX does)
                var pv = Vector3.Cross(ld, e2);
                float det = Vector3.Dot(e1, pv);
                if (MathF.Abs(det) < 1e-20f) continue;
                float inv = 1f / det;
                var tv = lo - a;
                float u = Vector3.Dot(tv, pv) * inv;
                if (u < 0f || u > 1f) continue;
                var qv = Vector3.Cross(tv, e1);
                float v = Vector3.Dot(ld, qv) * inv;
                if (v < 0f || u + v > 1f) continue;
                float tt = Vector3.Dot(e2, qv) * inv;
                if (tt >= 0f && tt < t) { t = tt; best = fn; }
            }
        }
        if (float.IsPositiveInfinity(t) || t > max) return false;
        n = NormalToWorld(w2l, best).normalized;
        return true;
    }

    static bool SlabHit(Bounds b, Vector3 o, Vector3 d, float max)
    {
        float tn = 0f, tf = max;
        for (int k = 0; k < 3; k++)
        {
            float lo = At(b.min, k) - 1e-4f, hi = At(b.max, k) + 1e-4f, p = At(o, k), v = At(d, k);
            if (MathF.Abs(v) < 1e-12f) { if (p < lo || p > hi) return false; continue; }
            float t1 = (lo - p) / v, t2 = (hi - p) / v;
            if (t1 > t2) (t1, t2) = (t2, t1);
            tn = MathF.Max(tn, t1); tf = MathF.Min(tf, t2);
            if (tn > tf) return false;
        }
        return true;
    }
}

public static class Physics
{
    public const int IgnoreRaycastLayer = 1 << 2, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
    public static bool queriesHitTriggers { get; set; } = true;

    /// <summary>Nearest hit among enabled colliders of active objects on the mask's layers.</summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
                               int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        hitInfo = default;
        var d = direction.normalized;
        if (d.sqrMagnitude == 0f) return false;
        bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                        || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        Collider best = null; float bt = maxDistance; Vector3 bn = default;
        Collider.All.RemoveAll(c => !c);
        foreach (var c in Collider.All)
        {
            var go = c.gameObject;
            if (!c.enabled || (c.isTrigger && !triggers) || (layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
            if (c.Cast(origin, d, bt, out float t, out var n) && (best == null || t < bt)) { best = c; bt = t; bn = n; }
        }
        if (best == null) return false;
        hitInfo = new RaycastHit { point = origin + d * bt, normal = bn.normalized, distance = bt, collider = best };
        return true;
    }
}

public class Rigidbody : Component
{
    public float mass { get; set; } = 1f;
    public Vector3 velocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public bool useGravity { get; set; } = true;
    public RigidbodyConstraints constraints { get; set; }
    public RigidbodyInterpolation interpolation { get; set; }
    /// <summary>Local centre of mass (set by the host).</summary>
    public Vector3 centerOfMass { get; set; }
    public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
    /// <summary>Set by the host: whether the body is asleep.</summary>
    public bool Sleeping { get; set; }
    public bool IsSleeping() => Sleeping;
}

/// <summary>Base of all joints (only looked up with GetComponent).</summary>
public class Joint : Component { }

public struct ContactPoint
{
    public ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation = 0f)
    { this.point = point; this.normal = normal; this.thisCollider = thisCollider; this.otherCollider = otherCollider; this.separation = separation; }
    public Vector3 point { get; }
    public Vector3 normal { get; }
    public Collider thisCollider { get; }
    public Collider otherCollider { get; }
    public float separation { get; }
}

/// <summary>What OnCollisionEnter receives: collider/rigidbody are the OTHER object's; each contact's thisCollider is the receiver's.</summary>
public class Collision
{
    readonly ContactPoint[] _contacts;
    public Collision(Collider collider, Vector3 impulse, Vector3 relativeVelocity, params ContactPoint[] contacts)
    { this.collider = collider; this.impulse = impulse; this.relativeVelocity = relativeVelocity; _contacts = contacts ?? System.Array.Empty<ContactPoint>(); }

    public Collider collider { get; }
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    public GameObject gameObject => collider != null ? collider.gameObject : null;
    public Vector3 impulse { get; }
    public Vector3 relativeVelocity { get; }
    public int contactCount => _contacts.Length;
    public ContactPoint GetContact(int index) => _contacts[index];
    public ContactPoint[] contacts => (ContactPoint[])_contacts.Clone();
}
