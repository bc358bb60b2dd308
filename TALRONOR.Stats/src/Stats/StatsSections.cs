/*
 * Holds the data carriers for the stats window. StatsSnapshot is filled by the plugin's
 * TakeSnapshot, and its defaults let an unfilled snapshot still display: zero stats, empty tables,
 * "?" names and identity localization. Section collects label and value rows for one block of the
 * summary column.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TALRONOR.Stats
{
    public sealed class StatsSnapshot
    {
        public string Character = "?";
        public string World = "?";
        /// <summary>
        /// By default every stat name reads as 0.
        /// </summary>
        public Func<string, float> Stat = _ => 0f;
        public IDictionary<string, float> EnemyKills = new Dictionary<string, float>();
        public float KillsUnarmed;
        public float KillsMagic;
        public float KillsRanged;
        public float KillsMelee;
        public double SecondsWorld;
        public double SecondsTotal;
        public double AliveSeconds;
        public double BestAliveSeconds;

        /// <summary>
        /// Defaults to true, and TakeSnapshot does not set it.
        /// </summary>
        public bool AliveTrackedSinceInstall = true;

        /// <summary>Client-side count of deaths recorded by the local death-cause capture, ignoring PvP.</summary>
        public IDictionary<string, int> Nemesis = new Dictionary<string, int>();

        /// <summary>Same, for deaths by other players.</summary>
        public IDictionary<string, int> PvpNemesis = new Dictionary<string, int>();

        /// <summary>
        /// By default each token is returned unchanged.
        /// </summary>
        public Func<string, string> Localize = s => s;
    }

    /// <summary>One section of the summary column.</summary>
    public sealed class Section
    {
        public string Title;
        public readonly List<KeyValuePair<string, string>> Rows = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Which summary column the section belongs to.
        /// </summary>
        public int Column;

        /// <summary>
        /// Returns the same section so calls can chain. Add("a","1").Add("b","2") leaves two rows
        /// in that order.
        /// </summary>
        public Section Add(string label, string value)
        {
            Rows.Add(new KeyValuePair<string, string>(label, value));
            return this;
        }
    }
}
