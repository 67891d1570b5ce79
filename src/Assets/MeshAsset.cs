/*
 * Reads Mesh objects from a parsed serialized file by walking the top-level fields of each
 * object's type tree in stream order, reading the needed ones and skipping the rest so the shared
 * reader stays in step. ReadSummary stops after the bounding box for a cheap probe. Decode gathers
 * the fields, loads vertex bytes from m_DataSize or from a resource entry in the bundle, splits
 * them into per-stream rows to decode each attribute channel, and rebuilds per-submesh triangle
 * lists from the index buffer. For unsupported or inconsistent meshes, Decode returns null with a
 * reason in why rather than throwing.
 */
using System;
using System.Collections.Generic;
using MapDestruction.Util;

namespace MapDestruction.Assets
{
    /// <summary>
    /// Probe result; fields stay at their defaults when the tree lacks their entries or when
    /// reading stops early.
    /// </summary>
    internal sealed class MeshSummary
    {
        public string Name;
        public int VertexCount;
        public int SubMeshCount;
        public int IndexCount; // 모든 서브메시 indexCount 합(=삼각형 점 수)
        public V3 Center, Extent;
        public long PathId;
        public string Cab;
    }

    /// <summary>
    /// A fully decoded mesh; every attribute array except Pos stays null when its channel is
    /// missing or has too few components.
    /// </summary>
    internal sealed class DecodedMesh
    {
        public string Name;
        public V3[] Pos;
        public V3[] Nrm;
        public V4[] Tan;
        public V2[] Uv0, Uv1;
        public C4[] Col;
        /// <summary>서브메시별 (정점 인덱스 3개씩) 삼각형 목록.</summary>
        public int[][] SubTris;
        public V3 Center, Extent;
    }

    /// <summary>
    /// Mesh(버전 2021.3)의 형식 트리를 따라 필드를 읽고, 버텍스 버퍼에서
    /// 위치·법선·탄젠트·색·UV를 풀고 서브메시별 삼각형 인덱스를 복원한다.
    /// 형식 트리가 없는 번들에서는 내장 표로 폴백한다.
    /// </summary>
    internal static class MeshAsset
    {
        private static TypeNode _fallback;
        /// <summary>
        /// Built on first use from the built-in field list, then reused for every object that has
        /// no tree of its own.
        /// </summary>
        private static TypeNode Fallback => _fallback ?? (_fallback = TypeNode.FromList(UnityTypeData.Mesh2021));
        private static TypeNode TreeOf(SerializedFile.ObjInfo o) => o.Tree ?? Fallback;

        /// <summary>프로브용 — 정점 데이터를 풀지 않고 읽을 수 있는 만큼만 읽는다(필드 누락 허용).</summary>
        public static MeshSummary ReadSummary(SerializedFile sf, SerializedFile.ObjInfo o)
        {
            // The reader is shared by the whole file, so each call first seeks to the object's
            // start.
            var r = sf.Reader; r.Position = o.Start;
            var tree = TreeOf(o);
            var s = new MeshSummary { PathId = o.PathId, Cab = sf.Name };
            foreach (var f in tree.Children)
            {
                switch (f.Name)
                {
                    case "m_Name":
                        s.Name = TypeTreeReader.Read(f, r) as string; break;
                    case "m_SubMeshes":
                        {
                            var subs = TypeTreeReader.Read(f, r) as List<object>;
                            // A missing or unreadable submesh list leaves both counts at 0.
                            s.SubMeshCount = subs?.Count ?? 0;
                            if (subs != null)
                                foreach (var sm in subs)
                                    s.IndexCount += (int)TypeTreeReader.L(TypeTreeReader.Get(sm, "indexCount"));
                            break;
                        }
                    case "m_VertexData":
                        { // 정점 개수만 훑고 정렬을 지킨다 — 버퍼를 만들지 않는다.
                            foreach (var c in f.Children)
                            {
                                // Sub-fields are walked one by one instead of reading the whole
                                // struct, so the vertex byte array is skipped rather than built.
                                if (c.Name == "m_VertexCount") s.VertexCount = (int)TypeTreeReader.L(TypeTreeReader.Read(c, r));
                                else TypeTreeReader.Skip(c, r);
                            }
                            // Alignment after the struct is applied here because the walk above
                            // did not read f as a whole.
                            if (f.Aligned) r.Align(4);
                            break;
                        }
                    case "m_LocalAABB":
                        {
                            var aabb = TypeTreeReader.Read(f, r);
                            s.Center = V3Of(TypeTreeReader.Get(aabb, "m_Center"));
                            s.Extent = V3Of(TypeTreeReader.Get(aabb, "m_Extent"));
                            return s; // 필요한 앞부분만 — 뒤는 일부러 읽지 않는다
                        }
                    default:
                        TypeTreeReader.Skip(f, r); break;
                }
            }
            return s;
        }

