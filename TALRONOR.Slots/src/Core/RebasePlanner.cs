using System.Collections.Generic;

namespace TALRONOR.Slots.Core
{
    /// <summary>The pieces of an inventory line needed to reorganize it.</summary>
    public struct RebaseEntry
    {
        public int Id;        // stand-in for the ItemData reference
        public int X;
        public int Y;
        public int SlotOrder; // -1 when the pin is free, 0..Width-1 when a slot owns it
        public bool WasHidden; // true when the item sat in the hidden row
    }

    public struct RebaseMove
    {
        public int Id;
        public int X;
        public int Y;
        public bool Drop;      // sobrante sin adónde ir
    }

    /// <summary>
    /// Which items move when the visible grid is rebased onto a new row height.
    /// </summary>
    public static class RebasePlanner
    {
        /// <summary>
        /// Computes where each item goes.
        /// </summary>
        public static List<RebaseMove> Plan(IList<RebaseEntry> items, int width, int newVisibleRows)
        {
            // newH is both the number of kept rows and the index of the new hidden row.
            int newH = SlotLayout.ClampRows(newVisibleRows);

            var plan = new List<RebaseMove>();

            // Free items that keep a visible cell claim it first.
            var occupied = new HashSet<long>();
            var slotCells = new HashSet<int>();
            var claimed = new HashSet<int>();
            foreach (var e in items)
            {
                // The first free item in each kept cell claims it; later items at the same cell go
                // through placement.
                if (e.SlotOrder < 0 && InGrid(e, width) && e.Y < newH && occupied.Add(Key(e.X, e.Y)))
                {
                    // Marked so the placement loop skips these items.
                    claimed.Add(e.Id);
                }
            }

            var rest = new List<RebaseEntry>();

            foreach (var e in items)
            {
                if (e.SlotOrder < 0)
                {
                    rest.Add(e);
                }
                else if (e.SlotOrder >= width || !slotCells.Add(e.SlotOrder))
                {
                    // A slot out of range or already claimed: the item is handled as a free one.
                    var unpinned = e;
                    unpinned.SlotOrder = -1;
                    rest.Add(unpinned);
                }
                else if (e.X != e.SlotOrder || e.Y != newH)
                {
                    // A slot item always sits at column SlotOrder of the hidden row.
                    plan.Add(new RebaseMove { Id = e.Id, X = e.SlotOrder, Y = newH });
                }
            }

            // Order: hidden-row items first, then items on free cells of the new hidden
            // row, then the rest.
            var taken = new HashSet<int>(slotCells);
            var ordered = new List<RebaseEntry>(rest.Count);
            // Three passes give a stable order: hidden items (0), padding items on free hidden
            // cells (1), then the rest (2).
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var e in rest)
                {
                    bool padding = InGrid(e, width) && e.Y == newH && !slotCells.Contains(e.X);
                    if ((e.WasHidden ? 0 : padding ? 1 : 2) == pass)
                    {
                        ordered.Add(e);
                    }
                }
            }
            // Residents' hidden columns are reserved before placement so FreeHidden never hands
            // them to another item.
            foreach (var e in ordered)
            {
                if (IsResident(rest, e, width, newH, slotCells))
                {
                    taken.Add(e.X); // stays in place
                }
            }

            foreach (var e in ordered)
            {
                if (claimed.Contains(e.Id))
                {
                    continue; // already claimed its cell above
                }

                bool inGrid = InGrid(e, width);
                if (inGrid && e.Y < newH && occupied.Add(Key(e.X, e.Y)))
                {
                    continue; // survives untouched
                }
                bool resident = IsResident(rest, e, width, newH, slotCells);
                bool padding = inGrid && e.Y == newH && !slotCells.Contains(e.X) && OwnsHiddenCell(rest, e, newH);

                // A visible cell is preferred even for hidden-row items; a resident that moves
                // gives its hidden column back.
                if (FindFree(occupied, width, newH, out int x, out int y))
                {
                    occupied.Add(Key(x, y));
                    if (resident)
                    {
                        taken.Remove(e.X); // its hidden cell is vacated
                    }
                    plan.Add(new RebaseMove { Id = e.Id, X = x, Y = y });
                    continue;
                }

                // taken.Add succeeds for padding only while the column is still free.
                if (resident || (padding && taken.Add(e.X)))
                {
                    continue; // it keeps its cell in the hidden row, where it still hides
                }

                // Otherwise an item of the hidden row takes any free hidden cell.
                if (e.WasHidden || (inGrid && e.Y == newH))
                {
                    int free = FreeHidden(taken, width);
                    if (free >= 0)
                    {
                        taken.Add(free);
                        plan.Add(new RebaseMove { Id = e.Id, X = free, Y = newH });
                        continue;
                    }
                }

                // No cell anywhere: the item is dropped.
                plan.Add(new RebaseMove { Id = e.Id, Drop = true });
            }

            return plan;
        }

        /// <summary>A line's column is inside the grid and its row is not negative.</summary>
        private static bool InGrid(RebaseEntry e, int width) =>
            e.X >= 0 && e.X < width && e.Y >= 0;

        /// <summary>
        /// An item that was in the hidden row and still holds a non-slot cell there.
        /// </summary>
        private static bool IsResident(List<RebaseEntry> rest, RebaseEntry e, int width, int newH, HashSet<int> slotCells) =>
            e.WasHidden && InGrid(e, width) && e.Y == newH && !slotCells.Contains(e.X) && OwnsHiddenCell(rest, e, newH);

        /// <summary>True if the first item found at this column of the hidden row is this one.</summary>
        private static bool OwnsHiddenCell(List<RebaseEntry> rest, RebaseEntry e, int newH)
        {
            foreach (var other in rest)
            {
                if (other.X == e.X && other.Y == newH)
                {
                    return other.Id == e.Id;
                }
            }
            return false;
        }

        /// <summary>
        /// Packs y into the high 32 bits and x into the low 32 bits; the uint cast keeps a negative
        /// x from overwriting y.
        /// </summary>
        private static long Key(int x, int y) => ((long)y << 32) | (uint)x;

        /// <summary>The rightmost hidden-row column not yet taken, or -1.</summary>
        private static int FreeHidden(HashSet<int> taken, int width)
        {
            // Scans from the rightmost column leftwards.
            for (int x = width - 1; x >= 0; x--)
            {
                if (!taken.Contains(x))
                {
                    return x;
                }
            }
            return -1;
        }

        /// <summary>
        /// The first free cell INSIDE the kept rows, scanning from the bottom row up.
        /// When the kept rows are already full there is no cell left.
        /// </summary>
        private static bool FindFree(HashSet<long> occupied, int width, int newH, out int x, out int y)
        {
            // Scans rows from the bottom up and columns left to right; with newH 4 the first cell
            // tried is (0,3).
            for (int row = newH - 1; row >= 0; row--)
            {
                for (int c = 0; c < width; c++)
                {
                    if (!occupied.Contains(Key(c, row)))
                    {
                        x = c;
                        y = row;
                        return true;
                    }
                }
            }

            x = y = -1;
            return false;
        }
    }
}
