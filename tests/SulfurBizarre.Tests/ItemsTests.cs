using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GameStandIn;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using Xunit;

namespace SulfurBizarre.Tests
{
    public class ItemsTests
    {
        // Job 2: on assets loaded the ids up to 1999 are taken by deprecated fillers kept out of
        // spawn-all, the mod's items follow from 2000 in the order they were added; arm pose,
        // arm repaint and every start-up step are timed.
        [Fact]
        public void AssetsLoadedReserveIdsThenAddItemsFrom2000InOrder()
        {
            Play.Start();
            var list = AsyncAssetLoading.Instance.itemDatabase.GetRawList();
            for (int i = 0; i < list.Count; i++)
                Assert.Equal(i + 1, list[i].id.value);
            foreach (var filler in list.Skip(7).Take(1992))
                Assert.True(filler.name.StartsWith("SBR_Reserved_") && filler.deprecated && !filler.includedInSpawnAllItems, filler.name);
            var added = Play.LoadLog.Select(l => Regex.Match(l, @"Added item (\S+) \(id (\d+)")).Where(m => m.Success).ToList();
            Assert.Equal(list.Count - 1999, added.Count);
            for (int k = 0; k < added.Count; k++)
            {
                Assert.Equal(list[1999 + k].name, added[k].Groups[1].Value);
                Assert.Equal((2000 + k).ToString(), added[k].Groups[2].Value);
            }
            Assert.Equal("SBR_SteelBall", list[1999].name);
            Assert.Contains(Play.LoadLog, l => l.EndsWith("Items: reserved 1992 ids so ours start at 2000 (copies of Weapon_OldRevolver)"));
            Assert.True(RefPose.Ready);
            Assert.Contains(Play.LoadLog, l => l.EndsWith("Arms: repainted (_BaseMap)"));
            foreach (var step in new[] { "arm pose capture", "arm repaint", "steel ball", "stands", "mandom", "stands (late)" })
                Assert.Contains(Play.LoadLog, l => Regex.IsMatch(l, "Startup: " + Regex.Escape(step) + @" took \d+ ms$"));
        }

        // Job 2, DumpPrefabs: what can run again after load, the arm repaint, dumps the hands
        // material and its UV masks; Items.Dump prints a prefab's tree with its components.
        [Fact]
        public void DumpPrefabsLogsArmsMaterialAndWritesUvMasks()
        {
            Play.Start();
            string dump = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "dump");
            if (Directory.Exists(dump)) Directory.Delete(dump, true);
            Plugin.DumpPrefabs.Value = true;
            ArmLook.Run();
            Assert.True(Play.Logged("Arms material Hands, shader Universal Render Pipeline/Lit:"));
            Assert.True(File.Exists(Path.Combine(dump, "uv_Arm.L.png")) && File.Exists(Path.Combine(dump, "uv_Hand.L.png")));
            string tree = Items.Dump(Level.FindItem("Weapon_Sai").prefab.transform);
            Assert.Contains("            Sai.R [MeshFilter] [MeshRenderer] mat=Blade shader=Universal Render Pipeline/Lit", tree);
            Assert.Contains("  Arm.R [SkinnedMeshRenderer] mat=Hands", tree);
        }

        // Job 2, DoubleJumpShoesJumps: only jump modifiers above 0 are replaced; 0 leaves them.
        [Fact]
        public void MoreJumpsReplacesOnlyPositiveJumpModifiers()
        {
            Play.Start();
            var shoes = Level.FindItem("Trinket_DoubleJumpShoes").modifiersOnEquipNew;
            var jumps = shoes[0];
            var none = new AttributeModifier { attribute = EntityAttributes.JumpHeightCount, value = 0f };
            var health = new AttributeModifier { attribute = EntityAttributes.MaxHealth, value = 5f };
            shoes.Add(none);
            shoes.Add(health);
            var moreJumps = typeof(Items).GetMethod("MoreJumps", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                moreJumps.Invoke(null, null);
                Assert.Equal(1f, jumps.value);
                Plugin.ExtraJumps.Value = 3f;
                moreJumps.Invoke(null, null);
                Assert.Equal((3f, 0f, 5f), (jumps.value, none.value, health.value));
                Assert.True(Play.Logged("Extra jumps: Trinket_DoubleJumpShoes 1 -> 3"));
            }
            finally
            {
                jumps.value = 1f;
                shoes.Remove(none);
                shoes.Remove(health);
            }
        }

