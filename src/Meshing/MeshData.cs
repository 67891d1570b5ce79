/*
 * Holds a triangle mesh as parallel per-vertex attribute lists plus one index list per submesh,
 * and offers the geometric edits that break it into pieces. New vertices are only ever appended
 * through CopyVertex or LerpVertex, which keep every present attribute list the same length as
 * Pos, so the indices in Sub stay valid. Tessellate refines long edges in place, Clip cuts the
 * mesh against a per-vertex scalar field, and SplitOff/SplitOffCopy pick triangles by predicate
 * and hand them to Extract, which compacts the vertices. Append merges pieces back together, and
 * ToUnityMesh writes the result into a Unity mesh.
 */
using System;
using System.Collections.Generic;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Meshing
{
    /// <summary>
    /// Managed CPU-side mesh buffers (pure C#). All attribute lists are
    /// parallel; a null list means the attribute is absent.
    /// </summary>
    public sealed class MeshData
    {
        /// <summary>
        /// Always present; its count is the vertex count, and each non-null attribute list below
        /// must match it index for index.
        /// </summary>
        public readonly List<V3> Pos = new List<V3>();
        public readonly List<V3> Nrm;
        public readonly List<V4> Tan;
        public readonly List<V2> Uv0, Uv1;
        public readonly List<C4> Col;
        /// <summary>
        /// Each list holds index triples. Not readonly, because Tessellate, SplitOff and Append
        /// replace the array or its lists.
        /// </summary>
        public List<int>[] Sub;          // triangle indices per submesh

        public bool HasNrm { get { return Nrm != null; } }
        public bool HasTan { get { return Tan != null; } }
        public bool HasUv0 { get { return Uv0 != null; } }
        public bool HasUv1 { get { return Uv1 != null; } }
        public bool HasCol { get { return Col != null; } }
        public int VertexCount { get { return Pos.Count; } }

        public MeshData(int subCount, bool nrm, bool tan, bool uv0, bool uv1, bool col)
        {
            if (nrm) Nrm = new List<V3>();
            if (tan) Tan = new List<V4>();
            if (uv0) Uv0 = new List<V2>();
            if (uv1) Uv1 = new List<V2>();
            if (col) Col = new List<C4>();
            // At least one submesh is always created, so a subCount of 0 or less still gives one
            // empty slot.
            Sub = new List<int>[Math.Max(1, subCount)];
            for (int i = 0; i < Sub.Length; i++) Sub[i] = new List<int>();
        }

        /// <summary>Empty mesh with the same attribute layout.</summary>
        public MeshData CloneLayout(int subCount = -1)
        {
            // The default of -1 keeps the current submesh count. An explicit 0 still yields one
            // slot through the constructor.
            return new MeshData(subCount < 0 ? Sub.Length : subCount,
                HasNrm, HasTan, HasUv0, HasUv1, HasCol);
        }

        public int TriangleCount
        {
            // Integer division drops any trailing partial triple, so a list of 7 indices counts as
            // 2 triangles.
            get { int n = 0; foreach (var s in Sub) n += s.Count / 3; return n; }
        }

        // ---- construction ----

        public int CopyVertex(MeshData src, int i)
        {
            Pos.Add(src.Pos[i]);
            // When the source lacks an attribute this mesh has, a fixed default is written: up
            // normal, +X tangent with w 1, zero UV, white colour. The result is the new vertex's
            // index.
            if (Nrm != null) Nrm.Add(src.HasNrm ? src.Nrm[i] : new V3(0f, 1f, 0f));
            if (Tan != null) Tan.Add(src.HasTan ? src.Tan[i] : new V4(1f, 0f, 0f, 1f));
            if (Uv0 != null) Uv0.Add(src.HasUv0 ? src.Uv0[i] : default(V2));
            if (Uv1 != null) Uv1.Add(src.HasUv1 ? src.Uv1[i] : default(V2));
            if (Col != null) Col.Add(src.HasCol ? src.Col[i] : C4.White);
            return Pos.Count - 1;
        }

        /// <summary>New vertex at the linear interpolant of src[a]/src[b] by
        /// parameter <paramref name="t"/> (0 = a). Normals re-normalized.</summary>
        public int LerpVertex(MeshData src, int a, int b, float t)
        {
            // t is not clamped here; Tessellate passes 0.5 and Clip clamps before calling.
            Pos.Add(V3.Lerp(src.Pos[a], src.Pos[b], t));
            if (Nrm != null)
                Nrm.Add(src.HasNrm ? V3.Lerp(src.Nrm[a], src.Nrm[b], t).Normalized : new V3(0f, 1f, 0f));
            if (Tan != null)
            {
                if (src.HasTan)
                {
                    // Only xyz is interpolated and re-normalized. The handedness w is taken from
                    // a, since blending two opposite signs would give a value between them.
                    V4 xa = src.Tan[a], xb = src.Tan[b];
                    V3 txyz = V3.Lerp(xa.Xyz, xb.Xyz, t).Normalized;
                    Tan.Add(new V4(txyz.x, txyz.y, txyz.z, xa.w));
                }
                else Tan.Add(new V4(1f, 0f, 0f, 1f));
            }
            if (Uv0 != null) Uv0.Add(src.HasUv0 ? V2.Lerp(src.Uv0[a], src.Uv0[b], t) : default(V2));
            if (Uv1 != null) Uv1.Add(src.HasUv1 ? V2.Lerp(src.Uv1[a], src.Uv1[b], t) : default(V2));
            if (Col != null) Col.Add(src.HasCol ? C4.Lerp(src.Col[a], src.Col[b], t) : C4.White);
            return Pos.Count - 1;
        }

        public Box3 ComputeBounds()
        {
            Box3 b = Box3.Empty;
            foreach (V3 p in Pos) b.Encapsulate(p);
            return b;
        }

        private static long EdgeKey(int a, int b)
        {
            // Order-independent key, so (3,7) and (7,3) both map to (3<<32)|7. The uint cast stops
            // a sign extension of b from spilling into the high half.
            return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
        }

        // ---- cloning / tessellation ----

        public MeshData Clone()
        {
            // Copies the list entries into fresh lists, so later edits to the clone's lists or
            // submeshes do not touch this mesh.
            MeshData m = CloneLayout();
            m.Pos.AddRange(Pos);
            if (Nrm != null) m.Nrm.AddRange(Nrm);
            if (Tan != null) m.Tan.AddRange(Tan);
            if (Uv0 != null) m.Uv0.AddRange(Uv0);
            if (Uv1 != null) m.Uv1.AddRange(Uv1);
            if (Col != null) m.Col.AddRange(Col);
            for (int s = 0; s < Sub.Length; s++) m.Sub[s].AddRange(Sub[s]);
            return m;
        }

        /// <summary>
        /// Midpoint subdivision of every edge longer than
        /// <paramref name="maxEdge"/>, for up to <paramref name="maxPasses"/>
        /// refinement passes (capped at <paramref name="maxTriangles"/>).
        /// </summary>
        public void Tessellate(float maxEdge, int maxPasses = 10, int maxTriangles = 200000)
        {
            // A null box list means every long edge is eligible, wherever it lies.
            Tessellate(maxEdge, null, maxPasses, maxTriangles);
        }

        /// <summary>
        /// As Tessellate, but only refine long edges whose bounding box
        /// intersects one of the boxes given. Edges wholly outside every box
        /// stay coarse - so the cost and the triangle count stay local to the
        /// breaks instead of exploding across the whole mesh.
        /// </summary>
        public void Tessellate(float maxEdge, List<Box3> near, int maxPasses = 10,
                               int maxTriangles = 200000)
        {
            // Lengths are compared squared to avoid a square root per edge.
            float max2 = maxEdge * maxEdge;
            Dictionary<long, int> mid = new Dictionary<long, int>();
            // Memoizes midpoints per edge, so the two triangles sharing a split edge reuse one new
            // vertex and the surface stays connected. LerpVertex appends to this very mesh, so
            // existing indices stay stable while Pos grows.
            Func<int, int, int> midFn = (a, b) =>
            {
                long k = EdgeKey(a, b);
                int id;
                if (!mid.TryGetValue(k, out id)) { id = LerpVertex(this, a, b, 0.5f); mid[k] = id; }
                return id;
            };
            // should this edge be refined? long AND close to a break
            Func<int, int, bool> longE = (a, b) =>
            {
                V3 pa = Pos[a], pb = Pos[b];
                // An edge exactly maxEdge long is not split.
                if ((pa - pb).SqrMag <= max2) return false;
                if (near == null) return true;
                // The edge's own axis-aligned box is tested against each given box; touching one
                // is enough.
                Box3 eb = new Box3(V3.Min(pa, pb), V3.Max(pa, pb));
                for (int k = 0; k < near.Count; k++) if (near[k].Intersects(eb)) return true;
                return false;
            };
            for (int pass = 0; pass < maxPasses; pass++)
            {
                // A triangle with n long edges becomes n+1 triangles, so summing the long edges
                // gives exactly the growth of this pass. For example, 100 triangles with 30 long
                // sides in total become 130.
                int grow = 0;   // a pass adds one triangle per long edge: stop before it passes the cap
                foreach (var tris in Sub)
                    for (int t = 0; t + 2 < tris.Count; t += 3)
                        grow += (longE(tris[t], tris[t + 1]) ? 1 : 0) + (longE(tris[t + 1], tris[t + 2]) ? 1 : 0) + (longE(tris[t + 2], tris[t]) ? 1 : 0);
                // The check runs before any change, so a pass that would cross the cap is skipped
                // whole and the loop ends.
                if (TriangleCount + grow > maxTriangles) break;
                bool changed = false;
                // The cache is reset each pass. An edge split earlier no longer appears in any
                // triangle, so no reuse is lost.
                mid.Clear();
                for (int s = 0; s < Sub.Length; s++)
                {
                    var tris = Sub[s];
                    var newTris = new List<int>(tris.Count * 2);
                    for (int t = 0; t + 2 < tris.Count; t += 3)
                    {
                        int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                        bool l01 = longE(i0, i1), l12 = longE(i1, i2), l20 = longE(i2, i0);
                        int n = (l01 ? 1 : 0) + (l12 ? 1 : 0) + (l20 ? 1 : 0);
                        // Short triangles are copied unchanged, keeping their winding.
                        if (n == 0) { newTris.Add(i0); newTris.Add(i1); newTris.Add(i2); continue; }
                        changed = true;
                        if (n == 3)
                        {
                            // All three sides are long: four triangles, three at the corners and
                            // one in the middle, each with the original winding.
                            int m01 = midFn(i0, i1), m12 = midFn(i1, i2), m20 = midFn(i2, i0);
                            Add(newTris, i0, m01, m20);
                            Add(newTris, m01, i1, m12);
                            Add(newTris, m20, m12, i2);
                            Add(newTris, m01, m12, m20);
                        }
                        else if (n == 1)
                        {
                            // rotate so the split edge is (i0,i1)
                            if (l12) { int tt = i0; i0 = i1; i1 = i2; i2 = tt; }
                            else if (l20) { int tt = i0; i0 = i2; i2 = i1; i1 = tt; }
                            // One long side: it is halved, and both halves are joined to the
                            // opposite vertex i2.
                            int m = midFn(i0, i1);
                            Add(newTris, i0, m, i2);
                            Add(newTris, m, i1, i2);
                        }
                        else
                        {
                            // two long edges; bisect to create a refined chain
                            if (!l01) { int tt = i0; i0 = i1; i1 = i2; i2 = tt; }
                            else if (!l12) { int tt = i0; i0 = i2; i2 = i1; i1 = tt; }
                            // After rotation the long sides are (i0,i1) and (i1,i2), while (i2,i0)
                            // stays whole. This gives a corner triangle at i1, and the remaining
                            // quad i0,m01,m12,i2 is split along i0-m12.
                            int m01 = midFn(i0, i1), m12 = midFn(i1, i2);
                            Add(newTris, m01, i1, m12);
                            Add(newTris, i0, m01, m12);
                            Add(newTris, i0, m12, i2);
                        }
                    }
                    // The submesh is swapped only after its loop, since the loop reads the old
                    // list while midFn appends vertices.
                    Sub[s] = newTris;
                }
                // Ends early once a pass leaves every triangle as it was.
                if (!changed) break;
            }
        }

        /// <summary>
        /// Appends one triangle's three indices in the given winding order.
        /// </summary>
        private static void Add(List<int> l, int a, int b, int c)
        {
            l.Add(a); l.Add(b); l.Add(c);
        }

        // ---- Sutherland-Hodgman clip ----

        /// <summary>
        /// Clip to the region where the per-vertex value is non-negative
        /// (f(P) &gt;= 0). Edge intersections are shared within the result.
        /// Returns an EMPTY result (Positions count 0, all lists empty) when
        /// nothing lies inside - callers must check m.VertexCount before
        /// using a fragment.
        /// </summary>
        public static MeshData Clip(MeshData m, float[] f)
        {
            // Same attribute layout and submesh count, so submesh slots line up with the input.
            MeshData o = m.CloneLayout();
            // Maps each source vertex to its output index, with -1 meaning not yet copied. Only
            // vertices that a kept triangle uses reach the output.
            int[] map = new int[m.VertexCount];
            for (int i = 0; i < map.Length; i++) map[i] = -1;
            Dictionary<long, int> edges = new Dictionary<long, int>();
            Func<int, int> V = v =>
            {
                if (map[v] < 0) map[v] = o.CopyVertex(m, v);
                return map[v];
            };
            Func<int, int, int> E = (a, b) =>
            {
                long k = EdgeKey(a, b);
                int id;
                if (!edges.TryGetValue(k, out id))
                {
                    // E is only called with a inside and b outside, so f[a]-f[b] is positive. For
                    // f[a]=2 and f[b]=-6, t=0.25: the point a quarter of the way from a, where f
                    // linearly reaches 0. A neighbouring triangle on the same edge also passes the
                    // inside vertex first, so the cached vertex matches.
                    float t = f[a] / (f[a] - f[b]);
                    id = o.LerpVertex(m, a, b, MathUtil.Clamp01(t));
                    edges[k] = id;
                }
                return id;
            };
            for (int s = 0; s < m.Sub.Length; s++)
            {
                var tris = m.Sub[s];
                var outTris = o.Sub[s];
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                    // A value of exactly zero counts as inside. f must hold at least one entry per
                    // source vertex.
                    bool b0 = f[i0] >= 0f, b1 = f[i1] >= 0f, b2 = f[i2] >= 0f;
                    int n = (b0 ? 1 : 0) + (b1 ? 1 : 0) + (b2 ? 1 : 0);
                    // Triangles wholly inside are copied unchanged and those wholly outside are
                    // dropped.
                    if (n == 3) { Add(outTris, V(i0), V(i1), V(i2)); continue; }
                    if (n == 0) continue;
                    if (n == 1)
                    {
                        // rotate until the single inside vertex is i0
                        if (b1) { int tt = i0; i0 = i1; i1 = i2; i2 = tt; }
                        else if (b2) { int tt = i0; i0 = i2; i2 = i1; i1 = tt; }
                        // One vertex inside: the smaller triangle keeps that corner and ends at
                        // the two crossing points. The rotations keep the cyclic order, so the
                        // winding is preserved.
                        Add(outTris, V(i0), E(i0, i1), E(i0, i2));
                    }
                    else
                    {
                        // rotate until the single outside vertex is i2
                        if (!b0) { int tt = i0; i0 = i1; i1 = i2; i2 = tt; }
                        else if (!b1) { int tt = i0; i0 = i2; i2 = i1; i1 = tt; }
                        // Two vertices inside: the quad i0,i1,p,q is cut into two triangles along
                        // i0-p.
                        int p = E(i1, i2), q = E(i0, i2);
                        Add(outTris, V(i0), V(i1), p);
                        Add(outTris, V(i0), p, q);
                    }
                }
            }
            // If no triangle had any vertex inside, every list in o is still empty.
            return o;
        }

        /// <summary>
        /// Remove triangles the predicate selects (centroid, normal) into a
        /// new MeshData (shared-vertex compacted; submesh slots preserved).
        /// Returns null if nothing was selected and leaves this mesh
        /// untouched. Caller must skip if either side is empty afterwards.
        /// </summary>
        public MeshData SplitOff(Func<V3, V3, bool> pred)
        {
            // Selected triangles go into off per submesh, while the kept ones are rebuilt into
            // keep.
            var off = new List<int>[Sub.Length];
            bool any = false;
            for (int s = 0; s < Sub.Length; s++)
            {
                off[s] = new List<int>();
                var tris = Sub[s];
                var keep = new List<int>(tris.Count);
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                    V3 A = Pos[i0], B = Pos[i1], C = Pos[i2];
                    V3 ctr = (A + B + C) / 3f;
                    // The normal follows the triangle's winding, from (B-A)x(C-A).
                    V3 nrm = V3.Cross(B - A, C - A).Normalized;
                    var dst = pred(ctr, nrm) ? off[s] : keep;
                    // A reference comparison that records whether anything at all went to the
                    // split-off side.
                    if (dst == off[s]) any = true;
                    dst.Add(i0); dst.Add(i1); dst.Add(i2);
                }
                // Only the index lists change. The vertices of moved triangles stay in Pos,
                // unreferenced here.
                Sub[s] = keep;
            }
            // Extract copies just the vertices the selected triangles use into the new mesh.
            return any ? Extract(off) : null;
        }

        /// <summary>
        /// As SplitOff, but the selected triangles are left in place and also
        /// returned as an independent copy (by centroid/normal predicate).
        /// Null if none selected.
        /// </summary>
        public MeshData SplitOffCopy(Func<V3, V3, bool> pred)
        {
            // Same selection as SplitOff, but Sub is only read, so this mesh keeps every triangle.
            var off = new List<int>[Sub.Length];
            bool any = false;
            for (int s = 0; s < Sub.Length; s++)
            {
                off[s] = new List<int>();
                var tris = Sub[s];
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    V3 A = Pos[tris[t]], B = Pos[tris[t + 1]], C = Pos[tris[t + 2]];
                    V3 ctr = (A + B + C) / 3f;
                    V3 nrm = V3.Cross(B - A, C - A).Normalized;
                    if (pred(ctr, nrm))
                    {
                        off[s].Add(tris[t]); off[s].Add(tris[t + 1]); off[s].Add(tris[t + 2]);
                        any = true;
                    }
                }
            }
            return any ? Extract(off) : null;
        }

        // ---- assembly / extraction ----

        /// <summary>Append another mesh (must share the attribute layout).</summary>
        public void Append(MeshData o)
        {
            // A null argument is ignored.
            if (o == null) return;
            // Grows the submesh array to o's count, keeping the existing lists in their slots. If
            // o has fewer submeshes, the extra ones here are left untouched.
            if (o.Sub.Length > Sub.Length)
            {
                var ns = new List<int>[o.Sub.Length];
                for (int i = 0; i < ns.Length; i++) ns[i] = i < Sub.Length ? Sub[i] : new List<int>();
                Sub = ns;
            }
            // o's indices are shifted past the current vertices. If this mesh has 10 vertices, o's
            // index 0 becomes 10.
            int baseIdx = Pos.Count;
            // CopyVertex fills defaults for attributes o lacks and drops those this mesh lacks.
            for (int i = 0; i < o.VertexCount; i++) CopyVertex(o, i);
            for (int s = 0; s < o.Sub.Length; s++)
            {
                foreach (int idx in o.Sub[s]) Sub[s].Add(idx + baseIdx);
            }
        }

        /// <summary>New mesh from the triangles assigned (by submesh index) in
        /// <paramref name="subTris"/>, vertices compacted, submesh slots kept.</summary>
        public MeshData Extract(List<int>[] subTris)
        {
            // The length of subTris sets the submesh count, and a null entry leaves that slot
            // empty.
            MeshData m = CloneLayout(subTris.Length);
            // One map serves all submeshes, so a vertex used in several submeshes is copied once.
            // New indices follow the order of first use.
            Dictionary<int, int> map = new Dictionary<int, int>();
            for (int s = 0; s < subTris.Length; s++)
            {
                var tris = subTris[s];
                if (tris == null) continue;
                var outSub = m.Sub[s];
                foreach (int idx in tris)
                {
                    int v;
                    if (!map.TryGetValue(idx, out v)) { v = m.CopyVertex(this, idx); map[idx] = v; }
                    outSub.Add(v);
                }
            }
            return m;
        }

        // ---- output ----

        /// <summary>Fill (or create) a Unity mesh.</summary>
        public UnityEngine.Mesh ToUnityMesh(UnityEngine.Mesh existing, string name)
        {
            // Reuses the given mesh when one is passed, otherwise creates one.
            UnityEngine.Mesh m = existing != null ? existing : new UnityEngine.Mesh();
            // The mesh is cleared first so that old attributes and triangles of another size do
            // not clash with the new vertex count.
            m.Clear();
            m.name = name;
            int n = Pos.Count;
            // 16-bit indices reach only 65535, so larger meshes switch to 32-bit indices before
            // any triangles are set.
            if (n > 65000) UnityApi.SetIndexFormat32(m);
            UnityEngine.Vector3[] va = new UnityEngine.Vector3[n];
            for (int i = 0; i < n; i++) va[i] = Pos[i].U;
            m.vertices = va;
            if (Nrm != null)
            {
                UnityEngine.Vector3[] na = new UnityEngine.Vector3[n];
                for (int i = 0; i < n; i++) na[i] = Nrm[i].U;
                m.normals = na;
            }
            if (Tan != null)
            {
                UnityEngine.Vector4[] ta = new UnityEngine.Vector4[n];
                for (int i = 0; i < n; i++) ta[i] = Tan[i].U;
                UnityApi.SetTangents(m, ta);
            }
            if (Uv0 != null)
            {
                UnityEngine.Vector2[] ua = new UnityEngine.Vector2[n];
                for (int i = 0; i < n; i++) ua[i] = Uv0[i].U;
                m.uv = ua;
            }
            if (Uv1 != null)
            {
                UnityEngine.Vector2[] ua = new UnityEngine.Vector2[n];
                for (int i = 0; i < n; i++) ua[i] = Uv1[i].U;
                UnityApi.SetUv2(m, ua);
            }
            if (Col != null)
            {
                UnityEngine.Color[] ca = new UnityEngine.Color[n];
                for (int i = 0; i < n; i++) ca[i] = Col[i].U;
                UnityApi.SetColors(m, ca);
            }
            // The submesh count is set before each slot's triangles are written.
            m.subMeshCount = Sub.Length;
            for (int s = 0; s < Sub.Length; s++)
                UnityApi.SetSubmeshTriangles(m, Sub[s].ToArray(), s);
            m.RecalculateBounds();
            // Normals are derived from the triangles only when the mesh carries no normal list of
            // its own.
            if (Nrm == null) m.RecalculateNormals();
            return m;
        }
    }
}
