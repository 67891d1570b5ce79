// Stand-in for UnityEngine.Mesh, GraphicsBuffer and the UnityEngine.Rendering mesh enums/structs — the real engine (and its GPU) is not on this machine.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5 }
    public enum VertexAttributeFormat { Float32 = 0, Float16 = 1, UNorm8 = 2, SNorm8 = 3, UNorm16 = 4, SNorm16 = 5 }

    public struct SubMeshDescriptor
    {
        public Bounds bounds { get; set; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Mesh : Object
    {
        // The mesh's own data; physics and the "GPU" read these even when the mesh is locked.
        internal Vector3[] V = System.Array.Empty<Vector3>(), N = System.Array.Empty<Vector3>();
        internal Vector4[] Tan = System.Array.Empty<Vector4>();
        internal Vector2[] Uv = System.Array.Empty<Vector2>(), Uv2 = System.Array.Empty<Vector2>();
        internal Color[] C = System.Array.Empty<Color>();
        internal List<int[]> Subs = new() { System.Array.Empty<int>() };

        /// <summary>Set by the host: false = a locked mesh (Read/Write off), whose vertex and index arrays come back empty.</summary>
        public bool isReadable { get; set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => V.Length;

        // Unity logs "Not allowed to access ... (isReadable is false)" and hands back an empty array.
        T[] Out<T>(T[] a) where T : unmanaged => isReadable ? a : System.Array.Empty<T>();

        public Il2CppStructArray<Vector3> vertices { get => Out(V); set => V = value ?? new Il2CppStructArray<Vector3>(0); }
        public Il2CppStructArray<Vector3> normals { get => Out(N); set => N = value ?? new Il2CppStructArray<Vector3>(0); }
        public Il2CppStructArray<Vector4> tangents { get => Out(Tan); set => Tan = value ?? new Il2CppStructArray<Vector4>(0); }
        public Il2CppStructArray<Vector2> uv { get => Out(Uv); set => Uv = value ?? new Il2CppStructArray<Vector2>(0); }
        public Il2CppStructArray<Vector2> uv2 { get => Out(Uv2); set => Uv2 = value ?? new Il2CppStructArray<Vector2>(0); }
        public Il2CppStructArray<Color> colors { get => Out(C); set => C = value ?? new Il2CppStructArray<Color>(0); }

        /// <summary>All submeshes' indices; setting makes it one submesh.</summary>
        public Il2CppStructArray<int> triangles
        {
            get => Out(Subs.SelectMany(s => s).ToArray());
            set { Subs = new() { System.Array.Empty<int>() }; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => Subs.Count;
            set { while (Subs.Count > value) Subs.RemoveAt(Subs.Count - 1); while (Subs.Count < value) Subs.Add(System.Array.Empty<int>()); }
        }

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= Subs.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            int[] t = triangles ?? new Il2CppStructArray<int>(0);
            for (int i = 0; i < t.Length; i++)
                if ((t[i] += baseVertex) < 0 || t[i] >= V.Length) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            if (t.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            Subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }

        public Il2CppStructArray<int> GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= Subs.Count) throw new IndexOutOfRangeException("Failed getting triangles. Submesh index is out of bounds.");
            return Out(Subs[submesh]);
        }

        public uint GetIndexCount(int submesh) => (uint)Subs[submesh].Length;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            var t = Subs[index];
            int lo = t.Length > 0 ? t.Min() : 0, hi = t.Length > 0 ? t.Max() : -1;
            var b = new Bounds();
            if (t.Length > 0) { b = new Bounds(V[t[0]], Vector3.zero); foreach (int i in t) b.Encapsulate(V[i]); }
            // The topology is always Triangles and baseVertex is always 0 here, because only
            // triangle lists are stored and SetTriangles has already added any base vertex into
            // the indices; Unity reports each submesh's stored topology and baseVertex.
            return new SubMeshDescriptor
            {
                indexStart = Subs.Take(index).Sum(s => s.Length), indexCount = t.Length, topology = MeshTopology.Triangles,
                baseVertex = 0, firstVertex = lo, vertexCount = hi - lo + 1, bounds = b,
            };
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, because Attr works out the layout again from whichever
        /// arrays are filled; in Unity, passing false also resets the vertex attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            V = N = System.Array.Empty<Vector3>(); Tan = System.Array.Empty<Vector4>();
            Uv = Uv2 = System.Array.Empty<Vector2>(); C = System.Array.Empty<Color>();
            Subs = new() { System.Array.Empty<int>() };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (V.Length == 0) { bounds = default; return; }
            var b = new Bounds(V[0], Vector3.zero);
            foreach (var p in V) b.Encapsulate(p);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[V.Length];
            foreach (var s in Subs)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(V[s[i + 1]] - V[s[i]], V[s[i + 2]] - V[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            N = n;
        }

        // ---- the vertex layout on the "GPU": one interleaved stream in Unity's attribute order ----
        (bool has, VertexAttributeFormat fmt, int dim, int size) Attr(VertexAttribute a)
        {
            // Every attribute is reported as Float32 in stream 0, whereas Unity can hold
            // attributes in other formats and streams chosen with SetVertexBufferParams.
            int vc = V.Length;
            return a switch
            {
                VertexAttribute.Position => (vc > 0, VertexAttributeFormat.Float32, 3, 12),
                VertexAttribute.Normal => (vc > 0 && N.Length == vc, VertexAttributeFormat.Float32, 3, 12),
                VertexAttribute.Tangent => (vc > 0 && Tan.Length == vc, VertexAttributeFormat.Float32, 4, 16),
                VertexAttribute.Color => (vc > 0 && C.Length == vc, VertexAttributeFormat.Float32, 4, 16),
                VertexAttribute.TexCoord0 => (vc > 0 && Uv.Length == vc, VertexAttributeFormat.Float32, 2, 8),
                VertexAttribute.TexCoord1 => (vc > 0 && Uv2.Length == vc, VertexAttributeFormat.Float32, 2, 8),
                _ => (false, VertexAttributeFormat.Float32, 0, 0),
            };
        }

        public bool HasVertexAttribute(VertexAttribute a) => Attr(a).has;
        public int GetVertexAttributeStream(VertexAttribute a) => Attr(a).has ? 0 : -1;
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => Attr(a).fmt;
        public int GetVertexAttributeDimension(VertexAttribute a) => Attr(a).has ? Attr(a).dim : 0;
        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            if (!Attr(a).has) return -1;
            int off = 0;
            for (var b = VertexAttribute.Position; b < a; b++) if (Attr(b).has) off += Attr(b).size;
            return off;
        }
        public int GetVertexBufferStride(int stream)
        {
            int s = 0;
            if (stream == 0) for (var b = VertexAttribute.Position; b <= VertexAttribute.TexCoord1; b++) if (Attr(b).has) s += Attr(b).size;
            return s;
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            int stride = GetVertexBufferStride(index);
            if (stride == 0) throw new ArgumentOutOfRangeException(nameof(index));
            var bytes = new byte[V.Length * stride];
            var w = new BinaryWriter(new MemoryStream(bytes));
            for (int i = 0; i < V.Length; i++)
            {
                W(w, V[i].x, V[i].y, V[i].z);
                if (Attr(VertexAttribute.Normal).has) W(w, N[i].x, N[i].y, N[i].z);
                if (Attr(VertexAttribute.Tangent).has) W(w, Tan[i].x, Tan[i].y, Tan[i].z, Tan[i].w);
                if (Attr(VertexAttribute.Color).has) W(w, C[i].r, C[i].g, C[i].b, C[i].a);
                if (Attr(VertexAttribute.TexCoord0).has) W(w, Uv[i].x, Uv[i].y);
                if (Attr(VertexAttribute.TexCoord1).has) W(w, Uv2[i].x, Uv2[i].y);
            }
            return new GraphicsBuffer(bytes, stride);
            static void W(BinaryWriter w, params float[] f) { foreach (var x in f) w.Write(x); }
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            bool b32 = indexFormat == IndexFormat.UInt32;
            var all = Subs.SelectMany(s => s).ToArray();
            var bytes = new byte[all.Length * (b32 ? 4 : 2)];
            for (int i = 0; i < all.Length; i++)
                if (b32) BitConverter.TryWriteBytes(bytes.AsSpan(i * 4), all[i]);
                else BitConverter.TryWriteBytes(bytes.AsSpan(i * 2), (ushort)all[i]);
            return new GraphicsBuffer(bytes, b32 ? 4 : 2);
        }
    }

    /// <summary>A GPU buffer: a snapshot of the mesh's bytes, read back with GetData.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        byte[] _bytes;
        internal GraphicsBuffer(byte[] bytes, int stride) { _bytes = bytes; this.stride = stride; }
        public int stride { get; }
        public int count => _bytes.Length / stride;
        public bool IsValid() => _bytes != null;
        public void Dispose() => _bytes = null;

        /// <summary>Copies count bytes from byte computeBufferStartIndex into the array behind data (a byte array).</summary>
        public void GetData(Il2CppSystem.Array data, int managedBufferStartIndex, int computeBufferStartIndex, int count)
        {
            if (_bytes == null) throw new ObjectDisposedException(nameof(GraphicsBuffer));
            if (computeBufferStartIndex < 0 || count < 0 || computeBufferStartIndex + count > _bytes.Length)
                throw new ArgumentException("Bad indices/count arguments (computeBufferStartIndex/count)");
            data.Write(managedBufferStartIndex, _bytes.AsSpan(computeBufferStartIndex, count));
        }
    }
}
