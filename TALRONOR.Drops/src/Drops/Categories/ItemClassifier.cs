using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TALRONOR.Drops.Categories;

/// <summary>
/// Classifies a prefab into exactly one <see cref="DropCategory"/>.
///
/// Precedence:
/// <list type="number">
///   <item>trophies are excluded</item>
///   <item>admin override file</item>
///   <item>explicit prefab table</item>
///   <item>ItemType family</item>
///   <item>name heuristics</item>
///   <item>source hints (who actually drops this)</item>
///   <item>explicit Otros fallback</item>
/// </list>
///
/// Anything unresolved falls through to <see cref="DropCategory.Otros"/>.
/// </summary>
public static class ItemClassifier
{
    /// <summary>
    /// Set only while the generated listing is written, so classifying every item there does not
    /// flood the log with unclassified entries.
    /// </summary>
    private static bool s_quiet;

    // Classification cached per prefab name.
    private static readonly Dictionary<string, DropCategory> s_cache =
        new Dictionary<string, DropCategory>(StringComparer.OrdinalIgnoreCase);

    // unique token -> prefab name, built once per ObjectDB. The drop list only has the token.
    private static readonly Dictionary<string, string> s_tokenToPrefab =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Each unclassified prefab is logged at most once per session, even after the cache is
    /// cleared.
    /// </summary>
    private static readonly HashSet<string> s_loggedUnclassified =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Replaced wholesale by SetOverrides, never edited in place; the public Overrides view relies
    /// on that.
    /// </summary>
    private static Dictionary<string, DropCategory> s_overrides =
        new Dictionary<string, DropCategory>(StringComparer.OrdinalIgnoreCase);

    // Who drops what, read from the mobs and harvestables rather than guessed from the name.
    private static readonly Dictionary<string, DropCategory> s_sourceHints =
        new Dictionary<string, DropCategory>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks every scene prefab and records which kind of source drops each item: mob drops,
    /// pickables, tree and log tables, and rock tables.
    /// </summary>
    public static void BuildSourceHints(ZNetScene scene)
    {
        s_sourceHints.Clear();

        if (scene == null || scene.m_prefabs == null)
        {
            return;
        }

        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
            if (drop != null && drop.m_drops != null)
            {
                foreach (CharacterDrop.Drop entry in drop.m_drops)
                {
                    Hint(entry.m_prefab, DropCategory.DropsDeMobs);
                }
            }

            Pickable pickable = prefab.GetComponent<Pickable>();
            if (pickable != null)
            {
                Hint(pickable.m_itemPrefab, DropCategory.Cosecha);
            }

            // A prefab can carry several of these components, and each table is hinted separately,
            // so a conflict between them turns the hint into Otros.
            HintTable(prefab.GetComponent<TreeBase>() != null ? prefab.GetComponent<TreeBase>().m_dropWhenDestroyed : null, DropCategory.Madera);
            HintTable(prefab.GetComponent<TreeLog>() != null ? prefab.GetComponent<TreeLog>().m_dropWhenDestroyed : null, DropCategory.Madera);
            HintTable(prefab.GetComponent<MineRock>() != null ? prefab.GetComponent<MineRock>().m_dropItems : null, DropCategory.Ores);
            HintTable(prefab.GetComponent<MineRock5>() != null ? prefab.GetComponent<MineRock5>().m_dropItems : null, DropCategory.Ores);
        }

