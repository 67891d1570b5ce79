// The example host's part: what MelonLoader and the game do for the mod — load it, lay out a small level,
// raise the hooks, send collisions and shots, run frames — driven by one command a line.
using System.Globalization;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using MapDestruction.Destruction;
using MapDestruction.Voxel;
using MelonLoader;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

/// <summary>
/// The host side of the example, one instance per run. Each Start leaves the previous level and
/// resets the host, but the mod's statics carry over between starts.
/// </summary>
public sealed class Sim
{
    public bool Quit;
    public string Dir;
    public Gun Gun;
    Rigidbody _playerBody, _npcBody;

    static readonly string[] Layers =
        { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Player", "NoCollide",
          "Deciverse", "EnemyColliders", "Interactable", "Static", "Socket", "Feet" };

    /// <summary>Points the host's folders at `dir` (else a fresh one), lays the game file, loads the mod,
    /// lays out the level, raises the level-loaded hook and runs frames until the map scan is done.</summary>
    public void Start(string dir = null, Action<string> beforeLoad = null)
    {
        Hooking.RaiseLevelUnloaded();   // leave the last start's level first, as the game does: the mod's statics live on
        // Reset comes after the unload hook so that the unload still reaches the mod loaded by the
        // previous start.
        Host.Reset();
        // Without `dir`, each start gets its own folder named "run-" plus the first 8 hex digits
        // of a new GUID. This keeps settings and files from one run out of the next.
        Dir = dir ?? Path.Combine(AppContext.BaseDirectory, "run-" + Guid.NewGuid().ToString("N")[..8]);
        MelonLoader.Utils.MelonEnvironment.UserDataDirectory = Path.Combine(Dir, "UserData");
        Application.streamingAssetsPath = Path.Combine(Dir, "StreamingAssets");
        Directory.CreateDirectory(MelonLoader.Utils.MelonEnvironment.UserDataDirectory);
        Directory.CreateDirectory(Application.streamingAssetsPath);
        // Layer numbers used below index this table: 8 "Player", 11 "EnemyColliders", 12
        // "Interactable", 13 "Static". Only the first 16 layer names are set.
        for (int i = 0; i < Layers.Length; i++) LayerMask.Names[i] = Layers[i];
        LabFusion.Network.NetworkInfo.HasServer = false;
        // The game file is written before the mod loads. It holds the same Pillar and Terrain
        // meshes as the scene's locked copies, so the mod can match them by name, vertex count and
        // sub-mesh count.
        BundleWriter.Write(Path.Combine(Application.streamingAssetsPath, "level.bundle"),
            new[] { Pillar(), Terrain() });
        // Runs once the game file is in place and before the mod loads, so a caller can add or
        // change files in the folder first.
        beforeLoad?.Invoke(Dir);

        Host.LoadMod(typeof(MapDestruction.Mod).Assembly);
        BuildLevel();
        Page.Root = new Page("BoneMenu", Color.white);   // BoneMenu is up once the game has started
        Load();
    }

    public void Load()
    {
        Hooking.RaiseLevelLoaded("Example");
        // Returns after at most 900 frames even if the scan is still running; callers must not
        // assume the scan has finished.
        for (int i = 0; i < 900 && StaticIndex.Scanning; i++) Host.Frame();
    }

    // ------------------------------------------------------------ level

