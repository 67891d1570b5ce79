/*
 * Decodes one raw LZ4 block from src[srcOff..srcOff+srcLen) into dst by repeating token,
 * literal-run and back-reference steps until the input is consumed, and returns the number of
 * bytes written. Any bad length, offset or bound throws InvalidOperationException rather than
 * writing past dstLen.
 */
using System;

namespace MapDestruction.Assets
{
    /// <summary>LZ4 블록 디코딩(몸통만, 최소 구현).</summary>
    internal static class Lz4
    {
        public static int Decode(byte[] src, int srcOff, int srcLen, byte[] dst, int dstLen)
        {
            int i = srcOff, end = srcOff + srcLen, o = 0;
            while (i < end)
            {
                int token = src[i++];
                int ll = token >> 4;
                if (ll == 15)
                {
                    int b;
                    // A nibble of 15 continues in extra bytes, each added, until one is below 255;
                    // nibble 15 followed by bytes 255 and 3 gives 273.
                    do { if (i >= end) throw new InvalidOperationException("LZ4: 리터럴 길이 손상"); b = src[i++]; ll += b; } while (b == 255);
                }
                if (ll > 0)
                {
                    if (i + ll > end || o + ll > dstLen) throw new InvalidOperationException("LZ4: 리터럴 범위 초과");
                    Buffer.BlockCopy(src, i, dst, o, ll); i += ll; o += ll;
                }
                if (i >= end) break; // 마지막 시퀀스
                if (i + 2 > end) throw new InvalidOperationException("LZ4: 오프셋 손상");
                int off = src[i] | (src[i + 1] << 8); i += 2;
                // An offset of 0, or one larger than the bytes already written, would read outside
                // the output.
                if (off == 0 || off > o) throw new InvalidOperationException("LZ4: 잘못된 오프셋");
                int ml = token & 15;
                if (ml == 15)
                {
                    int b;
                    do { if (i >= end) throw new InvalidOperationException("LZ4: 일치 길이 손상"); b = src[i++]; ml += b; } while (b == 255);
                }
                ml += 4;
                if (o + ml > dstLen) throw new InvalidOperationException("LZ4: 출력 범위 초과");
                int from = o - off;
                // With off 1 and ml 5, the byte-wise path writes the last byte five times.
                if (off >= ml) { Buffer.BlockCopy(dst, from, dst, o, ml); o += ml; } // 겹치지 않으면 한 번에
                else { for (int k = 0; k < ml; k++) dst[o++] = dst[from + k]; } // 겹치면 바이트 단위(복제 규칙)
            }
            return o;
        }
    }
}
