/*
 * Keeps the local character's current and best time-alive counters in static fields and stores
 * them as whole-second strings in the player's custom data. Load runs on spawn: it reads both
 * counters and stamps the start dates if they are missing. Tick adds frame time while the player
 * is alive, OnDeath closes the streak and saves, and Save writes the counters back. Tick and Save
 * do nothing until Load has set Loaded, and Reset clears that flag again.
 */
using System;
using System.Globalization;

namespace TALRONOR.Stats
{
    /// <summary>Alive-streak accounting, kept in the player's custom data.</summary>
    internal static class AliveTracker
    {
        /// <summary>
        /// Keys in m_customData, so the values are stored with the character rather than the world.
        /// </summary>
        public const string KeyAlive = "talronor.stats.alive";
        public const string KeyBest = "talronor.stats.alivebest";
        public const string KeySince = "talronor.stats.since";
        /// <summary>
        /// The nemesis start date is stamped on its own. A character that already had a KeySince
        /// value but no nemesis key gets a later nemesis date.
        /// </summary>
        public const string KeyNemesisSince = "talronor.stats.nemesis.since";

        /// <summary>
        /// Alive is the current streak in seconds, and Best is the longest streak seen so far.
        /// </summary>
        public static double Alive;
        public static double Best;
        /// <summary>
        /// This flag gates Tick and Save. Without it, Save called after Reset and before Load would
        /// write zeros over the stored counters.
        /// </summary>
        public static bool Loaded;

        /// <summary>True when the character already carried a tracking start date before this load.</summary>
        public static bool TrackedSinceCreation;

        /// <summary>Called once the local character has been spawned.</summary>
        public static void Load(Player player)
        {
            Alive = Read(player, KeyAlive);
            Best = Read(player, KeyBest);
            // This is checked before the stamp below, so it reflects whether the date existed
            // before this load.
            TrackedSinceCreation = player.m_customData.ContainsKey(KeySince);

            // The date is in UTC and uses the invariant culture, in year-month-day form. The same
            // value is used for both start keys when they are stamped in the same load.
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (!TrackedSinceCreation)
            {
                player.m_customData[KeySince] = today;
            }

            if (!player.m_customData.ContainsKey(KeyNemesisSince))
            {
                player.m_customData[KeyNemesisSince] = today;
            }

            Loaded = true;
        }

        public static void Tick(Player player, float dt)
        {
            // Time is not counted while the player is dead, before loading, or on a non-positive
            // frame delta.
            if (!Loaded || player == null || dt <= 0f || player.IsDead())
            {
                return;
            }

            Alive += dt;
            if (Alive > Best)
            {
                Best = Alive;
            }
        }

        public static void OnDeath(Player player)
        {
            if (Alive > Best)
            {
                Best = Alive;
            }

            // The streak restarts from zero, and Save persists both counters at once. Save itself
            // does nothing if Load has not run.
            Alive = 0;
            Save(player);
        }

        public static void Save(Player player)
        {
            if (!Loaded || player == null)
            {
                return;
            }

            // The "0" format rounds to whole seconds, so 123.6 is stored as "124".
            player.m_customData[KeyAlive] = Alive.ToString("0", CultureInfo.InvariantCulture);
            player.m_customData[KeyBest] = Best.ToString("0", CultureInfo.InvariantCulture);
        }

        public static string SinceText(Player player)
        {
            // Returns "?" when there is no player or the key was never stamped.
            return player != null && player.m_customData.TryGetValue(KeySince, out string since) ? since : "?";
        }

        public static string NemesisSinceText(Player player)
        {
            return player != null && player.m_customData.TryGetValue(KeyNemesisSince, out string since) ? since : "?";
        }

        /// <summary>Clears the in-memory state (world unloads).</summary>
        public static void Reset()
        {
            Alive = 0;
            Best = 0;
            Loaded = false;
        }

        /// <summary>
        /// Returns 0 when the key is missing, the text doesn't parse, or the value is negative. For
        /// example, "-5" and "abc" both read as 0.
        /// </summary>
        private static double Read(Player player, string key)
        {
            double value;
            return player.m_customData.TryGetValue(key, out string text)
                && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0
                ? value
                : 0;
        }
    }
}
