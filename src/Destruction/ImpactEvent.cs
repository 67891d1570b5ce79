namespace MapDestruction.Destruction;

using MapDestruction.Util;

/// A single recorded impact on a collider.
public struct ImpactEvent
{
    public V3 Point;
    public V3 Normal;
    public V3 Direction;
    public float Energy;
    public float ContactRadius;
    public ImpactKind Kind;
    /// <summary>
    /// Copies of this struct share one Collider reference.
    /// </summary>
    public UnityEngine.Collider Collider;
    public float Time;
}
