using System.Collections.Generic;
using System.Linq;
using GameStandIn;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

namespace SulfurBizarre.Tests
{
    public class PadAndLogTests
    {
        // Job 25: with InfiniteQuickSlots on, a quick slot's item works and stays; off it goes;
        // a backpack item and a quick-slot item that teaches recipes are used up as usual.
        [Fact]
        public void InfiniteQuickSlotsKeepOnlyQuickSlotItems()
        {
            var level = Play.Start();
            var player = level.player;
            var slots = player.quickSlots;
            var ration = Level.FindItem("Consumable_Ration");
            player.Stats.SetStatus(EntityAttributes.Health, 50f);
            Plugin.InfiniteQuickSlots.Value = true;
            Play.Do("use 1");
            Assert.Equal(80f, Play.Health(player));
            Assert.NotNull(slots[0].item);
            Assert.Contains(AudioSource.Played, p => p.clip == "eat");

            var backpack = UIManager.Instance.PlayerBackpackGrid;
            backpack.AddItem(ration);
            backpack.items.Last().Consume();
            Assert.False(backpack.HasItem(ration));
            var teaches = Object.Instantiate(ration);
            teaches.recipesTaughtOnConsume = new List<ItemDefinition> { ration };
            player.SetQuickSlot(2, teaches);
            Play.Do("use 3");
            Assert.Null(slots[2].item);

            Plugin.InfiniteQuickSlots.Value = false;
            Play.Do("use 2");
            Assert.Null(slots[1].item);
        }

        // Job 26: with DamageLog on, a mod weapon's hit logs what was asked and taken; a game
        // weapon's melee hit does not.
        [Fact]
        public void DamageLogLogsModWeaponHitsOnly()
        {
            var level = Play.Start();
            Plugin.DamageLog.Value = true;
            var soldier = Play.Ahead(level, 0, 1.5f);
            Play.Do("equip Weapon_Sai", "wait 0.2", "fire", "wait 0.3");
            Assert.True(Play.Health(soldier) < 400f);
            Assert.False(Play.Logged("Damage: "));

            Play.Do("press F8", "equip Steel Ball", "wait 0.3", "fire", "wait 1.5");
            Assert.Contains(Play.Log, l => System.Text.RegularExpressions.Regex.IsMatch(l,
                @"Damage: SBR_SteelBall asked 75 on \w+, took \d+ \(\d+ -> \d+ hp\)$"));
        }

        // Job 27: with HitchLog on, a frame over a quarter second logs one Hitch line (also while
        // paused: real time); each watcher stops after 120 lines.
        [Fact]
        public void HitchLogLogsLongFramesUpTo120Lines()
        {
            Play.Start();
            Plugin.HitchLog.Value = true;
            Play.Do("frame 0.2");
            Assert.DoesNotContain(Play.Log, l => l.Contains("] Hitch "));
            Play.Do("frame 0.5");
            Assert.Single(Play.Log, l => l.Contains("] Hitch 500 ms at ") && l.Contains("; state Game; "));

            var host = GameObject.Find("SulfurBizarre").GetComponent<HitchWatch>();
            var fresh = new GameObject("FreshHitchWatch");
            host.enabled = false;
            try
            {
                fresh.AddComponent<HitchWatch>();
                Play.Do("pause");
                Play.Log.Clear();
                for (int i = 0; i < 125; i++) Play.Do("frame 0.3");
                Assert.Equal(120, Play.Log.Count(l => l.Contains("] Hitch 300 ms at ") && l.Contains("; state Paused; ")));
            }
            finally
            {
                host.enabled = true;
                Object.DestroyImmediate(fresh);
            }
        }

        // Job 28: in the pause menu, a pad press on an inert graphic or on no focus moves focus to
        // a button (south also clicks it); during a run the fix does nothing.
        [Fact]
        public void MenuPadFixRecoversFocusOnlyInMenus()
        {
            var level = Play.Start();
            var es = EventSystem.current;
            Play.Do("pause", "pad down");
            Assert.Equal("Resume", es.currentSelectedGameObject.name);
            Assert.Null(level.pauseMenu.lastClicked);
            es.SetSelectedGameObject(null);
            Play.Do("pad down");
            Assert.Equal("Resume", es.currentSelectedGameObject.name);
            Play.Do("pause", "pad south");
            Assert.Equal(("Resume", "Resume"), (es.currentSelectedGameObject.name, level.pauseMenu.lastClicked));
            Assert.Equal(GameState.Game, GameManager.Instance.gameState);

            level.pauseMenu.lastClicked = null;
            level.pauseMenu.Show(true);
            Play.Do("pad south", "pad down");
            Assert.Equal(("Backdrop", null), (es.currentSelectedGameObject.name, level.pauseMenu.lastClicked));
            level.pauseMenu.Show(false);
        }

        // Job 29: the test keys are unbound by default; bound, they spawn an enemy ahead, toggle
        // god mode, hold a stand's fire for 2.5 s and use its ability.
        [Fact]
        public void TestKeysSpawnGodModeFireAndAbility()
        {
            var level = Play.Start();
            var gm = GameManager.Instance;
            Assert.All(new[] { Plugin.TestSpawnKey, Plugin.TestGodKey, Plugin.TestFireKey, Plugin.TestAbilityKey },
                k => Assert.Equal(Key.None, k.Value));
            Play.Do("press F12");
            Assert.False(gm.GodMode);
            Plugin.TestGodKey.Value = Key.F12;
            Play.Do("press F12");
            Assert.True(gm.GodMode);
            Play.Do("press F12");
            Assert.False(gm.GodMode);

            Plugin.TestSpawnKey.Value = Key.F11;
            Play.Do("press F11", "wait 0.05");
            var spawned = Object.FindObjectsOfType<Npc>().Except(level.npcs).Single();
            Vector3 cam = level.camera.transform.position;
            Assert.InRange(Vector3.Distance(cam, spawned.transform.position), 2.2f, 2.5f);
            Assert.True(spawned.transform.position.z > cam.z);

            Play.Do("press F8", "equip The World", "wait 0.2");
            Plugin.TestFireKey.Value = Key.F6;
            AudioSource.Played.Clear();
            Play.Do("press F6", "wait 2.3");
            Assert.Contains(AudioSource.Played, p => p.clip.StartsWith("punch_"));
            Play.Do("wait 0.3");
            AudioSource.Played.Clear();
            Play.Do("wait 0.5");
            Assert.DoesNotContain(AudioSource.Played, p => p.clip.StartsWith("punch_"));

            Plugin.TestAbilityKey.Value = Key.F7;
            Play.Do("press F7");
            Assert.True(TimeStop.Active);
            Play.Do("press F7");
            Assert.False(TimeStop.Active);
        }
    }
}
