using System.Linq;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Xunit;

namespace SulfurBizarre.Tests
{
    public class SteelBallTests
    {
        // The steel ball given (GiveKey) and held; the weapon the game spawned for it.
        static Weapon Hold()
        {
            Play.Do("press F8", "equip Steel Ball", "wait 0.2");
            Assert.True(SteelBall.IsHeld(out Weapon w));
            return w;
        }

        static bool FxShown(string sheet) => Object.FindObjectsOfType<FxSprite>().Any(f => f.name == "SBR_Fx_" + sheet);

        // Job 8: a ball in each palm (0 the right hand), placed at ArmPose's palm point; a block
        // turns the hands and shows the gold charge flare.
        [Fact]
        public void BallsSitInBothPalmsAndBlockRaisesThem()
        {
            Play.Start();
            Weapon w = Hold();
            var pose = new ArmPose(w.transform);
            string[] sides = { ".R", ".L" };
            for (int side = 0; side < 2; side++)
            {
                MeshRenderer ball = SteelBall.HeldBall(w, side);
                Assert.Equal("SBR_HeldBall" + sides[side], ball.name);
                Assert.True(ball.enabled);
                Assert.True(Vector3.Distance(pose.PalmPoint(side), ball.transform.position) < 0.001f);
                Vector3 own = Items.FindBone(w.transform, "Middle.01" + sides[side]).position;
                Vector3 other = Items.FindBone(w.transform, "Middle.01" + sides[1 - side]).position;
                Assert.True(Vector3.Distance(own, ball.transform.position) < 0.1f);
                Assert.True(Vector3.Distance(other, ball.transform.position) > 0.2f);
            }
            Assert.Null(SteelBall.HeldBall(w, 2));
            Assert.Null(SteelBall.HeldBall(null, 0));

            Vector3 wrist = Items.FindBone(w.transform, "Wrist.R").position;
            Assert.False(FxShown("fx_golden"));
            Play.Do("alt down", "wait 0.2");
            Assert.True(Vector3.Distance(wrist, Items.FindBone(w.transform, "Wrist.R").position) > 0.02f);
            Assert.True(FxShown("fx_golden"));
            Play.Do("alt up", "wait 0.1");
            Assert.False(FxShown("fx_golden"));
        }

        // Job 9: a throw strikes the NPC ahead for ThrowDamage; that hand is empty until the ball is back.
        [Fact]
        public void ThrowHitsAheadAndComesBack()
        {
            var level = Play.Start();
            Weapon w = Hold();
            var npc = Play.Ahead(level, 0, 8f);
            float before = Play.Health(npc);
            Play.Do("fire", "wait 0.3");
            Assert.Equal(1, Enumerable.Range(0, 2).Count(s => SteelBall.HeldBall(w, s).enabled));
            Play.Do("wait 2");
            Assert.Equal(before - Plugin.ThrowDamage.Value, Play.Health(npc));
            Assert.True(SteelBall.HeldBall(w, 0).enabled && SteelBall.HeldBall(w, 1).enabled);
        }

        // Job 10: a charged throw breaks the wall in its way; the NPC it strikes spins until it dies,
        // long past SpinDuration.
        [Fact]
        public void ChargedThrowBreaksWallAndSpinsUntilDeath()
        {
            var level = Play.Start();
            Plugin.SpinDuration.Value = 0.5f;
            Hold();
            var npc = level.npcs[1];
            npc.transform.position = new Vector3(3f, 0f, 11f);
            Play.Do("look 15.3 0", "alt down", "wait 0.3", "fire", "alt up", "wait 1");
            Assert.True(level.breakable == null);
            float hurt = Play.Health(npc);
            Assert.True(hurt < 600f - Plugin.ChargedDamage.Value + 1f);
            Play.Do("wait 1");
            Assert.True(Play.Health(npc) < hurt);
            Play.Do("wait 8");
            Assert.False(npc.IsAlive);
        }

        // Job 11: a parried attacker takes SpinTick every half second for SpinDuration, then no more.
        [Fact]
        public void ParrySpinsAttackerForSpinDuration()
        {
            var level = Play.Start();
            Plugin.SpinDuration.Value = 1.5f;
            Hold();
            var npc = Play.Ahead(level, 0, 1.5f);
            Play.Do("alt down", "wait 0.1", "attack", "wait 2.5", "alt up");
            float lost = 400f - Play.Health(npc);
            Assert.InRange(lost / Plugin.SpinTick.Value, 3f, 4f);
            Assert.Equal(0f, lost % Plugin.SpinTick.Value);
            Play.Do("wait 2");
            Assert.Equal(400f - lost, Play.Health(npc));
        }

        // A base weapon that is not a melee weapon adds no item and names the melee weapons there are.
        [Fact]
        public void RegisterRejectsNonMeleeBase()
        {
            Play.Start();
            var def = SteelBall.Def;
            Plugin.SteelBallBase.Value = "Weapon_StarAndWitness";
            SteelBall.Register();
            Assert.Same(def, SteelBall.Def);
            Assert.Contains(Play.Log, l => l.Contains("Weapon_StarAndWitness is not a melee weapon")
                && l.Contains("Weapon_Sai") && l.Contains("Weapon_Katana"));
        }
    }
}