        // Hints feed into classification, so every cached result may now be stale.
        s_cache.Clear();
    }

    private static void HintTable(DropTable table, DropCategory category)
    {
        if (table == null || table.m_drops == null)
        {
            return;
        }

        foreach (DropTable.DropData entry in table.m_drops)
        {
            Hint(entry.m_item, category);
        }
    }

    /// <summary>
    /// A name first seen with one category and later with another ends as Otros, and once Otros any
    /// further hint also differs, so it stays Otros.
    /// </summary>
    private static void Hint(GameObject prefab, DropCategory category)
    {
        if (prefab == null)
        {
            return;
        }

        string name = prefab.name;

        // A bundle is dropped by more than one kind of source; if two disagree, do not guess.
        if (s_sourceHints.TryGetValue(name, out DropCategory existing) && existing != category)
        {
            s_sourceHints[name] = DropCategory.Otros;
            return;
        }

        s_sourceHints[name] = category;
    }

    private static ManualLogSource s_log;

    public static void Init(ManualLogSource log)
    {
        s_log = log;
    }

    /// <summary>The loaded override table. Do not mutate it.</summary>
    public static IReadOnlyDictionary<string, DropCategory> Overrides => s_overrides;

    public static void InvalidateCache()
    {
        s_cache.Clear();
    }

    /// <summary>
    /// A null table becomes an empty case-insensitive one, so lookups never need a null check.
    /// </summary>
    public static void SetOverrides(Dictionary<string, DropCategory> overrides)
    {
        s_overrides = overrides ?? new Dictionary<string, DropCategory>(StringComparer.OrdinalIgnoreCase);
        s_cache.Clear();
    }

    /// <summary>
    /// Builds the unique-key → prefab-name table from a fully loaded database. Call once per
    /// ObjectDB instance; safe to call again if the database is rebuilt.
    /// </summary>
    public static void Rebuild(ObjectDB db)
    {
        s_cache.Clear();
        s_tokenToPrefab.Clear();

        if (db == null || db.m_items == null)
        {
            return;
        }

        foreach (GameObject prefab in db.m_items)
        {
            if (prefab == null)
            {
                continue;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                continue;
            }

            string token = itemDrop.m_itemData.m_shared.m_name;
            // When two prefabs share a token, the first in ObjectDB order wins and later ones are
            // ignored.
            if (string.IsNullOrEmpty(token) || s_tokenToPrefab.ContainsKey(token))
            {
                continue;
            }

            s_tokenToPrefab[token] = prefab.name;
        }
    }

    public static string PrefabNameFromToken(string token)
    {
        // Null or empty tokens and tokens not seen by Rebuild both give null.
        return string.IsNullOrEmpty(token) ? null : s_tokenToPrefab.TryGetValue(token, out string name) ? name : null;
    }

    public static bool HasItemDrop(GameObject prefab)
    {
        return prefab != null && prefab.GetComponent<ItemDrop>() != null;
    }

    /// <summary>
    /// Classifies a prefab. A null prefab is <see cref="DropCategory.Excluido"/>.
    /// </summary>
    public static DropCategory Classify(GameObject prefab)
    {
        return prefab == null ? DropCategory.Excluido : Classify(prefab.name, prefab);
    }

    public static DropCategory Classify(string prefabName, GameObject prefabOrNull)
    {
        if (string.IsNullOrEmpty(prefabName))
        {
            return DropCategory.Excluido;
        }

        if (s_cache.TryGetValue(prefabName, out DropCategory cached))
        {
            return cached;
        }

        ItemDrop.ItemData.SharedData shared = SharedOf(prefabName, prefabOrNull);
        DropCategory category = Resolve(prefabName, shared, out bool fallback);

        // Only the final fallback is logged; an override or table entry of Otros is deliberate and
        // stays quiet.
        if (fallback
            && category == DropCategory.Otros
            && !s_quiet
            && DropsPlugin.LogUnclassifiedItems.Value
            && s_loggedUnclassified.Add(prefabName)
            && s_log != null)
        {
            s_log.LogInfo("[talronor.drops] Sin clasificar → Otros: " + prefabName + " ("
                + (shared != null ? shared.m_name + ", " + shared.m_itemType : "sin ItemDrop") + ")");
        }

        // Excluido and Otros results are cached too, so a later change to hints, overrides or the
        // database needs an explicit cache clear.
        s_cache[prefabName] = category;
        return category;
    }

    /// <param name="fallback">True when the item was classified to Otros because no rule applied. </param>
    private static DropCategory Resolve(string prefabName, ItemDrop.ItemData.SharedData shared, out bool fallback)
    {
        fallback = false;

        // 1. Trophies are excluded before the override table; an admin file cannot bring them back.
        if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
        {
            return DropCategory.Excluido;
        }

        // 2. Admin override.
        if (s_overrides.TryGetValue(prefabName, out DropCategory overridden))
        {
            return overridden;
        }

        // 3. Explicit prefab table.
        if (CategoryRules.Defaults.TryGetValue(prefabName, out DropCategory defaulted))
        {
            return defaulted;
        }

        // With no shared data, the type checks are skipped and the name and source rules decide
        // alone.
        if (shared != null)
        {
            // Quest items and fish are excluded even when no other rule would exclude them, but an
            // override or table entry still comes first.
            if (shared.m_questItem || shared.m_itemType == ItemDrop.ItemData.ItemType.Fish)
            {
                return DropCategory.Excluido;
            }

            // Item types the game does not scale as drops are excluded unless configured otherwise.
            if (!DropsPlugin.IgnoreNonScaledDropTypes.Value
                && Game.instance != null
                && Game.instance.m_nonScaledDropTypes != null
                && Game.instance.m_nonScaledDropTypes.Contains(shared.m_itemType))
            {
                return DropCategory.Excluido;
            }

            // 4. ItemType family.
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Consumable:
                case ItemDrop.ItemData.ItemType.Misc:
                    break;
                default:
                    return DropCategory.Excluido;
            }
        }

        // 5. Name heuristics.
        DropCategory? named = CategoryRules.ByName(prefabName, shared != null ? shared.m_name : null);
        if (named.HasValue)
        {
            return named.Value;
        }

        // 6. What the game says drops this.
        if (s_sourceHints.TryGetValue(prefabName, out DropCategory hinted) && hinted != DropCategory.Otros)
        {
            // A material hinted as ore only counts as Mena when its name ends in "ore" or "scrap";
            // for example "CopperOre" becomes Mena, while any other material dropped by rocks
            // becomes Materiales.
            if (hinted == DropCategory.Ores && shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
            {
                string lower = prefabName.ToLowerInvariant();
                if (lower.EndsWith("ore") || lower.EndsWith("scrap"))
                {
                    return DropCategory.Mena;
                }
                return DropCategory.Materiales;
            }

            return hinted;
        }

        // 7. Explicit fallback.
        fallback = true;
        return DropCategory.Otros;
    }

    /// <summary>
    /// Finds the shared item data from the given prefab, or else from ObjectDB or ZNetScene.
    /// Returns null when nothing is found or the lookup fails.
    /// </summary>
    private static ItemDrop.ItemData.SharedData SharedOf(string prefabName, GameObject prefabOrNull)
    {
        // Lookups go through game singletons that may be half-initialised; any exception is
        // treated as "no item data".
        try
        {
            GameObject prefab = prefabOrNull;

            if (prefab == null && ObjectDB.instance != null)
            {
                prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            }

            if (prefab == null && ZNetScene.instance != null)
            {
                prefab = ZNetScene.instance.GetPrefab(prefabName);
            }

            if (prefab == null)
            {
                return null;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            return drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes an informative file listing how every item is classified and why.
    /// The file is not read back.
    /// </summary>
    public static void WriteGeneratedFile(string path, ObjectDB db)
    {
        if (db == null || db.m_items == null)
        {
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendLine("# Clasificación detectada por talronor.drops (informativo; edita talronor.drops.categories.txt para cambiarla).");
        sb.AppendLine("# origen: override = archivo del admin | tabla = tabla por defecto | regla = tipo/nombre | fallback = sin regla → Otros");
        sb.AppendLine("# Prefab = Categoria   # token, tipo, maxStack");

        List<string> lines = new List<string>();

        // Keep the unclassified-item log quiet while listing.
        s_quiet = true;
        try
        {
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }

                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                DropCategory category = Classify(prefab.name, prefab);

                // The reason shown is rebuilt here from the same tables, so it can differ from the
                // path Resolve actually took, for example a hint of Otros still prints "origen".
                string why = s_overrides.ContainsKey(prefab.name) ? "override"
                    : CategoryRules.Defaults.ContainsKey(prefab.name) ? "tabla"
                    : CategoryRules.ByName(prefab.name, shared.m_name).HasValue || category == DropCategory.Excluido
                        ? "regla" : s_sourceHints.ContainsKey(prefab.name)
                        ? "origen:" + DropCategoryNames.Display(s_sourceHints[prefab.name]) : "fallback";

                lines.Add(prefab.name + " = " + DropCategoryNames.Display(category)
                    + "   # " + shared.m_name + ", " + shared.m_itemType + ", x" + shared.m_maxStackSize
                    + ", " + why);
            }
        }
        finally
        {
            // Reset in finally so an exception while listing cannot leave unclassified logging
            // muted.
            s_quiet = false;
        }

        // Sorted case-insensitively so the file lists items alphabetically regardless of ObjectDB
        // order.
        lines.Sort(StringComparer.OrdinalIgnoreCase);

        foreach (string line in lines)
        {
            sb.AppendLine(line);
        }

        // UTF-8 without a byte order mark.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }
}
