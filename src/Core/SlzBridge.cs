/*
 * Answers questions about game objects using SLZ Marrow components: what surface they have, and
 * whether they are props, interactive bodies, static scenery, player rigs or NPCs. It also copies
 * ImpactProperties surface data onto new objects. Every engine call is wrapped in try/catch, and
 * each method maps a failure to a fixed answer: an empty string or false in most cases.
 * IsPropOrEntity and IsInteractiveBody return true on failure, so IsStaticBody reports a body it
 * cannot inspect as not static. Muzzle looks up a reflected property once and caches the result in
 * static fields.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace MapDestruction.Core;

/// <summary>
/// SLZ object classification + ImpactProperties copy, so the mod's own
/// runtime objects keep the surface data of the object they came from.
/// </summary>
public static class SlzBridge
{
    /// <summary>
    /// Returns an empty string both when no ImpactProperties or surface data is found and when
    /// lookup throws.
    /// </summary>
    public static string SurfaceName(GameObject go)
    {
        try
        {
            ImpactProperties ip = FindImpactProperties(go);
            if (ip != null && ip.surfaceData != null) return ip.surfaceData.name;
        }
        catch { }
        return "";
    }

    /// <summary>
    /// The lookup order is the Marrow cache, then the object's own component, then its parents.
    /// Each step has its own try, so a throwing step just moves on to the next.
    /// </summary>
    private static ImpactProperties FindImpactProperties(GameObject go)
    {
        ImpactProperties ip = null;
        try { ip = ImpactProperties.Cache.Get(go); }
        catch { }
        if (ip == null)
        {
            try { ip = go.GetComponent<ImpactProperties>(); }
            catch { }
        }
        if (ip == null)
        {
            try { ip = go.transform.GetComponentInParent<ImpactProperties>(); }
            catch { }
        }
        return ip;
    }

    /// <summary>
    /// Unlike FindImpactProperties, this ignores parents: surface data inherited from a parent
    /// counts as not its own.
    /// </summary>
    public static bool HasOwnImpactProperties(GameObject go)
    {
        try
        {
            return ImpactProperties.Cache.Get(go) != null
                || go.GetComponent<ImpactProperties>() != null;
        }
        catch { return false; }
    }

    /// <summary>Copy the source's SurfaceData onto a fresh ImpactProperties so the
    /// mod's own runtime objects produce the right impact sound.</summary>
    public static void CopyImpactProperties(GameObject src, GameObject dst)
    {
        if (src == null || dst == null) return;
        try
        {
            ImpactProperties sip = FindImpactProperties(src);
            if (sip == null) return;
            // This always adds a new component, so calling it twice on the same target leaves two.
            // The surfaceData reference is shared with the source, not duplicated.
            ImpactProperties dip = dst.AddComponent<ImpactProperties>();
            dip.surfaceData = sip.surfaceData;
            // Each optional field has its own try, so a failure here still leaves surfaceData set.
            // Errors before that point are logged only when DebugLog is on.
            try { dip.decalType = sip.decalType; } catch { }
            try { dip._cachedSurfaceData = sip.surfaceData; } catch { }
            try { dip._surfaceDataCard = sip._surfaceDataCard; } catch { }
        }
        catch (Exception e)
        {
            Log.Debug("ImpactProperties 복사 실패: " + e.Message);
        }
    }

    public static bool IsPropOrEntity(Component c)
    {
        try
        {
            // Any one of these four component types on the object or a parent marks it as a prop
            // or entity.
            return c.GetComponentInParent<InteractableHost>() != null
                || c.GetComponentInParent<Grip>() != null
                || c.GetComponentInParent<Poolee>() != null
                || c.GetComponentInParent<MarrowEntity>() != null;
        }
        catch { return true; }
    }

    public static bool IsStaticBody(Rigidbody rb, Component c)
    {
        if (rb == null) return true;              // no body = static
        // Prop or interactive checks come first, so a kinematic grip object is still not static. A
        // dynamic body with no grip that is asleep counts as static, but once woken it returns
        // false on the next call.
        if (IsPropOrEntity(c) || IsInteractiveBody(rb)) return false;
        try
        {
            if (rb.isKinematic) return true;
            if (rb.constraints == RigidbodyConstraints.FreezeAll) return true; // all frozen
            return rb.IsSleeping();               // dynamic but settled = scenery
        }
        catch { return false; }
    }

    // Bodies with joints, grips or interactable hosts are treated as interactive.
    public static bool IsInteractiveBody(Rigidbody rb)
    {
        if (rb == null) return false;
        try
        {
            GameObject go = rb.gameObject;
            // Joints are checked only on the body's own object. Grips and hosts are searched in
            // its children, inactive ones included.
            if (go.GetComponent<Joint>() != null) return true;
            if (go.GetComponentInChildren<Grip>(true) != null) return true;
            if (go.GetComponentInChildren<InteractableHost>(true) != null) return true;
            return false;
        }
        catch { return true; }
    }

    /// <summary>Whether the object sits under a player rig.</summary>
    public static bool IsPlayerBody(GameObject go)
    {
        try { return go.transform.GetComponentInParent<RigManager>() != null; }
        catch { return false; }
    }

    public static bool IsNpcBody(GameObject go)
    {
        try { return go.transform.GetComponentInParent<AIBrain>() != null; }
        catch { return false; }
    }

    /// <summary>
    /// The lookup runs at most once per session. The flag is set before the lookup, so a missing
    /// property is not searched for again.
    /// </summary>
    private static PropertyInfo _firePoint;
    private static bool _firePointLooked;

    public static Transform Muzzle(Gun gun)
    {
        if (!_firePointLooked)
        {
            _firePointLooked = true;
            try { _firePoint = typeof(Gun).GetProperty("firePointTransform", BindingFlags.Public | BindingFlags.Instance); }
            catch { }
        }
        try
        {
            // Falls back to the gun's own transform when the property is missing, returns null or
            // throws.
            if (_firePoint != null)
            {
                var t = _firePoint.GetValue(gun) as Transform;
                if (t != null) return t;
            }
        }
        catch { }
        return gun.transform;
    }
}
