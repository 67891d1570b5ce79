/*
 * Builds a type tree from a serialized blob and walks it to read or skip one object's bytes.
 * ParseBlob reads a fixed-size record per node and then a string buffer. It resolves each node's
 * type and name offsets to text, and FromList nests the flat rows by depth. Read turns the data
 * into long, double, bool, string, byte[], List or name-keyed Dictionary values, while Skip moves
 * past the same bytes without building values, using cached fixed sizes where it can. Both expect
 * the reader at the start of the node's data and apply 4-byte alignment where flag 0x4000 is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MapDestruction.Assets;

/// <summary>타입트리 노드. MapDestruction 이 값을 뽑는 데 필요한 만큼만 실체화한다.</summary>
internal sealed class TypeNode
{
    public string Type;
    public string Name;
    /// <summary>
    /// Depth taken from the node record; FromList uses it to decide each node's parent.
    /// </summary>
    public int Level;
    public int ByteSize;
    public int MetaFlag;
    public readonly List<TypeNode> Children = new();

    /// <summary>AlignBytes 래핑 — 읽은 뒤 4바이트 경계로 맞춘다.</summary>
    public bool Aligned => (MetaFlag & 0x4000) != 0;
    /// <summary>첫 자식이 Array 인 배열 래퍼.</summary>
    public bool IsArrayWrapper => Children.Count > 0 && Children[0].Type == "Array";

    /// <summary>고정 크기 캐시. int.MinValue = 미계산.</summary>
    private int _fixed = int.MinValue;
    /// <summary>
    /// 모든 (중첩) 자식이 스칼라면 고정 바이트 크기를 계산한다(계산 1회, 이후 캐시).
    /// 하나라도 Aligned / 가변(string, 배열) / 크기 불일치면 -1.
    /// </summary>
    public int FixedSize => _fixed != int.MinValue ? _fixed : _fixed = ComputeFixed();
    /// <summary>
    /// Recurses through FixedSize on children, so each subtree is computed once. Example: a struct
    /// of two floats with ByteSize 8 gives 4+4=8, and the same struct with ByteSize -1 gives -1.
    /// </summary>
    private int ComputeFixed()
    {
        if (Aligned || ByteSize <= 0) return -1;
        if (Children.Count == 0)
            return PrimitiveSize(Type) == ByteSize ? ByteSize : -1;
        // Strings and arrays carry a length prefix, so they have no fixed size even when their
        // children are scalars.
        if (Type == "string" || IsArrayWrapper) return -1;
        int sum = 0;
        foreach (var c in Children)
        {
            if (c.FixedSize < 0) return -1;
            sum += c.FixedSize;
        }
        // A sum that differs from the declared size is treated as variable, so Skip walks the
        // children instead.
        return sum == ByteSize ? sum : -1;
    }

    /// <summary>
    /// Returns the first child with a matching name, or null if there is none.
    /// </summary>
    public TypeNode Child(string name)
    {
        foreach (var c in Children)
            if (c.Name == name) return c;
        return null;
    }

    /// <summary>타입 이름 → 바이트 크기(1/2/4/8). 모르면 -1.</summary>
    internal static int PrimitiveSize(string t) => t switch
    {
        "SInt8" or "UInt8" or "char" or "bool" => 1,
        "short" or "SInt16" or "UInt16" or "unsigned short" => 2,
        "Type*" or "int" or "SInt32" or "UInt32" or "unsigned int" or "float" => 4,
        "SInt64" or "UInt64" or "double" or "long long" or "unsigned long long" or "FileSize" => 8,
        _ => -1
    };

    /// <summary>(level, type, name, byteSize, metaFlag) 행들 → 트리.</summary>
    public static TypeNode FromList(IList<(int level, string type, string name, int byteSize, int metaFlag)> rows)
    {
        TypeNode root = null;
        var stack = new List<TypeNode>();
        foreach (var (level, type, name, byteSize, metaFlag) in rows)
        {
            var n = new TypeNode { Level = level, Type = type, Name = name, ByteSize = byteSize, MetaFlag = metaFlag };
            while (stack.Count > 0 && stack[stack.Count - 1].Level >= level) stack.RemoveAt(stack.Count - 1);
            if (stack.Count == 0)
            {
                // A second level-0 row stops parsing, so only the first tree is returned; empty
                // input returns null.
                if (root != null) break;
                root = n;
            }
            else
            {
                stack[stack.Count - 1].Children.Add(n);
            }
            stack.Add(n);
        }
        return root;
    }

    private static Dictionary<int, string> _common;
    private static Dictionary<int, string> Common
    {
        get
        {
            if (_common != null) return _common;
            var d = new Dictionary<int, string>();
            // Built on first use and keyed by offset; a repeated offset keeps the last string.
            foreach (var (off, s) in UnityTypeData.CommonStrings) d[off] = s;
            return _common = d;
        }
    }

    /// <summary>
    /// 타입트리 블롭(파일 헤더에 들어 있는 형태)을 파싱한다.
    /// </summary>
    public static TypeNode ParseBlob(DataReader r, int version)
    {
        if (version >= 23)
        {
            // From version 23 on, a 4-byte marker and a revision int come before the counts; a
            // marker mismatch throws.
            if (r.U8() != 0x6D || r.U8() != 0x68 || r.U8() != 0x74 || r.U8() != 0x74) // "mhtt"
                throw new InvalidDataException("타입트리 표식 불일치");
            r.I32(); // 리비전
        }
        int nodeCount = r.I32();
        int bufferSize = r.I32();
        // Bounds checks reject corrupt counts before any list or buffer is sized from them.
        if (nodeCount <= 0 || nodeCount > 200000 || bufferSize < 0 || bufferSize > 16 * 1024 * 1024)
            throw new InvalidDataException("타입트리 크기 이상");

        // The fields read below total 24 bytes; from version 19 on, an 8-byte hash makes 32.
        int nodeBytes = version >= 19 ? 32 : 24;
        var raw = new List<(int level, uint type, uint name, int byteSize, int metaFlag)>(nodeCount);
        for (int i = 0; i < nodeCount; i++)
        {
            r.I16(); // version
            int depth = r.U8();
            r.U8(); // isArray
            uint typeOff = r.U32();
            uint nameOff = r.U32();
            int byteSize = r.I32();
            r.I32(); // index
            int metaFlag = r.I32();
            if (nodeBytes == 32) r.I64(); // refTypeHash
            raw.Add((depth, typeOff, nameOff, byteSize, metaFlag));
        }
        byte[] sbuf = r.Bytes(bufferSize);
        // When the high bit is set, the low bits index the common table, and an unknown offset
        // becomes its decimal text. Otherwise the value is an offset into the local buffer, read
        // as UTF-8 up to a NUL byte or the buffer end.
        string Str(uint v)
        {
            if ((v & 0x80000000u) != 0)
            {
                int off = (int)(v & 0x7FFFFFFFu);
                return Common.TryGetValue(off, out var s) ? s : off.ToString();
            }
            int start = (int)v;
            int end = start;
            while (end < sbuf.Length && sbuf[end] != 0) end++;
            return Encoding.UTF8.GetString(sbuf, start, end - start);
        }
        // Names are resolved only now because the string buffer follows all node records.
        var resolved = new List<(int level, string type, string name, int byteSize, int metaFlag)>(nodeCount);
        foreach (var (level, typeOff, nameOff, byteSize, metaFlag) in raw)
            resolved.Add((level, Str(typeOff), Str(nameOff), byteSize, metaFlag));
        return FromList(resolved);
    }
}

/// <summary>
/// 타입트리에 따라 객체를 읽는다. 실체화가 필요한 타입(문자열·바이트·배열)만 값을 만들고
/// 나머지는 주어진 바이트 수만큼 건너뛴다.
/// </summary>
internal static class TypeTreeReader
{
    /// <summary>타입트리대로 읽어 단순 타입으로 변환한다.</summary>
    public static object Read(TypeNode n, DataReader r)
    {
        object v;
        switch (n.Type)
        {
            // Casting through sbyte keeps the sign, so byte 0xFF reads as -1.
            case "SInt8": v = (long)(sbyte)r.U8(); break;
            case "UInt8": case "char": v = (long)r.U8(); break;
            case "bool": v = r.Bool(); break;
            case "short": case "SInt16": v = (long)r.I16(); break;
            case "UInt16": case "unsigned short": v = (long)r.U16(); break;
            case "int": case "SInt32": v = (long)r.I32(); break;
            case "UInt32": case "unsigned int": case "Type*": v = (long)r.U32(); break;
            case "long long": case "SInt64": v = r.I64(); break;
            case "UInt64": case "unsigned long long": case "FileSize": v = (long)r.U64(); break;
            case "float": v = (double)r.F32(); break;
            case "double": v = r.F64(); break;
            case "string": v = r.AlignedString(); break;
            // A length int followed by that many raw bytes.
            case "TypelessData": { int len = r.I32(); v = r.Bytes(len); break; }
            default:
                if (n.IsArrayWrapper)
                {
                    // The wrapper's first child is the Array node, whose second child describes
                    // one element.
                    var arr = n.Children[0];
                    int size = r.I32();
                    if (size < 0 || size > 0x10000000)
                        throw new InvalidDataException($"배열 크기 이상 ({n.Name}: {size})");
                    var elem = arr.Children.Count > 1 ? arr.Children[1] : null;
                    // Leaf byte-sized elements are read as a single byte[] rather than a list of
                    // boxed values.
                    if (elem != null && (elem.Type == "UInt8" || elem.Type == "char" || elem.Type == "SInt8") && elem.Children.Count == 0)
                    {
                        v = r.Bytes(size); // 원소 단위 박싱을 피한다
                    }
                    else
                    {
                        // The capacity is capped at 4096 so a large declared size does not
                        // preallocate.
                        var list = new List<object>(Math.Min(size, 4096));
                        for (int i = 0; i < size; i++) list.Add(Read(elem, r));
                        v = list;
                    }
                    // The Array node's alignment applies after all elements, and the wrapper's own
                    // flag is checked again at the end.
                    if (arr.Aligned) r.Align(4);
                }
                else
                {
                    var dict = new Dictionary<string, object>();
                    // If two children share a name, the later value overwrites the earlier one.
                    foreach (var c in n.Children) dict[c.Name] = Read(c, r);
                    v = dict;
                }
                break;
        }
        if (n.Aligned) r.Align(4);
        return v;
    }

    /// <summary>타입트리대로 건너뛴다(값은 만들지 않는다).</summary>
    public static void Skip(TypeNode n, DataReader r)
    {
        int fixedSize = n.FixedSize;
        // The fast path skips a whole scalar-only subtree in one call.
        if (fixedSize >= 0) { r.Skip(fixedSize); return; }

        switch (n.Type)
        {
            // A string always aligns after its bytes, whether or not its flag is set.
            case "string":
            {
                int len = r.I32();
                r.Skip(len);
                r.Align(4);
                return;
            }
            case "TypelessData":
            {
                int len = r.I32();
                r.Skip(len);
                return; // 이 타입은 AlignBytes 가 없다 (AlignsAfterDeSerialization = false)
            }
        }
        int prim = TypeNode.PrimitiveSize(n.Type);
        // A primitive leaf whose declared size did not match gets here and is skipped by its
        // primitive width.
        if (prim > 0 && n.Children.Count == 0) { r.Skip(prim); if (n.Aligned) r.Align(4); return; }

        if (n.IsArrayWrapper)
        {
            var arr = n.Children[0];
            int size = r.I32();
            if (size < 0 || size > 0x10000000)
                throw new InvalidDataException($"배열 크기 이상 ({n.Name}: {size})");
            var elem = arr.Children.Count > 1 ? arr.Children[1] : null;
            int es = elem?.FixedSize ?? -1;
            // Example: 100 elements of 12 bytes skip 1200 bytes at once; the long multiply avoids
            // int overflow.
            if (es >= 0) r.Skip((long)es * size);
            else for (int i = 0; i < size; i++) Skip(elem, r);
            if (arr.Aligned) r.Align(4);
        }
        else
        {
            foreach (var c in n.Children) Skip(c, r);
        }
        if (n.Aligned) r.Align(4);
    }

    // 호출부가 묵시적 캐스트에 의존하지 않도록 숫자는 여기서 확정한다.
    public static long L(object o) => o switch { long l => l, double d => (long)d, bool b => b ? 1 : 0, _ => 0 };
    /// <summary>
    /// A long is converted to float, and any other non-double value gives 0.
    /// </summary>
    public static float F(object o) => o is double d ? (float)d : o is long l ? l : 0f;
    public static Dictionary<string, object> D(object o) => o as Dictionary<string, object>;
    /// <summary>
    /// Returns null when the value is not a dictionary or the key is missing.
    /// </summary>
    public static object Get(object o, string k) => o is Dictionary<string, object> d && d.TryGetValue(k, out var v) ? v : null;
}
