using System;
using System.Collections.Generic;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace SulfurBizarre
{
    //Ringo's stand, carried in the backpack: while the player has it, their recent
    //place and health are kept, and a hit that would kill them turns time back instead.
    internal class Mandom : MonoBehaviour
    {
        public static ItemDefinition Def;

        struct Moment
        {
            public float time, health;
            public Vector3 place;
        }

        /// <summary>
        /// Oldest first. Only the newest moment at least MandomRewindSeconds old is kept from
        /// before that point, so the list never holds more than the rewind needs.
        /// </summary>
        static readonly List<Moment> past = new List<Moment>();
        float nextRecord;

        public static void Register()
        {
            // Mandom is a copy of the game's pocket watch, a plain carried item.
            var basis = AssetAccess.GetAsset(Items.GameId("Trinket_PocketWatch")) as ItemDefinition;
            if (basis == null)
            {
                Plugin.Log.LogError("Mandom: no pocket watch to build on");
                return;
            }
            Def = Items.Add(basis, "SBR_Mandom", "Mandom",
                "Ringo's stand. Keep it in your backpack: when a hit would take your last health, time turns back a few seconds and you stand where and as you were.");
        }

        //Whether the player carries Mandom in the backpack.
        static bool Carried()
        {
            var ui = StaticInstance<UIManager>.Instance;
            return Def != null && ui != null && ui.PlayerBackpackGrid != null && ui.PlayerBackpackGrid.HasItem(Def);
        }

        void Update()
        {
            Unit player = StaticInstance<GameManager>.Instance?.PlayerUnit;
            // Nothing is kept while the player is gone, dead or without Mandom, so a rewind never
            // goes back to a moment from before that.
            if (player == null || !player.IsAlive || !Carried()) { past.Clear(); return; }
            // A moment every tenth of a second of game time.
            if (Time.time < nextRecord) return;
            nextRecord = Time.time + 0.1f;
            past.Add(new Moment { time = Time.time, place = player.transform.position, health = player.Stats.GetStatus(EntityAttributes.Health) });
            float from = Time.time - Plugin.MandomSeconds.Value;
            while (past.Count > 1 && past[1].time <= from) past.RemoveAt(0);
        }

        /// <summary>
        /// Puts the player back at the oldest kept moment: MandomRewindSeconds ago, or as far back
        /// as the record goes when Mandom was picked up more recently. False when there is none.
        /// </summary>
        internal static bool Rewind(Unit player)
        {
            if (past.Count == 0) return false;
            Moment m = past[0];
            player.transform.position = m.place;
            player.Stats.SetStatus(EntityAttributes.Health, m.health);
            past.Clear();
            Plugin.Log.LogInfo($"Mandom: time turned back {Time.time - m.time:0.#} s");
            return true;
        }

        //Whether Mandom watches over this unit: the player, carrying it, and not already
        //kept from harm by invulnerability or god mode.
        internal static bool Guards(Unit victim)
        {
            var gm = StaticInstance<GameManager>.Instance;
            return victim != null && victim.isPlayer && !victim.isInvulnerable && !(gm != null && gm.GodMode) && Carried();
        }
    }

    //A hit that would take the player's last health is skipped, and time turns back.
    [HarmonyPatch(typeof(Unit), nameof(Unit.ReceiveDamage),
        new Type[] { typeof(float), typeof(DamageSourceData), typeof(Hitmesh.Data), typeof(Nullable<Vector3>) })]
    internal static class MandomRewind
    {
        /// <summary>
        /// Runs after LoveTrainShield, so a hit the wormhole, King Crimson or Love Train stops is
        /// never turned back.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Unit __instance, float damage, bool __runOriginal)
        {
            // A hit another prefix already cancelled stays cancelled, and nothing turns back.
            if (!__runOriginal) return false;
            try
            {
                if (!Mandom.Guards(__instance)) return true;
                if (damage < __instance.Stats.GetStatus(EntityAttributes.Health)) return true;
                // Returning false skips the game's own ReceiveDamage.
                return !Mandom.Rewind(__instance);
            }
            catch (Exception e) { Plugin.Log.LogError("Mandom: " + e); return true; }
        }
    }
}
