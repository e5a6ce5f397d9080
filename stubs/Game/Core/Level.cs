// Stand-in of the game's level: a small arena built in code, with the player, NPCs, a breakable wall,
// a spider web and a pause menu, over managers that live for the whole session.
//
// How a host drives it (every step of the game runs in components' Update, so UnityEngine.Host.Frame(dt)
// moves it on):
//   var level = Level.Build();   // unloads the old scene, (first time) makes the managers and databases
//   load the plug-in, then run frames: AsyncAssetLoading sets loadingDone on the first frame.
//   equip:      level.equipment.Equip(def)  (def from UIManager.Instance.PlayerBackpackGrid.items[i].itemDefinition,
//               or Level.FindItem("Weapon_Sai")); level.equipment.GetCurrentHoldable() is the held item.
//   fire / alt: level.fire.Set(true|false), level.altFire.Set(true|false)  (held across frames; guns fire at
//               their rate, melee weapons swing on the press and block while alt is held).
//   inspect:    level.inspect.Set(true), one frame, level.inspect.Set(false).
//   look:       level.player.Look(yawDegrees, pitchDegrees).  Walking: keys W/A/S/D on Keyboard.current.
//   NPC attack: level.npcs[i].AttackPlayer()  (NPCs also walk up and attack by themselves once alerted:
//               player within 6 m, or hurt).
//   quick slot: level.player.UseQuickSlot(0..2); level.player.quickSlots[i].item.
//   pause menu: GameManager.Instance.SetPaused(true|false) (or Escape); level.pauseMenu.lastClicked;
//               it opens with its inert backdrop selected; the game itself does no pad navigation.
//   spawn menu: DevToolsManager.Instance.OpenSpawnMenu(), .spawnMenuItems.
//   state:      player.Stats / IsAlive, npc.Stats / transform.position / IsAlive, item.LocalizedDisplayName,
//               breakable (null once broken), web (null once cut), InteractionManager.Instance.pickups,
//               GameManager.Instance.gameState / GodMode, AudioSource.Played.
using System.Collections.Generic;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Movement;
using PerfectRandom.Sulfur.Core.Units;
using EZCameraShake;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace GameStandIn
{
    public class Level
    {
        public const int GeometryLayer = 9;
        public static Level Current;

        public Player player;
        public Camera camera;
        public Camera weaponCamera;
        public EquipmentManager equipment;
        public InputAction fire = new InputAction("Fire");
        public InputAction altFire = new InputAction("AltFire");
        public InputAction inspect = new InputAction("Inspect");
        public readonly List<Npc> npcs = new List<Npc>();
        public Breakable breakable;
        public PlayerHazards web;
        public PauseMenu pauseMenu;
        public EventSystem eventSystem;
        public Room room;

        // A game item (or a mod's) by asset name.
        public static ItemDefinition FindItem(string name)
        {
            foreach (var d in AsyncAssetLoading.Instance.itemDatabase.GetRawList())
                if (d != null && d.name == name) return d;
            return null;
        }

        public static Level Build()
        {
            Host.UnloadScene();
            Content.Boot();
            var lv = new Level();
            var gm = GameManager.Instance;
            gm.SetGodMode(false, false);
            gm.SetPaused(false);
            UIManager.Instance.PlayerBackpackGrid.items.Clear();
            UIManager.Instance.InventoryUI.IsOpened = false;
            InteractionManager.Instance.pickups.Clear();
            DevToolsManager.Instance.spawnMenuItems.Clear();

            var roomGo = new GameObject("Arena");
            lv.room = roomGo.AddComponent<Room>();
            lv.room.bounds = new Bounds(new Vector3(0f, 3f, 7f), new Vector3(16f, 6f, 26f));
            gm.effectRoot = new GameObject("Effects").transform;
            gm.geometryMask = 1 << GeometryLayer;
            var stone = new Color(0.35f, 0.33f, 0.3f);
            Content.Block("Floor", new Vector3(0f, -0.5f, 7f), new Vector3(16f, 1f, 26f), GeometryLayer, stone);
            Content.Block("Wall.N", new Vector3(0f, 3f, 20f), new Vector3(16f, 6f, 0.5f), GeometryLayer, stone);
            Content.Block("Wall.S", new Vector3(0f, 3f, -6f), new Vector3(16f, 6f, 0.5f), GeometryLayer, stone);
            Content.Block("Wall.E", new Vector3(8f, 3f, 7f), new Vector3(0.5f, 6f, 26f), GeometryLayer, stone);
            Content.Block("Wall.W", new Vector3(-8f, 3f, 7f), new Vector3(0.5f, 6f, 26f), GeometryLayer, stone);

            lv.BuildPlayer(gm);
            foreach (var (unit, at) in new[] { ("CorruptedSoldier", new Vector3(-1.5f, 0f, 7f)),
                                              ("CondemnedGrunter", new Vector3(1.5f, 0f, 9f)),
                                              ("CaveSpider", new Vector3(4f, 0f, 6f)) })
            {
                var so = AsyncAssetLoading.Instance.unitDatabase.GetRawList().Find(u => u.name == unit);
                var npc = Object.Instantiate(so.prefab, at, Quaternion.LookRotation(-new Vector3(at.x, 0f, at.z))).GetComponent<Npc>();
                npc.name = unit;
                npc.ActivateBehaviour();
                npc.CalculateCurrentRoom();
                lv.npcs.Add(npc);
            }

            var wall = Content.Block("CrackedWall", new Vector3(3f, 1f, 8f), new Vector3(2f, 2f, 0.3f), GeometryLayer, new Color(0.5f, 0.45f, 0.4f));
            lv.breakable = wall.AddComponent<Breakable>();
            var web = Content.Block("SpiderWeb", new Vector3(-0.5f, 1f, 3.5f), new Vector3(3f, 2f, 1f), 0, new Color(0.9f, 0.9f, 0.9f, 0.5f));
            web.GetComponent<BoxCollider>().isTrigger = true;
            lv.web = web.AddComponent<PlayerHazards>();
            lv.web.Init(Environment.SpiderWeb, new List<GameObject> { Content.webShreds });

            lv.BuildPauseMenu(gm);
            Current = lv;
            return lv;
        }

        private void BuildPlayer(GameManager gm)
        {
            var go = new GameObject("Player");
            player = go.AddComponent<Player>();
            player.isPlayer = true;
            player.movement = go.AddComponent<ExtendedAdvancedWalkerController>();
            equipment = go.AddComponent<EquipmentManager>();
            var camGo = new GameObject("PlayerCamera") { tag = "MainCamera" };
            camGo.transform.SetParent(go.transform, false);
            camGo.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            camera = camGo.AddComponent<Camera>();
            camera.fieldOfView = 90f;
            camGo.AddComponent<CameraShaker>();
            var wGo = new GameObject("WeaponCamera");
            wGo.transform.SetParent(camGo.transform, false);
            weaponCamera = wGo.AddComponent<Camera>();
            weaponCamera.fieldOfView = 60f;
            weaponCamera.nearClipPlane = 0.01f;
            player.playerCamera = camera;
            equipment.Init(weaponCamera, fire, altFire, inspect);
            gm.PlayerScript = player;
            gm.Players = new[] { player };
            gm.currentCamera = camera;
            gm.EquipmentManager = equipment;
            player.CalculateCurrentRoom();

            var backpack = UIManager.Instance.PlayerBackpackGrid;
            foreach (var name in new[] { "Weapon_StarAndWitness", "Weapon_Sai", "Weapon_Katana", "Trinket_DoubleJumpShoes" })
                backpack.AddItem(FindItem(name));
            player.SetQuickSlot(0, FindItem("Consumable_Ration"));
            player.SetQuickSlot(1, FindItem("Consumable_Ration"));
            equipment.Equip(FindItem("Weapon_StarAndWitness"));
        }

        // An overlay canvas: a backdrop holding Resume / Options / Quit, hidden until paused.
        private void BuildPauseMenu(GameManager gm)
        {
            eventSystem = new GameObject("EventSystem").AddComponent<EventSystem>();
            eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            var root = new GameObject("PauseMenu");
            root.AddComponent<RectTransform>();
            var canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10;
            pauseMenu = root.AddComponent<PauseMenu>();
            var backdrop = new GameObject("Backdrop");
            backdrop.AddComponent<RectTransform>();
            backdrop.transform.SetParent(root.transform, false);
            backdrop.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            pauseMenu.backdrop = backdrop;
            string[] names = { "Resume", "Options", "Quit" };
            for (int i = 0; i < names.Length; i++)
            {
                string n = names[i];
                var b = new GameObject(n);
                b.AddComponent<RectTransform>();
                b.transform.SetParent(backdrop.transform, false);
                b.transform.position = new Vector3(Screen.width * 0.5f, Screen.height * (0.6f - 0.1f * i), 0f);
                b.AddComponent<Image>();
                b.AddComponent<Button>().onClick.AddListener(() => pauseMenu.Clicked(n));
            }
            root.SetActive(false);
            gm.pauseMenu = pauseMenu;
        }
    }
}
