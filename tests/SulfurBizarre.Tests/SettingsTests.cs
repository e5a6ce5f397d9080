using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SulfurBizarre.Tests
{
    public class SettingsTests
    {
        static string Path => Plugin.Instance.Config.ConfigFilePath;

        // The settings file rewritten with a write time the polling has not seen.
        static void WriteSettings(string text)
        {
            DateTime before = File.GetLastWriteTimeUtc(Path);
            File.WriteAllText(Path, text);
            File.SetLastWriteTimeUtc(Path, before.AddSeconds(10));
        }

        // The file back as it was, and its new write time seen, so no reload leaks into the next test.
        static void Restore(string text)
        {
            WriteSettings(text);
            Play.Do("wait 0.6");
        }

        // Job 6: a changed file is reloaded once, and a Hotkeys that first sees it only notes its
        // time; ReloadConfigKey, once bound, re-reads the file.
        [Fact]
        public void SettingsReloadOnFileChangeOnceAndOnReloadKey()
        {
            Play.Start();
            string text = File.ReadAllText(Path);
            var fresh = new GameObject("FreshHotkeys");
            try
            {
                WriteSettings(text.Replace("InfiniteQuickSlots = false", "InfiniteQuickSlots = true"));
                fresh.AddComponent<Hotkeys>();
                Play.Do("wait 1.6");
                Assert.True(Plugin.InfiniteQuickSlots.Value);
                Assert.Single(Play.Log, l => l.EndsWith("Config reloaded (file changed)"));
                UnityEngine.Object.DestroyImmediate(fresh);

                Plugin.InfiniteQuickSlots.Value = false;
                Play.Do("press F9");
                Assert.False(Plugin.InfiniteQuickSlots.Value);
                Plugin.ReloadKey.Value = Key.F9;
                Play.Do("press F9");
                Assert.True(Plugin.InfiniteQuickSlots.Value);
                Assert.True(Play.Logged("] Config reloaded"));
            }
            finally
            {
                if (fresh != null) UnityEngine.Object.DestroyImmediate(fresh);
                Restore(text);
            }
        }

        // Job 7: with the steel ball held, HandShotKey (bound) or HandShots on and the file
        // changed writes the eight hand pictures into handshots/ beside the plug-in.
        [Fact]
        public void HandShotsOnKeyAndOnFileChange()
        {
            Play.Start();
            string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "handshots");
            string[] shots = new[] { "R", "L" }.SelectMany(h => new[] { "palm", "thumb", "tips", "player" }.Select(v => h + "_" + v + ".png")).OrderBy(n => n).ToArray();
            string[] Taken() => Directory.Exists(dir) ? Directory.GetFiles(dir).Select(System.IO.Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
            Play.Do("press F8", "equip Steel Ball", "wait 0.3");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Play.Do("press F10");
            Assert.Empty(Taken());
            Plugin.HandShotKey.Value = Key.F10;
            Play.Do("press F10");
            Assert.Equal(shots, Taken());

            Directory.Delete(dir, true);
            string text = File.ReadAllText(Path);
            try
            {
                WriteSettings(text.Replace("HandShots = false", "HandShots = true"));
                Play.Do("wait 0.6");
                Assert.Equal(shots, Taken());
                Assert.True(Play.Logged("Hand shots saved to " + dir));
            }
            finally
            {
                Restore(text);
            }
        }
    }
}
