// The tests' one way of starting the game: the level, the plug-in loaded once through the BepInEx
// stand-in's loader (it keeps static state and Harmony patches for the process), and the start
// program's own typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameStandIn;
using GameStandIn.Start;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.InputSystem;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SulfurBizarre.Tests
{
    static class Play
    {
        public static readonly List<string> Log = new List<string>();
        // What the plug-in logged while it loaded and registered its items.
        public static readonly List<string> LoadLog = new List<string>();
        static bool loaded;

        // A new level; the settings go back to what the file holds.
        public static Level Start()
        {
            if (!loaded)
            {
                loaded = true;
                Keyboard.current = new Keyboard();
                Gamepad.current = new Gamepad();
                Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sbr-tests-" + System.Environment.ProcessId);
                ManualLogSource.LineWritten += line => Log.Add(line);
                Program.level = Level.Build();
                Chainloader.LoadPlugins(typeof(Plugin).Assembly);
                AsyncAssetLoading.Instance.loadingDone = true;
                LoadLog.AddRange(Log);
            }
            else
            {
                Plugin.Instance.Config.Reload();
                Program.level = Level.Build();
            }
            Do("wait 0.1");
            Log.Clear();
            AudioSource.Played.Clear();
            return Program.level;
        }

        public static void Do(params string[] commands)
        {
            foreach (string c in commands) Program.Command(c);
        }

        public static bool Logged(string part) => Log.Exists(l => l.Contains(part));

        public static float Health(Unit u) => u.Stats.GetStatus(EntityAttributes.Health);

        // An NPC put where the player's view meets it, metres ahead.
        public static Npc Ahead(Level level, int npc, float metres)
        {
            var n = level.npcs[npc];
            Transform cam = level.camera.transform;
            Vector3 at = cam.position + cam.forward * metres;
            n.transform.position = new Vector3(at.x, 0f, at.z);
            return n;
        }
    }
}
