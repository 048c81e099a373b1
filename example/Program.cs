// The start: plays the host's part, the game with MelonLoader in it. It creates the mod from its MelonInfo, builds a
// small scene, runs frames at 60 a second and takes one command a line on standard input (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

const float Frame = 1f / 60f;
var info = Assembly.Load("ZenvaZa").GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
var stock = new List<GameObject>();
Gun gun = null;
mod.OnInitializeMelon();
LoadScene();

for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    Console.WriteLine("> " + line);
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    try
    {
        switch (a[0])
        {
            case "shoot":
                gun.firePointTransform.rotation = Quaternion.LookRotation(Part(a[1]).GetComponent<Collider>().bounds.center - gun.firePointTransform.position);
                gun.Fire();
                break;
            case "hit": Part(a[1]).GetComponent<MuscleCollisionBroadcaster>().ReceiveAttack(Vector3.zero); break;
            case "wait": Frames(F(a[1])); break;
            case "drag":
                var rb = Part(a[1]).GetComponent<Rigidbody>();
                var pull = new Vector3(F(a[2]), 0f, F(a[3]));
                rb.position = new Vector3(rb.position.x, rb.GetComponent<Collider>().bounds.size.y / 2f, rb.position.z);   // on the floor
                Frames(F(a[4]), () => rb.velocity = pull);
                break;
            case "move": Part(a[1]).position = new Vector3(F(a[2]), F(a[3]), F(a[4])); break;
            case "menu":
                bool sign = a[^1] is "+" or "-";
                var name = string.Join(' ', a[1..(sign ? ^1 : ^0)]);
                Console.WriteLine(Page.Root.Press(name, a[^1] != "-") is string v ? "menu: " + name + " -> " + v : "no such menu element: " + name);
                break;
            case "scene": LoadScene(); break;
            case "status": Status(); break;
            default: Console.WriteLine("unknown command: " + a[0] + " (shoot, hit, wait, drag, move, menu, scene, status, quit)"); break;
        }
    }
    catch (ArgumentException e) { Console.WriteLine(e.Message); }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException) { Console.WriteLine("missing or bad arguments: " + line); }
}

float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

// A body by its root's name, or one of its limbs as body/limb.
Transform Part(string path)
{
    var n = path.Split('/');
    var body = Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.parent == null && t.name == n[0]);
    var part = n.Length == 1 ? body : n.Length == 2 ? body?.GetComponentsInChildren<Transform>(false).FirstOrDefault(t => t.name == n[1]) : null;
    return part ?? throw new ArgumentException("no such body or limb: " + path);
}

// One frame is the clock, the host's own action, physics, the mod's update and the coroutines.
void Frames(float seconds, Action each = null)
{
    for (int i = (int)MathF.Round(seconds / Frame); i > 0; i--)
    {
        Time.Advance(Frame);
        each?.Invoke();
        Physics.Simulate(Frame);
        mod.OnUpdate();
        MelonCoroutines.Step();
    }
}

