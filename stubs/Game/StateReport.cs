// Stand-in for the game's screen: prints what a player would see, from the game's public members.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NodeCanvas.BehaviourTrees;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.EventSystems;
using Console = System.Console;

namespace GameStandIn.Start
{
    public class StateReport
    {
        // Where each NPC was at the last state, to tell whether it moves.
        readonly Dictionary<Npc, Vector3> lastPlace = new Dictionary<Npc, Vector3>();
        int soundsSeen;

        public void Print(Level level)
        {
            var gm = GameManager.Instance;
            var p = level.player;
            Console.WriteLine($"time {Time.time:F2} s, {gm.gameState}, god mode {(gm.GodMode ? "on" : "off")}");
            Console.WriteLine($"player: {Health(p)}, at {Place(p.transform.position)}, facing {p.transform.eulerAngles.y:F0} deg");

            var held = level.equipment.GetCurrentHoldable();
            string heldText = held == null || held.ItemDefinition == null ? "nothing" : Name(held.ItemDefinition);
            if (held is Weapon w)
            {
                heldText += w.IsMelee ? (w.InAlternativeState ? ", blocking" : "") : $", ammo {w.iAmmoCurrent}";
            }
            Console.WriteLine("held: " + heldText);

            var bag = UIManager.Instance.PlayerBackpackGrid;
            Console.WriteLine($"backpack ({bag.items.Count} items, {bag.FreeCells} cells free):");
            foreach (var item in bag.items)
            {
                string about = item.itemDefinition.LocalizedDescription;
                Console.WriteLine("  " + Name(item.itemDefinition) + (about.Length > 0 ? " - " + about : ""));
            }
            var slots = p.quickSlots.Select((s, i) => $"{i + 1}: " + (s.item != null ? s.item.itemDefinition.LocalizedDisplayName : "empty"));
            Console.WriteLine("quick slots: " + string.Join(", ", slots));

            foreach (var npc in Object.FindObjectsOfType<Npc>())
            {
                Vector3 at = npc.transform.position;
                string moves = lastPlace.TryGetValue(npc, out Vector3 was)
                    ? ((at - was).magnitude > 0.01f ? $"moved {(at - was).magnitude:F2} m" : "still")
                    : "new";
                lastPlace[npc] = at;
                var tree = npc.GetComponent<BehaviourTreeOwner>();
                string mind = tree != null && tree.enabled ? "AI on" : "AI off";
                Console.WriteLine($"npc {npc.name}: {Health(npc)}, at {Place(at)}, {moves}, {mind}{(npc.Stunned ? ", stunned" : "")}");
            }

            var pickups = InteractionManager.Instance.pickups.Where(x => x != null).Select(x => x.item.LocalizedDisplayName);
            Console.WriteLine($"level: wall {(level.breakable != null ? $"{level.breakable.health:F0} hp" : "broken")}, "
                + $"web {(level.web != null ? "up" : "cut")}, pickups: {(pickups.Any() ? string.Join(", ", pickups) : "none")}");
            var es = EventSystem.current;
            string sel = es != null && es.currentSelectedGameObject != null ? es.currentSelectedGameObject.name : "nothing";
            string open = level.pauseMenu.gameObject.activeSelf ? "open" : "closed";
            Console.WriteLine($"pause menu: {open}, selected {sel}, last clicked {level.pauseMenu.lastClicked ?? "nothing"}");
            Console.WriteLine("sounds: " + Sounds());
        }

        // One-shots since the last state, each name with its count.
        string Sounds()
        {
            // Unity's AudioSource keeps no record of what it has played; here a list of played
            // one-shots, each with its clip name, is read and counted from where the last report
            // stopped.
            var played = AudioSource.Played;
            if (soundsSeen > played.Count)
            {
                soundsSeen = 0;
            }
            var counts = new List<(string name, int n)>();
            for (int i = soundsSeen; i < played.Count; i++)
            {
                int k = counts.FindIndex(c => c.name == played[i].clip);
                if (k < 0) counts.Add((played[i].clip, 1));
                else counts[k] = (counts[k].name, counts[k].n + 1);
            }
            soundsSeen = played.Count;
            if (counts.Count == 0) return "none";
            var sb = new StringBuilder();
            foreach (var (name, n) in counts)
            {
                sb.Append(sb.Length > 0 ? ", " : "").Append(name).Append(n > 1 ? " x" + n : "");
            }
            return sb.ToString();
        }

        static string Health(Unit u)
        {
            float hp = u.Stats.GetStatus(EntityAttributes.Health);
            float max = u.Stats.GetStatus(EntityAttributes.MaxHealth);
            return u.IsAlive ? $"{hp:F0}/{max:F0} hp" : "dead";
        }

        static string Place(Vector3 v) { return $"({v.x:F2}, {v.y:F2}, {v.z:F2})"; }

        static string Name(PerfectRandom.Sulfur.Core.Items.ItemDefinition def)
        {
            return $"{def.LocalizedDisplayName} [{def.name}]";
        }
    }
}
