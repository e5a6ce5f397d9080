using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Xunit;

namespace SulfurBizarre.Tests
{
    // The single Tusk acts: registered, but not given by the give key, so each test gives one.
    public class TuskActTests
    {
        static void Hold(string act)
        {
            Items.Give(Stands.ById(act).def);
            Play.Do("equip Tusk Act " + act[^1], "wait 0.5");
        }

        // Job 15: a nail is a round of the game's own Shoot doing Nail1; held alt, the buzz saws
        // tick SawDamage on an NPC at the hands.
        [Fact]
        public void Act1NailsAndBuzzSaws()
        {
            var level = Play.Start();
            var soldier = StandPlay.Plain(Play.Ahead(level, 0, 5f));
            Plugin.Nail1.Value = 45f;
            Plugin.SawDamage.Value = 7f;
            Hold("tusk_act1");
            Play.Do("fire");
            Assert.Equal(355f, Play.Health(soldier));
            Assert.Equal(23, ((Weapon)level.equipment.GetCurrentHoldable()).iAmmoCurrent);

            Play.Ahead(level, 0, 1.4f);
            Play.Do("alt 0.5");
            float sawn = 355f - Play.Health(soldier);
            Assert.True(sawn >= 7f && sawn % 7f == 0f, "sawn " + sawn);
        }

        // Job 16: the homing shot into a wall leaves a hole that slides to the nearest NPC and
        // strikes it for Nail2 * 1.5; a hole that runs off the top of the wall toward an NPC
        // above it withers without a strike.
        [Fact]
        public void Act2HomingHoleSlidesToTheNearestNpc()
        {
            var level = Play.Start();
            var spider = level.npcs[2];
            Plugin.Nail2.Value = 40f;
            Hold("tusk_act2");
            spider.transform.position = new Vector3(4f, 9f, 6f);
            Play.Do("look 80 0", "alt", "wait 2");
            Assert.Equal(150f, Play.Health(spider));

            spider.transform.position = new Vector3(4f, 0f, 6f);
            Play.Do("alt");
            Assert.Equal(150f, Play.Health(spider));
            Play.Do("wait 2");
            Assert.Equal(90f, Play.Health(spider));
            Assert.Equal(400f, Play.Health(level.npcs[0]));
            Assert.Equal(600f, Play.Health(level.npcs[1]));
        }

        // Job 17: in the wormhole hits on the player are cancelled and speed is WormholeSpeed
        // times (restored on leaving even if the setting changed inside); leaving fires the
        // ten-nail burst. Dying inside also leaves it, without a burst.
        [Fact]
        public void Act3WormholeShieldsSpeedsAndBurstsOnLeaving()
        {
            var level = Play.Start();
            var soldier = StandPlay.Plain(Play.Ahead(level, 0, 4f));
            var move = level.player.movement;
            Plugin.WormholeSpeed.Value = 2f;
            Plugin.Nail3.Value = 10f;
            Hold("tusk_act3");
            Play.Do("alt", "attack");
            Assert.True(StandAbilities.InWormhole);
            Assert.Equal(100f, Play.Health(level.player));
            Assert.Equal(10f, move.movementSpeed);

            Plugin.WormholeSpeed.Value = 3f;
            Play.Do("alt", "wait 0.7");
            Assert.False(StandAbilities.InWormhole);
            Assert.Equal(5f, move.movementSpeed);
            Assert.Equal(400f - 10 * 15f, Play.Health(soldier));

            Play.Do("alt");
            level.player.Stats.SetStatus(EntityAttributes.Health, 0f);
            Play.Do("wait 0.7");
            Assert.False(StandAbilities.InWormhole);
            Assert.Equal(5f, move.movementSpeed);
            Assert.Equal(250f, Play.Health(soldier));
        }

        // Job 18: leaving Act 4's wormhole sends Infinite Rotation at the NPC nearest the aim:
        // its damage first, the Spin's ticks after.
        [Fact]
        public void Act4InfiniteRotationStrikesTheNpcNearestTheAim()
        {
            var level = Play.Start();
            var grunter = Play.Ahead(level, 1, 6.5f);
            Plugin.InfiniteRotation.Value = 250f;
            Hold("tusk_act4");
            Play.Do("alt", "wait 0.3", "alt");
            StandPlay.Until(() => Play.Health(grunter) < 600f, 3f);
            Assert.Equal(350f, Play.Health(grunter));
            Assert.Equal(400f, Play.Health(level.npcs[0]));
            Play.Do("wait 1.2");
            Assert.True(Play.Health(grunter) <= 350f - Plugin.SpinTick.Value);
        }
    }
}
