namespace MapDestruction.Voxel
{
    /// <summary>재료별 특성.</summary>
    public sealed class MaterialProfile
    {
        /// <summary>
        /// Id is unique per profile and forms the high half of the palette key.
        /// </summary>
        public int Id;
        public string Name;
        public float Toughness;       // 에너지를 이 값으로 나누어 데미지 단위로 환산
        public float CraterScale;     // 크레이터 반경 계수
        public float ErosionScale;    // 데미지 → 침식 깊이 배율
        /// <summary>
        /// In damage units (energy ÷ Toughness), not energy.
        /// </summary>
        public float Threshold;       // 누적 데미지 항복 임계(이하면 침식 없음)
        public float MaxErosion;      // 최대 침식 깊이(m)
        public float Ductility;       // 연성 0~1 — 소성 변형(찌그러짐) 비율, 0이면 찌그러지지 않음
        public float DentScale;       // 소성 변형장 배율 — 항상 MaxDent 에 제한된다
        public float MaxDent;         // 소성 변형 최대 이동량(m)
        public float Density;         // kg/m³
        public float DebrisSize;      // 파편 메시 스케일 배율
        public float BrokenTint;      // 파괴면 색 배율(어둡게)
        public bool Splinters;        // 길쭉한 파편
    }
}
