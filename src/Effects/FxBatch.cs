/*
 * Collects effect quads or triangles into one mesh shown through a single GameObject, created on
 * first use under the destruction root. Each rebuild starts with Begin, appends geometry to the
 * returned MeshData with Quad or FlatTri, then calls End, which hands the previous mesh to
 * ToUnityMesh or hides the object when nothing was added. Destroy releases the object and mesh; a
 * later Begin and End create them again.
 */
using Il2CppInterop.Runtime;
using MapDestruction.Destruction;
using MapDestruction.Meshing;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Effects
{
    /// <summary>One transparent mesh object (single material + MeshData + Mesh), rebuilt when dirty.
    /// Used as the batch for effect quads such as crack decals.</summary>
    internal sealed class FxBatch
    {
        public readonly Material Mat;
        private readonly string _name;
        private readonly bool _probeLit;
        private readonly bool _colors;
        private GameObject? _go;
        private MeshFilter? _mf;
        private MeshRenderer? _mr;
        private UnityEngine.Mesh? _mesh;
        private MeshData? _md;

        public FxBatch(Material mat, string name, bool probeLit, bool colors)
        {
            Mat = mat;
            _name = name;
            _probeLit = probeLit;
            _colors = colors;
        }

        public MeshData Begin()
        {
            // A fresh MeshData per rebuild, so End shows only what was added since this call.
            // Colours exist only when the batch was built with colors, and both helpers skip Col
            // when it is null.
            _md = new MeshData(subCount: 1, nrm: true, tan: true, uv0: true, uv1: false, col: _colors);
            return _md;
        }

        public int LastTriangles { get; private set; }

        public void End()
        {
            // End without a prior Begin, or after Destroy, does nothing.
            if (_md == null) return;
            LastTriangles = _md.TriangleCount;
            if (_md.TriangleCount == 0)
            {
                // An empty rebuild hides the object instead of destroying it, so the next
                // non-empty End reuses it.
                if (_go) _go.SetActive(false);
                return;
            }
            if (!_go)
            {
                // With no root or material the geometry is dropped, and creation is tried again on
                // the next End.
                if (DestructionManager.Root == null || Mat == null) return;
                _go = new GameObject(_name);
                _go.transform.SetParent(DestructionManager.Root, false);
                _mf = _go.AddComponent<MeshFilter>();
                _mr = _go.AddComponent<MeshRenderer>();
                _mr.sharedMaterial = Mat;
                if (_probeLit) UnityApi.MakeProbeLit(_mr);   // lit by light probes instead of unlit
                try { _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; } catch { }
            }
            _go!.SetActive(true);
            _mesh = _md.ToUnityMesh(_mesh, _name);
            _mf!.sharedMesh = _mesh;
        }

        public void Destroy()
        {
            if (_go) UnityEngine.Object.Destroy(_go);     // also removes its mesh filter and renderer
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            _go = null;
            _mesh = null;
            // Clearing _md makes a following End a no-op until Begin is called again.
            _md = null;
        }

        // ---------- small helpers (geometry)
        public static void FlatTri(MeshData md, V3 a, V3 b, V3 c, V2 uvo, float uvs, C4 col)
        {
            // The normal follows the winding a→b→c, and the UVs form a right triangle with legs of
            // length uvs starting at uvo.
            V3 n = V3.Cross(b - a, c - a).Normalized;
            V3 t = (b - a).Normalized; V4 tan = new V4(t.x, t.y, t.z, 1f);
            int v = md.Pos.Count;
            md.Pos.Add(a); md.Pos.Add(b); md.Pos.Add(c);
            md.Nrm.Add(n); md.Nrm.Add(n); md.Nrm.Add(n);
            md.Tan.Add(tan); md.Tan.Add(tan); md.Tan.Add(tan);
            md.Uv0.Add(uvo);
            md.Uv0.Add(new V2(uvo.x + uvs, uvo.y));
            md.Uv0.Add(new V2(uvo.x, uvo.y + uvs));
            if (md.Col != null) { md.Col.Add(col); md.Col.Add(col); md.Col.Add(col); }
            md.Sub[0].Add(v); md.Sub[0].Add(v + 1); md.Sub[0].Add(v + 2);
        }

        public static void Quad(MeshData md, V3 p0, V3 p1, V3 p2, V3 p3, V3 n, float u0, float v0, float u1, float v1, C4 col)
        {
            int v = md.Pos.Count;
            V3 t = (p1 - p0).Normalized; V4 tan = new V4(t.x, t.y, t.z, 1f);
            md.Pos.Add(p0); md.Pos.Add(p1); md.Pos.Add(p2); md.Pos.Add(p3);
            for (int i = 0; i < 4; i++) { md.Nrm.Add(n); md.Tan.Add(tan); if (md.Col != null) md.Col.Add(col); }
            md.Uv0.Add(new V2(u0, v0)); md.Uv0.Add(new V2(u1, v0)); md.Uv0.Add(new V2(u1, v1)); md.Uv0.Add(new V2(u0, v1));
            // Two triangles, (p0,p1,p2) and (p0,p2,p3), share the diagonal p0–p2. Corners map to
            // (u0,v0), (u1,v0), (u1,v1) and (u0,v1).
            md.Sub[0].Add(v); md.Sub[0].Add(v + 1); md.Sub[0].Add(v + 2);
            md.Sub[0].Add(v); md.Sub[0].Add(v + 2); md.Sub[0].Add(v + 3);
        }
    }
}
