/*
 * Holds one selectable appearance: an item's shared data plus a variant index. The icon is that
 * variant's sprite, with the index clamped into the icon array, or null when the item has no
 * icons.
 */
using UnityEngine;

namespace TALRONOR.Slots.Transmog
{
    internal sealed class LookOption
    {
        public string Prefab;
        public int Variant;
        public ItemDrop.ItemData.SharedData Shared;

        public Sprite Icon
        {
            get
            {
                var icons = Shared.m_icons;
                if (icons == null || icons.Length == 0)
                {
                    return null;
                }
                return icons[Mathf.Clamp(Variant, 0, icons.Length - 1)];
            }
        }
    }
}
