using System;
using System.Collections.Generic;

namespace TALRONOR.Drops.Categories;

/// <summary>
/// Categoría de un ítem para los multiplicadores. Los valores van de 0 a N-1 sin huecos
/// (SessionStats dimensiona sus tablas con Enum.GetValues).
/// </summary>
public enum DropCategory
{
    Madera,
    Ores,
    Piedras,
    DropsDeMobs,
    Cosecha,
    Otros,
    Excluido,
    Mena,
    Materiales,
}

/// <summary>Nombre visible de cada categoría; el fichero de excepciones lo acepta de vuelta.</summary>
public static class DropCategoryNames
{
    private static readonly Dictionary<DropCategory, string> s_display = new Dictionary<DropCategory, string>
    {
        [DropCategory.Madera] = "Madera",
        [DropCategory.Ores] = "Ores",
        [DropCategory.Piedras] = "Piedras",
        [DropCategory.DropsDeMobs] = "Drops de mobs",
        [DropCategory.Cosecha] = "Cosecha",
        [DropCategory.Otros] = "Otros",
        [DropCategory.Excluido] = "Excluido",
        [DropCategory.Mena] = "Mena",
        [DropCategory.Materiales] = "Materiales",
    };

    public static string Display(DropCategory category)
    {
        return s_display.TryGetValue(category, out string name) ? name : category.ToString();
    }

    /// <summary>Por nombre de enum o nombre visible, sin distinguir mayúsculas ni espacios.</summary>
    public static bool TryParse(string text, out DropCategory category)
    {
        string key = (text ?? string.Empty).Replace(" ", string.Empty);
        foreach (DropCategory c in Enum.GetValues(typeof(DropCategory)))
        {
            if (string.Equals(c.ToString(), key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Display(c).Replace(" ", string.Empty), key, StringComparison.OrdinalIgnoreCase))
            {
                category = c;
                return true;
            }
        }
        category = DropCategory.Otros;
        return false;
    }
}
