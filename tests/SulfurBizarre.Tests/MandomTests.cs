using PerfectRandom.Sulfur.Core.Stats;
using UnityEngine;
using Xunit;

namespace SulfurBizarre.Tests
{
    public class MandomTests
    {
        // Job 24: carried, a killing hit turns the player back to where and as they were
        // MandomRewindSeconds before (not to the oldest moment); not carried, the same hit kills.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void KillingHitRewindsOnlyWithMandom(bool carried)
        {
            var level = Play.Start();
            Plugin.MandomSeconds.Value = 1f;
            var player = level.player;
            if (carried) Play.Do("press F8");
            Play.Do("wait 1");
            Vector3 then = new Vector3(-3f, 0f, -2f);
            player.transform.position = then;
            player.Stats.SetStatus(EntityAttributes.Health, 50f);
            Play.Do("wait 1.5");
            player.transform.position = new Vector3(3f, 0f, -3f);
            player.Stats.SetStatus(EntityAttributes.Health, 5f);
            Play.Do("wait 0.3", "attack");
            Assert.Equal(carried, player.IsAlive);
            if (!carried) return;
            Assert.Equal(50f, Play.Health(player));
            Assert.Equal(then, player.transform.position);
            Assert.True(Play.Logged("Mandom: time turned back 1"));
        }
    }
}
