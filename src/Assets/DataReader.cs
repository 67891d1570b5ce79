/*
 * Reads little- or big-endian integers, floats and strings in sequence from a byte array. Every
 * read goes through Take, which checks bounds before it moves Position, so a failed read throws
 * EndOfStreamException and leaves the cursor where it was. BigEndian may be switched between
 * reads.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace MapDestruction.Assets
{
    /// <summary>바이트 배열 위의 순차 읽기. 끝을 넘으면 EndOfStreamException.</summary>
    internal sealed class DataReader
    {
        private readonly byte[] _b;
        public long Position;
        public bool BigEndian;

        public DataReader(byte[] b) { _b = b; }

        private int Take(long n)
        {
            // The check is written as Position > Length - n so that a huge n cannot overflow. With
            // 10 bytes, Position 8 and n 4, the test is 8 > 6, so it throws.
            if (n < 0 || Position < 0 || Position > _b.Length - n)
                throw new EndOfStreamException($"데이터 끝을 넘어 읽음 (위치 {Position}, {n}바이트)");
            int p = (int)Position; Position += n; return p;
        }
        private ReadOnlySpan<byte> Span(int n) => _b.AsSpan(Take(n), n);

        public void Skip(long n) => Take(n);
        /// <summary>
        /// Padding is counted from the start of the array and is not bounds-checked. Position 5
        /// with n 4 gives 8, and a later read throws if that is past the end.
        /// </summary>
        public void Align(int n) { long m = Position % n; if (m != 0) Position += n - m; }

        public byte U8() => _b[Take(1)];
        public bool Bool() => U8() != 0;
        public short I16() => (short)U16();
        public ushort U16() => BigEndian ? BinaryPrimitives.ReadUInt16BigEndian(Span(2)) : BinaryPrimitives.ReadUInt16LittleEndian(Span(2));
        public int I32() => (int)U32();
        public uint U32() => BigEndian ? BinaryPrimitives.ReadUInt32BigEndian(Span(4)) : BinaryPrimitives.ReadUInt32LittleEndian(Span(4));
        public long I64() => (long)U64();
        public ulong U64() => BigEndian ? BinaryPrimitives.ReadUInt64BigEndian(Span(8)) : BinaryPrimitives.ReadUInt64LittleEndian(Span(8));
        public float F32() => BitConverter.Int32BitsToSingle(I32());
        public double F64() => BitConverter.Int64BitsToDouble(I64());

        public string CString(int maxLen)
        {
            // Take(0) only checks Position. Position is then reset, and Take consumes the text
            // plus its zero byte, so a string with no terminator before the end throws.
            int s = Take(0), e = s;
            while (e < _b.Length && _b[e] != 0)
                if (++e - s > maxLen) throw new InvalidDataException("문자열이 너무 김");
            Position = s; Take(e - s + 1);
            return Encoding.UTF8.GetString(_b, s, e - s);
        }

        public string AlignedString()
        {
            int len = I32();
            string s = Encoding.UTF8.GetString(_b, Take(len), len);
            Align(4);
            return s;
        }

        public byte[] Bytes(int n) => Span(n).ToArray();
    }
}
