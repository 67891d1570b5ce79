/*
 * Replaces one static map collider with mesh-collider pieces cut from its triangles, one piece per
 * chunk group, so regions can later be split away or detached. There are two paths.
 * TryCreate/FromMesh build every group at once in the constructor. Prepare reads and extracts
 * group meshes on a worker thread, BeginPrepared records them, and BuildStep applies them over
 * several frames within a time budget. The original collider is disabled only after every group
 * exists, and its rigidbody is frozen if needed, so the map never shows a gap. SplitOff and Detach
 * rebuild the affected pieces, and Restore destroys all pieces and re-enables the original.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MapDestruction.Core;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;

namespace MapDestruction.Destruction
{
    public sealed class ColliderTakeover
    {
        public readonly StaticIndex.ColliderEntry Entry;
        /// <summary>
        /// Created only for entries marked UnderBody, at the moment the original is disabled; it
        /// watches the original collider's transform.
        /// </summary>
        public MoveWatch Watch { get; private set; }
        /// <summary>
        /// Starts true because the synchronous constructor finishes everything; the prepared
        /// constructor sets it false until BuildStep performs the swap.
        /// </summary>
        public bool Ready { get; private set; } = true;

        private readonly Collider _orig;
        private readonly ChunkedMesh _cm;
        private readonly byte _palette;
        private readonly string _name;
        /// <summary>
        /// Holds a rigidbody only if this takeover switched it to kinematic, so Restore reverts
        /// exactly that change and leaves bodies that were already kinematic alone.
        /// </summary>
        private Rigidbody _madeKinematic;

        // 대상 하나당 묶음이 이 이상이면 인수하지 않는다.
        private const int MaxGroups = 2500;

        // 단계 인수: 큐 진입 중에는 원본 콜라이더가 그대로 맵에 있으므로,
        // 준비됐으면 묶음씩 만들고 마지막 순간에 교체한다(순간 튐/구멍 방지).
        private Prepared _prep;
        /// <summary>
        /// Holds the groups still to be built on the prepared path. It stays null on the
        /// synchronous path, where Ready is already true, so BuildStep and AbortBuild return before
        /// touching it.
        /// </summary>
        private readonly Queue<ChunkedMesh.Group> _buildQueue;

        public static ColliderTakeover TryCreate(StaticIndex.ColliderEntry e, out string fail)
        {
            fail = null;
            MeshData md;
            // Reader exceptions become the fail message; a null result returns null and keeps
            // whatever fail the reader set.
            try { md = MeshReader.ReadCollider(e.Collider, e.Box, out fail); }
            catch (Exception ex) { fail = ex.Message; return null; }
            if (md == null) return null;
            return FromMesh(e, md, out fail);
        }

        /// <summary>읽은 메시로 바로 인수한다(동기 경로; 여기서 묶음이 생성된다).</summary>
        public static ColliderTakeover FromMesh(StaticIndex.ColliderEntry e, MeshData md, out string fail)
        {
            fail = null;
            int maxTri = Core.Settings.MaxTakeoverTriangles.Value;
            if (md.TriangleCount > maxTri)
            {
                fail = $"삼각형 {md.TriangleCount}개로 너무 큼";
                return null;
            }
            // The group chunk size is chosen from the mesh bounds, and maxTri lets ChunkedMesh
            // report Overflow when a split would exceed the limit.
            ChunkedMesh cm = new ChunkedMesh(md, VoxelWorld.ChunkWorld, RenderTakeover.GroupChunksFor(md.ComputeBounds()), maxTri);
            if (cm.Overflow) { fail = "묶음 분할 후 삼각형이 너무 많음"; return null; }
            if (cm.GroupCount > MaxGroups) { fail = $"묶음 {cm.GroupCount}개로 너무 넓음"; return null; }
            return new ColliderTakeover(e, cm);
        }

        /// <summary>
        /// 읽기+분할+묶음 추출(방대한 부분)을 워커스레드에서 끝낸다. 조각 오브젝트 생성
        /// (게임오브젝트)은 메인스레드에서 뒤따른다.
        /// </summary>
        public static Prepared Prepare(MeshReader.Deferred d, out string fail)
        {
            // This runs on a worker thread, so it does only pure mesh work and creates no Unity
            // objects.
            MeshData md = d.Build(out fail);
            if (md == null) return null;
            int maxTri = Core.Settings.MaxTakeoverTriangles.Value;
            if (md.TriangleCount > maxTri)
            {
                fail = $"삼각형 {md.TriangleCount}개로 너무 큼 (한도 {maxTri})";
                return null;
            }
            ChunkedMesh cm = new ChunkedMesh(md, VoxelWorld.ChunkWorld, RenderTakeover.GroupChunksFor(md.ComputeBounds()), maxTri);
            if (cm.Overflow) { fail = "묶음 분할 후 삼각형이 너무 많음"; return null; }
            if (cm.GroupCount > MaxGroups) { fail = $"묶음 {cm.GroupCount}개로 너무 넓음"; return null; }
            Prepared p = new Prepared { Cm = cm };
            // Each non-empty group's submesh index lists are concatenated and extracted into
            // standalone MeshData keyed by group; BuildGroup later consumes these instead of
            // extracting on the main thread.
            foreach (ChunkedMesh.Group g in cm.Groups)
            {
                if (g.TriangleCount <= 0) continue;
                p.GroupData[g.Key] = cm.Src.Extract(new List<int>[] { Merge(g.Sub) });
            }
            return p;
        }

        /// <summary>준비된 것으로 인수를 기록한다(빈 껍데기; 묶음은 단계별로 채운다).</summary>
        public static ColliderTakeover BeginPrepared(StaticIndex.ColliderEntry e, Prepared p)
        {
            // No GameObjects exist yet; the caller must call BuildStep until it returns true, or
            // call AbortBuild.
            return new ColliderTakeover(e, p);
        }

        private readonly Dictionary<Int3, Piece> _groups = new Dictionary<Int3, Piece>();   // 콜라이더 조각은 묶음당 하나
        private readonly Dictionary<Int3, Piece> _chunks = new Dictionary<Int3, Piece>();   // 분리된 청크 조각 — 국소 파괴 연산의 기반

        private sealed class Piece { public MeshData Base; public GameObject Go; public MeshCollider Mc; public Mesh Mesh; }

        /// <summary>워커스레드에서 읽고 자른 결과.</summary>
        public sealed class Prepared
        {
            internal ChunkedMesh Cm;
            internal readonly Dictionary<Int3, MeshData> GroupData = new Dictionary<Int3, MeshData>();
        }

        private ColliderTakeover(StaticIndex.ColliderEntry e, Prepared p)
        {
            Entry = e; _orig = e.Collider; _name = _orig.gameObject.name;
            _palette = MaterialPalette.ForCollider(_orig);
            _cm = p.Cm;
            _prep = p;
            // The queue holds every group, empty ones included; BuildGroup simply skips empty
            // groups.
            _buildQueue = new Queue<ChunkedMesh.Group>(_cm.Groups);
            Ready = false;   // 원본 콜라이더는 끝까지 그대로 둔다
        }

        /// <summary>인수 작업을 여러 프레임으로 분산(예산 ms 안에서 묶음을 만든다).</summary>
        public bool BuildStep(double budgetMs)
        {
            if (Ready) return true;
            Stopwatch sw = Stopwatch.StartNew();
            bool first = true;
            // The first flag guarantees one group per call even with a zero budget. Example: with
            // a 2 ms budget and 1.5 ms per group, a call builds two groups, because the second
            // starts at 1.5 < 2.
            while (_buildQueue.Count > 0 && (first || sw.Elapsed.TotalMilliseconds < budgetMs))
            {
                first = false;
                BuildGroup(_buildQueue.Dequeue());
            }
            if (_buildQueue.Count > 0) return false;
            // 교체: 원본 off, 묶음들은 이미 on.
            _prep = null;
            try
            {
                Rigidbody rb = _orig.attachedRigidbody;
                // A non-kinematic body owning the original is frozen and remembered for Restore;
                // any failure here is swallowed so the swap still completes.
                if (rb != null && !rb.isKinematic) { rb.isKinematic = true; _madeKinematic = rb; }
            }
            catch { }
            _orig.enabled = false;
            if (Entry.UnderBody) Watch = new MoveWatch(_orig.transform);
            Ready = true;
            Log.Debug($"콜라이더 인수(큰 메시): {_name} (묶음 {_cm.GroupCount})");
            return true;
        }

        /// <summary>남아 있던 묶음 오브젝트를 돌려준다(준비 중 해제).</summary>
        public void AbortBuild()
        {
            if (Ready) return;
            // During preparation the original was never disabled, so destroying the built pieces
            // is enough; once Ready, Restore is the undo path.
            foreach (Piece p in _groups.Values) Destroy(p);
            _groups.Clear();
            _buildQueue.Clear();
        }

        /// <summary>동기 경로: 한 번에 전부 만든다.</summary>
        private ColliderTakeover(StaticIndex.ColliderEntry e, ChunkedMesh cm)
        {
            Entry = e;
            _orig = e.Collider;
            _name = _orig.gameObject.name;
            _palette = MaterialPalette.ForCollider(_orig);
            _cm = cm;
            // Here _prep is null, so every group is extracted from the source on the main thread.
            foreach (ChunkedMesh.Group g in _cm.Groups) BuildGroup(g);
            try
            {
                Rigidbody rb = _orig.attachedRigidbody;
                if (rb != null && !rb.isKinematic) { rb.isKinematic = true; _madeKinematic = rb; }
            }
            catch { }
            _orig.enabled = false;
            if (e.UnderBody) Watch = new MoveWatch(_orig.transform);
            Log.Debug($"콜라이더 인수: {_name} (묶음 {_cm.GroupCount})");
        }

        /// <summary>
        /// 부모=DestructionManager.Root, 팔레트/타격속성을 갖춘 새 조각 콜라이더
        /// 오브젝트(이형 대상에서도 같은 생성기를 쓴다).
        /// </summary>
        public static GameObject CreateColliderPiece(string name, int layer, PhysicMaterial pm,
                                                     GameObject impactSource, byte palette, out MeshCollider mc)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(DestructionManager.Root, false);
            go.layer = layer;
            mc = go.AddComponent<MeshCollider>();
            try
            {
                // Cooking options are set inside try; on failure the collider keeps Unity's
                // defaults.
                mc.cookingOptions = MeshColliderCookingOptions.EnableMeshCleaning
                                    | MeshColliderCookingOptions.WeldColocatedVertices
                                    | MeshColliderCookingOptions.UseFastMidphase;
            }
            catch { }
            if (pm != null) mc.sharedMaterial = pm;
            Core.SlzBridge.CopyImpactProperties(impactSource, go);
            // Registers the new collider with its palette in StaticIndex; Destroy(Piece)
            // unregisters it.
            StaticIndex.RegisterPiece(mc, palette);
            return go;
        }

        private GameObject NewPiece(string name, out MeshCollider mc)
        {
            PhysicMaterial pm = null;
            // If the material cannot be read, pm stays null and the piece gets no physics
            // material.
            try { pm = _orig.sharedMaterial; } catch { }
            return CreateColliderPiece(name, _orig.gameObject.layer, pm, _orig.gameObject, _palette, out mc);
        }

        /// <summary>정점/인덱스를 메시에 담아 콜라이더에 적용한다.</summary>
        public static void ApplyMesh(MeshCollider mc, ref Mesh mesh, List<V3> pos, List<int> idx, string name)
        {
            // The mesh is created on first use and then reused and cleared on every rebuild of the
            // same piece.
            if (mesh == null) mesh = new Mesh();
            mesh.Clear();
            mesh.name = name;
            // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
            // stop at 65535.
            if (pos.Count > 65000) UnityApi.SetIndexFormat32(mesh);
            Vector3[] va = new Vector3[pos.Count];
            for (int i = 0; i < va.Length; i++) va[i] = pos[i].U;
            mesh.vertices = new Il2CppStructArray<Vector3>(va);
            mesh.triangles = new Il2CppStructArray<int>(idx.ToArray());
            mesh.RecalculateBounds();
            mc.sharedMesh = null;        // 다시 쿠킹되도록 강제 재할당
            mc.sharedMesh = mesh;
        }

        /// <summary>
        /// Concatenates the submesh index lists in order; an empty array yields an empty list.
        /// </summary>
        private static List<int> Merge(List<int>[] subs)
        {
            List<int> o = new List<int>();
            foreach (List<int> l in subs) o.AddRange(l);
            return o;
        }

        private void BuildGroup(ChunkedMesh.Group g)
        {
            _groups.TryGetValue(g.Key, out Piece p);
            if (g.TriangleCount == 0)
            {
                if (p?.Go != null) p.Go.SetActive(false);
                return;
            }
            if (p == null) _groups[g.Key] = p = new Piece();
            // 백그라운드로 만든 묶음이 있으면 메인스레드에서는 메시 할당/콜라이더 설정만.
            MeshData md = null;
            if (_prep != null && _prep.GroupData.TryGetValue(g.Key, out MeshData pre))
            {
                md = pre;
                _prep.GroupData.Remove(g.Key);   // 이중 적용 방지
            }
            // Fallback extraction on the main thread, used on the synchronous path and for groups
            // made dirty after the swap.
            if (md == null) md = _cm.Src.Extract(new List<int>[] { Merge(g.Sub) });
            if (p.Go == null) p.Go = NewPiece("MD_C_" + _name, out p.Mc);
            ApplyMesh(p.Mc, ref p.Mesh, md.Pos, md.Sub[0], "MD_C_" + _name);
            p.Go.SetActive(true);
        }

        // ------------------------------------------------------------------
        public void SplitOff(Func<V3, V3, bool> pred, Box3 region)
        {
            // _cm updates the groups and lists the changed ones in dirty; detached chunk pieces
            // are no longer part of any group, so each is tested separately.
            List<ChunkedMesh.Group> dirty = new List<ChunkedMesh.Group>();
            _cm.SplitOff(pred, region, dirty);
            foreach (KeyValuePair<Int3, Piece> kv in _chunks)
            {
                Piece cp = kv.Value;
                if (cp.Base == null) continue;
                if (!cp.Base.ComputeBounds().Intersects(region)) continue;  // 교차하지 않으므로 변경도 없음
                // A chunk piece is rebuilt only when SplitOff on its own base mesh reports removed
                // geometry.
                if (cp.Base.SplitOff(pred) != null) RebuildChunk(kv.Key);
            }
            foreach (ChunkedMesh.Group g in dirty) BuildGroup(g);
        }

        /// <summary>구 안에 걸치는 청크 키를 모은다.</summary>
        public void CollectChunksInSphere(V3 c, float r, List<Int3> outKeys)
        {
            _cm.CollectChunks(c, r, outKeys);
        }

        public bool IsDetached(Int3 key) { return _cm.IsDetached(key); }

        /// <summary>이미 분리된 청크도 "가진 것"으로 본다.</summary>
        public bool HasChunk(Int3 key) { return _cm.Covers(key); }

        /// <summary>국소 파괴가 뜯어낼 청크를 묶음에서 빼고 별도 조각으로 만들어 분리 완료로 기록한다.</summary>
        public void Detach(Int3 key)
        {
            // Returns the chunk's mesh and the group it was removed from; that group is then
            // rebuilt without the chunk.
            MeshData chunkBase = _cm.Detach(key, out ChunkedMesh.Group emptied);
            if (chunkBase != null)
            {
                chunkBase.Sub = new List<int>[] { Merge(chunkBase.Sub) }; // 청크 조각은 서브메시 하나
                _chunks[key] = new Piece { Base = chunkBase };
                RebuildChunk(key);
            }
            if (emptied != null) BuildGroup(emptied);
        }

        private static Box3 ChunkBox(Int3 k)
        {
            float w = VoxelWorld.ChunkWorld;
            // Chunk key times ChunkWorld gives the world box. Example: with ChunkWorld 2, key
            // (1,-1,0) maps to min (2,-2,0) and max (4,0,2).
            return new Box3(new V3(k.X, k.Y, k.Z) * w, new V3(k.X + 1, k.Y + 1, k.Z + 1) * w);
        }

        public bool RebuildChunk(Int3 key)
        {
            if (!_chunks.TryGetValue(key, out Piece p)) return false;
            // The base mesh is trimmed to the chunk's box; an empty result hides the piece and
            // reports false.
            MeshData trimmed = SurfaceDeformer.Apply(p.Base, false, ChunkBox(key));
            if (trimmed == null || trimmed.TriangleCount == 0)
            {
                if (p.Go != null) p.Go.SetActive(false);
                return false;
            }
            if (p.Go == null) p.Go = NewPiece("MD_CD_" + _name, out p.Mc);
            ApplyMesh(p.Mc, ref p.Mesh, trimmed.Pos, trimmed.Sub[0], "MD_CD_" + _name);
            p.Go.SetActive(true);
            return true;
        }

        // ------------------------------------------------------------------
        public void Restore()
        {
            // Destroys every group and chunk piece, then re-enables the original collider and
            // unfreezes any rigidbody this takeover froze; each Unity call is guarded.
            foreach (Piece p in _groups.Values) Destroy(p);
            foreach (Piece p in _chunks.Values) Destroy(p);
            _groups.Clear();
            _chunks.Clear();
            try { if (_orig != null) _orig.enabled = true; } catch { }
            try { if (_madeKinematic != null) _madeKinematic.isKinematic = false; } catch { }
            _madeKinematic = null;
        }

        /// <summary>
        /// Unregisters the collider from StaticIndex first, then destroys the GameObject and the
        /// separately created Mesh, which destroying the GameObject does not remove.
        /// </summary>
        private static void Destroy(Piece p)
        {
            if (p.Mc != null) StaticIndex.UnregisterPiece(p.Mc);
            if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
            if (p.Mesh != null) UnityEngine.Object.Destroy(p.Mesh);
        }
    }
}
