using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.UI;

namespace SulfurBizarre
{
    /// <summary>Act IV wormhole + Love Train.</summary>
    internal static class StandAbilities
    {
        // ---- Act IV — the wormhole -----------------------------------
        // Toggle: entering the wormhole scales movement speed, opens a dark hole at your feet and lays
        // an animated tunnel over the screen; damage to the player is blocked meanwhile. Leaving starts
        // the cooldown and opens another hole, then Act IV sends an Infinite Rotation nail at the foe
        // nearest your aim, while other stands fire a nail burst.
        private static float act4Ready;
        private static GameObject tunnel;
        private static RawImage tunnelImg;
        private static Texture2D[] tunnelFrames;

        private static Camera Cam => StaticInstance<GameManager>.Instance?.currentCamera;

        private static float low;                  // camera descent state for Act IV: 0 above, 1 low
        private static Transform lowCam;           // the camera the descent was last computed for
        private static Vector3 lowWritten;         // localPosition the camera held after the last frame's pass
        private static Vector3 lowOffset;          // descent offset of the moment, remembered for re-reads

        /// <summary>
        /// Wormhole descent: while in the wormhole the camera eases down toward the player's feet plus the configured eye
        /// height, without changing view direction. The offset is kept separately, so if nothing else moved the camera since
        /// the last pass it is first taken back out; otherwise the camera's new position is the base.
        /// </summary>
        public static void LowCamera()
        {
            // Moves at 4 per second, so a full descent or return takes 0.25 s. It is updated
            // before the camera check, so it keeps easing even with no camera.
            low = Mathf.MoveTowards(low, InWormhole ? 1f : 0f, Time.deltaTime * 4f);
            Camera cam = Cam;
            if (cam == null) return;
            Transform t = cam.transform;
            // A new camera transform resets the state, so an offset made for the old camera is
            // never subtracted from this one.
            if (t != lowCam) { lowCam = t; lowWritten = t.localPosition; lowOffset = Vector3.zero; }
            // If the camera still holds exactly what the last pass wrote, nothing else moved it,
            // so our old offset is subtracted to get the base back. Otherwise another writer set
            // it this frame and its value is the base. Without this step the offset would pile up
            // every frame.
            Vector3 written = t.localPosition == lowWritten ? lowWritten - lowOffset : t.localPosition;   // step back the offset we made last pass
            lowOffset = Vector3.zero;
            if (low > 0f)
            {
                Unit player = StaticInstance<GameManager>.Instance?.PlayerUnit;
                if (player != null)
                {
                    // The local position goes through the parent into world space so it can be
                    // compared with the player's world y.
                    Vector3 at = t.parent != null ? t.parent.TransformPoint(written) : written;   // where local component writes actually land
                    // The drop is the camera's height above feet plus eye height, eased by low,
                    // and never negative, so the camera only goes down. For example, camera y 1.8,
                    // player y 0 and eye height 0.5 give 1.3 at low 1 and 0.65 at low 0.5.
                    float drop = Mathf.Max(0f, at.y - (player.transform.position.y + Plugin.WormholeEyeHeight.Value))
                                 * Mathf.SmoothStep(0f, 1f, low);
                    // kept in the camera's parent axes so the next pass can recognise and discard it
                    lowOffset = t.parent != null ? t.parent.InverseTransformVector(Vector3.down * drop) : Vector3.down * drop;
                }
            }
            t.localPosition = written + lowOffset;
            lowWritten = t.localPosition;
        }

        public static bool InWormhole { get; private set; }
        private static float holeSpeed = 1f;     // movement multiplier applied while in the wormhole

        private static Vector3 Feet()
        {
            Unit u = StaticInstance<GameManager>.Instance?.PlayerUnit;
            // 0.3 m above the player's origin; Vector3.zero with no player.
            return u != null ? u.transform.position + Vector3.up * 0.3f : Vector3.zero;
        }

