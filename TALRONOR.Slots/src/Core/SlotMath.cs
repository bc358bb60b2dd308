using System;

namespace TALRONOR.Slots.Core
{
    /// <summary>
    /// Pure arithmetic for the slot mod. No UnityEngine and no game types, so it is
    /// the part of the mod a test can actually cover.
    /// </summary>
    public static class SlotMath
    {
        /// <summary>
        /// Row count given the base grid and the bought pockets; negative inputs count
        /// as zero and the result is clamped to the layout's bounds.
        /// </summary>
        public static int LegalRows(int baseRows, int boughtPockets) =>
            SlotLayout.ClampRows(Math.Max(0, baseRows) + Math.Max(0, boughtPockets));

        // ---------------------------------------------------------------- capacity

        /// <summary>
        /// Empty cells in the visible rows, which are the only cells that hold items.
        /// </summary>
        public static int EmptyVisible(int width, int visibleRows, int visibleItemCount)
        {
            // Negative inputs count as zero and the result never goes below zero. Example: width
            // 8, 4 rows, 35 items give 0.
            return Math.Max(0, width * Math.Max(0, visibleRows) - Math.Max(0, visibleItemCount));
        }

        /// <summary>
        /// Whether an item of <paramref name="stack"/> units fits among the visible rows:
        /// free stack space plus empty visible cells times the maximum stack size.
        /// </summary>
        public static bool CanAdd(int freeStackSpace, int emptyVisibleCells, int maxStack, int stack)
        {
            // A max stack below 1 counts as 1. Example: free 5, empty 2, max 20, stack 40 gives 45
            // >= 40, so true.
            return freeStackSpace + emptyVisibleCells * Math.Max(1, maxStack) >= stack;
        }
    }
}
