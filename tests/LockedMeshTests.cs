using MapDestruction.Destruction;
using MapDestruction.Meshing;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;
using Xunit;

namespace MapDestruction.Tests;

/// Locked meshes (game file, GPU, proxy) and big meshes prepared in the background.
public class LockedMeshTests
{
    const string Base = "FrameBudgetMs = 1000\nConfigVersion = 4\nDebugLog = true\n";
    const string ShootPillar = "shoot -4.5 1.5 0 0 0 1";
    static readonly V3 PillarFront = new(-4.5f, 1.5f, 2.7f);

    static StaticIndex.RendererEntry Entry(string name) =>
        StaticIndex.AllRenderers.First(e => e.Renderer.gameObject.name == name);

    /// Runs frames until `ok` (the game-file worker runs in real time, the frames in game time).
    static void Until(Func<bool> ok)
    {
        // Loops at most 1000 times, each time 10 frames plus 2 ms of real time. The assert then
        // fails the test instead of letting it hang.
        for (int i = 0; i < 1000 && !ok(); i++) { Fixture.Frames(10); Thread.Sleep(2); }
        Assert.True(ok());
    }

    static List<Mesh> Pieces(string name) => Enumerable.Range(0, DestructionManager.Root.childCount)
        .Select(i => DestructionManager.Root.GetChild(i))
        .Where(t => t.gameObject.activeSelf && t.gameObject.name == "MD_R_" + name)
        .Select(t => t.GetComponent<MeshFilter>().sharedMesh).ToList();

    [Fact]
    public void LockedPillarIsPendingWhileTheIndexIsBuiltThenTakenOverFromItsGameFile()
    {
        using var gate = new ManualResetEventSlim();
        try
        {   // the worker is held before the index job: the index is still being built when the shot lands
            // The first background job blocks on the gate, so every job queued after it waits too.
            var sim = Fixture.Start(Base, _ => BackgroundJobs.Run(() => { gate.Wait(); return null; }));
            var e = Entry("Brick_Pillar");
            Assert.Equal("shot hit", sim.Run(ShootPillar));
            Fixture.Frames(5);
            // The entry waits for its mesh and has no takeover yet.
            Assert.True(e.AwaitingMesh);
            Assert.True(MeshReader.LastPendingIndex);
            Assert.Null(e.Takeover);
            // Releasing the gate lets the index finish, and then the takeover is made.
            gate.Set();
            Until(() => e.Takeover != null);
            Assert.False(e.Takeover.IsProxy);
            Assert.Equal("게임 파일", MeshReader.LastSource);
            Assert.False(e.Renderer.enabled);

            // its real shape and UVs: a 0.6 × 3 × 0.6 box (cut at chunk borders) whose UVs are the face's other two
            // coordinates in metres
            var half = new V3(0.3f, 1.5f, 0.3f);
            var mesh = Assert.Single(Pieces("Brick_Pillar"));
            var (pos, nrm, uv) = (mesh.vertices, mesh.normals, mesh.uv);
            Assert.Equal(pos.Length, uv.Length);
            var box = Box3.Empty;
            for (int i = 0; i < pos.Length; i++)
            {
                // Relative to the pillar's centre (-4.5, 1.5, 3). The half extents are 0.3, 1.5
                // and 0.3, so the front face lies at z = 2.7.
                var l = V3.F(pos[i]) - new V3(-4.5f, 1.5f, 3f);
                // The face axis comes from the normal. The next two axes, taken cyclically, are U
                // and V; for a z face, U = x and V = y.
                int a = Mathf.Abs(nrm[i].x) > 0.9f ? 0 : Mathf.Abs(nrm[i].y) > 0.9f ? 1 : 2;
                Assert.Equal(half[a], Mathf.Abs(l[a]), 3);
                Assert.Equal(l[(a + 1) % 3], uv[i].x, 3);
                Assert.Equal(l[(a + 2) % 3], uv[i].y, 3);
                box.Encapsulate(l);
            }
            // Joined, the pieces span exactly 0.6 × 3 × 0.6.
            Assert.Equal(0f, (box.Size - half * 2f).Mag, 3);

            Assert.Equal("shot hit", sim.Run(ShootPillar));
            Fixture.Frames(30);
            Assert.True(VoxelWorld.SampleErosion(PillarFront) > 0.02f);
        }
        finally { gate.Set(); }
    }

    /// With game-file reading off the GPU stand-in reads it; with both off a proxy from the collider's box stands in
    /// (its chunks only break a little: BreakOnly); with the proxy off too the entry fails and nothing is carved.
    [Fact]
    public void WithoutTheGameFileThePillarIsReadFromTheGpuElseProxiedElseFailed()
    {
        // Each call starts a fresh fixture with game-file reading off.
        StaticIndex.RendererEntry Shot(string settings)
        {
            var sim = Fixture.Start(Base + "BundleMeshRead = false\n" + settings);
            Assert.Equal("shot hit", sim.Run(ShootPillar));
            Fixture.Frames(30);
            return Entry("Brick_Pillar");
        }

        var e = Shot("GpuMeshRead = true");
        Assert.False(e.Takeover.IsProxy);
        Assert.Equal("GPU", MeshReader.LastSource);
        Assert.False(e.Renderer.enabled);
        Assert.True(VoxelWorld.SampleErosion(PillarFront) > 0.02f);

        e = Shot("ProxyVisuals = true");
        Assert.True(e.Takeover.IsProxy);
        Assert.Contains(e.Takeover, DestructionManager.RenderTakeovers);
        Assert.False(e.Renderer.enabled);
        Assert.Equal(OpMesh.Caps.BreakOnly, VoxelWorld.Get(VoxelWorld.ChunkKeyOf(PillarFront)).Capability);
        // Between 1 mm and about 2 cm: the proxy's chunks only break a little.
        Assert.InRange(VoxelWorld.SampleErosion(PillarFront), 0.001f, 0.0201f);

        e = Shot("ProxyVisuals = false");
        Assert.True(e.Failed);
        Assert.Null(e.Takeover);
        // A failed entry leaves the original renderer drawing.
        Assert.True(e.Renderer.enabled);
        Assert.Equal(0f, VoxelWorld.SampleErosion(PillarFront));
    }

    /// The 45,000-triangle ground is not built on the hit's frame: it is prepared on the worker, its groups built
    /// over frames (BuildStep), and only then does it join the takeovers.
    [Fact]
    public void BigGroundMeshIsPreparedInTheBackgroundThenBuilt()
    {
        var sim = Fixture.Start(Base);
        // The throw waits until the game-file index has finished.
        Until(() => Fixture.Logged("게임 파일 색인 완료"));
        var e = Entry("Terrain_Ground");
        Assert.Equal("hit Terrain_Ground", sim.Run("throw 30 1 0 0 -6 0 10"));
        Until(() => e.Takeover != null);
        Assert.True(e.Takeover.Ready);
        Assert.Contains(e.Takeover, DestructionManager.RenderTakeovers);
        Assert.False(e.Renderer.enabled);
        Assert.True(Pieces("Terrain_Ground").Count > 1);
        Assert.True(Fixture.Logged("렌더러 인수(큰 메시): Terrain_Ground"));
        // The big-mesh path logs its own line, and never the ordinary takeover line.
        Assert.False(Fixture.Logged("렌더러 인수: Terrain_Ground"));
    }
}
