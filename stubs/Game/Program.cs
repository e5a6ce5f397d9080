// Stand-in for the game's start: the host's part only. It builds the level, loads the plug-in the
// way BepInEx does, marks the assets loaded and runs frames from typed commands.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using GameStandIn;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameStandIn.Start
{
    public static class Program
    {
        const float Step = 1f / 60f;
        internal static Level level;
        static readonly StateReport report = new StateReport();

        public static void Main()
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string home = AppContext.BaseDirectory;
            // The keyboard and gamepad are created and set as current by hand here; in Unity's
            // Input System, Keyboard.current and Gamepad.current have no public setter and follow
            // the devices that the input system adds.
            Keyboard.current = new Keyboard();
            Gamepad.current = new Gamepad();
            level = Level.Build();

            // BepInEx keeps the settings in BepInEx/config and the plug-ins in BepInEx/plugins.
            Paths.ConfigPath = Path.Combine(home, "BepInEx", "config");
            string plugins = Path.Combine(home, "BepInEx", "plugins");
            if (Directory.Exists(plugins))
            {
                Console.WriteLine($"Loaded {Chainloader.LoadPlugins(plugins).Count} plug-in(s) from {plugins}");
            }
            else
            {
                Console.WriteLine("No plug-ins folder: " + plugins);
            }
            AsyncAssetLoading.Instance.loadingDone = true;
            Console.WriteLine("Ready. Type help for the commands.");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line);
                if (line == "quit")
                {
                    break;
                }
                Command(line);
            }
        }

        // One typed command, as the player gives it.
        internal static void Command(string line)
        {
            try
            {
                Run(line.Split(' ', 2)[0], line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1).Trim() : "");
            }
            catch (FormatException)
            {
                Console.WriteLine("Bad number in: " + line);
            }
        }

        static void Run(string cmd, string arg)
        {
            string[] a = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "wait": Wait(Num(a, 0)); break;
                case "frame": Host.Frame(Num(a, 0)); break;
                case "press": Press(arg); break;
                case "fire": Hold(level.fire, a); break;
                case "alt": Hold(level.altFire, a); break;
                case "inspect": Tap(level.inspect.Set); break;
                case "equip": Equip(arg); break;
                case "look": level.player.Look(Num(a, 0), a.Length > 1 ? Num(a, 1) : 0f); break;
                case "attack": Attack(); break;
                case "use": Use((int)Num(a, 0)); break;
                case "pause": GameManager.Instance.SetPaused(true); break;
                case "resume": GameManager.Instance.SetPaused(false); break;
                case "pad": Pad(a); break;
                case "spawnmenu": SpawnMenu(); break;
                case "state": report.Print(level); break;
                case "help": Help(); break;
                default: Console.WriteLine($"Unknown command '{cmd}'; type help for the list."); break;
            }
        }

        static float Num(string[] a, int i)
        {
            if (a.Length <= i) throw new FormatException();
            return float.Parse(a[i], CultureInfo.InvariantCulture);
        }

        // Game time at 60 frames a second.
        static void Wait(float seconds)
        {
            int frames = Math.Max(0, (int)Math.Round(seconds / Step));
            for (int i = 0; i < frames; i++)
            {
                Host.Frame(Step);
            }
        }

        // Down for one frame, then up.
        static void Tap(Action<bool> set)
        {
            set(true);
            Host.Frame(Step);
            set(false);
        }

        static void Press(string name)
        {
            if (!Enum.TryParse(name, true, out Key key) || key == Key.None)
            {
                Console.WriteLine($"No key '{name}' (e.g. F8, Escape, W, Digit1).");
                return;
            }
            // A key press is written straight into the key's control with Set for one frame;
            // Unity's Input System controls have no such method, and real input reaches them as
            // state events queued from devices.
            Tap(Keyboard.current[key].Set);
        }

        // Held for N seconds, pressed once without a number, or held down / let go until the next
        // command (block, then attack while blocking).
        static void Hold(InputAction action, string[] a)
        {
            if (a.Length == 0)
            {
                Tap(action.Set);
                return;
            }
            if (a[0] == "down" || a[0] == "up")
            {
                action.Set(a[0] == "down");
                return;
            }
            action.Set(true);
            Wait(Num(a, 0));
            action.Set(false);
        }

        // A backpack item by its shown name or its asset name.
        static void Equip(string name)
        {
            ItemDefinition found = null;
            foreach (var item in UIManager.Instance.PlayerBackpackGrid.items)
            {
                var def = item.itemDefinition;
                if (string.Equals(def.LocalizedDisplayName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(def.name, name, StringComparison.OrdinalIgnoreCase))
                {
                    found = def;
                    break;
                }
            }
            if (found == null)
            {
                Console.WriteLine($"No '{name}' in the backpack (state lists it).");
                return;
            }
            var held = level.equipment.Equip(found);
            Console.WriteLine(held != null ? "Holding " + found.LocalizedDisplayName : found.LocalizedDisplayName + " cannot be held");
        }

        // The nearest living NPC hits the player once.
        static void Attack()
        {
            Npc nearest = null;
            float best = float.MaxValue;
            Vector3 at = level.player.transform.position;
            foreach (var npc in UnityEngine.Object.FindObjectsOfType<Npc>())
            {
                float d = (npc.transform.position - at).sqrMagnitude;
                if (npc.IsAlive && d < best)
                {
                    best = d;
                    nearest = npc;
                }
            }
            if (nearest == null)
            {
                Console.WriteLine("No living NPC.");
                return;
            }
            Console.WriteLine(nearest.name + " attacks");
            nearest.AttackPlayer();
        }

        // Quick slots are numbered 1 to 3 as the player sees them.
        static void Use(int slot)
        {
            var slots = level.player.quickSlots;
            if (slot < 1 || slot > slots.Length)
            {
                Console.WriteLine($"Quick slots are 1 to {slots.Length}.");
                return;
            }
            var item = slots[slot - 1].item;
            string what = item != null ? item.itemDefinition.LocalizedDisplayName : null;
            Console.WriteLine(level.player.UseQuickSlot(slot - 1) ? "Used " + what : $"Quick slot {slot} is empty");
        }

        static void Pad(string[] a)
        {
            var pad = Gamepad.current;
            string what = a.Length > 0 ? a[0] : "";
            Vector2 dir = what switch
            {
                "up" => Vector2.up,
                "down" => Vector2.down,
                "left" => Vector2.left,
                "right" => Vector2.right,
                _ => Vector2.zero,
            };
            if (what == "south")
            {
                Tap(pad.buttonSouth.Set);
            }
            else if (dir != Vector2.zero)
            {
                Tap(on => pad.dpad.Set(on ? dir : Vector2.zero));
            }
            else if (what == "stick")
            {
                var v = new Vector2(Num(a, 1), Num(a, 2));
                Tap(on => pad.leftStick.Set(on ? v : Vector2.zero));
            }
            else
            {
                Console.WriteLine("pad south | up | down | left | right | stick X Y");
            }
        }

        static void SpawnMenu()
        {
            var dev = DevToolsManager.Instance;
            dev.OpenSpawnMenu();
            Console.WriteLine($"Spawn menu: {dev.spawnMenuItems.Count} items");
            foreach (var def in dev.spawnMenuItems)
            {
                Console.WriteLine($"  {def.LocalizedDisplayName} [{def.name}, id {def.id.value}]");
            }
        }

        static void Help()
        {
            Console.WriteLine(string.Join("\n",
                "wait N          N seconds of game time (60 frames a second)",
                "frame N         one frame of N seconds",
                "press KEY       a key down for one frame, then up (F8, Escape, W...)",
                "fire N | alt N  hold fire / alt-fire for N seconds; without N press once",
                "fire down|up, alt down|up   held until up (alt down, then fire: attack while blocking)",
                "inspect         press inspect once",
                "equip NAME      hold a backpack item (its shown name or asset name)",
                "look YAW PITCH  turn the view by degrees",
                "attack          the nearest NPC hits the player once",
                "use N           use quick slot N (1-3)",
                "pause | resume  open / close the pause menu",
                "pad south | up | down | left | right | stick X Y   the gamepad, one frame",
                "spawnmenu       open the dev spawn menu and list it",
                "state           player, held item, backpack, NPCs, sounds since the last state",
                "quit            end (so does the end of input)"));
        }
    }
}
