using BoneLib;
using Il2CppSLZ.Marrow;
using MapDestruction.Core;
using MapDestruction.Destruction;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Effects
{
    /// <summary>Controller haptic nudges on impact (and a heavier knock when a break lands) for non-bullet impacts near a hand.</summary>
    public static class Haptics
    {
        private static float _nextL, _nextR;                  // per-hand cooldown so dense impact streams don't buzz forever
        public static void OnImpact(in ImpactEvent e, bool bigBreak)
        {
            if (!Settings.Haptics.Value || e.Kind == ImpactKind.Bullet) return;
            try
            {
                // Only the nearer hand is buzzed.
                bool left = LeftHandIsNearer(e.Point, out float dist);
                if (dist > 1.6f) return;                       // too far from either hand
                float now = Time.time;
                if (left ? now < _nextL : now < _nextR) return;
                // Each hand is silenced for 0.08 s after it fires.
                if (left) _nextL = now + 0.08f; else _nextR = now + 0.08f;
                var hand = left ? Player.LeftController : Player.RightController;
                var h = hand?.haptor; if (h == null) return;
                // Example: energy 200 gives 0.5. Below 60 the floor of 0.15 applies, and 400 or
                // more gives full strength.
                float amp = MathUtil.Clamp(e.Energy / 400f, 0.15f, 1f);
                h.Haptic_Hit(amp);
                if (bigBreak) h.Haptic_Knock();
            }
            catch { }
        }

        private static bool LeftHandIsNearer(V3 p, out float dist)
        {
            // A missing hand stays at MaxValue. If both are missing, the distance check returns
            // early. Ties go to the left hand.
            float dl = float.MaxValue, dr = float.MaxValue;
            try { var h = Player.LeftHand; if (h != null) dl = (V3.F(h.transform.position) - p).Mag; } catch { }
            try { var h = Player.RightHand; if (h != null) dr = (V3.F(h.transform.position) - p).Mag; } catch { }
            dist = System.MathF.Min(dl, dr);
            return dl <= dr;
        }
    }
}
