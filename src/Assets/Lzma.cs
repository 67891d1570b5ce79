/*
 * Decodes a single LZMA stream with an adaptive binary range decoder. Decode splits the properties
 * byte into lc, lp and pb, builds probability tables that all start at one half, and then decodes
 * one literal or match per loop step into dst until dstLen bytes exist. The state value (0..11)
 * and the four recent distances rep0..rep3 carry context between steps and select which
 * probabilities are used. BitTree, BitTreeReverse and LenDecoder all draw bits from the same
 * RangeDecoder, so their call order must follow the stream exactly.
 */
using System;
using System.IO;

namespace MapDestruction.Assets
{
    /// <summary>
    /// LZMA 단일 청크 디코더(몸통만 — 범위 부호화기). 외부 라이브러리 없이 직접 푼다.
    /// 입력 형식: [속성 1바이트][사전 크기 LE 32][압축 스트림...], 출력 크기는 호출자가 이미 알고 있다.
    /// 드물게 "마커"(루프를 끝내라)가 나올 수 있는데, 이 경우 지금까지 나온 바이트 수를 돌려주니 호출자가 확인한다.
    /// </summary>
    internal static class Lzma
    {
        private const int kNumStates = 12, kNumPosBitsMax = 4, kNumLenToPosStates = 4, kNumAlignBits = 4;
        private const int kStartPosModelIndex = 4, kEndPosModelIndex = 14, kNumFullDistances = 128, kMatchMinLen = 2;

        private sealed class RangeDecoder
        {
            private readonly byte[] _b; private int _p; private readonly int _end;
            private uint _code, _range = 0xFFFFFFFFu;
            /// <summary>
            /// The first five bytes prime the 32-bit code; past the end, Next supplies zeros
            /// instead of throwing.
            /// </summary>
            public RangeDecoder(byte[] b, int p, int end) { _b = b; _p = p; _end = end; for (int i = 0; i < 5; i++) _code = (_code << 8) | Next(); }
            private byte Next() => _p < _end ? _b[_p++] : (byte)0;
            /// <summary>
            /// Keeps range at or above 2^24 by shifting in one more input byte, so the 11-bit
            /// probability split stays precise.
            /// </summary>
            private void Normalize() { if (_range < (1u << 24)) { _range <<= 8; _code = (_code << 8) | Next(); } }
            public uint DecodeBit(ushort[] probs, int i)
            {
                // Probabilities are 11-bit (out of 2048); each decoded bit moves its probability
                // 1/32 of the way toward the observed value.
                uint bound = (_range >> 11) * probs[i];
                if (_code < bound) { _range = bound; probs[i] = (ushort)(probs[i] + ((2048 - probs[i]) >> 5)); Normalize(); return 0; }
                _range -= bound; _code -= bound; probs[i] = (ushort)(probs[i] - (probs[i] >> 5)); Normalize(); return 1;
            }
            public uint DirectBits(int n)
            {
                uint r = 0;
                while (n-- > 0)
                {
                    // Branch-free equiprobable bit: t is 1 when code is below the halved range
                    // because the subtraction wraps. Code is reduced only when t is 0, and the
                    // returned bit is 1 - t.
                    _range >>= 1; uint t = (_code - _range) >> 31; _code -= _range & (t - 1); r = (r << 1) | (1 - t); Normalize();
                }
                return r;
            }
        }

        private static uint BitTree(RangeDecoder rc, ushort[] probs, int off, int bits)
        {
            uint m = 1;
            // Starts at node 1 and shifts each bit in, so after the given number of steps m
            // carries a leading 1 that the return strips; with bits 3, m lands in 8..15 and the
            // result is 0..7.
            for (int i = 0; i < bits; i++) m = (m << 1) | rc.DecodeBit(probs, off + (int)m);
            return m - (uint)(1 << bits);
        }

        private static uint BitTreeReverse(RangeDecoder rc, ushort[] probs, int off, int bits)
        {
            uint m = 1, r = 0;
            // Same node walk as BitTree, but the result is assembled least-significant bit first.
            for (int i = 0; i < bits; i++) { uint b = rc.DecodeBit(probs, off + (int)m); m = (m << 1) | b; r |= b << i; }
            return r;
        }

        /// <summary>
        /// 1024 is half of 2048, so both bit values start out equally likely.
        /// </summary>
        private static ushort[] Init(int n) { var p = new ushort[n]; for (int i = 0; i < n; i++) p[i] = 1024; return p; }

        /// <summary>원본 LZMA: 길이 디코더(3/3/8비트 트리).</summary>
        private sealed class LenDecoder
        {
            private readonly ushort[] _choice = Init(2), _low = Init(128), _mid = Init(128), _high = Init(256);
            public uint Decode(RangeDecoder rc, int posState)
            {
                // The low and mid trees are chosen per posState (8 leaves each at posState << 3).
                // Results cover 0..7, 8..15 and 16..271; the copy later adds kMatchMinLen, giving
                // lengths 2..273.
                if (rc.DecodeBit(_choice, 0) == 0) return BitTree(rc, _low, posState << 3, 3);
                if (rc.DecodeBit(_choice, 1) == 0) return 8 + BitTree(rc, _mid, posState << 3, 3);
                return 16 + BitTree(rc, _high, 0, 8);
            }
        }

