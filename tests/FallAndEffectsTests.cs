using MapDestruction.Destruction;
using MapDestruction.Effects;
using MapDestruction.Voxel;
using UnityEngine;
using Xunit;
using V3 = MapDestruction.Util.V3;

namespace MapDestruction.Tests;

public class FallAndEffectsTests
{
    static Transform[] Named(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.name == name).ToArray();

    /// <summary>Frames until `done` (an impact waits for its voxels, which a busy machine may spread over frames).</summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 200 && !done(); i++) Fixture.Frames(1); }

    /// <summary>Surface area of the plank's own pieces over its last 25 cm (x &lt; -2.85).</summary>
    static float PlankEndArea()
    {
        float a = 0;
        foreach (var mf in DestructionManager.Root.GetComponentsInChildren<MeshFilter>())
        {
            // Only the plank's own pieces count, not other objects that share its area.
            if (!mf.gameObject.name.EndsWith("_Wood_Plank")) continue;
            var m = mf.sharedMesh; var v = m.vertices;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                var t = m.GetTriangles(s);
                for (int i = 0; i < t.Length; i += 3)
                    if (v[t[i]].x + v[t[i + 1]].x + v[t[i + 2]].x < -2.85f * 3)
                        a += Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).magnitude / 2;
            }
        }
        return a;
    }

    [Fact]
    public void CutLooseWallCornerFallsAsABody()
    {
        // Falling parts are off here, yet the cut-loose corner still has to drop as one island
        // body.
        var sim = Fixture.Start("FrameBudgetMs = 1000\nFallingParts = false");
        // three heavy throws through the wall cut its top right corner loose along a diagonal
        foreach (var xy in new[] { "2.4 3.0", "3.0 2.4", "2.7 2.7" }) { sim.Run($"throw {xy} 2 0 0 12 20"); Fixture.Frames(30); }
        // Exactly one island; sharedMesh is null-checked because some filters under the root have
        // no mesh.
        var island = Assert.Single(DestructionManager.Root.GetComponentsInChildren<MeshFilter>(), f => f.sharedMesh?.name == "MD_Island");
        Assert.True(DebrisSystem.IsDebris(island.GetComponent<Rigidbody>()));
        Assert.InRange(island.transform.position.x, 2.6f, 3.05f);
        Assert.InRange(island.transform.position.y, 2.6f, 3.05f);
        // A ray from z = 4 pointing at the wall through the corner's spot must now pass.
        Assert.Equal("nothing", sim.Run("ray 2.95 2.95 4 0 0 -1"));   // from behind: the corner is gone
    }

    [Fact]
    public void CutOffPlankEndFallsOnlyWithFallingParts()
    {
        var endArea = new List<float>();
        // "false" runs first, so endArea[0] is the baseline, and after the loop the scene of the
        // "true" run is what is checked below.
        foreach (var on in new[] { "false", "true" })
        {
            var sim = Fixture.Start("FrameBudgetMs = 1000\nFallingParts = " + on);
            // three shots from above cut across the plank 0.4 m from its left end (x = -3.1)
            foreach (var z in new[] { "1.4", "1.5", "1.6" }) { sim.Run($"shoot -2.7 1.5 {z} 0 -1 0"); Fixture.Frames(5); }
            Fixture.Frames(20);
            endArea.Add(PlankEndArea());
            // Each Start restarts the host, so the count is per run.
            Assert.Equal(on == "true" ? 1 : 0, Named("MD_Fallen").Length);
        }
        var fallen = Named("MD_Fallen")[0];
        Assert.Same(DestructionManager.Root, fallen.parent);
        Assert.True(DebrisSystem.IsDebris(fallen.GetComponent<Rigidbody>()));
        // The cut at x = -2.7 leaves a piece from -3.1 to about -2.7, so its position lies left of
        // -2.55.
        Assert.True(fallen.position.x < -2.55f, $"fallen part at x {fallen.position.x}");
        Assert.Contains(fallen.GetComponentsInChildren<MeshFilter>(), f => f.sharedMesh.GetIndexCount(0) > 0);
        // With falling parts the end's plank-named surface must drop below half, as the piece is
        // moved off under another name.
        Assert.True(endArea[1] < endArea[0] / 2, $"plank end area {endArea[0]} -> {endArea[1]}");
    }

    [Fact]
    public void MovedBlockIsGivenBack()
    {
        var sim = Fixture.Start();
        Assert.Equal("hit Concrete_Block", sim.Run("throw 5.5 0.5 1 0 0 6 10"));
        var block = Example.Sim.Find("Concrete_Block");
        var (renderer, collider) = (block.GetComponent<MeshRenderer>(), block.GetComponent<BoxCollider>());
        // Waits for the takeover, which hides the original renderer once the voxels are ready.
        Until(() => !renderer.enabled);
        var key = VoxelWorld.ChunkKeyOf(new V3(5.5f, 0.5f, 2.6f));
        Assert.NotNull(VoxelWorld.Get(key));
        Assert.NotEmpty(Named("MD_R_Concrete_Block"));

        // Moving the block must undo the takeover: original renderer and collider back, takeover
        // lists, replacement objects and the voxel chunk gone.
        sim.Run("move Concrete_Block 5.5 2 3");
        Fixture.Frames(60);
        Assert.True(renderer.enabled && collider.enabled);
        Assert.DoesNotContain(DestructionManager.RenderTakeovers, t => t.Original == renderer);
        Assert.DoesNotContain(DestructionManager.ColliderTakeovers, t => t.Entry.Collider == collider);
        Assert.Empty(Named("MD_R_Concrete_Block").Concat(Named("MD_RD_Concrete_Block")).Concat(Named("MD_C_Concrete_Block")));
        Assert.Null(VoxelWorld.Get(key));
    }

    [Fact]
    public void DebrisRestsShrinksAndExpires()
    {
        // lifetimes 2.4–3.6 s, so a piece that lands before the next rest check (every 0.5 s) is always judged at rest
        var sim = Fixture.Start("FrameBudgetMs = 1000\nDebrisLifetime = 3\nRubbleLifetime = 6\nFallingParts = false");
        sim.Run("throw 0 1.5 1 0 0 6 10");
        Until(() => DebrisSystem.ActiveCount > 0);
        var pieces = DestructionManager.Root.GetComponentsInChildren<Rigidbody>().Where(DebrisSystem.IsDebris).ToArray();
        // Every active debris body must sit under the root.
        Assert.True(pieces.Length > 1 && pieces.Length == DebrisSystem.ActiveCount);
        var rest = pieces[0];
        float size = rest.transform.localScale.x;
        rest.velocity = rest.angularVelocity = Vector3.zero;   // it lands (the stand-in has no physics)
        Fixture.Frames(360);                                    // 4 s: the moving ones went after DebrisLifetime
        Assert.Equal(1, DebrisSystem.ActiveCount);
        Assert.True(rest.gameObject.activeSelf);
        // At 90 frames a second, 510 frames is about 5.7 s; the shrink starts at 6 - 1.2 = 4.8 s.
        Fixture.Frames(150);                                    // 5.7 s: within its last 1.2 s of RubbleLifetime
        Assert.InRange(rest.transform.localScale.x, 0.01f, size * 0.9f);
        // 610 frames is about 6.8 s, past the 6 s rubble lifetime.
        Fixture.Frames(100);
        Assert.Equal(0, DebrisSystem.ActiveCount);
    }

    [Fact]
    public void CracksGrowAndDropChipsFallAgain()
    {
        var sim = Fixture.Start("FrameBudgetMs = 1000\nConfigVersion = 4\nFxCracks = true\nFallingParts = false");
        // every ray of the crack atlas runs outward from where it leaves the clear disc, none turns back into it
        var tex = (Texture2D)FxAssets.Crack.mainTexture; Color32[] px = tex.GetPixels32(); int n = tex.height;
        for (int c = 0; c < FxAssets.CrackVariants; c++)
        {
            var ink = new List<(float r, float ang)>();
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    // Pixel centres as offsets from the square's centre, in -0.5..0.5.
                    float u = (x + .5f) / n - .5f, v = (y + .5f) / n - .5f;
                    // Alpha above 100 counts as ink.
                    if (px[y * tex.width + c * n + x].a > 100) ink.Add((MathF.Sqrt(u * u + v * v), MathF.Atan2(v, u)));
                }
            // Ink in the ring r 0.15..0.16 needs ink in the ring 0.175..0.185 within 0.15 rad;
            // IEEERemainder wraps the angle difference into -pi..pi so rays near the ±pi seam
            // still match.
            foreach (var s in ink.Where(i => i.r > 0.15f && i.r < 0.16f))
                Assert.Contains(ink, o => o.r > 0.175f && o.r < 0.185f && MathF.Abs(MathF.IEEERemainder(o.ang - s.ang, 2 * MathF.PI)) < 0.15f);
        }
        sim.Run("throw 0 1.5 1 0 0 6 5");
        Until(() => Cracks.Count > 0);
        float early = Cracks.MaxSizeForTests();
        Fixture.Frames(40);
        float grown = Cracks.MaxSizeForTests();
        Assert.True(early > 0 && grown > early * 2, $"crack {early} -> {grown}");

        // a huge hit 0.3 m aside carves away the surface under the first crack: it goes, the new one grows
        int debris = DebrisSystem.ActiveCount;
        sim.Run("throw 0.3 1.5 1 0 0 15 400");
        Until(() => DebrisSystem.ActiveCount > debris);
        Assert.Equal(1, Cracks.Count);
        // The remaining crack is the new one, still smaller than the first had grown to.
        Assert.True(Cracks.MaxSizeForTests() < grown);

        // chips settled on the floor; carving the floor under one makes it fall again, one far away stays
        Fixture.Frames(90);
        var rubble = Chips.RubblePositionsForTests();
        // A chip in front of the wall, near the middle of the floor.
        var under = rubble.First(p => p.z < 2.5f && MathF.Abs(p.x) < 1.5f);
        var far = rubble.OrderBy(p => (p - under).Mag).Last();
        Assert.True((far - under).Mag > 0.8f);
        debris = DebrisSystem.ActiveCount;
        // Invariant formatting keeps '.' as the decimal mark whatever the machine's culture, so
        // the command parses.
        Assert.Contains("Concrete_Floor", sim.Run(FormattableString.Invariant($"throw {under.x} 2 {under.z} 0 -12 0 20")));
        Until(() => DebrisSystem.ActiveCount > debris);
        rubble = Chips.RubblePositionsForTests();
        // The chip fell, so its exact settled position is gone from the list.
        Assert.DoesNotContain(under, rubble);
        Assert.Contains(far, rubble);
    }
}
