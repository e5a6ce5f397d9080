using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace SulfurBizarre
{
    /// <summary>
    /// Landing the mod's own hits: who can be hit, the shove that goes with a
    /// hit, the hit itself as a melee hit that marks like a bullet, and cutting
    /// spider webs out of the way.
    /// </summary>
    static class HitFeel
    {
        public static bool CanHit(Unit u)
        {
            // A dead unit still counts while it is ready for its death bounce.
            return u != null && !u.isPlayer && !u.isInvulnerable
                   && (u.IsAlive || u.readyForDeathBounce);
        }

        /// <summary>
        /// Knocks an NPC back along the flattened direction; with no direction
        /// to speak of, away from the camera.
        /// </summary>
        public static void Push(Unit u, Vector3 dir, float force, float up)
        {
            // Only NPCs are pushed; other units are left alone.
            Npc n = u as Npc;
            if (n == null) return;
            // Flattened so the shove is horizontal; lift comes only from up.
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f)
            {
                dir = n.transform.position - Camera.main.transform.position;
            }
            dir.y = 0f;
            try { n.ReceiveKnockback(dir.normalized, force, up, true, false); }
            catch { }
        }

        /// <summary>
        /// The caliber with the largest bullet hole, so a hit that passes for it
        /// leaves a mark to match. Worked out once and logged.
        /// </summary>
        static CaliberTypes BigCaliber
        {
            get
            {
                // None marks "not yet worked out"; after the first search the result is reused.
                if (bigCaliber != CaliberTypes.None) return bigCaliber;
                bigCaliber = CaliberTypes.Pistol09x19Parabellum;
                float best = 0f;
                // Ties keep the earlier caliber; with no caliber holding bullet hole masks and a
                // scale above 0, the 9x19 default stays.
                for (CaliberTypes c = CaliberTypes.Pistol10mm; c < CaliberTypes.None; c++)
                {
                    try
                    {
                        // An error on one caliber skips it without ending the search.
                        CaliberType t = AssetAccess.GetAsset(c);
                        if (t == null || t.bulletHoleMasks == null || t.bulletHoleMasks.Length == 0) continue;
                        if (t.bulletScaleRange.y > best)
                        {
                            best = t.bulletScaleRange.y;
                            bigCaliber = c;
                        }
                    }
                    catch { }
                }
                Plugin.Log.LogInfo("Stand hits tear holes like " + bigCaliber);
                return bigCaliber;
            }
        }

        /// <summary>
        /// Land a hit as a melee hit from the weapon, on the hit shape nearest to
        /// `near`. A `slice` passes for the plain pistol caliber; any other hit
        /// for the given caliber, or else for the one with the largest hole.
        /// </summary>
        public static void Strike(Hitmesh h, float damage, DamageTypes type,
                                  Weapon w, Vector3 near, bool slice = false,
                                  CaliberTypes? caliber = null)
        {
            if (h == null || w == null) return;
            DamageSourceData ds = DamageSourceData.FromMeleeHit(w);
            // The projectile state gives the melee hit a caliber, so it leaves that caliber's
            // hole.
            ds.projectile = new FiredProjectileState
            {
                caliberType = slice ? CaliberTypes.Pistol09x19Parabellum
                    : caliber ?? BigCaliber,
                effect = ProjectileEffect.MeleeDust
            };
            Hitmesh.Data shape = Hitmesh.Data.Default;
            Vector3 place = near;
            try
            {
                HitboxColliders.ShapeId id = default;
                Vector3 p = default;
                // With no closest point or an error, the default shape and the given point are
                // used.
                if (h.GetClosestPoint(new Unity.Mathematics.float3(near.x, near.y, near.z), ref id, ref p))
                {
                    shape = h.GetHitShape(id);
                    place = p;
                }
            }
            catch { }
            // This goes through the patched TakeMeleeHit, so hits from SBR_ weapons are logged by
            // DamageCheck.
            h.TakeMeleeHit(damage, type, ds, shape, place);
        }

        /// <summary>
        /// Private fields reached by name; a renamed field makes these fail when the class loads.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerHazards, Environment> envRef =
            AccessTools.FieldRefAccess<PlayerHazards, Environment>("hazardEnvironment");
        static readonly AccessTools.FieldRef<PlayerHazards, bool> destroyedRef =
            AccessTools.FieldRefAccess<PlayerHazards, bool>("destroyed");
        static readonly AccessTools.FieldRef<PlayerHazards, System.Collections.Generic.List<GameObject>> spawnRef =
            AccessTools.FieldRefAccess<PlayerHazards, System.Collections.Generic.List<GameObject>>("SpawnOnDestruction");

        /// <summary>
        /// Cuts a spider web away: marks it destroyed so it is not cut twice,
        /// lets go of the players caught in it, spawns what it leaves behind
        /// under the effect root and destroys it.
        /// </summary>
        public static void CutWeb(Collider c)
        {
            PlayerHazards hz;
            if (c == null || !c.TryGetComponent(out hz)) return;
            if (envRef(hz) != Environment.SpiderWeb || destroyedRef(hz)) return;
            // Marked first because Destroy is deferred to the end of the frame; a second cut in
            // the same frame returns early.
            destroyedRef(hz) = true;
            // Skipped when the method is not found, since then the reference is null.
            try { releasePlayers?.Invoke(hz, null); } catch { }
            var spawn = spawnRef(hz);
            Transform effectRoot = GameManager.Instance?.effectRoot;
            if (spawn != null)
            {
                foreach (var obj in spawn)
                    if (obj != null)
                        GameObject.Instantiate(obj, hz.transform.position, hz.transform.rotation, effectRoot);
            }
            GameObject.Destroy(hz.gameObject);
        }

        /// <summary>
        /// n is the hit count from a fill-in overlap query; entries past n are not read.
        /// </summary>
        public static void CutWebs(Collider[] overlap, int n)
        {
            for (int i = 0; i < n; i++) CutWeb(overlap[i]);
        }

        static readonly System.Reflection.MethodInfo releasePlayers =
            AccessTools.Method(typeof(PlayerHazards), "TryRemoveHazardFromPlayers");

        static CaliberTypes bigCaliber = CaliberTypes.None;

        /// <summary>
        /// Cuts every web a ray passes through, nearest first. Triggers and units
        /// are passed through; any other solid thing in the way ends it.
        /// </summary>
        public static void CutWebsAlong(Ray ray, float max)
        {
            // Triggers are included; the sort is needed because RaycastAll returns hits in no set
            // order.
            RaycastHit[] hits = Physics.RaycastAll(ray, max, ~0, QueryTriggerInteraction.Collide);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                PlayerHazards hz;
                // Any hazard is handed to CutWeb, which ignores hazards that are not webs; the ray
                // goes on past them.
                if (h.collider.TryGetComponent(out hz))
                {
                    CutWeb(h.collider);
                    continue;
                }
                if (h.collider.isTrigger
                    || h.collider.GetComponentInParent<Unit>() != null) continue;
                break;
            }
        }
    }
}
