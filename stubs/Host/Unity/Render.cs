// Stand-in for UnityEngine rendering (Renderer, MeshRenderer, MeshFilter, Material, Shader, Texture2D, LODGroup) — the real engine is not on this machine.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] _mats = System.Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        /// <summary>
        /// The getter hands out the stub's own array, so changing its elements changes the
        /// renderer's materials, unlike Unity, which returns a copy.
        /// </summary>
        public Il2CppReferenceArray<Material> sharedMaterials { get => _mats; set => _mats = value ?? new Il2CppReferenceArray<Material>(0); }
        public Material sharedMaterial
        {
            get => _mats.Length > 0 ? _mats[0] : null;
            set { if (_mats.Length == 0) _mats = new Material[1]; _mats[0] = value; }
        }

        /// <summary>World box of the mesh's bounds through the transform (the 8 corners, as Unity does).</summary>
        public Bounds bounds
        {
            get
            {
                var m = GetComponent<MeshFilter>()?.sharedMesh;
                return m == null ? new Bounds(transform.position, Vector3.zero) : WorldBox(m.bounds, transform.localToWorldMatrix);
            }
        }

        internal static Bounds WorldBox(Bounds local, Matrix4x4 m)
        {
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var e = local.extents;
                b.Encapsulate(m.MultiplyPoint3x4(local.center + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
            }
            return b;
        }

        // Properties the mod copies from the original renderer by name (UnityApi.RendererProps).
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; }
        public int realtimeLightmapIndex { get; set; } = -1;
        public Vector4 realtimeLightmapScaleOffset { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public Transform probeAnchor { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool staticShadowCaster { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    /// <summary>
    /// Find never gives null here and makes a new object on every call, unlike Unity, which returns
    /// null for a shader it cannot find.
    /// </summary>
    public class Shader : Object
    {
        Shader(string name) { this.name = name; }
        /// <summary>Returns a shader of that name (the host's shaders are just names).</summary>
        public static Shader Find(string name) => new(name);
    }

    /// <summary>A property bag: a property exists once the host or the mod has set it.</summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool HasProperty(string name) => _props.ContainsKey(name);
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => _props[name] = value;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => _props[name] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _px;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _px = new Color32[width * height]; }
        public void SetPixels32(Il2CppStructArray<Color32> colors) => _px = colors;
        public Il2CppStructArray<Color32> GetPixels32() => _px;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Apply uploads the set pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public class LODGroup : Component
    {
        /// <summary>The LOD last forced by ForceLOD (-1 = none, automatic).</summary>
        public int ForcedLod { get; private set; } = -1;
        /// <summary>
        /// Only records the index, unlike Unity, where ForceLOD switches which level is rendered.
        /// </summary>
        public void ForceLOD(int index) => ForcedLod = index;
    }
}
