/*
 * Calls Play.Start once, then checks that the plug-in has loaded. The settings file must name all
 * eight sections, at least one Harmony patch must list Plugin.Guid among its owners, the
 * SulfurBizarre object must carry the six listed components, and a load log line must end with the
 * loaded message.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using Xunit;

namespace SulfurBizarre.Tests
{
    public class LoadTests
    {
        // Job 1: the loader starts the plug-in: its settings file, its patches, its host object.
        [Fact]
        public void LoaderWritesSettingsPatchesAndHostObject()
        {
            Play.Start();
            string cfg = File.ReadAllText(Plugin.Instance.Config.ConfigFilePath);
            foreach (var section in new[] { "KingCrimson", "D4C", "Debug", "Stands", "Items", "Consumables", "SteelBall", "Tusk" })
                Assert.Contains("[" + section + "]", cfg);
            // Gathers the owner ids of every method Harmony has patched in the process, so any
            // single patch owned by the plug-in passes.
            Assert.Contains(Plugin.Guid, Harmony.GetAllPatchedMethods().Select(m => Harmony.GetPatchInfo(m).Owners).SelectMany(o => o));
            var host = UnityEngine.GameObject.Find("SulfurBizarre");
            foreach (var t in new[] { typeof(BallThrower), typeof(StandRunner), typeof(Hotkeys), typeof(Mandom), typeof(MenuPadFix), typeof(HitchWatch) })
                Assert.NotNull(host.GetComponent(t));
            Assert.Contains(Play.LoadLog, l => l.EndsWith("SULFUR Bizarre loaded"));
        }
    }
}
