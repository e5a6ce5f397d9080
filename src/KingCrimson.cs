using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace SulfurBizarre
{
    //King Crimson: heavy chops with a gut punch every fourth, Time Erasure on and off,
    //and Epitaph, which skips a hit on the player every few seconds while it is held.
    internal static class KingCrimson
    {
        static int chops;
        static float epitaphReady;
        /// <summary>
        /// Every enemy that has lost track of the player during this erasure, so StopErase can
        /// give them back their sight and stun them.
        /// </summary>
        static readonly HashSet<Npc> lost = new HashSet<Npc>();
        static float scan;

        static Camera Cam => StaticInstance<GameManager>.Instance?.currentCamera;

        //True only while time is erased: hits on the player are skipped.
        public static bool Erasing { get; private set; }

        //One chop at everything in reach ahead, landed like a barrage blow. Returns true
        //when it was the gut punch.
        public static bool Chop(Weapon w, Collider[] overlap, HashSet<Unit> hitThisPunch)
        {
            // The count goes on even without a camera, so the fourth swing shown is the gut punch.
            bool gut = ++chops % 4 == 0;
            Camera cam = Cam;
            if (cam == null) return gut;
            float damage = gut ? Plugin.KCGutPunch.Value : Plugin.KCChop.Value;
            // The same reach as a barrage blow: a 1.5 m sphere 1.8 m ahead, triggers included.
            Vector3 center = cam.transform.position + cam.transform.forward * 1.8f;
            int n = Physics.OverlapSphereNonAlloc(center, 1.5f, overlap, ~0, QueryTriggerInteraction.Collide);
            hitThisPunch.Clear();
            for (int j = 0; j < n; j++)
            {
                Hitmesh mesh = StandRunner.HitmeshOf(overlap[j]);
                Unit v = mesh != null ? mesh.owner : null;
                if (!HitFeel.CanHit(v) || !hitThisPunch.Add(v)) continue;
                Vector3 c = overlap[j].ClosestPoint(cam.transform.position);
                // A chop cuts (a slice leaves the plain pistol hole); the gut punch is a blunt
                // blow that throws the enemy further.
                HitFeel.Strike(mesh, damage, gut ? DamageTypes.Impact : DamageTypes.Piercing, w, c, slice: !gut);
                HitFeel.Push(v, cam.transform.forward, gut ? 600f : 260f, gut ? 220f : 100f);
                Fx.BurstAt(c + (cam.transform.position - c).normalized * 0.3f, gut ? 0.7f : 0.4f);
            }
            StandRunner.BreakWalls(w, overlap, n, damage, cam.transform.position);
            StandRunner.ChunkOff(overlap, n, center);
            HitFeel.CutWebs(overlap, n);
            return gut;
        }

        public static void ToggleErase() { if (Erasing) StopErase(); else BeginErase(); }

        static void BeginErase()
        {
            Erasing = true;
            // Zero makes the first Tick find every enemy already there at once.
            scan = 0f;
            Plugin.Log.LogInfo("Time Erasure");
        }

        //Ends the erasure: every enemy finds the player again and stands stunned for a moment.
        //Does nothing when time is not erased.
        public static void StopErase()
        {
            if (!Erasing) return;
            Erasing = false;
            float stun = Plugin.KCEraseStun.Value;
            foreach (var n in lost)
            {
                // Enemies destroyed during the erasure compare equal to null and are passed over.
                if (n == null) continue;
                n.playerLost = false;
                if (n.IsAlive && stun > 0f) n.Stun(stun);
            }
            lost.Clear();
            Plugin.Log.LogInfo("Time resumes (enemies stunned " + stun + " s)");
            Fx.Sound("time_resume", 0.7f);
        }

        //Runs every frame: during the erasure every living enemy, new arrivals too, has lost
        //track of the player.
        public static void Tick()
        {
            if (!Erasing) return;
            scan -= Time.deltaTime;
            if (scan <= 0f)
            {
                // New arrivals are looked for twice a second; the flag is held every frame below.
                scan = 0.5f;
                foreach (var n in Object.FindObjectsOfType<Npc>())
                    if (n != null && n.IsAlive) lost.Add(n);
            }
            foreach (var n in lost)
                if (n != null && n.IsAlive) n.playerLost = true;
        }

        //Epitaph: while King Crimson is held, one hit on the player is skipped, then not again
        //until the cooldown has run out. True when this hit is skipped.
        public static bool Epitaph(Unit victim, DamageSourceData source)
        {
            if (Stands.Held(out _)?.id != "king_crimson" || Time.time < epitaphReady) return false;
            epitaphReady = Time.time + Plugin.KCEpitaphCooldown.Value;
            Unit from = source != null ? source.sourceUnit : null;
            Plugin.Log.LogInfo("Epitaph: " + victim.name + " skips the hit" + (from != null ? " from " + from.name : "")
                + " (next in " + Plugin.KCEpitaphCooldown.Value + " s)");
            return true;
        }
    }
}
