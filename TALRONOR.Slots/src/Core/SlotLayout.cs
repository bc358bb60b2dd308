using System;
using System.Collections.Generic;

namespace TALRONOR.Slots.Core
{
    /// <summary>
    /// The player's equipment slots as six named cells in the hidden row.
    ///
    /// COORDINATE SYSTEM:
    ///   x = column 0..7, the slot's Order
    ///   y = the number of visible rows, i.e. the row just below them
    /// </summary>
    public static class SlotLayout
    {
        /// <summary>Width of the inventory grid.</summary>
        public const int Width = 8;

        /// <summary>Maximum visible rows.</summary>
        public const int MaxRows = 9;

        // The six equipment slots; Column and Row place them in two columns of three.
        public static readonly SlotDefinition[] All =
        {
            new SlotDefinition {
                // Order is the column in the hidden row and must be unique, because SlotAt returns
                // the first match.
                Id = "helmet", Order = 0, Type = ItemDrop.ItemData.ItemType.Helmet,
                NameToken = "$talronor_slots_helmet", Column = 0, Row = 0
            },
            new SlotDefinition {
                Id = "chest",  Order = 1, Type = ItemDrop.ItemData.ItemType.Chest,
                NameToken = "$talronor_slots_chest",  Column = 0, Row = 1
            },
            new SlotDefinition {
                Id = "legs",   Order = 2, Type = ItemDrop.ItemData.ItemType.Legs,
                NameToken = "$talronor_slots_legs",   Column = 0, Row = 2
            },
            new SlotDefinition {
                Id = "shoulder", Order = 3, Type = ItemDrop.ItemData.ItemType.Shoulder,
                NameToken = "$talronor_slots_shoulder", Column = 1, Row = 0
            },
            new SlotDefinition {
                Id = "utility", Order = 4, Type = ItemDrop.ItemData.ItemType.Utility,
                NameToken = "$talronor_slots_utility", Column = 1, Row = 1
            },
            new SlotDefinition {
                Id = "trinket", Order = 5, Type = ItemDrop.ItemData.ItemType.Trinket,
                NameToken = "$talronor_slots_trinket", Column = 1, Row = 2
            },
        };

        /// <summary>Ids of the slots the player actually has, by config.</summary>
        private static HashSet<string> s_enabled = new HashSet<string>(
            new[] { "helmet", "chest", "legs", "shoulder", "utility", "trinket" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Restricts the layout to the slots enabled by config, given as comma-separated ids.
        /// </summary>
        public static void SetEnabled(string csv)
        {
            // A null or empty string enables no slots at all.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in (csv ?? string.Empty).Split(','))
            {
                string id = part.Trim();
                if (id.Length > 0)
                {
                    ids.Add(id);
                }
            }
            // Replaces the whole set; duplicate ids collapse into one.
            s_enabled = ids;
        }

        /// <summary>True if the player has this slot.</summary>
        public static bool IsEnabled(SlotDefinition slot) =>
            slot != null && s_enabled.Contains(slot.Id);

        /// <summary>Clamps a row count into the bounds the layout supports.</summary>
        public static int ClampRows(int rows) =>
            rows < 0 ? 0 : (rows > MaxRows ? MaxRows : rows);

        /// <summary>Height the inventory must have so its slot row exists.</summary>
        public static int FullHeight(int visibleRows) => ClampRows(visibleRows) + 1;

        /// <summary>The cell the slot uses when it does live in the grid.</summary>
        public static Vector2i CellOf(SlotDefinition slot, int visibleRows) =>
            new Vector2i(slot.Order, ClampRows(visibleRows));

        /// <summary>True if <paramref name="pos"/> is in the hidden row.</summary>
        public static bool IsHiddenRow(Vector2i pos, int visibleRows) =>
            pos.y == ClampRows(visibleRows) && pos.x >= 0 && pos.x < Width;

        /// <summary>The slot living at a cell, or null if the cell is not an enabled slot.</summary>
        public static SlotDefinition SlotAt(Vector2i pos, int visibleRows)
        {
            // Cells outside the hidden row or outside 0..Width-1 have no slot.
            if (!IsHiddenRow(pos, visibleRows))
            {
                return null;
            }

            foreach (var slot in All)
            {
                if (slot.Order == pos.x)
                {
                    // A disabled slot's column yields null, so IsReservedCell treats that column
                    // as reserved.
                    return IsEnabled(slot) ? slot : null;
                }
            }

            return null;
        }

        /// <summary>
        /// True if the cell is in the hidden row but no enabled slot owns it.
        /// </summary>
        public static bool IsReservedCell(Vector2i pos, int visibleRows) =>
            IsHiddenRow(pos, visibleRows) && SlotAt(pos, visibleRows) == null;

        /// <summary>The slot for an item type, or null if none exists.</summary>
        public static SlotDefinition ForType(ItemDrop.ItemData.ItemType type)
        {
            // Returns the first match, so each type should appear only once in All.
            foreach (var slot in All)
            {
                if (slot.Type == type)
                {
                    return slot;
                }
            }
            return null;
        }

        /// <summary>The slot with the given id, or null.</summary>
        public static SlotDefinition ById(string id)
        {
            foreach (var slot in All)
            {
                if (string.Equals(slot.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return slot;
                }
            }
            return null;
        }
    }
}
