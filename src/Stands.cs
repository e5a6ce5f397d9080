using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.Rendering;
using G = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.GameManager>;

namespace SulfurBizarre
{
    //Stand items, each built on the game's dual pistols: the gun's shot sound is muted,
    //its own meshes are hidden, and the stand's arms are worn on the weapon's arm bones.
    internal static class Stands
    {
        public class Info
        {
            public string id, name, desc;
            public bool arms;
            public bool late;               //registered in the later pass
            public bool combo;              //every Tusk act in one item, with Act 4's model
            public string modelId;          //whose model dresses them, defaulting to their own
            public WeaponSO def;
            public StandModel model;
        }

        public static readonly List<Info> All = new List<Info>
        {
            new Info { id = "the_world", name = "The World", arms = true,
                desc = "Dio's stand. Fire: barrage. Aim: stop time (no limit, press again to resume)." },
            new Info { id = "tusk_act1", name = "Tusk Act 1", arms = false,
                desc = "Johnny's nails. Fire: nail bullets. Aim (hold): the fingertip nails spin up into buzz saws." },
            new Info { id = "tusk_act2", name = "Tusk Act 2", arms = false,
                desc = "Fire: stronger nail bullets. Aim: a homing shot - if it misses, its bullet hole slides along the floor or wall to the nearest enemy." },
            new Info { id = "tusk_act3", name = "Tusk Act 3", arms = false,
                desc = "Fire: stronger, faster nail bullets. Aim: drop into a wormhole (can't be hurt, move faster); aim again to climb out firing." },
            new Info { id = "tusk_act4", name = "Tusk Act 4", arms = true,
                desc = "Fire: barrage. Aim: drop into a wormhole (can't be hurt, move faster); aim again to climb out with the Infinite Rotation nail shot." },
            new Info { id = "d4c", name = "D4C", arms = true,
                desc = "Funny Valentine's stand. Fire: barrage. Aim: Love Train on or off - damage meant for you goes to the attacker." },
            new Info { id = "king_crimson", name = "King Crimson", arms = true, late = true,
                desc = "Diavolo's stand. Fire: heavy chops, every fourth a gut punch. Aim: erase time on or off - nothing can touch you and enemies lose track of you. Passive (Epitaph): every few seconds, the next hit on you is skipped." },
            new Info { id = "tusk", name = "Tusk", arms = true, late = true, combo = true, modelId = "tusk_act4",
                desc = "Johnny's stand, all four acts. Inspect (D-pad down) changes act. Act 1: nails, buzz saws. Act 2: stronger nails, sliding homing holes. Act 3: faster nails, wormhole. Act 4: barrage, wormhole with Infinite Rotation." },
        };

        //Whose item this is, if it is a stand at all.
        public static Info ById(string id)
        {
            foreach (var s in All) if (s.id == id) return s;
            return null;
        }

        public static Info Of(ItemDefinition d)
        {
            if (d == null) return null;
            // Null input is caught first, so it never matches a stand whose def has not been
            // registered yet.
            foreach (var s in All) if (s.def == d) return s;
            return null;
        }

        //The stand held now, if one is.
        public static Info Held(out Weapon w)
        {
            w = null;
            var em = G.Instance?.EquipmentManager;
            if (em == null) return null;
            // A held item that is not a weapon gives null.
            w = em.GetCurrentHoldable() as Weapon;
            if (w == null) return null;
            return Of(w.ItemDefinition);
        }

        /// <summary>
        /// Index 0 is the right side and index 1 the left. Each inner list holds alternative bone
        /// names tried in the model.
        /// </summary>
        static readonly string[][] Upper = { new[] { "armRight", "rightArm" }, new[] { "armLeft", "leftArm" } };
        static readonly string[][] Lower = { new[] { "lower_armRight", "lowerRightArm" }, new[] { "lower_armLeft", "lowerLeftArm" } };
        static readonly string[][] Hand = { new[] { "bipedHandRight" }, new[] { "bipedHandLeft" } };

