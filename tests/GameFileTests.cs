/*
 * Builds asset bundles in memory with BundleWriter, reads them back through BundleFile,
 * SerializedFile and MeshAsset, and compares the decoded mesh with the GameMesh it came from. Open
 * writes the bytes to a temp file for BundleFile.Open, SerializedBytes pulls out the flagged
 * entry, and Read parses it and decodes one object. Other tests check that the LZ4 and LZMA
 * decoders reproduce a sample and that damaged input fails with a reason. The last test drives
 * BundleMeshLibrary through its background indexing, decode and cache states.
 */
using System.Runtime.CompilerServices;
using MapDestruction.Assets;
using MapDestruction.Util;
using StandIn;
using UnityEngine;
using Xunit;
using St = MapDestruction.Assets.BundleMeshLibrary.Status;

namespace MapDestruction.Tests;

/// Rules of the game-file readers (UnityFS bundle, serialized file, Mesh, LZ4/LZMA) and of BundleMeshLibrary.
public class GameFileTests
{
    // Random bytes (literals), a repeating phrase (matches) and a zero run (overlapping matches).
    static byte[] Sample()
    {
        // 6000 bytes made of two 3000-byte rounds, each with 1000 pseudo-random bytes from a
        // multiply-add step, 1000 bytes of a repeating 13-byte phrase and 1000 zeros.
        var b = new byte[6000]; uint s = 1; var t = "pillar brick "u8.ToArray();
        for (int i = 0; i < b.Length; i++)
        {
            s = s * 1103515245 + 12345; int r = i % 3000;
            b[i] = r < 1000 ? (byte)(s >> 24) : r < 2000 ? t[i % 13] : (byte)0;
        }
        return b;
    }

    /// <summary>
    /// CallerFilePath is filled in at compile time, so the data folder is found beside this source
    /// file whatever the working directory.
    /// </summary>
    static string Data(string n, [CallerFilePath] string f = "") => Path.Combine(Path.GetDirectoryName(f), "data", n);

    [Fact]
    public void Lz4AndLzmaBlocksDecodeToTheOriginalBytes()
    {
        var src = Sample();
        var c = BundleWriter.Lz4(src);
        var o = new byte[src.Length];
        // Under half the size shows that the encoder found the phrase and zero runs.
        Assert.True(c.Length < src.Length / 2);
        // Decode returns the number of bytes it wrote, which must fill the whole buffer.
        Assert.Equal(src.Length, Lz4.Decode(c, 0, c.Length, o, o.Length));
        Assert.Equal(src, o);
        // made once with python's lzma (FORMAT_ALONE, default and lc1/lp2/pb1), 8-byte length dropped as in bundle blocks
        foreach (var n in new[] { "sample.lzma", "sample-lc1lp2pb1.lzma" })
        {
            // A fresh buffer for each file, so bytes left by an earlier decode can't make a failed
            // decode pass.
            var z = File.ReadAllBytes(Data(n)); o = new byte[src.Length];
            Lzma.Decode(z, 0, z.Length, o, o.Length);
            Assert.Equal(src, o);
        }
    }

    // A box: 6 faces of 4 vertices, submesh 0 = 4 sides, submesh 1 = top and bottom; `pad` extra vertices come first.
    static GameMesh Box(string name, float x = 0, bool compact = false, bool index32 = false, int pad = 0)
    {
        var P = new List<Vector3>(); var N = new List<Vector3>(); var T = new List<Vector4>(); var U = new List<Vector2>();
        var subs = new[] { new List<int>(), new List<int>() };
        for (int i = 0; i < pad; i++) { P.Add(new Vector3(x, 0, 0)); N.Add(Vector3.up); T.Add(new Vector4(1, 0, 0, 1)); U.Add(default); }
        for (int f = 0; f < 6; f++)
        {
            // Faces come in pairs per axis d, with the sign alternating; d == 1 is the top and
            // bottom pair, which goes to submesh 1.
            int d = f / 2; float sg = f % 2 == 0 ? 1 : -1;
            Vector3 Ax(int a, float v) => new(a == 0 ? v : 0, a == 1 ? v : 0, a == 2 ? v : 0);
            Vector3 n = Ax(d, sg), u = Ax((d + 1) % 3, 1), v = Ax((d + 2) % 3, 1);
            int b = P.Count;
            for (int k = 0; k < 4; k++)
            {
                // The box is centred at (x, 1, 0), which is why the type-tree theory expects
                // Center (0, 1, 0).
                P.Add(new Vector3(x, 1, 0) + n * 0.5f + u * ((k & 1) - 0.5f) + v * ((k >> 1) - 0.5f) * 2f);
                // f * 0.1 gives each face its own UVs, and tangent w is -1 everywhere, so a
                // swapped or lost sign shows in AssertSame.
                N.Add(n); T.Add(new Vector4(u.x, u.y, u.z, -1)); U.Add(new Vector2((k & 1) * 0.5f + f * 0.1f, (k >> 1) * 0.25f));
            }
            // Two triangles per face, each made of the face's four vertices.
            subs[d == 1 ? 1 : 0].AddRange(new[] { b, b + 1, b + 2, b + 2, b + 1, b + 3 });
        }
        return new GameMesh { Name = name, Positions = P.ToArray(), Normals = N.ToArray(), Tangents = T.ToArray(), Uvs = U.ToArray(),
            SubMeshes = subs.Select(s => s.ToArray()).ToArray(), Compact = compact, Index32 = index32 };
    }

