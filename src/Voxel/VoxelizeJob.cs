/*
 * Builds a chunk's signed distance field and material indices from scene colliders over several
 * frames. Step works through all 17×17 lines on each of the three axes until the time budget runs
 * out. Each line is raycast in both directions, the hits become sorted entry and exit events, and
 * these are merged into solid intervals. Each of the line's 17 points then records inside or
 * outside, the distance to the nearest boundary and a material. After the last line, Finish takes
 * a vote across the three axes per point to write Sdf0 and Mat and marks the chunk voxelized. The
 * event and interval lists are static and shared by all jobs.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MapDestruction.Core;
using MapDestruction.Destruction;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Voxel
{
    /// <summary>
    /// 청크 한 개의 복셀화 작업(프레임 예산 안에서 나누어 진행).
    /// 청크의 17×17 격자선 × 3방향 = 867줄마다 양방향 레이캐스트로 솔리드 구간을 구하고,
    /// 17³ 지점마다 3방향 판정의 다수결로 SDF 부호/거리와 재질을 낸다.
    /// 레이캐스트 결과 순서가 보장되지 않으므로 이벤트를 정렬한 뒤 구간을 만든다.
    /// </summary>
    public sealed class VoxelizeJob
    {
        public readonly VoxelChunk Chunk;
        public bool Done { get; private set; }

        private const int P = 17;        // 지점 격자 한 변 수
        private const int N = 16;        // 복셀 수(한 변)
        private const float Margin = 4f;   // 캐스트 구간 양끝 여유(m)
        private const int MaxHitsPerPass = 24;

        // 지점별 상태(3축×17×17×17)
        private readonly float[] _dist = new float[3 * P * P * P];
        /// <summary>
        /// Each array holds three blocks, one per axis, each indexed like the chunk's 17³ points.
        /// </summary>
        private readonly sbyte[] _state = new sbyte[3 * P * P * P];   // -1 없음 / 0 밖 / 1 안
        private readonly byte[] _mat = new byte[3 * P * P * P];

        private readonly int[] _coord = new int[3];   // 좌표 계산 재사용(할당 제거)

        /// <summary>
        /// Both persist between Step calls; within the current axis, u = _line % 17 and v = _line /
        /// 17.
        /// </summary>
        private int _axis, _line;

        public VoxelizeJob(VoxelChunk ch) { Chunk = ch; }

        /// <summary>예산(ms) 안에서 줄을 진행. 모두 끝나면 true.</summary>
        public bool Step(Stopwatch sw, double budgetMs)
        {
            // At least one line runs per call even when the budget is already spent, because the
            // time check comes after the line.
            while (_axis < 3)
            {
                ProcessLine(_axis, _line % P, _line / P);
                _line++;
                if (_line >= P * P) { _line = 0; _axis++; }
                if (sw.Elapsed.TotalMilliseconds > budgetMs) break;
            }
            // Finish runs once, on the call that completes the last axis; later calls just return
            // true.
            if (_axis >= 3 && !Done)
            {
                Finish();
                Done = true;
            }
            return Done;
        }

        // =========================================================
        // 줄 처리: 한 격자선 위 17 지점의 솔리드 여부
        // =========================================================
        private static readonly List<Ev> _events = new List<Ev>(64);
        private static readonly List<Interval> _intervals = new List<Interval>(32);
        /// <summary>
        /// Putting entries before exits at equal t keeps touching solids joined in one interval
        /// instead of closing and reopening.
        /// </summary>
        private static readonly System.Comparison<Ev> _cmp = (p, q) =>
        {
            int c = p.T.CompareTo(q.T);
            if (c != 0) return c;
            if (p.Enter != q.Enter) return p.Enter ? -1 : 1;
            return 0;
        };

        private struct Ev { public float T; public bool Enter; public byte Mat; }
        private struct Interval { public float A, B; public byte Mat; }

        private void ProcessLine(int a, int u, int v)
        {
            // b and c are the two axes across the line, taken cyclically; e.g. a = 1 (y) gives b =
            // 2 and c = 0.
            int b = (a + 1) % 3, c = (a + 2) % 3;
            float cell = Chunk.Cell;
            // The line spans the chunk plus Margin at both ends; e.g. cell 0.1 gives 1.6 + 8 =
            // 9.6.
            float len = N * cell + 2f * Margin;
            var start = Chunk.Origin;
            start[b] += u * cell;
            start[c] += v * cell;
            start[a] -= Margin;
            var dir = V3.Axis(a);

            _events.Clear();
            CastPass(start, dir, len, true);
            // The backward pass starts at the far end; its hits become exits, converted to forward
            // t inside CastPass.
            CastPass(start + dir * len, -dir, len, false);
            // 레이캐스트 산출 순서가 보장되지 않으므로 정렬(같은 t 에서는 입장이 퇴장보다 먼저).
            _events.Sort(_cmp);
            BuildIntervals(len);

            for (int k = 0; k <= N; k++)
            {
                // 축 순서에 맞춰 지점 좌표를 만든다.
                var coord = _coord;
                coord[b] = u; coord[c] = v;
                coord[a] = k;
                int id = VoxelChunk.Idx(coord[0], coord[1], coord[2]);
                int i = a * (P * P * P) + id;
                // With no intervals this axis abstains (-1) rather than voting outside.
                if (_intervals.Count == 0)
                {
                    _state[i] = -1;   // 매질 구간 없음 → 이 지점 이 축 방향 판정 보류
                    continue;
                }
                // Point k sits at Margin + k·cell because the line starts Margin before the chunk
                // origin.
                float t = Margin + k * cell;
                bool inside = false;
                float nearDist = float.MaxValue;
                byte nearMat = 0;
                for (int m = 0; m < _intervals.Count; m++)
                {
                    var iv = _intervals[m];
                    if (t >= iv.A && t <= iv.B) inside = true;
                    float dA = System.MathF.Abs(t - iv.A), dB = System.MathF.Abs(t - iv.B);
                    float dd = System.MathF.Min(dA, dB);
                    // The nearest boundary decides the material; at equal distance, an interval
                    // that contains the point wins.
                    if (dd < nearDist || (t >= iv.A && t <= iv.B && dd <= nearDist))
                    { nearDist = dd; nearMat = iv.Mat; }
                }
                _state[i] = (sbyte)(inside ? 1 : 0);
                // The distance is capped at two cells, the same cap Finish uses for empty points.
                _dist[i] = System.MathF.Min(nearDist, cell * 2f);
                _mat[i] = nearMat;
            }
        }

        private static void CastPass(V3 start, V3 dir, float L, bool forward)
        {
            var d = dir.U;
            float traveled = 0f;
            int mask = StaticIndex.MapLayerMask;
            // Each pass stops after 24 hits or at the line's end; after a hit the cursor moves Eps
            // past it so the next cast begins beyond the surface just found.
            for (int n = 0; n < MaxHitsPerPass && traveled < L; n++)
            {
                var origin = (start + dir * traveled).U;
                if (!Physics.Raycast(origin, d, out RaycastHit h, L - traveled, mask, QueryTriggerInteraction.Ignore))
                    break;
                float t = traveled + h.distance;
                var c = h.collider;
                // Hits on non-map colliders still advance the cursor but add no event.
                if (c != null && StaticIndex.IsMapCollider(c))
                {
                    // Backward hits are mapped to forward t as L − t and recorded as exits.
                    _events.Add(new Ev
                    {
                        T = forward ? t : (L - t),
                        Enter = forward,
                        Mat = MaterialPalette.ForCollider(c)
                    });
                }
                traveled = t + Eps;
            }
        }

        private const float Eps = 0.002f;

        // =========================================================
        // 이벤트 → 매질 구간
        // =========================================================
        private static void BuildIntervals(float L)
        {
            _intervals.Clear();
            // maxThick, at least 0.05, stands in for the solid's thickness when only one side of
            // it was hit.
            float maxThick = System.MathF.Max(0.05f, Settings.AssumedThickness.Value);
            int depth = 0; float st = 0f; float lastT = 0f;
            byte mat = 0;
            foreach (var e in _events)
            {
                if (e.Enter)
                {
                    if (depth == 0) { st = e.T; mat = e.Mat; }
                    depth++;
                }
                else
                {
                    // An exit with nothing open means the entry side was missed; the interval
                    // reaches back at most maxThick and never before the previous event, e.g.
                    // lastT 2.0, exit 2.3 and thickness 0.2 give 2.1..2.3.
                    if (depth == 0)
                    {
                        float a = System.MathF.Max(lastT, e.T - maxThick);
                        if (e.T - a > 1e-4f) _intervals.Add(new Interval { A = a, B = e.T, Mat = e.Mat });
                    }
                    else
                    {
                        depth--;
                        // Nested entries are counted so overlapping colliders form one interval
                        // carrying the first entry's material.
                        if (depth == 0) _intervals.Add(new Interval { A = st, B = e.T, Mat = mat });
                    }
                }
                lastT = e.T;
            }
            // An entry that never closed extends by maxThick, but not before the last event and
            // not past L.
            if (depth > 0)
            {
                float b = System.MathF.Min(L, System.MathF.Max(st + maxThick, lastT));
                _intervals.Add(new Interval { A = st, B = b, Mat = mat });
            }
        }

        // =========================================================
        // 3방향 다수결 → 복셀 SDF/재질
        // =========================================================
        private void Finish()
        {
            float cell = Chunk.Cell;
            float far = cell * 2f;
            for (int i = 0; i < P * P * P; i++)
            {
                int inCount = 0, outCount = 0; float inD = float.MaxValue, outD = float.MaxValue;
                byte inMat = 0, outMat = 0;
                for (int ax = 0; ax < 3; ax++)
                {
                    int j = ax * (P * P * P) + i;
                    int s = _state[j];
                    if (s < 0) continue;
                    if (s == 1) { inCount++; if (_dist[j] < inD) { inD = _dist[j]; inMat = _mat[j]; } }
                    else { outCount++; if (_dist[j] < outD) { outD = _dist[j]; outMat = _mat[j]; } }
                }
                // No axis saw any solid, so the point is treated as far outside with no material.
                if (inCount == 0 && outCount == 0)
                {
                    Chunk.Sdf0[i] = far;
                    Chunk.Mat[i] = 0;
                    continue;
                }
                // Majority vote, with ties going to inside when its boundary is at least as close;
                // e.g. one inside, one outside and one abstaining with inD 0.03 and outD 0.05 give
                // solid with Sdf0 = −0.03.
                bool solid = inCount > outCount || (inCount == outCount && inD <= outD);
                Chunk.Sdf0[i] = solid ? -System.MathF.Min(inD, far) : System.MathF.Min(outD, far);
                // Outside points take the nearest material from an outside vote when it is
                // nonzero, otherwise from an inside vote, so empty points next to a surface still
                // carry a material.
                Chunk.Mat[i] = solid ? inMat : (outMat != 0 ? outMat : inMat);
            }
            Chunk.Voxelized = true;
        }
    }
}
