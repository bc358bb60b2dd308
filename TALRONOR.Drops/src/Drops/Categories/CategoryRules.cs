/*
 * Holds the fixed classification rules. Defaults is a case-insensitive table from exact prefab
 * names to categories, built once from three lists. ByName guesses a category from substrings of
 * the prefab name, and then of the item token, by scanning an ordered fragment table. Defaults
 * needs an exact name, while ByName can answer for names that appear in no list.
 */
using System;
using System.Collections.Generic;

namespace TALRONOR.Drops.Categories;

/// <summary>
/// Reglas fijas de clasificación: la tabla por defecto (los prefabs que nombra la descripción de
/// cada multiplicador) y las pistas por nombre de prefab o token.
/// </summary>
public static class CategoryRules
{
    /// <summary>
    /// Built once, when the class is first used.
    /// </summary>
    public static readonly Dictionary<string, DropCategory> Defaults = Build();

    private static Dictionary<string, DropCategory> Build()
    {
        var map = new Dictionary<string, DropCategory>(StringComparer.OrdinalIgnoreCase);
        // Add overwrites earlier entries, so a prefab that appears in two lists ends up with the
        // category from the later call.
        Add(map, DropCategory.Madera, "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood", "Frostwood");
        Add(map, DropCategory.Ores, "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "FlametalOre", "GoldOre", "Chitin");
        Add(map, DropCategory.Piedras, "Stone", "Flint", "Obsidian", "Grausten", "BlackMarble", "Ice", "Crystal");
        return map;
    }

    private static void Add(Dictionary<string, DropCategory> map, DropCategory category, params string[] prefabs)
    {
        // Keys are compared case-insensitively, so "wood" and "Wood" are the same entry.
        foreach (string prefab in prefabs) map[prefab] = category;
    }

    // Fragmentos del nombre (en minúsculas) y su categoría, en orden: gana el primero que aparece.
    private static readonly KeyValuePair<string, DropCategory>[] s_fragments =
    {
        new KeyValuePair<string, DropCategory>("trophy", DropCategory.Excluido),
        new KeyValuePair<string, DropCategory>("core", DropCategory.Otros),
        new KeyValuePair<string, DropCategory>("wood", DropCategory.Madera),
        new KeyValuePair<string, DropCategory>("log", DropCategory.Madera),
        new KeyValuePair<string, DropCategory>("bark", DropCategory.Madera),
        new KeyValuePair<string, DropCategory>("stone", DropCategory.Piedras),
        new KeyValuePair<string, DropCategory>("marble", DropCategory.Piedras),
        new KeyValuePair<string, DropCategory>("berr", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("mushroom", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("seeds", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("cone", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("thistle", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("dandelion", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("honey", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("sap", DropCategory.Cosecha),
        new KeyValuePair<string, DropCategory>("hide", DropCategory.DropsDeMobs),
        new KeyValuePair<string, DropCategory>("pelt", DropCategory.DropsDeMobs),
        new KeyValuePair<string, DropCategory>("leather", DropCategory.DropsDeMobs),
        new KeyValuePair<string, DropCategory>("meat", DropCategory.DropsDeMobs),
        new KeyValuePair<string, DropCategory>("bone", DropCategory.DropsDeMobs),
        new KeyValuePair<string, DropCategory>("feather", DropCategory.DropsDeMobs),
    };

    /// <summary>
    /// Pista por nombre: el prefab y luego el token del ítem. null = sin opinión.
    /// </summary>
    public static DropCategory? ByName(string prefab, string token)
    {
        // The prefab is tried against every fragment before the token is looked at. The token only
        // matters when the prefab is empty or matches nothing.
        foreach (string name in new[] { prefab, token })
        {
            if (string.IsNullOrEmpty(name)) continue;
            // Lower-cased with the invariant culture to match the lower-case fragments.
            string lower = name.ToLowerInvariant();
            foreach (KeyValuePair<string, DropCategory> f in s_fragments)
            {
                // The first fragment in table order wins. "SurtlingCore" hits "core" and gives
                // Otros, "RoundLog" reaches "log" and gives Madera, and any name containing
                // "trophy" is Excluido whatever else it contains.
                if (lower.Contains(f.Key)) return f.Value;
            }
        }
        // When no fragment appears in either name, the result is null, meaning no opinion.
        return null;
    }
}
