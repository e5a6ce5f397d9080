// Stand-in of the game's core: the managers, item ids, calibres, damage data, breakables, hazards and rooms.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PerfectRandom.Sulfur.Core
{
    // A component the game keeps one of, reached through Instance.
    public abstract class StaticInstance<T> : MonoBehaviour where T : StaticInstance<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }

    // Game and playing are one value under two names: a run in progress.
    public enum GameState { Game = 0, playing = 0, Paused = 1 }

    public class GameManager : StaticInstance<GameManager>
    {
        public GameState gameState = GameState.Game;
        public Camera currentCamera;
        public Player PlayerScript;
        public Player[] Players = new Player[0];
        public EquipmentManager EquipmentManager;
        public LayerMask geometryMask;
        public Transform effectRoot;
        public PauseMenu pauseMenu;

        public Unit PlayerUnit => PlayerScript;
        public bool GodMode { get; private set; }

        public void SetGodMode(bool on, bool showMessage)
        {
            GodMode = on;
            if (showMessage) Debug.Log("God mode " + (on ? "on" : "off"));
        }

        // Pausing stops game time and shows the pause menu.
        public void SetPaused(bool paused)
        {
            gameState = paused ? GameState.Paused : GameState.Game;
            Time.timeScale = paused ? 0f : 1f;
            if (pauseMenu != null) pauseMenu.Show(paused);
        }

        void Update()
        {
            var kb = Keyboard.current;
            if (kb != null && kb[Key.Escape].wasPressedThisFrame) SetPaused(gameState != GameState.Paused);
        }
    }

    // Loads the game's assets; loadingDone turns true once the databases are in.
    public class AsyncAssetLoading : StaticInstance<AsyncAssetLoading>
    {
        public ItemDatabase itemDatabase;
        public UnitDatabase unitDatabase;
        public float loadedAt = -1f;
        private bool done;

        public bool loadingDone
        {
            get { return done; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                done = value;
                loadedAt = value ? Time.realtimeSinceStartup : -1f;
            }
        }

        void Update()
        {
            if (!done && itemDatabase != null && unitDatabase != null) loadingDone = true;
        }
    }

    // Assets by id: an item id is its index in the item database plus one.
    public static class AssetAccess
    {
        internal static readonly Dictionary<CaliberTypes, CaliberType> calibers = new Dictionary<CaliberTypes, CaliberType>();

        public static ItemDefinition GetAsset(ItemId id)
        {
            var db = StaticInstance<AsyncAssetLoading>.Instance != null ? StaticInstance<AsyncAssetLoading>.Instance.itemDatabase : null;
            var list = db != null ? db.GetRawList() : null;
            int i = id.value - 1;
            return list != null && i >= 0 && i < list.Count ? list[i] : null;
        }

        public static CaliberType GetAsset(CaliberTypes caliber)
        {
            return calibers.TryGetValue(caliber, out var c) ? c : null;
        }
    }

    public struct ItemId
    {
        public ushort value;

        public ItemId(ushort value) { this.value = value; }

        public static readonly ItemId None = new ItemId(0);
        public bool IsValid => value != 0;
    }

    // The game's items by asset name, in database order.
    public static class ItemIds
    {
        public static readonly ItemId Weapon_StarAndWitness = new ItemId(1);
        public static readonly ItemId Weapon_Sai = new ItemId(2);
        public static readonly ItemId Weapon_Katana = new ItemId(3);
        public static readonly ItemId Trinket_DoubleJumpShoes = new ItemId(4);
        public static readonly ItemId Consumable_Ration = new ItemId(5);
        public static readonly ItemId Weapon_OldRevolver = new ItemId(6);
        public static readonly ItemId Trinket_PocketWatch = new ItemId(7);
    }

    // Calibres in the game's order; None ends the list.
    public enum CaliberTypes { Pistol10mm, Pistol09x19Parabellum, Medium, PISTOL_CALE, PISTOL_RANDOM_1, PISTOL_RANDOM_2, None }

    [System.Flags]
    public enum DamageTypes { Default = 1, Piercing = 2, Heat = 4, Explosion = 8, Impact = 16, explosionExp = 32 }

    // Who and what a hit came from.
    public class DamageSourceData
    {
        public DamageTypes damageType = DamageTypes.Default;
        public FiredProjectileState projectile;
        public Weapon sourceWeapon;
        public Unit sourceUnit;

        public static DamageSourceData FromMeleeHit(Weapon weapon)
        {
            return new DamageSourceData
            {
                damageType = weapon != null ? weapon.GetDamageType() : DamageTypes.Default,
                sourceWeapon = weapon,
                sourceUnit = weapon != null && weapon.inventoryItem != null ? weapon.inventoryItem.Owner : null,
            };
        }
    }

    // A wall or crate that breaks under blasts and blows.
    public class Breakable : MonoBehaviour
    {
        public float health = 300f;
        public DamageTypes breaksFrom = DamageTypes.Explosion | DamageTypes.explosionExp | DamageTypes.Impact;

        public bool IsAlive => health > 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveDamage(float damage, DamageSourceData sourceData, Hitmesh.Data data, Vector3 point)
        {
            if (!IsAlive || sourceData == null || (sourceData.damageType & breaksFrom) == 0) return;
            health = Mathf.Max(0f, health - damage);
            if (health > 0f) return;
            GameSounds.Play("break", point);
            Destroy(gameObject);
        }
    }

    public enum Environment { None, SpiderWeb }

    // A hazard the player can be caught in (a web slows them) while inside its trigger.
    public class PlayerHazards : MonoBehaviour
    {
        private Environment hazardEnvironment;
        private bool destroyed;
        private List<GameObject> SpawnOnDestruction = new List<GameObject>();

        internal void Init(Environment environment, List<GameObject> spawnOnDestruction)
        {
            hazardEnvironment = environment;
            SpawnOnDestruction = spawnOnDestruction;
        }

        void Update()
        {
            var gm = GameManager.Instance;
            var c = GetComponent<Collider>();
            if (destroyed || gm == null || c == null) return;
            foreach (var p in gm.Players)
            {
                if (p == null) continue;
                if (c.bounds.Contains(p.transform.position + Vector3.up * 0.5f)) p.hazards.Add(this);
                else p.hazards.Remove(this);
            }
        }

        // A blade clears the web: the players go free and its remains are left behind.
        internal void Clear()
        {
            if (destroyed || hazardEnvironment != Environment.SpiderWeb) return;
            destroyed = true;
            TryRemoveHazardFromPlayers();
            var root = GameManager.Instance != null ? GameManager.Instance.effectRoot : null;
            foreach (var o in SpawnOnDestruction)
                if (o != null) Instantiate(o, transform.position, transform.rotation, root);
            Destroy(gameObject);
        }

        private void TryRemoveHazardFromPlayers()
        {
            var gm = GameManager.Instance;
            if (gm == null) return;
            foreach (var p in gm.Players)
                if (p != null) p.hazards.Remove(this);
        }

        void OnDestroy()
        {
            TryRemoveHazardFromPlayers();
        }
    }

    // Drops items into the world as pickups.
    public class InteractionManager : StaticInstance<InteractionManager>
    {
        public readonly List<Pickup> pickups = new List<Pickup>();

        // withForce tosses it in the game; with no physics step here it is simply placed.
        public Pickup SpawnPickup(Vector3 position, bool withForce, ItemDefinition item, Room room)
        {
            var go = new GameObject("Pickup_" + item.name);
            go.transform.position = position;
            var p = go.AddComponent<Pickup>();
            p.item = item;
            p.room = room;
            go.AddComponent<SphereCollider>().isTrigger = true;
            pickups.RemoveAll(x => x == null);
            pickups.Add(p);
            return p;
        }
    }

    // An item lying in the world.
    public class Pickup : MonoBehaviour
    {
        public ItemDefinition item;
        public Room room;
    }

    // A room of the level: units find theirs by position.
    public class Room : MonoBehaviour
    {
        public Bounds bounds;

        public static Room At(Vector3 position)
        {
            foreach (var r in FindObjectsOfType<Room>())
                if (r.bounds.Contains(position)) return r;
            return null;
        }
    }

    // The game's short sounds, made once by name.
    internal static class GameSounds
    {
        private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();

        public static AudioClip Clip(string name)
        {
            if (!clips.TryGetValue(name, out var c)) clips[name] = c = AudioClip.Create(name, 2205, 1, 22050, false);
            return c;
        }

        public static void Play(string name, Vector3 at)
        {
            AudioSource.PlayClipAtPoint(Clip(name), at);
        }
    }
}