        public static int Decode(byte[] src, int off, int len, byte[] dst, int dstLen)
        {
            if (len < 5) throw new InvalidDataException("LZMA: 속성 없음");
            byte propByte = src[off];
            if (propByte >= 9 * 5 * 5) throw new InvalidDataException("LZMA: 잘못된 속성");
            // propByte = (pb * 5 + lp) * 9 + lc; for example, 93 gives lc 3, lp 0, pb 2.
            int lc = propByte % 9;
            int tmp = propByte / 9;
            int lp = tmp % 5, pb = tmp / 5;
            var rc = new RangeDecoder(src, off + 5, off + len);
            var isMatch = Init(kNumStates << kNumPosBitsMax);
            var isRep = Init(kNumStates);
            var isRepG0 = Init(kNumStates);
            var isRepG1 = Init(kNumStates);
            var isRepG2 = Init(kNumStates);
            var isRep0Long = Init(kNumStates << kNumPosBitsMax);
            var posSlot = Init(kNumLenToPosStates << 6);
            var posDec = Init(1 + kNumFullDistances - kEndPosModelIndex);
            var posAlign = Init(1 << kNumAlignBits);
            var lenDec = new LenDecoder(); var repDec = new LenDecoder();
            // Each literal context owns 0x300 probabilities: 256 for plain bytes, plus two
            // 256-entry sets used in matched mode.
            var litDec = Init(0x300 << (lc + lp));

            int state = 0; uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0;
            int pos = 0;
            int posMask = (1 << pb) - 1, litMask = (1 << lp) - 1;
            while (pos < dstLen)
            {
                int posState = pos & posMask;
                if (rc.DecodeBit(isMatch, (state << kNumPosBitsMax) + posState) == 0)
                {
                    // 리터럴
                    int prevByte = pos > 0 ? dst[pos - 1] : 0;
                    // The context comes from the low lp bits of pos and the top lc bits of the
                    // previous byte; with lc 3 and lp 0 it is prevByte >> 5, one of 8 tables.
                    int litOff = 0x300 * (((pos & litMask) << lc) + (prevByte >> (8 - lc)));
                    uint sym = 1;
                    // Right after a match, the byte at distance rep0 + 1 predicts the literal. Its
                    // bits act as context until a decoded bit differs, and then the plain loop
                    // below finishes the byte.
                    if (state >= 7)
                    {
                        // 매치 바이트 문맥.
                        int matchByte = dst[pos - (int)rep0 - 1];
                        do
                        {
                            int matchBit = (matchByte >> 7) & 1;
                            matchByte <<= 1;
                            uint bit = rc.DecodeBit(litDec, litOff + ((1 + matchBit) << 8) + (int)sym);
                            sym = (sym << 1) | bit;
                            if (matchBit != bit) break;
                        } while (sym < 0x100);
                    }
                    while (sym < 0x100) sym = (sym << 1) | rc.DecodeBit(litDec, litOff + (int)sym);
                    dst[pos++] = (byte)sym;
                    state = state < 4 ? 0 : state < 10 ? state - 3 : state - 6;
                    continue;
                }
                uint matchLen;
                if (rc.DecodeBit(isRep, state) != 0)
                {
                    if (pos == 0) throw new InvalidDataException("LZMA: 손상된 데이터");
                    if (rc.DecodeBit(isRepG0, state) == 0)
                    {
                        if (rc.DecodeBit(isRep0Long, (state << kNumPosBitsMax) + posState) == 0)
                        {
                            // Short rep: exactly one byte is copied from distance rep0 + 1, with
                            // no length decoded.
                            state = state < 7 ? 9 : 11;
                            dst[pos] = dst[pos - (int)rep0 - 1]; pos++;
                            continue;
                        }
                    }
                    else
                    {
                        uint dist;
                        if (rc.DecodeBit(isRepG1, state) == 0) dist = rep1;
                        else
                        {
                            if (rc.DecodeBit(isRepG2, state) == 0) dist = rep2;
                            else { dist = rep3; rep3 = rep2; }
                            rep2 = rep1;
                        }
                        rep1 = rep0; rep0 = dist;
                    }
                    matchLen = repDec.Decode(rc, posState);
                    state = state < 7 ? 8 : 11;
                }
                else
                {
                    rep3 = rep2; rep2 = rep1; rep1 = rep0;
                    matchLen = lenDec.Decode(rc, posState);
                    state = state < 7 ? 7 : 10;
                    int lenState = (int)Math.Min(matchLen, kNumLenToPosStates - 1);
                    uint posSlotV = BitTree(rc, posSlot, lenState << 6, 6);
                    if (posSlotV >= kStartPosModelIndex)
                    {
                        int numDirect = (int)(posSlotV >> 1) - 1;
                        uint distV = (2 | (posSlotV & 1)) << numDirect;
                        if (posSlotV < kEndPosModelIndex)
                            distV += BitTreeReverse(rc, posDec, (int)(distV - posSlotV), numDirect);
                        else
                        {
                            distV += rc.DirectBits(numDirect - kNumAlignBits) << kNumAlignBits;
                            distV += BitTreeReverse(rc, posAlign, 0, kNumAlignBits);
                        }
                        rep0 = distV;
                    }
                    else rep0 = posSlotV;
                    if (rep0 == 0xFFFFFFFFu) break; // 마커
                }
                int copyLen = (int)matchLen + kMatchMinLen;
                // rep0 holds the distance minus one, so rep0 >= pos would read before dst[0].
                if (rep0 >= pos) throw new InvalidDataException("LZMA: 잘못된 거리");
                // 겹침 복사는 정의상 바이트 단위.
                int from = pos - (int)rep0 - 1;
                // Stopping at dstLen cuts off a match that runs past the expected size instead of
                // throwing.
                for (int k = 0; k < copyLen && pos < dstLen; k++) dst[pos++] = dst[from + k];
            }
            return pos;
        }
    }
}
