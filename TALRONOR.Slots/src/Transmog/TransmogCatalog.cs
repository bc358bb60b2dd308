/*
 * Builds and caches, for each item type, the looks that can be picked for transmog, taken from the
 * object database's item prefabs, along with a prefab-name index used to resolve stored looks.
 * Both public queries call Ensure first. Ensure rebuilds the two maps when the database instance
 * or its item count differs from the last build, and empties them when no database exists.
 * Invalidate forces the next query to rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Type = System.Type;

namespace TALRONOR.Slots.Transmog
{
    internal static class TransmogCatalog
    {
        /// <summary>
        /// The database instance and item count the maps were last built from. A count of -1 means
        /// nothing has been built, so the cache check cannot match.
        /// </summary>
        private static ObjectDB s_builtFor;
        private static int s_builtCount = -1;
        private static readonly Dictionary<ItemDrop.ItemData.ItemType, List<LookOption>> s_byType =
            new Dictionary<ItemDrop.ItemData.ItemType, List<LookOption>>();
        private static readonly Dictionary<string, ItemDrop> s_byPrefab =
            new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        private static readonly string[] ExcludedPrefixes = { "FW_", "SP_", "CapeTest" };

        /// <summary>
        /// Returns a new list on every call. With a null player it holds every look of the type;
        /// otherwise it holds only those whose shared name the player knows as a material.
        /// </summary>
        public static List<LookOption> For(ItemDrop.ItemData.ItemType type, Player knownBy)
        {
            Ensure();
            var result = new List<LookOption>();
            if (!s_byType.TryGetValue(type, out var list))
            {
                return result;
            }
            foreach (var look in list)
            {
                if (knownBy == null || knownBy.IsMaterialKnown(look.Shared.m_name))
                {
                    result.Add(look);
                }
            }
            return result;
        }

        /// <summary>
        /// Gives the drop only when its item type matches the requested one, so a chest look cannot
        /// resolve for a helmet slot. An empty or unknown name gives null.
        /// </summary>
        public static ItemDrop Lookup(string prefab, ItemDrop.ItemData.ItemType type)
        {
            Ensure();
            return !string.IsNullOrEmpty(prefab) && s_byPrefab.TryGetValue(prefab, out var drop)
                ? drop != null && drop.m_itemData.m_shared.m_itemType == type ? drop : null
                : null;
        }

        public static void Invalidate()
        {
            s_builtFor = null;
            s_builtCount = -1;
        }

        private static void Ensure()
        {
            var db = ObjectDB.instance;
            if (db == null)
            {
                s_byType.Clear();
                s_byPrefab.Clear();
                return;
            }
            // Comparing the count catches items added to the same database after the last build.
            if (ReferenceEquals(db, s_builtFor) && db.m_items.Count == s_builtCount)
            {
                return;
            }

            s_byType.Clear();
            s_byPrefab.Clear();
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var go in db.m_items)
            {
                if (go == null)
                {
                    continue;
                }
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }
                var shared = drop.m_itemData.m_shared;
                // Keeps only types that have a slot layout, prefabs not excluded by prefix, items
                // with icons and a body attach point, and items whose DLC is installed.
                if (Core.SlotLayout.ForType(shared.m_itemType) == null || IsExcluded(go.name))
                {
                    continue;
                }
                if (shared.m_icons == null || shared.m_icons.Length == 0 || !HasBodyVisual(go.transform, shared.m_itemType))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(shared.m_dlc) && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(shared.m_dlc)))
                {
                    continue;
                }
                // The key joins type and name token, so prefabs sharing a name within a type give
                // one entry; only the first in database order is indexed.
                if (!seen.Add(shared.m_itemType + "|" + shared.m_name))
                {
                    continue;
                }
                s_byPrefab[go.name] = drop;

                if (!s_byType.TryGetValue(shared.m_itemType, out var list))
                {
                    list = new List<LookOption>();
                    s_byType[shared.m_itemType] = list;
                }
                // Shoulder items expand to one look per variant, capped by the icon count so every
                // variant has a sprite. For example, 4 variants with 3 icons gives variants 0 to
                // 2, and 0 variants still gives one look.
                var variants = shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder
                    ? Mathf.Max(1, Mathf.Min(shared.m_variants, shared.m_icons.Length))
                    : 1;
                for (var v = 0; v < variants; v++)
                {
                    list.Add(new LookOption { Prefab = go.name, Variant = v, Shared = shared });
                }
            }
            foreach (var list in s_byType.Values)
            {
                list.Sort(Compare);
            }
            s_builtFor = db;
            s_builtCount = db.m_items.Count;
        }

        /// <summary>
        /// Orders by localized name, case-insensitive in the current culture, then by variant, so a
        /// shoulder item's variants stay together in ascending order.
        /// </summary>
        private static int Compare(LookOption a, LookOption b)
        {
            var byName = string.Compare(Localized(a.Shared.m_name), Localized(b.Shared.m_name), StringComparison.CurrentCultureIgnoreCase);
            return byName != 0 ? byName : a.Variant.CompareTo(b.Variant);
        }

        private static string Localized(string token)
        {
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        private static bool IsExcluded(string prefab)
        {
            foreach (var prefix in ExcludedPrefixes)
            {
                if (prefab.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks only direct children: a name starting with attach_ counts for any type, and the
        /// exact name attach counts for helmets.
        /// </summary>
        private static bool HasBodyVisual(Transform root, ItemDrop.ItemData.ItemType type)
        {
            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i).name;
                if (child.StartsWith("attach_", StringComparison.Ordinal) ||
                    (type == ItemDrop.ItemData.ItemType.Helmet && child == "attach"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
