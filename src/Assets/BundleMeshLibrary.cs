/*
 * Indexes the meshes found in the game's bundle files and hands out decoded copies without
 * blocking the caller. BeginIndex starts a background scan that groups mesh summaries by name.
 * TryGet is then polled with the same arguments, and it returns Pending until the index is built
 * and then until the chosen candidate has been decoded. The index, in-flight decodes, a small
 * recently used cache and a failure memo are static, and BeginIndex resets them together. Until
 * BeginIndex has run, TryGet can only return Failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using MapDestruction.Core;
using MapDestruction.Util;

namespace MapDestruction.Assets
{
    /// <summary>
    /// 게임 번들 속 Mesh(클래스 43) 색인. 이름·정점 수·서브메시 수로 후보를 찾고 pick 점수로 고른 뒤
    /// 백그라운드에서 디코드한다. 결과는 작은 캐시에, 실패는 사유와 함께 기억한다.
    /// </summary>
    internal static class BundleMeshLibrary
    {
        /// <summary>
        /// Pending means the caller should ask again later with the same arguments. Failed always
        /// comes with a reason in why.
        /// </summary>
        public enum Status { Ok, Pending, Failed }

        /// <summary>
        /// One indexed mesh: the path of the bundle it came from and the summary read there. TryGet
        /// filters on the summary, and Decode uses it to find the object again.
        /// </summary>
        private sealed class Loc { public string Bundle; public MeshSummary Summary; }

        /// <summary>마지막 Pending 이 색인 작성 때문이었으면 true(아니면 디코드 대기).</summary>
        public static bool LastPendingWasIndex { get; private set; }

        private static BackgroundJobs.Job _indexJob;
        /// <summary>
        /// Stays null until the first TryGet after the index job finishes. It is keyed by mesh
        /// name, and each list holds every same-named mesh from all bundles.
        /// </summary>
        private static Dictionary<string, List<Loc>> _index;
        /// <summary>
        /// Keyed by candidate, so repeated polls for the same mesh share one decode job.
        /// </summary>
        private static readonly Dictionary<Loc, BackgroundJobs.Job> _decoding = new();
        private static readonly List<(Loc loc, DecodedMesh dm)> _cache = new(); // 최근 것이 뒤
        private const int CacheSize = 8;
        /// <summary>
        /// A request that found no such mesh and a candidate that failed to decode are both
        /// answered from here on later calls, with no rescan or redecode.
        /// </summary>
        private static readonly Dictionary<object, string> _failed = new(); // Loc 또는 "이름|정점|서브메시"

        public static void BeginIndex(string root)
        {
            _index = null; _decoding.Clear(); _cache.Clear(); _failed.Clear();
            _indexJob = BackgroundJobs.Run(() => BuildIndex(root));
        }

        public static Status TryGet(string name, int vertexCount, int subMeshCount, Func<V3, V3, float> pick,
            out DecodedMesh dm, out string why)
        {
            dm = null; why = null;
            if (_indexJob == null) { why = "게임 파일 색인 없음"; return Status.Failed; }
            if (!_indexJob.Done) { LastPendingWasIndex = true; why = "게임 파일 색인 중"; return Status.Pending; }
            if (_indexJob.Error != null) { why = "게임 파일 색인 실패: " + _indexJob.Error; return Status.Failed; }
            // The job result is adopted only once. A result of any other type becomes an empty
            // index, so every later lookup reports the mesh as not found.
            _index ??= _indexJob.Result as Dictionary<string, List<Loc>> ?? new();

            // For example, name "Rock" with 120 vertices and 2 sub-meshes gives "Rock|120|2".
            string key = name + "|" + vertexCount + "|" + subMeshCount;
            if (_failed.TryGetValue(key, out why)) return Status.Failed;
            Loc best = null; float bestScore = float.MaxValue; bool any = false;
            if (_index.TryGetValue(name ?? "", out var list))
                foreach (var l in list)
                {
                    if (l.Summary.VertexCount != vertexCount || l.Summary.SubMeshCount != subMeshCount) continue;
                    any = true;
                    float sc = pick(l.Summary.Center, l.Summary.Extent);
                    // A negative score rejects a candidate, and the lowest remaining score wins.
                    // On a tie the earlier candidate stays, because the comparison is strict.
                    if (sc >= 0f && sc < bestScore) { bestScore = sc; best = l; }
                }
            if (best == null)
            {
                // Only the not-found result is memoized under the request key. A rejection by pick
                // is not remembered, so a later call with another pick is scored afresh.
                why = any ? "게임 파일의 후보가 위치·크기와 맞지 않음"
                          : _failed[key] = $"게임 파일에 같은 메시 없음 ({name}, 정점 {vertexCount}, 서브메시 {subMeshCount})";
                return Status.Failed;
            }
            if (_failed.TryGetValue(best, out why)) return Status.Failed;
            // On a cache hit the entry moves to the end, which keeps the list ordered from least
            // to most recently used.
            for (int i = 0; i < _cache.Count; i++)
                if (_cache[i].loc == best)
                {
                    var hit = _cache[i]; _cache.RemoveAt(i); _cache.Add(hit);
                    dm = hit.dm; return Status.Ok;
                }
            if (!_decoding.TryGetValue(best, out var job))
                _decoding[best] = job = BackgroundJobs.Run(() => Decode(best));
            // False marks this Pending as a wait for the decode rather than for the index.
            if (!job.Done) { LastPendingWasIndex = false; why = "게임 파일에서 읽는 중"; return Status.Pending; }
            // The job is dropped before its result is checked, so a failed decode is answered from
            // _failed on later calls instead of being rerun.
            _decoding.Remove(best);
            dm = job.Result as DecodedMesh;
            // Decode returns either the mesh or a reason string. The job error, or "?", fills in
            // when neither is present.
            if (dm == null) { _failed[best] = why = (job.Result as string) ?? job.Error ?? "?"; return Status.Failed; }
            _cache.Add((best, dm));
            // With CacheSize 8, adding a ninth entry evicts the first one, which is the least
            // recently used.
            if (_cache.Count > CacheSize) _cache.RemoveAt(0);
            return Status.Ok;
        }

        // ── 백그라운드 작업 ──
        private static object BuildIndex(string root)
        {
            var sw = Stopwatch.StartNew();
            var idx = new Dictionary<string, List<Loc>>();
            // A missing folder yields an empty index rather than an error, so TryGet later reports
            // every mesh as not found.
            if (!Directory.Exists(root)) { Log.Queue($"게임 파일 폴더 없음: {root}"); return idx; }
            int files = 0, meshes = 0, bad = 0;
            foreach (var path in Directory.EnumerateFiles(root, "*.bundle", SearchOption.AllDirectories))
            {
                files++;
                // A bundle that cannot be opened is counted as bad and skipped. Each bundle is
                // disposed before the next one is opened.
                using var b = BundleFile.Open(path, out string why);
                if (b == null) { bad++; Log.Queue($"게임 파일 건너뜀: {Path.GetFileName(path)} — {why}"); continue; }
                foreach (var e in b.Entries)
                {
                    if ((e.Flags & 4) == 0) continue; // 직렬화 파일만(.resS 등은 제외)
                    SerializedFile sf;
                    try { sf = Load(b, e); }
                    catch (Exception ex) { bad++; Log.Queue($"게임 파일 읽기 실패: {Path.GetFileName(path)}/{e.Name} — {ex.Message}"); continue; }
                    foreach (var o in sf.Objects)
                    {
                        // Reading each summary has its own guard, so one unreadable mesh does not
                        // stop the rest of the file.
                        if (o.ClassId != 43) continue;
                        try
                        {
                            var s = MeshAsset.ReadSummary(sf, o);
                            if (string.IsNullOrEmpty(s.Name)) continue;
                            if (!idx.TryGetValue(s.Name, out var l)) idx[s.Name] = l = new List<Loc>();
                            l.Add(new Loc { Bundle = path, Summary = s });
                            meshes++;
                        }
                        catch (Exception) { bad++; }
                    }
                }
            }
            Log.Queue($"게임 파일 색인 완료: 번들 {files}개, 메시 {meshes}개, 실패 {bad}개 ({sw.ElapsedMilliseconds}ms)");
            return idx;
        }

        /// <summary>
        /// Reopens the recorded bundle, finds the entry by the summary's Cab and the object by its
        /// PathId, then decodes it. Failures come back as a reason string instead of an exception.
        /// </summary>
        private static object Decode(Loc l)
        {
            var sw = Stopwatch.StartNew();
            string why;
            try
            {
                using var b = BundleFile.Open(l.Bundle, out why);
                var e = b?.Find(l.Summary.Cab);
                var sf = e != null ? Load(b, e) : null;
                var o = sf?.Objects.Find(x => x.PathId == l.Summary.PathId);
                // Once the bundle has opened, why is reset here, left null if the object was found
                // so that MeshAsset.Decode can set it.
                if (b != null) why = o == null ? "번들 안에서 메시를 못 찾음" : null;
                var dm = o != null ? MeshAsset.Decode(b, sf, o, out why) : null;
                if (dm != null)
                {
                    Log.Queue($"게임 파일에서 메시 읽음: {dm.Name} (정점 {dm.Pos.Length}, {sw.ElapsedMilliseconds}ms)");
                    return dm;
                }
            }
            catch (Exception ex) { why = ex.Message; }
            // Every failure path, thrown exceptions included, ends here, gets the mesh name
            // prefixed and is logged.
            why = $"게임 파일 디코드 실패 ({l.Summary.Name}): {why ?? "?"}";
            Log.Queue(why);
            return why;
        }

        private static SerializedFile Load(BundleFile b, BundleFile.Entry e)
        {
            // A byte array cannot be longer than int.MaxValue. The whole serialized entry is read
            // into memory before it is parsed.
            if (e.Size > int.MaxValue) throw new InvalidDataException("직렬화 파일이 너무 큼");
            var buf = new byte[e.Size];
            b.Read(e, 0, buf, 0, buf.Length);
            return SerializedFile.Parse(new DataReader(buf), e.Name);
        }
    }
}
