using System;

namespace TALRONOR.Slots.Core
{
    /// <summary>
    /// One equipment slot: the cell it occupies and the item type it accepts.
    /// An item only goes into the slot of its own type.
    /// </summary>
    public sealed class SlotDefinition
    {
        /// <summary>
        /// Matched case-insensitively against the configured ids.
        /// </summary>
        public string Id;

        /// <summary>FIXED column position: 0..<see cref="SlotLayout.Width"/>-1, used as-is → the cell.</summary>
        public int Order;

        /// <summary>The single item type this slot accepts.</summary>
        public ItemDrop.ItemData.ItemType Type;

        public string NameToken;
        public int Column;
        public int Row;

        /// <summary>
        /// Type filter: only equipable, non-stackable items of this slot's type.
        /// </summary>
        public bool Accepts(ItemDrop.ItemData item)
        {
            // A maximum stack size of 1 excludes stackable items.
            return item != null && item.m_shared != null
                && item.m_shared.m_itemType == Type
                && item.m_shared.m_maxStackSize == 1
                && item.IsEquipable();
        }

        /// <summary>The item currently equipped in this position, or null.</summary>
        public ItemDrop.ItemData Equipped(Humanoid h)
        {
            // Any type outside the six returns null.
            switch (Type)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return h.m_helmetItem;
                case ItemDrop.ItemData.ItemType.Chest: return h.m_chestItem;
                case ItemDrop.ItemData.ItemType.Legs: return h.m_legItem;
                case ItemDrop.ItemData.ItemType.Shoulder: return h.m_shoulderItem;
                case ItemDrop.ItemData.ItemType.Utility: return h.m_utilityItem;
                case ItemDrop.ItemData.ItemType.Trinket: return h.m_trinketItem;
                default: return null;
            }
        }
    }
}
