/*
 * Reads and writes the text of category exceptions. Parse turns "Prefab = Category" lines into a
 * case-insensitive map, and Template produces the commented starting file. Normalize and Sha256
 * give a sorted, canonical text of a map and its hex digest, so equal maps yield the same string
 * and the same hash.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace TALRONOR.Drops.Categories;

/// <summary>
/// Fichero de excepciones de categoría (talronor.drops.categories.txt): una línea
/// "Prefab = Categoría" por ítem; '#' empieza un comentario.
/// </summary>
public static class CategoryFile
{
    /// <summary>
    /// Bad lines never stop parsing. Each one adds a warning with its 1-based line number, when a
    /// list is given, and is then skipped.
    /// </summary>
    public static Dictionary<string, DropCategory> Parse(string text, List<string> warningsOrNull)
    {
        var map = new Dictionary<string, DropCategory>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(text)) return map;
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Everything after '#' is dropped, including on a line that also holds a rule.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            // Trim removes the '\r' of CRLF line ends, and the byte order mark is stripped as
            // well.
            line = line.Trim().TrimStart('\uFEFF');
            if (line.Length == 0) continue;
            int eq = line.IndexOf('=');
            // The check eq > 0 rejects both a missing '=' and an '=' at the start, since either
            // leaves no prefab name.
            string prefab = eq > 0 ? line.Substring(0, eq).Trim() : string.Empty;
            if (prefab.Length == 0)
            {
                warningsOrNull?.Add("línea " + (i + 1) + ": se espera 'Prefab = Categoría': " + line);
                continue;
            }
            // Example: "Resin = Cosecha" maps Resin to Cosecha. "drops de mobs" also parses,
            // because TryParse ignores case and spaces.
            if (!DropCategoryNames.TryParse(line.Substring(eq + 1).Trim(), out DropCategory category))
            {
                warningsOrNull?.Add("línea " + (i + 1) + ": categoría desconocida '" + line.Substring(eq + 1).Trim() + "'");
                continue;
            }
            // A repeated prefab, in any letter case, keeps the category from its last line.
            map[prefab] = category;
        }
        return map;
    }

    public static string Template()
    {
        var sb = new StringBuilder();
        sb.Append("# talronor.drops: excepciones de categoría (las decide el servidor y se envían a los clientes).\n");
        sb.Append("# Una línea por ítem: NombreDePrefab = Categoría\n");
        sb.Append("# Categorías:");
        // Every enum name is listed, so the template follows the enum when it changes.
        foreach (DropCategory c in Enum.GetValues(typeof(DropCategory))) sb.Append(' ').Append(c);
        sb.Append("\n# Excluido deja el ítem siempre vanilla. La clasificación actual está en talronor.drops.categories.generated.txt.\n");
        sb.Append("# Ejemplos:\n# Resin = Cosecha\n# Chitin = Excluido\n");
        return sb.ToString();
    }

    /// <summary>Texto canónico y ordenado del mapa; "" si está vacío.</summary>
    public static string Normalize(Dictionary<string, DropCategory> map)
    {
        if (map == null || map.Count == 0) return string.Empty;
        var keys = new List<string>(map.Keys);
        // Keys are sorted case-insensitively, so the same map gives the same text whatever its
        // insertion order. Values are written as enum names.
        keys.Sort(StringComparer.OrdinalIgnoreCase);
        var sb = new StringBuilder();
        foreach (string key in keys) sb.Append(key).Append(" = ").Append(map[key]).Append('\n');
        return sb.ToString();
    }

    public static string Sha256(string text)
    {
        using (SHA256 sha = SHA256.Create())
        {
            // Null is hashed like the empty string. The result is 64 lowercase hex digits.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
            var sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