    /// <summary>
    /// BundleFile.Open takes a path, so the bytes go through a temp file.
    /// </summary>
    static BundleFile Open(byte[] bundle, out string why)
    {
        var p = Path.GetTempFileName(); File.WriteAllBytes(p, bundle);
        return BundleFile.Open(p, out why);
    }

    static byte[] SerializedBytes(BundleFile b)
    {
        var e = b.Entries.First(x => (x.Flags & 4) != 0);
        var buf = new byte[e.Size]; b.Read(e, 0, buf, 0, buf.Length);
        return buf;
    }

    static DecodedMesh Read(byte[] bundle, out string why, int obj = 0)
    {
        using var b = Open(bundle, out why);
        var sf = SerializedFile.Parse(new DataReader(SerializedBytes(b)), b.Entries[0].Name);
        return MeshAsset.Decode(b, sf, sf.Objects[obj], out why);
    }

    /// <summary>
    /// Positions must match exactly; normals, tangent x and w, and UVs may differ by tol, which
    /// covers the lossy compact formats.
    /// </summary>
    static void AssertSame(GameMesh m, DecodedMesh d, float tol)
    {
        Assert.Equal(m.Name, d.Name);
        Assert.Equal(m.Positions.Length, d.Pos.Length);
        for (int i = 0; i < d.Pos.Length; i++)
        {
            Assert.Equal(V3.F(m.Positions[i]), d.Pos[i]);
            Assert.True((V3.F(m.Normals[i]) - d.Nrm[i]).Mag <= tol, $"normal {i}");
            Assert.True(Math.Abs(m.Tangents[i].x - d.Tan[i].x) + Math.Abs(m.Tangents[i].w - d.Tan[i].w) <= tol, $"tangent {i}");
            Assert.True(Math.Abs(m.Uvs[i].x - d.Uv0[i].x) + Math.Abs(m.Uvs[i].y - d.Uv0[i].y) <= tol, $"uv {i}");
        }
        Assert.Equal(m.SubMeshes, d.SubTris);
    }

    [Theory]
    [InlineData(false, false, 1 << 17)]
    [InlineData(true, false, 1 << 17)]
    [InlineData(true, true, 300)]  // many blocks, vertex data in the .resS entry
    [InlineData(false, true, 300)]
    public void WithAndWithoutTypeTreesTheMeshIsTheSame(bool lz4, bool resS, int block)
    {
        var m = Box("Pillar");
        // Each bundle holds two meshes and object 1 is read, so the decoder must find the right
        // object, with "Other" at x = 3 telling them apart.
        var a = Read(BundleWriter.Build([Box("Other", 3), m], lz4, true, resS, block), out var w1, 1);
        var b = Read(BundleWriter.Build([Box("Other", 3), m], lz4, false, resS, block), out var w2, 1);
        Assert.Null(w1); Assert.Null(w2);
        AssertSame(m, a, 0); AssertSame(m, b, 0);
        Assert.Equal(new V3(0, 1, 0), a.Center);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]  // SNorm8 normals/tangents, Float16 UVs
    [InlineData(false, true)]  // 32-bit indices above 65535
    public void VertexFormatsAndIndexWidthsDecode(bool compact, bool index32)
    {
        // 70000 padding vertices push the box's indices past 65535; the Min check confirms that
        // they still point at the box's own vertices after the padding.
        var m = Box("Brick", compact: compact, index32: index32, pad: index32 ? 70000 : 0);
        var d = Read(BundleWriter.Build([m], lz4: true, resS: index32), out var why);
        Assert.Null(why);
        AssertSame(m, d, compact ? 0.01f : 0);
        if (index32) Assert.True(d.SubTris[0].Min() >= 70000);
    }