    void BuildLevel()
    {
        Block("Concrete_Floor", new Vector3(0, -0.25f, 0), new Vector3(30, 0.5f, 30), "Concrete_Floor_Mat", 13);
        // The wall's mesh collider shares the render mesh, so collider and mesh stay the same
        // shape.
        var wall = Block("Concrete_Wall", new Vector3(0, 1.5f, 3), new Vector3(6, 3, 0.3f), "Concrete_Mat", 13, meshCollider: true);
        wall.AddComponent<ImpactProperties>().surfaceData = new SurfaceData { name = "Concrete" };
        // A second wall 0.3 m behind the first with the same mesh size and no collider: it can be
        // seen but not hit.
        Block("Concrete_Wall_LOD1", new Vector3(0, 1.5f, 3.3f), new Vector3(6, 3, 0.3f), "Concrete_Mat", 13, collider: false);
        Block("Wood_Plank", new Vector3(-2.5f, 1f, 1.5f), new Vector3(1.2f, 0.08f, 0.3f), "Wood_Mat", 13);
        Block("Metal_Sheet", new Vector3(3, 1, 1.5f), new Vector3(1.5f, 1.5f, 0.04f), "Metal_Mat", 13);
        var glass = Block("Glass_Window", new Vector3(-2.5f, 1.5f, 3.5f), new Vector3(1, 1, 0.02f), "Glass_Mat", 13);
        // 3000 is Unity's transparent render queue.
        glass.GetComponent<MeshRenderer>().sharedMaterial.renderQueue = 3000;

        // Block was given size Vector3.one, so its box collider would be 1 m; it is resized here
        // to match the 0.6 × 3 × 0.6 pillar mesh.
        var pillar = Block("Brick_Pillar", new Vector3(-4.5f, 1.5f, 3), Vector3.one, "Brick_Mat", 13, mesh: Locked(Pillar()));
        pillar.GetComponent<BoxCollider>().size = new Vector3(0.6f, 3, 0.6f);
        // No collider from Block, because it would be a 1 m cube; the slab below is 30 × 0.5 × 30
        // with its centre at -0.25, so its top sits at y = 0 under the grid.
        var ground = Block("Terrain_Ground", new Vector3(30, 0, 0), Vector3.one, "Dirt_Mat", 13, mesh: Locked(Terrain()), collider: false);
        var gc = ground.AddComponent<BoxCollider>(); gc.center = new Vector3(0, -0.25f, 0); gc.size = new Vector3(30, 0.5f, 30);

        var block = Block("Concrete_Block", new Vector3(5.5f, 0.5f, 3), new Vector3(1, 1, 1), "Concrete_Mat", 13);
        block.AddComponent<Rigidbody>().isKinematic = true;              // a static body that the game may still move
        var crate = Block("Crate_Prop", new Vector3(2, 0.25f, -2), new Vector3(0.5f, 0.5f, 0.5f), "Wood_Crate_Mat", 12);
        crate.AddComponent<Rigidbody>().mass = 20f;
        crate.AddComponent<InteractableHost>();
        // Collider only, with no mesh or renderer, so it blocks rays and throws but draws nothing.
        var inv = new GameObject("InvisibleWall") { layer = 13 };
        inv.transform.position = new Vector3(0, 1, -4);
        inv.AddComponent<BoxCollider>().size = new Vector3(4, 2, 0.3f);

        // the player rig near the origin, and an NPC
        var rig = new GameObject("[RigManager (Blank)]") { layer = 8 };
        rig.AddComponent<RigManager>();
        // Body sets its own layer, whereas Child copies the parent's.
        _playerBody = Body("Pelvis", rig.transform, new Vector3(0, 1, 0), 8, 70f);
        Player.Head = Child("Head", rig.transform, new Vector3(0, 1.7f, 0)).transform;
        Player.LeftHand = Child("Hand (left)", rig.transform, new Vector3(-0.3f, 1.2f, 0.4f)).AddComponent<Hand>();
        Player.RightHand = Child("Hand (right)", rig.transform, new Vector3(0.3f, 1.2f, 0.4f)).AddComponent<Hand>();
        Player.LeftController = Child("Controller (left)", rig.transform, new Vector3(-0.3f, 1.2f, 0.4f)).AddComponent<BaseController>();
        Player.RightController = Child("Controller (right)", rig.transform, new Vector3(0.3f, 1.2f, 0.4f)).AddComponent<BaseController>();
        var npc = new GameObject("NPC_Ford") { layer = 11 };
        npc.transform.position = new Vector3(4, 0, -3);
        npc.AddComponent<AIBrain>();
        _npcBody = Body("Ford_Body", npc.transform, new Vector3(0, 1, 0), 11, 60f);

        var gun = new GameObject("Gun");
        Gun = gun.AddComponent<Gun>();
        Gun.firePointTransform = Child("FirePoint", gun.transform, Vector3.zero).transform;

        // the game's sounds and its particle material
        foreach (var (n, len) in new[] { ("concrete_impact_01", 0.8f), ("concrete_break_01", 1.2f), ("wood_break_01", 1f),
                                          ("glass_shatter_01", 1f), ("music_theme", 120f) })
            new AudioClip(n, len);
        var sfx = new GameObject("ImpactSFX_Metal").AddComponent<ImpactSFX>();
        sfx.impactHard = new[] { new AudioClip("sfx_metal_impact", 0.6f) };
        sfx.destruction = new[] { new AudioClip("sfx_metal_break", 0.9f) };
        new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "Dust_Puff" };
    }

    /// <summary>
    /// Builds the mesh from `size` unless one is given. A mesh collider takes priority over a box
    /// collider. The box collider is always sized to `size`, so it fits only when the mesh was
    /// built from `size`.
    /// </summary>
    static GameObject Block(string name, Vector3 pos, Vector3 size, string mat, int layer,
                            bool meshCollider = false, bool collider = true, Mesh mesh = null)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = pos;
        mesh ??= ToMesh(Box(name, size));
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = mat };
        if (meshCollider) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        else if (collider) go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    static GameObject Child(string name, Transform parent, Vector3 pos)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        // worldPositionStays is false, so `pos` below is local to the parent.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        return go;
    }

    static Rigidbody Body(string name, Transform parent, Vector3 pos, int layer, float mass)
    {
        var go = Child(name, parent, pos);
        go.layer = layer;
        // The capsule is centred 1 m above the parent and is 1.4 m tall, so it spans 0.3 m to 1.7
        // m.
        var c = go.AddComponent<CapsuleCollider>(); c.radius = 0.2f; c.height = 1.4f;
        var rb = go.AddComponent<Rigidbody>(); rb.mass = mass;
        return rb;
    }

    /// <summary>A box of `size` around the origin: 24 vertices, normals, UVs in metres.</summary>
    static GameMesh Box(string name, Vector3 s)
    {
        var pos = new List<Vector3>(); var nrm = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
        for (int a = 0; a < 3; a++)
            for (int sign = -1; sign <= 1; sign += 2)
            {
                Vector3 n = Axis(a) * sign, u = Axis((a + 1) % 3), v = Axis((a + 2) % 3);
                int b = pos.Count;
                for (int k = 0; k < 4; k++)
                {
                    float du = (k & 1) != 0 ? 0.5f : -0.5f, dv = (k & 2) != 0 ? 0.5f : -0.5f;
                    var p = n * 0.5f + u * du + v * dv;
                    pos.Add(Vector3.Scale(p, s)); nrm.Add(n);
                    // The UV is the scaled corner projected onto u and v, so a 6 m wall face spans
                    // 6 UV units: textures tile once per metre.
                    uv.Add(new Vector2(Vector3.Dot(Vector3.Scale(p, s), u), Vector3.Dot(Vector3.Scale(p, s), v)));
                }
                // The index order is reversed on the negative face of each axis, so both faces
                // wind the same way relative to their own normals.
                if (sign > 0) tri.AddRange(new[] { b, b + 1, b + 3, b, b + 3, b + 2 });
                else tri.AddRange(new[] { b, b + 3, b + 1, b, b + 2, b + 3 });
            }
        return new GameMesh { Name = name, Positions = pos.ToArray(), Normals = nrm.ToArray(), Uvs = uv.ToArray(), SubMeshes = new[] { tri.ToArray() } };
    }

    static Vector3 Axis(int i) => i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;

    static GameMesh Pillar() => Box("Brick_Pillar", new Vector3(0.6f, 3, 0.6f));

    /// <summary>A 30 m ground grid of 150 × 150 quads (45,000 triangles: a big mesh).</summary>
    static GameMesh Terrain()
    {
        // 150 quads per side over 30 m gives 0.2 m spacing: 151 × 151 = 22,801 vertices and 150 ×
        // 150 × 2 = 45,000 triangles.
        const int n = 150; const float size = 30f;
        var pos = new Vector3[(n + 1) * (n + 1)]; var nrm = new Vector3[pos.Length]; var uv = new Vector2[pos.Length];
        for (int z = 0; z <= n; z++)
            for (int x = 0; x <= n; x++)
            {
                int i = x + z * (n + 1);
                // Centred on the origin: x and z run from -15 to +15.
                pos[i] = new Vector3(x * size / n - size / 2, 0, z * size / n - size / 2);
                nrm[i] = Vector3.up; uv[i] = new Vector2(pos[i].x, pos[i].z);
            }
        var tri = new List<int>();
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                int i = x + z * (n + 1);
                // Corner i is (x,z), i+1 is (x+1,z), i+n+1 is (x,z+1) and i+n+2 is (x+1,z+1); two
                // triangles per quad.
                tri.AddRange(new[] { i, i + n + 1, i + 1, i + 1, i + n + 1, i + n + 2 });
            }
        return new GameMesh { Name = "Terrain_Ground", Positions = pos, Normals = nrm, Uvs = uv, SubMeshes = new[] { tri.ToArray() } };
    }

    static Mesh ToMesh(GameMesh g)
    {
        var m = new Mesh { name = g.Name };
        // 16-bit indices reach only 65535 vertices. The format must be set before the triangles
        // are assigned. The terrain's 22,801 vertices stay 16-bit.
        if (g.Positions.Length > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices = g.Positions; m.normals = g.Normals; m.uv = g.Uvs;
        m.subMeshCount = g.SubMeshes.Length;
        for (int i = 0; i < g.SubMeshes.Length; i++) m.SetTriangles(g.SubMeshes[i], i);
        m.RecalculateBounds();
        return m;
    }

    /// <summary>The scene's copy of a mesh that lives only in the game file: Unity won't hand its data out.</summary>
    static Mesh Locked(GameMesh g) { var m = ToMesh(g); m.isReadable = false; return m; }

    // ------------------------------------------------------------ commands

    public string Run(string line)
    {
        // Everything after '#' is ignored, and blank lines return "".
        int hash = line.IndexOf('#');
        if (hash >= 0) line = line[..hash];
        // A null separator splits on any whitespace.
        var a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return "";
        // Invariant culture, so numbers always use '.' as the decimal point whatever the machine's
        // locale.
        float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        Vector3 V(int i) => new(F(i), F(i + 1), F(i + 2));
        try
        {
            switch (a[0])
            {
                // Takes a position, a velocity, a mass and an optional "player" or "npc" to throw
                // that body instead of a new rock.
                case "throw": return Throw(V(1), V(4), F(7), a.Length > 8 ? a[8] : null);
                case "shoot":
                    Gun.transform.position = V(1);
                    Gun.transform.rotation = Quaternion.LookRotation(V(4));
                    return Game.Shoot(Gun, a.Length > 7 ? F(7) : 1f) ? "shot hit" : "shot missed";
                case "frames":                                  // `rate` a second (90), in step with the clock as in the game
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    int rate = a.Length > 2 ? int.Parse(a[2]) : 90;
                    for (int i = 1, n = int.Parse(a[1]); i <= n; i++)
                    {
                        Host.Frame(1f / rate);
                        // Frame i is due at i·1000/rate ms after the start, so at 90 frame 9 is
                        // due at 100 ms. Sleeping only up to that time means slow frames are
                        // caught up rather than adding drift. The long math keeps large frame
                        // counts from overflowing.
                        int wait = (int)(i * 1000L / rate - clock.ElapsedMilliseconds);
                        if (wait > 0) Thread.Sleep(wait);
                    }
                    return "";
                case "ray": return Ray(V(1), V(4).normalized);
                case "set":
                    var cat = MelonPreferences.GetCategory("MapDestruction");
                    // Only the first entry whose identifier matches exactly is set, and the
                    // category is saved to file right away.
                    foreach (var e in cat.Entries) if (e.Identifier == a[1]) { e.Parse(a[2]); cat.SaveToFile(); return $"{a[1]} = {a[2]}"; }
                    return "no such entry";
                case "menu":
                    var el = Page.Root?.Find(a[1]);
                    if (el == null) return "no such menu element";
                    el.SetValue(a[2]);
                    return $"{a[1]} -> {el.Text}";
                case "move":
                    var t = Find(a[1]);
                    if (t == null) return "no such object";
                    t.position = V(2);
                    return "";
                case "load": Load(); return "level loaded";
                case "unload": Hooking.RaiseLevelUnloaded(); return "level unloaded";
                case "fusion": LabFusion.Network.NetworkInfo.HasServer = a[1] == "on"; return "";
                case "status": return Status();
                case "quit": Quit = true; return "";
                default: return "unknown command: " + a[0];
            }
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or DivideByZeroException) { return "bad command: " + line.Trim(); }
    }

    /// <summary>The first hit past loose debris (which the real engine's physics would have thrown clear).</summary>
    static string Ray(Vector3 o, Vector3 d)
    {
        // Each recast starts 1 mm past the previous hit. `skip` adds up the distance so the result
        // is measured from `o`. The loop ends with "nothing" once a cast hits no collider.
        for (float skip = 0f; Physics.Raycast(o + d * skip, d, out RaycastHit h, 500f, ~0, QueryTriggerInteraction.Ignore); skip += h.distance + 0.001f)
            if (!DebrisSystem.IsDebris(h.rigidbody))
                return $"{h.collider.gameObject.name} {(skip + h.distance).ToString("0.000", CultureInfo.InvariantCulture)}";
        return "nothing";
    }

    /// <summary>A body moving with velocity v from p: the first collider on its path gets OnCollisionEnter.</summary>
    string Throw(Vector3 p, Vector3 v, float mass, string who)
    {
        // Any other `who` spawns a rock of radius 0.1 m that is destroyed after the call; the
        // player and NPC bodies are kept.
        Rigidbody rb = who == "player" ? _playerBody : who == "npc" ? _npcBody : null;
        if (rb == null)
        {
            var go = new GameObject("Thrown_Rock");
            go.AddComponent<SphereCollider>().radius = 0.1f;
            rb = go.AddComponent<Rigidbody>();
        }
        rb.mass = mass;
        var own = rb.GetComponent<Collider>();
        // The own collider is disabled during the cast so it cannot hit the thrower's own
        // collider.
        own.enabled = false;
        bool hit = Physics.Raycast(p, v.normalized, out RaycastHit h, 100f, ~0, QueryTriggerInteraction.Ignore);
        own.enabled = true;
        string result = "missed";
        if (hit)
        {
            // Puts the body 0.1 m back along its path from the hit point: touching for the 0.1 m
            // rock.
            rb.transform.position = h.point - v.normalized * 0.1f;
            rb.velocity = v;
            // Passes v·mass, so v = (0,0,10) with mass 2 gives (0,0,20).
            Contact.Send(h.collider, new Collision(own, v * mass, v, new ContactPoint(h.point, h.normal, h.collider, own)));
            result = $"hit {h.collider.gameObject.name}";
        }
        if (rb != _playerBody && rb != _npcBody) Object.Destroy(rb.gameObject);
        return result;
    }

    /// <summary>
    /// If several objects share a name, which one is returned is not fixed.
    /// </summary>
    public static Transform Find(string name) =>
        Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.gameObject.name == name);

    string Status()
    {
        var sb = new StringBuilder();
        sb.Append($"takeovers: {DestructionManager.RenderTakeovers.Count} render, {DestructionManager.ColliderTakeovers.Count} collider; ");
        sb.Append($"voxel chunks: {VoxelWorld.Count}; debris: {DebrisSystem.ActiveCount}; fallen: {Object.FindObjectsOfType<Transform>().Count(t => t.gameObject.name == "MD_Fallen")}; ");
        sb.Append($"chips: {MapDestruction.Effects.Chips.Count}\n");
        var root = DestructionManager.Root;
        if (root != null)
            for (int i = 0; i < root.childCount; i++)
            {
                var c = root.GetChild(i);
                // Inactive children are left out of the list.
                if (!c.gameObject.activeSelf) continue;
                // The render mesh is counted first; the collider mesh is used only if there is no
                // render mesh.
                var m = c.GetComponent<MeshFilter>()?.sharedMesh ?? c.GetComponent<MeshCollider>()?.sharedMesh;
                int tris = 0;
                if (m != null) for (int s = 0; s < m.subMeshCount; s++) tris += (int)m.GetIndexCount(s) / 3;
                sb.Append($"  {c.gameObject.name}: {tris} triangles\n");
            }
        foreach (var r in Object.FindObjectsOfType<MeshRenderer>())
            if (!r.enabled) sb.Append($"  off: renderer {r.gameObject.name}\n");
        foreach (var c in Object.FindObjectsOfType<Collider>())
            if (!c.enabled) sb.Append($"  off: collider {c.gameObject.name}\n");
        return sb.ToString().TrimEnd();
    }
}
