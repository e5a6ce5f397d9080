using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using PerfectRandom.Sulfur.Core.Stats;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// After a melee hit from one of the mod's own weapons has landed, write
    /// down what was asked for and what was taken, so it can be seen rather
    /// than guessed at. At most one line per unit every half second.
    /// </summary>
    [HarmonyPatch(typeof(Hitmesh), nameof(Hitmesh.TakeMeleeHit))]
    static class DamageCheck
    {
        /// <summary>
        /// A __state of -1 tells the postfix to skip: logging is off, the hitmesh has no owner, or
        /// the weapon's definition name lacks the SBR_ prefix.
        /// </summary>
        static void Prefix(Hitmesh __instance, DamageSourceData source, out float __state)
        {
            __state = -1f;
            try
            {
                if (!Plugin.DamageLog.Value || __instance.owner == null) return;
                Weapon w = source.sourceWeapon;
                if (w == null || w.ItemDefinition == null || !w.ItemDefinition.name.StartsWith("SBR_"))
                    return;
                // Health is read before the hit so the postfix can subtract what is left
                // afterwards.
                __state = __instance.owner.Stats.GetStatus(EntityAttributes.Health);
            }
            catch { }
        }

        static void Postfix(Hitmesh __instance, float damage, DamageSourceData source, float __state)
        {
            if (__state < 0f) return;
            try
            {
                Unit u = __instance.owner;
                // A unit hit again within half a second of its last logged line is skipped.
                if (lastLog.TryGetValue(u, out float t) && Time.time - t < 0.5f) return;
                lastLog[u] = Time.time;
                float left = u.Stats.GetStatus(EntityAttributes.Health);
                // Example: 120 hp before and 85 after logs "took 35 (120 -> 85 hp)", whatever
                // damage was asked.
                Plugin.Log.LogInfo(string.Format(
                    "Damage: {0} asked {1:0} on {2}, took {3:0} ({4:0} -> {5:0} hp)",
                    source.sourceWeapon.ItemDefinition.name, damage, u.name, __state - left, __state, left));
            }
            catch { }
        }

        static readonly Dictionary<Unit, float> lastLog = new Dictionary<Unit, float>();
    }

    /// <summary>
    /// The weapon info panel reads damage off the weapon's attribute table.
    /// Put the real number there so the panel shows it.
    /// </summary>
    static class TooltipDamage
    {
        public static void Set(ItemDefinition def, float damage)
        {
            if (def == null) return;
            // The table is rebuilt as a new list; a null table starts empty.
            var list = def.baseAttributes != null
                ? new List<ItemAttributeContainer>(def.baseAttributes)
                : new List<ItemAttributeContainer>();
            // Only the first Damage entry is replaced; with none, one is appended.
            int i = list.FindIndex(a => a.attribute == ItemAttributes.Damage);
            var e = new ItemAttributeContainer { attribute = ItemAttributes.Damage, value = damage };
            if (i >= 0) list[i] = e; else list.Add(e);
            def.baseAttributes = list;
        }
    }
}