        public static DecodedMesh Decode(BundleFile bundle, SerializedFile sf, SerializedFile.ObjInfo o, out string why)
        {
            why = null;
            var r = sf.Reader; r.Position = o.Start;
            var tree = TreeOf(o);

            // ── 1) 필드 읽기 ──
            var fields = new Dictionary<string, object>();
            // Every field must be read or skipped in order, since each field's position depends on
            // the sizes of all fields before it.
            foreach (var f in tree.Children)
            {
                switch (f.Name)
                {
                    case "m_Name": case "m_SubMeshes": case "m_LocalAABB": case "m_IndexFormat":
                    case "m_IndexBuffer": case "m_VertexData": case "m_StreamData":
                    case "m_MeshCompression": case "m_Use16BitIndices":
                        fields[f.Name] = TypeTreeReader.Read(f, r); break;
                    default: TypeTreeReader.Skip(f, r); break;
                }
            }
            var d = new DecodedMesh { Name = fields.TryGetValue("m_Name", out var nm) ? nm as string : "?" };
            // Any nonzero compression value returns null before vertex data is touched.
            if (fields.TryGetValue("m_MeshCompression", out var mc) && TypeTreeReader.L(mc) != 0)
            { why = "압축된 메시(미지원)"; return null; }
            var aabb = fields.GetValueOrDefault("m_LocalAABB");
            d.Center = V3Of(TypeTreeReader.Get(aabb, "m_Center"));
            d.Extent = V3Of(TypeTreeReader.Get(aabb, "m_Extent"));

            var vd = fields.GetValueOrDefault("m_VertexData");
            int vcount = (int)TypeTreeReader.L(TypeTreeReader.Get(vd, "m_VertexCount"));
            var channels = TypeTreeReader.Get(vd, "m_Channels") as List<object>;
            var data = TypeTreeReader.Get(vd, "m_DataSize") as byte[];
            // Requires a positive vertex count and at least one channel entry.
            if (vcount <= 0 || channels == null || channels.Count == 0) { why = "정점 없음"; return null; }
            // 스트림 데이터 — 버퍼가 번들 안 리소스 파일(.resS)에 있고 m_DataSize는 비어 있다.
            if (data == null || data.Length == 0)
            {
                var sd = fields.GetValueOrDefault("m_StreamData");
                long soff = TypeTreeReader.L(TypeTreeReader.Get(sd, "offset"));
                long ssize = TypeTreeReader.L(TypeTreeReader.Get(sd, "size"));
                string spath = TypeTreeReader.Get(sd, "path") as string;
                if (ssize <= 0 || string.IsNullOrEmpty(spath)) { why = "정점 데이터 없음"; return null; }
                // Only the last path segment is kept for lookup, so "a/b/c.resS" searches the
                // bundle for "c.resS".
                string file = spath.Substring(spath.LastIndexOf('/') + 1);
                var e = bundle?.Find(file);
                if (e == null) { why = "리소스 파일 없음: " + file; return null; }
                data = new byte[ssize];
                // Copies ssize bytes starting at soff inside that bundle entry.
                bundle.Read(e, soff, data, 0, (int)ssize);
            }

            // ── 2) 채널 디코드 ──
            // 채널(stream, offset, format, dimension). 스트림별 행 길이는 dimension>0 채널의 합.
            int nch = channels.Count;
            var cs = new (int stream, int offset, int format, int dim)[nch];
            int maxStream = 0;
            for (int i = 0; i < nch; i++)
            {
                var c = channels[i];
                // The low 4 bits of dimension are used as the component count.
                cs[i] = ((int)TypeTreeReader.L(TypeTreeReader.Get(c, "stream")),
                         (int)TypeTreeReader.L(TypeTreeReader.Get(c, "offset")),
                         (int)TypeTreeReader.L(TypeTreeReader.Get(c, "format")),
                         (int)TypeTreeReader.L(TypeTreeReader.Get(c, "dimension")) & 0xF);
                // Channels with dimension 0 are unused and are ignored for both the stream count
                // and the stride.
                if (cs[i].dim > 0 && cs[i].stream > maxStream) maxStream = cs[i].stream;
            }
            var streamStart = new long[maxStream + 1];
            var streamStride = new int[maxStream + 1];
            for (int s = 0; s <= maxStream; s++)
                for (int i = 0; i < nch; i++)
                    if (cs[i].stream == s && cs[i].dim > 0) streamStride[s] += cs[i].dim * FormatSize(cs[i].format);
            long acc = 0;
            // Streams follow one another, each start rounded up to 16 bytes; 3 vertices × 12 bytes
            // end at 36, so the next stream starts at 48.
            for (int s = 0; s <= maxStream; s++) { streamStart[s] = acc; acc += (long)vcount * streamStride[s]; acc = (acc + 15) & ~15L; }

            // Decodes one channel into a flat float array of vcount × dim components. Returns null
            // for an out-of-range index, a zero dimension, an unknown format, or data that ends
            // before a vertex's components.
            float[] ReadChannel(int ci, out int dim)
            {
                dim = 0;
                if (ci >= nch) return null;
                var (stream, offset, format, channelDim) = cs[ci];
                if (channelDim == 0) return null;
                dim = channelDim;
                int compSize = FormatSize(format);
                if (compSize <= 0) return null;
                var outv = new float[vcount * channelDim];
                long baseOff = streamStart[stream] + offset;
                int stride = streamStride[stream];
                for (int v = 0; v < vcount; v++)
                {
                    long p = baseOff + (long)v * stride;
                    // A single vertex that runs past the data discards the whole channel.
                    if (p + channelDim * compSize > data.Length) return null;
                    for (int k = 0; k < channelDim; k++)
                        outv[v * channelDim + k] = ReadComp(data, (int)(p + k * compSize), format);
                }
                return outv;
            }

            // 채널 순서: 0 정점, 1 법선, 2 탄젠트, 3 색, 4 UV0, 5 UV1.
            var fp = ReadChannel(UnityApi.AttrPosition, out int pd);
            // Position is the only required attribute and needs at least three components; every
            // other attribute is optional.
            if (fp == null || pd < 3) { why = "위치 채널 없음"; return null; }
            d.Pos = new V3[vcount];
            for (int i = 0; i < vcount; i++) d.Pos[i] = new V3(fp[i * pd], fp[i * pd + 1], fp[i * pd + 2]);
            var fn = ReadChannel(UnityApi.AttrNormal, out int nd);
            if (fn != null && nd >= 3) { d.Nrm = new V3[vcount]; for (int i = 0; i < vcount; i++) d.Nrm[i] = new V3(fn[i * nd], fn[i * nd + 1], fn[i * nd + 2]); }
            var ft = ReadChannel(UnityApi.AttrTangent, out int td);
            if (ft != null && td >= 4) { d.Tan = new V4[vcount]; for (int i = 0; i < vcount; i++) d.Tan[i] = new V4(ft[i * td], ft[i * td + 1], ft[i * td + 2], ft[i * td + 3]); }
            var fc = ReadChannel(UnityApi.AttrColor, out int cd);
            if (fc != null && cd >= 4) { d.Col = new C4[vcount]; for (int i = 0; i < vcount; i++) d.Col[i] = new C4(fc[i * cd], fc[i * cd + 1], fc[i * cd + 2], fc[i * cd + 3]); }
            var fu0 = ReadChannel(UnityApi.AttrTexCoord0, out int u0d);
            if (fu0 != null && u0d >= 2) { d.Uv0 = new V2[vcount]; for (int i = 0; i < vcount; i++) d.Uv0[i] = new V2(fu0[i * u0d], fu0[i * u0d + 1]); }
            var fu1 = ReadChannel(UnityApi.AttrTexCoord1, out int u1d);
            if (fu1 != null && u1d >= 2) { d.Uv1 = new V2[vcount]; for (int i = 0; i < vcount; i++) d.Uv1[i] = new V2(fu1[i * u1d], fu1[i * u1d + 1]); }

            // ── 3) 인덱스 ──
            byte[] ib = fields.TryGetValue("m_IndexBuffer", out var ibo) ? ibo as byte[] : null;
            bool i32 = fields.TryGetValue("m_IndexFormat", out var ixf) && TypeTreeReader.L(ixf) == 1;
            // m_IndexFormat 1 selects 32-bit indices, but when m_Use16BitIndices exists its value
            // decides instead, with 0 meaning 32-bit.
            if (fields.TryGetValue("m_Use16BitIndices", out var u16)) i32 = TypeTreeReader.L(u16) == 0;
            var subMeshes = fields.TryGetValue("m_SubMeshes", out var smo) ? smo as List<object> : null;
            if (ib == null || subMeshes == null) { why = "인덱스 없음"; return null; }
            int isz = i32 ? 4 : 2;
            // Counts whole indices only; leftover bytes that do not fill an index are ignored.
            int idxTotal = ib.Length / isz;
            d.SubTris = new int[subMeshes.Count][];
            int GetIdx(int k, int first, int baseV)
                => (i32 ? BitConverter.ToInt32(ib, (first + k) * 4) : BitConverter.ToUInt16(ib, (first + k) * 2)) + baseV;
            for (int s = 0; s < subMeshes.Count; s++)
            {
                var sm = subMeshes[s];
                // firstByte is converted to index units; 600 bytes with 16-bit indices start at
                // index 300.
                int first = (int)(TypeTreeReader.L(TypeTreeReader.Get(sm, "firstByte")) / isz);
                int count = (int)TypeTreeReader.L(TypeTreeReader.Get(sm, "indexCount"));
                int topo = (int)TypeTreeReader.L(TypeTreeReader.Get(sm, "topology")); // 0 삼각형, 2 사각형
                int baseV = (int)TypeTreeReader.L(TypeTreeReader.Get(sm, "baseVertex"));
                // The range is checked in index units against idxTotal, so GetIdx stays inside ib.
                if (first < 0 || count < 0 || first + count > idxTotal) { why = $"서브메시 {s} 인덱스 범위 이상"; return null; }
                List<int> tri;
                if (topo == 0)
                {
                    tri = new List<int>(count);
                    // Trailing indices that do not fill a whole triangle are dropped.
                    for (int k = 0; k + 2 < count; k += 3)
                    { tri.Add(GetIdx(k, first, baseV)); tri.Add(GetIdx(k + 1, first, baseV)); tri.Add(GetIdx(k + 2, first, baseV)); }
                }
                else if (topo == 2)
                {
                    tri = new List<int>(count / 2 * 3);
                    for (int k = 0; k + 3 < count; k += 4)
                    {
                        int a0 = GetIdx(k, first, baseV), a1 = GetIdx(k + 1, first, baseV), a2 = GetIdx(k + 2, first, baseV), a3 = GetIdx(k + 3, first, baseV);
                        // The quad a0 a1 a2 a3 is split along the a0–a2 diagonal into triangles a0
                        // a1 a2 and a0 a2 a3.
                        tri.Add(a0); tri.Add(a1); tri.Add(a2); tri.Add(a0); tri.Add(a2); tri.Add(a3);
                    }
                }
                else tri = new List<int>();
                // Any other topology yields an empty list; every produced index, after baseVertex,
                // must lie within the vertex count.
                foreach (int ix in tri) if (ix < 0 || ix >= vcount) { why = $"서브메시 {s} 정점 번호 범위 이상"; return null; }
                d.SubTris[s] = tri.ToArray();
            }
            return d;
        }

