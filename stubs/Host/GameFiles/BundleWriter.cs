// Stand-in for the game's shipped asset bundle files (UnityFS, Unity 2021.3) — writes them so the example and tests have a game file on disk.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace StandIn;

/// <summary>One Mesh object to lay into a bundle.</summary>
public sealed class GameMesh
{
    public string Name;
    public Vector3[] Positions, Normals;   // Normals optional
    public Vector4[] Tangents;             // optional
    public Vector2[] Uvs;                  // optional
    public int[][] SubMeshes;              // triangle index list per submesh
    public bool Index32;                   // 32-bit index buffer (else 16-bit)
    public bool Compact;                   // normals/tangents SNorm8x4, UVs Float16x2 (else Float32)
}

public static class BundleWriter
{
    const string Engine = "2021.3.16f1";

    /// <summary>Writes a UnityFS bundle: one serialized file (version 22) with the meshes, vertex data inline or in a .resS entry; blocks stored or LZ4.</summary>
    public static void Write(string path, GameMesh[] meshes, bool lz4 = true, bool typeTrees = true, bool resS = false, int blockSize = 1 << 17)
        => File.WriteAllBytes(path, Build(meshes, lz4, typeTrees, resS, blockSize));

    public static byte[] Build(GameMesh[] meshes, bool lz4 = true, bool typeTrees = true, bool resS = false, int blockSize = 1 << 17)
    {
        string cab = "CAB-" + Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(string.Join("|", meshes.Select(m => m.Name)))));
        var res = new MemoryStream();
        var objs = meshes.Select(m => MeshObject(m, resS ? res : null, cab)).ToList();
        var entries = new List<(string name, byte[] data, uint flags)> { (cab, SerializedFile(objs, typeTrees), 4) };
        if (resS) entries.Add((cab + ".resS", res.ToArray(), 0));
        return Bundle(entries, lz4, blockSize);
    }

    // ── Mesh object, in the order of the engine's Mesh type tree (2021.3) ──
    static byte[] MeshObject(GameMesh m, MemoryStream res, string cab)
    {
        int n = m.Positions.Length;
        var chans = new List<(int ch, int fmt, int dim, Func<int, float[]> get)> { (0, 0, 3, i => [m.Positions[i].x, m.Positions[i].y, m.Positions[i].z]) };
        if (m.Normals != null) chans.Add((1, m.Compact ? 3 : 0, m.Compact ? 4 : 3, i => [m.Normals[i].x, m.Normals[i].y, m.Normals[i].z, 0]));
        if (m.Tangents != null) chans.Add((2, m.Compact ? 3 : 0, 4, i => [m.Tangents[i].x, m.Tangents[i].y, m.Tangents[i].z, m.Tangents[i].w]));
        if (m.Uvs != null) chans.Add((4, m.Compact ? 1 : 0, 2, i => [m.Uvs[i].x, m.Uvs[i].y]));
        var chanInfo = new byte[14 * 4]; // stream, offset, format, dimension for each of the 14 shader channels
        int stride = 0;
        foreach (var c in chans)
        {
            chanInfo[c.ch * 4 + 1] = (byte)stride; chanInfo[c.ch * 4 + 2] = (byte)c.fmt; chanInfo[c.ch * 4 + 3] = (byte)c.dim;
            stride += c.dim * (c.fmt == 0 ? 4 : c.fmt == 1 ? 2 : 1);
        }
        var vb = new MemoryStream(); var vw = new BinaryWriter(vb);
        for (int i = 0; i < n; i++)
            foreach (var c in chans)
            {
                var f = c.get(i);
                for (int k = 0; k < c.dim; k++)
                    if (c.fmt == 0) vw.Write(f[k]);
                    else if (c.fmt == 1) vw.Write((Half)f[k]);
                    else vw.Write((sbyte)MathF.Round(Math.Clamp(f[k], -1f, 1f) * 127f));
            }

        var ib = new MemoryStream(); var iw = new BinaryWriter(ib);
        var ms = new MemoryStream(); var w = new BinaryWriter(ms);
        Str(w, m.Name);
        w.Write(m.SubMeshes.Length);
        foreach (var tri in m.SubMeshes)
        {
            w.Write((uint)ib.Length); w.Write(tri.Length); w.Write(0); w.Write(0); // firstByte, indexCount, topology, baseVertex
            foreach (int ix in tri) if (m.Index32) iw.Write(ix); else iw.Write((ushort)ix);
            int lo = tri.Length > 0 ? tri.Min() : 0, hi = tri.Length > 0 ? tri.Max() : -1;
            w.Write(lo); w.Write(hi - lo + 1);
            Aabb(w, tri.Where(ix => ix >= 0 && ix < n).Select(ix => m.Positions[ix]));
        }
        // Skinning and blend-shape arrays are always written empty, and topology is written as 0
        // (triangles) for every submesh. The bundles this writes therefore hold only static
        // triangle meshes, a subset of what the engine's Mesh can store.
        for (int k = 0; k < 9; k++) w.Write(0); // blend shapes (4 arrays), bind poses, bone hashes, root bone, bone AABBs, bone weights
        w.Write(0);                              // compression, readable, keep vertices, keep indices
        w.Write(m.Index32 ? 1 : 0);
        w.Write((int)ib.Length); w.Write(ib.ToArray()); Align(w, 4);
        w.Write(n); w.Write(14); w.Write(chanInfo);
        if (res == null) { w.Write((int)vb.Length); w.Write(vb.ToArray()); Align(w, 4); }
        else w.Write(0);
        // Every compressed-mesh field is empty and the compression byte is 0, so vertices are
        // never stored with the engine's mesh compression, which real game meshes may use.
        foreach (bool ranged in new[] { true, true, true, true, false, false, false, true, false, false })
        {   // empty compressed-mesh bit vectors: items, [range, start], data, bit size (+pad)
            w.Write(0); if (ranged) { w.Write(0f); w.Write(0f); }
            w.Write(0); w.Write(0);
        }
        w.Write(0);                              // uv info
        Aabb(w, m.Positions);
        w.Write(0); w.Write(0); w.Write(0);      // usage flags, baked convex / triangle collision meshes
        w.Write(1f); w.Write(1f);                // mesh metrics
        if (res == null) { w.Write(0UL); w.Write(0); Str(w, ""); }
        else
        {
            res.SetLength((res.Length + 15) & ~15L); res.Position = res.Length;
            w.Write((ulong)res.Length); w.Write((int)vb.Length); Str(w, $"archive:/{cab}/{cab}.resS");
            vb.WriteTo(res);
        }
        return ms.ToArray();
    }

    static void Aabb(BinaryWriter w, IEnumerable<Vector3> pts)
    {
        Vector3 lo = default, hi = default; bool any = false;
        foreach (var p in pts) { lo = any ? Vector3.Min(lo, p) : p; hi = any ? Vector3.Max(hi, p) : p; any = true; }
        var c = (lo + hi) * 0.5f; var e = (hi - lo) * 0.5f;
        w.Write(c.x); w.Write(c.y); w.Write(c.z); w.Write(e.x); w.Write(e.y); w.Write(e.z);
    }

    // ── Serialized file, version 22, little-endian after the big-endian header ──
    static byte[] SerializedFile(List<byte[]> objs, bool typeTrees)
    {
        const int header = 48;
        var meta = new MemoryStream(); var w = new BinaryWriter(meta);
        CStr(w, Engine); w.Write(19); w.Write(typeTrees);          // version, platform (Win64), type trees
        w.Write(1); w.Write(43); w.Write(false); w.Write((short)-1); w.Write(new byte[16]); // one type: Mesh
        if (typeTrees) { TypeTree(w); w.Write(0); }                 // + no dependencies
        w.Write(objs.Count);
        long at = 0;
        for (int i = 0; i < objs.Count; i++)
        {
            Align(w, 4);
            w.Write(unchecked((long)0x9E3779B97F4A7C15UL * (i + 1))); w.Write(at); w.Write(objs[i].Length); w.Write(0);
            at = (at + objs[i].Length + 7) & ~7L;
        }
        w.Write(0); w.Write(0); w.Write(0); CStr(w, "");           // script types, externals, ref types, user info
        long dataOffset = (header + meta.Length + 15) & ~15L;
        var f = new MemoryStream();
        BE(f, 0, 8); BE(f, 22, 4); BE(f, 0, 4); BE(f, 0, 4);         // legacy sizes, version, legacy offset, little-endian + reserved
        BE(f, meta.Length, 4); BE(f, dataOffset + at, 8); BE(f, dataOffset, 8); BE(f, 0, 8);
        meta.WriteTo(f);
        foreach (var o in objs) { f.SetLength(f.Position = (f.Length + 7) & ~7L); if (f.Length < dataOffset) f.SetLength(f.Position = dataOffset); f.Write(o); }
        return f.ToArray();
    }

    /// <summary>The engine's Mesh type tree blob. The rows are the engine's own table, which the mod carries (UnityTypeData); read from there, not copied.</summary>
    static void TypeTree(BinaryWriter w)
    {
        var t = Type.GetType("MapDestruction.Assets.UnityTypeData, MapDestruction", true);
        T Get<T>(string name) => (T)t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var rows = Get<(int, string, string, int, int)[]>("Mesh2021");
        var common = Get<(int, string)[]>("CommonStrings").ToDictionary(c => c.Item2, c => c.Item1);
        var local = new MemoryStream(); var offs = new Dictionary<string, uint>();
        uint Off(string s)
        {
            if (common.TryGetValue(s, out int c)) return 0x80000000u | (uint)c;
            if (!offs.TryGetValue(s, out var o)) { offs[s] = o = (uint)local.Length; local.Write(Encoding.UTF8.GetBytes(s + "\0")); }
            return o;
        }
        var nodes = new MemoryStream(); var nw = new BinaryWriter(nodes);
        for (int i = 0; i < rows.Length; i++)
        {
            var (level, type, name, size, flags) = rows[i];
            nw.Write((short)1); nw.Write((byte)level); nw.Write((byte)(type == "Array" ? 1 : 0));
            nw.Write(Off(type)); nw.Write(Off(name)); nw.Write(size); nw.Write(i); nw.Write(flags); nw.Write(0L);
        }
        w.Write(rows.Length); w.Write((int)local.Length); nodes.WriteTo(w.BaseStream); local.WriteTo(w.BaseStream);
    }

    // ── UnityFS container ──
    static byte[] Bundle(List<(string name, byte[] data, uint flags)> entries, bool lz4, int blockSize)
    {
        var volume = new MemoryStream();
        var info = new MemoryStream();
        var blocks = new List<byte[]>();
        var nodes = new MemoryStream();
        foreach (var e in entries)
        {
            BE(nodes, volume.Length, 8); BE(nodes, e.data.Length, 8); BE(nodes, e.flags, 4); nodes.Write(Encoding.UTF8.GetBytes(e.name + "\0"));
            volume.Write(e.data);
        }
        byte[] all = volume.ToArray();
        info.Write(new byte[16]);                                   // data hash
        BE(info, (all.Length + blockSize - 1) / blockSize, 4);
        for (int p = 0; p < all.Length; p += blockSize)
        {
            var chunk = all[p..Math.Min(all.Length, p + blockSize)];
            var stored = lz4 ? Lz4(chunk) : chunk;
            // Codec 3 is the value Unity writes for LZ4HC. These blocks come from the greedy
            // compressor below rather than a high-compression one, but the LZ4 block format is the
            // same, so readers decode both alike; only the ratio is worse.
            BE(info, chunk.Length, 4); BE(info, stored.Length, 4); BE(info, lz4 ? 3 : 0, 2);
            blocks.Add(stored);
        }
        BE(info, entries.Count, 4); nodes.WriteTo(info);
        byte[] rawInfo = info.ToArray(), cInfo = lz4 ? Lz4(rawInfo) : rawInfo;

        var f = new MemoryStream();
        f.Write(Encoding.ASCII.GetBytes("UnityFS\0")); BE(f, 7, 4);
        f.Write(Encoding.ASCII.GetBytes("5.x.x\0" + Engine + "\0"));
        long sizeAt = f.Position; BE(f, 0, 8);
        BE(f, cInfo.Length, 4); BE(f, rawInfo.Length, 4); BE(f, (lz4 ? 3 : 0) | 0x40 | 0x200, 4); // info codec, combined, padded
        f.SetLength(f.Position = (f.Length + 15) & ~15L);
        f.Write(cInfo);
        f.SetLength(f.Position = (f.Length + 15) & ~15L);
        foreach (var b in blocks) f.Write(b);
        long total = f.Length; f.Position = sizeAt; BE(f, total, 8);
        return f.ToArray();
    }

    /// <summary>LZ4 block compressor: greedy, one hash slot per 4-byte sequence; the last 5 bytes stay literal.</summary>
    public static byte[] Lz4(byte[] src)
    {
        var o = new MemoryStream();
        var head = new int[1 << 12]; Array.Fill(head, -1);
        int n = src.Length, i = 0, anchor = 0;
        void Len(int v) { for (; v >= 255; v -= 255) o.WriteByte(255); o.WriteByte((byte)v); }
        void Seq(int lit, int off, int ml)
        {
            o.WriteByte((byte)((Math.Min(lit, 15) << 4) | (off == 0 ? 0 : Math.Min(ml - 4, 15))));
            if (lit >= 15) Len(lit - 15);
            o.Write(src, anchor, lit);
            if (off == 0) return;
            o.WriteByte((byte)off); o.WriteByte((byte)(off >> 8));
            if (ml - 4 >= 15) Len(ml - 19);
        }
        while (i + 12 <= n)
        {
            uint q = BitConverter.ToUInt32(src, i);
            int h = (int)((q * 2654435761u) >> 20), c = head[h];
            head[h] = i;
            if (c >= 0 && i - c <= 65535 && BitConverter.ToUInt32(src, c) == q)
            {
                int len = 4;
                while (i + len < n - 5 && src[c + len] == src[i + len]) len++;
                Seq(i - anchor, i - c, len);
                i += len; anchor = i;
            }
            else i++;
        }
        Seq(n - anchor, 0, 0);
        return o.ToArray();
    }

    static void Align(BinaryWriter w, int a) { while (w.BaseStream.Position % a != 0) w.Write((byte)0); }
    static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); Align(w, 4); }
    static void CStr(BinaryWriter w, string s) => w.Write(Encoding.UTF8.GetBytes(s + "\0"));
    static void BE(Stream s, long v, int bytes) { for (int k = bytes - 1; k >= 0; k--) s.WriteByte((byte)(v >> (8 * k))); }
}