    [Fact]
    public void DamagedInputFailsWithAReason()
    {
        var good = BundleWriter.Build([Box("Pillar")]);
        // Half a bundle, plain text and an empty file must each give null and a non-empty reason.
        foreach (var bad in new[] { good[..(good.Length / 2)], "not a bundle"u8.ToArray(), Array.Empty<byte>() })
        {
            Assert.Null(Open(bad, out var why));
            Assert.False(string.IsNullOrEmpty(why));
        }
        using (var b = Open(good, out _))
            Assert.Throws<EndOfStreamException>(() => SerializedFile.Parse(new DataReader(SerializedBytes(b)[..200]), "x"));
        // Index 99 points past the box's 24 vertices.
        var broken = Box("Broken"); broken.SubMeshes[1][2] = 99; // vertex number past the end
        Assert.Null(Read(BundleWriter.Build([broken]), out var w));
        Assert.Contains("범위", w);
    }

    [Fact]
    public void LibraryIsPendingWhileIndexingThenDecodesTheBestCandidateAndRemembersFailures()
    {
        // a.bundle has Pillar at x 0 and the broken box; sub/b.bundle has Pillar at x 5 without
        // compression or type trees; junk.bundle is not a bundle; c.bundle has a damaged tail.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var broken = Box("Broken"); broken.SubMeshes[1][2] = 99;
        BundleWriter.Write(Path.Combine(dir, "a.bundle"), [Box("Pillar"), broken]);
        BundleWriter.Write(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "sub")).FullName, "b.bundle"),
            [Box("Pillar", 5)], lz4: false, typeTrees: false, resS: true);
        File.WriteAllBytes(Path.Combine(dir, "junk.bundle"), "junk"u8.ToArray());
        var c = BundleWriter.Build([Box("Rubble")], typeTrees: false, resS: true, blockSize: 256);
        // The last quarter of the bytes is overwritten with 0xFF.
        c.AsSpan(c.Length * 3 / 4).Fill(0xFF); // LZ4 blocks of the .resS data destroyed
        File.WriteAllBytes(Path.Combine(dir, "c.bundle"), c);

        St Get(string name, float x, out DecodedMesh d, out string why)
            => BundleMeshLibrary.TryGet(name, 24, 2, (cen, ext) => Math.Abs(cen.x - x) < 0.1f ? 0 : -1, out d, out why);
        St Poll(string name, float x, out DecodedMesh d, out string why)
        {
            // Retries every 5 ms while the status is Pending, giving up after about 2000 tries and
            // returning whatever status it last got.
            for (int i = 0; ; i++) { var s = Get(name, x, out d, out why); if (s != St.Pending || i > 2000) return s; Thread.Sleep(5); }
        }
        using var gate = new ManualResetEventSlim();
        // The job blocks on the gate, keeping the only shown worker busy so that the index can't
        // finish before the Pending checks.
        BackgroundJobs.Run(() => { gate.Wait(); return null; }); // holds the worker so the pending states are seen
        BundleMeshLibrary.BeginIndex(dir);
        Assert.Equal(St.Pending, Get("Pillar", 5, out _, out _));
        Assert.True(BundleMeshLibrary.LastPendingWasIndex);
        gate.Set();
        // A name that no bundle holds fails once indexing is done, and the reason names it.
        Assert.Equal(St.Failed, Poll("Nothing", 0, out _, out var why));
        Assert.Contains("Nothing", why);
        gate.Reset();
        // Holding the worker again shows that a later Pending comes from the decode, not the
        // index.
        BackgroundJobs.Run(() => { gate.Wait(); return null; });
        Assert.Equal(St.Pending, Get("Pillar", 5, out _, out _));
        Assert.False(BundleMeshLibrary.LastPendingWasIndex);
        gate.Set();
        Assert.Equal(St.Ok, Poll("Pillar", 5, out var d, out _));
        AssertSame(Box("Pillar", 5), d, 0);
        // A second Get returns the same decoded instance from the cache.
        Assert.Equal(St.Ok, Get("Pillar", 5, out var again, out _));
        Assert.Same(d, again);
        // x = 9 matches no Pillar's centre, so it fails at once without waiting.
        Assert.Equal(St.Failed, Get("Pillar", 9, out _, out _));
        Assert.Equal(St.Failed, Poll("Broken", 0, out _, out why));
        Assert.Contains("범위", why);
        // The failure is remembered, so the same reason comes back straight away without polling.
        Assert.Equal(St.Failed, Get("Broken", 0, out _, out var why2)); // remembered: no second decode
        Assert.Equal(why, why2);
        // The damaged LZ4 blocks in c.bundle make the decode fail with a reason that mentions LZ4.
        Assert.Equal(St.Failed, Poll("Rubble", 0, out _, out why));
        Assert.Contains("LZ4", why);
    }
}
