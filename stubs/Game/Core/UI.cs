// Stand-in of the game's interface: the backpack grid, the inventory screen, the pause menu and the
// dev tools' spawn menu.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PerfectRandom.Sulfur.Core.Items;
using PerfectRandom.Sulfur.Core.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PerfectRandom.Sulfur.Core.UI
{
    public class UIManager : StaticInstance<UIManager>
    {
        public BackpackGrid PlayerBackpackGrid = new BackpackGrid(6, 4);
        public InventoryUI InventoryUI = new InventoryUI();
    }

    public class InventoryUI
    {
        public bool IsOpened;
    }

    // The backpack: a grid of cells; each item takes its inventory size in cells.
    public class BackpackGrid
    {
        public readonly int width, height;
        public readonly List<InventoryItem> items = new List<InventoryItem>();

        public BackpackGrid(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int FreeCells
        {
            get
            {
                int used = 0;
                foreach (var i in items) used += Cells(i.itemDefinition);
                return width * height - used;
            }
        }

        // False when the item does not fit.
        public bool AddItem(ItemDefinition def)
        {
            if (def == null || Cells(def) > FreeCells) return false;
            items.Add(new InventoryItem(def, GameManager.Instance != null ? GameManager.Instance.PlayerScript : null));
            return true;
        }

        public bool HasItem(ItemDefinition def)
        {
            return items.Exists(i => i.itemDefinition == def);
        }

        public bool Remove(InventoryItem item)
        {
            return items.Remove(item);
        }

        private static int Cells(ItemDefinition def)
        {
            return Mathf.Max(1, def.inventorySize.x) * Mathf.Max(1, def.inventorySize.y);
        }
    }

    // The pause menu: a backdrop holding buttons. It opens with the backdrop selected.
    public class PauseMenu : MonoBehaviour
    {
        public GameObject backdrop;
        public string lastClicked;

        public void Show(bool on)
        {
            gameObject.SetActive(on);
            var es = EventSystem.current;
            if (on && es != null) es.SetSelectedGameObject(backdrop);
        }

        internal void Clicked(string button)
        {
            lastClicked = button;
            if (button == "Resume") GameManager.Instance.SetPaused(false);
        }
    }
}

namespace PerfectRandom.Sulfur.Core.DevTools
{
    // The developer tools' spawn menu: a list of items to hand to the player.
    public class DevToolsManager : StaticInstance<DevToolsManager>
    {
        public readonly List<ItemDefinition> spawnMenuItems = new List<ItemDefinition>();

        public void OpenSpawnMenu()
        {
            spawnMenuItems.Clear();
            PopulateSpawnMenuItems();
        }

        // The game's own items that take part in "spawn all".
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateSpawnMenuItems()
        {
            foreach (var def in StaticInstance<AsyncAssetLoading>.Instance.itemDatabase.GetRawList())
                if (def != null && !def.deprecated && def.includedInSpawnAllItems) AddToItemList(def);
        }

        private void AddToItemList(ItemDefinition def)
        {
            spawnMenuItems.Add(def);
        }
    }
}
