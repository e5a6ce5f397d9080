// Stand-in of the game's items: definitions, the item database and items held in an inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using I2.Loc;
using PerfectRandom.Sulfur.Core.Stats;
using PerfectRandom.Sulfur.Core.UI;
using PerfectRandom.Sulfur.Core.Units;
using UnityEngine;

namespace PerfectRandom.Sulfur.Core.Items
{
    public class ItemDefinition : ScriptableObject
    {
        public ItemId id;
        public string displayName;
        public string description;
        public bool hasCustomDescription;
        public bool deprecated;
        public bool includedInSpawnAllItems = true;
        public GameObject prefab;
        public Vector2Int inventorySize = new Vector2Int(1, 1);
        public bool sellable = true;
        public bool adsEnabled;
        public GameObject ammoCounterPrefab;
        public Sprite artwork;
        public List<ItemAttributeContainer> baseAttributes = new List<ItemAttributeContainer>();
        public List<AttributeModifier> modifiersOnEquipNew = new List<AttributeModifier>();
        public List<AttributeModifier> modifiersOnInventoryNew = new List<AttributeModifier>();
        public List<ItemDefinition> recipesTaughtOnConsume = new List<ItemDefinition>();
        public float healOnConsume;
        public AudioClip useSound;

        // The name shown in the game's language: the term "Items/<asset name>", or the term itself.
        public string LocalizedDisplayName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                string term = "Items/" + name;
                return LocalizationManager.TryGetTranslation(term, out string text) ? text : term;
            }
        }

        public string LocalizedDescription
        {
            get
            {
                string term = "Items/" + name + "_description";
                return hasCustomDescription && LocalizationManager.TryGetTranslation(term, out string text) ? text : "";
            }
        }

        public void PlayUseSound()
        {
            var cam = GameManager.Instance != null ? GameManager.Instance.currentCamera : null;
            if (useSound != null) AudioSource.PlayClipAtPoint(useSound, cam != null ? cam.transform.position : Vector3.zero);
        }
    }

    public class ItemDatabase
    {
        private List<ItemDefinition> itemDefs;

        public ItemDatabase(List<ItemDefinition> defs) { itemDefs = defs; }

        public List<ItemDefinition> GetRawList() { return itemDefs; }
    }

    public enum InventorySlot { Backpack, Weapon, Melee, Trinket, QuickUse1, QuickUse2, QuickUse3 }

    // A place on the character sheet (weapon, trinket, quick-use slots) and what sits in it.
    public class PaperdollSlot
    {
        public InventorySlot exactSlot;
        public InventoryItem item;
    }

    // One item owned by a player, in the backpack or in a paperdoll slot.
    public class InventoryItem
    {
        public ItemDefinition itemDefinition;
        public PaperdollSlot paperdollSlot;
        public Player Owner;
        public ItemStats stats;

        public InventoryItem(ItemDefinition def, Player owner)
        {
            itemDefinition = def;
            Owner = owner;
            stats = new ItemStats(def.baseAttributes);
        }

        // Uses the item up: its effect on the owner, then it leaves its slot or the backpack.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Consume()
        {
            itemDefinition.PlayUseSound();
            if (Owner != null) Owner.ConsumeItem(itemDefinition);
            if (paperdollSlot != null)
            {
                if (paperdollSlot.item == this) paperdollSlot.item = null;
                paperdollSlot = null;
            }
            else if (UIManager.Instance != null) UIManager.Instance.PlayerBackpackGrid.Remove(this);
        }
    }
}
