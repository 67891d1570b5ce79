using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using MapDestruction.Destruction;
using MapDestruction.Util;
using MapDestruction.Voxel;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace MapDestruction.Tests;

/// <summary>The rules an impact meets on its way: holes, filters, bullets, dents, sound, haptics, capability caps.</summary>
public class ImpactRulesTests
{
    /// <summary>No cut-off parts: the splitter would voxelize whole objects and hold later impacts back.</summary>
    const string Fast = "FrameBudgetMs = 1000\nFallingParts = false";

    /// <summary>Distance of the first hit of a ray (infinite when nothing is hit).</summary>
    static float Ray(Example.Sim sim, string ray)
    {
        // A ray reply with a second token holds the hit distance; a reply with one token means
        // nothing was hit.
        var r = sim.Run("ray " + ray).Split(' ');
        // InvariantCulture keeps the decimal point readable whatever the machine's locale.
        return r.Length > 1 ? float.Parse(r[1], System.Globalization.CultureInfo.InvariantCulture) : float.PositiveInfinity;
    }

    static float Erosion(float x, float y, float z) => VoxelWorld.SampleErosion(new V3(x, y, z));

    /// <summary>All damage the voxel world holds: the sum of every impact's energy share, linear in it.</summary>
    static float Damage() => VoxelWorld.All.Sum(c => c.Damage.Sum());

    /// <summary>A throw, then frames enough for its impact to be voxelized and carved.</summary>
    static string Throw(Example.Sim sim, string t) { var r = sim.Run("throw " + t); Fixture.Frames(30); return r; }

    static Collider Collider(string name) => Example.Sim.Find(name).GetComponent<Collider>();

