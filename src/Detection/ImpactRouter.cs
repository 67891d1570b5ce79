/*
 * Turns physics collisions, ranged attacks and gun shots into impact events queued on
 * DestructionManager. OnCollision estimates energy from the contact impulse, capped by the
 * relative kinetic energy. It also debounces each rigidbody and sums weak repeated hits at nearly
 * the same spot until they reach a threshold. OnAttack and OnGunFired queue bullet impacts: the
 * first scales energy by attack damage, the second uses the base bullet energy. Per-body state
 * lives in two static dictionaries keyed by instance ID, each cleared entirely once it passes its
 * size cap.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using MapDestruction.Util;
using UnityEngine;

namespace MapDestruction.Detection
{
    public static class ImpactRouter
    {
        /// <summary>
        /// Time of the last accepted hit per rigidbody instance ID; further hits within 0.08 s are
        /// ignored.
        /// </summary>
        private static readonly Dictionary<int, float> _lastHit = new Dictionary<int, float>();
        private static readonly Dictionary<int, Scrape> _scrape = new Dictionary<int, Scrape>();

        /// <summary>
        /// Last contact point P, time T and accumulated weak-hit energy E for one body.
        /// </summary>
        private sealed class Scrape
        {
            public V3 P;
            public float T;
            public float E;
        }

        public static void OnCollision(Collision col)
        {
            if (!Destruction.DestructionManager.Ready || !Core.Settings.Enabled.Value) return;
            try
            {
                Rigidbody rb = col.rigidbody;
                if (rb == null) return;
                if (Destruction.DebrisSystem.IsDebris(rb)) return;

                int key = rb.GetInstanceID();
                float now = Time.time;
                if (_lastHit.TryGetValue(key, out float last) && (now - last) < 0.08f) return;

                V3 imp = V3.F(col.impulse);
                float jMag = imp.Mag;
                if (jMag < 0.5f) return;

                // Kinematic bodies count as mass 50; other masses are floored at 0.05 so the
                // division stays finite.
                float mass = rb.isKinematic ? 50f : MathF.Max(rb.mass, 0.05f);
                V3 relVel = V3.F(col.relativeVelocity);
                // Energy is J²/(2m), capped at 1.2× the relative kinetic energy. Example: J 10 and
                // m 2 give 25; relative speed 3 gives ke 9 and a cap of 10.8, so energy becomes
                // 10.8.
                float energy = (jMag * jMag) / (2f * mass);
                float ke = 0.5f * mass * relVel.SqrMag;
                if (ke > 0f) energy = MathF.Min(energy, ke * 1.2f);

                if (energy < Core.Settings.MinImpactEnergy.Value) return;

                GameObject go = rb.gameObject;
                if (!Core.Settings.PlayerBodyImpacts.Value && Core.SlzBridge.IsPlayerBody(go)) return;
                if (!Core.Settings.NpcBodyImpacts.Value && Core.SlzBridge.IsNpcBody(go)) return;

                if (col.contactCount == 0) return;
                ContactPoint cp = col.GetContact(0);
                V3 p = V3.F(cp.point);
                // The normal is flipped to point toward the body's centre of mass, and dir is
                // forced to oppose it, so dir points into the struck surface.
                V3 n = V3.F(cp.normal).Normalized;
                V3 toward = V3.F(rb.worldCenterOfMass) - p;
                if (V3.Dot(n, toward) < 0f) n = -n;
                V3 dir = relVel.SqrMag > 0.0001f ? relVel.Normalized : -n;
                if (V3.Dot(dir, n) > 0f) dir = -dir;

                // Uses the smallest half-extent of the collision's collider, clamped to 0.02–0.30;
                // it stays 0.08 if reading the bounds fails.
                float contactR = 0.08f;
                try
                {
                    Bounds b = col.collider.bounds;
                    V3 ext = V3.F(b.extents);
                    contactR = MathUtil.Clamp(MathF.Min(ext.x, MathF.Min(ext.y, ext.z)), 0.02f, 0.30f);
                }
                catch { }

                // The hit time is recorded only after all filters pass; beyond 512 entries the
                // whole map is cleared.
                _lastHit[key] = now;
                if (_lastHit.Count > 512) _lastHit.Clear();

                // A hit within 0.3 s and 0.3 m of the body's previous contact that is below 3× the
                // minimum energy is accumulated instead of queued. Example: with minimum 1 the
                // threshold is 3; after a normally queued first hit, hits of 1.1, 0.9 and 1.2 sum
                // to 3.2 and go out as one impact.
                float threshold = Core.Settings.MinImpactEnergy.Value * 3f;
                if (_scrape.TryGetValue(key, out var s) && now - s.T < 0.3f
                    && (p - s.P).SqrMag < 0.3f * 0.3f)
                {
                    if (energy < threshold)
                    {
                        s.E += energy; s.T = now; s.P = p;
                        if (s.E < threshold) return;
                        energy = s.E; s.E = 0f;
                    }
                }
                else if (s == null)
                {
                    if (_scrape.Count > 256) _scrape.Clear();
                    _scrape[key] = s = new Scrape();
                }
                s.P = p; s.T = now; s.E = 0f;

                // Queued as blunt against the first contact's own collider.
                Destruction.DestructionManager.QueueImpact(new Destruction.ImpactEvent
                {
                    Point = p,
                    Normal = n,
                    Direction = dir,
                    Energy = energy,
                    ContactRadius = contactR,
                    Kind = Destruction.ImpactKind.Blunt,
                    Collider = cp.thisCollider,
                });
            }
            catch (Exception ex) { Core.Log.Debug("충돌 처리 오류: " + ex.Message); }
        }

        public static void OnAttack(ImpactProperties ip, Attack attack)
        {
            if (!Destruction.DestructionManager.Ready || !Core.Settings.Enabled.Value || !Core.Settings.BulletDamage.Value) return;
            // Only ranged attacks on colliders that StaticIndex treats as map colliders produce
            // impacts.
            if (attack.attackType != AttackType.RANGED) return;
            Collider target = attack.collider;
            if (target == null || !Destruction.StaticIndex.IsMapCollider(target)) return;

            V3 p = V3.F(attack.origin);
            V3 n = V3.F(attack.normal).Normalized;
            V3 d = V3.F(attack.direction).Normalized;
            if (d.SqrMag < 0.5f) d = -n;

            // attack.origin이 피격 지점에서 크게 벗어나는 일이 있음
            if (!Box3.FromBounds(target.bounds).Expanded(0.25f).IntersectsSphere(p, 0f))
            {
                // The ray is cast against the target collider only, up to 500 units; if it misses,
                // the attack is dropped.
                Ray ray = new Ray(p.U, d.U);
                if (!target.Raycast(ray, out RaycastHit rh, 500f)) return;
                p = V3.F(rh.point);
                n = V3.F(rh.normal);
            }
            if (n.SqrMag < 0.5f) n = -d;

            float dmg = attack.damage;
            // Only the first five ranged attacks are logged, and only when debug logging is
            // enabled.
            if (_attackLogCount < 5 && Core.Settings.DebugLog.Value)
            {
                _attackLogCount++;
                Core.Log.Debug($"총알 피격 damage={dmg:0.###} (BulletDamageReference 기준치 조정에 참고)");
            }
            // scale = sqrt(damage / reference), clamped to 0.4–3.0. Example: damage 40 with
            // reference 10 gives 2; damage 1 gives 0.316, raised to 0.4.
            float scale = MathUtil.Clamp(MathF.Sqrt(MathF.Max(dmg, 0.01f) / MathF.Max(Core.Settings.BulletDamageReference.Value, 0.01f)), 0.4f, 3.0f);

            Destruction.DestructionManager.QueueImpact(new Destruction.ImpactEvent
            {
                Point = p,
                Normal = n,
                Direction = d,
                Energy = Core.Settings.BulletEnergy.Value * scale,
                ContactRadius = 0.012f,
                Kind = Destruction.ImpactKind.Bullet,
                Collider = target,
            });
        }

        private static int _attackLogCount;

        public static void OnGunFired(Gun gun)
        {
            if (!Destruction.DestructionManager.Ready || !Core.Settings.Enabled.Value || !Core.Settings.BulletDamage.Value) return;
            if (gun == null) return;
            try
            {
                Transform muzzle = Core.SlzBridge.Muzzle(gun);
                V3 p = V3.F(muzzle.position);
                V3 d = V3.F(muzzle.forward).Normalized;
                float skip = 0f;
                // Casts from the muzzle through up to six hits, passing over colliders that are
                // not map colliders, until a map collider is found or the ray misses.
                for (int hop = 0; hop < 6; hop++)
                {
                    if (!Physics.Raycast((p + d * skip).U, d.U, out RaycastHit h, 400f - skip, Destruction.StaticIndex.MapLayerMask, QueryTriggerInteraction.Ignore)) return;
                    Collider c = h.collider;
                    if (c != null && Destruction.StaticIndex.IsMapCollider(c))
                    {
                        // A map collider whose object has its own impact properties ends the shot
                        // without queuing anything.
                        if (Core.SlzBridge.HasOwnImpactProperties(c.gameObject)) return;
                        Destruction.DestructionManager.QueueImpact(new Destruction.ImpactEvent
                        {
                            Point = V3.F(h.point),
                            Normal = V3.F(h.normal),
                            Direction = d,
                            Energy = Core.Settings.BulletEnergy.Value,
                            ContactRadius = 0.012f,
                            Kind = Destruction.ImpactKind.Bullet,
                            Collider = c,
                        });
                        return;
                    }
                    // h.distance is measured from the shifted origin, so skip accumulates the
                    // total travel plus 0.01; the next ray starts just past this hit, and the
                    // range shrinks so the whole path stays within 400.
                    skip += h.distance + 0.01f;
                }
            }
            catch (Exception ex) { Core.Log.Debug("사격 처리 오류: " + ex.Message); }
        }
    }
}
