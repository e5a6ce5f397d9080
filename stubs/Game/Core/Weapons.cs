// Stand-in of the game's weapons: held items, guns and melee weapons (shots, swings, blocks, parries), calibres.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Weapons
{
    public enum WeaponTypes { Gun, Melee }

    public enum MeleeParryTypes { Default }

    public enum ProjectileEffect { None, MeleeDust }

    public class WeaponSO : ItemDefinition
    {
        public WeaponTypes weaponType;
        public InventorySlot slotType = InventorySlot.Weapon;
        public DamageTypes damageType = DamageTypes.Default;
        public CaliberTypes caliber = CaliberTypes.None;
        public float meleeReach = 2.2f;
        // Share of a blocked hit the block stops.
        public float blockShare = 0.6f;
    }

    public class CaliberType : ScriptableObject
    {
        public Texture2D[] bulletHoleMasks;
        public Vector2 bulletScaleRange;
    }

    public class FiredProjectileState
    {
        public CaliberTypes caliberType = CaliberTypes.None;
        public ProjectileEffect effect;
    }

    // The rounds shown on a gun's model.
    public class CaliberModelVisual : MonoBehaviour
    {
    }

    // An item held in the first-person view.
    public class Holdable : MonoBehaviour
    {
        private ItemDefinition itemDefinition;
        public Vector3 weaponOffset;
        public Vector3 weaponOffsetRotation;
        public InventoryItem inventoryItem;

        public ItemDefinition ItemDefinition => itemDefinition;

        internal void SetDefinition(ItemDefinition def) { itemDefinition = def; }
    }

    public class Weapon : Holdable
    {
        // Seconds after a block begins in which a landed hit is parried.
        public const float ParryWindow = 0.4f;
        private static readonly Collider[] reach = new Collider[64];

        public int iAmmoCurrent;
        private Transform barrel;
        private AudioClip soundShot;
        private AnimationClip clip;
        private float clipTime;
        private int shots;
        internal float meleeHeld;
        internal float blockStartedAt;

        public Transform BarrelTransform => barrel;
        public bool InAlternativeState { get; internal set; }
        public bool IsMelee => ItemDefinition is WeaponSO w && w.weaponType == WeaponTypes.Melee;
        public float Damage => Stat(ItemAttributes.Damage);

        internal void Setup(Transform barrelTransform, AudioClip shot)
        {
            barrel = barrelTransform;
            soundShot = shot;
        }

        internal float Stat(ItemAttributes attribute)
        {
            var stats = inventoryItem != null ? inventoryItem.stats : new ItemStats(ItemDefinition != null ? ItemDefinition.baseAttributes : null);
            return stats.itemAttributes[(int)attribute].BaseValue;
        }

        public DamageTypes GetDamageType()
        {
            return ItemDefinition is WeaponSO w ? w.damageType : DamageTypes.Default;
        }

        // A melee weapon with fire held past the quick swing is charging.
        public bool IsMeleeCharging()
        {
            return IsMelee && meleeHeld > 0.3f;
        }

        internal void SetBlocking(bool on)
        {
            if (on && !InAlternativeState) blockStartedAt = Time.time;
            InAlternativeState = on;
        }

        // One round along the barrel: the first thing in its way that is not the player takes it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Shoot()
        {
            if (iAmmoCurrent <= 0)
            {
                GameSounds.Play("dry_fire", transform.position);
                return;
            }
            iAmmoCurrent--;
            if (soundShot != null) AudioSource.PlayClipAtPoint(soundShot, transform.position);
            Play(shots++ % 2 == 0 ? "FireRight" : "FireLeft");
            Transform from = barrel != null ? barrel : transform;
            var hits = Physics.RaycastAll(new Ray(from.position, from.forward), 200f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                var unit = h.collider.GetComponentInParent<Unit>();
                if ((unit != null && unit.isPlayer) || h.collider.transform.IsChildOf(transform)) continue;
                var source = new DamageSourceData
                {
                    damageType = GetDamageType(),
                    sourceWeapon = this,
                    sourceUnit = inventoryItem != null ? inventoryItem.Owner : null,
                    projectile = new FiredProjectileState { caliberType = ItemDefinition is WeaponSO w ? w.caliber : CaliberTypes.None },
                };
                var mesh = h.collider.GetComponentInParent<Hitmesh>();
                var breakable = h.collider.GetComponentInParent<Breakable>();
                if (mesh != null && mesh.owner != null)
                {
                    mesh.owner.ReceiveDamage(Damage, source, mesh.GetHitShape(default), h.point);
                    mesh.LeaveHole(source.projectile.caliberType, h.point);
                    if (mesh.disableOnHit) mesh.HandleDisableOnHit(h.point);
                }
                else if (breakable != null) breakable.ReceiveDamage(Damage, source, Hitmesh.Data.Default, h.point);
                break;
            }
        }

        // A swing: the nearest units in reach ahead of the view take the weapon's damage.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MeleeAttack()
        {
            GameSounds.Play("melee_swing", transform.position);
            Play("FireRight");
            var cam = GameManager.Instance != null ? GameManager.Instance.currentCamera : null;
            Transform from = cam != null ? cam.transform : transform;
            float range = ItemDefinition is WeaponSO w ? w.meleeReach : 2f;
            int n = Physics.OverlapSphereNonAlloc(from.position + from.forward * (range * 0.5f), range * 0.6f, reach, ~0, QueryTriggerInteraction.Collide);
            var nearest = new Dictionary<Unit, (Hitmesh mesh, Vector3 point, float d)>();
            for (int i = 0; i < n; i++)
            {
                var web = reach[i].GetComponent<PlayerHazards>();
                if (web != null) web.Clear();
                var mesh = reach[i].GetComponentInParent<Hitmesh>();
                if (mesh == null || mesh.owner == null || mesh.owner.isPlayer || !mesh.owner.IsAlive) continue;
                Vector3 p = reach[i].ClosestPoint(from.position);
                float d = (p - from.position).sqrMagnitude;
                if (!nearest.TryGetValue(mesh.owner, out var best) || d < best.d) nearest[mesh.owner] = (mesh, p, d);
            }
            var order = new List<(Hitmesh mesh, Vector3 point, float d)>(nearest.Values);
            order.Sort((a, b) => a.d.CompareTo(b.d));
            for (int i = 0; i < order.Count && i < 3; i++)
            {
                var (mesh, p, _) = order[i];
                mesh.TakeMeleeHit(Damage, GetDamageType(), DamageSourceData.FromMeleeHit(this), mesh.GetHitShape(default), p);
                if (mesh.owner is Npc npc) npc.ReceiveKnockback(from.forward, 120f, 40f, false, false);
            }
        }

        // A hit landed on the block in time: no damage, and the attacker staggers.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Parry(MeleeParryTypes type, Unit attacker)
        {
            GameSounds.Play("parry", transform.position);
            if (type == MeleeParryTypes.Default && attacker is Npc npc) npc.Stun(1f);
        }

        public void Inspect()
        {
            Play("Inspect");
        }

        // Starts a clip of the weapon's animator; Idle or IdleADS loop when nothing else plays.
        private void Play(string clipName)
        {
            var a = GetComponentInChildren<Animator>();
            if (a == null || a.runtimeAnimatorController == null) return;
            foreach (var c in a.runtimeAnimatorController.animationClips)
            {
                if (c.name != clipName) continue;
                clip = c;
                clipTime = 0f;
            }
        }

        // The animator's pass, before any LateUpdate poses the arms further.
        void Update()
        {
            var a = GetComponentInChildren<Animator>();
            if (a == null || !a.enabled) return;
            bool looping = clip != null && clip.name.StartsWith("Idle");
            if (clip == null || (!looping && clipTime > clip.length) || (looping && clip.name != IdleName))
                Play(IdleName);
            if (clip == null) return;
            clipTime += Time.deltaTime * a.speed;
            clip.SampleAnimation(a.gameObject, looping && clip.length > 0f ? clipTime % clip.length : clipTime);
        }

        private string IdleName => InAlternativeState && !IsMelee ? "IdleADS" : "Idle";
    }
}
