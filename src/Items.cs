/*
 * Adds new items to the game's item database by cloning existing definitions and their prefabs.
 * The work starts once the asset loader's loadingDone is set to true: that calls Register, which
 * runs one time only, rewrites jump modifiers and then runs the timed registration steps. Add pads
 * the database's private list with reserved copies so that added items get ids from FirstId on,
 * and it records each item by name. The patches below let items named with "SBR_" show their own
 * name and description, and they list the added items in the dev spawn menu.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using I2.Loc;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.DevTools;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Weapons;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SulfurBizarre
{
    internal static class Items
    {
        /// <summary>
        /// This is the database's private list. Add appends to it directly, so the next id always
        /// follows from its Count.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemDatabase, List<ItemDefinition>> itemDefs =
        AccessTools.FieldRefAccess<ItemDatabase, List<ItemDefinition>>("itemDefs");

        /// <summary>
        /// Add rewrites this private field on every Holdable in a cloned prefab, so that the clone
        /// refers to the new definition and not to the base one.
        /// </summary>
        private static readonly AccessTools.FieldRef<Holdable, ItemDefinition> holdableDef =
            AccessTools.FieldRefAccess<Holdable, ItemDefinition>("itemDefinition");

        /// <summary>
        /// Keyed by the name passed to Add. If a name is repeated, this entry is replaced, but both
        /// definitions stay in the database list.
        /// </summary>
        private static readonly Dictionary<string, ItemDefinition> added =
            new Dictionary<string, ItemDefinition>();

        /// <summary>
        /// Created on the first ClonePrefab. It is inactive and kept across scene loads, so the
        /// clones under it stay out of the scene and are never unloaded.
        /// </summary>
        private static GameObject holder;

        /// <summary>Our items need an id the game does not give any other item.</summary>
        public const int FirstId = 2000;

        public static bool Ready { get; private set; }

        public static ItemDefinition Get(string name)
        {
            // Unknown names give null, and OwnTranslations relies on that to leave a term
            // untranslated.
            return added.TryGetValue(name, out var def) ? def : null;
        }

        public static IEnumerable<ItemDefinition> All => added.Values;

        /// <summary>A vanilla item, looked up by its field name in ItemIds.</summary>
        public static ItemId GameId(string fieldName)
        {
            var field = typeof(ItemIds).GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
            // A name that is not a public static field of ItemIds gives ItemId.None instead of
            // throwing.
            return field != null ? (ItemId)field.GetValue(null) : ItemId.None;
        }

        /// <summary>A copy of an item prefab that stays put where the game cannot find it.</summary>
        public static GameObject ClonePrefab(GameObject prefab, string name)
        {
            if (holder == null)
            {
                holder = new GameObject("SulfurBizarre.Prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }

            var copy = Object.Instantiate(prefab, holder.transform);
            copy.name = name;
            return copy;
        }

        /// <summary>
        /// The prefab cache keeps one array slot per item and an id is the index
        /// into it, so every item id the save files may hold has to be taken.
        /// Our ids come right after that, the rest gets reserved.
        /// </summary>
        private static void ReserveUpTo(List<ItemDefinition> list)
        {
            // With FirstId 2000 the list must hold 1999 entries, so the next Add gives 1999 + 1 =
            // 2000. The error fires only while nothing has been added yet, because after the first
            // Add the count passes 1999 by design.
            if (list.Count >= FirstId - 1)
            {
                if (list.Count > FirstId - 1 && added.Count == 0)
                    Plugin.Log.LogError($"Items: the game now has {list.Count} items, past our fixed ids ({FirstId}+) - raise Items.FirstId");
                return;
            }

            // A deprecated item is preferred as the template, and otherwise the first non-null one
            // is used.
            ItemDefinition filler = null;
            foreach (var existing in list)
                if (existing != null && existing.deprecated) { filler = existing; break; }
            if (filler == null)
                foreach (var existing in list)
                    if (existing != null) { filler = existing; break; }

            int reserved = 0;
            // Each copy gets Count + 1 before it is added, so ids run on without gaps. A list of
            // 1500 items gets 499 copies with ids 1501 to 1999.
            while (list.Count < FirstId - 1)
            {
                var copy = Object.Instantiate(filler);
                copy.name = "SBR_Reserved_" + (list.Count + 1);
                copy.id = new ItemId((ushort)(list.Count + 1));
                copy.deprecated = true;
                copy.includedInSpawnAllItems = false;
                list.Add(copy);
                reserved++;
            }
            Plugin.Log.LogInfo($"Items: reserved {reserved} ids so ours start at {FirstId} (copies of {filler.name})");
        }

        /// <summary>Adds a new item by copying an existing one.</summary>
        public static T Add<T>(T baseDef, string name, string displayName, string description)
            where T : ItemDefinition
        {
            var database = StaticInstance<AsyncAssetLoading>.Instance.itemDatabase;
            var list = itemDefs(database);
            // The padding has to happen before the id is computed below.
            ReserveUpTo(list);

            var def = Object.Instantiate(baseDef);
            def.name = name;
            def.displayName = displayName;
            def.description = description;
            def.hasCustomDescription = true;
            // After padding, the first Add gets 2000 and the next one 2001.
            def.id = new ItemId((ushort)(list.Count + 1));

            def.includedInSpawnAllItems = false;
            // Cleared even when the base item was deprecated, for example a reserved copy.
            def.deprecated = false;

            if (baseDef.prefab != null)
            {
                def.prefab = ClonePrefab(baseDef.prefab, name);
                // The true flag includes inactive children, which is needed because the clone sits
                // under the inactive holder.
                foreach (var holdable in def.prefab.GetComponentsInChildren<Holdable>(true))
                    holdableDef(holdable) = def;
            }

            list.Add(def);
            added[name] = def;
            Plugin.Log.LogInfo($"Added item {name} (id {def.id.value}, copy of {baseDef.name})");
            return def;
        }

        public static void Register()
        {
            if (Ready) return;
            // Set before any step runs, so a later loadingDone = true, or an exception partway
            // through, does not start registration again.
            Ready = true;

            if (Plugin.DumpPrefabs.Value)
            {
                var sb = new StringBuilder("Weapons by type:");
                foreach (var d in StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList())
                    if (d is WeaponSO w && w.prefab != null)
                        sb.Append($" {w.name}={w.weaponType}/{w.slotType}");
                Plugin.Log.LogInfo(sb.ToString());
            }

            MoreJumps();

            // Pose capture runs before the repaint. These two are called directly, while each
            // later step catches and logs its own exception so the following steps still run.
            StartupTimer.Time("arm pose capture", RefPose.Capture);
            StartupTimer.Time("arm repaint", ArmLook.Run);

            StartupTimer.Time("steel ball", () =>
            {
                try { SteelBall.Register(); }
                catch (Exception e) { Plugin.Log.LogError($"Steel ball: {e}"); }
            });

            // Stands registers twice, with false and then with true, and Mandom registers in
            // between.
            StartupTimer.Time("stands", () =>
            {
                try { Stands.Register(false); } catch (Exception e) { Plugin.Log.LogError($"Stands: {e}"); }
            });
            StartupTimer.Time("mandom", () =>
            {
                try { Mandom.Register(); } catch (Exception e) { Plugin.Log.LogError($"Mandom: {e}"); }
            });
            StartupTimer.Time("stands (late)", () =>
            {
                try { Stands.Register(true); } catch (Exception e) { Plugin.Log.LogError($"Stands (late): {e}"); }
            });
        }

        /// <summary>extra jumps, on the jump stat of every item</summary>
        private static void MoreJumps()
        {
            // The definitions are changed in place, so the new values last for the session. A jump
            // modifier of 1 with ExtraJumps set to 3 becomes 3.
            foreach (var d in StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList())
            {
                if (d == null) continue;
                foreach (var list in new[] { d.modifiersOnEquipNew, d.modifiersOnInventoryNew })
                {
                    if (list == null) continue;
                    foreach (var m in list)
                    {
                        // A setting of zero or less leaves every modifier unchanged.
                        if (Plugin.ExtraJumps.Value <= 0) continue;
                        if (m is null || m.attribute != EntityAttributes.JumpHeightCount) continue;
                        // Only positive jump modifiers are replaced, so penalties stay as they
                        // are.
                        if (m.value <= 0) continue;
                        Plugin.Log.LogInfo($"Extra jumps: {d.name} {m.value} -> {Plugin.ExtraJumps.Value}");
                        m.value = Plugin.ExtraJumps.Value;
                    }
                }
            }
        }

        public static void Give(ItemDefinition def)
        {
            if (def == null) return;
            var backpack = StaticInstance<UIManager>.Instance.PlayerBackpackGrid;
            // If the backpack refuses the item, it is dropped as a pickup in front of the player,
            // in the player's current room.
            if (!backpack.AddItem(def))
            {
                var gm = StaticInstance<GameManager>.Instance;
                StaticInstance<InteractionManager>.Instance.SpawnPickup(
                    gm.PlayerScript.PositionInFrontOf(), false, def, gm.PlayerUnit.currentRoom);
            }
        }

        public static IEnumerable<string> MeleeWeaponNames()
        {
            // This is a lazy iterator, so the database is read only when a caller enumerates it.
            foreach (var d in StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList())
                if (d is WeaponSO w && w.weaponType == WeaponTypes.Melee && w.prefab != null)
                    yield return w.name;
        }

        /// <summary>finds a transform by exact or partial name match</summary>
        public static Transform FindBone(Transform root, string spec)
        {
            // First an exact, case-insensitive name match is tried over the whole tree, including
            // inactive objects.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, spec, StringComparison.OrdinalIgnoreCase))
                    return t;

            // Next, comma-separated parts must all appear in the lower-cased name, and objects
            // with a Renderer are skipped. For example, "hand,r" matches "Hand_R_Bone". The first
            // match in hierarchy order wins, and null is returned if there is none.
            var parts = spec.ToLowerInvariant().Split(',');
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.GetComponent<Renderer>() != null) continue;
                var n = t.name.ToLowerInvariant();
                bool all = true;
                foreach (var p in parts)
                    if (!n.Contains(p.Trim())) all = false;
                if (all) return t;
            }
            return null;
        }

        /// <summary>dumps the whole rig of a prefab</summary>
        public static string Dump(Transform t)
        {
            var sb = new StringBuilder();
            void Walk(Transform x, int depth)
            {
                // Each line is indented two spaces per level and lists every component except
                // Transform, plus the material and shader of any renderer.
                sb.Append(' ', depth * 2).Append(x.name);
                foreach (var c in x.GetComponents<Component>())
                    if (!(c is Transform)) sb.Append(" [").Append(c.GetType().Name).Append(']');
                if (x.TryGetComponent<Renderer>(out var r) && r.sharedMaterial != null)
                    sb.Append(" mat=").Append(r.sharedMaterial.name).Append(" shader=").Append(r.sharedMaterial.shader.name);
                sb.AppendLine();
                // The object itself is printed, but its children are not walked.
                if (x.GetComponent<CaliberModelVisual>() != null) return;
                foreach (Transform child in x)
                    Walk(child, depth + 1);
            }
            Walk(t, 0);
            return sb.ToString();
        }
    }

    /// <summary>the game fills its item database only once its assets are loaded</summary>
    [HarmonyPatch(typeof(AsyncAssetLoading), nameof(AsyncAssetLoading.loadingDone), MethodType.Setter)]
    internal static class RegisterItemsWhenLoaded
    {
        private static void Postfix(bool value)
        {
            // Only a change to true triggers registration, and Register guards against running
            // twice.
            if (value) Items.Register();
        }
    }

    // a mod item's name does not exist in the game's language files, so the
    // game shows its term as the name. Ours keep the name, and a description
    // in every language.
    [HarmonyPatch(typeof(ItemDefinition), "LocalizedDisplayName", MethodType.Getter)]
    internal static class OwnNames
    {
        private static void Postfix(ItemDefinition __instance, ref string __result)
        {
            // Any definition whose name starts with "SBR_" shows its raw displayName, and that
            // includes the reserved copies.
            if (__instance != null && __instance.name.StartsWith("SBR_"))
                __result = __instance.displayName;
        }
    }

    [HarmonyPatch(typeof(LocalizationManager), nameof(LocalizationManager.TryGetTranslation))]
    internal static class OwnTranslations
    {
        private static void Postfix(string Term, ref string Translation, ref bool __result)
        {
            // This acts only when the game's own lookup failed, so existing terms are left as they
            // are.
            if (__result || Term == null || !Term.StartsWith("Items/SBR_")) return;
            // "Items/SBR_X_description" loses "Items/" (6 chars) to give "SBR_X_description", then
            // "_description" (12 chars) to give the item name "SBR_X".
            string rest = Term.Substring(6);
            bool description = rest.EndsWith("_description");
            var def = Items.Get(description ? rest.Substring(0, rest.Length - 12) : rest);
            if (def == null) return;
            Translation = description ? def.description : def.displayName;
            __result = true;
        }
    }

    [HarmonyPatch(typeof(DevToolsManager), nameof(DevToolsManager.PopulateSpawnMenuItems))]
    internal static class AddToDevMenu
    {
        /// <summary>
        /// The private method is looked up once and invoked for each added item.
        /// </summary>
        private static readonly MethodInfo addToItemList =
            AccessTools.Method(typeof(DevToolsManager), "AddToItemList");

        private static void Prefix(DevToolsManager __instance)
        {
            try
            {
                // Added items go in before the game fills the menu, except those whose names start
                // with "SBR_Stand_tusk_act". Errors are logged so the menu still builds.
                foreach (var def in Items.All)
                    if (!def.name.StartsWith("SBR_Stand_tusk_act"))
                        addToItemList.Invoke(__instance, new object[] { def });
            }
            catch (Exception e) { Plugin.Log.LogError($"Dev menu: {e}"); }
        }
    }
}
