// Stand-in for UnityEngine (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour) — the real engine is not on this machine.
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

public class Object : Il2CppSystem.Object
{
    static int _nextId;
    static readonly Dictionary<int, Object> _live = new();
    readonly int _id;
    internal bool Destroyed;

    public Object() : base(IntPtr.Zero)
    {
        lock (_live) { _id = ++_nextId; _live[_id] = this; }
    }
    public Object(IntPtr pointer) : this() { }

    public virtual string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    public int GetInstanceID() => _id;

    /// <summary>Live objects in creation order (host/Resources use).</summary>
    internal static List<Object> Live() { lock (_live) return _live.Values.OrderBy(o => o._id).ToList(); }

    /// <summary>Destroys at once (Unity defers to the end of the frame).</summary>
    public static void Destroy(Object obj) { if (obj) obj.OnDestroyed(); }
    /// <summary>
    /// The delay t is ignored and the object is destroyed at once, whereas Unity destroys it after
    /// t seconds.
    /// </summary>
    public static void Destroy(Object obj, float t) => Destroy(obj);
    public static void DestroyImmediate(Object obj) => Destroy(obj);
    /// <summary>
    /// Does nothing in this stub, whereas Unity keeps the object from being destroyed when a new
    /// scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object obj) { }

    protected internal virtual void OnDestroyed()
    {
        Destroyed = true;
        lock (_live) _live.Remove(_id);
    }

    public static T[] FindObjectsOfType<T>() where T : Object =>
        Live().OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is not GameObject g || g.activeInHierarchy).ToArray();

    static bool Alive(Object o) => o is not null && !o.Destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object u ? this == u : o == null && !Alive(this);
    public override int GetHashCode() => _id;
    public override string ToString() => $"{name} ({GetType().FullName})";
}

public class GameObject : Object
{
    internal readonly List<Component> Components = new();
    bool _active = true;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name)
    {
        this.name = name;
        Attach(new Transform());
    }
    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var t in components) AddComponent(t);
    }

    public Transform transform => (Transform)Components[0];
    public GameObject gameObject => this;
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted here, whereas Unity throws when the tag is not defined in the
    /// project's tag list.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf => _active;
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only flips the flag, whereas Unity also calls OnEnable or OnDisable on the scripts whose
    /// active state changes as a result.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    T Attach<T>(T c) where T : Component { c.Go = this; Components.Add(c); return c; }

    public Component AddComponent(Type t)
    {
        var ctor = t.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(IntPtr) });
        var c = (Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(t, true));
        return Attach(c);
    }
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    public Component GetComponent(Type t) => Components.FirstOrDefault(t.IsInstanceOfType);
    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy)
                if (t.gameObject.GetComponent<T>() is T c) return c;
        return default;
    }
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var r = new List<T>();
        void Walk(Transform t)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            r.AddRange(t.gameObject.GetComponents<T>());
            foreach (var ch in t.Children) Walk(ch);
        }
        Walk(transform);
        return r.ToArray();
    }

    protected internal override void OnDestroyed()
    {
        foreach (var ch in transform.Children.ToArray()) ch.gameObject.OnDestroyed();
        transform.parent?.Children.Remove(transform);
        Destroyed = true; // components go with it and stay listed (transform stays readable)
        foreach (var c in Components.ToArray()) c.OnDestroyed();
        base.OnDestroyed();
    }
}

public class Component : Object
{
    internal GameObject Go;
    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject => Go;
    public Transform transform => Go?.transform;
    public override string name { get => Go?.name ?? ""; set { if (Go != null) Go.name = value; } }
    public T GetComponent<T>() => Go.GetComponent<T>();
    public T[] GetComponents<T>() => Go.GetComponents<T>();
    public T GetComponentInParent<T>(bool includeInactive = false) => Go.GetComponentInParent<T>(includeInactive);
    public T GetComponentInChildren<T>(bool includeInactive = false) => Go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Go.GetComponentsInChildren<T>(includeInactive);

    protected internal override void OnDestroyed()
    {
        if (Go != null && !Go.Destroyed)
        {
            // The Transform is left in place without any message, whereas Unity also refuses but
            // logs an error telling you to destroy the GameObject instead.
            if (this is Transform) return; // a Transform goes only with its GameObject
            Go.Components.Remove(this);
        }
        base.OnDestroyed();
    }
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();
    Transform _parent;
    internal Transform() { }

    Vector3 _lp, _ls = Vector3.one;
    Quaternion _lr = Quaternion.identity;
    Matrix4x4? _l2w, _w2l;   // kept until this transform or one above it changes, as the engine does
    public Vector3 localPosition { get => _lp; set { _lp = value; Changed(); } }
    public Quaternion localRotation { get => _lr; set { _lr = value; Changed(); } }
    public Vector3 localScale { get => _ls; set { _ls = value; Changed(); } }
    void Changed() { _l2w = _w2l = null; foreach (var c in Children) c.Changed(); }

    public Transform parent { get => _parent; set => SetParent(value, true); }
    public Transform root => _parent == null ? this : _parent.root;
    public int childCount => Children.Count;
    public Transform GetChild(int i) => Children[i];

    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        _parent?.Children.Remove(this);
        _parent = p;
        p?.Children.Add(this);
        Changed();
        if (!worldPositionStays) return;
        position = pos; rotation = rot;
        var ps = p?.lossyScale ?? Vector3.one;
        localScale = new Vector3(D(scale.x, ps.x), D(scale.y, ps.y), D(scale.z, ps.z));
        static float D(float a, float b) => b != 0f ? a / b : 0f;
    }

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    public Matrix4x4 localToWorldMatrix =>
        _l2w ??= (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(_lp, _lr, _ls);
    public Matrix4x4 worldToLocalMatrix => _w2l ??= localToWorldMatrix.inverse;

    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
    public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
}