        public static void ToggleWormhole(StandRunner host, Weapon w, Stands.Info info)
        {
            if (InWormhole) { LeaveWormhole(host, w, info); return; }
            // The cooldown gates only entry; leaving is always allowed.
            if (Time.time < act4Ready) return;
            ExtendedAdvancedWalkerController ctl = StaticInstance<GameManager>.Instance?.PlayerScript?.movement;
            if (ctl == null) return;
            InWormhole = true;
            Fx.Sound("wormhole_in", 0.6f);
            // The floor of 0.1 keeps the later division away from zero.
            holeSpeed = Mathf.Max(0.1f, Plugin.WormholeSpeed.Value);
            ctl.movementSpeed *= holeSpeed;
            Vortex(Feet());                                                     // dark hole opens at your feet
            ShowTunnel(true);                                                   // animated tunnel overlay
        }
        public static void LeaveWormhole(StandRunner host = null, Weapon w = null, Stands.Info info = null)
        {
            if (!InWormhole) return;
            // Cleared before anything else, so a second call returns at the guard above.
            InWormhole = false;
            Fx.Sound("wormhole_out", 0.6f);
            act4Ready = Time.time + Plugin.WormholeCooldown.Value;
            ExtendedAdvancedWalkerController ctl = StaticInstance<GameManager>.Instance?.PlayerScript?.movement;
            // Divides by the multiplier saved on entry, not the current config value, so a setting
            // changed mid-wormhole still restores the original speed.
            if (ctl != null) ctl.movementSpeed /= holeSpeed;
            holeSpeed = 1f;
            ShowTunnel(false);
            // Calls without host, weapon or info (the forced exit from TickWormhole) still restore
            // speed and start the cooldown, but open no hole and fire nothing.
            if (host == null || w == null || info == null) return;
            Vortex(Feet());                                                     // another hole at your feet on exit
            if (info.id == "tusk_act4")
            {
                Npc target = NearestToAim(35f, 30f);                            // Act IV: infinite rotation in the direction of view
                if (target != null) host.StartCoroutine(InfiniteRotation(w, target));
            }
            else host.StartCoroutine(NailBurst(host, w, info));                 // Act III: burst the moment you walk back through
        }

        /// <summary>Per-frame upkeep: leaves the wormhole when the player is gone or dead, and animates the tunnel overlay.</summary>
        public static void TickWormhole()
        {
            if (!InWormhole) return;
            GameManager gm = StaticInstance<GameManager>.Instance;
            if (gm == null || gm.PlayerUnit == null || !gm.PlayerUnit.IsAlive) { LeaveWormhole(); return; }
            if (tunnel != null)
            {
                tunnel.SetActive(Fx.Visible);
                // 10 frames per second, so the 12-frame loop repeats every 1.2 s.
                if (tunnelFrames != null) tunnelImg.texture = tunnelFrames[(int)(Time.time * 10f) % tunnelFrames.Length];
            }
        }

        private static IEnumerator NailBurst(StandRunner host, Weapon w, Stands.Info info)
        {
            // Ten nails 0.05 s apart; stops early if the weapon is destroyed.
            for (int i = 0; i < 10 && w != null; i++)
            {
                host.ShootNail(w, info, true);
                yield return new WaitForSeconds(0.05f);
            }
        }

        /// <summary>A spinning gold nail leaves from the camera and homes in on the target for up to 8 seconds, striking it on contact.</summary>
        private static IEnumerator InfiniteRotation(Weapon w, Npc target)
        {
            Fx.Sound("infinite_rotation", 0.7f);
            yield return new WaitForSeconds(0.15f);
            Camera cam = Cam;
            // The target is checked again after the 0.15 s wind-up. Nothing has been spawned yet,
            // so there is nothing to clean up.
            if (target == null || !target.IsAlive || cam == null) yield break;
            // Starts 0.5 m ahead of and 0.15 m below the camera.
            Vector3 start = cam.transform.position + cam.transform.forward * 0.5f - cam.transform.up * 0.15f;
            FxSprite nail = Fx.Spawn("fx_nail_gold", start, 0.3f, 30f, 0f, Color.white, null, null, true);
            nail.rollSpeed = 2400f;
            FxSprite lines = Fx.Spawn("fx_lines", start, 0.6f, 24f, 0f, Fx.Gold, null, null, true);
            lines.follow = nail.transform;
            lines.rollSpeed = -1600f;
            Fx.GoldenAt(start + cam.transform.forward * 0.4f, 0.8f, 0.5f, null);
            Vector3 pos = start;
            Vector3 vel = cam.transform.forward * 18f;
            float elapsed = 0f;
            // Ends on contact, when the target dies or is destroyed, or after 8 s. In every case
            // the sprites are removed below.
            while (target != null && target.IsAlive && elapsed < 8f)
            {
                elapsed += Time.deltaTime;
                Vector3 aim = target.transform.position + Vector3.up * 1.1f;
                // Turns at up to 8 rad/s and changes speed by up to 30 per second toward 24, so
                // the launch speed of 18 reaches 24 after 0.2 s.
                vel = Vector3.RotateTowards(vel, (aim - pos).normalized * 24f, Time.deltaTime * 8f, Time.deltaTime * 30f);
                pos += vel * Time.deltaTime;
                nail.transform.position = pos;
                // Contact radius is 0.6, measured to the aim point 1.1 m above the target's
                // origin.
                if ((aim - pos).magnitude < 0.6f)
                {
                    Hitmesh h = target.GetComponentInChildren<Hitmesh>();
                    if (h != null) HitFeel.Strike(h, Plugin.InfiniteRotation.Value, DamageTypes.Default | DamageTypes.Heat | DamageTypes.Explosion, w, pos);
                    StandRunner.ChunkNearest(target, pos);
                    Fx.BurstAt(pos, 1.2f, true);
                    Fx.GoldenAt(pos, 1.2f, 0.7f, null);
                    BallThrower.Instance?.SpinDamage(w, target, true);
                    break;
                }
                yield return null;
            }
            if (nail != null) Object.Destroy(nail.gameObject);
            if (lines != null) Object.Destroy(lines.gameObject);
        }

