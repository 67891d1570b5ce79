/*
 * Parses a serialized asset file's header, type table and object table from a DataReader,
 * switching layout by format version 14 to 23. The header is read big-endian, after which the
 * file's own endianness applies. Each object records its absolute start (entry offset plus data
 * offset), its class id and, when the file stores trees, the type tree used later to read its
 * fields through the same Reader.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MapDestruction.Assets
{
    /// <summary>
    /// 직렬화 파일 헤더·형식 표·오브젝트 목록을 읽는다. 버전 14~23.
    /// </summary>
    internal sealed class SerializedFile
    {
        public int Version;
        public string UnityVersion;
        public bool HasTypeTrees;
        public DataReader Reader;
        public string Name;
        public readonly List<ObjInfo> Objects = new List<ObjInfo>();

        public sealed class ObjInfo
        {
            public long PathId;
            public long Start;      // 파일 절대 오프셋
            public uint Size;
            public int ClassId;
            public TypeNode Tree;   // 형식 트리(없으면 null)
        }

        public static SerializedFile Parse(DataReader r, string name)
        {
            var f = new SerializedFile { Reader = r, Name = name };
            r.Position = 0;
            r.BigEndian = true; // 헤더는 항상 빅엔디안
            r.Skip(8); // metadataSize, fileSize
            int version = (int)r.U32();
            long dataOffset = r.U32();
            if (version < 14 || version > 23) throw new InvalidDataException($"지원하지 않는 직렬화 파일 버전 {version}");
            f.Version = version;
            bool bigEndian = r.Bool();
            r.Skip(3);
            // From version 22, the header carries 64-bit values, and the 64-bit data offset
            // replaces the 32-bit one read above.
            if (version >= 22)
            {
                r.U32(); r.I64(); dataOffset = r.I64(); r.I64();
            }
            r.BigEndian = bigEndian;
            f.UnityVersion = r.CString(4096);
            r.I32(); // targetPlatform
            f.HasTypeTrees = r.Bool();

            // 형식 표
            int nTypes = r.I32();
            // These bounds reject implausible counts before any list is allocated.
            if (nTypes < 0 || nTypes > 100000) throw new InvalidDataException("형식 개수 이상");
            var typeList = new List<(int classId, TypeNode tree)>(nTypes);
            for (int i = 0; i < nTypes; i++) typeList.Add(ReadType(r, version, f.HasTypeTrees, false));

            // 오브젝트
            int nObj = r.I32();
            if (nObj < 0 || nObj > 10_000_000) throw new InvalidDataException("오브젝트 개수 이상");
            for (int i = 0; i < nObj; i++)
            {
                // Each object entry begins on a 4-byte boundary.
                r.Align(4);
                long pathId = r.I64();
                long start = version >= 22 ? r.I64() : r.U32();
                uint size = r.U32();
                int typeIdx = r.I32();
                if (version < 16) r.U16(); // classId(구버전)
                if (version < 17) r.I16(); // scriptTypeIndex(구버전)
                if (version == 15 || version == 16) r.U8(); // stripped
                // From version 16, typeIdx indexes the type table and a bad index gives -1;
                // earlier files store the class id directly.
                int classId = version >= 16
                    ? (typeIdx >= 0 && typeIdx < typeList.Count ? typeList[typeIdx].classId : -1)
                    : typeIdx;
                // 형식 트리는 형식 표에서 가져온다.
                TypeNode tree = null;
                // Otherwise the first table entry with the same class id is used, and no match
                // leaves Tree null.
                if (version >= 16 && typeIdx >= 0 && typeIdx < typeList.Count)
                    tree = typeList[typeIdx].tree;
                else
                    foreach (var tl in typeList) if (tl.classId == classId) { tree = tl.tree; break; }
                f.Objects.Add(new ObjInfo { PathId = pathId, Start = start + dataOffset, Size = size, ClassId = classId, Tree = tree });
            }
            return f;
        }

        /// <summary>
        /// Reads one type-table entry and returns its class id with its tree, or with null when the
        /// file has no trees.
        /// </summary>
        private static (int classId, TypeNode tree) ReadType(DataReader r, int version, bool trees, bool isRef)
        {
            int classId = r.I32();
            if (version >= 16) r.Bool(); // isStrippedType
            short scriptIdx = version >= 17 ? r.I16() : (short)-1;
            // Reference entries with a script index, negative ids before version 16, and class 114
            // from version 16 carry an extra 16 bytes.
            if (isRef && scriptIdx >= 0 || (version < 16 && classId < 0) || (version >= 16 && classId == 114))
                r.Skip(16); // MonoBehaviour는 스크립트 ID
            r.Skip(16); // oldTypeHash
            TypeNode tree = null;
            if (trees)
            {
                if (version >= 23) r.Skip(16);
                int tvc = -1;
                if (version >= 23) tvc = r.I32();
                // From version 23, a zero in the value read just above means no tree blob follows.
                if (version < 23 || tvc != 0) tree = TypeNode.ParseBlob(r, version);
                // From version 21, entries end with extra data: three strings for reference
                // entries, otherwise a counted list of 4-byte values that is skipped.
                if (version >= 21)
                {
                    if (isRef) { r.CString(4096); r.CString(4096); r.CString(4096); }
                    else { int depCount = r.I32(); if (depCount < 0 || depCount > 1 << 20) throw new InvalidDataException("의존 개수 이상"); r.Skip(4L * depCount); }
                }
            }
            return (classId, tree);
        }
    }
}
