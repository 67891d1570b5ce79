/*
 * Maps colliders and render materials to the one-byte palette indices stored in voxel Mat arrays.
 * ForCollider resolves a collider once and caches the result by instance ID. It tries a piece
 * palette from StaticIndex first, then the surface name, then the joined collider-material,
 * render-material and object names. Entries are deduplicated by profile Id plus render-material
 * instance ID, and index 0 is reserved for no material. Clear destroys the lazily made broken
 * materials and resets every map, restoring the empty slot 0.
 */
using System.Collections.Generic;
using MapDestruction.Core;
using MapDestruction.Destruction;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Voxel
{
    /// <summary>팔레트 항목: 재료 프로파일과 렌더 재질, 사운드·물리 매칭용 원본 정보.</summary>
    public sealed class PaletteEntry
    {
        public byte Index;
        public MaterialProfile Profile;
        public Material RenderMaterial;        // 연결된 렌더 재질
        public GameObject ImpactSource;        // 사운드 매칭용 원본(첫 콜라이더)
        public PhysicMaterial PhysicMat;
        public int Layer;
        private Material _broken;              // 파괴면 색 적용 본(지연 생성)
        public Material Broken
        {
            get
            {
                // Made on first read by copying the render material and scaling RGB by BrokenTint
                // on _BaseColor and _Color, whichever exists (alpha is kept); this stays null
                // without a render material.
                if (_broken == null && RenderMaterial != null)
                {
                    _broken = new Material(RenderMaterial);
                    _broken.name = RenderMaterial.name + "_MDBroken";
                    TintColor(_broken, "_BaseColor", Profile.BrokenTint);
                    TintColor(_broken, "_Color", Profile.BrokenTint);
                }
                return _broken;
            }
        }
        private static void TintColor(Material m, string prop, float k)
        {
            try
            {
                // Missing properties are skipped, and any exception from the color calls is
                // swallowed, so the copy is still returned.
                if (!m.HasProperty(prop)) return;
                var c = m.GetColor(prop);
                c.r *= k; c.g *= k; c.b *= k;
                m.SetColor(prop, c);
            }
            catch { }
        }
        /// <summary>
        /// Only the copied broken material is destroyed; RenderMaterial is left alone.
        /// </summary>
        public void DestroyRuntime()
        {
            if (_broken != null) UnityEngine.Object.Destroy(_broken);
            _broken = null;
        }
    }

    /// <summary>콜라이더·렌더 재질별 재료 팔레트(복셀당 1바이트 인덱스, 0 = 없음).</summary>
    public static class MaterialPalette
    {
        /// <summary>
        /// Slot 0 holds null so that index 0 means no material; Get also returns null for indices
        /// beyond the list.
        /// </summary>
        private static readonly List<PaletteEntry> _entries = new List<PaletteEntry> { null };   // 0 = 없음
        private static readonly Dictionary<int, byte> _byCollider = new Dictionary<int, byte>();
        /// <summary>
        /// The key packs the profile Id into the high 32 bits and the render-material instance ID
        /// into the low 32 bits.
        /// </summary>
        private static readonly Dictionary<long, byte> _byKey = new Dictionary<long, byte>();

        public static PaletteEntry Get(byte i) => (i <= 0 || i >= _entries.Count) ? null : _entries[i];
        public static MaterialProfile ProfileOf(byte i) => Get(i)?.Profile;

        /// <summary>콜라이더의 팔레트 인덱스(콜라이더당 1회 계산 후 캐시).
        /// 표면 이름으로 먼저 분류하고, 실패하면 콜라이더 재질·렌더 재질·오브젝트 이름으로 분류한다.</summary>
        public static byte ForCollider(Collider c)
        {
            if (c == null) return 0;
            int key = c.GetInstanceID();
            if (_byCollider.TryGetValue(key, out var cached)) return cached;
            if (StaticIndex.TryGetPiecePalette(key, out var piece))
            {
                _byCollider[key] = piece;
                return piece;
            }

            var renderMat = FindRenderMaterial(c);
            MaterialProfile profile = MaterialProfiles.TryClassify(SlzBridge.SurfaceName(c.gameObject));
            if (profile == null)
            {
                // Names are joined with spaces and the first matching table row decides; e.g.
                // 'Steel_Mat Wall_01' becomes Metal because Metal's row comes before Concrete's,
                // and no match gives Default.
                string names = "";
                try { if (c.sharedMaterial != null) names += c.sharedMaterial.name + " "; } catch { }
                if (renderMat != null) names += renderMat.name + " ";
                names += c.gameObject.name;
                profile = MaterialProfiles.TryClassify(names) ?? MaterialProfiles.Default;
            }

            var index = GetOrAdd(profile, renderMat);

            _byCollider[key] = index;
            var entry = _entries[index];
            // The first collider mapped to an entry supplies its impact source, layer and physic
            // material; later colliders sharing that entry do not overwrite them.
            if (entry.ImpactSource == null)
            {
                entry.ImpactSource = c.gameObject;
                entry.Layer = c.gameObject.layer;
                try { entry.PhysicMat = c.sharedMaterial; } catch { }
            }
            Log.Debug($"Palette: '{c.gameObject.name}' → {profile.Name} / {(renderMat != null ? renderMat.name : "(invisible)")}");
            return index;
        }

        /// <summary>렌더 재질로 팔레트 항목을 얻는다. 이름 매칭 실패 시 fallback.</summary>
        public static byte ForRendererMaterial(Material m, MaterialProfile fallback)
        {
            // The name-based class wins; otherwise the caller's fallback, then Default.
            var prof = MaterialProfiles.TryClassify(m != null ? m.name : null) ?? fallback ?? MaterialProfiles.Default;
            return GetOrAdd(prof, m);
        }

        private static byte GetOrAdd(MaterialProfile prof, Material renderMat)
        {
            // The uint cast stops a negative instance ID from sign-extending into the profile
            // bits.
            long key = ((long)prof.Id << 32) | (uint)(renderMat != null ? renderMat.GetInstanceID() : 0);
            if (_byKey.TryGetValue(key, out var ex)) return ex;
            if (_entries.Count >= 255) return 1;        // 상한 초과 → 첫 재질
            // The index equals the list position, so a byte can address every entry below the 255
            // limit.
            byte i = (byte)_entries.Count;
            _entries.Add(new PaletteEntry { Index = i, Profile = prof, RenderMaterial = renderMat });
            _byKey[key] = i;
            return i;
        }

        /// <summary>콜라이더 자신·부모의 MeshRenderer, 없으면 경계가 겹치는 정적 렌더러의 재질.</summary>
        private static Material FindRenderMaterial(Collider c)
        {
            try
            {
                var mr = c.GetComponent<MeshRenderer>();
                // The collider's own MeshRenderer is preferred, then one on a parent; lookup
                // exceptions fall through to the bounds search.
                if (mr != null && mr.sharedMaterial != null) return mr.sharedMaterial;
                mr = c.GetComponentInParent<MeshRenderer>();
                if (mr != null && mr.sharedMaterial != null) return mr.sharedMaterial;
            }
            catch { }
            var found = StaticIndex.FindRendererOverlapping(Box3.FromBounds(c.bounds));
            if (found?.Renderer == null) return null;
            return found.Renderer.sharedMaterial;
        }

        public static void Clear()
        {
            // Broken materials are destroyed before the list is emptied, and slot 0 is restored so
            // new entries start at 1 again.
            foreach (var e in _entries) e?.DestroyRuntime();
            _entries.Clear();
            _entries.Add(null);
            _byCollider.Clear();
            _byKey.Clear();
        }
    }
}
