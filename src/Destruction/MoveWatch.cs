// 트랜스폼의 위치·방위를 기록해 두고, 이후 움직였는지 확인합니다.
using UnityEngine;

namespace MapDestruction.Destruction {
    /// <summary>
    /// Keeps the transform's position and rotation from construction time and compares them against
    /// later reads.
    /// </summary>
    public sealed class MoveWatch {
        private readonly Transform _t;
        private readonly Vector3 _p;
        private readonly Quaternion _r;

        public MoveWatch(Transform t) {
            _t = t;
            _p = t.position;
            _r = t.rotation;
        }

        // 위치나 방위가 변했으면 참. 트랜스폼이 사라졌거나 읽지 못해도 참.
        public bool Moved() {
            if (_t == null) return true;
            try {
                Vector3 p = _t.position;
                float dx = p.x - _p.x, dy = p.y - _p.y, dz = p.z - _p.z;
                // The position counts as moved once it has shifted more than 0.01 units, since
                // 1e-4 is that distance squared.
                if (dx * dx + dy * dy + dz * dz > 1e-4f) return true;
                Quaternion r = _t.rotation;
                // q and -q are the same rotation, so the squared dot product is compared and a
                // value near 1 means no turn.
                float dot = r.x * _r.x + r.y * _r.y + r.z * _r.z + r.w * _r.w;
                return dot * dot < 1 - 1e-5f;
            } catch { return true; }
        }
    }
}
