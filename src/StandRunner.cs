/*
 * Drives the equipped stand each frame. Update handles the test keys and runs Tick, which notices
 * when the stand or weapon changes, reads fire and alt input, times blows or nail shots, and sends
 * alt presses to the stand's ability. LateUpdate runs after animation: it places the arms (a
 * guarded stance with punch thrusts, King Crimson keyframe swings, or Tusk finger guns with nails
 * on the fingertips) and then draws the nails that Tick queued this frame. Most effects are fed
 * through the game's own damage helpers. Any renderer spawned here is appended to a player's
 * activeHoldableRenderers array so it shows beside the hands, and is stripped out again before
 * being destroyed.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;

namespace SulfurBizarre
{
// Plays the equipped stand's characteristic motion. Arm stands get a
// thrusting punch animation and a repeating barrage sound while the fists are
// visible; Tusk acts fire fingernails from the freehand hands.
internal class StandRunner : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it points at the runner that woke most recently.
    /// </summary>
    public static StandRunner Instance;
    /// <summary>
    /// Time into each side's current swing, in seconds. A value of -1 means that side is idle. Tick
    /// sets it to 0 to start a blow, and LateUpdate advances it and returns it to -1 once the swing
    /// length has passed.
    /// </summary>
    private readonly float[] punchT = { -1f, -1f };
    /// <summary>
    /// Transforms under the held weapon whose names start with SBR_StandArm_ and contain Hand or
    /// lower. The list is rebuilt whenever the stand or weapon changes, and Punch clones the Hand
    /// ones as afterimages.
    /// </summary>
    private readonly List<Transform> fists = new List<Transform>();
    private Weapon heldWeapon;
    private Stands.Info held;
    /// <summary>
    /// Built on the weapon transform only while both a stand and a weapon are present, otherwise
    /// null. A null pose disables hand posing, nail flights and punch thrusts in LateUpdate.
    /// </summary>
    private ArmPose pose;
    /// <summary>
    /// One shared result buffer for every overlap query here, and also handed to KingCrimson.Chop,
    /// so a single query yields at most 48 colliders.
    /// </summary>
    private readonly Collider[] overlap = new Collider[48];
    private float punchTimer;
    /// <summary>
    /// Units already struck by the current query. A unit with several colliders inside the sphere
    /// takes one hit, not one per collider.
    /// </summary>
    private readonly HashSet<Unit> hitThisPunch = new HashSet<Unit>();
    // Fingernails: a spinning disc and a flat plate on each fingertip of the
    // freehand hands, never the held viewmodel.
    private readonly GameObject[] discs = new GameObject[10];
    /// <summary>
    /// Indexed side * 5 + finger, matching discs. Slots are created lazily in LateUpdate and nulled
    /// when destroyed.
    /// </summary>
    private readonly GameObject[] plates = new GameObject[10];
    /// <summary>
    /// Accumulated roll of each nail in degrees. It grows without bound, and only its angle
    /// matters.
    /// </summary>
    private readonly float[] nailRoll = new float[10];
    /// <summary>
    /// Every renderer made by NailPiece. These are kept appended to the hands player's held
    /// renderers, and UnsyncHoldable strips them all out again.
    /// </summary>
    private readonly List<Renderer> nailRenderers = new List<Renderer>();
    /// <summary>
    /// The skinned hand mesh found under the held weapon, whose material name starts with "Hands".
    /// Its layer, rendering layer mask and material are copied onto every nail piece. ClearDiscs
    /// resets it so the lookup runs again.
    /// </summary>
    private SkinnedMeshRenderer handMesh;
    /// <summary>
    /// Throttle for hit bursts. Punch only spawns a burst while it is at or below zero.
    /// </summary>
    private float hitFxTimer;
    /// <summary>
    /// While Time.time is below this, Tick treats fire as held. The test fire key sets it 2.5 s
    /// ahead.
    /// </summary>
    private float testFireUntil;
    /// <summary>
    /// Time the currently playing barrage clip ends, used to decide when to start it again.
    /// </summary>
    private float barrageSoundUntil;
    /// <summary>
    /// Reads the EquipmentManager's private fireAction and altFireAction fields through Harmony
    /// field references, so the stand uses the game's own bindings.
    /// </summary>
    private static readonly AccessTools.FieldRef<EquipmentManager, InputAction> fireRef = AccessTools.FieldRefAccess<EquipmentManager, InputAction>("fireAction");
    private static readonly AccessTools.FieldRef<EquipmentManager, InputAction> altRef = AccessTools.FieldRefAccess<EquipmentManager, InputAction>("altFireAction");
    /// <summary>
    /// Side of the next blow, toggled between 0 and 1 after each one so the fists alternate.
    /// </summary>
    private int punchSide;
    private void Awake() { Instance = this; }

    /// <summary>
    /// Null whenever no GameManager exists; most methods bail out on a null camera.
    /// </summary>
    private static Camera Cam
        => StaticInstance<GameManager>.Instance?.currentCamera;

    /// <summary>
    /// Test keys come first. Tick is wrapped so an exception is logged and the time stop, wormhole
    /// and King Crimson ticks still run every frame, with or without a stand.
    /// </summary>
    private void Update()
    {
        var kb = Keyboard.current;
        if (kb != null && Plugin.Down(kb, Plugin.TestSpawnKey.Value))
            TestSpawner.SpawnAhead(this);
        if (kb != null && Plugin.Down(kb, Plugin.TestGodKey.Value))
        {
            var g = StaticInstance<GameManager>.Instance;
            // Flips god mode and logs the new state, read back from the manager.
            if (g != null) { g.SetGodMode(!g.GodMode, true); Plugin.Log.LogInfo("God mode " + g.GodMode); }
        }
        try { Tick(); }
        catch (Exception e) { Plugin.Log.LogError("Stand: " + e); }
        TimeStop.Tick();
        StandAbilities.TickWormhole();
        KingCrimson.Tick();
    }

    // Finger firing order per hand: index to little finger, thumb last
    private static readonly int[] FireOrder = { 1, 2, 3, 4, 0 };
    /// <summary>
    /// Rolling counter from 0 to 9. The low bit picks the hand and the rest indexes FireOrder. For
    /// example, 3 gives side 1 and FireOrder[1] = finger 2, and 8 and 9 give the thumb of each
    /// hand. The hands alternate, and each pair of shots uses the same finger.
    /// </summary>
    private int nailHand;
    /// <summary>
    /// Act 1's own counter. Modulo 4 it walks only the first four FireOrder entries, fingers 1 to
    /// 4, so the thumb never fires.
    /// </summary>
    private int act1Nail;

    private void Tick()
    {
        // Returns the held stand's info, or null, along with its weapon through w.
        Stands.Info info = Stands.Held(out var w);
        // A combo stand is handed to Tusk.Show, and the rest of Tick uses Tusk.Current in its
        // place. Tusk.Tick runs every frame either way.
        if (info != null && info.combo) { Tusk.Show(w); info = Tusk.Current; } Tusk.Tick();
        // A change is detected by reference on the info or by a different weapon. It rebuilds the
        // pose and fist list and ends the wormhole, Love Train and erase, so no ability carries
        // over to another stand.
        if (!ReferenceEquals(info, held) || w != heldWeapon)
        {
            held = info;
            heldWeapon = w;
            pose = info != null && w != null ? new ArmPose(w.transform) : null;
            fists.Clear();
            if (w != null)
                foreach (var t in w.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("SBR_StandArm_") && (t.name.Contains("Hand") || t.name.Contains("lower")))
                        fists.Add(t);
            // Time stop is resumed only when no stand remains at all, not when switching between
            // stands.
            if (info == null) TimeStop.Resume();     // switched stand mid-stop
            StandAbilities.LeaveWormhole();
            StandAbilities.StopLoveTrain();
            KingCrimson.StopErase();
        }
        // Input, firing and abilities are skipped while no stand is held or Fx.Visible is false.
        if (info == null || !Fx.Visible) return;

        // Hold-to-fire bypasses the magazine: keep it topped up
        w.iAmmoCurrent = Mathf.Max(w.iAmmoCurrent, 1);

        var equip = StaticInstance<GameManager>.Instance.EquipmentManager;
        var fireAction = fireRef(equip);
        var altAction = altRef(equip);

        // The test fire key simulates holding fire for 2.5 s.
        if (Keyboard.current != null && Plugin.Down(Keyboard.current, Plugin.TestFireKey.Value))
            testFireUntil = Time.time + 2.5f;

        // firing is level-triggered, either held or test-held. altPressed is edge-triggered, true
        // only on the frame of the press. altHeld is level-triggered for Tusk's held alts.
        bool firing = (fireAction?.IsPressed() ?? false) || Time.time < testFireUntil;
        bool altPressed = (altAction?.WasPerformedThisFrame() ?? false)
            || (Keyboard.current != null && Plugin.Down(Keyboard.current, Plugin.TestAbilityKey.Value));
        bool altHeld = (altAction?.IsPressed() ?? false)
            || (Keyboard.current != null && Plugin.Held(Keyboard.current, Plugin.TestAbilityKey.Value));
        // Inside the wormhole nothing fires, whichever stand is held.
        if (StandAbilities.InWormhole) firing = false;

        // Rapid fighting-style jabs (stands swing faster than a person: 1 / rate)
        float dt = Time.deltaTime;
        // Arm stands count punchTimer down while fire is held. It only runs while firing, so the
        // first blow after a pause lands at once if the timer already ran out.
        if (info.arms && firing)
        {
            punchTimer -= dt;
            if (punchTimer <= 0f)
            {
                // King Crimson chops instead of barraging. Chop reports whether the blow was a gut
                // punch, and that picks the sound and the swing shape.
                if (info.id == "king_crimson")
                {
                    // The rate is floored at 0.5 per second, so chops are never more than 2 s
                    // apart. A rate of 4 gives 0.25 s.
                    punchTimer = 1f / Mathf.Max(0.5f, Plugin.KCChopRate.Value);
                    bool b = KingCrimson.Chop(w, overlap, hitThisPunch);
                    punchT[punchSide] = 0f;
                    // Records which shape LateUpdate's KCSwing must play for this side's swing.
                    kcGut[punchSide] = b;
                    Fx.Sound(b ? "gut_punch" : "chop", b ? 0.7f : 0.5f);
                    punchSide = 1 - punchSide;
                    // A gut punch is held: let its swing play out first
                    if (b) punchTimer = Mathf.Max(punchTimer, Plugin.KCGutLength.Value * 0.8f);
                }
                else
                {
                    // BarrageRate is floored at 1 blow per second. A rate of 10 gives a blow every
                    // 0.1 s.
                    punchTimer = 1f / Mathf.Max(1f, Plugin.BarrageRate.Value);
                    Punch(w);
                }
            }
        }

        // Any stand without arms is handled as Tusk.
        if (!info.arms) TuskTick(w, info, firing, altHeld, altPressed, dt);

        // Alt presses go to the stand's ability by id. Ids not listed do nothing.
        if (altPressed)
            switch (info.id)
            {
                case "the_world": TimeStop.Toggle(); break;
                case "tusk_act3": case "tusk_act4": StandAbilities.ToggleWormhole(this, w, info); break;
                case "d4c": StandAbilities.ToggleLoveTrain(this); break;
                case "king_crimson": KingCrimson.ToggleErase(); break;
            }
    }

    // camera space -> world space: via the base game's viewmodel camera
    private Vector3 ViewToWorld(Vector3 p, Camera cam)
    {
        Camera wc = StaticInstance<GameManager>.Instance.EquipmentManager?.weaponCamera;
        if (wc == null) return p;
        Vector3 vp = wc.WorldToViewportPoint(p);
        return cam.ViewportToWorldPoint(new Vector3(vp.x, vp.y, Mathf.Max(vp.z, cam.nearClipPlane + 0.05f)));
    }

    // Held-visibility glue: the nail pieces render only while listed in the
    // player's held renderers, so find the player whose array carries the hand
    // mesh and keep our pieces appended to it.
    private Player HandsPlayer()
    {
        // The first player whose held renderers contain handMesh, or null. Nail pieces and flights
        // are attached to this player's array.
        GameManager g = StaticInstance<GameManager>.Instance;
        if (g == null || g.Players == null) return null;
        foreach (Player pl in g.Players)
            if (pl != null && pl.activeHoldableRenderers != null && Array.IndexOf(pl.activeHoldableRenderers, handMesh) >= 0)
                return pl;
        return null;
    }
    /// <summary>
    /// Appends the nail renderers to the hands player's held array. If the last nail is already
    /// listed, all of them are taken to be present and nothing is rebuilt.
    /// </summary>
    private void SyncHoldable()
    {
        if (nailRenderers.Count == 0) return;
        Player p = HandsPlayer();
        Renderer[] arr = p != null ? p.activeHoldableRenderers : null;
        if (arr == null || Array.IndexOf(arr, nailRenderers[nailRenderers.Count - 1]) >= 0) return;
        var list = new List<Renderer>();
        // The rebuild keeps existing entries in order, drops nulls and earlier copies of our
        // nails, then appends every nail once.
        foreach (Renderer x in arr) if (x != null && !nailRenderers.Contains(x)) list.Add(x);
        list.AddRange(nailRenderers);
        p.activeHoldableRenderers = list.ToArray();
    }
    /// <summary>
    /// Removes our nail renderers from every player's array. An array is only reassigned when
    /// something was actually removed. The list is emptied afterwards.
    /// </summary>
    private void UnsyncHoldable()
    {
        if (nailRenderers.Count == 0) return;
        GameManager g = StaticInstance<GameManager>.Instance;
        if (g != null && g.Players != null)
            foreach (Player p in g.Players)
            {
                Renderer[] arr = p != null ? p.activeHoldableRenderers : null;
                if (arr == null) continue;
                var list = new List<Renderer>();
                foreach (Renderer x in arr) if (x != null && !nailRenderers.Contains(x)) list.Add(x);
                if (list.Count != arr.Length) p.activeHoldableRenderers = list.ToArray();
            }
        nailRenderers.Clear();
    }

    // Drops one piece from our list and from every player's held renderers.
    public void RemoveFromHoldable(Renderer r)
    {
        // ReferenceEquals tests the plain C# reference, not Unity's destroyed-object equality, so
        // a renderer that is already destroyed but still referenced is still removed.
        if (ReferenceEquals(r, null)) return;
        nailRenderers.Remove(r);
        GameManager g = StaticInstance<GameManager>.Instance;
        if (g == null || g.Players == null) return;
        foreach (Player p in g.Players)
        {
            Renderer[] arr = p != null ? p.activeHoldableRenderers : null;
            if (arr == null || Array.IndexOf(arr, r) < 0) continue;
            var list = new List<Renderer>(arr);
            list.Remove(r);
            p.activeHoldableRenderers = list.ToArray();
        }
    }

    // A flat nail piece on the hand's layer: a round disc, or a plate with a
    // fingernail silhouette.
    private static Mesh discMesh, plateMesh;
    /// <summary>
    /// Meshes are static and built once. Materials are per runner and rebuilt whenever any is
    /// missing. Each piece takes handMesh's layer and rendering layer mask so the same camera draws
    /// it, which means handMesh must be set before this is called.
    /// </summary>
    private GameObject NailPiece(bool plate)
    {
        // With a uScale of 0.125 and a radius of 0.35, the disc's u coordinates run from 0.01875
        // to 0.10625, so the disc maps only that narrow strip of its texture. The plate uses the
        // full width.
        if (discMesh == null) { discMesh = FlatMesh(DiscOutline(20), 0.125f); plateMesh = FlatMesh(NailOutline(24), 1f); }
        if (discMat == null || plateMat == null)
            { discMat = HandLook(Assets.LoadTexture("fx_nail.png")); plateMat = HandLook(Assets.LoadTexture("fx_fingernail.png")); blurMat = HandLook(Assets.LoadTexture("fx_nail_blur.png")); }
        GameObject go = new GameObject(plate ? "SBR_Fingernail" : "SBR_NailSpin") { layer = handMesh.gameObject.layer };
        go.AddComponent<MeshFilter>().sharedMesh = plate ? plateMesh : discMesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = plate ? plateMat : discMat;
        r.renderingLayerMask = handMesh.renderingLayerMask;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        nailRenderers.Add(r);
        return go;
    }

    // Nail materials: the hand's own material carrying the nail texture,
    // point-filtered and clamped.
    private Material discMat, plateMat, blurMat;
    /// <summary>
    /// Copies the hand's material and sets the texture on whichever of _MainTex or _BaseMap it has.
    /// The texture's filter and wrap modes are changed on the texture itself.
    /// </summary>
    private Material HandLook(Texture2D tex)
    {
        tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        Material m = new Material(handMesh.sharedMaterial);
        foreach (string p in new[] { "_MainTex", "_BaseMap" }) if (m.HasProperty(p)) m.SetTexture(p, tex);
        return m;
    }

    /// <summary>
    /// n points on a circle of radius 0.35, counter-clockwise from +x. With n = 20 they are 18°
    /// apart.
    /// </summary>
    private static Vector2[] DiscOutline(int n)
    {
        var o = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            o[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.35f;
        }
        return o;
    }

    // Fingernail outline: a squircle, narrow side-on and rounder toward the
    // free edge than toward the cuticle.
    private static Vector2[] NailOutline(int n)
    {
        var o = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            // The exponent on the vertical term depends on the half. Above, 2 / 2.2 ≈ 0.91. Below,
            // 2 / 4 = 0.5, which pushes the lower half's points outward and makes it boxier.
            float p = s > 0f ? 2.2f : 4f;
            float fx = Mathf.Sign(c) * Mathf.Pow(Mathf.Abs(c), 2f / 3f) * 0.6f;
            float fy = Mathf.Sign(s) * Mathf.Pow(Mathf.Abs(s), 2f / p) * 0.74f;
            // At angle 0 this gives (0.3, 0), and at 90° and 270° it gives (0, ±0.37). The plate
            // is about 0.6 wide and 0.74 tall.
            o[i] = new Vector2(fx, fy) * 0.5f;
        }
        return o;
    }

    /// <summary>
    /// Builds a double-sided flat fan: two copies of a centre vertex plus the outline, the second
    /// wound the other way, so both sides draw with their own normals. n outline points give 2(n +
    /// 1) vertices and 2n triangles. Outlines within ±0.5 keep v within 0 to 1.
    /// </summary>
    private static Mesh FlatMesh(Vector2[] outline, float uScale)
    {
        int n = outline.Length;
        var vs = new Vector3[(n + 1) * 2];
        var uvs = new Vector2[vs.Length];
        var tris = new int[n * 6];
        for (int face = 0; face < 2; face++)
        {
            int baseV = face * (n + 1);
            vs[baseV] = Vector3.zero;
            uvs[baseV] = new Vector2(0.5f * uScale, 0.5f);
            for (int i = 0; i < n; i++)
            {
                vs[baseV + 1 + i] = outline[i];
                uvs[baseV + 1 + i] = new Vector2((outline[i].x + 0.5f) * uScale, outline[i].y + 0.5f);
                // j wraps the last outline point back to the first to close the fan.
                int j = (i + 1) % n;
                // Start of this triangle's three indices. Face 1's triangles begin at n * 3.
                int t = (face * n + i) * 3;
                if (face == 0) { tris[t] = baseV; tris[t + 1] = baseV + 1 + j; tris[t + 2] = baseV + 1 + i; }
                else { tris[t] = baseV; tris[t + 1] = baseV + 1 + i; tris[t + 2] = baseV + 1 + j; }
            }
        }
        var m = new Mesh { vertices = vs, uv = uvs, triangles = tris };
        // The faces share no vertices, so each gets its own normals facing away from the other.
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    // The nail that left most recently; it starts regrowing once another finger fires
    private int lastNail = -1;
    // ============ Tusk: fingernail shots =======================================

    // Per finger: when its nail left and when it began regrowing (-1 = never)
    private readonly float[] nailFired = Enumerable.Repeat(-1f, 10).ToArray();
    /// <summary>
    /// Paired with nailFired. A value of -1 means the nail is not regrowing yet.
    /// </summary>
    private readonly float[] nailRegrow = Enumerable.Repeat(-1f, 10).ToArray();
    /// <summary>
    /// Queued by ShootNail during Update and drawn by LateUpdate once the hands are posed, then
    /// cleared. A null end means the flight traces its own ray. A value is the end the homing trace
    /// found.
    /// </summary>
    private readonly List<(int side, int finger, Vector3? end)> pendingNails = new List<(int side, int finger, Vector3? end)>();
    private float nailTimer;
    /// <summary>
    /// Separate countdown for Act 2's homing nails, so they keep their own pace beside the plain
    /// shots.
    /// </summary>
    private float homingTimer;
    private bool sawing;
    /// <summary>
    /// 0 to 1 blend toward the saw pose. It drives the hand tilt, the nail offset and the disc
    /// material.
    /// </summary>
    private float sawBlend;
    private float sawTick;
    /// <summary>
    /// Camera displacement divided by the frame time, measured in LateUpdate. It is zero on the
    /// first frame that has a camera.
    /// </summary>
    private Vector3 camVelocity;
    private Vector3 lastCamPos;
    private bool hadCam;
    /// <summary>
    /// Set to the on-screen fingertip only while FireGameNail runs for a plain nail, null
    /// otherwise. ShotTarget is likewise set only inside FireGameNail.
    /// </summary>
    public static Vector3? ShotFrom;
    public static Vector3? ShotTarget;
    // A leaving nail shrinks away fast, then grows back with a slight overshoot;
    // it regrows anyway if no other finger fires for a while.
    private const float LeaveTime = 0.06f;
    /// <summary>
    /// With these values a nail is gone 0.06 s after firing. Regrowth takes 0.22 s, and it starts
    /// after at most 0.5 s even without another shot.
    /// </summary>
    private const float RegrowTime = 0.22f;
    private const float RegrowAnyway = 0.5f;

    /// <summary>
    /// Firing a different finger starts the previous nail's regrowth. Firing the same finger again
    /// restarts its leave instead.
    /// </summary>
    private void NailLeaves(int side, int finger)
    {
        int i = side * 5 + finger;
        if (lastNail >= 0 && lastNail != i && nailRegrow[lastNail] < 0f)
            nailRegrow[lastNail] = Time.time;
        nailFired[i] = Time.time;
        nailRegrow[i] = -1f;
        lastNail = i;
    }

    // 0..1 size of a finger's nail
    private float NailGrown(int i)
    {
        // A nail that never fired, or has finished regrowing, is full size. For example, 0.03 s
        // after firing gone = 0.5 and the size is 0.75. Past 0.06 s the size is 0 until regrowth
        // starts.
        if (nailFired[i] < 0f) return 1f;
        if (nailRegrow[i] < 0f && Time.time - nailFired[i] > RegrowAnyway)
            nailRegrow[i] = Time.time;
        float gone = Mathf.Clamp01((Time.time - nailFired[i]) / LeaveTime);
        float left = 1f - gone * gone;
        if (nailRegrow[i] < 0f) return left;
        float g = (Time.time - nailRegrow[i]) / RegrowTime;
        // Once regrowth is complete, both times are reset to -1 so the nail counts as never fired.
        if (g >= 1f) { nailFired[i] = nailRegrow[i] = -1f; return 1f; }
        // Equals 0 at g = 0 and 1 at g = 1. At g = 0.5 it is 1 - 0.3377 + 0.4254 ≈ 1.088, which
        // gives the overshoot. Max keeps the size from dipping below what is left of the leave.
        float back = 1f + 2.70158f * Mathf.Pow(g - 1f, 3f) + 1.70158f * Mathf.Pow(g - 1f, 2f);   // ease-out with overshoot
        return Mathf.Max(left, back);
    }

    /// <summary>
    /// Plain shots, homing shots and the saw each keep their own timer or flag. Their timing comes
    /// from TuskStats.Rate for the current act.
    /// </summary>
    private void TuskTick(Weapon w, Stands.Info info, bool firing, bool altHeld, bool altPressed, float dt)
    {
        nailTimer -= dt;
        if (firing && nailTimer <= 0f)
        {
            // A rate of 8 gives 0.125 s between shots.
            nailTimer = 1f / TuskStats.Rate(info.id);
            ShootNail(w, info, false);
        }
        homingTimer -= dt;
        // Only Act 2 fires homing nails, and only while alt is held.
        if (altHeld && info.id == "tusk_act2" && homingTimer <= 0f)
        {
            homingTimer = 1f / TuskStats.Rate(info.id);
            ShootNail(w, info, true);
        }
        // Act 1's alt: the nails spin up into buzz saws
        sawing = info.id == "tusk_act1" && altHeld;
        // Moves 6 units per second, so a full switch into or out of the saw takes about 0.17 s.
        sawBlend = Mathf.MoveTowards(sawBlend, sawing ? 1f : 0f, dt * 6f);
        if (sawing) BuzzSaws(w, dt);
    }

    /// <summary>
    /// Saws strike ten times a second. Units in a 1.1 m sphere centred 1.3 m ahead of the camera
    /// are hit once each per tick, pushed forward and sparked. Webs in the sphere are cut too.
    /// </summary>
    private void BuzzSaws(Weapon w, float dt)
    {
        sawTick -= dt;
        if (sawTick > 0f) return;
        sawTick = 0.1f;
        Camera cam = Cam;
        if (cam == null) return;
        int n = Physics.OverlapSphereNonAlloc(cam.transform.position + cam.transform.forward * 1.3f, 1.1f, overlap, ~0, QueryTriggerInteraction.Collide);
        hitThisPunch.Clear();
        for (int j = 0; j < n; j++)
        {
            Hitmesh mesh = HitmeshOf(overlap[j]);
            Unit v = mesh != null ? mesh.owner : null;
            if (!HitFeel.CanHit(v) || !hitThisPunch.Add(v)) continue;
            Vector3 c = overlap[j].ClosestPoint(cam.transform.position);
            HitFeel.Strike(mesh, Plugin.SawDamage.Value, DamageTypes.Piercing, w, c, true);
            HitFeel.Push(v, cam.transform.forward, 90f, 50f);
            Fx.Sparks(c + (cam.transform.position - c).normalized * 0.2f, 3, 3f);
        }
        HitFeel.CutWebs(overlap, n);
    }

    // A fingertip as seen through the viewmodel camera, placed in the world
    private Vector3 TipOnScreen(int side, int finger, Camera cam)
    {
        // Uses the same mapping as ViewToWorld. The fingertip drawn by the viewmodel camera
        // becomes the world point at the same screen spot, just past the near plane.
        Vector3 tip = pose.FingerTip(side, finger);
        Camera wc = StaticInstance<GameManager>.Instance.EquipmentManager?.weaponCamera;
        if (wc == null) return tip;
        Vector3 vp = wc.WorldToViewportPoint(tip);
        return cam.ViewportToWorldPoint(new Vector3(vp.x, vp.y, Mathf.Max(vp.z, cam.nearClipPlane + 0.05f)));
    }

    /// <summary>
    /// Runs after animation, so everything set here overrides the animated pose. Held renderers are
    /// purged first, then hands and nails are posed, queued nails are flown, and arm swings are
    /// played last.
    /// </summary>
    private void LateUpdate()
    {
        // Destroyed renderers are removed from the held arrays before anything else touches them.
        PurgeHoldable();
        try { StandAbilities.LowCamera(); }
        catch (Exception e) { Plugin.Log.LogError("Wormhole camera: " + e); }

        // Tusk: pose the freehand hands as finger guns and keep a nail on each fingertip
        if (held != null && pose != null && !held.arms && Fx.Visible)
        {
            // Looked up once per stand. Until it is found, hands are posed but no nail pieces are
            // made.
            if (handMesh == null && heldWeapon != null)
                foreach (var smr in heldWeapon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (smr.sharedMaterial != null && smr.sharedMaterial.name.StartsWith("Hands")) { handMesh = smr; break; }
            // Falls back to the main camera when no viewmodel camera exists.
            Camera wc = StaticInstance<GameManager>.Instance.EquipmentManager?.weaponCamera ?? Cam;
            for (int side = 0; side < 2; side++)
            {
                // Act 1's second hand rests low. Its nails are first removed from the held arrays
                // and only then destroyed, so the arrays never hold them after destruction.
                if (side == 1 && held.id == "tusk_act1")
                {
                    // Act 1 fires from one hand: the other rests low, without nails
                    if (wc != null)
                        pose.ReachWrist(1, wc.transform.TransformPoint(new Vector3(-0.2f, -0.75f, 0.05f)), wc.transform);
                    for (int i = 5; i < 10; i++)
                    {
                        if (discs[i] != null) RemoveFromHoldable(discs[i].GetComponent<Renderer>());
                        if (plates[i] != null) RemoveFromHoldable(plates[i].GetComponent<Renderer>());
                        if (discs[i] != null) { Destroy(discs[i]); discs[i] = null; }
                        if (plates[i] != null) { Destroy(plates[i]); plates[i] = null; }
                    }
                    continue;
                }
                if (wc != null)
                {
                    // Side 0 sits at +TuskHandSide on the camera's local x axis, to the right, and
                    // side 1 is mirrored to the left.
                    float sgn = side == 0 ? 1f : -1f;
                    Vector3 wrist = wc.transform.TransformPoint(new Vector3(
                        sgn * Plugin.TuskHandSide.Value,
                        -Plugin.TuskHandDown.Value,
                        Plugin.TuskHandForward.Value));
                    pose.ReachWrist(side, wrist, wc.transform);
                    // The hand tilt eases from TuskHandTilt toward 90° as the saw blend rises.
                    pose.PointHand(side, wc.transform, Mathf.Lerp(Plugin.TuskHandTilt.Value, 90f, Mathf.SmoothStep(0f, 1f, sawBlend)));
                    pose.FingerGun(side, wc.transform.position + wc.transform.forward * Plugin.TuskAimDistance.Value);
                    pose.FingersAhead(side, wc.transform);
                }
                for (int f = 0; f < 5; f++)
                {
                    int idx = side * 5 + f;
                    if (handMesh == null) break;
                    if (f == 0 && held.id == "tusk_act1")
                    {
                        // Act 1 has no thumbnail
                        if (discs[idx] != null) { RemoveFromHoldable(discs[idx].GetComponent<Renderer>()); Destroy(discs[idx]); discs[idx] = null; }
                        if (plates[idx] != null) { RemoveFromHoldable(plates[idx].GetComponent<Renderer>()); Destroy(plates[idx]); plates[idx] = null; }
                        continue;
                    }
                    if (discs[idx] == null) discs[idx] = NailPiece(false);
                    if (plates[idx] == null) plates[idx] = NailPiece(true);
                    GameObject disc = discs[idx], plate = plates[idx];
                    // While sawing, every nail is a fixed saw size. Otherwise it is the disc size
                    // scaled by how far it has grown back.
                    float size = sawing ? Plugin.SawSize.Value : Plugin.NailDiscSize.Value * NailGrown(idx);
                    // 900°/s is 2.5 turns a second; the saw spins at 2600°/s.
                    nailRoll[idx] += (sawing ? 2600f : 900f) * Time.deltaTime;
                    // Nails shrunk to nothing are hidden. The plate is also hidden while sawing,
                    // leaving only the spinning disc.
                    disc.SetActive(size > 0.0001f);
                    plate.SetActive(size > 0.0001f && !sawing);
                    Vector3 along = pose.TipDir(side, f);
                    // Points out of the back of the hand, kept perpendicular to the finger.
                    Vector3 up = Vector3.ProjectOnPlane(-pose.PalmNormal(side), along).normalized;
                    if (f == 0)
                    {
                        // the thumbnail mostly faces away from the index finger
                        Vector3 away = Vector3.ProjectOnPlane(pose.FingerTip(side, 0) - pose.FingerTip(side, 1), along);
                        // The slerp weight of 0.25 leaves the thumbnail three quarters turned away
                        // from the index fingertip.
                        if (away.sqrMagnitude > 1e-10f) up = Vector3.Slerp(away.normalized, up, 0.25f).normalized;
                    }
                    Vector3 tip = pose.FingerTip(side, f);
                    Vector3 toCam = wc != null ? (wc.transform.position - tip).normalized : up;
                    // NailFaceYou blends the nail from lying on the finger (0) to facing the
                    // camera (1).
                    Vector3 face = Vector3.Slerp(up, toCam, Plugin.NailFaceYou.Value);
                    float unit = Plugin.NailDiscSize.Value;
                    // At full saw blend the offset becomes -0.45 units, which moves the disc past
                    // the fingertip instead of behind it.
                    float back = Mathf.Lerp(Plugin.NailBack.Value, -0.45f, Mathf.SmoothStep(0f, 1f, sawBlend));
                    Vector3 at = tip - along * unit * back + up * unit * Plugin.NailUp.Value;
                    MeshRenderer dr = disc.GetComponent<MeshRenderer>();
                    Material look = sawing && blurMat != null ? blurMat : discMat;
                    if (dr.sharedMaterial != look) dr.sharedMaterial = look;
                    // LookRotation is undefined when face and along are parallel, so the previous
                    // rotation is kept in that case.
                    Quaternion rot = Vector3.Cross(face, along).sqrMagnitude > 1e-6f ? Quaternion.LookRotation(face, along) : disc.transform.rotation;
                    // The disc sits 0.05 units out along face and the plate 0.12, so the plate
                    // draws in front. Both share the same roll.
                    disc.transform.SetPositionAndRotation(at + face * unit * 0.05f, rot * Quaternion.Euler(0f, 0f, nailRoll[idx]));
                    disc.transform.localScale = Vector3.one * size * 1.4f;
                    plate.transform.SetPositionAndRotation(at + face * unit * 0.12f, rot * Quaternion.Euler(0f, 0f, nailRoll[idx]));
                    plate.transform.localScale = Vector3.one * size * 0.8f;
                    // Runs for every finger, but after the first call it returns early once the
                    // last nail is found in the array.
                    SyncHoldable();
                }
            }
        }
        else ClearDiscs();

        // Nails fired this frame fly once the hands are posed
        Camera cam = Cam;
        if (cam != null)
        {
            // Flooring the frame time prevents a divide by zero on a zero-length frame.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);
            camVelocity = hadCam ? (cam.transform.position - lastCamPos) / dt : Vector3.zero;
            lastCamPos = cam.transform.position;
            hadCam = true;
            if (pose != null)
                foreach (var nail in pendingNails)
                    FlyingNail(nail.side, nail.finger, cam, nail.end);
        }
        // Cleared even without a camera or pose, so a nail queued then is never drawn later.
        pendingNails.Clear();

        if (HandCam.Requested && held != null && pose != null && !held.arms && handMesh != null)
            HandCam.CaptureHands(pose, handMesh.gameObject.layer, Cam);

        // Arm stands: guarded stance, then each punch's thrust
        if (held == null || pose == null || !held.arms) return;
        Camera main = Cam;
        if (main == null) return;
        Camera c = StaticInstance<GameManager>.Instance.EquipmentManager?.weaponCamera ?? main;
        for (int side = 0; side < 2; side++)
        {
            float sgn = side == 0 ? 1f : -1f;
            // Every frame starts from the guarded stance. Active swings then move the wrist away
            // from it.
            pose.ReachWrist(side, c.transform.TransformPoint(new Vector3(
                sgn * Plugin.StandHandSide.Value,
                -Plugin.StandHandDown.Value,
                Plugin.StandHandForward.Value)), c.transform);
        }
        for (int side = 0; side < 2; side++)
        {
            if (punchT[side] < 0f) continue;
            punchT[side] += Time.deltaTime;
            if (held.id == "king_crimson")
            {
                float len = kcGut[side] ? Plugin.KCGutLength.Value : Plugin.KCChopLength.Value;
                if (punchT[side] > len) punchT[side] = -1f;
                else KCSwing(c.transform, side, punchT[side] / len, kcGut[side]);
                continue;
            }
            // each punch spans two barrage beats
            float cyc = 2f / Mathf.Max(1f, Plugin.BarrageRate.Value);
            if (punchT[side] > cyc) { punchT[side] = -1f; continue; }
            float u = punchT[side] / cyc;
            // wind up, snap forward, then recover to the guarded stance
            float e = u < 0.35f ? 1f - Mathf.Pow(1f - u / 0.35f, 3f)
                                : 1f - Mathf.SmoothStep(0f, 1f, (u - 0.35f) / 0.65f);
            pose.ShiftShoulder(side, c.transform.forward * Plugin.PunchLunge.Value * e);
            pose.Thrust(c.transform, side, e);
        }
    }

    // King Crimson's chop: a hand cuts forward from the guarded chest stance;
    // a gut punch instead drives up and is held before the long return.
    private readonly bool[] kcGut = new bool[2];
    /// <summary>
    /// Keys hold a wrist position, a finger direction and a palm normal in the viewmodel camera's
    /// local space, at times from 0 to 1. The gut punch has 6 keys and 5 segments, and the chop has
    /// 5 keys and 4. Each ease array has one mode per segment.
    /// </summary>
    private void KCSwing(Transform c, int side, float u, bool gut)
    {
        float sgn = side == 0 ? 1f : -1f;
        var br = new Vector3(sgn * Plugin.StandHandSide.Value,
                -Plugin.StandHandDown.Value, Plugin.StandHandForward.Value);
        var bAlong = new Vector3(-sgn * 0.1f, 0.25f, 1f);
        var bPalm = new Vector3(-sgn, 0f, 0f);
        var keys = gut
            ? new[]
              { new Key(0f, br, bAlong, bPalm),
                new Key(0.22f, new Vector3(sgn * 0.15f, -0.32f, 0.08f),
                        new Vector3(0f, 0.25f, 1f), new Vector3(-sgn * 0.6f, 0.6f, 0f)),
                new Key(0.40f, new Vector3(sgn * 0.04f, -0.10f, 0.74f),
                        new Vector3(-sgn * 0.05f, 0.65f, 1f), new Vector3(-sgn * 0.3f, 1.0f, -0.45f)),
                new Key(0.60f, new Vector3(sgn * 0.02f, 0.02f, 0.80f),
                        new Vector3(-sgn * 0.05f, 0.85f, 1f), new Vector3(-sgn * 0.3f, 1.0f, -0.6f)),
                new Key(0.78f, new Vector3(sgn * 0.02f, 0.03f, 0.78f),
                        new Vector3(-sgn * 0.05f, 0.85f, 1f), new Vector3(-sgn * 0.3f, 1.0f, -0.6f)),
                new Key(1f, br, bAlong, bPalm) }   // held, then a long wind-down
            : new[]
              { new Key(0f, br, bAlong, bPalm),
                new Key(0.30f, new Vector3(sgn * 0.25f, 0.03f, 0.27f),
                        new Vector3(sgn * 0.3f, 1f, 0.35f), new Vector3(-sgn, 0f, 0.25f)),
                new Key(0.55f, new Vector3(-sgn * 0.06f, -0.25f, 0.5f),
                        new Vector3(-sgn * 0.6f, -0.45f, 0.8f), new Vector3(-sgn * 0.7f, 0.5f, 0f)),
                new Key(0.72f, new Vector3(-sgn * 0.07f, -0.26f, 0.48f),
                        new Vector3(-sgn * 0.6f, -0.45f, 0.8f), new Vector3(-sgn * 0.7f, 0.5f, 0f)),
                new Key(1f, br, bAlong, bPalm) };
        // Mode 0 is smoothstep, mode 1 is a cubic ease-in that lingers at the start, and mode 2 is
        // a quadratic ease-out.
        int[] ease = gut ? new[] { 2, 1, 2, 0, 0 } : new[] { 0, 1, 0, 2 };
        int i = 0;
        while (i < keys.Length - 2 && u > keys[i + 1].t) i++;
        Key a = keys[i], b = keys[i + 1];
        float m = Mathf.InverseLerp(a.t, b.t, u);
        int mode = i < ease.Length ? ease[i] : 0;
        float m2 = mode == 2 ? 1f - (1f - m) * (1f - m)     // lash: fast then a long tail
                 : mode == 1 ? m * m * m                    // held
                 : Mathf.SmoothStep(0f, 1f, m);
        Vector3 p = Vector3.Lerp(a.p, b.p, m2);
        Vector3 along = Vector3.Slerp(a.along.normalized, b.along.normalized, m2);
        Vector3 palm = Vector3.Slerp(a.palm.normalized, b.palm.normalized, m2);
        // A gut punch carries the shoulder with it
        if (gut)
        {
            // Zero before u = 0.3, rising to 1 at 0.55, then falling back to 0 at u = 1.
            float sh = u < 0.3f ? 0f : u < 0.55f
                ? Mathf.SmoothStep(0f, 1f, (u - 0.3f) / 0.25f) : Mathf.SmoothStep(1f, 0f, (u - 0.55f) / 0.45f);
            // At its peak the shoulder moves 0.14 forward and 0.03 up along the camera's axes.
            pose.ShiftShoulder(side, (c.forward * 0.14f + c.up * 0.03f) * sh);
        }
        pose.ReachWrist(side, c.TransformPoint(p), c);
        pose.HandPose(side, c.TransformDirection(along).normalized, c.TransformDirection(palm).normalized);
        pose.StraightFingers(side);
    }

    /// <summary>
    /// Strips the nails from the held arrays before destroying them. handMesh is cleared so the
    /// next Tusk looks it up afresh.
    /// </summary>
    private void ClearDiscs()
    {
        UnsyncHoldable();
        for (int i = 0; i < discs.Length; i++)
        {
            if (discs[i] != null) { Destroy(discs[i]); discs[i] = null; }
            if (plates[i] != null) { Destroy(plates[i]); plates[i] = null; }
        }
        handMesh = null;
    }

    /// <summary>
    /// The sound plays even when the shot is dropped for lack of a camera or pose. The firing
    /// finger is chosen only after those checks.
    /// </summary>
    public void ShootNail(Weapon w, Stands.Info info, bool homing)
    {
        Fx.Sound("nail_shot_" + info.id, 0.45f, "nail_shot");
        Camera cam = Cam;
        if (cam == null || pose == null) return;
        int side = nailHand & 1;
        int finger = FireOrder[(nailHand >> 1) % 5];
        nailHand = (nailHand + 1) % 10;
        // Act 1 always fires from side 0, cycling through the index to little fingers.
        if (info.id == "tusk_act1") { side = 0; finger = FireOrder[act1Nail++ % 4]; }

        if (!homing)
        {
            // A plain nail is a real game round, fired from the fingertip as
            // seen on screen; its damage and impacts are the base game's.
            Vector3 muzzle = TipOnScreen(side, finger, cam);
            HitFeel.CutWebsAlong(new Ray(cam.transform.position, cam.transform.forward), 60f);   // webs along the shot
            ShotFrom = muzzle;
            FireGameNail(w, info);
            ShotFrom = null;
            NailLeaves(side, finger);
            // A null end lets FlyingNail trace its own 60 m ray.
            pendingNails.Add((side, finger, null));
            return;
        }

        // Homing nail: trace the aim ourselves. A living target takes the hit;
        // a solid wall gets a hole that goes hunting.
        TipOnScreen(side, finger, cam);
        // The homing trace reaches 80 m, and far stays at the ray's end if nothing qualifies.
        Ray ray = new Ray(cam.transform.position, cam.transform.forward);
        Vector3 far = ray.origin + ray.direction * 80f;
        Unit target = null; Hitmesh targetMesh = null;
        Vector3 normal = Vector3.up;

        bool wall = false;
        RaycastHit[] hits = Physics.RaycastAll(ray, 80f, ~0, QueryTriggerInteraction.Collide);
        // RaycastAll returns hits in no set order, so they are sorted nearest first.
        Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
        foreach (var h in hits)
        {
            Hitmesh hm = HitmeshOf(h.collider);
            Unit u = hm != null ? hm.owner : h.collider.GetComponentInParent<Unit>();
            if (u != null && u.isPlayer) continue;
            if (h.collider.transform.IsChildOf(cam.transform)) continue;
            if (heldWeapon != null && h.collider.transform.IsChildOf(heldWeapon.transform)) continue;  // own viewmodel
            // The first living, vulnerable unit ends the search as the target. Otherwise the first
            // non-trigger collider whose name lacks "Invisible" is taken as a wall. Triggers and
            // invisible colliders are passed over.
            if (u != null && u.IsAlive && !u.isInvulnerable)
            {
                target = u;
                targetMesh = hm != null ? hm : u.GetComponentInChildren<Hitmesh>();
                far = h.point;
                break;
            }
            if (!h.collider.isTrigger && !h.collider.name.Contains("Invisible"))
            {
                far = h.point; normal = h.normal; wall = true;
                break;
            }
        }

        // The nail leaves and flies even when the ray hit nothing.
        NailLeaves(side, finger);
        pendingNails.Add((side, finger, far));
        if (target != null && targetMesh != null)
        {
            // Damage is the act's damage times 1.5, since plain shots returned earlier.
            HitFeel.Strike(targetMesh, TuskStats.Damage(info.id) * (homing ? 1.5f : 1f),
                DamageTypes.Piercing, w, far, caliber: TuskStats.Caliber(info.id));
            // A part that breaks off when hit is severed directly. Otherwise the unit's part
            // nearest the impact is chunked.
            if (targetMesh.disableOnHit) targetMesh.HandleDisableOnHit(far);
            else ChunkNearest(target, far);
            Fx.BurstAt(far + (cam.transform.position - far).normalized * 0.25f, 0.3f);
        }
        else if (wall)
        {
            FxSprite hole = Fx.Spawn("fx_hole", far + normal * 0.01f, 0.12f, 1f, homing ? 0f : 5f);
            hole.billboard = false; hole.transform.rotation = Quaternion.LookRotation(-normal); hole.fade = false;
            // The coroutine moves the hole and destroys it.
            if (homing) StartCoroutine(HomingHole(w, info, far, normal, hole));
        }
    }

    // A nail's visible flight: from its fingertip to where the aim ray ends,
    // drawn in the viewmodel camera's space on the hands' layer, with a thin
    // tracer behind it.
    private void FlyingNail(int side, int finger, Camera cam,
        Vector3? endAt = null)
    {
        // Drawn only when the viewmodel camera exists and the pose has this hand.
        Camera wc = StaticInstance<GameManager>.Instance.EquipmentManager?.weaponCamera;
        if (wc == null || pose == null || !pose.Has(side)) return;
        Ray hit = new Ray(cam.transform.position, cam.transform.forward);
        Vector3 end = endAt ?? hit.origin + hit.direction * 60f;
        // When an end is given, the raycast length is 0 and bestD starts at 0, so the given end is
        // kept. Otherwise the nearest hit within 60 m that is not a player, the camera or the
        // viewmodel sets the end.
        float bestD = endAt.HasValue ? 0f : float.MaxValue;
        foreach (var h in Physics.RaycastAll(hit, endAt.HasValue ? 0f : 60f, ~0, QueryTriggerInteraction.Ignore))
        {
            Unit u = h.collider.GetComponentInParent<Unit>();
            if (u != null && u.isPlayer) continue;
            if (h.collider.transform.IsChildOf(cam.transform)) continue;
            if (heldWeapon != null && h.collider.transform.IsChildOf(heldWeapon.transform)) continue;
            if (h.distance < bestD) { bestD = h.distance; end = h.point; }
        }

        // The end point as seen on screen, kept within the viewmodel camera's
        // depth range so it isn't culled.
        Vector3 vp = cam.WorldToViewportPoint(end);
        // Depth is capped at 90% of the viewmodel camera's far plane.
        float travel = Mathf.Min(vp.z, wc.farClipPlane * 0.9f);
        Transform parent = wc.transform;
        // Both ends are stored in the viewmodel camera's local space, and the nail and tracer are
        // parented to it, so the flight moves with the view.
        Vector3 startLocal = parent.InverseTransformPoint(pose.FingerTip(side, finger));
        Vector3 endLocal = parent.InverseTransformPoint(
            wc.ViewportToWorldPoint(new Vector3(vp.x, vp.y, travel)));

        int layer = handMesh != null ? handMesh.gameObject.layer : 0;
        // Scales with distance and is clamped between 0.03 and 0.2. An 18 m shot gives 0.1.
        float dist = Mathf.Clamp(Vector3.Distance(cam.transform.position, end) / 180f, 0.03f, 0.2f);
        FxSprite body = Fx.Spawn("fx_nail", parent.TransformPoint(startLocal), Plugin.NailDiscSize.Value, 30f, 0f,
            Color.white, parent, handMesh);
        body.rollSpeed = 2200f;
        body.fade = false;
        LocalFlight flight = body.gameObject.AddComponent<LocalFlight>();
        flight.Init(startLocal, endLocal, dist);
        var trailGo = new GameObject("SBR_Tracer");
        trailGo.layer = layer;
        trailGo.transform.SetParent(parent, false);
        LineRenderer trail = trailGo.AddComponent<LineRenderer>();
        trail.useWorldSpace = false;
        trail.positionCount = 2;
        trail.SetPosition(0, startLocal);
        trail.SetPosition(1, endLocal);
        trail.startWidth = 0.012f;      // a thin trail, not a laser beam
        trail.endWidth = 0.004f;
        if (LineMat != null) trail.sharedMaterial = LineMat;
        trail.startColor = new Color(0.25f, 0.6f, 1f, 1f);
        trail.endColor = new Color(0.6f, 0.85f, 1f, 0.6f);
        trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        if (handMesh != null) trail.renderingLayerMask = handMesh.renderingLayerMask;
        flight.trail = trail;
        flight.runner = this;
        flight.pieces = new[] { body.GetComponent<Renderer>(), trail };
        flight.trailObject = trailGo;
        // Added to the held arrays so the nail and tracer render alongside the hands.
        foreach (var r in flight.pieces) AddToHoldable(r);   // visible ahead of the culling test
    }

    // some player piece destroyed mid-life (Despawn): drop those entries on
    // every player's array so the game's own rendering loop never sees a null
    private void PurgeHoldable()
    {
        // Unity's == treats destroyed objects as null, so this catches destroyed renderers as well
        // as empty slots. An array is only rebuilt when one is found.
        GameManager g = StaticInstance<GameManager>.Instance;
        if (g == null || g.Players == null) return;
        foreach (Player p in g.Players)
        {
            Renderer[] arr = p != null ? p.activeHoldableRenderers : null;
            if (arr == null) continue;
            bool dirty = false;
            foreach (Renderer x in arr) if (x == null) { dirty = true; break; }
            if (!dirty) continue;
            var list = new List<Renderer>();
            foreach (Renderer x in arr) if (x != null) list.Add(x);
            p.activeHoldableRenderers = list.ToArray();
        }
    }

    /// <summary>
    /// Adds to the hands player's array only, and skips duplicates. Without such a player nothing
    /// is added.
    /// </summary>
    public void AddToHoldable(Renderer r)
    {
        Player player = HandsPlayer();
        if (r == null || player == null || player.activeHoldableRenderers == null) return;
        if (Array.IndexOf(player.activeHoldableRenderers, r) >= 0) return;
        var list = new List<Renderer>(player.activeHoldableRenderers);
        list.Add(r);
        player.activeHoldableRenderers = list.ToArray();
    }

    // Tusk Act 2: the hole waits, then crawls along surfaces toward the
    // nearest living enemy and strikes it once close. It withers if it
    // stalls, loses its surface or target, or runs out of time.
    private IEnumerator HomingHole(Weapon w, Stands.Info info, Vector3 at, Vector3 normal, FxSprite hole)
    {
        // The hole sits still for 0.2 s before hunting.
        yield return new WaitForSeconds(0.2f);
        Unit target = null;
        // Picks the nearest living Npc within 30 m of the hole.
        float best = 30f;
        foreach (Npc npc in FindObjectsOfType<Npc>())
        {
            if (npc == null || !npc.IsAlive) continue;
            float d = Vector3.Distance(npc.transform.position, at);
            if (d < best) { best = d; target = npc; }
        }
        if (target == null)
        {
            // With no target in range, the hole is removed after 3 s.
            if (hole != null) Destroy(hole.gameObject, 3f);
            yield break;
        }

        Vector3 pos = at;
        float t = 0f, trail = 0f, stall = 0f, spin = 0f, lastGap = float.MaxValue;
        bool arrived = false;
        // The hunt lasts at most 5 s and ends early if the target dies or the hole is gone.
        while (target != null && target.IsAlive && t < 5f && hole != null)
        {
            float dt = Time.deltaTime;
            t += dt;
            Vector3 goal = target.transform.position + Vector3.up * 0.15f;
            Vector3 toGoal = Vector3.ProjectOnPlane(goal - pos, normal);     // slide along the surface
            float gap = toGoal.magnitude;
            // Arrives when the distance along the surface is under 0.5 m, or the straight-line
            // distance is under 0.9 m.
            if (gap < 0.5f) { arrived = true; break; }
            if ((goal - pos).magnitude < 0.9f) { arrived = true; break; }

            // Stall time resets whenever the gap beats its best by more than 1 cm, and builds up
            // otherwise. A quarter second without progress ends the hunt.
            stall = gap < lastGap - 0.01f ? 0f : stall + dt;
            lastGap = Mathf.Min(lastGap, gap);
            if (stall > 0.25f) break; // wedged: withered

            // Moves at 9 m/s along the surface and never steps past the goal.
            Vector3 delta = toGoal / gap * Mathf.Min(9f * dt, gap);
            Vector3 next = pos + delta;
            // A wall in the way: climb onto it. Otherwise stick to the surface
            // under the next step, or wither with none there
            if (Physics.Raycast(pos + normal * 0.04f, delta.normalized, out var hit,
                    delta.magnitude + 0.06f, ~0, QueryTriggerInteraction.Ignore)
                && hit.collider.GetComponentInParent<Unit>() == null)
            { pos = hit.point; normal = hit.normal; }
            else if (Physics.Raycast(next + normal * 0.25f, -normal, out hit, 0.5f,
                ~0, QueryTriggerInteraction.Ignore) && hit.collider.GetComponentInParent<Unit>() == null)
            { pos = hit.point; normal = hit.normal; }
            else break;
            spin += dt * 900f;
            hole.transform.position = pos + normal * 0.012f;
            hole.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0, 0, spin);

            trail -= dt;                                        // a trail of small holes
            // A trail mark every 0.035 s, roughly 28 a second.
            if (trail <= 0f)
            {
                trail = 0.035f;
                FxSprite th = Fx.Spawn("fx_hole", pos + normal * 0.008f, 0.07f, 1f, 0.35f,
                    new Color(1, 1, 1, 0.55f));
                th.billboard = false; th.transform.rotation = Quaternion.LookRotation(-normal);
            }
            yield return null;
        }

        // Only a hole that arrived, with the target still alive, ends in this strike; the others
        // wither.
        if (arrived && target != null && target.IsAlive && hole != null)
        {
            Vector3 center = target.transform.position + Vector3.up * 1.1f;
            Tracer(pos + normal * 0.05f, center, special: true);
            Hitmesh mesh = target.GetComponentInChildren<Hitmesh>();
            if (mesh != null)
                HitFeel.Strike(mesh, TuskStats.Damage(info.id) * 1.5f, DamageTypes.Piercing, w,
                    center, caliber: TuskStats.Caliber(info.id));
            ChunkNearest(target, center);
            Fx.BurstAt(center + (pos - center).normalized * 0.3f, 0.4f);
        }
        // Every hole still present here, whether it arrived or not, is removed after 0.4 s.
        if (hole != null) Destroy(hole.gameObject, 0.4f);
    }

    // Tusk Act3: a fan of nails ahead, hitting everything in a cone before you.
    private void NailCutter(Weapon w)
    {
        // Seven sprites fan out from -40° to 40° around the camera's up axis, in steps of about
        // 13.3°. Hits come from a 2 m sphere 1.8 m ahead, limited to colliders within 50° of the
        // view direction.
        Camera cam = Cam;
        if (cam == null) return;
        for (int i = 0; i < 7; i++)
        {
            Vector3 dir = Quaternion.AngleAxis(Mathf.Lerp(-40f, 40f, i / 6f), cam.transform.up) * cam.transform.forward;
            FxSprite n = Fx.Spawn("fx_nail", cam.transform.position + cam.transform.forward * 0.6f - cam.transform.up * 0.2f, 0.12f, 30f, 0.25f);
            n.velocity = dir * 14f;
            n.rollSpeed = 2000f;
        }
        int n2 = Physics.OverlapSphereNonAlloc(cam.transform.position + cam.transform.forward * 1.8f, 2f, overlap, ~0, QueryTriggerInteraction.Collide);
        hitThisPunch.Clear();
        for (int j = 0; j < n2; j++)
        {
            Hitmesh mesh = HitmeshOf(overlap[j]);
            Unit v = mesh != null ? mesh.owner : null;
            if (v == null || v.isPlayer || !v.IsAlive || v.isInvulnerable || !hitThisPunch.Add(v)) continue;
            Vector3 c = overlap[j].ClosestPoint(cam.transform.position);
            if (Vector3.Angle(cam.transform.forward, c - cam.transform.position) > 50f) continue;
            HitFeel.Strike(mesh, Plugin.NailCutter.Value, DamageTypes.Piercing, w, c);
            Fx.BurstAt(c, 0.35f);
        }
    }

    // Line material for tracers, created on first use
    private static Material lineMat;
    /// <summary>
    /// Stays null if the shader can't be found, and callers then leave the line on its default
    /// material.
    /// </summary>
    private static Material LineMat
    {
        get
        {
            if (lineMat == null)
            {
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null) lineMat = new Material(sh);
            }
            return lineMat;
        }
    }

    // A brief straight tracer line in world space.
    private void Tracer(Vector3 from, Vector3 to, bool special)
    {
        // Lives for 0.08 s.
        var go = new GameObject("SBR_Tracer");
        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.SetPosition(0, from); lr.SetPosition(1, to);
        lr.startWidth = special ? 0.05f : 0.03f;
        lr.endWidth = 0.015f;
        if (LineMat != null) lr.sharedMaterial = LineMat;
        lr.startColor = new Color(0.25f, 0.6f, 1f, 1f);
        lr.endColor = new Color(0.6f, 0.85f, 1f, 0.6f);
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Destroy(go, 0.08f);
    }

    /// <summary>
    /// Starting far in the past makes the first punch count as coming after a pause.
    /// </summary>
    private float lastPunchAt = -9f;

    // Breakables caught in the blow take impact damage, once each per blow.
    private static readonly HashSet<Breakable> brokeThisPunch = new HashSet<Breakable>();
    /// <summary>
    /// Each Breakable takes damage once per call, however many of its colliders overlap. A melee
    /// damage source from the weapon is retyped as Impact and applied at the point closest to from.
    /// </summary>
    public static void BreakWalls(Weapon w, Collider[] overlap, int n, float damage, Vector3 from)
    {
        brokeThisPunch.Clear();
        for (int j = 0; j < n; j++)
        {
            var b = overlap[j] != null ? overlap[j].GetComponentInParent<Breakable>() : null;
            if (b == null || !b.IsAlive || !brokeThisPunch.Add(b)) continue;
            var dmg = DamageSourceData.FromMeleeHit(w);
            dmg.damageType = DamageTypes.Impact;
            Vector3 c = overlap[j].ClosestPoint(from);
            b.ReceiveDamage(damage, dmg, Hitmesh.Data.Default, c);
        }
    }

    /// <summary>
    /// Plays the sound, starts the side's swing for LateUpdate, spawns afterimage fists, then
    /// strikes the units in a sphere ahead. Breakables, body parts and webs in the same query are
    /// handled after the units.
    /// </summary>
    private void Punch(Weapon w)
    {
        // The stand's barrage sound keeps looping while blows keep coming;
        // without one, single punch sounds
        string snd = held != null ? "barrage_" + held.id : null;
        // The barrage clip restarts when the previous one has ended or more than 0.4 s passed
        // since the last blow. The value Fx.Sound returns is added to the current time to get the
        // new end. Stands without a barrage clip use one of three single punch sounds.
        if (snd != null && Fx.Clip(snd) != null)
        {
            if (Time.time >= barrageSoundUntil || Time.time - lastPunchAt > 0.4f)
                barrageSoundUntil = Time.time + Fx.Sound(snd, 0.6f);
        }
        else Fx.Sound("punch_" + UnityEngine.Random.Range(0, 3), 0.4f);
        lastPunchAt = Time.time;
        int side = punchSide;
        punchSide = 1 - punchSide;
        punchT[side] = 0f;  // held-pose animation (thrust + shoulders + elbow) in LateUpdate
        Camera cam = Cam;
        if (cam == null) return;

        // Only the Hand pieces are cloned, not the lower arms.
        var hands = fists.FindAll(f => f != null && f.name.Contains("Hand"));
        for (int i = 0; i < Plugin.BarrageGhosts.Value && hands.Count > 0; i++)
        {
            var fist = hands[UnityEngine.Random.Range(0, hands.Count)];
            // The clone is turned so the fist's up axis points down the camera's view.
            var go = Instantiate(fist.gameObject, fist.position,
                Quaternion.FromToRotation(fist.up, cam.transform.forward) * fist.rotation);
            // The clone's own copy of StandHandRoller is removed.
            if (go.TryGetComponent<StandHandRoller>(out var mine)) DestroyImmediate(mine);
            // The clone has no parent, so the original's world scale becomes its local scale.
            go.transform.localScale = fist.lossyScale;
            go.layer = fist.gameObject.layer;
            Vector3 drift = cam.transform.forward * UnityEngine.Random.Range(0.12f, 0.32f)
                + cam.transform.right * UnityEngine.Random.Range(-0.2f, 0.2f)
                + cam.transform.up * UnityEngine.Random.Range(-0.08f, 0.14f);
            var after = go.AddComponent<Afterimage>();
            after.runner = this;
            after.pieces = go.GetComponentsInChildren<Renderer>();
            foreach (var r in after.pieces) AddToHoldable(r);   // visible ahead of the culling test
            after.Init(drift, cam.transform.forward * 4f, 0.12f);
        }

        // Real hits, pure geometry: a sphere ahead of the chest
        Vector3 center = cam.transform.position + cam.transform.forward * 1.8f;
        // Units in a 1.5 m sphere centred 1.8 m ahead of the camera take the barrage damage and a
        // push.
        int n = Physics.OverlapSphereNonAlloc(center, 1.5f, overlap, ~0, QueryTriggerInteraction.Collide);
        hitThisPunch.Clear();
        for (int j = 0; j < n; j++)
        {
            Hitmesh mesh = HitmeshOf(overlap[j]);
            Unit v = mesh != null ? mesh.owner : null;
            if (!HitFeel.CanHit(v) || !hitThisPunch.Add(v)) continue;
            Vector3 c = overlap[j].ClosestPoint(cam.transform.position);
            HitFeel.Strike(mesh, Plugin.BarrageDamage.Value, DamageTypes.Piercing, w, c);
            HitFeel.Push(v, cam.transform.forward, 220f, 120f);
            if (hitFxTimer <= 0f)
            {
                hitFxTimer = 0.12f;
                Fx.BurstAt(c + (cam.transform.position - c).normalized * 0.3f, 0.35f);
            }
        }
        // hit bursts are throttled across blows
        hitFxTimer -= 1f / Mathf.Max(1f, Plugin.BarrageRate.Value);
        // damaged walls shatter, debris and all
        BreakWalls(w, overlap, n, Plugin.BarrageDamage.Value, cam.transform.position);
        // Hit body parts shear off
        ChunkOff(overlap, n, center);
        // Every blow cuts through spiderwebs
        HitFeel.CutWebs(overlap, n);
    }

    /// <summary>
    /// Reused by every ChunkOff call and cleared at the start of each one.
    /// </summary>
    private static readonly Dictionary<Unit, Hitmesh> nearestPart = new Dictionary<Unit, Hitmesh>();
    // A stand swing sheds exactly one body part per unit: of the ones it touched,
    // the part whose own centre lies nearest the line of the blow
    public static void ChunkOff(Collider[] overlap, int n, Vector3 at, float chance = 1f)
    {
        // Among the severable parts each unit has in the query, the one whose collider centre lies
        // nearest the camera's line of sight is chosen. With chance below 1, each chosen part is
        // rolled separately.
        nearestPart.Clear();
        var best = new Dictionary<Unit, float>();
        Camera cam = Cam;
        var ray = cam != null ? new Ray(cam.transform.position, cam.transform.forward) : new Ray(at, Vector3.forward);
        for (int j = 0; j < n; j++)
        {
            Hitmesh mesh = overlap[j] != null ? HitmeshOf(overlap[j]) : null;
            Unit v = mesh != null ? mesh.owner : null;
            if (v == null || v.isPlayer || !mesh.disableOnHit || mesh.alreadyDisabledRenderers) continue;
            Vector3 centre = overlap[j].bounds.center;
            // Because the camera's forward is unit length, this cross product's squared length
            // equals the squared distance from the centre to the line.
            float d = Vector3.Cross(ray.direction, centre - ray.origin).sqrMagnitude;
            if (best.TryGetValue(v, out float bd) && bd <= d) continue;
            best[v] = d; nearestPart[v] = mesh;
        }
        foreach (var kv in nearestPart)
            if (chance >= 1f || UnityEngine.Random.value < chance)
                kv.Value.HandleDisableOnHit(kv.Value.transform.position);
    }

    /// <summary>
    /// Severs the unit's still-attached breakable part whose transform lies nearest to at, if any
    /// remains.
    /// </summary>
    public static void ChunkNearest(Unit u, Vector3 at)
    {
        if (u == null) return;
        Hitmesh nearest = null;
        float best = float.MaxValue;
        foreach (Hitmesh m in u.GetComponentsInChildren<Hitmesh>())
        {
            if (!m.disableOnHit || m.alreadyDisabledRenderers) continue;
            float d = (m.transform.position - at).sqrMagnitude;
            if (d < best) { best = d; nearest = m; }
        }
        if (nearest != null) nearest.HandleDisableOnHit(at);
    }

    // Collider -> the mesh the game's own damage pipeline reads (isHead, bodyPart,
    // heal, electrical, explosive and so on live on the component, not the collider)
    public static Hitmesh HitmeshOf(Collider c)
    {
        // Looks on the attached rigidbody first, then on the collider itself, then up its parents.
        if (c.attachedRigidbody != null && c.attachedRigidbody.TryGetComponent<Hitmesh>(out var h)) return h;
        if (c.TryGetComponent<Hitmesh>(out h)) return h;
        return c.GetComponentInParent<Hitmesh>();
    }

    /// <summary>
    /// One keyframe of KCSwing: a time from 0 to 1, a wrist position, a finger direction and a palm
    /// normal.
    /// </summary>
    private struct Key
    {
        public float t;
        public Vector3 p, along, palm;
        public Key(float t, Vector3 p, Vector3 along, Vector3 palm)
        { this.t = t; this.p = p; this.along = along; this.palm = palm; }
    }
    private static readonly int DamageAttr = (int)ItemAttributes.Damage;

    // Fires one real game round as the nail: the weapon's damage stat is set to
    // the act's, its barrel aimed down the camera, and the shot's end capped at
    // the camera's first obstacle so the drawn line ends where the nail does.
    private void FireGameNail(Weapon w, Stands.Info info)
    {
        // Sets the weapon's damage to the act's value, makes sure the weapon has ammo, aims its
        // barrel down the camera, sets the shot's end point and caliber, then calls Shoot with
        // GameShot raised. Errors are logged, and the flag and target are cleared afterwards in
        // every case.
        try
        {
            ItemStats stats = w.inventoryItem != null ? w.inventoryItem.stats : null;
            if (stats != null)
                stats.itemAttributes[DamageAttr].BaseValue = TuskStats.Damage(info.id);
            w.iAmmoCurrent = Mathf.Max(w.iAmmoCurrent, 2);   // Shoot() wants ammo; the real magazine is never touched
            Camera cam = Cam;
            Transform barrelT = w.BarrelTransform;
            if (cam != null && barrelT != null)
                barrelT.rotation = Quaternion.LookRotation(cam.transform.forward, cam.transform.up);
            if (cam != null)
            {
                var ray = new Ray(cam.transform.position, cam.transform.forward);
                // The end is the first solid hit beyond 0.3 m, or the point 300 m out when there
                // is none.
                ShotTarget = Physics.Raycast(ray, out var wall, 300f, ~0, QueryTriggerInteraction.Ignore)
                    && wall.distance > 0.3f
                    ? wall.point : ray.GetPoint(300f);
            }
            ShotCaliber = TuskStats.Caliber(info.id);
            GameShot = true;
            w.Shoot();
        }
        catch (Exception e) { Plugin.Log.LogError("Tusk shot: " + e); }
        finally { GameShot = false; ShotTarget = null; }
        // Ammo is topped up again after the shot so holding fire never runs dry.
        w.iAmmoCurrent = Mathf.Max(w.iAmmoCurrent, 1);
    }

    // True while a Tusk nail is being fired through the weapon's own Shoot()
    public static bool GameShot { get; private set; }
    /// <summary>
    /// Set before each Tusk shot and left at that value afterwards.
    /// </summary>
    public static CaliberTypes ShotCaliber = CaliberTypes.Medium;
}
}
