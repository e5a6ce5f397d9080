using System;
using System.Linq;
using System.Reflection;
using NodeCanvas.BehaviourTrees;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SulfurBizarre.Tests
{
    // Helpers shared by StandTests and TuskActTests.
    static class StandPlay
    {
        // Every part of the NPC takes a hit at face value (the head counts 1.5 otherwise).
        public static Npc Plain(Npc n)
        {
            foreach (var h in n.GetComponentsInChildren<Hitmesh>()) h.damageMultiplier = 1f;
            return n;
        }

        // Frames of 1/60 s until done, at most the given seconds.
        public static void Until(Func<bool> done, float seconds)
        {
            for (int i = 0; i < seconds * 60f && !done(); i++) Play.Do("frame 0.0166667");
        }

        public static bool TreeOn(Npc n) => n.GetComponent<BehaviourTreeOwner>().enabled;
    }

    public class StandTests
    {
        // Job 12: The World wears its model's arms on both arms of the gun; the gun shows
        // nothing of its own and fires no bullet (the pistols, aimed the same, do). A left arm
        // mirrored from the right keeps its faces turned out: its winding gives its normals back.
        [Fact]
        public void TheWorldWearsStandArmsAndItsGunFiresNoBullets()
        {
            var level = Play.Start();
            var soldier = Play.Ahead(level, 0, 6.5f);
            Play.Do("press F8", "equip The World");
            var w = (Weapon)level.equipment.GetCurrentHoldable();
            var parts = w.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("SBR_StandArm_")).ToList();
            foreach (var side in new[] { "Right", "Left" })
                foreach (var bone in new[] { "arm", "lower_arm", "bipedHand" })
                    Assert.Single(parts, t => t.name == "SBR_StandArm_" + bone + side);
            Assert.All(parts, t => Assert.Equal(t.name.Contains("Hand"), t.GetComponent<StandHandRoller>() != null));
            Assert.All(w.GetComponentsInChildren<Renderer>(true).Where(r => !r.name.StartsWith("SBR_StandArm_")), r => Assert.False(r.enabled));
            Assert.All(w.GetComponentsInChildren<CaliberModelVisual>(true), c => Assert.False(c.gameObject.activeSelf));

            Play.Do("fire 0.5");
            Assert.Equal(400f, Play.Health(soldier));
            Assert.Equal(24, w.iAmmoCurrent);
            Play.Do("equip Star and Witness", "fire 0.5");
            Assert.True(Play.Health(soldier) < 400f);

            var model = Stands.ById("the_world").model;
            var mirror = typeof(Stands).GetMethod("Mirror", BindingFlags.NonPublic | BindingFlags.Static);
            var hand = (Mesh)mirror.Invoke(null, new object[] { model.MeshFor(model.Find(new[] { "bipedHandRight" })) });
            Vector3[] normals = hand.normals;
            hand.RecalculateNormals();
            Assert.All(normals.Zip(hand.normals), n => Assert.True(Vector3.Dot(n.First, n.Second) > 0.99f));
        }

        // Job 13: one barrage blow: damage ahead (not behind), afterimage fists, one shed part,
        // the wall in reach broken, the web cut.
        [Fact]
        public void TheWorldBarrageHitsAheadShedsBreaksAndCuts()
        {
            var level = Play.Start();
            var soldier = StandPlay.Plain(Play.Ahead(level, 0, 2f));
            var behind = level.npcs[1];
            behind.transform.position = new Vector3(0f, 0f, -2f);
            level.breakable.transform.position = new Vector3(1.5f, 1f, 2.5f);
            Plugin.BarrageDamage.Value = 300f;
            Plugin.BarrageGhosts.Value = 3;
            Play.Do("press F8", "equip The World");

            level.fire.Set(true);
            StandPlay.Until(() => Play.Health(soldier) < 400f, 2f);
            level.fire.Set(false);
            Assert.Equal(100f, Play.Health(soldier));
            Assert.Equal(600f, Play.Health(behind));
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<Afterimage>().Length);
            Assert.Single(soldier.GetComponentsInChildren<Hitmesh>(), h => h.alreadyDisabledRenderers);
            Assert.True(level.breakable == null);
            Assert.True(level.web == null);
        }

        // Job 14: time stop holds the NPCs, one arriving meanwhile too, and lets them go on the
        // second alt, each as it was; equipping a plain weapon mid-stop ends it as well.
        [Fact]
        public void TimeStopHoldsNpcsAndArrivalsUntilResumed()
        {
            var level = Play.Start();
            var soldier = Play.Ahead(level, 0, 5f);              // alerted: it would walk up
            var idle = level.npcs[1];
            idle.GetComponent<BehaviourTreeOwner>().enabled = false;
            idle.animator.speed = 0.5f;
            Plugin.TestSpawnKey.Value = Key.F11;
            Play.Do("press F8", "equip The World", "alt", "wait 0.5", "press F11", "wait 1");
            var arrived = UnityEngine.Object.FindObjectsOfType<Npc>().Single(n => !level.npcs.Contains(n));
            Vector3 at = soldier.transform.position, arrivedAt = arrived.transform.position;
            Play.Do("wait 1");
            foreach (var n in new[] { soldier, arrived })
            {
                Assert.False(StandPlay.TreeOn(n));
                Assert.Equal(0f, n.animator.speed);
            }
            Assert.Equal(at, soldier.transform.position);
            Assert.Equal(arrivedAt, arrived.transform.position);

            Play.Do("alt", "wait 0.5");
            Assert.NotEqual(at, soldier.transform.position);
            Assert.True(StandPlay.TreeOn(soldier) && StandPlay.TreeOn(arrived));
            Assert.Equal(1f, soldier.animator.speed);
            Assert.False(StandPlay.TreeOn(idle));
            Assert.Equal(0.5f, idle.animator.speed);

            Play.Do("alt", "wait 0.1");
            Assert.False(StandPlay.TreeOn(soldier));
            Play.Do("equip Star and Witness", "wait 0.1");
            Assert.False(TimeStop.Active);
            Assert.True(StandPlay.TreeOn(soldier));
        }

        // Job 19: Love Train turns a hit meant for the player onto its attacker, or, with no
        // living source, onto the foe nearest the aim; alt again ends it.
        [Fact]
        public void LoveTrainTurnsHitsOnTheAttackerUntilToggledOff()
        {
            var level = Play.Start();
            var soldier = Play.Ahead(level, 0, 6.5f);
            soldier.attackDamage = 17f;
            Play.Do("press F8", "equip D4C", "alt", "attack");
            Assert.Equal(100f, Play.Health(level.player));
            Assert.Equal(383f, Play.Health(soldier));

            level.player.ReceiveDamage(25f, new DamageSourceData(), Hitmesh.Data.Default, null);
            Assert.Equal(100f, Play.Health(level.player));
            Assert.Equal(358f, Play.Health(soldier));

            Play.Do("alt", "wait 0.1", "attack");
            Assert.False(StandAbilities.LoveTrain);
            Assert.Equal(83f, Play.Health(level.player));
            Assert.Equal(358f, Play.Health(soldier));
        }
    }
}