        private static void ShowTunnel(bool on)
        {
            if (!on)
            {
                if (tunnel != null) Object.Destroy(tunnel);
                tunnel = null;
                return;
            }
            if (tunnelFrames == null) tunnelFrames = MakeTunnel();
            tunnel = new GameObject("SBR_WormholeTunnel");
            Object.DontDestroyOnLoad(tunnel);
            Canvas c = tunnel.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = -100;
            GameObject o = new GameObject("smoke");
            o.transform.SetParent(tunnel.transform, false);
            tunnelImg = o.AddComponent<RawImage>();
            tunnelImg.texture = tunnelFrames[0];                        // start it showing before the first tick
            tunnelImg.raycastTarget = false;
            RectTransform rt = tunnelImg.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Twelve frames of a swirling tunnel: transparent in the middle, darkening toward the edges, with a gold glow just
        /// inside the rim. The arms come from three log spirals broken up by Perlin noise; their phase steps by 2π/12 per frame.
        /// </summary>
        private static Texture2D[] MakeTunnel()
        {
            const int N = 256, F = 12;
            Texture2D[] frames = new Texture2D[F];
            Color32[] px = new Color32[N * N];
            for (int f = 0; f < F; f++)
            {
                // The three spirals shift by -ph, +2ph and -3ph, all whole multiples, so frame 12
                // would equal frame 0 and the loop has no seam.
                float ph = Mathf.PI * 2f * f / F;
                for (int yy = 0; yy < N; yy++)
                    for (int xx = 0; xx < N; xx++)
                    {
                        float nx = (xx + 0.5f) / N * 2f - 1f, ny = (yy + 0.5f) / N * 2f - 1f;
                        // Scaled so a corner is 1.25 and an edge midpoint about 0.88. Since dark
                        // ramps over 0.36 to 0.9, the screen edges are almost fully dark.
                        float rn = Mathf.Sqrt(nx * nx + ny * ny) / 1.4142f * 1.25f;
                        float a = Mathf.Atan2(ny, nx);
                        // The +0.08 keeps the logarithm finite at the centre pixel.
                        float warp = 0.5f * Mathf.Sin(5f * a + 6f * Mathf.Log(rn + 0.08f) - ph)
                                   + 0.3f * Mathf.Sin(9f * a - 4f * Mathf.Log(rn + 0.08f) + 2f * ph + 1.3f)
                                   + 0.2f * Mathf.Sin(14f * a + 10f * Mathf.Log(rn + 0.08f) - 3f * ph + 2.1f);
                        float mask = Mathf.PerlinNoise(xx * 0.035f, yy * 0.035f) * 0.6f + Mathf.PerlinNoise(xx * 0.09f + 40f, yy * 0.09f) * 0.4f;
                        float d = rn + warp * 0.07f + (mask - 0.5f) * 0.16f;     // swirl edges and jagged holes in one mask
                        float dark = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.36f, 0.9f, d));      // darkening toward the edges
                        float glow = Mathf.Exp(-Mathf.Pow((d - 0.4f) / 0.04f, 2f)) * Mathf.Max(0f, warp) * 0.5f;   // just inside the rim, arm crests
                        // With no glow, opacity tops out at 0.96.
                        float opaq = Mathf.Min(1f, dark * 0.96f + glow * 0.5f);
                        // gh is the glow's share of the opacity; it is guarded against dividing by
                        // a near-zero opacity.
                        float gh = opaq > 0.001f ? Mathf.Min(1f, glow / opaq) : 0f;
                        float bri = 0.06f + 0.12f * (0.5f + 0.5f * warp) * mask;                       // arms 0.06-0.18
                        Color col = Color.Lerp(new Color(bri, bri, bri * 1.05f), new Color(1f, 0.77f, 0.33f), gh);   // #FFC454 at the glow's peak
                        // Every pixel is rewritten each frame, so one buffer serves all twelve
                        // textures.
                        px[yy * N + xx] = new Color32((byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), (byte)(opaq * 255));
                    }
                Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
                t.SetPixels32(px); t.Apply(false, true);
                Object.DontDestroyOnLoad(t);
                frames[f] = t;
            }
            return frames;
        }

