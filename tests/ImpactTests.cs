using MapDestruction.Destruction;
using MapDestruction.Voxel;
using UnityEngine;
using Xunit;

namespace MapDestruction.Tests;

public class ImpactTests
{
    /// <summary>How far a ray goes into the wall's front (infinite when it passes through).</summary>
    static float Depth(Example.Sim sim)
    {
        // The ray is offset a few centimetres from the impact centre at x 0 and y 1.5.
        var r = sim.Run("ray 0.05 1.45 1 0 0 1").Split(' ');
        return r.Length > 1 ? float.Parse(r[1], System.Globalization.CultureInfo.InvariantCulture) : float.PositiveInfinity;
    }

    [Fact]
    public void ThrownBodyCarvesTheConcreteWall()
    {
        var sim = Fixture.Start("FrameBudgetMs = 1000\nFallingParts = false");   // no cut-off parts: the wall is small
        float before = Depth(sim);
        // 0.5 × 10 kg × 36 = 180 J.
        Assert.Equal("hit Concrete_Wall", sim.Run("throw 0 1.5 1 0 0 6 10"));
        Fixture.Frames(400);
        // One wall hit takes over exactly one renderer and one collider.
        Assert.Single(DestructionManager.RenderTakeovers);
        Assert.Single(DestructionManager.ColliderTakeovers);
        // The original renderer is hidden while the takeover draws.
        Assert.False(Example.Sim.Find("Concrete_Wall").GetComponent<MeshRenderer>().enabled);
        Assert.True(Depth(sim) > before + 0.01f);
        Assert.True(VoxelWorld.Count > 0);
    }
}