    /// <summary>`body` meets `target` at `at` with velocity v, as the engine reports a contact.</summary>
    static void Hit(Rigidbody body, Collider target, Vector3 at, Vector3 v)
    {
        // The body is placed 0.1 m back along its velocity, so it sits just before the contact
        // point as the contact is reported.
        body.transform.position = at - v.normalized * 0.1f;
        var own = body.GetComponent<Collider>();
        // The impulse is velocity × mass, and the contact normal points against the motion.
        StandIn.Contact.Send(target, new Collision(own, v * body.mass, v, new ContactPoint(at, -v.normalized, target, own)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void HeavyRepeatedHitsPierceTheWallOnlyWithAllowHoles(bool holes)
    {
        // Throw arguments are position, velocity and mass: 0.5 × 100 kg × (10 m/s)² = 5 kJ.
        var sim = Fixture.Start(Fast + "\nAllowHoles = " + (holes ? "true" : "false"));
        Assert.Equal("hit Concrete_Wall", Throw(sim, "0 1.5 1 0 0 10 100"));    // 5 kJ: a crater through the wall's depth
        Throw(sim, "-0.6 1.5 1 0 0 10 100");
        Throw(sim, "0.6 1.5 1 0 0 10 100");
        // the shown faces are clipped wherever erosion passes 2 cm, front and back alike, whatever AllowHoles says;
        // what it bounds is the damage field: the wall's middle behind the first hit stays solid without it
        var mid = new V3(0, 1.5f, 3f);
        // Just behind the wall's front face (z = 2.85), the first crater has eroded more than 5
        // cm.
        Assert.True(Erosion(0, 1.5f, 2.85f) > 0.05f);
        // The middle counts as carved only where erosion outweighs the signed distance there. Only
        // AllowHoles decides which way this goes.
        Assert.Equal(holes, VoxelWorld.SampleSdf0(mid, -1f) + VoxelWorld.SampleErosion(mid) > 0f);
    }

    [Fact]
    public void FiltersDropWeakDebrisAndBodyHitsAndWeakScrapesAddUp()
    {
        var sim = Fixture.Start(Fast);
        // 0.5 × 1 kg × (5 m/s)² = 12.5 J.
        sim.Run("throw 0 1.5 1 0 0 5 1");                     // 12.5 J < MinImpactEnergy 20
        // 0.5 × 70 kg × 36 = 1260 J is far above the threshold, so only the body-hit filter can
        // drop this one and the next.
        sim.Run("throw -1 1.5 1 0 0 6 70 player");
        sim.Run("throw 1 1.5 1 0 0 6 60 npc");
        Fixture.Frames(10);
        // None of the three hits made even one chunk.
        Assert.Equal(0, VoxelWorld.Count);

        sim.Run("set PlayerBodyImpacts true");
        sim.Run("set NpcBodyImpacts true");
        Throw(sim, "-1 1.5 1 0 0 6 70 player");
        // An NPC body falling onto the floor, the second body kind now allowed.
        Throw(sim, "-6 1 0 0 -6 0 60 npc");
        Assert.True(Erosion(-1, 1.5f, 2.87f) > 0f);
        Assert.True(Erosion(-6, -0.02f, 0) > 0f);

        // a debris piece of those carvings, thrown hard at untouched floor, does nothing
        var debris = Object.FindObjectsOfType<Rigidbody>().First(DebrisSystem.IsDebris);
        int chunks = VoxelWorld.Count;
        // For any debris mass, 40 m/s is far above the energy threshold, so only the debris filter
        // keeps this out.
        Hit(debris, Collider("Concrete_Floor"), new Vector3(-8, 0, -8), new Vector3(0, -40, 0));
        Fixture.Frames(10);
        Assert.Equal(chunks, VoxelWorld.Count);

        // one body's weak hits (40 J < 3 × MinImpactEnergy) at one spot within 0.3 s: the first carves, the next
        // are held until their sum reaches 3 × MinImpactEnergy, then go on as one impact
        var rock = new GameObject("Rock");
        rock.AddComponent<SphereCollider>().radius = 0.1f;
        var rb = rock.AddComponent<Rigidbody>();
        rb.mass = 5f;
        var wall = Collider("Concrete_Wall");
        float Scrape(int hits, float speed)
        {
            float before = Damage();
            // Rock of 5 kg: 4 m/s gives 0.5 × 5 × 16 = 40 J, and 5.657 m/s gives about 80 J.
            for (int i = 0; i < hits; i++) { Hit(rb, wall, new Vector3(2.4f, 0.8f, 2.85f), new Vector3(0, 0, speed)); Fixture.Frames(10); }
            Fixture.Frames(30);
            return Damage() - before;
        }
        float one = Scrape(1, 4f), big = Scrape(1, 5.657f);   // 40 J, 80 J alone
        Assert.True(one > 0f);
        // A ratio of 1 means the second 40 J hit added no damage, because 40 J stays below 3 × 20
        // = 60 J.
        Assert.Equal(1f, Scrape(2, 4f) / one, 3);             // 40 J carved, 40 J held
        // The third hit brings the held sum to 80 J ≥ 60 J. Damage is linear, so the total equals
        // one 40 J plus one 80 J impact.
        Assert.Equal(1f, Scrape(3, 4f) / (one + big), 3);     // 40 J, then 40 + 40 J at once
    }

    [Fact]
    public void GunShotsAndReceiveAttackCarveUnlessBulletDamageIsOff()
    {
        var sim = Fixture.Start(Fast);
        Assert.Equal("shot hit", sim.Run("shoot -3 1 -1 0 -1 0"));       // floor, no ImpactProperties: OnPostFireGun
        Assert.Equal("shot hit", sim.Run("shoot 1 1.5 0 0 0 1"));        // wall: ReceiveAttack → OnAttack
        Fixture.Frames(30);
        Assert.True(Erosion(-3, -0.02f, -1) > 0f);
        Assert.True(Erosion(1, 1.5f, 2.87f) > 0f);

        // With bullets off, neither shot may create a chunk, not just leave erosion at zero.
        sim.Run("set BulletDamage false");
        int chunks = VoxelWorld.Count;
        sim.Run("shoot -6 1 -1 0 -1 0");
        sim.Run("shoot -2 1.5 0 0 0 1");
        Fixture.Frames(10);
        Assert.Equal(chunks, VoxelWorld.Count);
        Assert.Equal(0f, Erosion(-2, 1.5f, 2.87f));
    }

    [Fact]
    public void MetalSheetDentsWithoutErosion()
    {
        var sim = Fixture.Start(Fast);
        const string ray = "3 1 0 0 0 1";
        float before = Ray(sim, ray);
        // 0.5 × 8 kg × 100 = 400 J.
        Assert.Equal("hit Metal_Sheet", Throw(sim, "3 1 0 0 0 10 8"));   // 400 J: under the metal's threshold
        Assert.True(VoxelWorld.SampleDisp(new V3(3, 1, 1.5f)).Mag > 0.01f);
        Assert.Equal(0f, Erosion(3, 1, 1.5f));
        // A longer ray distance means the surface moved back along the ray.
        Assert.True(Ray(sim, ray) > before + 0.01f);                     // the collider's pieces were pushed in
        // The dent plays only the metal impact sound, and no break sound.
        Assert.Equal("sfx_metal_impact", Assert.Single(Audio3dManager.Played).Clip);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BreaksPlayTheirMaterialsSound(bool sound)
    {
        var sim = Fixture.Start(Fast + "\nSoundEnabled = " + (sound ? "true" : "false"));
        // 0.5 × 10 kg × 36 = 180 J for each throw.
        Throw(sim, "0 1.5 1 0 0 6 10");
        Throw(sim, "-2.5 2 1.5 0 -6 0 10");                   // the wooden plank, from above
        var clips = Audio3dManager.Played.Select(p => p.Clip).Distinct().ToArray();
        // Distinct keeps first-seen order, so concrete comes before wood. With sound off, not one
        // clip may play.
        Assert.Equal(sound ? new[] { "concrete_break_01", "wood_break_01" } : new string[0], clips);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void HapticsPulseOnlyForBluntHitsNearAHand(bool haptics)
    {
        var sim = Fixture.Start(Fast + "\nHaptics = " + (haptics ? "true" : "false"));
        Throw(sim, "0 1.5 1 0 0 6 10");                       // the wall: far from both hands
        // A bullet, not a blunt hit, so even with haptics on it must not pulse.
        sim.Run("shoot -0.3 0.6 0.4 0 -1 0");                 // a bullet under the left hand
        Fixture.Frames(30);
        Assert.Empty(Haptor.Pulses);
        Throw(sim, "0.3 0.6 0.4 0 -6 0 10");                  // the floor under the right hand
        Assert.True(Erosion(0.3f, -0.02f, 0.4f) > 0f);
        // Exactly one "Hit" pulse, and it goes to the hand above the impact.
        if (haptics) Assert.Equal("Controller (right)", Assert.Single(Haptor.Pulses, p => p.Kind == "Hit").Controller);
        else Assert.Empty(Haptor.Pulses);
    }

    [Fact]
    public void AColliderWhoseLookCannotFollowIsNotCarved()
    {
        // All three ways of getting the pillar's look are turned off.
        var sim = Fixture.Start(Fast + "\nBundleMeshRead = false\nGpuMeshRead = false\nProxyVisuals = false");
        const string ray = "-4.5 1.5 1 0 0 1";
        float before = Ray(sim, ray);
        Assert.Equal("hit Brick_Pillar", Throw(sim, "-4.5 1.5 1 0 0 10 100"));
        // Chunks are still created, yet erosion stays zero and the collider keeps its shape.
        Assert.True(VoxelWorld.Count > 0);
        Assert.Equal(0f, Erosion(-4.5f, 1.5f, 2.7f));
        Assert.Equal(before, Ray(sim, ray), 3);
    }
}
