/*
 * Adds custom blood to NPCs shot with guns through two Harmony patches. A prefix on the gun's Fire
 * method records the muzzle pose and time, and a postfix on the limb attack receiver turns any hit
 * within 1.2 s of a shot into a wound on the NPC whose name matches the filter. Each frame
 * OnUpdate runs, in order, stock-blood suppression, force sampling, wound bleeding and smearing,
 * ballistic drops, wall runners and puddle growth, then ages stain colours. Drops land as floor
 * puddles that merge and spread within probed limits, or as wall splats and runners. All state
 * lives in static lists and pools, which ResetAll empties on every scene load.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using HarmonyLib;
using UnityEngine;

[assembly: MelonInfo(typeof(ZenvaZa.Core), "ZenvaZa", "1.0.0", null)]

namespace ZenvaZa
{
    public class Core : MelonMod
    {
        /// <summary>
        /// Number of radial samples on a puddle outline and the size of the CosT/SinT tables, so
        /// one angular step is 360/16 = 22.5 degrees.
        /// </summary>
        internal const int PV = 16;
        private const int Mask = -1;   //all layers
        /// <summary>
        /// Set in OnInitializeMelon. Log and Err swallow the exception if it is still null.
        /// </summary>
        internal static Core I;

        /// <summary>
        /// Floor puddles, scanned linearly by AddToPuddle, Merge and SmearTick. Merge removes
        /// entries while another loop may be walking the list.
        /// </summary>
        internal static readonly List<Puddle> puddles = new List<Puddle>();
        /// <summary>
        /// Airborne droplets. SpawnDrop caps the list at 380, and TickDrops removes entries by
        /// swapping with the last one, so order is not kept.
        /// </summary>
        private static readonly List<Drop> drops = new List<Drop>();
        /// <summary>
        /// Active wall runners, capped at 48 by StartRunner.
        /// </summary>
        private static readonly List<Runner> runners = new List<Runner>();
        /// <summary>
        /// Keyed by the NPC root's instance ID, so hits on different limbs of one NPC share one
        /// Victim and its wounds.
        /// </summary>
        private static readonly Dictionary<int, Victim> victims = new Dictionary<int, Victim>();
        /// <summary>
        /// Holds both splats and puddle quads. AgeStains resets its cap every second from the
        /// MaxStains preference.
        /// </summary>
        private static readonly Pool splats = new Pool();
        /// <summary>
        /// Holds runner streaks, runner bulbs and smear segments, with a fixed cap of 220.
        /// </summary>
        private static readonly Pool smears = new Pool { cap = 220 };
        /// <summary>
        /// Pending force samples, one per wound that has a rigidbody, capped at 24.
        /// </summary>
        private static readonly List<Kick> kicks = new List<Kick>();
        /// <summary>
        /// Indexed by stain age stage 0..2 in Age, so stage 0 is the freshest colour.
        /// </summary>
        private static readonly Material[] mats = new Material[3];   //light/medium/dark
        /// <summary>
        /// Starts far in the past so no limb hit passes OnHit's 1.2 s test before the first shot.
        /// </summary>
        private static float lastShotTime = -99f;
        private static Vector3 shotDir = Vector3.forward;

        //  stock wound blood that arrived around the last shot (auto-cleared)
        private static readonly List<Transform> stockCache = new List<Transform>();
        /// <summary>
        /// Starting at -99 makes the first unforced RefreshStockCache call scan immediately.
        /// </summary>
        private static float stockCacheTime = -99f;

        /// <summary>
        /// A point around a fresh hit where stock blood is suppressed until the time `until`.
        /// </summary>
        private struct HitZone { public Vector3 pos; public float until; }
        private static readonly List<HitZone> zones = new List<HitZone>();
        private const float ZoneTime = 0.9f;
        /// <summary>
        /// Compared with squared distances, so 2.25 means a 1.5 m radius without a square root per
        /// object.
        /// </summary>
        private const float ZoneRadius2 = 2.25f;   //1.5m
        /// <summary>
        /// OpenZone drops the oldest zone once a ninth is added.
        /// </summary>
        private const int MaxZones = 8;

        /// <summary>
        /// Divides the measured peak velocity change: a 3 m/s kick gives force x2.
        /// </summary>
        private const float ForceRef = 1.5f;    //reference kick speed (m/s) for force x1

        //  real splats are dark maroon/red, not pink
        private static readonly Color[] palette = new Color[]{
            new Color(0.25f, 0.005f, 0.007f), new Color(0.14f, 0.004f, 0.006f),
            new Color(0.07f, 0.008f, 0.006f), new Color(0.27f, 0.006f, 0.008f) };
        /// <summary>
        /// Paired by index with palette. Indices 0..2 go to the aging stain materials and index 3
        /// to the flying drop material.
        /// </summary>
        private static readonly float[] gloss = new float[] { 0.92f, 0.8f, 0.45f, 0.95f };
        /// <summary>
        /// Scales a palette colour by the brightness preference clamped to 0.1..2.5. For example,
        /// brightness 2 turns index 0 into (0.5, 0.01, 0.014). Before preferences exist it uses 1.
        /// </summary>
        private static Color Shade(int i)
        {
            float br = Mathf.Clamp(eBright != null ? eBright.Value : 1f, 0.1f, 2.5f);
            Color c = palette[i];
            return new Color(c.r * br, c.g * br, c.b * br, 1f);
        }
        /// <summary>
        /// Length of the velocity-sampling window after a hit, in seconds.
        /// </summary>
        private const float KickWindow = 0.08f;
        /// <summary>
        /// Caps the force-sample log lines at 14.
        /// </summary>
        private static int kickLog;
        private static MelonPreferences_Category cat;
        private static MelonPreferences_Entry<bool> eOn, eStock, eWalls, eSmear, eAll, eAging;
        private static MelonPreferences_Entry<string> eFilter;
        private static MelonPreferences_Entry<float> eBleed, eSpurt, ePudMax, eMax, eBright;

        //  assets
        private static Material dropMat;
        private static Mesh[] blobs;
        private static Mesh streakMesh, dropMesh;
        /// <summary>
        /// ready becomes true only at the end of BuildAssets, which first runs on a hit, so
        /// OnUpdate does nothing until the first wound. hookQueued stops every later scene from
        /// starting another DelayedHook.
        /// </summary>
        private static bool ready, hooked, hookQueued, menuBuilt;
        /// <summary>
        /// offCtr drives the cycling depth offset in Off. errCount caps logged warnings at 25.
        /// </summary>
        private static int offCtr, errCount;
        private static readonly QueryTriggerInteraction Ign = QueryTriggerInteraction.Ignore;
        /// <summary>
        /// Precomputed cos/sin for the PV outline directions, shared by puddle building, probing,
        /// goals and mesh updates.
        /// </summary>
        private static readonly float[] CosT = new float[PV], SinT = new float[PV];
        private static float ageTimer, statusTimer;
        private static int landLog, resetLog;
        /// <summary>
        /// IgnoreCase lets Get match field or property names regardless of capitalisation.
        /// </summary>
        private const BindingFlags BF = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase;

        /// <summary>
        /// Fills the trig tables before any puddle code can run, then registers every preference
        /// with its default value. The BoneMenu page and the hooks are set up later, on scene
        /// initialisation.
        /// </summary>
        public override void OnInitializeMelon()
        {
            I = this;
            // For example, i = 4 gives a = pi/2, so CosT[4] = 0 and SinT[4] = 1, pointing along
            // the puddle's py axis.
            for (int i = 0; i < PV; i++) { float a = i * Mathf.PI * 2f / PV; CosT[i] = Mathf.Cos(a); SinT[i] = Mathf.Sin(a); }
            cat = MelonPreferences.CreateCategory("ZenvaZa");
            eOn = cat.CreateEntry("Enabled", true, "Enabled");
            // Comma-separated substrings matched case-insensitively against the hit limb's
            // ancestor names in FindRoot.
            eFilter = cat.CreateEntry("NameFilter", "Ford", "Name filter (comma separated)");
            eAll = cat.CreateEntry("AllNpcs", false, "Affect every NPC");
            eStock = cat.CreateEntry("SuppressStockBlood", true, "Suppress stock blood");
            eWalls = cat.CreateEntry("WallBlood", true, "Blood on walls");
            eSmear = cat.CreateEntry("Smearing", true, "Smearing");
            eAging = cat.CreateEntry("ColorAging", true, "Blood color changes over time");
            eBleed = cat.CreateEntry("BleedAmount", 1.0f, "Bleed amount");
            eSpurt = cat.CreateEntry("SpurtStrength", 1.0f, "Spurt strength");
            ePudMax = cat.CreateEntry("PuddleMaxRadius", 0.9f, "Puddle max radius (m)");
            eMax = cat.CreateEntry("MaxStains", 700f, "Max stains");
            eBright = cat.CreateEntry("BloodBrightness", 1.0f, "Blood brightness");
        }

        /// <summary>
        /// Runs on every scene start. It queues the hook attempt once, retries the menu until it is
        /// built, and starts a new stock-blood prewarm for the scene.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            if (!hooked && !hookQueued)
            {
                hookQueued = true;
                MelonCoroutines.Start(DelayedHook());
            }
            if (!menuBuilt) TryMenu();
            MelonCoroutines.Start(PrewarmStock());
        }

        /// <summary>
        /// Waits about 10 s of scaled frame time after the scene starts, then forces a full scan of
        /// bloody-looking renderers. The first shot then finds a ready cache instead of scanning
        /// all renderers.
        /// </summary>
        private static IEnumerator PrewarmStock()
        {
            float t = 0;
            while (t < 10f) { t += Time.deltaTime; yield return null; }
            try { if (eStock != null && eStock.Value) RefreshStockCache(true); }
            catch (Exception e) { Err("prewarm", e); }
        }

        /// <summary>
        /// Waits about 8 s of frame time before patching, and logs any failure instead of throwing.
        /// </summary>
        private static IEnumerator DelayedHook()
        {
            float t = 0;
            while (t < 8f) { t += Time.deltaTime; yield return null; }
            try { I.TryHook(); }
            catch (Exception e) { Err("delayed hook", e); }
        }

        /// <summary>
        /// Counts as hooked only when both patches succeed. Because hookQueued stays set, later
        /// scenes do not queue another attempt; the menu's re-hook button calls this directly.
        /// </summary>
        private void TryHook()
        {
            try
            {
                int ok = PatchHooks();
                hooked = ok >= 2;
                Log(hooked ? "Hooks ready." : "Only " + ok + "/2 hooks found. Send me this log.");
            }
            catch (Exception e) { Err("hook", e); }
        }

        /// <summary>
        /// Sum of two PatchOne results, so 0, 1 or 2. The limb hook is a postfix and the gun hook a
        /// prefix.
        /// </summary>
        private int PatchHooks()
        {
            return PatchOne("Il2CppSLZ.Marrow.PuppetMasta.MuscleCollisionBroadcaster", "ReceiveAttack", 1, "OnHit", false)
                 + PatchOne("Il2CppSLZ.Marrow.Gun", "Fire", 0, "OnFire", true);
        }

        /// <summary>
        /// Looks the type up by full name and takes the first declared, non-abstract instance
        /// method with the right name and parameter count. It then patches it with the private
        /// static Core method named hookName. Returns 1 on success and 0 on any miss or exception,
        /// logging which step failed.
        /// </summary>
        private int PatchOne(string typeName, string method, int paramCount, string hookName, bool asPrefix)
        {
            try
            {
                var t = AccessTools.TypeByName(typeName);
                if (t == null) { Log("type not found: " + typeName); return 0; }
                MethodInfo target = null;
                foreach (var m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // DeclaredOnly leaves out inherited methods. Among overloads with the same
                    // count, the first returned one wins.
                    if (m.Name == method && !m.IsAbstract && m.GetParameters().Length == paramCount) { target = m; break; }
                }
                if (target == null) { Log("method not found: " + typeName + "." + method); return 0; }
                // OnHit and OnFire are private static, hence Static | NonPublic. Harmony fills
                // their __instance parameter with the patched object.
                var hook = new HarmonyMethod(typeof(Core).GetMethod(hookName, BindingFlags.Static | BindingFlags.NonPublic));
                // As a prefix, OnFire records the shot before Fire's own body runs. ReceiveAttack
                // gets a postfix, so OnHit runs after the original.
                if (asPrefix) HarmonyInstance.Patch(target, prefix: hook);
                else HarmonyInstance.Patch(target, postfix: hook);
                Log("hooked " + typeName + "." + method);
                return 1;
            }
            catch (Exception e) { Err("patch " + typeName, e); return 0; }
        }

        /// <summary>
        /// Any scene load wipes every drop, puddle, victim, stain and zone.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName) { ResetAll(); }

        //  the in-game settings page, on a red page
        private static void TryMenu()
        {
            try
            {
                // Returns while BoneLib's root page is not yet available. menuBuilt then stays
                // false, so the next scene initialisation tries again. Every callback writes its
                // preference entry and saves to disk at once.
                if (menuBuilt || BoneLib.BoneMenu.Page.Root == null) return;
                var red = new Color(0.8f, 0.05f, 0.05f);
                var p = BoneLib.BoneMenu.Page.Root.CreatePage("ZenvaZa", red);
                p.CreateBool("Enabled", Color.white, eOn.Value, v => { eOn.Value = v; MelonPreferences.Save(); });
                p.CreateBool("Suppress Stock Blood", Color.white, eStock.Value, v => { eStock.Value = v; MelonPreferences.Save(); });
                p.CreateBool("Blood On Walls", Color.white, eWalls.Value, v => { eWalls.Value = v; MelonPreferences.Save(); });
                p.CreateBool("Smearing", Color.white, eSmear.Value, v => { eSmear.Value = v; MelonPreferences.Save(); });
                p.CreateBool("Blood Color Aging", Color.white, eAging.Value, v => { eAging.Value = v; MelonPreferences.Save(); });
                p.CreateBool("Affect Every NPC", Color.white, eAll.Value, v => { eAll.Value = v; MelonPreferences.Save(); });
                // Float arguments are start value, step, minimum and maximum. For example, Bleed
                // Amount moves in 0.25 steps between 0.25 and 4.
                p.CreateFloat("Bleed Amount", Color.white, eBleed.Value, 0.25f, 0.25f, 4f, v => { eBleed.Value = v; MelonPreferences.Save(); });
                p.CreateFloat("Spurt Strength", Color.white, eSpurt.Value, 0.25f, 0f, 3f, v => { eSpurt.Value = v; MelonPreferences.Save(); });
                p.CreateFloat("Puddle Max Radius", Color.white, ePudMax.Value, 0.1f, 0.3f, 2f, v => { ePudMax.Value = v; MelonPreferences.Save(); });
                p.CreateFloat("Max Stains", Color.white, eMax.Value, 50f, 100f, 1500f, v => { eMax.Value = v; MelonPreferences.Save(); });
                // Brightness is the only setting baked into materials, so its callback also
                // repaints them. The other values are read live where they are used.
                p.CreateFloat("Blood Brightness", Color.white, eBright.Value, 0.1f, 0.1f, 2f, v => { eBright.Value = v; ApplyColors(); MelonPreferences.Save(); });
                p.CreateFunction("Clear All Blood", red, () => ResetAll());
                p.CreateFunction("Dump Blood Objects (log)", Color.yellow, () => DumpBlood());
                // Does nothing once both hooks succeeded.
                p.CreateFunction("Re-hook (if hits do nothing)", Color.yellow, () => { if (!hooked) I.TryHook(); });
                menuBuilt = true;
                Log("BoneMenu page ready.");
            }
            catch (Exception e) { Err("menu", e); }
        }

        //  Reflection helpers

        private static object Get(object o, params string[] names)
        {
            // Tries each name in turn, first as a field and then as a parameterless property. The
            // first member that exists returns its value, even if that value is null. Lookup
            // errors are swallowed and the next name is tried. Returns null for a null object or
            // when no name matches.
            if (o == null) return null;
            var t = o.GetType();
            foreach (var n in names)
            {
                try { var f = t.GetField(n, BF); if (f != null) return f.GetValue(o); } catch { }
                try
                {
                    var pr = t.GetProperty(n, BF);
                    if (pr != null && pr.GetIndexParameters().Length == 0) return pr.GetValue(o);
                }
                catch { }
            }
            return null;
        }

        //  hooks

        private static void OnFire(Component __instance)
        {
            try
            {
                // Stays silent when the mod is off or preferences are not created yet.
                if (eOn == null || !eOn.Value || __instance == null) return;
                // The candidate names are tried in order. `as Transform` yields null when the
                // member holds something else.
                Transform fp = Get(__instance, "firePointTransform", "firePoint", "muzzle") as Transform;
                // Logs only the first three shots.
                if (dbgShot < 3) { dbgShot++; Log("shot seen, fire point " + (fp != null ? "found" : "NOT found (using gun transform)")); }
                //  no fire point: use the gun's own transform
                if (fp == null) fp = __instance.transform;
                // Time.time is scaled game time, the same clock OnHit compares against.
                lastShotTime = Time.time;
                shotPos = fp.position;
                shotDir = fp.forward;
            }
            catch (Exception e) { Err("OnFire", e); }
        }

        private static Vector3 shotPos;
        private static int dbgShot, dbgHit, dbgNoShot, cacheLog, sweepLog;

        /// <summary>
        /// dbgHit is incremented in OnHit before any skip, so this logs reasons for roughly the
        /// first twelve limb hits.
        /// </summary>
        private static void Why(string s)
        {   //first twelve real skips only
            if (dbgHit <= 12) Log("   skipped: " + s);
        }

        /// <summary>
        /// Runs after each limb attack. It checks that a shot happened recently, finds the NPC root
        /// and the limb collider, and locates the wound point on the recorded shot line. It then
        /// passes that point to HandleHit. Any failure logs a reason through Why and leaves the hit
        /// without blood.
        /// </summary>
        private static void OnHit(Component __instance)
        {
            try
            {
                if (eOn == null || !eOn.Value || __instance == null) return;
                //  only right after a shot, so other hits on a limb do not bleed
                float dt = Time.time - lastShotTime;
                // For example, a melee blow 2 s after the last shot is ignored. Only the first
                // three such hits are logged.
                if (dt > 1.2f) { if (dbgNoShot < 3) { dbgNoShot++; Log("limb hit ignored (no shot in the last 1.2s)"); } return; }
                // Post-increment logs hits 0 to 11 and keeps counting afterwards.
                if (dbgHit++ < 12) { Log("limb hit: " + PathOf(__instance.transform) + " | seconds since last shot: " + dt.ToString("0.00")); }
                Transform root = FindRoot(__instance.transform);
                if (root == null) { Why("name has no match for the filter '" + eFilter.Value + "'"); return; }
                // Searches the component itself, then its parents, then its children for the
                // limb's collider.
                var col = __instance.GetComponent<Collider>();
                if (col == null) col = __instance.GetComponentInParent<Collider>();
                if (col == null) col = __instance.GetComponentInChildren<Collider>();
                if (col == null) { Why("no collider on limb"); return; }
                var ray = new Ray(shotPos, shotDir.normalized);
                Vector3 pos, nrm;
                //  real hit point from the collider
                if (col.Raycast(ray, out var h, 500f)) { pos = h.point; nrm = h.normal; }
                else
                {
                    // The ray missed the collider, so the collider's bounds centre is projected
                    // onto the shot line instead.
                    Vector3 c = col.bounds.center;
                    // Signed distance from the muzzle to the limb centre along the shot. Below
                    // -0.5 the limb sits more than half a metre behind the muzzle.
                    float along = Vector3.Dot(c - shotPos, shotDir.normalized);
                    if (along < -0.5f) { Why("limb is behind the shot"); return; }
                    // Closest point on the shot line to the limb centre, clamped so it never lies
                    // behind the muzzle.
                    Vector3 onPath = shotPos + shotDir.normalized * Mathf.Max(0f, along);
                    pos = col.ClosestPoint(onPath);
                    // For example, if the collider's nearest point is 0.7 m from the shot line,
                    // the hit is skipped. At 0.4 m a wound is made at that point.
                    if ((pos - onPath).magnitude > 0.6f) { Why("shot path missed this limb by " + (pos - onPath).magnitude.ToString("0.00") + "m"); return; }
                    // Approximates the surface normal as pointing from the bounds centre out to
                    // the point. When the two coincide, the normal falls back to facing the
                    // shooter.
                    nrm = (pos - c).normalized;
                    if (nrm.sqrMagnitude < 1e-6f) nrm = -shotDir;
                }
                if (dbgHit <= 12) Log("   wound created");
                HandleHit(__instance, root, col, pos, nrm, shotDir.normalized);
            }
            catch (Exception e) { Err("OnHit", e); }
        }

        /// <summary>
        /// With AllNpcs on, the hierarchy's top transform is the victim. Otherwise it walks from
        /// the limb to the top, and every ancestor whose name contains any non-empty filter piece
        /// replaces the result. The outermost match therefore wins: for "A/NpcX/Arm" with filter
        /// "Npc", it returns NpcX. Returns null when nothing matches.
        /// </summary>
        private static Transform FindRoot(Transform t)
        {
            if (eAll.Value) return t.root;
            var parts = eFilter.Value.Split(',');
            Transform npcRoot = null;
            for (Transform p = t; p != null; p = p.parent)
            {
                string nm = p.name;
                foreach (var x in parts)
                {
                    string n = x.Trim();
                    if (n.Length > 0 && nm.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0) npcRoot = p;
                }
            }
            return npcRoot;
        }

        //  hit handling

        private static void HandleHit(Component comp, Transform root, Collider col, Vector3 p, Vector3 n, Vector3 d)
        {
            // Spray, Splat and puddles need the meshes and materials. BuildAssets returns at once
            // when they are all still alive.
            BuildAssets();
            int id = root.GetInstanceID();
            // Lazily creates one Victim per NPC root.
            if (!victims.TryGetValue(id, out var v)) { v = new Victim(); v.root = root; victims[id] = v; }
            // A second call within 30 ms and within 2 cm (4e-4 = 0.02 squared) of the last hit is
            // treated as the same bullet.
            if (Time.time - v.lastHit < 0.03f && (p - v.lastHitPos).sqrMagnitude < 4e-4f) return;   //same shot seen twice
            v.lastHit = Time.time; v.lastHitPos = p;
            // The wound is attached to the collider's transform so it follows that limb.
            var bone = col != null ? col.transform : comp.transform;
            var w = AddWound(v, bone, p, n);
            // Immediate spray at force 1. QueueKick adds a force-scaled bonus spray about 80 ms
            // later.
            Spray(v, p, n, d, 1f, false);
            QueueKick(v, w, d);
            // A suppression zone only opens when stock blood suppression is on.
            if (eStock.Value) OpenZone(p);
        }

        //  Weapon force measured by what it does to the limb-collider rigidbody

        private static Wound AddWound(Victim v, Transform bone, Vector3 p, Vector3 n)
        {
            // Keeps at most 24 wounds per victim by dropping the oldest. Position and normal are
            // stored in bone space so later frames can rebuild them as the limb moves. Bleeding
            // time: BleedAmount 1 gives about 28 s (22.4 to 35 s), 0.25 gives about 7 s, and
            // values at or below 0.1 floor it at 2.8 s times the random factor.
            if (v.wounds.Count >= 24) v.wounds.RemoveAt(0);
            var w = new Wound
            {
                bone = bone,
                rb = bone.GetComponent<Rigidbody>(),
                lp = bone.InverseTransformPoint(p),
                ln = bone.InverseTransformDirection(n),
                lifeMax = 28f * Mathf.Max(0.1f, eBleed.Value) * Rnd(0.8f, 1.25f),
            };
            // Falls back to a parent rigidbody. If none exists, rb stays null and QueueKick skips
            // the force sample.
            if (w.rb == null) w.rb = bone.GetComponentInParent<Rigidbody>();
            w.life = w.lifeMax;
            v.wounds.Add(w);
            return w;
        }

        /// <summary>
        /// Snapshots the limb's velocity at the hit so TickKicks can measure how much the bullet
        /// changed it.
        /// </summary>
        private static void QueueKick(Victim v, Wound w, Vector3 d)
        {
            if (w == null || w.rb == null || kicks.Count >= 24) return;
            kicks.Add(new Kick { v = v, w = w, rb = w.rb, pre = w.rb.velocity, d = d, t0 = Time.time });
        }

        /// <summary>
        /// Tracks each pending kick's peak velocity change over KickWindow. It then turns the peak
        /// into the wound's power and fires a bonus spray. Iterating backwards lets entries be
        /// removed mid-loop. A kick whose limb is gone or inactive is dropped with no power set.
        /// </summary>
        private static void TickKicks()
        {
            for (int i = kicks.Count - 1; i >= 0; i--)
            {
                var k = kicks[i];
                if (k.rb == null || k.w == null || k.w.bone == null || !k.w.bone.gameObject.activeInHierarchy)
                { kicks.RemoveAt(i); continue; }
                float t = Time.time - k.t0;
                //  velocity change; gravity taken out so a falling limb
                //  cannot fake a hard shot
                float dv = (k.rb.velocity - k.pre - Physics.gravity * t).magnitude;
                // Keeps the largest change seen in the window, not the final one, so a limb
                // stopped by a wall still reports the hit.
                if (dv > k.peak) k.peak = dv;
                if (t >= KickWindow)
                {
                    kicks.RemoveAt(i);
                    // For example, a peak of 3 m/s gives 3 / 1.5 = 2. A peak of 0.5 m/s gives
                    // 0.33, clamped up to 0.6. A peak of 6 m/s gives 4, clamped down to 3.
                    float f = Mathf.Clamp(k.peak / ForceRef, 0.6f, 3f);
                    if (kickLog < 14) { kickLog++; Log("force sample: kick=" + k.peak.ToString("0.00") + " m/s, limb mass=" + k.rb.mass.ToString("0.0") + " -> force x" + f.ToString("0.00")); }
                    // Power later scales EmitDrop's jet speed and, clamped to 0.8..2, the bleed
                    // rate in TickVictims.
                    k.w.power = f;
                    Vector3 p = k.w.bone.TransformPoint(k.w.lp);
                    Vector3 n = k.w.bone.TransformDirection(k.w.ln);
                    //  the visible wake behind the round, at gunshot force
                    Spray(k.v, p + n * 0.01f, n, k.d, f, true);
                }
            }
        }

        //  Spray at a hit, sloped to the shot direction

        private static void Spray(Victim v, Vector3 p, Vector3 n, Vector3 d, float f, bool bonus)
        {
            // Spawns three groups of drops: a fan along the shot, drops bouncing off the surface
            // normal, and small satellites that leave a mark only 35% of the time. Counts scale
            // with SpurtStrength and a gain g. With spurt 1 and g 1 that is 12, 5 and 8 drops.
            float sp = eSpurt.Value;
            if (sp <= 0.01f) return;
            // Bonus gain is force minus 0.8. Force 2 gives g = 1.2, and any force at or below
            // about 0.81 adds no bonus spray at all.
            float g = bonus ? Mathf.Max(0f, f - 0.8f) : 1f;   //bonus drops for gunshot force
            if (g <= 0.01f) return;
            // With more than 220 drops already flying, new sprays are halved.
            if (drops.Count > 220) g *= 0.5f;
            // For example, a bonus spray at force 3 has g = 2.2 and launches 26, 11 and 18 drops
            // at 2.3 times the base speed.
            float fan = bonus ? (0.8f + 0.5f * f) : 1f;   //harder shot, faster spray
            float sl = (0.35f + 0.08f * f);
            int nfan = Mathf.Clamp(Mathf.RoundToInt(12f * sp * g), 0, 60);
            for (int i = 0; i < nfan; i++)
            {   //spray along the shot
                Vector3 dir = (d + UnityEngine.Random.insideUnitSphere * sl).normalized;
                float fs = Rnd(0.8f, 1.5f);
                // Starts 2 cm along the shot so the first cast does not begin inside the limb.
                SpawnDrop(p + d * 0.02f, dir * Rnd(1.5f, 5.5f) * fan, 0.0022f * fs, v, fs, 1f, true);
            }
            int nb = Mathf.Clamp(Mathf.RoundToInt(5f * sp * g), 0, 25);
            for (int i = 0; i < nb; i++)
            {   //bounce off the surface normal
                Vector3 dir = (n + UnityEngine.Random.insideUnitSphere * 0.55f).normalized;
                SpawnDrop(p + n * 0.02f, dir * Rnd(0.6f, 2.6f) * fan, 0.0016f, v, 1f, 1f, true);
            }
            int ns = Mathf.Clamp(Mathf.RoundToInt(8f * sp * g), 0, 40);
            for (int i = 0; i < ns; i++)
            {   //small satellites around the impact
                Vector3 dir = (n * 0.6f + d * 0.4f + UnityEngine.Random.insideUnitSphere * 0.9f).normalized;
                SpawnDrop(p + n * 0.02f, dir * Rnd(0.8f, 3.5f) * fan, 0.0006f, v, 0.55f, 0.35f, true);
            }
        }

        /// <summary>
        /// Zones expire after ZoneTime. Only the eight newest are kept.
        /// </summary>
        private static void OpenZone(Vector3 p)
        {
            zones.Add(new HitZone { pos = p, until = Time.time + ZoneTime });
            if (zones.Count > MaxZones) zones.RemoveAt(0);
        }

        /// <summary>
        /// Case-insensitive prefix test for stock decal object names. Only objects passing this are
        /// hidden by StockSweep.
        /// </summary>
        private static bool IsDecalName(string nm)
        {
            return nm.StartsWith("Decal_Splat", StringComparison.OrdinalIgnoreCase)
                || nm.StartsWith("Decal_SmallSplat", StringComparison.OrdinalIgnoreCase)
                || nm.StartsWith("AttackDecal", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Checks the object and up to three ancestors. A name starting with "FB_" (case-sensitive)
        /// at any checked level stops the walk with false before any keyword is tested.
        /// </summary>
        private static bool LooksBloody(Transform t)
        {
            //  name of the object or of its near ancestors
            int up = 0;
            for (var p = t; p != null && up < 4; p = p.parent, up++)
            {
                string nm = p.name;
                if (nm.StartsWith("FB_", StringComparison.Ordinal)) return false;
                if (IsDecalName(nm) || nm.IndexOf("Impact_Liquid", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("gore", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("splat", StringComparison.OrdinalIgnoreCase) >= 0
                    || nm.IndexOf("squirt", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Full scan of every renderer, including inactive ones, throttled to once per 20 s unless
        /// forced. Renderers created after a scan are only tracked once a later scan runs.
        /// </summary>
        private static void RefreshStockCache(bool force)
        {
            if (!force && Time.time - stockCacheTime < 20f) return;
            stockCacheTime = Time.time;
            stockCache.Clear();
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>(true))
            {
                if (r == null) continue;
                var t = r.transform;
                if (LooksBloody(t)) stockCache.Add(t);
            }
            if (cacheLog < 6) { cacheLog++; Log("stock blood objects tracked: " + stockCache.Count); }
        }

        //  gets rid of the stock wound blood that arrives around the last
        //  shot, whatever object it ended up on.
        private static void StockSweep()
        {
            // Called each frame while suppression is on. It first expires old zones, and only
            // touches the cache when at least one zone is still live.
            if (zones.Count == 0) return;
            float tNow = Time.time;
            for (int i = zones.Count - 1; i >= 0; i--)
                if (zones[i].until < tNow) zones.RemoveAt(i);
            if (zones.Count == 0) return;
            try
            {
                RefreshStockCache(false);
                int stopped = 0;
                // For each cached object that is still alive and active, checks whether it lies
                // within 1.5 m of any live zone.
                for (int i = 0; i < stockCache.Count; i++)
                {
                    var t = stockCache[i];
                    if (t == null) continue;
                    var go = t.gameObject;
                    if (!go.activeInHierarchy) continue;
                    Vector3 wp = t.position;
                    bool near = false;
                    for (int z = 0; z < zones.Count; z++)
                        if ((wp - zones[z].pos).sqrMagnitude <= ZoneRadius2) { near = true; break; }
                    if (!near) continue;
                    //  fx objects are particle systems, the rest decals
                    var fx = t.GetComponent<ParticleSystem>();
                    // Particle systems are stopped and cleared, so matches by the broader blood,
                    // gore or splat words only affect particles. Other renderers are hidden only
                    // when they carry a decal name.
                    if (fx != null)
                    {
                        if (fx.isPlaying || fx.particleCount > 0)
                        { fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); stopped++; }
                    }
                    else if (IsDecalName(go.name)) { go.SetActive(false); stopped++; }
                }
                if (stopped > 0 && sweepLog < 8) { sweepLog++; Log("stock blood suppressed: " + stopped + " object(s)"); }
            }
            catch (Exception e) { Err("stock", e); }
        }

        /// <summary>
        /// Sets whichever colour and smoothness properties the shader exposes, covering both
        /// built-in (_Color, _Glossiness) and URP (_BaseColor, _Smoothness) names. Metallic is
        /// forced to 0.
        /// </summary>
        private static void Paint(Material m, Color c, float smooth)
        {
            if (m.HasProperty("_Color")) m.color = c;
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
        }

        /// <summary>
        /// Works on a copy so the source material is never changed. DontUnloadUnusedAsset keeps the
        /// copy alive through unused-asset unloads.
        /// </summary>
        private static Material Tint(Material src, Color c, float smooth)
        {
            var m = new Material(src); m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Paint(m, c, smooth);
            return m;
        }

        //  colours applied from the in-game menu
        private static void ApplyColors()
        {
            // Repaints the existing materials in place, so stains already on screen change colour
            // at once.
            try
            {
                for (int i = 0; i < 3; i++) if (mats[i] != null) Paint(mats[i], Shade(i), gloss[i]);
                if (dropMat != null) Paint(dropMat, Shade(3), gloss[3]);   //the running drop keeps its gloss
            }
            catch (Exception e) { Err("colors", e); }
        }

        /// <summary>
        /// Unity reports destroyed objects as == null, so any material or mesh lost to a scene
        /// teardown makes this false and forces BuildAssets to rebuild everything.
        /// </summary>
        private static bool AssetsAlive()
        {
            if (!ready || blobs == null) return false;
            if (mats[0] == null || mats[1] == null || mats[2] == null) return false;
            if (dropMat == null || dropMesh == null || streakMesh == null) return false;
            for (int i = 0; i < blobs.Length; i++) if (blobs[i] == null) return false;
            return true;
        }

        /// <summary>
        /// Picks the first shader found from the list. It builds three aging stain materials and
        /// the drop material from it, takes the built-in sphere mesh for drops, makes eight random
        /// blob outlines and the smear mesh, and only then sets ready.
        /// </summary>
        private static void BuildAssets()
        {
            if (AssetsAlive()) return;
            ready = false;
            Shader sh = null;
            string[] names = { "Sprites/Default", "Unlit/Color", "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit", "Standard" };
            foreach (var nm in names) { sh = Shader.Find(nm); if (sh != null) { Log("blood shader: " + nm); break; } }
            Material baseMat;
            if (sh != null) baseMat = new Material(sh);
            else
            {   //some builds ship no loose shaders: borrow the primitive quad's own working material
                // The quad is disabled immediately and destroyed after its shared material is
                // copied.
                var q = GameObject.CreatePrimitive(PrimitiveType.Quad);
                q.SetActive(false);
                baseMat = new Material(q.GetComponent<MeshRenderer>().sharedMaterial);
                UnityEngine.Object.Destroy(q);
                Log("blood shader: fallback to primitive default");
            }
            mats[0] = Tint(baseMat, Shade(0), gloss[0]);
            mats[1] = Tint(baseMat, Shade(1), gloss[1]);
            mats[2] = Tint(baseMat, Shade(2), gloss[2]);
            dropMat = Tint(baseMat, Shade(3), gloss[3]);

            // The sphere's shared mesh is a built-in asset, so it stays usable after the temporary
            // object is destroyed.
            var tmp = GameObject.CreatePrimitive(PrimitiveType.Sphere); tmp.SetActive(false);
            dropMesh = tmp.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(tmp);

            blobs = new Mesh[8];
            for (int m = 0; m < blobs.Length; m++)
            {   //already irregular, never a circle: natural blob, not a disc
                const int RING = 14;
                var verts = new Vector2[RING]; var rr = new float[RING];
                float rv = 1f;
                // Random walk of the radius in steps of up to ±0.18, clamped to 0.7..1.25.
                for (int i = 0; i < RING; i++) { rv = Mathf.Clamp(rv + Rnd(-0.18f, 0.18f), 0.7f, 1.25f); rr[i] = rv; }
                // Averaging the last radius with the first hides the seam. For example, 1.2 and
                // 0.8 become 1.0.
                rr[RING - 1] = (rr[RING - 1] + rr[0]) * 0.5f;   //keep it closed
                for (int i = 0; i < RING; i++) { float a = i * Mathf.PI * 2f / RING; verts[i] = new Vector2(Mathf.Cos(a) * rr[i], Mathf.Sin(a) * rr[i]); }
                blobs[m] = MakePoly(Vector2.zero, verts);
            }

            //  smear mesh: pointed head at (0,1) over a flat tail at y 0, 1 wide
            streakMesh = MakePoly(new Vector2(0f, 0.4f), new[] { new Vector2(-0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0.9f), new Vector2(0f, 1f), new Vector2(-0.5f, 0.9f) });
            ready = true;
        }

        /// <summary>
        /// Builds a flat triangle fan from the centre to each ring point, with every triangle added
        /// in both windings so the shape shows from either side. All normals face -Z. A 14-point
        /// ring gives 15 vertices and 84 indices.
        /// </summary>
        private static Mesh MakePoly(Vector2 c, Vector2[] ring)
        {
            int n = ring.Length;
            var v = new Vector3[n + 1]; var nm = new Vector3[n + 1];
            v[0] = new Vector3(c.x, c.y, 0f); nm[0] = new Vector3(0, 0, -1);
            for (int i = 0; i < n; i++) { v[i + 1] = new Vector3(ring[i].x, ring[i].y, 0f); nm[i + 1] = nm[0]; }
            var tris = new int[n * 6]; int ti = 0;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                tris[ti++] = 0; tris[ti++] = j + 1; tris[ti++] = i + 1;
                tris[ti++] = 0; tris[ti++] = i + 1; tris[ti++] = j + 1;
            }
            var me = new Mesh(); me.hideFlags = HideFlags.DontUnloadUnusedAsset;
            me.vertices = v; me.normals = nm; me.triangles = tris; me.RecalculateBounds();
            return me;
        }

        //  Helpers

        private static float Rnd(float a, float b) => UnityEngine.Random.Range(a, b);
        /// <summary>
        /// Integer Range excludes the upper bound, so this returns 0..n-1.
        /// </summary>
        private static int RndI(int n) => UnityEngine.Random.Range(0, n);
        /// <summary>
        /// Cycles through nine offsets from 3 mm to 7.8 mm in 0.6 mm steps. For example, the fifth
        /// call (offCtr 4) gives 5.4 mm. Overlapping stains therefore sit at slightly different
        /// heights.
        /// </summary>
        private static float Off() => 0.003f + (offCtr++ % 9) * 0.0006f;   //z-fight guard

        private static float Avg(float[] a) { float s = 0; for (int i = 0; i < a.Length; i++) s += a[i]; return s / a.Length; }

        /// <summary>
        /// LookRotation(-n, up) points the quad's +Z into the surface. If `up` is nearly parallel
        /// to the normal, world forward and then world right serve as the in-plane up.
        /// </summary>
        private static Quaternion Face(Vector3 n, Vector3 up)
        {   //quad +Z into the surface, +Y along `up`
            var uu = Vector3.ProjectOnPlane(up, n);
            if (uu.sqrMagnitude < 1e-4f) uu = Vector3.ProjectOnPlane(Vector3.forward, n);
            if (uu.sqrMagnitude < 1e-4f) uu = Vector3.ProjectOnPlane(Vector3.right, n);
            return Quaternion.LookRotation(-n, uu.normalized);
        }

        /// <summary>
        /// Used by CastSkip to look through bodies and by IsStaticSurface with no victim root.
        /// </summary>
        private static bool Ignorable(Collider c, Transform vroot)
        {
            if (c == null) return true;
            if (vroot != null && c.transform.IsChildOf(vroot)) return true;   //its own ragdoll
            var rb = c.attachedRigidbody;
            if (rb != null && !rb.isKinematic) return true;                   //a thrown object
            if (c.transform.root.name.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0) return true;   //any rig
            return false;                                                     //walls, props, terrain
        }

        //  raycast that looks through ragdoll bodies for the first real surface
        private static bool CastSkip(Vector3 o, Vector3 dir, float len, Transform vroot, out RaycastHit hit)
        {
            // Casts up to four times. After an ignorable hit it resumes 4 mm past that point with
            // the remaining length. For example, on a 1 m cast that hits the victim's arm at 0.3
            // m, the next cast starts at 0.304 m with 0.696 m left. Returns false when nothing
            // real is hit within four casts.
            hit = default;
            float left = len; Vector3 cur = o;
            for (int i = 0; i < 4 && left > 5e-4f; i++)
            {
                if (!Physics.Raycast(cur, dir, out var h, left, Mask, Ign)) return false;
                if (!Ignorable(h.collider, vroot)) { hit = h; return true; }
                float used = h.distance + 0.004f;
                cur += dir * used; left -= used;
            }
            return false;
        }

        //  Drops: ballistic droplets that land as puddles, splats or runners

        private static void SpawnDrop(Vector3 p, Vector3 v, float area, Victim src,
            float size = 1f, float chance = 1f, bool spray = false)
        {
            // New drops beyond 380 are silently discarded. chance is the probability of leaving a
            // mark on landing, and spray enables the splash effects in Land.
            if (drops.Count < 380) drops.Add(new Drop { p = p, v = v, area = area, src = src, size = size, chance = chance, spray = spray });
        }

        /// <summary>
        /// Launches one drop from the wound's current world position, 1 cm out along its normal.
        /// </summary>
        private static void EmitDrop(Wound w, Victim v)
        {
            Vector3 n = w.bone.TransformDirection(w.ln);
            Vector3 p = w.bone.TransformPoint(w.lp) + n * 0.01f;
            // decay is 1 right after the hit, about 0.37 after 0.7 s and about 0.05 after 2.1 s of
            // bleeding. The jet therefore falls from up to 3.8 m/s to a dribble near 0.3 m/s.
            float decay = Mathf.Exp(-((w.lifeMax - w.life) / 0.7f)); //new blood spurts harder
            float surge = decay * eSpurt.Value * w.power;   //hard shot, stronger jet
            //  out along the wound normal, carried along by the limb's own motion
            Vector3 dir = n * (0.3f + 3.5f * surge * Rnd(0.5f, 1.0f)) + UnityEngine.Random.insideUnitSphere * (0.2f + 0.1f * surge);
            // Adds 80% of the limb's velocity so blood trails a moving body.
            if (w.rb != null) dir += w.rb.velocity * 0.8f;
            SpawnDrop(p, dir, 0.0042f * Rnd(0.7f, 1.4f), v, Rnd(0.9f, 1.4f));
        }

        /// <summary>
        /// Semi-implicit Euler: gravity updates velocity first, then the new velocity gives the
        /// step. Drops older than 6 s vanish without landing. Removal swaps in the last element,
        /// which the backward loop has already handled, so each drop is processed exactly once per
        /// tick. Surviving drops are drawn immediately with no GameObject.
        /// </summary>
        private static void TickDrops(float dt)
        {
            for (int i = drops.Count - 1; i >= 0; i--)
            {
                var d = drops[i];
                d.v += Vector3.down * 9.81f * dt;
                d.age += dt;
                Vector3 np = d.p + d.v * dt;
                Vector3 seg = np - d.p;
                float segLen = seg.magnitude;
                bool dead = d.age > 6f;
                if (!dead && segLen > 1e-5f)
                {   //beam the whole step so a fast drop cannot tunnel a thin wall
                    Transform vroot = d.src != null ? d.src.root : null;
                    // A landing drop is never drawn in its last frame.
                    if (CastSkip(d.p, seg / segLen, segLen, vroot, out var h)) { Land(d, h); dead = true; }
                }
                if (dead) { drops[i] = drops[drops.Count - 1]; drops.RemoveAt(drops.Count - 1); continue; }
                d.p = np;
                float sp = d.v.magnitude;
                var rot = Quaternion.LookRotation(sp > 0.01f ? d.v / sp : Vector3.down);
                float blob = 0.0065f * d.size;   //width across the heading
                // Stretches along the heading with speed. At size 1 and 5 m/s the length is 0.0065
                // + 0.02 = 0.0265 m, capped at 0.04.
                var sc = new Vector3(blob, blob, Mathf.Clamp(blob + sp * 0.004f, blob, 0.04f));   //stretches with speed
                //  one DrawMesh per visible drop per frame
                Graphics.DrawMesh(dropMesh, Matrix4x4.TRS(d.p, rot, sc), dropMat, 0);
            }
        }

        /// <summary>
        /// A drop that fails its chance roll leaves no mark. Surfaces with normal.y ≥ 0.6 (up to
        /// about 53° of slope) count as floor and feed a puddle. Steeper surfaces and ceilings get
        /// wall splats, only when WallBlood is on.
        /// </summary>
        private static void Land(Drop d, RaycastHit h)
        {
            if (d.chance < 1f && Rnd(0f, 1f) > d.chance) return;
            Vector3 n = h.normal, pt = h.point;
            float sp = d.v.magnitude;
            if (landLog < 6) { landLog++; Log("drop landed on " + h.collider.name + " normal.y=" + n.y.ToString("0.00") + " speed=" + sp.ToString("0.0")); }
            if (n.y >= 0.6f)
            {   //floor: a puddle; fast drops also splash on along the slope
                AddToPuddle(pt, n, d.area);
                // Spray drops faster than 2.5 m/s always splash, other drops over 4.5 m/s splash
                // 40% of the time.
                if ((d.spray && sp > 2.5f) || (sp > 4.5f && Rnd(0f, 1f) < 0.4f))
                {
                    Vector3 sl = Vector3.ProjectOnPlane(d.v, n).normalized;
                    // Spray drops make 3 splashes above 6 m/s and 2 otherwise. Other drops make 1.
                    int nf = d.spray ? (sp > 6f ? 3 : 2) : 1;
                    for (int i = 0; i < nf; i++)
                        Splat(pt + sl * Rnd(0.05f, 0.12f + sp * 0.03f) + UnityEngine.Random.insideUnitSphere * 0.03f, n,
                              Rnd(0.008f, 0.02f) * d.size * (1f + sp * 0.06f), sl, 1f + Mathf.Min(1.5f, sp * 0.2f));
                }
            }
            else
            {
                if (!eWalls.Value) return;
                //  wall: a splat stretched by the impact speed, sometimes a runner
                float dn = Mathf.Min(0.1f, Mathf.Sqrt(d.area / Mathf.PI) * Rnd(0.8f, 1.5f) * (1f + sp * 0.12f));
                Vector3 vtan = Vector3.ProjectOnPlane(d.v, n);
                // Stretch along the impact's tangential direction: at 5 m/s it is 1.9.
                Splat(pt, n, dn, vtan, 1f + Mathf.Min(1.5f, sp * 0.18f));
                if (d.spray && sp > 4f) Splat(pt + Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, n) * 0.05f, n, dn * 0.45f, vtan, 1.8f);
                // No runners on ceilings (n.y ≤ -0.5). Elsewhere a wall hit starts one 40% of the
                // time.
                if (n.y > -0.5f && Rnd(0f, 1f) < 0.4f) StartRunner(pt, n, d.area);
            }
        }

        //  Splats: pooled stain quads

        private static void Splat(Vector3 p, Vector3 n, float r, Vector3 along, float stretch)
        {
            // Picks a random blob outline and uses the freshest material. Age swaps the material
            // as the stain gets older.
            var s = splats.Acquire(blobs[RndI(blobs.Length)], mats[0]);
            s.tr.position = p + n * Off();
            // Orients the stain's long axis along the impact direction. With no usable direction,
            // a random one is used.
            s.tr.rotation = Face(n, along.sqrMagnitude > 1e-4f ? along : UnityEngine.Random.onUnitSphere);
            // Y carries the stretch because Face aligns +Y with `along`.
            s.tr.localScale = new Vector3(r, r * stretch, 1f);
        }

        //  Runners slide down vertical (or high-pitched) surfaces
        private static void StartRunner(Vector3 p, Vector3 n, float area)
        {
            // Gives up at 48 active runners. It also gives up when the surface faces straight up
            // or down, where down projects to nothing.
            if (runners.Count >= 48) return;
            Vector3 dir = Vector3.ProjectOnPlane(Vector3.down, n);   //straight down the wall
            if (dir.sqrMagnitude < 1e-4f) return;
            dir.Normalize();
            var r = new Runner
            {
                dir = dir, n = n, start = p, area = area,
                maxLen = Rnd(0.10f, 0.45f) * Mathf.Clamp(Mathf.Sqrt(area / 0.003f), 0.6f, 1.8f),
                speed = Rnd(0.04f, 0.09f), width = Rnd(0.008f, 0.016f), off = Off(),
                streak = smears.Acquire(streakMesh, mats[0]), bulb = smears.Acquire(blobs[RndI(blobs.Length)], mats[0]),
            };
            runners.Add(r);
            PlaceRunner(r);
        }

        /// <summary>
        /// The streak stays anchored at the start and its Y scale is the run length, since the
        /// streak mesh spans y 0..1. The bulb sits at the head with a slightly larger offset so it
        /// draws over the streak.
        /// </summary>
        private static void PlaceRunner(Runner r)
        {
            if (r.streak.go == null || r.bulb.go == null) return;   //shared pool thinned it out
            var rot = Face(r.n, r.dir);
            r.streak.tr.position = r.start + r.n * r.off; r.streak.tr.rotation = rot;
            r.streak.tr.localScale = new Vector3(r.width, Mathf.Max(0.002f, r.len), 1f);
            r.bulb.tr.position = r.start + r.dir * r.len + r.n * (r.off + 0.0004f);
            r.bulb.tr.rotation = rot;
            r.bulb.tr.localScale = new Vector3(r.width * 0.9f, r.width * 0.9f, 1f);
        }

        /// <summary>
        /// Each runner slows as it lengthens, reaching 25% of its speed at maxLen. For example,
        /// speed 0.06 at half length gives 0.06 × 0.625 = 0.0375 m/s. It stops on an obstacle
        /// ahead, at an overhang, or at its maximum length. Stopped runners keep their quads as
        /// stains.
        /// </summary>
        private static void TickRunners(float dt)
        {
            for (int i = runners.Count - 1; i >= 0; i--)
            {
                var r = runners[i];
                bool stop = false;
                float spd = r.speed * (1f - 0.75f * Mathf.Clamp01(r.len / r.maxLen)) * dt;
                var head = r.start + r.dir * r.len;
                // Checks that surface still exists just ahead of the head by casting back into the
                // wall.
                bool behind = Physics.Raycast(head + r.n * 0.02f + r.dir * spd, -r.n, 0.05f, Mask, Ign);
                if (Physics.Raycast(head + r.n * 0.02f, r.dir, spd + 0.01f, Mask, Ign)) stop = true;
                else if (!behind) { stop = true; SpawnDrop(head + r.n * 0.01f, r.dir * 0.2f, r.area * 0.5f, null); }   //overhang: it falls off
                else
                {
                    r.len += spd;
                    if (r.len >= r.maxLen) stop = true;   //ran out of blood
                }
                // Placed before removal so a stopped runner shows its final length.
                PlaceRunner(r);
                if (stop) { runners[i] = runners[runners.Count - 1]; runners.RemoveAt(runners.Count - 1); }
            }
        }

        //  Puddles: radial outline that grows toward its goal radii

        private static Puddle NewPuddle(Vector3 p, Vector3 n, float area)
        {
            // Builds a local frame (px, py) on the surface and starts every radius at the drop's
            // own disc radius. For example, area 0.0042 gives about 3.7 cm. A limit of 999 means
            // unbounded until Probe sets real limits. Each direction gets fixed noise in
            // 0.86..1.14 for an irregular edge.
            var pd = new Puddle { c = p, n = n, area = area, off = Off() };
            pd.py = Vector3.ProjectOnPlane(Vector3.forward, n);
            if (pd.py.sqrMagnitude < 1e-4f) pd.py = Vector3.ProjectOnPlane(Vector3.right, n);
            pd.py.Normalize(); pd.px = Vector3.Cross(n, pd.py);
            float baseR = Mathf.Sqrt(area / Mathf.PI);
            var verts = new Vector2[PV];
            for (int i = 0; i < PV; i++)
            {
                pd.noise[i] = Rnd(0.86f, 1.14f);
                pd.cur[i] = baseR;           //start at the drop's own size
                pd.lim[i] = 999f;
                pd.goal[i] = baseR;
                verts[i] = new Vector2(CosT[i] * baseR, SinT[i] * baseR);
            }
            // Each puddle owns its mesh. PushMesh rewrites its vertices, and Merge and ResetAll
            // destroy it.
            pd.mesh = MakePoly(Vector2.zero, verts);
            pd.st = splats.Acquire(pd.mesh, mats[0]);
            pd.st.owner = pd;
            pd.st.tr.position = p + n * pd.off;
            pd.st.tr.rotation = Face(n, pd.py);
            pd.st.tr.localScale = Vector3.one;
            puddles.Add(pd);
            return pd;
        }

        private static void AddToPuddle(Vector3 p, Vector3 n, float area)
        {
            // Largest allowed puddle area. A max radius of 0.9 m allows about 2.54 m².
            float maxA = Mathf.PI * ePudMax.Value * ePudMax.Value;
            Puddle near = null; float nd = 9f;
            for (int i = 0; i < puddles.Count; i++)
            {   //linear scan
                var pd = puddles[i];
                // Joins only puddles whose normals are within about 18° (dot ≥ 0.95), whose plane
                // is within 5 cm, and whose mean radius plus 3 cm covers the point. The nearest
                // such puddle wins.
                if (Vector3.Dot(pd.n, n) < 0.95f) continue;
                var dv = p - pd.c;
                if (Mathf.Abs(Vector3.Dot(dv, n)) > 0.05f) continue;
                float dist = dv.magnitude;
                if (dist < Avg(pd.cur) + 0.03f && dist < nd) { near = pd; nd = dist; }
            }
            if (near == null) near = NewPuddle(p, n, area);
            else
            {
                near.area = Mathf.Min(maxA, near.area + area);   //capped at the max puddle size
                near.goalDirty = true;
                // Re-probes once the pool's radius × 1.25 outgrows the last probe length. For
                // example, a 0.2 m radius needs a probe longer than 0.25 m.
                if (Mathf.Sqrt(near.area / Mathf.PI) * 1.25f > near.probeR) near.needProbe = true;
            }
            // Always checks merges, since both a new and a grown puddle can now touch a neighbour.
            Merge(near);
        }

        //  how far along unit 'dir' from point 'c' the circle of radius 'rr'
        //  around 'cc' still reaches (0 if it is not reached at all)
        private static float FarT(Vector3 c, Vector3 dir, Vector3 cc, float rr)
        {
            // Solves |c + t·dir − cc| = rr and returns the larger root. From a circle's centre
            // with rr 0.5 it gives 0.5. When the circle lies only behind c, or is never reached,
            // it gives 0.
            var s = c - cc;
            float a = Vector3.Dot(s, dir);
            float d = a * a - (s.sqrMagnitude - rr * rr);
            return d < 0f ? 0f : Mathf.Max(0f, -a + Mathf.Sqrt(d));
        }

        //  two touching puddles become one, both outlines kept on every side
        private static void Merge(Puddle a)
        {
            // Walks backwards, and the index guard covers the list shrinking by more than one
            // step. Two coplanar puddles touch when their centres are less than 0.75 × (sum of
            // mean radii) apart. The larger area survives.
            float maxA = Mathf.PI * ePudMax.Value * ePudMax.Value;
            for (int i = puddles.Count - 1; i >= 0; i--)
            {
                if (i >= puddles.Count) continue;
                var b = puddles[i];
                if (b == a) continue;
                if (Vector3.Dot(a.n, b.n) < 0.95f) continue;
                var dv = b.c - a.c;
                if (Mathf.Abs(Vector3.Dot(dv, a.n)) > 0.05f) continue;
                float ra = Avg(a.cur), rb = Avg(b.cur);
                if (dv.magnitude >= (ra + rb) * 0.75f) continue;
                Puddle keep = a.area >= b.area ? a : b, gone = ReferenceEquals(keep, a) ? b : a;
                float A1 = keep.area, A2 = gone.area;
                // Area-weighted centre. For example, 0.3 m² at x = 0 and 0.1 m² at x = 1 give x =
                // 0.25.
                Vector3 mid = (keep.c * A1 + gone.c * A2) / (A1 + A2);
                float rk = Avg(keep.cur), rg = Avg(gone.cur);
                //  per direction, the outermost reach of either puddle measured
                //  from the merged centre, so neither outline is cut off
                for (int k = 0; k < PV; k++)
                {
                    Vector3 dir = keep.px * CosT[k] + keep.py * SinT[k];
                    // Treats both outlines as circles of their mean radius and keeps, per
                    // direction, the farther reach from the new centre, never below 1.5 cm.
                    keep.cur[k] = Mathf.Max(Mathf.Max(FarT(mid, dir, keep.c, rk), FarT(mid, dir, gone.c, rg)), 0.015f);
                }
                keep.c = mid; keep.area = Mathf.Min(maxA, A1 + A2);
                keep.needProbe = true; keep.goalDirty = true; keep.dirty = true;
                if (keep.st != null && keep.st.go != null) keep.st.tr.position = mid + keep.n * keep.off;
                puddles.Remove(gone);
                // The absorbed puddle's stain is detached, emptied and hidden, and its mesh
                // destroyed.
                if (gone.st != null) { gone.st.owner = null; if (gone.st.go != null) { gone.st.mf.sharedMesh = null; gone.st.go.SetActive(false); } }
                if (gone.mesh != null) UnityEngine.Object.Destroy(gone.mesh);
                // When the puddle passed in was absorbed, the loop stops because it no longer
                // exists. Otherwise the grown puddle keeps scanning for more neighbours.
                if (ReferenceEquals(gone, a)) break;
            }
        }

        /// <summary>
        /// Static means no non-kinematic rigidbody and not part of a rig. No victim root is checked
        /// here.
        /// </summary>
        private static bool IsStaticSurface(Collider c) { return !Ignorable(c, null); }

        //  how far the puddle may spread in each direction before a wall or an edge
        private static void Probe(Puddle p)
        {
            // Probe length is 1.5 × the pool's radius plus 12 cm, capped by the max radius. For
            // example, area 0.05 gives about 0.31 m. The horizontal cast starts 4 cm above the
            // surface so it clears the puddle's own floor.
            float len = Mathf.Min(ePudMax.Value, Mathf.Sqrt(p.area / Mathf.PI) * 1.5f + 0.12f);
            p.probeR = len;
            Vector3 o = p.c + p.n * 0.04f;
            for (int i = 0; i < PV; i++)
            {
                Vector3 d = p.px * CosT[i] + p.py * SinT[i];
                float best = 999f;
                // A static wall stops the spread 1.5 cm short of it, but never below 2 cm.
                if (Physics.Raycast(o, d, out var h, len, Mask, Ign) && IsStaticSurface(h.collider))
                    best = Mathf.Max(0.02f, h.distance - 0.015f);
                for (int seg = 1; seg <= 4; seg++)
                {
                    float use = len * seg / 4f;
                    if (use >= best) break;
                    var fp = p.c + d * use + p.n * 0.06f;
                    bool hitDown = Physics.Raycast(fp, -p.n, out var h2, 0.14f, Mask, Ign);
                    // Each quarter step casts down from 6 cm above, over 14 cm. No ground counts
                    // as an edge. Static ground more than 3 cm off the plane or tilted beyond
                    // about 26° counts as a step. Dynamic objects never block.
                    bool blocked = !hitDown || (IsStaticSurface(h2.collider)
                        && (Mathf.Abs(Vector3.Dot(h2.point - p.c, p.n)) > 0.03f || Vector3.Dot(h2.normal, p.n) < 0.9f));
                    // The limit becomes the last good quarter plus 1 cm. With len 0.3 blocked at
                    // the second quarter, that is 0.075 + 0.01 = 0.085 m.
                    if (blocked) { best = Mathf.Max(0.02f, len * (seg - 1) / 4f + 0.01f); break; }
                }
                p.lim[i] = best;
            }
            p.needProbe = false; p.goalDirty = true;
        }

        //  Polygon area of the puddle with the given radii, capped by its
        //  limits, so a pooled blood volume reads only as large as it looks
        private static float AreaOf(Puddle p, float[] bs, float tr, float s)
        {
            // Sums 16 triangles of 0.5 · ri · rj · sin(22.5°), with each radius capped by its
            // limit. With all radii 1 this gives about 3.06 against pi ≈ 3.14, so an uncapped
            // circle reads about 2.5% small.
            float A = 0f, quad = 0.5f * Mathf.Sin(Mathf.PI * 2f / PV);
            for (int i = 0; i < PV; i++)
            {
                int j = (i + 1) % PV;
                float ri = Mathf.Min(bs[i] * tr * s, p.lim[i]), rj = Mathf.Min(bs[j] * tr * s, p.lim[j]);
                A += quad * ri * rj;
            }
            return A;
        }

        private static void ComputeGoals(Puddle p)
        {
            float baseR = Mathf.Sqrt(p.area / Mathf.PI);
            // Flat ground gives 0, and n.y ≤ 0.875 gives the full effect. Downhill directions then
            // reach up to +70% and uphill ones −21%.
            float off = Mathf.Clamp01((1f - p.n.y) * 8f);   //steeper: drags down
            Vector3 down = Vector3.ProjectOnPlane(Vector3.down, p.n);
            down = down.sqrMagnitude > 1e-6f ? down.normalized : Vector3.zero;
            var raw = new float[PV];
            for (int i = 0; i < PV; i++)
            {
                Vector3 dir = p.px * CosT[i] + p.py * SinT[i];
                raw[i] = p.noise[i] * (1f + 0.7f * off * Mathf.Clamp(Vector3.Dot(dir, down), -0.3f, 1f));
            }
            //  when the irregular, capped shape covers less than the pooled
            //  area, scale it up just enough that it matches
            float sz = 1f;
            // The 2.5% shortfall of the sampled polygon is below 0.99, so this scaling usually
            // runs even for unblocked puddles. It runs most strongly when limits cut the shape.
            if (AreaOf(p, raw, baseR, 1f) < p.area * 0.99f)
            {
                float lo = 1f, hi = 4f;
                // Seven halvings of 1..4 settle the scale to within about 0.023. When even 4
                // cannot reach the area, sz stays 4.
                for (int it = 0; it < 7; it++) { float mid = (lo + hi) * 0.5f; if (AreaOf(p, raw, baseR, mid) < p.area) lo = mid; else hi = mid; }
                sz = hi;   //the smallest tried scale that meets the area
            }
            // Goals are capped by the probed limits and never drop below 1.2 cm.
            for (int i = 0; i < PV; i++) p.goal[i] = Mathf.Max(0.012f, Mathf.Min(raw[i] * baseR * sz, p.lim[i]));
            p.goalDirty = false;
        }

        /// <summary>
        /// Rewrites only the vertices. The vertex count stays PV + 1, so MakePoly's triangles and
        /// normals stay valid.
        /// </summary>
        private static void PushMesh(Puddle p)
        {
            var v = new Vector3[PV + 1];
            v[0] = Vector3.zero;
            for (int i = 0; i < PV; i++) v[i + 1] = new Vector3(CosT[i] * p.cur[i], SinT[i] * p.cur[i], 0f);
            p.mesh.vertices = v; p.mesh.RecalculateBounds();
            p.dirty = false;
        }

        private static void TickPuddles(float dt)
        {
            // At most 3 probes and 10 mesh rebuilds per frame across all puddles. Skipped work
            // waits for later frames through needProbe and dirty.
            int probes = 3, meshes = 10;   //per frame, so 100 spills do not hitch
            for (int i = 0; i < puddles.Count; i++)
            {
                var p = puddles[i];
                // Skips puddles whose stain object is gone.
                if (p.st == null || p.st.go == null) continue; //thinned out
                if (p.needProbe && probes > 0) { Probe(p); probes--; }
                if (p.goalDirty) ComputeGoals(p);
                bool moving = false;
                for (int k = 0; k < PV; k++)
                {
                    float diff = p.goal[k] - p.cur[k];
                    if (Mathf.Abs(diff) < 5e-4f) continue;
                    // Moves faster when far from the goal. A 0.2 m gap moves at 0.16 m/s, about
                    // 2.6 mm in a 16 ms frame. Gaps under 0.5 mm count as settled.
                    float step = dt * (0.04f + 0.6f * Mathf.Abs(diff));
                    p.cur[k] += Mathf.Clamp(diff, -step, step);
                    moving = true;
                }
                if ((moving || p.dirty) && meshes > 0) { PushMesh(p); meshes--; }
                else if (moving) p.dirty = true;   //still moving, but the rebuild budget is spent
            }
        }

        //  Victims: wounds, contact map, smearing

        private static void RefreshBodies(Victim v)
        {
            // Rescans the victim's rigidbodies at most every 4 s. The per-body arrays are rebuilt,
            // and wetness reset, only when the body count changes.
            if (v.bodies != null && Time.time < v.nextRefresh) return;
            v.nextRefresh = Time.time + 4f;
            var all = v.root.GetComponentsInChildren<Rigidbody>(true);
            int n = all.Length;
            if (v.bodies == null || v.bodies.Length != n) { v.bodies = new Rigidbody[n]; v.wet = new float[n]; v.lastG = new Vector3[n]; v.hasG = new bool[n]; }
            for (int i = 0; i < n; i++) v.bodies[i] = all[i];
        }

        private static float MaxWet(Victim v)
        {   //wettest limb
            float m = 0;
            if (v.wet != null) for (int i = 0; i < v.wet.Length; i++) if (v.wet[i] > m) m = v.wet[i];
            return m;
        }

        //  remove victims whose body is gone, despawned or put somewhere else
        //  (pooled NPCs respawning at a new spot would otherwise keep their
        //  old wounds and mark).
        private static void TickVictims(float dt)
        {
            // A victim is removed when its root is destroyed or inactive, or when it moves more
            // than 3 m (9 = 3 squared) in one frame. Removal happens after the loop because the
            // dictionary cannot change while it is enumerated.
            if (victims.Count == 0) return;
            List<int> dead = null;
            foreach (var kv in victims)
            {
                var v = kv.Value;
                if (v.root == null) { if (dead == null) dead = new List<int>(); dead.Add(kv.Key); continue; }
                bool gone = !v.root.gameObject.activeInHierarchy;
                if (!gone) { var rp = v.root.position; if (v.hasPos && (rp - v.lastPos).sqrMagnitude > 9f) gone = true; v.lastPos = rp; v.hasPos = true; }
                if (gone) { if (resetLog < 6) { resetLog++; Log("body despawned or respawned elsewhere: wounds cleared (" + v.root.name + ")"); } if (dead == null) dead = new List<int>(); dead.Add(kv.Key); continue; }
                bool any = false;
                for (int i = v.wounds.Count - 1; i >= 0; i--)
                {
                    var w = v.wounds[i];
                    if (w.bone == null) { v.wounds.RemoveAt(i); continue; }
                    // A dry wound stays in the list until its bone is destroyed but no longer
                    // keeps the victim alive.
                    if (w.life <= 0f) continue;   //done bleeding
                    any = true;
                    w.life -= dt;
                    // A fresh wound at BleedAmount 1 and power 1 emits 14 drops/s. At half its
                    // life it emits 14 × 0.5^1.1 ≈ 6.5. Power up to 2 doubles that.
                    float rate = 14f * Mathf.Pow(Mathf.Max(0f, w.life) / w.lifeMax, 1.1f) * (0.6f + 0.4f * eBleed.Value)
                               * Mathf.Clamp(w.power, 0.8f, 2f);   //hard shot, bigger wound
                    w.acc += rate * dt;
                    // Emits at most four drops per tick. A backlog above two is discarded instead
                    // of bursting later.
                    for (int g = 0; w.acc >= 1f && g < 4; g++) { w.acc -= 1f; EmitDrop(w, v); }
                    if (w.acc > 2f) w.acc = 0f;
                }
                v.acc += dt;
                // Smearing runs every 50 ms with the time gathered since its last run.
                if (v.acc >= 0.05f) { float e = v.acc; v.acc = 0f; SmearTick(v, e); }
                //  long done and visibly dry: stop ticking it
                if (!any && Time.time - v.lastHit > 45f && MaxWet(v) < 0.02f) { if (dead == null) dead = new List<int>(); dead.Add(kv.Key); }
            }
            if (dead != null)
                foreach (int k in dead) victims.Remove(k);
        }

        /// <summary>
        /// Bodies within 0.45 m of a bleeding wound get wet, with a linear falloff. A body at 0.225
        /// m gains 0.45 per second. Each body then dries slowly, soaks up blood from a puddle under
        /// it, and leaves smears as it moves over ground.
        /// </summary>
        private static void SmearTick(Victim v, float dt)
        {
            RefreshBodies(v);
            foreach (var w in v.wounds)
            {
                if (w.life <= 0f || w.bone == null) continue;
                var c = w.bone.TransformPoint(w.lp);
                for (int i = 0; i < v.bodies.Length; i++)
                {
                    if (v.bodies[i] == null) continue;
                    var dv = v.bodies[i].position - c;
                    float len = dv.magnitude;
                    if (len >= 0.45f) continue;
                    v.wet[i] = Mathf.Min(1f, v.wet[i] + dt * 0.9f * (1f - len / 0.45f));
                }
            }
            //  body drying, body over ground, ground over body
            for (int i = 0; i < v.bodies.Length; i++)
            {
                var b = v.bodies[i];
                if (b == null) continue;
                // Drying at 0.01 per second takes a fully wet limb 100 s.
                v.wet[i] = Mathf.Max(0f, v.wet[i] - 0.010f * dt);
                // Casts 0.3 m down from 8 cm above the body, through the victim's own ragdoll. A
                // surface with normal.y below 0.5 does not count as ground.
                if (!CastSkip(b.position + Vector3.up * 0.08f, Vector3.down, 0.3f, v.root, out var h) || h.normal.y < 0.5f)
                { v.hasG[i] = false; continue; }
                Vector3 gp = h.point, gn = h.normal;
                var dv = Vector3.ProjectOnPlane(b.velocity, gn);
                float spd = dv.magnitude;
                for (int j = 0; j < puddles.Count; j++)
                {   //limb in a puddle: picks up blood, thins the puddle when moving
                    var pd = puddles[j];
                    if (Vector3.Dot(pd.n, gn) < 0.9f) continue;
                    if (Mathf.Abs(Vector3.Dot(gp - pd.c, gn)) > 0.05f) continue;
                    if ((gp - pd.c).magnitude > Avg(pd.cur) * 0.9f) continue;
                    v.wet[i] = Mathf.Min(1f, v.wet[i] + dt * 1.2f);
                    // A limb moving faster than 0.15 m/s through a puddle thins it by 0.0008 m²
                    // per second, down to 0.004 m².
                    if (spd > 0.15f) { pd.area = Mathf.Max(0.004f, pd.area - 0.0008f * dt); pd.goalDirty = true; }
                    break;
                }
                if (!v.hasG[i]) { v.lastG[i] = gp; v.hasG[i] = true; continue; }
                var delta = gp - v.lastG[i];
                float len2 = delta.magnitude;
                // Under 7 cm of travel the old ground point is kept, so slow creeping accumulates
                // until a segment is long enough.
                if (len2 < 0.07f) continue;   //resting, try again next tick
                var from = v.lastG[i];
                v.lastG[i] = gp;
                // Jumps of 0.7 m or more only reset the track point. Slow movement and nearly dry
                // limbs leave nothing.
                if (!eSmear.Value || len2 >= 0.7f || spd <= 0.25f || v.wet[i] <= 0.04f) continue;
                // Width grows from 3 to 15 cm with wetness. Each metre smeared uses 0.45 wetness,
                // so wet 0.5 over 0.1 m gives a 9 cm smear and leaves 0.455.
                AddSmear(from, gp, gn, Mathf.Lerp(0.03f, 0.15f, v.wet[i]));
                v.wet[i] = Mathf.Max(0f, v.wet[i] - len2 * 0.45f);
            }
        }

        /// <summary>
        /// Lays a streak quad from a toward b with a blob at a, both from the smear pool.
        /// </summary>
        private static void AddSmear(Vector3 a, Vector3 b, Vector3 n, float width)
        {
            Vector3 dv = b - a;
            float len = dv.magnitude;
            if (len < 1e-4f) return;
            Vector3 dir = dv / len;
            var rot = Face(n, dir);
            var s = smears.Acquire(streakMesh, mats[0]);
            s.tr.position = a + n * Off(); s.tr.rotation = rot;
            // The 4% extra length overlaps the next segment, which starts where this one ends.
            s.tr.localScale = new Vector3(width, len * 1.04f, 1f);
            var ru = smears.Acquire(blobs[RndI(blobs.Length)], mats[0]);
            ru.tr.position = a + n * Off(); ru.tr.rotation = rot;
            // The half-width blob rounds the joint between consecutive segments.
            ru.tr.localScale = new Vector3(width * 0.5f, width * 0.5f, 1f);
        }

        //  Update loop, ageing, NPC reset

        public override void OnUpdate()
        {
            // Nothing runs until BuildAssets has set ready on the first wound.
            if (eOn == null || !eOn.Value || !ready) return;
            try
            {
                // Capping dt at 50 ms keeps each drop step short. Below 20 fps the simulation runs
                // slower than real time.
                float dt = Mathf.Min(Time.deltaTime, 0.05f);   //physics steps, tunnelling guard
                if (eStock.Value) StockSweep();
                TickKicks();
                TickVictims(dt);
                TickDrops(dt);
                TickRunners(dt);
                TickPuddles(dt);
                ageTimer += dt;
                // Ageing runs about once per second of capped time.
                if (ageTimer > 1f) { ageTimer = 0f; AgeStains(); }
                statusTimer += dt;
                if (statusTimer > 5f) { statusTimer = 0f; if (victims.Count > 0 || drops.Count > 0) Log("blood status: victims=" + victims.Count + " drops=" + drops.Count + " puddles=" + puddles.Count + " runners=" + runners.Count); }
            }
            catch (Exception e) { Err("update", e); }
        }

        //  fresher blood stays a red colour, by age
        private static void AgeStains()
        {
            // MaxStains only sets the splat pool's cap, clamped to 50..2000. The smear pool's cap
            // stays at 220.
            splats.cap = Mathf.Clamp((int)eMax.Value, 50, 2000);
            Age(splats); Age(smears);
        }

        private static void Age(Pool p)
        {
            float now = Time.time;
            foreach (var s in p.All)
            {
                if (s.go == null) continue;
                float age = now - s.born;
                // For example, a stain 30 s old is in stage 1 and gets mats[1]. With aging off,
                // every stain reverts to stage 0.
                int st = !eAging.Value ? 0 : (age < 15f ? 0 : age < 60f ? 1 : 2);
                if (st == s.stage) continue;
                s.stage = st; s.mr.sharedMaterial = mats[st];
            }
        }

        private static void ResetAll()
        {
            // Puddle meshes were created with new Mesh and marked DontUnloadUnusedAsset, so they
            // are destroyed here explicitly.
            for (int i = 0; i < puddles.Count; i++) if (puddles[i].mesh != null) UnityEngine.Object.Destroy(puddles[i].mesh);
            drops.Clear(); runners.Clear(); puddles.Clear(); victims.Clear();
            kicks.Clear();
            splats.Clear(); smears.Clear();
            zones.Clear();
            // Resetting the cache time makes the next sweep rescan the new scene.
            stockCache.Clear(); stockCacheTime = -99f;
        }

        //  Diagnostics

        private static string PathOf(Transform t)
        {
            // Joins up to nine names, the transform and eight ancestors, with "/".
            string s = t.name; int guard = 0;
            while (t.parent != null && guard++ < 8) { t = t.parent; s = t.name + "/" + s; }
            return s;
        }

        /// <summary>
        /// Logs active particle systems and blood-named renderers within 4 m (16 = 4 squared) of
        /// the main camera, or of the world origin if there is none. Each list stops after 41
        /// entries.
        /// </summary>
        private static void DumpBlood()
        {
            try
            {
                Vector3 cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
                Log("---- particle systems within 4m ----");
                int n = 0;
                foreach (var ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                {
                    if (ps == null || !ps.gameObject.activeInHierarchy) continue;
                    if ((ps.transform.position - cam).sqrMagnitude > 16f) continue;
                    Log(PathOf(ps.transform) + " (particles: " + ps.particleCount + ")");
                    if (++n > 40) break;
                }
                Log("---- renderers named blood/decal/splat/gore within 4m ----");
                n = 0;
                foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                {
                    if (r == null || !r.gameObject.activeInHierarchy) continue;
                    if ((r.transform.position - cam).sqrMagnitude > 16f) continue;
                    string nm = r.name;
                    if (nm.StartsWith("FB_")) continue;   //ours, not stock
                    if (nm.IndexOf("blood", StringComparison.OrdinalIgnoreCase) < 0
                        && nm.IndexOf("decal", StringComparison.OrdinalIgnoreCase) < 0
                        && nm.IndexOf("splat", StringComparison.OrdinalIgnoreCase) < 0
                        && nm.IndexOf("gore", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Log(PathOf(r.transform) + " [" + r.GetType().Name + "]");
                    if (++n > 40) break;
                }
                Log("---- end ----");
            }
            catch (Exception e) { Err("dump", e); }
        }

        private static void Log(string s) { try { I.LoggerInstance.Msg(s); } catch { } }
        /// <summary>
        /// Only the first 25 errors are written, and errCount keeps counting after that.
        /// </summary>
        private static void Err(string where, Exception e)
        {
            if (errCount++ < 25) { try { I.LoggerInstance.Warning("[" + where + "] " + e.GetType().Name + ": " + e.Message); } catch { } }
        }
    }
}
