using System.Collections.Generic;
using System.Linq;
using GameStandIn;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Xunit;

namespace SulfurBizarre.Tests
{
    public class KingCrimsonTuskTests
    {
        // Fire held for the given seconds, frame by frame: each hit on the unit as (game time, damage).
        static List<(float t, float damage)> Hits(Level level, Unit u, float seconds)
        {
            var hits = new List<(float, float)>();
            level.fire.Set(true);
            for (int i = 0; i < seconds * 60f; i++)
            {
                float before = Play.Health(u);
                Play.Do("wait 0.0167");
                if (Play.Health(u) < before) hits.Add((Time.time, before - Play.Health(u)));
            }
            level.fire.Set(false);
            return hits;
        }

        // Job 20: chops at KCChopRate, every fourth a gut punch that holds the next one back.
        [Fact]
        public void KingCrimsonChopsThenGutPunch()
        {
            var level = Play.Start();
            Plugin.KCChop.Value = 1f;
            Plugin.KCGutPunch.Value = 5f;
            Plugin.KCChopRate.Value = 4f;
            Play.Do("press F8", "equip King Crimson");
            var npc = Play.Ahead(level, 0, 2f);
            npc.Rigidbody.isKinematic = true;   // no knockback: it stays in reach
            // The chop count goes on across levels: eight hits hold two whole rounds, wherever it stood.
            var hits = Hits(level, npc, 4f).Take(8).ToList();
            Assert.Equal(8, hits.Count);
            int gut = hits.FindIndex(h => h.damage == 5f);
            Assert.InRange(gut, 0, 3);
            bool IsGut(int i) => (i - gut) % 4 == 0;
            for (int i = 0; i < hits.Count; i++)
            {
                Assert.Equal(IsGut(i) ? 5f : 1f, hits[i].damage);
                if (i == 0) continue;
                // 1 / rate after a chop; after a gut punch, 0.8 of its swing.
                float gap = IsGut(i - 1) ? Plugin.KCGutLength.Value * 0.8f : 0.25f;
                Assert.InRange(hits[i].t - hits[i - 1].t, gap - 0.03f, gap + 0.03f);
            }
        }

        // Jobs 22 and 21: Epitaph skips one hit, not the next within its cooldown; Time Erasure keeps
        // every hit off and the NPCs lose the player, and its end stuns them for EraseEndStun.
        [Fact]
        public void KingCrimsonEpitaphAndTimeErasure()
        {
            var level = Play.Start();
            Plugin.KCEraseStun.Value = 1f;
            var p = level.player;
            // Epitaph's cooldown is static: 10 s (the file's) outlasts any earlier test's skip.
            Play.Do("press F8", "wait 10", "equip King Crimson", "attack");
            Assert.Equal(100f, Play.Health(p));
            Play.Do("attack");
            Assert.Equal(90f, Play.Health(p));

            var npc = Play.Ahead(level, 0, 4f);
            Play.Do("alt", "attack");
            Assert.True(KingCrimson.Erasing);
            Assert.Equal(90f, Play.Health(p));
            Vector3 at = npc.transform.position;
            Play.Do("wait 1");
            Assert.True(npc.playerLost);
            Assert.Equal(at, npc.transform.position);

            Play.Do("alt", "wait 0.9");
            Assert.False(KingCrimson.Erasing);
            Assert.False(npc.playerLost);
            Assert.Equal(at, npc.transform.position);
            Play.Do("wait 0.2");
            Assert.NotEqual(at, npc.transform.position);
        }

        static void ToAct1()
        {
            for (int i = 0; i < 4 && Tusk.Current.id != "tusk_act1"; i++) Play.Do("inspect");
            Assert.Equal("tusk_act1", Tusk.Current.id);
        }

        // The first nail's damage on the unit, fire held up to a second.
        static float Nail(Level level, Unit u) => Hits(level, u, 1f).First().damage;

        // Job 23 (with 15 and 16's nails): inspect moves the combined Tusk on one act, Act 4 back to 1;
        // only while Tusk is held; its stand arms show in Act 4 alone.
        [Fact]
        public void TuskInspectChangesAct()
        {
            var level = Play.Start();
            Plugin.Nail1.Value = 7f;
            Plugin.Nail2.Value = 11f;
            Play.Do("press F8", "equip Tusk");
            ToAct1();
            var npc = Play.Ahead(level, 0, 5f);
            Assert.Equal(7f, Nail(level, npc));
            Play.Do("inspect");
            Assert.Equal(11f, Nail(level, npc));

            var arms = ((Weapon)level.equipment.GetCurrentHoldable()).GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.name.StartsWith("SBR_StandArm_")).ToList();
            Assert.NotEmpty(arms);
            Assert.All(arms, r => Assert.False(r.enabled));
            Play.Do("inspect", "inspect");
            Assert.Equal("tusk_act4", Tusk.Current.id);
            Assert.All(arms, r => Assert.True(r.enabled));
            Play.Do("inspect");
            Assert.All(arms, r => Assert.False(r.enabled));
            Assert.Equal(7f, Nail(level, npc));

            Play.Do("equip Sai", "inspect", "equip Tusk");
            Assert.Equal("tusk_act1", Tusk.Current.id);
        }
    }
}
