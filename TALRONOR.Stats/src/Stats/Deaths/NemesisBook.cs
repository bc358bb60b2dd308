using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TALRONOR.Stats.Deaths
{
    /// <summary>
    /// The nemesis: a persistent count of the mobs (and players) that have killed THIS character.
    /// Driven off a <c>DeathReport</c>, so it:
    ///   - never counts Self-inflicted deaths;
    ///   - counts a Dot death (fire / poison) only when the report carries the Dot flag;
    ///   - never counts pushes.
    /// </summary>
    public static class NemesisBook
    {
        /// <summary>Persistent key holding every mob this character has been killed by.</summary>
        public const string MobsKey = "talronor.stats.nemesis";

        /// <summary>Separate persistent key holding the players (PvP) this character has been killed by.</summary>
        public const string PlayersKey = "talronor.stats.nemesis.pvp";

        /// <summary>Hard cap on distinct entries per book (fewest point losing entries are evicted past it).</summary>
        public const int MaxEntries = 200;

        /// <summary>Largest accepted count per entry.</summary>
        public const int MaxCount = 1000000000;

        /// <summary>
        /// Parse a persistent nemesis string into a name->count map. Duplicate names are summed and capped;
        /// garbage entries are skipped without throwing - a missing or unreadable key is an empty book,
        /// never a failure. Uses a culture-independent parse so thousands separators can never leak into
        /// the storage format.
        /// </summary>
        public static Dictionary<string, int> Parse(string text)
        {
            // Ordinal comparison makes names that differ only in case or culture separate entries,
            // matching the ordinal tiebreak used when ordering.
            var book = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return book;
            }

            string[] entries = text.Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                string entry = entries[i];
                // The last '=' is the split point, so a name that itself contains '=' still yields
                // its trailing count.
                int split = entry.LastIndexOf('=');
                if (split <= 0 || split == entry.Length - 1)
                {
                    continue; // no '=', or an empty name / empty value half
                }

                string name = CleanKey(entry.Substring(0, split));
                // NumberStyles.None rejects signs, separators and inner spaces, so "1,000" or "-5"
                // is skipped rather than misread.
                if (name.Length == 0 ||
                    !int.TryParse(entry.Substring(split + 1).Trim(),
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int count) || count <= 0)
                {
                    continue;
                }

                // A missing name leaves existing at 0; the long addition keeps two large
                // duplicates from overflowing before the cap, e.g. 900000000 + 900000000 stores
                // 1000000000.
                book.TryGetValue(name, out int existing);
                book[name] = (int)Math.Min((long)existing + count, MaxCount);
            }

            // Trimming keeps the highest counts, with names in ordinal order breaking ties, the
            // same order Serialize writes.
            if (book.Count > MaxEntries)
            {
                book = Ordered(book).Take(MaxEntries).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            }

            return book;
        }

        /// <summary>
        /// Pack a book back into the persistent line. Strips any ';' so a name can never embed another
        /// record, drops non-positive counts, and writes locale-independent integers. Round-trips
        /// through <see cref="Parse"/>.
        /// </summary>
        public static string Serialize(IDictionary<string, int> book)
        {
            if (book == null || book.Count == 0)
            {
                return string.Empty;
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Only the top MaxEntries by count are written, so an oversized in-memory book is
            // trimmed on save.
            foreach (KeyValuePair<string, int> kv in Ordered(book).Take(MaxEntries))
            {
                string name = CleanKey(kv.Key);
                if (name.Length == 0 || kv.Value <= 0)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                // Invariant culture keeps the digits free of group separators so Parse's
                // NumberStyles.None accepts them back.
                sb.Append(name).Append('=').Append(Math.Min(kv.Value, MaxCount)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Add one kill to <paramref name="rawKey"/> in place, capping the book at
        /// <paramref name="maxEntries"/> and evicting the current lowest point entry (alphabetical
        /// tiebreak), so no single death can grow storage without bound.
        /// </summary>
        public static void Increment(IDictionary<string, int> book, string rawKey, int maxEntries = MaxEntries)
        {
            if (book == null)
            {
                return;
            }

            string key = CleanKey(rawKey);
            if (key.Length == 0)
            {
                return; // nothing left after cleansing - never write an empty row
            }

            // An existing key never evicts anything; only a new name competes for a slot.
            if (book.TryGetValue(key, out int have))
            {
                // have + 1 cannot overflow because stored counts are already held at or below
                // MaxCount.
                book[key] = Math.Min(have + 1, MaxCount);
                return;
            }

            // Max(1, ...) keeps a zero or negative cap from emptying the book forever; the loop
            // also shrinks a book that is already over the cap.
            while (book.Count >= Math.Max(1, maxEntries))
            {
                // Last in Ordered is the lowest count, and among equal counts the ordinally
                // greatest name.
                string evict = Ordered(book).Last().Key;
                book.Remove(evict);
            }

            book[key] = 1;
        }

        /// <summary>
        /// Cleanse a free-text name of markup and the book's separators while letting a native '$mob_*'
        /// killer token survive intact, so a mob kill tallies under its real type rather than its rendered
        /// English.
        /// </summary>
        public static string CleanKey(string key)
        {
            string name = TextSanitizer.MobName(key);
            // A '$' result has passed Token, so it holds only word characters and cannot contain
            // ';' or '='.
            if (name.Length == 0 || name[0] == '$')
            {
                return name;
            }

            // A free-text name must not be able to embed the book's own record separators.
            return name.Replace(";", string.Empty).Replace("=", string.Empty).Trim();
        }

        /// <summary>
        /// The single score key for one death, or null when the death must not be counted.
        /// Only an EnemyHit / PlayerHit (or a flagged Burning / Poisoned Dot) that names a real attacker
        /// qualifies; a pushed kill, a Self-inflicted death and any report without that name all yield null.
        /// </summary>
        public static string KeyFor(DeathReport report, out bool isPlayer)
        {
            isPlayer = false;
            // Self and Pushed are checked before the hit type, so they exclude a death even when
            // the hit type would qualify.
            if (report == null || report.Has(DeathFlags.Self) || report.Has(DeathFlags.Pushed))
            {
                return null;
            }

            bool directHit = report.HitType == "EnemyHit" || report.HitType == "PlayerHit";
            bool dot = report.Has(DeathFlags.Dot) && (report.HitType == "Burning" || report.HitType == "Poisoned");
            if (!directHit && !dot)
            {
                return null;
            }

            if (report.Has(DeathFlags.Player))
            {
                // Player names are clamped to the free-text cap first, then stripped of
                // separators.
                string name = CleanKey(TextSanitizer.FreeText(report.KillerName, TextSanitizer.MaxNameLength));
                isPlayer = name.Length > 0;
                return isPlayer ? name : null;
            }

            string mob = CleanKey(report.Attacker);
            return mob.Length > 0 ? mob : null;
        }

        private static IEnumerable<KeyValuePair<string, int>> Ordered(IDictionary<string, int> book)
        {
            // Count descending, then ordinal name, gives a total order so eviction and
            // serialization are deterministic.
            return book.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal);
        }
    }
}
