/*
 * Defines the fixed material profiles and sorts free text into them by keyword. P gives each
 * profile a sequential Id in field declaration order, so every profile has a distinct Id for the
 * palette key. TryClassify lowercases the text and walks the Table rows in order, returning the
 * first row with a matching keyword or null.
 */
using System;
using System.Text.RegularExpressions;

namespace MapDestruction.Voxel
{
    /// <summary>
    /// 재료 테이블. 같은 충격이라도 재료마다 Toughness 에 따라 침식 깊이가 다르다.
    /// 새 재료는 이 테이블에 행 하나 추가.
    /// </summary>
    public static class MaterialProfiles
    {
        /// <summary>
        /// Counter behind Id; the pre-increment makes the first profile's Id 1.
        /// </summary>
        private static int _id;

        private static MaterialProfile P(string name, float tough, float crater, float ero, float thr, float maxEro,
                                         float duct, float dent, float maxDent, float dens, float dsize, float tint,
                                         bool splinter = false)
        {
            return new MaterialProfile
            {
                Id = ++_id, Name = name, Toughness = tough, CraterScale = crater, ErosionScale = ero,
                Threshold = thr, MaxErosion = maxEro, Ductility = duct, DentScale = dent, MaxDent = maxDent,
                Density = dens, DebrisSize = dsize, BrokenTint = tint, Splinters = splinter,
            };
        }

        /// <summary>
        /// Columns follow P: toughness, crater, erosion, threshold, max erosion, ductility, dent,
        /// max dent, density, debris size, tint, splinters. Only Wood and Metal have nonzero
        /// ductility, so only they dent.
        /// </summary>
        public static readonly MaterialProfile Concrete = P("Concrete", 140f, 0.13f, 0.075f, 0.06f, 3f, 0f, 0f, 0f, 2400f, 1.0f, 0.72f, false);
        public static readonly MaterialProfile Brick   = P("Brick",    120f, 0.13f, 0.080f, 0.05f, 3f, 0f, 0f, 0f, 1900f, 1.1f, 0.70f, false);
        public static readonly MaterialProfile Rock    = P("Rock",     200f, 0.12f, 0.070f, 0.08f, 3f, 0f, 0f, 0f, 2600f, 1.2f, 0.75f, false);
        public static readonly MaterialProfile Plaster = P("Plaster",  50f,  0.16f, 0.110f, 0.02f, 3f, 0f, 0f, 0f,  900f, 0.7f, 0.85f, false);
        public static readonly MaterialProfile Wood    = P("Wood",    110f,  0.11f, 0.070f, 0.06f, 3f, 0.15f, 0.030f, 0.050f, 600f, 0.9f, 0.80f, true);
        /// <summary>
        /// Metal's damage must exceed 1.6 units before any erosion starts, while its MaxDent of 0.3
        /// allows the deepest dents in the table.
        /// </summary>
        public static readonly MaterialProfile Metal   = P("Metal",   300f,  0.11f, 0.050f, 1.60f, 2f, 1.00f, 0.060f, 0.300f, 7800f, 0.6f, 0.60f, false);
        /// <summary>
        /// Zero ErosionScale and MaxErosion mean the damage model never erodes Glass.
        /// </summary>
        public static readonly MaterialProfile Glass   = P("Glass",    30f,  0.20f, 0.000f, 0.00f, 0f, 0.00f, 0.000f, 0.000f, 2500f, 0.6f, 1.00f, false);
        public static readonly MaterialProfile Dirt    = P("Dirt",     60f,  0.15f, 0.100f, 0.02f, 3f, 0f, 0f, 0f, 1600f, 0.9f, 0.60f, false);
        /// <summary>
        /// Default has the same values as Concrete except a lower density.
        /// </summary>
        public static readonly MaterialProfile Default = P("Default", 140f,  0.13f, 0.075f, 0.06f, 3f, 0f, 0f, 0f, 2200f, 1.0f, 0.72f, false);

        /// <summary>
        /// 이름 부분일치(대소문자 무시; 세 글자 이하 키워드는 단어 첫머리에서만). 우선순위 위→아래: 유리 > 금속 > 나무 > 석고 > 벽돌 > 흙·모래 > 암석 > 콘크리트.
        /// 매칭 없으면 null(호출 측이 Default 사용).
        /// </summary>
        public static MaterialProfile TryClassify(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var s = text.ToLowerInvariant();
            foreach (var entry in Table)
            {
                foreach (var kw in entry.Keywords)
                    if (kw.Length > 3 ? s.Contains(kw) : Regex.IsMatch(s, "(?<![a-z])" + kw)) return entry.Profile;
            }
            return null;
        }

        /// <summary>
        /// Row order sets priority: a name containing both 'steel' and 'wall' resolves to Metal.
        /// </summary>
        private static readonly (string[] Keywords, MaterialProfile Profile)[] Table =
        {
            (new[] { "glass", "window", "mirror" },                                         Glass),
            (new[] { "metal", "steel", "iron", "alumin", "chrome", "pipe", "rail", "sheet",
                     "tin", "copper", "brass", "grate", "vent" },                           Metal),
            (new[] { "wood", "plank", "timber", "plywood", "crate", "log", "bark" },         Wood),
            (new[] { "plaster", "drywall", "gypsum", "stucco", "ceiling", "foam",
                     "cardboard" },                                                          Plaster),
            (new[] { "brick" },                                                              Brick),
            (new[] { "dirt", "soil", "mud", "sand", "grass", "ground", "gravel", "terrain" }, Dirt),
            (new[] { "rock", "stone", "cliff", "boulder", "granite", "marble", "cave" },     Rock),
            (new[] { "concrete", "cement", "asphalt", "tile", "floor", "wall", "pillar", "road" }, Concrete),
        };
    }
}
