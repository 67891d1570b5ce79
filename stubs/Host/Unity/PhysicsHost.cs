// Stand-in for the engine's collision callbacks (the host's side of PhysX contacts) — the real engine is not on this machine.
using System.Reflection;
using UnityEngine;

namespace StandIn;

public static class Contact
{
    /// <summary>As Unity reports a contact: calls OnCollisionEnter(Collision) on every MonoBehaviour of hit's object
    /// (disabled ones too, as Unity does). c.collider is the other object's collider; its contacts' thisCollider is hit.</summary>
    public static void Send(Collider hit, Collision c)
    {
        if (!hit || !hit.gameObject.activeInHierarchy) return;
        foreach (var mb in hit.GetComponents<MonoBehaviour>())
            mb.GetType().GetMethod("OnCollisionEnter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, new[] { typeof(Collision) })
              ?.Invoke(mb, BindingFlags.DoNotWrapExceptions, null, new object[] { c }, null);
    }
}