        public static void Register(bool late = false)
        {
            // Every stand is a copy of this weapon; without it, nothing is registered.
            var basis = AssetAccess.GetAsset(Items.GameId("Weapon_StarAndWitness")) as WeaponSO;
            if (basis == null)
            {
                Plugin.Log.LogError("Stands: no dual pistols to build on");
                return;
            }
            foreach (var s in All)
            {
                // Each call registers only the stands of its own pass.
                if (s.late != late) continue;
                try
                {
                    s.model = StandModel.Load(s.modelId ?? s.id);
                    // Stands without arms go on even when no model is found.
                    if (s.model == null && s.arms)
                    {
                        Plugin.Log.LogWarning("Stands: " + s.id + " model missing (run tools/standexport.py)");
                        continue;
                    }
                    s.def = Items.Add(basis, "SBR_Stand_" + s.id, s.name, s.desc);
                    s.def.inventorySize = new Vector2Int(1, 1);
                    s.def.sellable = false;
                    s.def.adsEnabled = false;
                    s.def.ammoCounterPrefab = null;
                    //The stand's own icon, or its model's texture if there is none.
                    Texture2D shown = null;
                    // The combined Tusk uses the Act 1 icon. A failed load is ignored and falls
                    // back to the model's texture.
                    try { shown = Assets.LoadTexture(System.IO.Path.Combine("stands", (s.combo ? "tusk_act1" : s.id) + "_icon.png")); } catch { }
                    if (shown != null) { shown.filterMode = FilterMode.Point; shown.wrapMode = TextureWrapMode.Clamp; }
                    else if (s.model != null) shown = s.model.texture;
                    if (shown != null)
                        s.def.artwork = Sprite.Create(shown, new Rect(0, 0, shown.width, shown.height), new Vector2(0.5f, 0.5f), 100f);
                    // King Crimson shows its chop damage and Acts 1 to 3 show nail damage. The
                    // combined Tusk shows Act 1's, and every other stand, Act 4 included, shows
                    // barrage damage.
                    TooltipDamage.Set(s.def,
                        s.id == "king_crimson" ? Plugin.KCChop.Value :
                        s.id.StartsWith("tusk_act") && s.id != "tusk_act4" ? TuskStats.Damage(s.id) :
                        s.combo ? TuskStats.Damage("tusk_act1") : Plugin.BarrageDamage.Value);
                    Dress(s);
                }
                catch (Exception e) { Plugin.Log.LogError("Stands: " + s.id + ": " + e); }
            }
        }

