/*
 * Reads a UnityFS archive from disk and serves random-access reads from the files packed inside
 * it. Open creates the stream, and ReadHeader parses the header, decompresses the block and node
 * tables, and fills the block list and Entries. A failed parse disposes the instance and returns
 * null with a reason. Callers pick an Entry through Find or Entries and call Read, which checks
 * bounds and passes an offset in the joined uncompressed volume to ReadRaw. ReadRaw locates each
 * block by binary search and reads stored blocks straight from the file, while compressed blocks
 * go through an LRU cache of decompressed buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MapDestruction.Assets
{
    /// <summary>Unity WebFile(UnityFS) 번들 읽기.</summary>
    internal sealed class BundleFile : IDisposable
    {
        public readonly string Path;
        /// <summary>
        /// Filled by ReadHeader in table order; each Offset and Size lies inside the joined
        /// uncompressed volume.
        /// </summary>
        public readonly List<Entry> Entries = new List<Entry>();
        public string EngineVersion { get; private set; }

        /// <summary>
        /// The stream position is moved by every data read, so it is only touched under _lock after
        /// the header is parsed.
        /// </summary>
        private FileStream _fs;
        /// <summary>
        /// Ordered with contiguous, ascending UStart values, which FindBlock's binary search
        /// depends on.
        /// </summary>
        private Block[] _blocks;
        private readonly object _lock = new object();

        /// <summary>
        /// Maps a block index to its decompressed bytes; _lru holds the same keys, most recent
        /// first.
        /// </summary>
        private readonly Dictionary<int, byte[]> _cache = new Dictionary<int, byte[]>();
        private readonly LinkedList<int> _lru = new LinkedList<int>();
        /// <summary>
        /// Upper bound on decompressed blocks kept; reaching it makes GetBlock evict the least
        /// recently used one.
        /// </summary>
        private const int CacheBlocks = 24;
        /// <summary>
        /// Scratch buffer for compressed bytes; it only grows, to the largest compressed block read
        /// so far.
        /// </summary>
        private byte[] _cbuf = Array.Empty<byte>();

        private BundleFile(string path) { Path = path; }

        /// <summary>why 가 null 이 아니면 실패.</summary>
        public static BundleFile Open(string path, out string why)
        {
            why = null;
            var b = new BundleFile(path);
            try
            {
                // Sharing lets other handles write or delete the file while it is open;
                // RandomAccess suits the seek-heavy block reads.
                b._fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024,
                    FileOptions.RandomAccess);
                // On a parse failure, the instance is disposed before returning, so the caller
                // receives only null plus the reason.
                if (!b.ReadHeader(out why)) { b.Dispose(); return null; }
                return b;
            }
            catch (Exception e) { why = e.Message; b.Dispose(); return null; }
        }

        private bool ReadHeader(out string why)
        {
            why = null;
            var fs = _fs;
            string sig = ReadCString(fs);
            if (sig != "UnityFS") { why = "UnityFS 번들이 아님(" + sig + ")"; return false; }

            uint format = ReadU32BE(fs);
            ReadCString(fs); // unity version of player
            EngineVersion = ReadCString(fs);
            ReadI64BE(fs);   // file size
            uint cInfo = ReadU32BE(fs);
            uint uInfo = ReadU32BE(fs);
            uint flags = ReadU32BE(fs);

            // These flag bits mark encryption only for engine versions that UsesNewArchiveFlags
            // accepts; older versions skip this check.
            if ((flags & 0x1400) != 0 && UsesNewArchiveFlags(EngineVersion))
            { why = "암호화된 번들"; return false; }

            // For example, a position of 37 is rounded up to 48 before the info table is read.
            if (format >= 7) Align(fs, 16);

            long nodesAt = fs.Position;

            // ── 블록 정보 ──
            if (cInfo > fs.Length || uInfo > int.MaxValue)
            { why = "손상된 번들 정보"; return false; }
            byte[] info = new byte[(int)cInfo];
            bool eofMode = (flags & 0x80u) != 0; // kArchiveInfoAtEnd
            // When the info table is stored at the end, it is read from there, and the position is
            // restored so the block data begins right after the header.
            if (eofMode) fs.Position = fs.Length - cInfo;
            ReadExact(fs, info, 0, (int)cInfo);
            if (eofMode) fs.Position = nodesAt;

            byte[] blockData = DecompressInfo(info, (int)uInfo, (int)(flags & 0x3F), out why);
            if (blockData == null) return false;

            if (UsesNewArchiveFlags(EngineVersion) && (flags & 0x200u) != 0) Align(fs, 16);

            long dataStart = fs.Position;
            // The first 16 bytes of the decompressed info are skipped before the block count.
            int p = 16;
            if (blockData.Length < p + 4) { why = "손상된 번들 정보"; return false; }
            int blockCount = I32BE(blockData, ref p);
            // Each block record takes 10 bytes (4 + 4 + 2), so a count that cannot fit in the
            // remaining bytes is rejected before allocating.
            if (blockCount < 0 || (long)blockCount * 10 > blockData.Length - p)
            { why = "손상된 번들 정보"; return false; }
            _blocks = new Block[blockCount];
            // fpos walks the compressed data in the file and upos walks the uncompressed volume;
            // each block starts where the previous one ended.
            long fpos = dataStart, upos = 0;
            for (int i = 0; i < blockCount; i++)
            {
                var bl = new Block
                {
                    USize = U32BE(blockData, ref p),
                    CSize = U32BE(blockData, ref p),
                    Flags = U16BE(blockData, ref p),
                };
                if (bl.USize > int.MaxValue || bl.CSize > int.MaxValue || fpos + bl.CSize > fs.Length)
                { why = "손상된 번들 블록"; return false; }
                bl.FilePos = fpos; bl.UStart = upos;
                fpos += bl.CSize; upos += bl.USize;
                int codec = bl.Flags & 0x3F;
                if (codec > 3) { why = "알 수 없는 블록 압축(" + codec + ")"; return false; }
                _blocks[i] = bl;
            }

            // ── 노드(파일) 정보 ──
            if (blockData.Length - p < 4) { why = "손상된 번들 정보"; return false; }
            int nodeCount = I32BE(blockData, ref p);
            // A node record needs at least 21 bytes: two 8-byte values, a 4-byte flag and at least
            // the name terminator.
            if (nodeCount < 0 || (long)nodeCount * 21 > blockData.Length - p)
            { why = "손상된 번들 정보"; return false; }
            for (int i = 0; i < nodeCount; i++)
            {
                if (blockData.Length - p < 21) { why = "손상된 번들 정보"; return false; }
                var e = new Entry { Offset = I64BE(blockData, ref p), Size = I64BE(blockData, ref p), Flags = U32BE(blockData, ref p) };
                // Written as Offset > upos - Size so that Offset + Size cannot overflow; the entry
                // must end within the total uncompressed size.
                if (e.Offset < 0 || e.Size < 0 || e.Offset > upos - e.Size)
                { why = "손상된 번들 노드"; return false; }
                int s = p;
                while (p < blockData.Length && blockData[p] != 0) p++;
                if (p >= blockData.Length) { why = "손상된 번들 정보"; return false; }
                e.Name = Encoding.UTF8.GetString(blockData, s, p - s);
                p++;
                Entries.Add(e);
            }
            return true;
        }

        /// <summary>
        /// Reads the major, minor and leading patch digits. For example, "2020.3.34f1" gives
        /// 2020/3/34 and returns true, while "2019.4.1f1" returns false. Null or unparsable
        /// versions count as new.
        /// </summary>
        private static bool UsesNewArchiveFlags(string ver)
        {
            if (ver == null) return true;
            string[] a = ver.Split('.');
            if (a.Length < 3
                || !int.TryParse(a[0], out int maj)
                || !int.TryParse(a[1], out int min))
                return true;
            int pat = 0;
            string d = a[2];
            for (int i = 0; i < d.Length && d[i] >= '0' && d[i] <= '9'; i++)
                pat = pat * 10 + (d[i] - '0');
            if (maj < 2020) return false;
            if (maj == 2020) return min > 3 || (min == 3 && pat >= 34);
            if (maj == 2021) return min > 3 || (min == 3 && pat >= 2);
            if (maj == 2022) return min > 1 || (min == 1 && pat >= 1);
            return true;
        }

        /// <summary>
        /// The compression type matches the block codecs: 0 is stored, 1 is LZMA, and 2 or 3 is
        /// LZ4. Stored data is returned as is, without resizing to usize.
        /// </summary>
        private static byte[] DecompressInfo(byte[] c, int usize, int comp, out string why)
        {
            why = null;
            switch (comp)
            {
                case 0: return c;
                case 2:
                case 3:
                {
                    var o = new byte[usize];
                    Lz4.Decode(c, 0, c.Length, o, usize);
                    return o;
                }
                case 1:
                {
                    var o = new byte[usize];
                    if (Lzma.Decode(c, 0, c.Length, o, usize) != usize) { why = "LZMA 정보 크기 불일치"; return null; }
                    return o;
                }
                default: why = "알 수 없는 압축(" + comp + ")"; return null;
            }
        }

        /// <summary>
        /// Linear, case-insensitive search; with duplicate names the first entry wins, and null
        /// means no match.
        /// </summary>
        public Entry Find(string name)
        {
            foreach (var e in Entries)
                if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
                    return e;
            return null;
        }

        /// <summary>내부 파일 볼륨(e.Offset + pos)에서 읽는다.</summary>
        public void Read(Entry e, long pos, byte[] dst, int dstOff, int count)
        {
            // Checking pos > Size - count avoids overflow of pos + count. A zero count at pos ==
            // Size passes and reads nothing.
            if (pos < 0 || count < 0 || pos > e.Size - count)
                throw new EndOfStreamException("번들 내부 파일 범위 초과 (" + e.Name + ")");
            ReadRaw(e.Offset + pos, dst, dstOff, count);
        }

        /// <summary>
        /// Splits the range at block edges. For example, with 100-byte blocks, 80 bytes at upos 150
        /// take 50 bytes from block 1 and 30 bytes from block 2.
        /// </summary>
        private void ReadRaw(long upos, byte[] dst, int dstOff, int count)
        {
            lock (_lock)
            {
                while (count > 0)
                {
                    int bi = FindBlock(upos);
                    var bl = _blocks[bi];
                    int inBlock = (int)(upos - bl.UStart);
                    int take = (int)Math.Min(count, bl.USize - inBlock);
                    // Stored blocks are read straight from the file at the in-block offset,
                    // bypassing the cache.
                    if ((bl.Flags & 0x3F) == 0)
                    {
                        _fs.Position = bl.FilePos + inBlock;
                        ReadExact(_fs, dst, dstOff, take);
                    }
                    else
                    {
                        // The returned array may be reused after a later eviction, so it is copied
                        // out immediately while still under the lock.
                        var data = GetBlock(bi);
                        Buffer.BlockCopy(data, inBlock, dst, dstOff, take);
                    }
                    upos += take; dstOff += take; count -= take;
                }
            }
        }

        /// <summary>
        /// Throws when upos is past the last block, which also covers a bundle with no blocks.
        /// </summary>
        private int FindBlock(long upos)
        {
            int lo = 0, hi = _blocks.Length - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                var bl = _blocks[mid];
                if (upos < bl.UStart) hi = mid - 1;
                else if (upos >= bl.UStart + bl.USize) lo = mid + 1;
                else return mid;
            }
            throw new EndOfStreamException("번들 블록 범위 밖");
        }

        private byte[] GetBlock(int bi)
        {
            if (_cache.TryGetValue(bi, out var hit))
            {
                _lru.Remove(bi);
                _lru.AddFirst(bi);
                return hit;
            }
            var bl = _blocks[bi];
            // A full compressed block is read into _cbuf before decoding.
            if (_cbuf.Length < bl.CSize) _cbuf = new byte[(int)bl.CSize];
            _fs.Position = bl.FilePos;
            ReadExact(_fs, _cbuf, 0, (int)bl.CSize);

            byte[] data;
            if (_cache.Count >= CacheBlocks)
            {
                int evict = _lru.Last.Value;
                _lru.RemoveLast();
                // The evicted array is reused when it is large enough, so a buffer handed out
                // earlier for that block no longer holds its data.
                data = _cache[evict];
                _cache.Remove(evict);
                if (data.Length < bl.USize) data = new byte[(int)bl.USize];
            }
            else data = new byte[Math.Max(bl.USize, 1u)];

            // Any codec other than 1 reaching here is 2 or 3, because ReadHeader rejected codecs
            // above 3 and stored blocks never enter GetBlock.
            if ((bl.Flags & 0x3F) == 1)
            {
                if (Lzma.Decode(_cbuf, 0, (int)bl.CSize, data, (int)bl.USize) != bl.USize)
                    throw new InvalidDataException("LZMA 블록 크기 불일치");
            }
            else if (Lz4.Decode(_cbuf, 0, (int)bl.CSize, data, (int)bl.USize) != bl.USize)
                throw new InvalidDataException("LZ4 블록 크기 불일치");

            _cache[bi] = data;
            _lru.AddFirst(bi);
            return data;
        }

        /// <summary>
        /// Also runs on a half-built instance from Open, where _fs may still be null.
        /// </summary>
        public void Dispose()
        {
            try { _fs?.Dispose(); } catch { }
            _fs = null;
            _cache.Clear();
            _lru.Clear();
        }

        // ── 바이트 유틸 ──
        private static string ReadCString(Stream s)
        {
            var sb = new StringBuilder();
            int b, n = 0;
            while ((b = s.ReadByte()) > 0 && n++ < 256) sb.Append((char)b);
            return sb.ToString();
        }
        private static void ReadExact(Stream s, byte[] buf, int off, int n)
        {
            while (n > 0)
            {
                // Stream.Read may return fewer bytes than asked, so the loop continues until n is
                // filled and throws if the stream ends first.
                int r = s.Read(buf, off, n);
                if (r <= 0) throw new EndOfStreamException();
                off += r; n -= r;
            }
        }
        private static uint ReadU32BE(Stream s)
        {
            var b = new byte[4];
            ReadExact(s, b, 0, 4);
            return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
        }
        private static long ReadI64BE(Stream s)
        {
            uint hi = ReadU32BE(s), lo = ReadU32BE(s);
            // lo is unsigned, so its high bit is not sign-extended into the upper half.
            return ((long)hi << 32) | lo;
        }
        private static void Align(Stream s, int a)
        {
            // Moves forward to the next multiple of a; positions already aligned are left
            // unchanged.
            long m = s.Position % a;
            if (m != 0) s.Position += a - m;
        }
        private static int I32BE(byte[] b, ref int p)
        {
            int v = (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
            p += 4; return v;
        }
        private static uint U32BE(byte[] b, ref int p) { return (uint)I32BE(b, ref p); }
        private static ushort U16BE(byte[] b, ref int p)
        {
            ushort v = (ushort)((b[p] << 8) | b[p + 1]);
            p += 2; return v;
        }
        private static long I64BE(byte[] b, ref int p)
        {
            uint hi = (uint)I32BE(b, ref p), lo = (uint)I32BE(b, ref p);
            return ((long)hi << 32) | lo;
        }

        public sealed class Entry { public string Name; public long Offset; public long Size; public uint Flags; }
        private struct Block
        {
            public uint USize, CSize; public ushort Flags;
            public long FilePos, UStart;
        }
    }
}
