/*
 * Wraps Unity Mesh, Renderer, LODGroup and GPU buffer members behind reflection lookups, so
 * members whose names or signatures differ between builds are found at runtime by name and
 * argument count. Lookups are cached per type, name and arity in static dictionaries, including
 * misses. Every wrapper returns false, null, -1 or 0 instead of throwing, and WarnOnce logs each
 * failing key a single time. Init probes the buffer, submesh and attribute methods and sets
 * GpuReadAvailable. GPU reads go through GetBuffer to obtain a buffer object, then ReadBuffer
 * copies the bytes, disposes the buffer and records any failure reason in LastError.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MapDestruction.Core;
using UnityEngine;

namespace MapDestruction.Util
{
    /// <summary>
    /// Unity IL2CPP 바인딩을 리플렉션으로 감싼 어댑터.
    /// 메시/렌더러 API는 버전마다 시그니처가 다르므로(enum 자리에 int로 들어온다든가)
    /// 직접 호출하지 않고 여기서 흡수한다. 못 쓰는 경우는 예외 대신 false나 null을 돌려준다.
    /// </summary>
    internal static class UnityApi
    {
        /// <summary>
        /// Only public instance members are searched, so FindProp and FindMethod never see static
        /// or non-public members.
        /// </summary>
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.Instance;
        /// <summary>
        /// Keyed by "FullName.name". A miss is stored as null so a failed lookup is not repeated.
        /// </summary>
        static readonly Dictionary<string, PropertyInfo> _props = new();
        /// <summary>
        /// The key adds the argument count and a tag. Because the extra filter is not part of the
        /// key, differently filtered lookups of the same name need distinct tags, e.g.
        /// "UnityEngine.Mesh.GetTriangles/1int".
        /// </summary>
        static readonly Dictionary<string, MethodInfo> _methods = new();
        /// <summary>
        /// Keys that have already produced a warning.
        /// </summary>
        static readonly HashSet<string> _warned = new();

        /// <summary>
        /// These codes are converted into whatever enum type the target parameter has, so they must
        /// match that enum's numeric values.
        /// </summary>
        public const int AttrPosition = 0, AttrNormal = 1, AttrTangent = 2, AttrColor = 3, AttrTexCoord0 = 4, AttrTexCoord1 = 5;
        /// <summary>
        /// Compared against Convert.ToInt32 of the GetVertexAttributeFormat result in
        /// TryGetAttribute.
        /// </summary>
        public const int FmtFloat32 = 0, FmtFloat16 = 1, FmtUNorm8 = 2, FmtSNorm8 = 3, FmtUNorm16 = 4, FmtSNorm16 = 5;

        /// <summary>
        /// Written only by Init, so it stays false until Init has run.
        /// </summary>
        public static bool GpuReadAvailable { get; private set; }
        /// <summary>
        /// Set by GetBuffer and ReadBuffer. ReadBuffer resets it to null once its arguments pass
        /// the checks.
        /// </summary>
        public static string LastError { get; private set; }

        /// <summary>
        /// Bytes per component. Any unlisted code, including both 8-bit formats, gives 1. A
        /// three-component Float16 attribute therefore spans 2 * 3 = 6 bytes.
        /// </summary>
        public static int FormatSize(int fmt) => fmt switch
        {
            FmtFloat32 => 4, FmtFloat16 => 2, FmtUNorm16 => 2, FmtSNorm16 => 2, _ => 1,
        };

        /// <summary>
        /// Probing here also fills the method cache for later calls.
        /// </summary>
        public static void Init()
        {
            // Either the Impl name or the public wrapper with one argument (the stream index)
            // counts as present.
            bool vb = FindMethod(typeof(Mesh), "GetVertexBufferImpl", 1) != null || FindMethod(typeof(Mesh), "GetVertexBuffer", 1) != null;
            bool ib = FindMethod(typeof(Mesh), "GetIndexBufferImpl", 0) != null || FindMethod(typeof(Mesh), "GetIndexBuffer", 0) != null;
            bool sub = FindMethod(typeof(Mesh), "GetSubMesh", 1) != null;
            bool attr = FindMethod(typeof(Mesh), "GetVertexAttributeOffset", 1) != null;
            // All four are needed. The log line shows which one is missing.
            GpuReadAvailable = vb && ib && sub && attr;
            Log.Msg($"[API] GPU 메시 읽기: {(GpuReadAvailable ? "가능" : "불가")} (VB:{vb} IB:{ib} SubMesh:{sub} Attr:{attr})");
            // Logged for diagnosis only; neither result affects GpuReadAvailable.
            Log.Msg($"[API] subMeshStartIndex: {FindProp(typeof(MeshRenderer), "subMeshStartIndex") != null}, isPartOfStaticBatch: {FindProp(typeof(Renderer), "isPartOfStaticBatch") != null}");
        }

        /// <summary>
        /// If GetProperty throws, for example when two properties share the name, the result is
        /// cached as null.
        /// </summary>
        static PropertyInfo FindProp(Type t, string name)
        {
            var key = t.FullName + "." + name;
            if (_props.TryGetValue(key, out var p)) return p;
            try { p = t.GetProperty(name, Inst); } catch { p = null; }
            _props[key] = p;
            return p;
        }

        /// <summary>이름이 같은 오버로드가 여럿이라 이름만으로는 못 고른다.
        /// 인자 개수로 먼저 거르고 필요하면 extra로 형을 확인한다.</summary>
        static MethodInfo FindMethod(Type t, string name, int paramCount,
                                     Func<ParameterInfo[], bool> extra = null, string tag = "")
        {
            // The tag is appended without a separator, e.g. "UnityEngine.Mesh.SetTriangles/2arr".
            var key = t.FullName + "." + name + "/" + paramCount + tag;
            if (_methods.TryGetValue(key, out var m)) return m;
            m = null;
            try
            {
                // The first survivor in GetMethods order wins, so the extra filter is what
                // separates overloads with equal arity.
                foreach (var mi in t.GetMethods(Inst))
                {
                    // Open generic definitions are skipped because invoking them would need
                    // MakeGenericMethod first.
                    if (mi.Name != name || mi.IsGenericMethodDefinition) continue;
                    var ps = mi.GetParameters();
                    if (ps.Length != paramCount) continue;
                    if (extra != null && !extra(ps)) continue;
                    m = mi; break;
                }
            }
            catch { }
            // A miss is stored too, so later calls return null without scanning again.
            _methods[key] = m;
            return m;
        }

        /// <summary>
        /// HashSet.Add returns false for repeats, so each key logs once per process. Reflection
        /// wraps the real error in InnerException, and that message is preferred when present.
        /// </summary>
        static void WarnOnce(string what, Exception e = null)
        {
            if (_warned.Add(what))
                Log.Warn($"[API] {what} 사용 불가" + (e != null ? ": " + (e.InnerException ?? e).Message : ""));
        }

        /// <summary>
        /// Uses the runtime type of o, so o must not be null. Returns null when the property is
        /// missing or its getter throws.
        /// </summary>
        static object Get(object o, string prop)
        {
            var p = FindProp(o.GetType(), prop);
            if (p == null) return null;
            try { return p.GetValue(o); } catch (Exception e) { WarnOnce(prop, e); return null; }
        }

        /// <summary>
        /// The warning names the type when the property is absent or read-only, but only the
        /// property name when the setter throws.
        /// </summary>
        static bool Set(object o, string prop, object value)
        {
            var p = FindProp(o.GetType(), prop);
            if (p == null || !p.CanWrite)
            {
                WarnOnce($"{o.GetType().Name}.{prop}");
                return false;
            }
            try { p.SetValue(o, value); return true; }
            catch (Exception e) { WarnOnce(prop, e); return false; }
        }

        /// <summary>정수 값을 매개변수의 enum 형으로 박싱한다.</summary>
        static object EnumValue(Type enumType, int v) => Enum.ToObject(enumType, v);

        /// <summary>구조체의 멤버를 이름으로 읽는다. 프로퍼티가 있으면 그 값,
        /// 없으면 이름을 포함하는 필드의 값. 둘 다 없으면 MissingMemberException.</summary>
        static int ReadIntMember(object o, string name)
        {
            // This lookup is uncached and does not go through FindProp.
            var t = o.GetType();
            var p = t.GetProperty(name, Inst);
            if (p != null) return Convert.ToInt32(p.GetValue(o));
            // Falls back to the first field, public or not, whose name contains the wanted name
            // ignoring case, so a field such as m_IndexStart matches "indexStart".
            foreach (var f in t.GetFields(Inst | BindingFlags.NonPublic))
                if (f.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                    return Convert.ToInt32(f.GetValue(o));
            throw new MissingMemberException(t.Name, name);
        }

        /// <summary>src에서 읽을 수 있는 값을 dst에 복사. 빠지는 속성은 조용히 건너뛴다.</summary>
        public static void CopyProperties(object src, object dst, string[] names)
        {
            // Each property is looked up on the runtime type of each object, so src and dst may be
            // different types.
            foreach (var name in names)
            {
                var ps = FindProp(src.GetType(), name);
                var pd = FindProp(dst.GetType(), name);
                // A property missing on either side, or not writable on dst, is skipped without a
                // warning.
                if (ps == null || pd == null || !pd.CanWrite) continue;
                try { pd.SetValue(dst, ps.GetValue(src)); }
                catch (Exception e) { WarnOnce("복사 " + name, e); }
            }
        }

        /// <summary>라이트맵 슬롯을 비우고 라이트 프로브로 밝힌다.</summary>
        public static void MakeProbeLit(Renderer r)
        {
            Set(r, "lightmapIndex", -1);
            // The value 1 is converted to the property's own enum type. A failure here is
            // swallowed with no warning.
            var p = FindProp(r.GetType(), "lightProbeUsage");
            if (p != null && p.CanWrite)
                try { p.SetValue(r, EnumValue(p.PropertyType, 1)); } catch { }
        }

        /// <summary>
        /// `is true` treats a missing property or a failed read (null) as not batched.
        /// </summary>
        public static bool IsStaticBatched(Renderer r) => Get(r, "isPartOfStaticBatch") is true;

        public static int SubMeshStartIndex(MeshRenderer r)
        {
            var v = Get(r, "subMeshStartIndex");
            // -1 stands for missing or unreadable.
            return v != null ? Convert.ToInt32(v) : -1;
        }

        public static void ForceLod(LODGroup g, int level)
        {
            // Resolved as the one-argument overload; level is passed as a boxed int.
            var m = FindMethod(typeof(LODGroup), "ForceLOD", 1);
            if (m == null) { WarnOnce("LODGroup.ForceLOD"); return; }
            try { m.Invoke(g, new object[] { level }); } catch (Exception e) { WarnOnce("ForceLOD", e); }
        }

        // ---- 메시 데이터 --------------------------------------------------
        public static void SetTangents(Mesh m, Vector4[] v) => Set(m, "tangents", new Il2CppStructArray<Vector4>(v));
        /// <summary>
        /// Each setter wraps the managed array in an Il2Cpp array. The bool from Set is discarded,
        /// so failures show only as a one-time warning.
        /// </summary>
        public static void SetUv2(Mesh m, Vector2[] v) => Set(m, "uv2", new Il2CppStructArray<Vector2>(v));
        public static void SetColors(Mesh m, Color[] v) => Set(m, "colors", new Il2CppStructArray<Color>(v));

        /// <summary>Mesh.indexFormat을 32비트(1)로 바꿔 65,535개를 넘는 버텍스를 쓸 수 있게 한다.
        /// 바꾸지 못하면 false.</summary>
        public static bool SetIndexFormat32(Mesh m)
        {
            var p = FindProp(typeof(Mesh), "indexFormat");
            if (p == null || !p.CanWrite) { WarnOnce("Mesh.indexFormat"); return false; }
            // 1 is converted to the property's enum type, as in MakeProbeLit.
            try { p.SetValue(m, EnumValue(p.PropertyType, 1)); return true; }
            catch (Exception e) { WarnOnce("indexFormat", e); return false; }
        }

        /// <summary>
        /// Only checks that the property is writable; the format itself is not changed.
        /// </summary>
        public static bool CanUse32BitIndices => FindProp(typeof(Mesh), "indexFormat")?.CanWrite == true;

        /// <summary>서브메시 sub의 삼각형을 설정한다. Il2Cpp 배열과 서브메시 번호를 받는
        /// SetTriangles 오버로드(인수 2~4개)를 찾아 부르고, 없거나 실패하면
        /// sub==0일 때만 mesh.triangles에 넣는다.</summary>
        public static void SetSubmeshTriangles(Mesh m, int[] tris, int sub)
        {
            // Built once and used by both the reflected call and the fallback.
            var arr = new Il2CppStructArray<int>(tris);
            MethodInfo mi = null;
            // Tries two, three, then four parameters and stops at the first overload whose first
            // parameter is an Il2Cpp struct array and whose second is int.
            for (int n = 2; n <= 4 && mi == null; n++)
                mi = FindMethod(typeof(Mesh), "SetTriangles", n,
                    ps => ps[0].ParameterType.Name.StartsWith("Il2CppStructArray") && ps[1].ParameterType == typeof(int), "arr");

            if (mi != null)
            {
                var ps = mi.GetParameters();
                var args = new object[ps.Length];
                // The first two slots are always the index array and the submesh number.
                args[0] = arr; args[1] = sub;
                for (int i = 2; i < ps.Length; i++)
                    args[i] = ps[i].ParameterType == typeof(bool) ? (object)true : 0; // 나머지 인수: bool은 true, 그 밖은 0
                // Returns on success. On an exception it falls through to the managed fallback.
                try { mi.Invoke(m, args); return; }
                catch (Exception e) { WarnOnce("SetTriangles", e); }
            }
            // SetTriangles 없음/실패 → 관리형 triangles 설정자
            if (sub == 0) m.triangles = arr;
        }

        /// <summary>−1/0/1 = 모름/읽기 불가/가능.</summary>
        public static int IsReadable(Mesh m) => Get(m, "isReadable") is bool b ? (b ? 1 : 0) : -1;

        /// <summary>
        /// A missing property, a failed read or a result of another type all yield null.
        /// </summary>
        public static Vector4[] GetTangents(Mesh m) => Get(m, "tangents") is Il2CppStructArray<Vector4> a ? (Vector4[])a : null;
        public static Vector2[] GetUv2(Mesh m) => Get(m, "uv2") is Il2CppStructArray<Vector2> a ? (Vector2[])a : null;
        public static Color[] GetColors(Mesh m) => Get(m, "colors") is Il2CppStructArray<Color> a ? (Color[])a : null;

        /// <summary>서브메시 하나의 인덱스. GetTriangles(int)가 없거나 실패하면
        /// sub==0일 때만 mesh.triangles로 대신한다.</summary>
        public static int[] GetTriangles(Mesh m, int sub)
        {
            // The "int" tag keeps this filtered lookup apart from an unfiltered GetTriangles/1
            // entry.
            var mi = FindMethod(typeof(Mesh), "GetTriangles", 1, ps => ps[0].ParameterType == typeof(int), "int");
            if (mi != null)
            {
                try
                {
                    var r = mi.Invoke(m, new object[] { sub });
                    // A result that is not an int array falls through to the fallback below.
                    if (r is Il2CppStructArray<int> a) return a;
                }
                catch (Exception e) { WarnOnce("GetTriangles", e); }
            }
            // Only submesh 0 can use the whole-mesh triangles. Any other submesh returns null.
            if (sub == 0) return (int[])m.triangles;
            return null;
        }

        /// <summary>
        /// Topology holds the numeric value of the descriptor's enum.
        /// </summary>
        public struct SubMeshInfo
        {
            public int IndexStart, IndexCount, BaseVertex, FirstVertex, VertexCount, Topology;
        }

        /// <summary>Mesh.GetSubMesh(i)에서 인덱스·버텍스 범위와 토폴로지를 읽는다. 실패하면 false.</summary>
        public static bool TryGetSubMesh(Mesh m, int i, out SubMeshInfo info)
        {
            // If any member read fails, info may be partly filled, so callers should ignore it
            // when the result is false.
            info = default;
            var mi = FindMethod(typeof(Mesh), "GetSubMesh", 1);
            if (mi == null) return false;
            try
            {
                var r = mi.Invoke(m, new object[] { i });
                // ReadIntMember throws MissingMemberException for an absent member, and the catch
                // below turns that into false.
                info.IndexStart = ReadIntMember(r, "indexStart");
                info.IndexCount = ReadIntMember(r, "indexCount");
                info.BaseVertex = ReadIntMember(r, "baseVertex");
                info.FirstVertex = ReadIntMember(r, "firstVertex");
                info.VertexCount = ReadIntMember(r, "vertexCount");
                info.Topology = ReadIntMember(r, "topology");
                return true;
            }
            catch (Exception e) { WarnOnce("GetSubMesh", e); return false; }
        }

        /// <summary>서브메시 하나의 인덱스 개수. 못 읽으면 -1.</summary>
        public static long GetIndexCount(Mesh m, int sub)
        {
            // The result is widened to long. -1 means the method is absent or the call failed.
            var mi = FindMethod(typeof(Mesh), "GetIndexCount", 1, ps => ps[0].ParameterType == typeof(int), "int");
            if (mi == null) return -1;
            try { return Convert.ToInt64(mi.Invoke(m, new object[] { sub })); }
            catch (Exception e) { WarnOnce("GetIndexCount", e); return -1; }
        }

        // ---- 버텍스 디스크립터 ---------------------------------------------
        static object CallAttr(Mesh m, string name, int attr)
        {
            // The attribute code is converted to the method's parameter enum type. Null means
            // absent or failed.
            var mi = FindMethod(typeof(Mesh), name, 1);
            if (mi == null) return null;
            try { return mi.Invoke(m, new object[] { EnumValue(mi.GetParameters()[0].ParameterType, attr) }); }
            catch (Exception e) { WarnOnce(name, e); return null; }
        }

        public static bool TryGetAttribute(Mesh m, int attr, out int stream, out int offset, out int format, out int dim)
        {
            stream = offset = format = dim = 0;
            // A missing HasVertexAttribute counts the same as a false answer.
            if (CallAttr(m, "HasVertexAttribute", attr) is not bool has || !has) return false;
            var s = CallAttr(m, "GetVertexAttributeStream", attr);
            var o = CallAttr(m, "GetVertexAttributeOffset", attr);
            var f = CallAttr(m, "GetVertexAttributeFormat", attr);
            var d = CallAttr(m, "GetVertexAttributeDimension", attr);
            if (s == null || o == null || f == null || d == null) return false;
            stream = Convert.ToInt32(s); offset = Convert.ToInt32(o);
            format = Convert.ToInt32(f); dim = Convert.ToInt32(d);
            // A negative offset is treated as the attribute being absent.
            return offset >= 0;
        }

        public static int GetVertexBufferStride(Mesh m, int stream)
        {
            // 0 means unavailable. A failure here is not logged.
            var mi = FindMethod(typeof(Mesh), "GetVertexBufferStride", 1);
            if (mi == null) return 0;
            try { return Convert.ToInt32(mi.Invoke(m, new object[] { stream })); }
            catch { return 0; }
        }

        public static bool IndexIs32Bit(Mesh m)
        {
            // 1 is the 32-bit format (see SetIndexFormat32). A missing or unreadable property is
            // treated as 16-bit.
            var f = Get(m, "indexFormat");
            return f != null && Convert.ToInt32(f) == 1;
        }

        // ---- GPU 읽기 -------------------------------------------------------
        /// <summary>버텍스 스트림 stream의 GPU 버퍼에서 byteOffset부터 byteCount 바이트를 읽는다.
        /// 읽지 못하면 null이고, 이유는 LastError에 남는다.</summary>
        public static byte[] ReadVertexBytes(Mesh m, int stream, int byteOffset, int byteCount)
        {
            // The stream index is passed as the only argument.
            var gb = GetBuffer(m, "GetVertexBufferImpl", "GetVertexBuffer", new object[] { stream });
            return ReadBuffer(gb, byteOffset, byteCount);
        }

        static byte[] ReadBuffer(object gb, int byteOffset, int byteCount)
        {
            // Both guards return before the try block, so the finally clause only ever sees a
            // non-null buffer.
            if (gb == null) { LastError = "버퍼를 받지 못함(null)"; return null; }
            if (byteCount <= 0) { LastError = "읽을 크기 0"; return null; }
            LastError = null;
            try
            {
                // Prefers a five-argument InternalGetData whose first parameter type is named
                // Array and whose fifth is int.
                var mi = FindMethod(gb.GetType(), "InternalGetData", 5, ps => ps[0].ParameterType.Name == "Array" && ps[4].ParameterType == typeof(int), "arr5");
                // Native byte storage is allocated first, then wrapped by pointer through the
                // parameter type's constructor, so the call writes directly into data.
                var data = new Il2CppStructArray<byte>(byteCount);
                if (mi != null)
                {
                    var arr = Activator.CreateInstance(mi.GetParameters()[0].ParameterType, data.Pointer);
                    mi.Invoke(gb, new object[] { arr, 0, byteOffset, byteCount, 1 });
                }
                else
                {
                    // Falls back to a four-argument GetData with the same Array wrapping.
                    var gd = FindMethod(gb.GetType(), "GetData", 4, ps => ps[0].ParameterType.Name == "Array" && ps[1].ParameterType == typeof(int), "arr");
                    if (gd == null) { WarnOnce("GraphicsBuffer 읽기 함수 없음"); return null; }
                    var arr = Activator.CreateInstance(gd.GetParameters()[0].ParameterType, data.Pointer);
                    gd.Invoke(gb, new object[] { arr, 0, byteOffset, byteCount });
                }
                // The Il2Cpp array converts implicitly to the managed byte[] return type.
                return data;
            }
            catch (Exception e)
            {
                LastError = (e.InnerException ?? e).Message;
                WarnOnce("GPU 버퍼 읽기", e);
                return null;
            }
            finally
            {
                // The buffer is disposed whether or not the read succeeded; errors during disposal
                // are ignored.
                try { FindMethod(gb.GetType(), "Dispose", 0)?.Invoke(gb, null); } catch { }
            }
        }

        static object GetBuffer(Mesh m, string implName, string wrapperName, object[] args)
        {
            // Null args means the zero-argument overloads are looked up.
            var n = args?.Length ?? 0;
            // The Impl name is tried before the wrapper name.
            var mi = FindMethod(typeof(Mesh), implName, n) ?? FindMethod(typeof(Mesh), wrapperName, n);
            if (mi == null) { LastError = wrapperName + " 없음"; WarnOnce(wrapperName); return null; }
            try { return mi.Invoke(m, args); }
            catch (Exception e) { LastError = mi.Name + ": " + (e.InnerException ?? e).Message; WarnOnce(mi.Name, e); return null; }
        }

        /// <summary>
        /// indexStart and count are in indices, not bytes. For 16-bit indices with indexStart 300
        /// and count 6, the read covers byte offset 600 and 12 bytes.
        /// </summary>
        public static int[] ReadIndices(Mesh m, int indexStart, int count)
        {
            if (count <= 0) return null;
            bool b32 = IndexIs32Bit(m);
            int size = b32 ? 4 : 2;
            var gb = GetBuffer(m, "GetIndexBufferImpl", "GetIndexBuffer", null);
            var data = ReadBuffer(gb, indexStart * size, count * size);
            if (data == null) return null;
            var idx = new int[count];
            for (int i = 0; i < count; i++)
                idx[i] = b32 ? BitConverter.ToInt32(data, i * 4) : BitConverter.ToUInt16(data, i * 2);
            return idx;
        }

        /// <summary>
        /// Renderer property names meant for CopyProperties. Names missing on a given type are
        /// skipped there.
        /// </summary>
        public static readonly string[] RendererProps =
        {
            "shadowCastingMode", "receiveShadows", "lightmapIndex", "lightmapScaleOffset",
            "realtimeLightmapIndex", "realtimeLightmapScaleOffset", "lightProbeUsage", "reflectionProbeUsage",
            "renderingLayerMask", "probeAnchor", "allowOcclusionWhenDynamic", "staticShadowCaster",
        };
    }
}