        static void Dress(Info s)
        {
            var prefab = s.def.prefab;
            //The gun's own shot sound is cleared.
            try
            {
                // The field is looked up by name; if it is absent, nothing is changed. A
                // value-type field is reset to its default.
                var f = AccessTools.Field(typeof(Weapon), "soundShot");
                foreach (var wp in prefab.GetComponentsInChildren<Weapon>(true))
                    if (f != null) f.SetValue(wp, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Stands: gunshot mute: " + e.Message); }

            //Everything the stand does not take is made invisible rather than removed:
            //renderers are switched off and their meshes cut off.
            //The hands lend their material to the stand's arms; stands without arms
            //of their own, and the combined Tusk, keep them shown.
            Material forLook = Hide(prefab, !s.arms || s.combo);
            if (!s.arms) return;

            // A copy, so giving it the stand's texture leaves the hands' own material untouched.
            var look = forLook != null ? new Material(forLook) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            // Both names are tried, so the texture is set whichever one the shader uses.
            foreach (var prop in new[] { "_MainTex", "_BaseMap" })
                if (look.HasProperty(prop)) look.SetTexture(prop, s.model.texture);
            look.name = "SBR_Stand_" + s.id;

            for (int side = 0; side < 2; side++)
            {
                string x = side == 0 ? ".R" : ".L";
                var upper = Items.FindBone(prefab.transform, "UpperArm" + x);
                var fore = Items.FindBone(prefab.transform, "ForeArm" + x);
                var wrist = Items.FindBone(prefab.transform, "Wrist" + x);
                var knuckle = Items.FindBone(prefab.transform, "Middle.01" + x);
                // The knuckle is needed only for the hand part.
                if (upper == null || fore == null || wrist == null) continue;

                //Models listed in the config wear a mirrored right arm on the left.
                bool flip = side == 1 && ("," + Plugin.MirrorLeftArm.Value + ",").Contains("," + (s.modelId ?? s.id) + ",");
                Mesh M(Mesh m) => flip ? Mirror(m) : m;
                Vector3 V(Vector3 v) => flip ? new Vector3(-v.x, v.y, v.z) : v;
                // A mirrored left arm is built from the model's right-side bones.
                int bs = flip ? 0 : side;
                int iu = s.model.Find(Upper[bs]), il = s.model.Find(Lower[bs]), ih = s.model.Find(Hand[bs]);
                if (iu < 0) { Plugin.Log.LogWarning("Stands: " + s.id + " has no " + Upper[bs][0]); continue; }

                // The upper arm is drawn when the config asks for it. It is always drawn when
                // there is no forearm, and then it carries the parts below it.
                if (Plugin.StandUpperArm.Value || il < 0)
                    Attach(s, look, M(s.model.MeshFor(iu, il, ih)), upper, fore.localPosition,
                        il < 0 ? (Vector3?)null : V(s.model.bones[il].pivot - s.model.bones[iu].pivot), side);
                if (il >= 0)
                    Attach(s, look, M(s.model.MeshFor(il, ih)), fore, wrist.localPosition,
                        ih < 0 ? (Vector3?)null : V(s.model.bones[ih].pivot - s.model.bones[il].pivot), side);
                // King Crimson's fist ignores the fist-size setting; only reach applies to it.
                if (ih >= 0 && knuckle != null)
                    Attach(s, look, M(s.model.MeshFor(ih)), wrist, knuckle.localPosition * Plugin.StandHandReach.Value * (s.id == "king_crimson" ? 1f : Plugin.StandFistSize.Value), null, side);
            }

            Plugin.Log.LogInfo("Stands: " + s.name + " ready (" + (s.arms ? "stand arms" : "own hands") + ")");
        }

        //Hides a weapon prefab's own meshes, all but the hands when they are kept, and returns
        //the hands' material.
        internal static Material Hide(GameObject prefab, bool keepHands)
        {
            Material forLook = null;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                var mm = r.sharedMaterial;
                if (mm != null && mm.name.StartsWith("Hands"))
                {
                    if (forLook == null) forLook = mm;
                    // Keeps the hands' skinning updating even when Unity judges them off screen.
                    if (r is SkinnedMeshRenderer hs) hs.updateWhenOffscreen = true;
                    if (keepHands) continue;
                }
                // The mesh is cut as well, so a renderer that is switched back on still draws
                // nothing.
                if (r is SkinnedMeshRenderer sr) sr.sharedMesh = null;
                else if (r.TryGetComponent(out MeshFilter mf)) mf.sharedMesh = null;
                r.enabled = false;
            }
            //The gun's caliber visuals are hidden too.
            foreach (var cv in prefab.GetComponentsInChildren<CaliberModelVisual>(true)) cv.gameObject.SetActive(false);
            return forLook;
        }

        //Mirrors a mesh across X in place, its triangles turned round so their faces still face out.
        static Mesh Mirror(Mesh m)
        {
            var v = m.vertices; var n = m.normals; var t = m.triangles;
            for (int i = 0; i < v.Length; i++) { v[i].x = -v[i].x; n[i].x = -n[i].x; }
            for (int i = 0; i + 2 < t.Length; i += 3) (t[i + 1], t[i + 2]) = (t[i + 2], t[i + 1]);
            m.vertices = v; m.normals = n; m.triangles = t; m.RecalculateBounds();
            return m;
        }

        //One arm part as its own renderer on the bone, turned and scaled so that it
        //reaches the next joint, with a configurable roll about its own length.
        static void Attach(Info s, Material look, Mesh mesh, Transform bone, Vector3 childLocal, Vector3? toNext, int side)
        {
            // With no next joint, the direction comes from the mesh's own far end.
            Vector3 dir = toNext ?? StandModel.FarEnd(mesh);
            // A zero direction or a zero child offset would leave the rotation and length
            // undefined, so the part is left out.
            if (dir.sqrMagnitude < 1e-6f || childLocal.sqrMagnitude < 1e-10f) return;

            var go = new GameObject("SBR_StandArm_" + mesh.name);
            go.layer = bone.gameObject.layer;
            go.transform.SetParent(bone, false);

            // The roll is mirrored for the left side.
            float roll = Plugin.StandArmRoll.Value * (side == 0 ? 1f : -1f);
            var rot = Quaternion.FromToRotation(dir, childLocal) * Quaternion.AngleAxis(roll, dir);
            // Stretches the part to reach the joint: a child 0.3 away with a direction of length
            // 0.15 gives a scale of 2.
            float len = childLocal.magnitude / dir.magnitude;
            go.transform.localRotation = rot * Quaternion.FromToRotation(Vector3.up, dir);
            float t = Plugin.StandArmThickness.Value;
            // Thickness scales only X and Z; the length lies along Y.
            go.transform.localScale = new Vector3(len * t, len, len * t);
            //The vertices are turned back by the same amount, so the part keeps its
            //place while its length lies along the transform's up axis.
            var undo = Quaternion.Inverse(Quaternion.FromToRotation(Vector3.up, dir));
            var v = mesh.vertices; var n = mesh.normals;
            for (int i = 0; i < v.Length; i++) { v[i] = undo * v[i]; n[i] = undo * n[i]; }
            mesh.vertices = v; mesh.normals = n; mesh.RecalculateBounds();

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = look;
            mr.shadowCastingMode = ShadowCastingMode.Off;

            //Only the hand's own part carries the roller.
            if (!toNext.HasValue)
            {
                var roller = go.AddComponent<StandHandRoller>();
                roller.rest = go.transform.localRotation;
                roller.side = side;
                roller.kc = s.id == "king_crimson";
            }
        }
    }

