// Stand-in of the game's units: health and damage, the player, walking NPCs, hit parts and the unit database.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NodeCanvas.BehaviourTrees;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Units
{
    public enum FactionIds { NONE, GRAY_SOLDIER, GRUNTER, CRITTER }

    // Anything with health: it dies when its health reaches 0.
    public class Unit : MonoBehaviour
    {
        public bool isPlayer;
        public bool isInvulnerable;
        public bool readyForDeathBounce;
        public bool IsProtectedNpc;
        public float maxHealth = 100f;
        public EntityStats Stats;
        public Room currentRoom;

        public bool IsAlive => Stats != null && Stats.GetStatus(EntityAttributes.Health) > 0f;

        // Copies share nothing: each unit gets its own stats.
        protected virtual void Awake()
        {
            Stats = new EntityStats();
            Stats.SetStatus(EntityAttributes.MaxHealth, maxHealth);
            Stats.SetStatus(EntityAttributes.Health, maxHealth);
        }

        public void CalculateCurrentRoom()
        {
            currentRoom = Room.At(transform.position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveDamage(float damage, DamageSourceData sourceData, Hitmesh.Data data, Vector3? point)
        {
            if (!IsAlive || isInvulnerable || damage <= 0f) return;
            if (isPlayer && GameManager.Instance != null && GameManager.Instance.GodMode) return;
            float health = Mathf.Max(0f, Stats.GetStatus(EntityAttributes.Health) - damage);
            Stats.SetStatus(EntityAttributes.Health, health);
            if (this is Npc npc) npc.Alert();
            if (health <= 0f) Die();
        }

        protected virtual void Die()
        {
            GameSounds.Play(isPlayer ? "player_death" : "death", transform.position);
        }
    }

    public class Player : Unit
    {
        public Renderer[] activeHoldableRenderers = new Renderer[0];
        public ExtendedAdvancedWalkerController movement;
        public Camera playerCamera;
        public PaperdollSlot[] quickSlots;
        public HashSet<PlayerHazards> hazards;
        private float pitch;

        protected override void Awake()
        {
            base.Awake();
            hazards = new HashSet<PlayerHazards>();
            quickSlots = new PaperdollSlot[3];
            for (int i = 0; i < 3; i++) quickSlots[i] = new PaperdollSlot { exactSlot = InventorySlot.QuickUse1 + i };
        }

        // A spot on the floor a little ahead of the view.
        public Vector3 PositionInFrontOf()
        {
            Vector3 f = playerCamera != null ? playerCamera.transform.forward : transform.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 1e-6f) f = transform.forward;
            return transform.position + f.normalized * 1.5f + Vector3.up * 0.3f;
        }

        // What using an item does to its user.
        public void ConsumeItem(ItemDefinition def)
        {
            if (def == null || !IsAlive) return;
            float max = Stats.GetStatus(EntityAttributes.MaxHealth);
            Stats.SetStatus(EntityAttributes.Health, Mathf.Min(max, Stats.GetStatus(EntityAttributes.Health) + def.healOnConsume));
        }

        public void SetQuickSlot(int index, ItemDefinition def)
        {
            var slot = quickSlots[index];
            slot.item = def != null ? new InventoryItem(def, this) { paperdollSlot = slot } : null;
        }

        // Uses the item in quick slot 0..2; false when the slot is empty.
        public bool UseQuickSlot(int index)
        {
            var item = quickSlots[index].item;
            if (item == null || !IsAlive) return false;
            item.Consume();
            return true;
        }

        // Turns the body by yaw and the camera by pitch, in degrees.
        public void Look(float yaw, float pitchDelta)
        {
            transform.rotation = Quaternion.Euler(0f, yaw, 0f) * transform.rotation;
            pitch = Mathf.Clamp(pitch + pitchDelta, -85f, 85f);
            if (playerCamera != null) playerCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }
    }

    // An NPC: while its behaviour tree is enabled it walks to the player and hits them.
    public class Npc : Unit
    {
        public Animator animator;
        public Rigidbody Rigidbody;
        public bool playerLost;
        public float walkSpeed = 2.2f;
        public float attackRange = 1.6f;
        public float attackDamage = 10f;
        public float attackCooldown = 1.5f;
        public float alertRange = 6f;
        public bool alerted;
        private float unitSpeed = 1f;
        private float stunnedUntil;
        private float nextAttack;
        private float diedAt;
        private float groundY;

        void Start()
        {
            groundY = transform.position.y;
        }

        public bool Stunned => Time.time < stunnedUntil;

        public void SetUnitSpeed(float speed)
        {
            unitSpeed = speed;
        }

        public void Stun(float seconds)
        {
            stunnedUntil = Mathf.Max(stunnedUntil, Time.time + seconds);
        }

        public void ActivateBehaviour()
        {
            var tree = GetComponent<BehaviourTreeOwner>();
            if (tree != null) tree.enabled = true;
        }

        internal void Alert()
        {
            alerted = true;
        }

        // A shove: the body takes the velocity (force over mass) and slides it off.
        public void ReceiveKnockback(Vector3 direction, float force, float upForce, bool resetVelocity, bool ignoreMass)
        {
            if (Rigidbody == null || Rigidbody.isKinematic) return;
            float m = ignoreMass ? 1f : Mathf.Max(1f, Rigidbody.mass);
            Vector3 v = (direction * force + Vector3.up * upForce) / m;
            Rigidbody.linearVelocity = resetVelocity ? v : Rigidbody.linearVelocity + v;
        }

        protected override void Die()
        {
            base.Die();
            diedAt = Time.time;
            readyForDeathBounce = true;
            transform.rotation = transform.rotation * Quaternion.Euler(-90f, 0f, 0f);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            Slide(dt);
            if (!IsAlive)
            {
                // Only a fresh corpse still bounces.
                if (readyForDeathBounce && Time.time - diedAt > 1f) readyForDeathBounce = false;
                return;
            }
            var gm = GameManager.Instance;
            var player = gm != null ? gm.PlayerScript : null;
            var tree = GetComponent<BehaviourTreeOwner>();
            if (tree == null || !tree.enabled || player == null || !player.IsAlive || playerLost || Stunned) return;
            if (gm.gameState != GameState.Game) return;
            Vector3 to = player.transform.position - transform.position;
            to.y = 0f;
            float dist = to.magnitude;
            if (!alerted && dist > alertRange) return;
            alerted = true;
            if (dist > 0.01f) transform.rotation = Quaternion.LookRotation(to / dist);
            if (dist > attackRange)
                transform.position += to / dist * Mathf.Min(dist - attackRange, walkSpeed * unitSpeed * dt);
            else if (Time.time >= nextAttack && unitSpeed > 0f)
            {
                nextAttack = Time.time + attackCooldown;
                AttackPlayer();
            }
        }

        // Knockback motion: sliding on the floor, stopped by walls, falling back down.
        private void Slide(float dt)
        {
            if (Rigidbody == null) return;
            Vector3 v = Rigidbody.linearVelocity;
            if (v.sqrMagnitude < 1e-6f) return;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            var gm = GameManager.Instance;
            int walls = gm != null ? (int)gm.geometryMask : 0;
            if (flat.sqrMagnitude > 0f && Physics.Raycast(transform.position + Vector3.up, flat.normalized, out _, flat.magnitude * dt + 0.4f, walls, QueryTriggerInteraction.Ignore))
                v.x = v.z = 0f;
            Vector3 p = transform.position + v * dt;
            v.y -= 9.81f * dt;
            if (p.y <= groundY)
            {
                p.y = groundY;
                v.y = 0f;
                v *= Mathf.Max(0f, 1f - 6f * dt);
            }
            transform.position = p;
            Rigidbody.linearVelocity = v;
        }

        // One melee hit on the player; a block with a melee weapon parries it in time, else softens it.
        public void AttackPlayer()
        {
            var gm = GameManager.Instance;
            var player = gm != null ? gm.PlayerScript : null;
            if (player == null || !IsAlive) return;
            GameSounds.Play("npc_swing", transform.position);
            float damage = attackDamage;
            var w = gm.EquipmentManager != null ? gm.EquipmentManager.GetCurrentHoldable() as Weapon : null;
            if (w != null && w.IsMelee && w.InAlternativeState)
            {
                if (Time.time - w.blockStartedAt <= Weapon.ParryWindow)
                {
                    w.Parry(MeleeParryTypes.Default, this);
                    return;
                }
                damage *= 1f - (w.ItemDefinition is WeaponSO so ? so.blockShare : 0f);
            }
            player.ReceiveDamage(damage, new DamageSourceData { sourceUnit = this }, Hitmesh.Data.Default, player.transform.position + Vector3.up);
        }
    }

    public static class HitboxColliders
    {
        public struct ShapeId
        {
            public int index;
        }
    }

    // A body part of a unit: its colliders take hits for the owner; some parts come off when hit.
    public class Hitmesh : MonoBehaviour
    {
        public Unit owner;
        public bool disableOnHit;
        public bool alreadyDisabledRenderers;
        public float damageMultiplier = 1f;

        public struct Data
        {
            public HitboxColliders.ShapeId shape;
            public float multiplier;

            public static Data Default => new Data { multiplier = 1f };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeMeleeHit(float damage, DamageTypes type, DamageSourceData source, Data shape, Vector3 point)
        {
            if (owner == null) return;
            source = source ?? new DamageSourceData();
            source.damageType = type;
            owner.ReceiveDamage(damage * (shape.multiplier > 0f ? shape.multiplier : 1f), source, shape, point);
            if (source.projectile != null) LeaveHole(source.projectile.caliberType, point);
        }

        // The part comes off: its renderers go dark, gibs fly.
        public void HandleDisableOnHit(Vector3 hitPoint, bool spawnGibs = true, bool playSound = true, bool force = false)
        {
            if (alreadyDisabledRenderers || (!disableOnHit && !force)) return;
            alreadyDisabledRenderers = true;
            foreach (var r in GetComponentsInChildren<Renderer>()) r.enabled = false;
            if (playSound) GameSounds.Play("gore", hitPoint);
            if (!spawnGibs) return;
            var gibs = new GameObject("Gibs_" + name);
            gibs.transform.position = hitPoint;
            var root = GameManager.Instance != null ? GameManager.Instance.effectRoot : null;
            if (root != null) gibs.transform.SetParent(root, true);
            Destroy(gibs, 2f);
        }

        // A calibre's bullet hole on the part, sized like its holes.
        internal void LeaveHole(CaliberTypes caliber, Vector3 point)
        {
            var c = AssetAccess.GetAsset(caliber);
            if (c == null || c.bulletHoleMasks == null || c.bulletHoleMasks.Length == 0) return;
            var hole = new GameObject("BulletHole_" + caliber);
            hole.transform.SetParent(transform, false);
            hole.transform.position = point;
            hole.transform.localScale = Vector3.one * c.bulletScaleRange.y;
        }

        public bool GetClosestPoint(Unity.Mathematics.float3 position, ref HitboxColliders.ShapeId shapeId, ref Vector3 point)
        {
            var cols = GetComponents<Collider>();
            Vector3 at = position;
            float best = float.MaxValue;
            for (int i = 0; i < cols.Length; i++)
            {
                if (!cols[i].enabled) continue;
                Vector3 q = cols[i].ClosestPoint(at);
                float d = (q - at).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                shapeId = new HitboxColliders.ShapeId { index = i };
                point = q;
            }
            return best < float.MaxValue;
        }

        public Data GetHitShape(HitboxColliders.ShapeId id)
        {
            return new Data { shape = id, multiplier = damageMultiplier };
        }
    }

    public class UnitSO : ScriptableObject
    {
        public FactionIds factionId;
        public GameObject prefab;

        // The unit appears on the next frame, as the game streams it in.
        public Task<Unit> SpawnUnitAsync(MonoBehaviour host, Vector3 at, Quaternion rot)
        {
            var done = new TaskCompletionSource<Unit>();
            host.StartCoroutine(Spawn(done, at, rot));
            return done.Task;
        }

        private IEnumerator Spawn(TaskCompletionSource<Unit> done, Vector3 at, Quaternion rot)
        {
            yield return null;
            if (rot.x == 0f && rot.y == 0f && rot.z == 0f && rot.w == 0f) rot = Quaternion.identity;
            var go = Instantiate(prefab, at, rot);
            go.name = name;
            done.SetResult(go.GetComponent<Unit>());
        }
    }

    public class UnitDatabase
    {
        private readonly List<UnitSO> units;

        public UnitDatabase(List<UnitSO> units) { this.units = units; }

        public List<UnitSO> GetRawList() { return units; }
    }
}