        /// <summary>A black disc laid flat at the given point that pops open and closes again.</summary>
        private static void Vortex(Vector3 at)
        {
            GameObject g = new GameObject("SBR_WormholeHole");
            // Rotating 90° about X lays the XY disc flat. The 0.02 lift keeps it off the surface
            // below.
            g.transform.SetPositionAndRotation(at + Vector3.up * 0.02f, Quaternion.Euler(90f, 0f, 0f));
            g.AddComponent<MeshFilter>().sharedMesh = HoleMesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = HoleMaterial;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            g.AddComponent<HoleOpen>();
        }

        // the hole's mesh + material — built once on first use
        private static Mesh holeMesh;
        private static Mesh HoleMesh
        {
            get
            {
                if (holeMesh != null) return holeMesh;
                const int segs = 32;                          // triangle fan around the centre vertex
                Vector3[] vs = new Vector3[segs + 1];
                // Six indices per segment give both windings.
                int[] tris = new int[segs * 6];               // the back face too: the disc reads from either side of its plane
                for (int i = 0; i < segs; i++)
                {
                    float a = i * Mathf.PI * 2f / segs;
                    vs[i + 1] = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 0.5f;
                    int n = (i + 1) % segs;
                    tris[i * 6] = 0; tris[i * 6 + 1] = i + 1; tris[i * 6 + 2] = n + 1;
                    tris[i * 6 + 3] = 0; tris[i * 6 + 4] = n + 1; tris[i * 6 + 5] = i + 1;
                }
                holeMesh = new Mesh { vertices = vs, triangles = tris };
                holeMesh.RecalculateNormals();
                holeMesh.RecalculateBounds();
                return holeMesh;
            }
        }
        private static Material holeMaterial;
        private static Material HoleMaterial
        {
            get
            {
                if (holeMaterial != null) return holeMaterial;
                Shader sh = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Sprites/Default");   // unlit, so scene light never changes it
                holeMaterial = new Material(sh);
                // Set both ways so the disc is black under either shader.
                if (holeMaterial.HasProperty("_BaseColor")) holeMaterial.SetColor("_BaseColor", Color.black);   // URP Unlit reads _BaseColor, not .color
                holeMaterial.color = Color.black;
                return holeMaterial;
            }
        }

        // ---- Love Train: a ring of gold pillars ------------------------
        // Toggle: gold pillars spin in a circle around the player. While it is on, damage to the
        // player is cancelled and turned back on its source (or the foe nearest the aim), with a
        // gold-burst hit FX.
        public static bool LoveTrain { get; private set; }

        public static void ToggleLoveTrain(MonoBehaviour host)
        {
            // Switching off only clears the flag; the running routine notices next frame and
            // removes the pillars.
            if (LoveTrain) { LoveTrain = false; return; }
            LoveTrain = true;
            Fx.Sound("love_train", 0.6f);
            host.StartCoroutine(LoveTrainRoutine());
        }
        public static void StopLoveTrain() => LoveTrain = false;

        private static IEnumerator LoveTrainRoutine()
        {
            Pillars(true);
            ShowGlow(true);
            while (LoveTrain)
            {
                TurnPillars();
                yield return null;
            }
            Pillars(false);
            ShowGlow(false);
        }

