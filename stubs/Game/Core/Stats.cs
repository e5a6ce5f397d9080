// Stand-in of the game's stats: a unit's status values and an item's attribute table.
using System.Collections.Generic;

namespace PerfectRandom.Sulfur.Core.Stats
{
    public enum EntityAttributes { Health, MaxHealth, JumpHeightCount }

    // A unit's current values by attribute.
    public class EntityStats
    {
        private readonly Dictionary<EntityAttributes, float> status = new Dictionary<EntityAttributes, float>();

        public float GetStatus(EntityAttributes attribute)
        {
            return status.TryGetValue(attribute, out float v) ? v : 0f;
        }

        public void SetStatus(EntityAttributes attribute, float value)
        {
            status[attribute] = value;
        }
    }

    // Numbered as rows of the item attribute table.
    public enum ItemAttributes { FireRate = 4, MagazineSize = 5, Damage = 6 }

    public struct ItemAttributeContainer
    {
        public ItemAttributes attribute;
        public float value;
    }

    // A change an item makes to its holder's attribute.
    public class AttributeModifier
    {
        public EntityAttributes attribute;
        public float value;
    }

    public class StatValue
    {
        public float BaseValue;
    }

    // One item's attribute table, filled from its definition's base attributes.
    public class ItemStats
    {
        public StatValue[] itemAttributes = new StatValue[7];

        public ItemStats(List<ItemAttributeContainer> baseAttributes)
        {
            for (int i = 0; i < itemAttributes.Length; i++) itemAttributes[i] = new StatValue();
            if (baseAttributes == null) return;
            foreach (var a in baseAttributes) itemAttributes[(int)a.attribute].BaseValue = a.value;
        }
    }
}