// The game loads a scene: the old one goes, the new one is built, then the mod is told.
void LoadScene()
{
    foreach (var t in Object.FindObjectsOfType<Transform>(true)) if (t != null && t.parent == null) Object.Destroy(t.gameObject);
    Place(new GameObject("Floor"), null, new Vector3(0f, -0.5f, 0f)).AddComponent<BoxCollider>().size = new Vector3(10f, 1f, 10f);
    Place(new GameObject("Wall"), null, new Vector3(0f, 1.5f, 1.2f)).AddComponent<BoxCollider>().size = new Vector3(8f, 3f, 0.2f);
    Npc("Ford", 0f);
    Npc("Guard", 2.5f);
    var rig = new GameObject("[RigManager (Blank)]").transform;
    gun = Place(new GameObject("Gun"), rig, new Vector3(0.25f, 1.4f, -2.3f)).AddComponent<Gun>();
    gun.firePointTransform = Place(new GameObject("FirePoint"), gun.transform, new Vector3(0.25f, 1.4f, -2.1f)).transform;
    Place(new GameObject("Camera"), rig, new Vector3(0f, 1.7f, -2.5f)).AddComponent<Camera>();
    stock.Clear();
    stock.Add(Place(new GameObject("Decal_Splat_01"), null, new Vector3(0.2f, 1.4f, 1.09f)));
    stock.Add(Place(new GameObject("Blood_Impact"), null, new Vector3(0f, 1.5f, 0.2f)));
    stock.Add(Place(new GameObject("Decal_Splat_02"), null, new Vector3(4f, 0.01f, -4f)));
    stock[0].AddComponent<MeshRenderer>();
    stock[1].AddComponent<ParticleSystemRenderer>();
    stock[1].AddComponent<ParticleSystem>().Emit(40);
    stock[2].AddComponent<MeshRenderer>();
    mod.OnSceneWasLoaded(1, "Arena");
    mod.OnSceneWasInitialized(1, "Arena");
}

GameObject Place(GameObject g, Transform parent, Vector3 position)
{
    g.transform.parent = parent;
    g.transform.position = position;
    return g;
}

// A standing body whose limbs are boxes with a body of their own and the game's hit broadcaster.
void Npc(string name, float x)
{
    var root = Place(new GameObject(name), null, new Vector3(x, 0f, 0f)).transform;
    foreach (var (limb, lx, ly, w, h, mass) in new[] {
        ("Head", 0f, 1.6f, 0.22f, 0.22f, 4f), ("Chest", 0f, 1.25f, 0.36f, 0.4f, 12f), ("Pelvis", 0f, 0.9f, 0.3f, 0.2f, 10f),
        ("Hand_L", -0.4f, 0.9f, 0.1f, 0.1f, 1f), ("Hand_R", 0.4f, 0.9f, 0.1f, 0.1f, 1f),
        ("Foot_L", -0.12f, 0.06f, 0.1f, 0.1f, 3f), ("Foot_R", 0.12f, 0.06f, 0.1f, 0.1f, 3f) })
    {
        var g = Place(new GameObject(limb), root, new Vector3(x + lx, ly, 0f));
        g.AddComponent<BoxCollider>().size = new Vector3(w, h, 0.2f);
        var rb = g.AddComponent<Rigidbody>();
        rb.mass = mass;
        rb.drag = 8f;
        g.AddComponent<MuscleCollisionBroadcaster>();
    }
}

// What the scene holds: the mod's stains on floors and walls (from the way each faces), the widest, their colours,
// the drops drawn in the last frame and each stock blood object.
void Status()
{
    var stains = Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "FB_stain").ToList();
    int floors = stains.Count(r => r.transform.forward.y <= -0.6f);
    float widest = stains.Select(r =>
    {
        var s = r.GetComponent<MeshFilter>().sharedMesh.bounds.size;
        var k = r.transform.localScale;
        return MathF.Max(s.x * k.x, s.y * k.y);
    }).DefaultIfEmpty().Max();
    Console.WriteLine(FormattableString.Invariant($"stains: {floors} on floors, {stains.Count - floors} on walls, widest {widest:0.00} m"));
    foreach (var g in stains.GroupBy(r => r.sharedMaterial.color).OrderByDescending(g => g.Count()))
        Console.WriteLine(FormattableString.Invariant($"  colour {g.Key.r:0.000} {g.Key.g:0.000} {g.Key.b:0.000}: {g.Count()}"));
    Console.WriteLine("drops drawn last frame: " + Graphics.drawsThisFrame);
    foreach (var s in stock)
    {
        var ps = s.GetComponent<ParticleSystem>();
        Console.WriteLine("stock " + s.name + ": " + (s.activeInHierarchy ? "active" : "hidden")
            + (ps == null ? "" : (ps.isPlaying ? ", playing, " : ", stopped, ") + ps.particleCount + " particles"));
    }
}