    //Holds the hand part at its rest rotation turned by the configured roll, mirrored
    //for the left side.
    public class StandHandRoller : MonoBehaviour
    {
        public Quaternion rest;
        public int side;
        public bool kc;

        /// <summary>
        /// Rebuilt from rest every frame, so the roll never accumulates and config changes apply at
        /// once.
        /// </summary>
        void LateUpdate()
        {
            float roll = Plugin.StandHandRoll.Value + (kc ? Plugin.KCHandRoll.Value : 0f);
            transform.localRotation = rest * Quaternion.AngleAxis(side == 0 ? roll : -roll, Vector3.up);
        }
    }

    //The Tusk acts' own stats, stepping up act by act.
    public static class TuskStats
    {
        /// <summary>
        /// Any id other than Act 1 or Act 2 gets Act 3's values.
        /// </summary>
        public static float Damage(string id) => id == "tusk_act1" ? Plugin.Nail1.Value : id == "tusk_act2" ? Plugin.Nail2.Value : Plugin.Nail3.Value;
        public static CaliberTypes Caliber(string id) => id == "tusk_act1" ? CaliberTypes.PISTOL_CALE : id == "tusk_act2" ? CaliberTypes.PISTOL_RANDOM_1 : CaliberTypes.PISTOL_RANDOM_2;
        /// <summary>
        /// Act 3 fires at 6, Act 2 at 4.5, and anything else, Act 1 included, at 3.
        /// </summary>
        public static float Rate(string id) => id == "tusk_act3" ? 6f : id == "tusk_act2" ? 4.5f : 3f;
    }

    //A stand's weapon fires no shot of its own unless the stand runner asks for it,
    //and its ammo never runs out.
    [HarmonyPatch(typeof(Weapon), nameof(Weapon.Shoot))]
    static class StandNoBullets
    {
        static bool Prefix(Weapon __instance)
        {
            if (Stands.Of(__instance.ItemDefinition) == null) return true;
            if (StandRunner.GameShot) return true;                  //the deferred shot is the weapon's own
            // Ammo is kept at one or more, so the stand never runs dry.
            __instance.iAmmoCurrent = Mathf.Max(__instance.iAmmoCurrent, 1);
            // Returning false skips the game's own Shoot.
            return false;
        }
    }
}
