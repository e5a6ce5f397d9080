/*
 * Runs a thrown-ball attack with two hands: outside code calls Throw and OnParry, and Unity drives
 * Update and LateUpdate. Throw either queues a Pending launch while the arm swings or launches at
 * once, and Update counts down the queued launches before moving every Flight. Each flight homes
 * on its target, bounces off geometry, strikes units around it and flies back to the hand, where
 * it is destroyed. Charged hits and parries start SpinRoutine coroutines that read the shared
 * spinEnds and spinStacks dictionaries. LateUpdate poses the arms and places, sizes and spins the
 * held balls after Update, so a hand whose ball is in flight shows no ball.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EZCameraShake;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SulfurBizarre
{
    /// <summary>
    /// The ball. It sits in each hand and spins, glowing while charged or blocking. A throw
    /// launches it from the hand toward the unit nearest to where the camera points; it
    /// bounces off walls and floors, strikes units it passes, and flies back to the hand once
    /// it has gone far enough or bounced too often. Charged throws also break Breakables and
    /// put struck units on spin; a parry puts the attacker on spin.
    /// </summary>
    internal class BallThrower : MonoBehaviour
    {
        /// <summary>
        /// Static handle assigned in Awake so other code can reach Throw, OnParry and SpinDamage; a
        /// later instance that wakes overwrites it.
        /// </summary>
        public static BallThrower Instance;

        // ---------------- state ----------------

        private class Flight
        {
            /// <summary>
            /// 0 is the right hand and 1 the left, the same index used for hands, swingT and
            /// HeldBall.
            /// </summary>
            public int side;
            public GameObject go;
            public Vector3 vel;
            /// <summary>
            /// The unit the ball homes on; it is set to null on any bounce or when that unit is
            /// struck.
            /// </summary>
            public Unit target;
            /// <summary>
            /// time is seconds since launch and drives both the return threshold and the growth
            /// lerp; trailTimer and sparkTimer count down to the next effect; angle is the
            /// accumulated roll in degrees.
            /// </summary>
            public float time, trailTimer, sparkTimer, angle;
            public int bounces;
            /// <summary>
            /// returnPass records that the hit set was already cleared for the way back, so it is
            /// cleared only once per flight.
            /// </summary>
            public bool returning, returnPass;
            public Weapon weapon;
            public bool charged;
            public FxSprite aura, halo;
            public MeshRenderer renderer;
            /// <summary>
            /// The ball grows from startScale to scale over the first 0.2 seconds of flight.
            /// </summary>
            public float startScale, scale;
            /// <summary>
            /// Units struck on the current leg; HashSet.Add returning false is how repeats are
            /// skipped.
            /// </summary>
            public readonly HashSet<Unit> hit = new HashSet<Unit>();
        }

        private class Hand
        {
            /// <summary>
            /// The held ball mesh for this hand, taken from SteelBall.HeldBall when a weapon is
            /// bound; null while nothing is held.
            /// </summary>
            public MeshRenderer renderer;
            public FxSprite aura, halo, golden;
            /// <summary>
            /// spinSpeed is in degrees per second and is eased toward a target each frame, starting
            /// from 180.
            /// </summary>
            public float sparkTimer, waveTimer, angle;
            /// <summary>
            /// gold records whether the current effects were built for blocking, so a switch
            /// triggers a rebuild in HandFx.
            /// </summary>
            public bool gold;
            public float spinSpeed = 180;
        }

        /// <summary>A throw point while the arm pose is still turning: the ball launches from
        /// the hand once this runs out.</summary>
        private class Pending
        {
            public int side;
            public bool charged;
            public Weapon weapon;
            /// <summary>
            /// Seconds until Update launches the ball: 0.4 for charged throws and 0.15 otherwise.
            /// </summary>
            public float left;
        }

        private readonly List<Flight> flights = new List<Flight>();
        private readonly List<Pending> pending = new List<Pending>();
        private readonly Hand[] hands = { new Hand(), new Hand() }; // 0 right, 1 left
        /// <summary>
        /// Skinned meshes whose material name starts with "Hands", gathered when a weapon is bound
        /// and used for visibility checks and the arm report.
        /// </summary>
        private readonly List<SkinnedMeshRenderer> armMeshes = new List<SkinnedMeshRenderer>();

        /// <summary>The arm poses; while swinging, the attack clip bursts over them.</summary>
        private ArmPose pose;

        /// <summary>Per arm swing clocks; -1 when at rest.</summary>
        private readonly float[] swingT = { -1, -1 };
        /// <summary>
        /// Whether each side's current swing came from a charged throw; it picks the swing length
        /// and is passed to the pose layer.
        /// </summary>
        private readonly bool[] swingCharged = new bool[2];
        private Weapon heldWeapon;
        private Renderer handsRenderer;
        private bool loggedCams;
        private float heldTime;
        private bool armReport;
        private float animT;
        /// <summary>
        /// Wrist 0 in camera space, captured on the first blocking frame and cleared when blocking
        /// stops, so the spread is measured from a fixed spot.
        /// </summary>
        private Vector3? blockSpot;
        /// <summary>
        /// Shared result buffer for PickTarget and HitAround; a query finding more than 32
        /// colliders keeps only 32.
        /// </summary>
        private readonly Collider[] overlap = new Collider[32];

        public static bool Steady; // true while the hands are held up

        // spin: unit -> end time and stack count
        private readonly Dictionary<Unit, float> spinEnds = new Dictionary<Unit, float>();
        /// <summary>
        /// Tick damage multiplier per unit; SpinRoutine reads it on each tick.
        /// </summary>
        private readonly Dictionary<Unit, int> spinStacks = new Dictionary<Unit, int>();
        /// <summary>
        /// charge is seconds the hands have been held up; full marks that this hold already
        /// flashed, so the flash fires once per hold.
        /// </summary>
        private float charge;
        private bool full;
        /// <summary>
        /// Side tried first on the next throw; it flips to the other side after each accepted
        /// throw.
        /// </summary>
        private int nextSide;
        /// <summary>
        /// goldMat is a warm-tinted copy of goldFrom; the copy is remade only when a charged ball
        /// carries a different source material.
        /// </summary>
        private static Material goldMat;
        private static Material goldFrom;

        /// <summary>
        /// Logs the camera-space position and state of each arm bone on both sides and the render
        /// state of each arm mesh; UpdateHands calls it once per bound weapon after one second
        /// held.
        /// </summary>
        private void ArmReport(Weapon w, Transform cam)
        {
            var sb = new System.Text.StringBuilder("Arm report (camera space, metres):");
            foreach (var side in new[] { ".L", ".R" })
                foreach (var part in new[] { "UpperArm", "ForeArm", "Wrist", "Middle.01" })
                {
                    var bone = Items.FindBone(w.transform, part + side);
                    if (bone == null) { sb.Append($"\n  {part}{side}: missing"); continue; }
                    var p = cam.InverseTransformPoint(bone.position);
                    sb.Append($"\n  {part}{side}: pos ({p.x:F3},{p.y:F3},{p.z:F3}) localScale {bone.localScale} lossy {bone.lossyScale.x:F3} active {bone.gameObject.activeInHierarchy}");
                }
            foreach (var m in armMeshes)
            {
                var c = cam.InverseTransformPoint(m.bounds.center);
                sb.Append($"\n  mesh {m.name}: enabled {m.enabled} visible {m.isVisible} active {m.gameObject.activeInHierarchy} boundsCentre ({c.x:F3},{c.y:F3},{c.z:F3}) size {m.bounds.size.magnitude:F3} layer {m.gameObject.layer} mask {m.renderingLayerMask} mat {(m.sharedMaterial != null ? m.sharedMaterial.name : "-")} forceOff {m.forceRenderingOff}");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private void Awake() => Instance = this;

        // ---------------- throwing ----------------

        private static Camera Cam => StaticInstance<GameManager>.Instance?.currentCamera;

        /// <summary>
        /// Only balls actually flying count here; a pending throw still shows its ball in the hand.
        /// </summary>
        private bool InFlight(int side)
        {
            foreach (var f in flights) if (f.side == side) return true;
            return false;
        }

        /// <summary>
        /// Busy also counts queued launches, so a side cannot be thrown twice during its arm swing.
        /// </summary>
        private bool Busy(int side)
        {
            if (InFlight(side)) return true;
            foreach (var p in pending) if (p.side == side) return true;
            return false;
        }

        /// <summary>
        /// Side choice, traced: with nextSide 0 and side 0 busy but side 1 free, side becomes 1 and
        /// nextSide becomes 0; with both busy, side is -1 and the throw is dropped.
        /// </summary>
        public void Throw(Weapon w, bool charged)
        {
            // each hand goes out in turn, the other comes back first if it still has a ball out
            int side = !Busy(nextSide) ? nextSide : (!Busy(1 - nextSide) ? 1 - nextSide : -1);
            if (side < 0) return; // both still out, let an incoming one come home first
            nextSide = 1 - side;
            // With a posed arm and a ready reference pose, the swing clock starts now and the
            // launch waits in pending until the countdown ends.
            if (pose != null && pose.Has(side) && RefPose.Ready)
            {
                // the hand only goes to the point once the arm has finished turning
                swingT[side] = 0;
                swingCharged[side] = charged;
                pending.Add(new Pending { side = side, charged = charged, weapon = w, left = charged ? 0.4f : 0.15f });
                return;
            }
            // Without a pose the ball leaves at once.
            Launch(w, side, charged);
        }

        /// <summary>Release from the hand point: aim, spawn the flare ball, fire.</summary>
        private void Launch(Weapon w, int side, bool charged)
        {
            // A queued throw whose camera or weapon is gone by launch time is silently discarded
            // here.
            Camera cam = Cam;
            if (cam == null || w == null) return;

            MeshRenderer raw = SteelBall.HeldBall(w, side);
            // Fallback start 0.6 m in front of the gameplay camera, used when the held ball or
            // weapon camera is unavailable.
            Vector3 start = cam.transform.position + cam.transform.forward * 0.6f;
            float scale = charged ? 2.4f : 1.6f;
            Camera wc = StaticInstance<GameManager>.Instance.EquipmentManager?.weaponCamera;
            if (raw != null && raw.enabled && wc != null)
            {
                // from wherever that hand really is, starting exactly at the held spot
                Vector3 vp = wc.WorldToViewportPoint(raw.transform.position);
                // vp.z is the ball's depth in the weapon camera; it is clamped to sit just past
                // the gameplay camera's near plane so the spawned ball is not clipped.
                float d = Mathf.Max(vp.z, cam.nearClipPlane + 0.05f);
                start = cam.ViewportToWorldPoint(new Vector3(vp.x, vp.y, d));
                // k is the ratio of the two cameras' half-FOV tangents, so the ball keeps its
                // on-screen size when redrawn in the gameplay camera; with equal FOVs and an
                // unclamped depth, scale equals the held ball's lossy scale.
                float k = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad)
                        / Mathf.Tan(wc.fieldOfView * 0.5f * Mathf.Deg2Rad);
                scale = raw.transform.lossyScale.x * k * (d / Mathf.Max(0.01f, vp.z));
            }

            // The target is picked once at launch; with none found the ball flies straight along
            // the camera's forward.
            var f = new Flight { side = side, weapon = w, charged = charged, target = PickTarget(cam.transform) };
            Vector3 dir = f.target != null ? (Center(f.target) - start).normalized : cam.transform.forward;
            f.vel = dir * Speed(f);

            f.go = new GameObject("SBR_ThrownBall");
            f.go.transform.position = start;
            f.scale = charged ? 2.4f : 1.6f;   // the size in flight
            f.startScale = scale;              // where it starts, the size it left the hand at
            f.go.transform.localScale = Vector3.one * scale;
            f.go.AddComponent<MeshFilter>().sharedMesh = Assets.BallMesh;
            f.renderer = f.go.AddComponent<MeshRenderer>();
            if (raw != null) f.renderer.sharedMaterial = raw.sharedMaterial;
            if (charged && f.renderer.sharedMaterial != null)
            {
                // the charged ball reads gold, the same material in warm tints
                if (goldMat == null || goldFrom != f.renderer.sharedMaterial)
                {
                    goldFrom = f.renderer.sharedMaterial;
                    goldMat = new Material(goldFrom);
                    // The emission is doubled past white so the gold reads as glowing.
                    if (goldMat.HasProperty("_EmissionColor")) { goldMat.EnableKeyword("_EMISSION"); goldMat.SetColor("_EmissionColor", new Color(1f, 0.75f, 0.2f) * 2f); }
                    if (goldMat.HasProperty("_BaseColor")) goldMat.SetColor("_BaseColor", new Color(1f, 0.9f, 0.55f));
                }
                f.renderer.sharedMaterial = goldMat;
            }

            // effects that spin with the ball; the charged one also gets a halo and a flash
            f.aura = Fx.Spawn("fx_lines", start, charged ? 0.4f : 0.26f, 24f, 0,
                charged ? Fx.Gold : Fx.Pale);
            // The aura follows the ball and rolls opposite to its spin, faster when charged.
            f.aura.follow = f.go.transform;
            f.aura.rollSpeed = charged ? -1400f : -900f;
            if (charged)
            {
                f.halo = Fx.Spawn("fx_halo", start, 0.3f, 1f, 0, new Color(1f, 1f, 1f, 0.55f));
                f.halo.follow = f.go.transform;
                Fx.GoldenAt(start + cam.transform.forward * 0.4f, 0.6f, 0.5f);
                Fx.BurstAt(start, 0.32f, true);
                Shake();
            }

            // Once flying, the hand's charge and block effects are removed because that hand no
            // longer holds a ball.
            flights.Add(f);
            HideHandFx(hands[side]);
        }

        private static void Shake()
        {
            // Any exception from the shaker is swallowed, so a missing or failing shake never
            // stops a throw.
            try { CameraShaker.Instance?.Shake(CameraShakePresets.Bump); } catch { }
        }

        /// <summary>
        /// Example: with ThrowSpeed at 20, a charged ball flies at 27.
        /// </summary>
        private static float Speed(Flight f) => Plugin.ThrowSpeed.Value * (f.charged ? 1.35f : 1f);

        /// <summary>
        /// Aim point 1.1 m above the unit's origin, used for aiming, homing and effects.
        /// </summary>
        private static Vector3 Center(Unit u) => u.transform.position + Vector3.up * 1.1f;

        /// <summary>Nearest hittable unit roughly ahead, weighing the angle over the distance.</summary>
        private Unit PickTarget(Transform cam)
        {
            Unit best = null;
            float bestScore = float.MaxValue;
            // All layers within 35 m, triggers included, since hitmeshes may sit on trigger
            // colliders.
            int n = Physics.OverlapSphereNonAlloc(cam.position, 35f, overlap, ~0,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Unit u = UnitOf(overlap[i]);
                if (u == null) continue;
                Vector3 to = Center(u) - cam.position;
                float ang = Vector3.Angle(cam.forward, to);
                if (ang > Plugin.ThrowAimAssistAngle.Value) continue;
                // One degree of angle costs as much as two metres: a unit 10° off at 20 m scores
                // 40, and one 2° off at 30 m scores 34, so the second wins.
                float score = ang * 2f + to.magnitude;
                if (score < bestScore) { bestScore = score; best = u; }
            }
            return best;
        }

        // ---------------- hit detection ----------------

        private static Hitmesh HitmeshOf(Collider c)
        {
            // Lookup order: the collider's rigidbody, then the collider itself, then its parents.
            if (c.attachedRigidbody && c.attachedRigidbody.TryGetComponent(out Hitmesh h)) return h;
            if (c.TryGetComponent(out h)) return h;
            return c.GetComponentInParent<Hitmesh>();
        }

        private static Unit UnitOf(Collider c)
        {
            // Returns null when no hitmesh is found or HitFeel.CanHit rejects its owner.
            Unit u = HitmeshOf(c) != null ? HitmeshOf(c).owner : null;
            return HitFeel.CanHit(u) ? u : null;
        }

        // ---------------- flight ----------------

        private void Update()
        {
            var gm = StaticInstance<GameManager>.Instance;
            var ui = StaticInstance<UIManager>.Instance;
            // Effects and flying balls show only while playing with the inventory closed.
            Fx.Visible = gm != null && gm.gameState == GameState.playing
                && !(ui != null && ui.InventoryUI != null && ui.InventoryUI.IsOpened);
            foreach (var f in flights) if (f.renderer != null) f.renderer.enabled = Fx.Visible;

            // throw points waiting for their arm to reach them
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                Pending p = pending[i];
                p.left -= Time.deltaTime;
                if (p.left > 0) continue;
                pending.RemoveAt(i);
                // The entry is already removed, so a launch that throws is logged and never
                // retried.
                try { Launch(p.weapon, p.side, p.charged); }
                catch (System.Exception e) { Plugin.Log.LogError("Steel ball launch: " + e); }
            }

            for (int i = flights.Count - 1; i >= 0; i--)
            {
                Flight f = flights[i];
                bool done;
                // A flight that throws is logged and ended like a finished one, so its objects are
                // still destroyed.
                try { done = !UpdateFlight(f); }
                catch (System.Exception e) { Plugin.Log.LogError("Steel ball flight: " + e); done = true; }
                if (done) { End(f); flights.RemoveAt(i); }
            }
        }

        /// <summary>
        /// LateUpdate runs after every Update and after animation, so the arm pose set here
        /// overrides the animated one for this frame.
        /// </summary>
        private void LateUpdate()
        {
            try { UpdateHands(); }
            catch (System.Exception e) { Plugin.Log.LogError("Steel ball hands: " + e); ResetHands(); }
        }

        private bool UpdateFlight(Flight f)
        {
            var gm = StaticInstance<GameManager>.Instance;
            Camera cam = Cam;
            // A lost ball object, camera or weapon ends the flight.
            if (f.go == null || cam == null || f.weapon == null) return false;

            float dt = Time.deltaTime;
            f.time += dt;
            Vector3 pos = f.go.transform.position;
            float speed = Speed(f);

            // The ball homes on its target until it has been out long enough or bounced too
            // often, then comes back to the hand.
            if (f.returning)
            {
                // Catch point 0.2 m below the camera and 0.2 m toward this hand's side.
                Vector3 hand = cam.transform.position - cam.transform.up * 0.2f + cam.transform.right * (f.side == 0 ? 0.2f : -0.2f);
                Vector3 toHand = hand - pos;
                // The ball is caught within 0.8 m or after 6 seconds counted from launch, not from
                // turning back.
                if (toHand.magnitude < 0.8f || f.time > 6f)
                {
                    Fx.WaveAt(cam.transform.position + cam.transform.forward * 0.5f - cam.transform.up * 0.15f, 0.3f, Fx.Pale);
                    return false;
                }
                // Velocity eases toward 1.2 times throw speed aimed at the hand, at a rate of 8
                // per second.
                f.vel = Vector3.Lerp(f.vel, toHand.normalized * speed * 1.2f, dt * 8f);
            }
            else
            {
                if (f.target != null && f.target.IsAlive)
                    f.vel = Vector3.RotateTowards(f.vel, (Center(f.target) - pos).normalized * speed, dt * 6f, 0f);
                // Outbound time is range over speed: ThrowRange 30 at speed 20 turns the ball
                // after 1.5 seconds.
                if (f.time > Plugin.ThrowRange.Value / speed) f.returning = true;
            }

            Vector3 step = f.vel * dt;

            // charged balls damage the Breakables in their way
            if (f.charged && Physics.Raycast(pos, step.normalized, out RaycastHit hit, step.magnitude + 0.1f, ~0, QueryTriggerInteraction.Ignore))
            {
                var br = hit.collider.GetComponentInParent<Breakable>();
                if (br != null && br.IsAlive)
                {
                    var dsd = DamageSourceData.FromMeleeHit(f.weapon);
                    dsd.damageType = DamageTypes.explosionExp;
                    // Breakables take four times charged damage.
                    br.ReceiveDamage(Plugin.ChargedDamage.Value * 4f, dsd, Hitmesh.Data.Default, hit.point);
                    Fx.BurstAt(hit.point, 0.6f, true);
                    Fx.GoldenAt(hit.point, 0.8f, 0.5f);
                }
            }

            // Bounces happen only outbound; returning balls pass through geometry on their way to
            // the hand.
            if (!f.returning && Physics.Raycast(pos, step.normalized, out hit, step.magnitude + 0.06f, gm.geometryMask, QueryTriggerInteraction.Ignore))
            {
                // Each bounce keeps 85% of the speed, and the ball is set 0.07 m off the surface
                // so the next probe does not start inside it.
                f.vel = Vector3.Reflect(f.vel, hit.normal) * 0.85f;
                pos = hit.point + hit.normal * 0.07f;
                // The third bounce makes the count 3, which exceeds 2 and sends the ball back.
                if (++f.bounces > 2) f.returning = true;
                // Homing stops after any bounce.
                f.target = null;
                Fx.BurstAt(hit.point + hit.normal * 0.05f, f.charged ? 0.4f : 0.24f, f.charged);
                Fx.WaveAt(hit.point + hit.normal * 0.05f, f.charged ? 0.65f : 0.4f, f.charged ? Fx.Gold : Fx.Pale);
                Fx.PlayBounce(hit.point, 0.6f);
            }
            else pos += step;

            // move, grow from the hand size to the flight size, spin along the flight
            f.go.transform.position = pos;
            // Example: with startScale 0.5 and scale 1.6, at 0.1 seconds the ball is 1.05, and
            // from 0.2 seconds on it stays at 1.6.
            f.go.transform.localScale = Vector3.one * Mathf.Lerp(f.startScale, f.scale, Mathf.Clamp01(f.time / 0.2f));
            f.angle += (f.charged ? 2600f : 1600f) * dt;
            if (f.vel.sqrMagnitude > 1e-4f) // no rotation while direction says nothing
                f.go.transform.rotation = Quaternion.LookRotation(f.vel) * Quaternion.Euler(0, 0, f.angle);

            // trail
            f.trailTimer -= dt;
            // A new trail segment every 0.03 s charged or 0.05 s otherwise; at low frame rates
            // this becomes at most one per frame.
            if (f.trailTimer <= 0)
            {
                f.trailTimer = f.charged ? 0.03f : 0.05f;
                FxSprite trail = Fx.Spawn("fx_lines", pos, f.charged ? 0.36f : 0.22f, 24f,
                    f.charged ? 0.25f : 0.16f, f.charged ? Fx.Gold : new Color(Fx.Pale.r, Fx.Pale.g, Fx.Pale.b, 0.7f));
                trail.endScale = 1.6f;
                trail.roll = Random.Range(0f, 360f);
                trail.rollSpeed = -900f;
            }
            if (f.charged)
            {
                f.sparkTimer -= dt;
                if (f.sparkTimer <= 0)
                {
                    f.sparkTimer = 0.07f;
                    if (Random.value < 0.15f) Fx.WaveAt(pos, 0.55f, new Color(1f, 1f, 1f, 0.6f)); // a white shockwave every so often
                    var sp = Fx.Spawn("fx_spark", pos, 0.05f, 12f, 0.3f, Fx.Gold);
                    // Sparks fly sideways at 3 m/s, minus a tenth of the ball's velocity, so they
                    // drift behind it.
                    sp.velocity = Vector3.Cross(f.vel.normalized, Random.onUnitSphere).normalized * 3f - f.vel * 0.1f;
                    sp.drag = 3f;
                }
            }

            // coming back, everything can be struck again
            if (f.returning && !f.returnPass) { f.returnPass = true; f.hit.Clear(); }

            // Hits are tested at the new position after moving.
            HitAround(f, pos);
            return true;
        }

        private void HitAround(Flight f, Vector3 pos)
        {
            // Strike radius is 0.6 m charged and 0.45 m otherwise.
            int n = Physics.OverlapSphereNonAlloc(pos, f.charged ? 0.6f : 0.45f, overlap, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Hitmesh hm = HitmeshOf(overlap[i]);
                Unit u = UnitOf(overlap[i]);
                // A unit with several colliders in range is struck once per leg, because the set
                // rejects it after the first.
                if (u == null || hm == null || !f.hit.Add(u)) continue;

                float dmg = f.charged ? Plugin.ChargedDamage.Value : Plugin.ThrowDamage.Value;
                Vector3 pt = overlap[i].ClosestPoint(pos);
                HitFeel.Strike(hm, dmg, f.weapon.GetDamageType(), f.weapon, pt);
                // Hitmeshes flagged disableOnHit are knocked off; otherwise a chunk near the hit
                // point is taken.
                if (hm.disableOnHit) hm.HandleDisableOnHit(pt, true, false, false);
                else StandRunner.ChunkNearest(u, pt);
                HitFeel.Push(u, f.vel, f.charged ? 900f : 450f, f.charged ? 350f : 180f);
                Fx.BurstAt(pt, f.charged ? 0.8f : 0.45f, f.charged);
                Fx.WaveAt(pt, f.charged ? 1.1f : 0.65f, f.charged ? Fx.Gold : Fx.Pale);
                if (f.charged) Fx.GoldenAt(pt, 0.95f, 0.6f);
                Fx.PlayBounce(pt, 0.8f);
                // Each charged strike adds one until-dead spin stack, so a unit struck on both
                // legs ends up with 2 stacks.
                if (f.charged) { SpinDamage(f.weapon, u, true); Shake(); }

                // Striking its own target sends a plain, non-piercing ball back; a charged or
                // piercing ball keeps going outward.
                if (u == f.target)
                {
                    f.target = null;
                    f.returning = !f.charged && !Plugin.ThrowPierces.Value;
                    // Turning on its target, the ball keeps this leg's hits, so the target it is
                    // still touching is not struck a second time.
                    if (f.returning) f.returnPass = true;
                }
            }
            // Charged balls also break walls in range at four times charged damage.
            if (f.charged) StandRunner.BreakWalls(f.weapon, overlap, n, Plugin.ChargedDamage.Value * 4f, pos);
            // Webs among the overlaps are cut on every frame of flight.
            HitFeel.CutWebs(overlap, n);
        }

        // ---------------- parry spin ----------------

        public void OnParry(Weapon w, MeleeParryTypes type, Unit attacker)
        {
            // the flare flashes from whichever hand is holding
            MeshRenderer ball = SteelBall.HeldBall(w, InFlight(0) ? 1 : 0);
            Camera cam = Cam;
            // Fallbacks when no held ball exists: 0.6 m in front of the camera, else the weapon
            // itself.
            Vector3 pos = ball != null ? ball.transform.position
                : (cam != null ? cam.transform.position + cam.transform.forward * 0.6f : w.transform.position);
            Fx.BurstAt(pos, 0.22f, true, ball);
            Fx.WaveAt(pos, 0.3f, Fx.Gold, ball);

            // a default parry against a living attacker puts it on a timed spin
            if (type != MeleeParryTypes.Default || attacker == null || !attacker.IsAlive) return;
            Fx.BurstAt(Center(attacker), 0.7f, true);
            Fx.GoldenAt(Center(attacker), 0.9f, 0.55f);
            SpinDamage(w, attacker, false);
        }

        /// <summary>Puts a unit on a spin that damages it every half second. `untilDead` keeps it
        /// going until the unit dies and adds a stack to the damage with each call; otherwise it
        /// lasts SpinDuration seconds.</summary>
        public void SpinDamage(Weapon w, Unit u, bool untilDead = false)
        {
            // Null units and protected NPCs never spin.
            if (u == null || u.IsProtectedNpc) return;
            bool was = spinEnds.ContainsKey(u);
            float end = untilDead ? float.MaxValue : Time.time + Plugin.SpinDuration.Value;
            // An existing spin is only extended, never shortened: a timed spin ending at 12 s
            // keeps 12 s when a new call would end it at 10 s.
            spinEnds[u] = was ? Mathf.Max(spinEnds[u], end) : end;
            spinStacks.TryGetValue(u, out int stacks);
            // Until-dead calls add a stack each time; timed calls only ensure at least 1, so a
            // parry on a 2-stack unit leaves it at 2.
            spinStacks[u] = untilDead ? stacks + 1 : Mathf.Max(stacks, 1);
            // One coroutine runs per unit; later calls only change the dictionaries it reads each
            // tick.
            if (!was) StartCoroutine(SpinRoutine(w, u));
        }

        private IEnumerator SpinRoutine(Weapon w, Unit u)
        {
            // The hitmesh is looked up once; a unit without one gets no ticks and its effects are
            // removed at once.
            Hitmesh h = u.GetComponentInChildren<Hitmesh>();
            FxSprite glow = Fx.Spawn("fx_halo", Center(u), 1f, 1f, 0, new Color(1f, 1f, 1f, 0.45f));
            glow.follow = u.transform;
            glow.followOffset = Vector3.up * 1.1f;
            glow.towardCamera = 0.55f;
            FxSprite mark = Fx.Spawn("fx_lines", Center(u), 1.15f, 20f, 0, Fx.Gold);
            mark.follow = u.transform;
            mark.followOffset = Vector3.up * 1.1f;
            mark.towardCamera = 0.6f;
            mark.rollSpeed = -720f; // a gold ring turning around the body

            // The end time is re-read every pass, so extensions made by SpinDamage take effect
            // mid-spin.
            while (u != null && u.IsAlive && h != null && Time.time < spinEnds[u])
            {
                yield return new WaitForSeconds(0.5f);
                if (u == null || !u.IsAlive) break;
                Camera cam = Cam;
                // A destroyed weapon is replaced by the currently held one; with neither, the tick
                // is skipped but the spin keeps running.
                if (w == null) w = heldWeapon;
                if (w == null) continue;
                spinStacks.TryGetValue(u, out int stacks);
                // Tick damage is SpinTick times the stack count, at least once: 3 stacks at
                // SpinTick 5 deal 15 every half second.
                HitFeel.Strike(h, Plugin.SpinTick.Value * Mathf.Max(1, stacks), w.GetDamageType(), w, Center(u));
                // Sparks appear 0.6 m from the unit's centre toward the camera so they stay
                // visible in front of it.
                Vector3 sparkAt = cam != null ? Center(u) + (cam.transform.position - Center(u)).normalized * 0.6f : Center(u);
                Fx.Sparks(sparkAt);
                Fx.WaveAt(sparkAt, 1.2f, Fx.Gold);
            }
            if (mark != null) Destroy(mark.gameObject);
            if (glow != null) Destroy(glow.gameObject);
            // A destroyed unit compares equal to null, so its entry cannot be removed by key and
            // is found by scanning spinEnds for null keys.
            if (u != null) { spinEnds.Remove(u); spinStacks.Remove(u); }
            else
            {
                var gone = new List<Unit>();
                foreach (var k in spinEnds.Keys) if (k == null) gone.Add(k);
                foreach (var k in gone) spinEnds.Remove(k);
            }
        }

        // ---------------- the hands ----------------

        private void UpdateHands()
        {
            // Not holding the ball weapon: reset once if something was bound, then do nothing.
            if (!SteelBall.IsHeld(out Weapon w)) { if (heldWeapon != null) ResetHands(); return; }

            // A newly held weapon rebinds the ball renderers, the arm pose and the arm mesh list.
            if (heldWeapon != w)
            {
                ResetHands();
                heldWeapon = w;
                for (int i = 0; i < 2; i++) hands[i].renderer = SteelBall.HeldBall(w, i);
                pose = new ArmPose(w.transform); // right from the arm's own pose, no hand-picked numbers
                armMeshes.Clear();
                foreach (var m in w.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (m.sharedMaterial != null && m.sharedMaterial.name.StartsWith("Hands"))
                    {
                        armMeshes.Add(m);
                        // prefer an enabled arm mesh
                        if (handsRenderer == null || m.enabled) handsRenderer = m;
                        var line = new List<string>();
                        foreach (var b in m.bones) line.Add(b != null ? b.name : "null");
                        Plugin.Log.LogInfo($"Arm mesh {m.name}: enabled {m.enabled} visible {m.isVisible} layer {m.gameObject.layer} root {(m.rootBone != null ? m.rootBone.name : "-")} mesh {(m.sharedMesh != null ? m.sharedMesh.name + "/" + m.sharedMesh.vertexCount : "none")} bones [{string.Join(",", line)}]");
                    }
            }
            float dt = Time.deltaTime;

            // does anything here render the arm this frame?
            bool armVisible = false;
            // The arm counts as visible if any arm mesh is enabled and active; with no arm meshes
            // found it is assumed visible.
            foreach (var m in armMeshes) armVisible |= m.enabled && m.gameObject.activeInHierarchy;
            if (armMeshes.Count == 0) armVisible = true;

            // the weapon switches its renderers off when the hands hide or the inventory opens
            // and back on when they return, so it gets switched back on every frame it is held
            if (armVisible)
                foreach (var m in armMeshes)
                {
                    if (!m.gameObject.activeSelf) m.gameObject.SetActive(true);
                    m.enabled = true;
                }

            bool charging = w.IsMeleeCharging();
            // held means the hands are up (alt pressed on the move is already the hold)
            EquipmentManager em = StaticInstance<GameManager>.Instance.EquipmentManager;
            // Blocking means the weapon's alternative state, or charging while the alternative
            // melee button is pressed.
            bool altNow = w.InAlternativeState || (charging && em != null && em.alternativeMeleePressed);
            bool held = armVisible && (altNow || charging);
            Steady = held;
            // k reaches 1 after 0.7 seconds held; at 0.35 seconds it is 0.5.
            charge = held ? charge + dt : 0;
            float k = Mathf.Clamp01(charge / 0.7f);
            if (!held) full = false;
            bool flash = false;
            // The flash fires once per hold: at once when blocking, or when charging reaches k =
            // 1.
            if (held && !full) { if (altNow || k >= 1f) { full = true; flash = true; } }

            Camera cam = Cam; // gameplay camera, needed for right/up/forward below
            // where the viewmodel really is, in the cameras that draw it (the combat camera
            // carries the FOV multiplier), whatever that object's name happens to be called
            Camera wc = StaticInstance<GameManager>.Instance.EquipmentManager?.weaponCamera;
            Camera viewCam = wc != null ? wc : cam;
            // Camera details are logged only once per session.
            if (!loggedCams && wc != null && cam != null)
            {
                loggedCams = true;
                Plugin.Log.LogInfo($"Cameras: player {cam.transform.position} fov {cam.fieldOfView:F1} near {cam.nearClipPlane:F3}; weapon {wc.transform.position} fov {wc.fieldOfView:F1} near {wc.nearClipPlane:F3} parent {(wc.transform.parent != null ? wc.transform.parent.name : "-")} scale {wc.transform.lossyScale.x:F3}");
            }

            if (armVisible && pose != null && RefPose.Ready)
            {
                animT += dt;
                var clip = altNow ? RefPose.Clip.Aim : RefPose.Clip.Idle;
                // Clip time wraps at the clip length, kept at least 0.01 so the modulo never
                // divides by zero.
                pose.PlayRef(clip, animT % Mathf.Max(0.01f, RefPose.Length(clip)));
                Transform cref = viewCam != null ? viewCam.transform : cam != null ? cam.transform : null;

                // while blocking, both wrists spread apart from where the block put them
                if (altNow && cref != null && pose.Has(0) && pose.Has(1))
                {
                    if (blockSpot == null) blockSpot = cref.InverseTransformPoint(pose.WristPos(0));
                    Vector3 b = blockSpot.Value;
                    // Wrists are mirrored at plus and minus (|x| + BlockSpread) with the captured
                    // height and depth: x 0.1 and spread 0.05 put them at 0.15 and -0.15.
                    float sp = Mathf.Abs(b.x) + Plugin.BlockSpread.Value;
                    pose.ReachWrist(0, cref.TransformPoint(new Vector3(sp, b.y, b.z)), cref);
                    pose.ReachWrist(1, cref.TransformPoint(new Vector3(-sp, b.y, b.z)), cref);
                }
                else blockSpot = null;
                // the swing on top; a hand already thrown no longer swings
                for (int s = 0; s < 2; s++)
                {
                    if (swingT[s] >= 0)
                    {
                        swingT[s] += dt;
                        // A swing past its length returns the clock to -1, its rest value.
                        if (swingT[s] > ArmPose.SwingLength(swingCharged[s])) swingT[s] = -1;
                    }
                    if (cref != null)
                        pose.Layer(cref, s, altNow, swingT[s], swingCharged[s], !InFlight(s));
                }
            }

            heldTime += dt;
            // The arm report is logged once, after the weapon has been held over a second.
            if (!armReport && heldTime > 1f && viewCam != null)
            {
                armReport = true;
                ArmReport(w, viewCam.transform);
            }

            for (int i = 0; i < 2; i++)
            {
                Hand hand = hands[i];
                if (hand.renderer == null) continue;

                // no ball in the hand from the throw until it is back
                bool ball = !InFlight(i);
                // The held ball is hidden while the arm is hidden or its ball is out.
                hand.renderer.enabled = armVisible && ball;
                if (pose != null && pose.Has(i)) // sized to the palm and placed in it
                {
                    Transform st = hand.renderer.transform;
                    // Ball size scales with palm length and BallSize: a palm of 0.11 with BallSize
                    // 0.05 gives 0.1.
                    float palm = pose.PalmLength(i) * Plugin.BallSize.Value / 0.055f;
                    Vector3 ps = st.parent != null ? st.parent.lossyScale : Vector3.one;
                    // Dividing by the parent's lossy scale turns the world size into a local one,
                    // guarded against zero; zero scale hides the ball while it is out.
                    st.localScale = ball ? new Vector3(palm / Mathf.Max(1e-6f, Mathf.Abs(ps.x)),
                        palm / Mathf.Max(1e-6f, Mathf.Abs(ps.y)), palm / Mathf.Max(1e-6f, Mathf.Abs(ps.z))) : Vector3.zero;
                    st.position = pose.PalmPoint(i);
                    if (i == 0 && cam != null) pose.LogOnce(cam.transform, st);
                }

                // Spin targets are 2400 blocking, 1800 mid-swing and 0 at rest; the speed drops
                // faster (rate 10) than it rises (rate 6).
                float target = altNow ? 2400f : (swingT[i] >= 0 ? 1800f : 0f);
                hand.spinSpeed = Mathf.Lerp(hand.spinSpeed, target, dt * (target > hand.spinSpeed ? 6f : 10f));
                // The two hands spin in opposite directions.
                hand.angle += (i == 0 ? 1f : -1f) * hand.spinSpeed * dt;

                // flat, along the arm as it points now, cross slightly toward the body
                // so it is not edge on to the camera
                Transform ft = hand.renderer.transform;
                Transform cref = viewCam != null ? viewCam.transform : cam != null ? cam.transform : null;
                if (cref != null && pose != null && pose.Has(i))
                {
                    float side = i == 0 ? -1f : 1f;
                    // Facing is the palm normal tilted down by HexDown and sideways by HexIn,
                    // mirrored between the hands.
                    Vector3 f = (pose.PalmNormal(i) - cref.up * Plugin.HexDown.Value + cref.right * side * Plugin.HexIn.Value).normalized;
                    ft.rotation = Quaternion.LookRotation(f, cref.up) * Quaternion.Euler(0, 0, hand.angle);
                }

                // Effects show only while the hands are held up and the ball is in this hand.
                if (!held || !ball) { HideHandFx(hand); continue; }
                HandFx(hand, altNow, k, flash, dt);
            }
            // When a capture has been requested, the pose and both held balls are passed to
            // HandCam.
            if (HandCam.Requested && pose != null)
                HandCam.Capture(pose, new[] { hands[0].renderer, hands[1].renderer }, cam);
        }

        /// <summary>
        /// Builds or updates the effects on a held ball: growing with charge k while charging,
        /// fixed and gold while blocking, plus a flash, waves and sparks.
        /// </summary>
        private void HandFx(Hand hand, bool block, float k, bool flash, float dt)
        {
            Transform st = hand.renderer.transform;
            Vector3 pos = st.position;

            // effects follow the ball; they are rebuilt when switching between block and charge
            if (hand.aura == null || hand.gold != block)
            {
                HideHandFx(hand);
                hand.gold = block;
                hand.halo = Fx.Spawn("fx_halo", pos, 0.1f, 1f, 0, new Color(1f, 1f, 1f, 0f), null, hand.renderer);
                hand.halo.follow = st;
                hand.aura = Fx.Spawn("fx_lines", pos, 0.1f, 16f, 0, block ? Fx.Gold : Fx.Pale, null, hand.renderer);
                hand.aura.follow = st;
                if (block)
                {
                    // the looping gold flare while blocking, flipped for the left hand
                    hand.golden = Fx.Spawn("fx_golden", pos, 0.2f, 14f, 0, new Color(1f, 1f, 1f, 0.7f), null, hand.renderer);
                    hand.golden.loopFrom = 6;
                    hand.golden.follow = st;
                    if (hand == hands[1]) hand.golden.GetComponent<SpriteRenderer>().flipX = true;
                }
            }
            // Block size is 0.12; charge size grows from 0.06 to 0.1 with k, and the aura eases
            // toward it.
            float scale = block ? 0.12f : Mathf.Lerp(0.06f, 0.1f, k);
            hand.aura.Size = Mathf.Lerp(hand.aura.Size, scale, dt * 10f);
            hand.aura.Fps = Mathf.Lerp(10f, 30f, block ? 1f : k);
            hand.aura.rollSpeed = -hand.spinSpeed * 0.5f;
            hand.halo.Size = hand.aura.Size * 0.8f;
            // The halo is half-visible while blocking and fades in with charge up to alpha 0.35.
            hand.halo.Color = new Color(1f, 1f, 1f, block ? 0.55f : k * 0.35f);

            if (flash) Fx.BurstAt(pos, 0.12f, block, hand.renderer);
            hand.waveTimer -= dt;
            // Waves start once blocking or fully charged: every 0.3 s blocking or 0.45 s charged.
            if ((block || k >= 1f) && hand.waveTimer <= 0f)
            {
                hand.waveTimer = block ? 0.3f : 0.45f;
                Fx.WaveAt(pos, block ? 0.1f : 0.08f, block ? Fx.Gold : Fx.Pale, hand.renderer);
            }
            hand.sparkTimer -= dt;
            if ((block || k >= 1f) && hand.sparkTimer <= 0f)
            {
                // Sparks every 0.14 s under the same condition.
                hand.sparkTimer = 0.14f;
                var sp = Fx.Spawn("fx_spark", pos, 0.016f, 12f, 0.25f, Fx.Gold, null, hand.renderer);
                sp.velocity = Random.onUnitSphere * 0.35f;
                sp.drag = 3f;
            }
        }

        /// <summary>
        /// Destroys the hand's effects and clears the fields, so the next HandFx call builds a
        /// fresh set.
        /// </summary>
        private static void HideHandFx(Hand hand)
        {
            if (hand.aura != null) Destroy(hand.aura.gameObject);
            if (hand.halo != null) Destroy(hand.halo.gameObject);
            if (hand.golden != null) Destroy(hand.golden.gameObject);
            hand.aura = hand.halo = hand.golden = null;
        }

        /// <summary>
        /// Unbinds everything tied to the held weapon, including queued throws, which are dropped;
        /// balls already flying continue and return.
        /// </summary>
        private void ResetHands()
        {
            foreach (var h in hands)
            {
                HideHandFx(h);
                h.renderer = null;
            }
            heldWeapon = null;
            handsRenderer = null;
            Steady = false;
            heldTime = 0;
            armReport = false;
            pose = null;
            pending.Clear();
            charge = 0;
            full = false;
        }

        /// <summary>
        /// Destroys a finished flight's ball and the effects that follow it.
        /// </summary>
        private static void End(Flight f)
        {
            if (f.go != null) Destroy(f.go);
            if (f.aura != null) Destroy(f.aura.gameObject);
            if (f.halo != null) Destroy(f.halo.gameObject);
        }
    }
}
