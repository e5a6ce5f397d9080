using HarmonyLib;
using PerfectRandom.Sulfur.Core;
using PerfectRandom.Sulfur.Core.Items;

namespace SulfurBizarre
{
    /// <summary>
    /// Consuming an item put in a quick-use slot takes the item out of the
    /// inventory, so the slots run dry. We consume it but keep the one taken out.
    /// </summary>
    [HarmonyPatch(typeof(InventoryItem), nameof(InventoryItem.Consume))]
    internal static class InfiniteConsumables
    {
        /// <summary>
        /// Returning true runs the game's own Consume. Returning false skips it, so the item is
        /// never taken out of the inventory.
        /// </summary>
        private static bool Prefix(InventoryItem __instance)
        {
            // With the option off, or for an item not sitting in a paperdoll slot, the game
            // behaves as usual.
            if (!Plugin.InfiniteQuickSlots.Value) return true;
            if (__instance.paperdollSlot == null) return true;

            var slot = __instance.paperdollSlot.exactSlot;
            bool quick = slot == InventorySlot.QuickUse1 ||
                         slot == InventorySlot.QuickUse2 ||
                         slot == InventorySlot.QuickUse3;
            if (!quick) return true;

            // items that teach recipes are left to the game
            if (__instance.itemDefinition.recipesTaughtOnConsume.Count > 0) return true;

            // The skipped original would have played this sound, so it is played here.
            __instance.itemDefinition.PlayUseSound();
            __instance.Owner.ConsumeItem(__instance.itemDefinition);
            return false;
        }
    }
}
