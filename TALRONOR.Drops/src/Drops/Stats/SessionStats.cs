/*
 * Keeps per-category session counters of drop events, base units and scaled units in arrays
 * indexed by the DropCategory integer value, and formats them for the stats command. Reset clears
 * them when the world is entered; Lines skips any category that has recorded no events.
 */
using System;
using System.Collections.Generic;
using TALRONOR.Drops.Categories;

namespace TALRONOR.Drops.Stats
{
    /// <summary>Contador de sesión para `talronor_drops_stats`. Sin archivos, sin red.</summary>
    public static class SessionStats
    {
        /// <summary>
        /// Arrays are sized from the enum's value count and Record ignores indexes outside it.
        /// </summary>
        private static readonly int s_count = Enum.GetValues(typeof(DropCategory)).Length;

        private static readonly long[] s_events = new long[s_count];
        private static readonly long[] s_base = new long[s_count];
        private static readonly long[] s_scaled = new long[s_count];

        public static void Record(DropCategory category, int baseUnits, int scaledUnits)
        {
            int i = (int)category;
            if (i < 0 || i >= s_count) return;
            s_events[i]++;
            s_base[i] += baseUnits;
            s_scaled[i] += scaledUnits;
        }

        public static void Reset()
        {
            Array.Clear(s_events, 0, s_count);
            Array.Clear(s_base, 0, s_count);
            Array.Clear(s_scaled, 0, s_count);
        }

        public static IEnumerable<string> Lines()
        {
            for (int i = 0; i < s_count; i++)
            {
                if (s_events[i] == 0) continue;
                // Example: base 10 and scaled 25 print x2.50; a base total of 0 prints x0.00 to
                // avoid dividing by zero.
                double ratio = s_base[i] > 0 ? (double)s_scaled[i] / s_base[i] : 0;
                yield return DropCategoryNames.Display((DropCategory)i) + ": " + s_events[i] + " eventos, " +
                             s_base[i] + " → " + s_scaled[i] + " unidades (x" + ratio.ToString("0.00") + ")";
            }
        }
    }
}