        /// <summary>
        /// Damage veto for the player: return true and the hit is cancelled. Blocked inside the wormhole, by King Crimson's
        /// erase or Epitaph, and by Love Train, which strikes the damage's source (or the foe nearest the aim) instead.
        /// </summary>
        public static bool Redirect(Unit victim, float damage, DamageSourceData source)
        {
            // The order matters: the wormhole and King Crimson checks block outright, and Love
            // Train only acts once those have passed.
            if (victim == null || !victim.isPlayer) return false;            // only the player's damage is intercepted
            if (InWormhole) return true;                                     // the wormhole blocks all damage
            if (KingCrimson.Erasing) return true;
            if (KingCrimson.Epitaph(victim, source)) return true;            // KC's foresight
            if (!LoveTrain) return false;
            // The source is used only if it is a living non-player unit. Otherwise it is the
            // nearest foe within 40 m at any angle, since 180° excludes nothing.
            Unit attacker = source.sourceUnit != null && !source.sourceUnit.isPlayer && source.sourceUnit.IsAlive
                ? source.sourceUnit : NearestToAim(40f, 180f);
            if (attacker != null)
            {
                Hitmesh h = attacker.GetComponentInChildren<Hitmesh>();
                if (h != null)
                {
                    Weapon w = StaticInstance<GameManager>.Instance.EquipmentManager?.GetCurrentHoldable() as Weapon;
                    // The same damage amount is dealt back, and only while a Weapon is held.
                    if (w != null) HitFeel.Strike(h, damage, DamageTypes.Default | DamageTypes.Heat | DamageTypes.Explosion, w,
                        attacker.transform.position + Vector3.up);
                    Fx.BurstAt(attacker.transform.position + Vector3.up, 0.8f, true);
                }
            }
            // The hit is cancelled whether or not anyone was found to take it back.
            return true;
        }

        private static readonly List<Transform> pillars = new List<Transform>();
        private static GameObject pillarRoot;
        private static Sprite pillarSprite;
        // One material for every pillar, made once; each renderer keeps its own colour.
        private static Material pillarMaterial;
        private static GameObject glow;

        private static Npc NearestToAim(float range, float maxAngle)
        {
            Camera cam = Cam;
            if (cam == null) return null;
            Npc best = null;
            float bestScore = float.MaxValue;
            foreach (Npc n in Object.FindObjectsOfType<Npc>())
            {
                if (n == null || !n.IsAlive) continue;
                // Measured to a point 1 m above the unit's origin.
                Vector3 to = n.transform.position + Vector3.up - cam.transform.position;
                if (to.magnitude > range) continue;
                float ang = Vector3.Angle(cam.transform.forward, to);
                if (ang > maxAngle) continue;
                // Angle counts double, so 10° at 20 m and 5° at 30 m both score 40. On a tie the
                // first one found is kept.
                float score = ang * 2f + to.magnitude;
                if (score < bestScore) { bestScore = score; best = n; }
            }
            return best;
        }


        private static void Pillars(bool on)
        {
            // The list is cleared together with the root so TurnPillars never moves destroyed
            // transforms.
            if (!on) { if (pillarRoot != null) Object.Destroy(pillarRoot); pillarRoot = null; pillars.Clear(); return; }
            if (pillarSprite == null) pillarSprite = MakePillar();
            pillarRoot = new GameObject("SBR_LoveTrainPillars");
            Object.DontDestroyOnLoad(pillarRoot);
            // At least one pillar, even if the setting is zero or negative.
            int n = Mathf.Max(1, Plugin.LoveTrainPillars.Value);
            for (int i = 0; i < n; i++)
            {
                GameObject g = new GameObject("pillar");
                g.transform.SetParent(pillarRoot.transform, false);
                SpriteRenderer sr = g.AddComponent<SpriteRenderer>();
                sr.sprite = pillarSprite;
                Shader sh = Shader.Find("Sprites/Default");
                if (sh != null && pillarMaterial == null) pillarMaterial = new Material(sh);
                if (sh != null) sr.sharedMaterial = pillarMaterial;
                sr.color = new Color(1f, 0.85f, 0.35f, Plugin.LoveTrainPillarAlpha.Value);
                sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                sr.receiveShadows = false;
                pillars.Add(g.transform);
            }
            // Placed right away so the pillars don't show at the origin for a frame.
            TurnPillars();
        }

