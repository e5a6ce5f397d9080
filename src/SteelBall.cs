using System;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.Rendering;
using G = PerfectRandom.Sulfur.Core.StaticInstance<PerfectRandom.Sulfur.Core.GameManager>;

namespace SulfurBizarre
{
    //The steel ball item, built on a game melee weapon: the weapon's moves, damage and
    //block stay, its own meshes are hidden, and a ball sits in each hand.
    internal static class SteelBall
    {
        public static WeaponSO Def;

        /// <summary>
        /// Held balls are found again by these names on the weapon the game spawns; index 0 is
        /// the right hand, as in ArmPose.
        /// </summary>
        static readonly string[] BallNames = { "SBR_HeldBall.R", "SBR_HeldBall.L" };

        public static void Register()
        {
            string baseName = Plugin.SteelBallBase.Value;
            var basis = AssetAccess.GetAsset(Items.GameId(baseName)) as WeaponSO;
            // Only a melee weapon with a prefab can be copied; the error lists the ones there are.
            if (basis == null || basis.weaponType != WeaponTypes.Melee || basis.prefab == null)
            {
                Plugin.Log.LogError("Steel ball: " + baseName + " is not a melee weapon. Melee weapons: "
                    + string.Join(", ", Items.MeleeWeaponNames()));
                return;
            }
            if (Plugin.DumpPrefabs.Value)
                Plugin.Log.LogInfo("Steel ball: " + basis.name + " prefab:\n" + Items.Dump(basis.prefab.transform));

            Def = Items.Add(basis, "SBR_SteelBall", "Steel Ball",
                "Gyro's steel ball, one in each hand. Attack: throw it; it homes in on the enemy you aim at, bounces and comes back. "
                + "Charged throw (block + attack): it flies through enemies and leaves the Spin in them. "
                + "Parry with it: the attacker spins.");
            TooltipDamage.Set(Def, Plugin.ThrowDamage.Value);
            Dress(Def.prefab);
        }

        //Hides the base weapon's own meshes and puts a ball in each hand.
        static void Dress(GameObject prefab)
        {
            //The same hiding as the stands' gun: the hands stay, everything else is
            //switched off with its mesh cut.
            Material hands = Stands.Hide(prefab, true);

            var bone = Items.FindBone(prefab.transform, Plugin.SteelBallBone.Value);
            if (bone == null)
            {
                Plugin.Log.LogWarning("Steel ball: no bone " + Plugin.SteelBallBone.Value + " to hold the ball");
                return;
            }
            // A copy, so tinting it leaves the hands' own material untouched.
            var look = hands != null ? new Material(hands) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            foreach (var prop in new[] { "_MainTex", "_BaseMap" })
                if (look.HasProperty(prop)) look.SetTexture(prop, null);
            foreach (var prop in new[] { "_Color", "_BaseColor" })
                if (look.HasProperty(prop)) look.SetColor(prop, new Color(0.62f, 0.64f, 0.68f));
            look.name = "SBR_SteelBall";

            // The found bone's side comes from its name's last letter; anything but L is the right.
            int side = bone.name.EndsWith("L") ? 1 : 0;
            Hold(bone, side, look);
            var other = Items.FindBone(prefab.transform, MirrorName(bone.name));
            bool both = other != null && other != bone;
            if (both) Hold(other, 1 - side, look);
            Plugin.Log.LogInfo("Steel ball: ready (held on " + bone.name + (both ? " and " + other.name : " only") + ")");
        }

        //The other side's name: a trailing R becomes L and the other way round
        //("Wrist.R" -> "Wrist.L", "HandR" -> "HandL").
        static string MirrorName(string name)
        {
            if (name.EndsWith("R")) return name.Substring(0, name.Length - 1) + "L";
            if (name.EndsWith("L")) return name.Substring(0, name.Length - 1) + "R";
            return name;
        }

        //One held ball on the bone, at the configured offset.
        static void Hold(Transform bone, int side, Material look)
        {
            var go = new GameObject(BallNames[side]);
            go.layer = bone.gameObject.layer;
            go.transform.SetParent(bone, false);
            go.transform.localPosition = Plugin.HeldBallOffset.Value;
            go.AddComponent<MeshFilter>().sharedMesh = Assets.BallMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = look;
            mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        //Whether the held item is the steel ball.
        public static bool IsHeld(out Weapon w)
        {
            w = G.Instance?.EquipmentManager?.GetCurrentHoldable() as Weapon;
            return w != null && Def != null && w.ItemDefinition == Def;
        }

        //That hand's ball in the weapon (0 right, 1 left), or null.
        public static MeshRenderer HeldBall(Weapon w, int side)
        {
            if (w == null || side < 0 || side > 1) return null;
            foreach (var mr in w.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.name == BallNames[side]) return mr;
            return null;
        }
    }

    //With the steel ball held, the game's melee attack throws it instead; charged
    //while blocking.
    [HarmonyPatch(typeof(Weapon), nameof(Weapon.MeleeAttack))]
    internal static class SteelBallThrow
    {
        static bool Prefix(Weapon __instance)
        {
            if (!SteelBall.IsHeld(out Weapon w) || w != __instance) return true;
            try { BallThrower.Instance?.Throw(w, w.InAlternativeState); }
            catch (Exception e) { Plugin.Log.LogError("Steel ball throw: " + e); }
            // Returning false skips the game's own swing.
            return false;
        }
    }

    //A parry with the steel ball held puts the attacker on spin.
    [HarmonyPatch(typeof(Weapon), nameof(Weapon.Parry))]
    internal static class SteelBallParry
    {
        static void Postfix(Weapon __instance, MeleeParryTypes type, Unit attacker)
        {
            if (!SteelBall.IsHeld(out Weapon w) || w != __instance) return;
            try { BallThrower.Instance?.OnParry(w, type, attacker); }
            catch (Exception e) { Plugin.Log.LogError("Steel ball parry: " + e); }
        }
    }
}
