using System;
using System.Collections.Generic;
using System.Linq;

namespace TALRONOR.Stats
{
    /// <summary>One bestiary row: a creature the player has killed and/or that has killed them.</summary>
    public sealed class BestiaryRow
    {
        public string Key;
        public string Name;
        public float Kills;
        public int Deaths;
    }

    /// <summary>
    /// Merges the per-creature kill and death ledgers into bestiary rows, sorted in one place.
    /// </summary>
    public static class Bestiary
    {
        /// <param name="kills">Kills keyed by creature prefab name.</param>
        /// <param name="deaths">Deaths keyed by the creature that killed the player.</param>
        /// <param name="localize">Token lookup, for the creature display name.</param>
        public static List<BestiaryRow> Build(
            IDictionary<string, float> kills, IDictionary<string, int> deaths, Func<string, string> localize)
        {
            var rows = new Dictionary<string, BestiaryRow>(StringComparer.Ordinal);

            if (kills != null)
            {
                foreach (KeyValuePair<string, float> kill in kills)
                {
                    // The negated comparison also drops NaN; counts under 0.5 would round to zero
                    // kills in the sort.
                    if (string.IsNullOrEmpty(kill.Key) || !(kill.Value >= 0.5f))
                    {
                        continue;
                    }

                    // Kills and deaths for the same creature key collapse into one row through the
                    // shared dictionary.
                    Row(rows, kill.Key).Kills += kill.Value;
                }
            }

            if (deaths != null)
            {
                foreach (KeyValuePair<string, int> death in deaths)
                {
                    if (string.IsNullOrEmpty(death.Key) || death.Value <= 0)
                    {
                        continue;
                    }

                    Row(rows, death.Key).Deaths += death.Value;
                }
            }

            foreach (BestiaryRow row in rows.Values)
            {
                // Names are filled only after both ledgers merge, so each row is localized once.
                row.Name = StatsReport.MobName(row.Key, localize);
            }

            // Kills are compared rounded, so the deaths and then the name break ties between near-equal counts.
            return Sort(rows.Values).ToList();
        }

        public static IEnumerable<BestiaryRow> Sort(IEnumerable<BestiaryRow> rows)
        {
            // Rounding makes 3.4 and 2.6 both count as 3, leaving the order to deaths, then name,
            // then key.
            return rows
                .OrderByDescending(r => Math.Round(r.Kills))
                .ThenByDescending(r => r.Deaths)
                .ThenBy(r => r.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Key ?? string.Empty, StringComparer.Ordinal);
        }

        private static BestiaryRow Row(Dictionary<string, BestiaryRow> rows, string key)
        {
            if (!rows.TryGetValue(key, out BestiaryRow row))
            {
                row = new BestiaryRow { Key = key };
                rows[key] = row;
            }

            return row;
        }
    }
}