        private static void TurnPillars()
        {
            if (pillarRoot == null) return;
            Unit player = StaticInstance<GameManager>.Instance?.PlayerUnit;
            Camera cam = Cam;
            pillarRoot.SetActive(Fx.Visible && player != null);
            if (player == null) return;
            float r = Plugin.LoveTrainPillarRadius.Value, h = 4f;
            // 25° per second, one full turn every 14.4 s.
            float spin = Time.time * 25f;
            for (int i = 0; i < pillars.Count; i++)
            {
                float a = (spin + 360f * i / pillars.Count) * Mathf.Deg2Rad;
                // The sprite is 0.25 × 1 m at 128 pixels per unit. With a scale of (0.9, 4) and a
                // centre 1.7 m up, it spans from 0.3 m below the player's origin to 3.7 m above
                // it.
                Vector3 pos = player.transform.position + new Vector3(Mathf.Cos(a) * r, h * 0.5f - 0.3f, Mathf.Sin(a) * r);
                pillars[i].position = pos;
                if (cam != null)
                {
                    // Flattened so pillars turn only about the vertical and stay upright. The
                    // length check keeps LookRotation away from a zero vector when the camera sits
                    // on the pillar.
                    Vector3 d = cam.transform.position - pos; d.y = 0f;
                    if (d.sqrMagnitude > 1e-4f) pillars[i].rotation = Quaternion.LookRotation(-d.normalized, Vector3.up);
                }
                pillars[i].localScale = new Vector3(0.9f, h, 1f);
            }
        }

        private static Sprite MakePillar()
        {
            Texture2D t = new Texture2D(32, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color32[] px = new Color32[32 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 32; x++)
                {
                    float across = Mathf.Abs((x + 0.5f) / 32f * 2f - 1f);                 // 0 at centre, 1 at edges
                    float along = (y + 0.5f) / 128f;
                    float core = Mathf.Pow(1f - across, 1.6f);                            // bright centre, transparent edges
                    // Fully opaque between 20% and 80% of the height; it fades out toward both
                    // ends.
                    float fade = Mathf.SmoothStep(0f, 1f, Mathf.Min(along, 1f - along) * 5f);
                    float a = Mathf.Clamp01(core * fade);
                    byte o = (byte)(200 + 55f * (1f - across));
                    px[y * 32 + x] = new Color32(255, o, (byte)(120 + 100f * (1f - across)), (byte)(a * 255));
                }
            t.SetPixels32(px); t.Apply(false, true);
            Object.DontDestroyOnLoad(t);
            return Sprite.Create(t, new Rect(0, 0, 32, 128), new Vector2(0.5f, 0.5f), 128f);
        }

        private static void ShowGlow(bool on)
        {
            if (!on)
            {
                if (glow != null) Object.Destroy(glow);
                glow = null;
                return;
            }
            glow = new GameObject("SBR_LoveTrainGlow");
            Object.DontDestroyOnLoad(glow);
            Canvas c = glow.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = -100;
            GameObject child = new GameObject("light");
            child.transform.SetParent(glow.transform, false);
            Image img = child.AddComponent<Image>();
            // faint warm tint over the whole screen
            img.color = new Color(1f, 0.85f, 0.35f, 0.16f);
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }

    /// <summary>Runs every unit's incoming damage through StandAbilities.Redirect; a vetoed hit is skipped.</summary>
    [HarmonyPatch(typeof(Unit), nameof(Unit.ReceiveDamage),
        new System.Type[] { typeof(float), typeof(DamageSourceData), typeof(Hitmesh.Data), typeof(System.Nullable<Vector3>) })]
    internal static class LoveTrainShield
    {
        private static bool Prefix(Unit __instance, float damage, DamageSourceData sourceData)
        {
            // Returning false skips the original ReceiveDamage. If Redirect throws, the hit goes
            // through unchanged.
            try { return !StandAbilities.Redirect(__instance, damage, sourceData); }
            catch { return true; }
        }
    }

    /// <summary>
    /// The hole's lifetime: it scales up from nothing, holds at full size, then shrinks away and destroys itself.
    /// </summary>
    internal class HoleOpen : MonoBehaviour
    {
        private const float Size = 1.3f;
        private const float Open = 0.12f;
        private const float Hold = 0.2f;
        private const float Close = 0.35f;
        private float t;
        private void Update()
        {
            t += Time.deltaTime;
            // Opens over 0.12 s, holds for 0.2 s and closes over 0.35 s, 0.67 s in total. Full
            // size is 1.3 m across, from the mesh's 0.5 radius.
            float s = t < Open ? Mathf.SmoothStep(0f, 1f, t / Open)
                : t < Open + Hold ? 1f
                : 1f - Mathf.SmoothStep(0f, 1f, (t - Open - Hold) / Close);
            transform.localScale = Vector3.one * Size * Mathf.Max(0f, s);
            if (t >= Open + Hold + Close) Destroy(gameObject);
        }
    }
}