        private static V3 V3Of(object o) => new V3(TypeTreeReader.F(TypeTreeReader.Get(o, "x")), TypeTreeReader.F(TypeTreeReader.Get(o, "y")), TypeTreeReader.F(TypeTreeReader.Get(o, "z")));

        /// <summary>
        /// Bytes per component for each vertex format code; unknown codes give -1, which
        /// ReadChannel treats as no channel.
        /// </summary>
        internal static int FormatSize(int f)
        {
            switch (f)
            {
                case 0: return 4; // Float32
                case 1: return 2; // Float16
                case 2: case 3: return 1; // UNorm8/SNorm8
                case 4: case 5: return 2; // UNorm16/SNorm16
                case 6: case 7: return 1; // UInt8/SInt8
                case 8: case 9: return 2; // UInt16/SInt16
                case 10: case 11: return 4; // UInt32/SInt32
                default: return -1;
            }
        }

        /// <summary>
        /// Normalized formats map to 0..1 or -1..1, integer formats return the raw value, and
        /// unknown codes give 0.
        /// </summary>
        private static float ReadComp(byte[] d, int p, int f)
        {
            switch (f)
            {
                case 0: return BitConverter.ToSingle(d, p);
                case 1: return (float)BitConverter.ToHalf(d, p);
                case 2: return d[p] / 255f;
                // The most negative raw value divides to below -1 (-128/127 ≈ -1.008), so it is
                // clamped to -1.
                case 3: return Math.Max((sbyte)d[p] / 127f, -1f);
                case 4: return BitConverter.ToUInt16(d, p) / 65535f;
                case 5: return Math.Max(BitConverter.ToInt16(d, p) / 32767f, -1f);
                case 6: return d[p];
                case 7: return (sbyte)d[p];
                case 8: return BitConverter.ToUInt16(d, p);
                case 9: return BitConverter.ToInt16(d, p);
                case 10: return BitConverter.ToUInt32(d, p);
                case 11: return BitConverter.ToInt32(d, p);
                default: return 0;
            }
        }
    }
}