        // Job 3: the mod's items show their own name and description through the game's lookup;
        // a name is always the mod's own, a description only when the game has no term for it.
        [Fact]
        public void OwnNamesAndDescriptionsThroughLocalisation()
        {
            Play.Start();
            Play.Do("press F8");
            var own = UIManager.Instance.PlayerBackpackGrid.items.Select(i => i.itemDefinition).Where(d => d.name.StartsWith("SBR_")).ToList();
            Assert.NotEmpty(own);
            foreach (var d in own)
                Assert.Equal((d.displayName, d.description), (d.LocalizedDisplayName, d.LocalizedDescription));
            Assert.True(LocalizationManager.TryGetTranslation("Items/SBR_Mandom", out string name));
            Assert.Equal("Mandom", name);
            Assert.False(LocalizationManager.TryGetTranslation("Items/SBR_Nothing", out _));
            Assert.Equal("Katana", Level.FindItem("Weapon_Katana").LocalizedDisplayName);
            LocalizationManager.Terms["Items/SBR_Mandom"] = "Game name";
            LocalizationManager.Terms["Items/SBR_Mandom_description"] = "Game text";
            try
            {
                Assert.Equal(("Mandom", "Game text"), (Mandom.Def.LocalizedDisplayName, Mandom.Def.LocalizedDescription));
            }
            finally
            {
                LocalizationManager.Terms.Remove("Items/SBR_Mandom");
                LocalizationManager.Terms.Remove("Items/SBR_Mandom_description");
            }
        }

        // Job 4: the dev spawn menu lists the mod's items, but not the single Tusk acts.
        [Fact]
        public void SpawnMenuListsModItemsButNotTuskActs()
        {
            Play.Start();
            Play.Do("spawnmenu");
            var menu = DevToolsManager.Instance.spawnMenuItems;
            var expected = Items.All.Where(d => !d.name.StartsWith("SBR_Stand_tusk_act")).ToList();
            Assert.Equal(expected, menu.Where(d => d.name.StartsWith("SBR_")));
            Assert.Equal(4, Items.All.Count() - expected.Count);
            Assert.Contains(Level.FindItem("Weapon_Sai"), menu);
        }

        // Job 5: GiveKey puts the items (not the Tusk acts) in the backpack; when it is full they
        // are dropped as pickups in front of the player.
        [Fact]
        public void GiveKeyFillsBackpackOrDropsPickupsAhead()
        {
            var level = Play.Start();
            var backpack = UIManager.Instance.PlayerBackpackGrid;
            var gifts = Items.All.Where(d => !d.name.StartsWith("SBR_Stand_tusk_act")).ToList();
            Play.Do("press F8");
            Assert.Equal(Names(gifts), Names(backpack.items.Select(i => i.itemDefinition).Where(d => d.name.StartsWith("SBR_"))));
            Assert.Empty(InteractionManager.Instance.pickups);

            while (backpack.AddItem(Level.FindItem("Consumable_Ration"))) { }
            int before = backpack.items.Count;
            Play.Do("press F8");
            Assert.Equal(before, backpack.items.Count);
            Assert.Equal(Names(gifts), Names(InteractionManager.Instance.pickups.Select(p => p.item)));
            foreach (var p in InteractionManager.Instance.pickups)
                Assert.Equal(level.player.PositionInFrontOf(), p.transform.position);
        }

        static string[] Names(IEnumerable<ItemDefinition> defs) => defs.Select(d => d.name).OrderBy(n => n).ToArray();
    }
}
