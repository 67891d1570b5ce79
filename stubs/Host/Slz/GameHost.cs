// Stand-in for the game's gun firing and bullet hits (host side) — the game is not on this machine.
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace StandIn
{
    public static class Game
    {
        /// <summary>Fires the gun as the game does: raises OnPostFireGun, then the bullet flies along the muzzle's
        /// forward and, if it hits an object with ImpactProperties, that object receives a ranged Attack.
        /// Returns whether the bullet hit anything.</summary>
        public static bool Shoot(Gun gun, float damage = 1f)
        {
            Transform muzzle = gun.firePointTransform != null ? gun.firePointTransform : gun.transform;
            Vector3 origin = muzzle.position, dir = muzzle.forward;
            Hooking.RaisePostFireGun(gun);
            if (!Physics.Raycast(origin, dir, out RaycastHit hit, 400f, ~0, QueryTriggerInteraction.Ignore)) return false;
            var ip = hit.collider.GetComponentInParent<ImpactProperties>();
            if (ip != null)
                ip.ReceiveAttack(new Attack { attackType = AttackType.RANGED, collider = hit.collider, origin = hit.point, normal = hit.normal, direction = dir, damage = damage });
            return true;
        }
    }
}
