using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TALRONOR.Stats.Deaths;

namespace TALRONOR.Stats.Obituaries
{
    /// <summary>
    /// Da forma a la esquela: rellena los <c>{huecos}</c> de la plantilla, ordena los
    /// símbolos <c>$</c> y sabe explicar los fallos de una plantilla mal escrita.
    ///
    /// Un símbolo <c>$</c> del Localizer termina en el primer carácter que no es de
    /// palabra; si lleva algo pegado detrás, el Localizer no lo reconoce. Huecos:
    /// <c>{jugador}</c> (la víctima), <c>{mob}</c> (la causa del daño), <c>{asesino}</c>
    /// (el que remató: su jugador o su mob), <c>{arbol}</c> y <c>{estrellas}</c>. Los
    /// marcadores no válidos se dejan tal cual para que se vean.
    /// </summary>
    public static class ObituaryFormatter
    {
        public const int MaxLength = 400;

        public const string UnknownVictim = "Vikingo anónimo";
        public const string UnknownKiller = "alguien";

        /// <summary>Caracteres que cierran un símbolo <c>$</c> del Localizer.</summary>
        private const string EndChars = " (){}[]+-!?/\\&%,.:=<>\n";

        /// <summary>
        /// Also used by Validate, so the checker and FixTokens agree on where a token ends.
        /// </summary>
        public static bool IsLocalizerEndChar(char c)
        {
            return EndChars.IndexOf(c) >= 0;
        }

        /// <summary>
        /// Level 1 means no stars. Example: level 3 gives "2 estrellas", level 2 gives "1
        /// estrella", and 0 or less gives empty text.
        /// </summary>
        public static string Stars(int level)
        {
            int stars = level - 1;
            if (stars <= 0) return string.Empty;
            return stars == 1 ? "1 estrella" : stars.ToString(CultureInfo.InvariantCulture) + " estrellas";
        }

        /// <summary>
        /// Nombre de un árbol por su variante.
        /// </summary>
        public static string TreeName(string variant)
        {
            switch (variant)
            {
                case "TreeFir": return "un abeto";
                case "TreeOak": return "un roble";
                case "TreePine": return "un pino";
                case "TreeAshlands": return "un árbol de las Cenizas";
                case "TreeYggdrasilShoot": return "un brote de Yggdrasil";
                case "TreeSwamp": return "un árbol ancestral";
                case "TreeBeech": return "una haya";
                case "TreeBirch": return "un abedul";
                case "TreeSnowFir": return "un abeto nevado";
                case "TreeSnowPine": return "un pino nevado";
                // Variante desconocida: nombre genérico.
                default: return "un árbol";
            }
        }

        /// <summary>Valores de los huecos, con sus nombres en minúscula como en el fichero (<c>{jugador}</c>).</summary>
        public static Dictionary<string, string> Values(DeathReport report, string victim)
        {
            DeathReport r = report ?? new DeathReport();
            string killer = TextSanitizer.FreeText(r.KillerName, TextSanitizer.MaxNameLength);
            string mob = TextSanitizer.MobName(r.Attacker);
            // A pet's owner, or a player killer when no mob is named, stands in for {mob}.
            string byMob = (killer.Length > 0 && (r.Has(DeathFlags.Tamed) || (r.Has(DeathFlags.Player) && mob.Length == 0)))
                ? killer
                : mob;
            // Never empty, so a template never shows a blank where a mob name belongs.
            if (byMob.Length == 0) byMob = UnknownKiller;

            string v = TextSanitizer.FreeText(victim, TextSanitizer.MaxNameLength);

            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "jugador", v.Length > 0 ? v : UnknownVictim },
                { "mob", byMob },
                // Muerte a manos de un jugador: su nombre; si no, el mismo valor que {mob}.
                { "asesino", (r.Has(DeathFlags.Player) && killer.Length > 0) ? killer : byMob },
                { "estrellas", Stars(r.Level) },
                { "arbol", TreeName(r.TreeVariant) }
            };
        }

        /// <summary>
        /// Only known names are replaced. An unknown name or a '{' with no closing '}' is copied
        /// character by character, so the error stays visible.
        /// </summary>
        public static string Fill(string template, IDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(template)) return string.Empty;

            StringBuilder sb = new StringBuilder(template.Length + 64);
            for (int i = 0; i < template.Length; )
            {
                char c = template[i];
                if (c == '{' && values != null)
                {
                    int close = template.IndexOf('}', i + 1);
                    string value;
                    // An empty name "{}" becomes an empty key, which matches nothing, so it is
                    // left as written.
                    if (close > i && values.TryGetValue(template.Substring(i + 1, close - i - 1), out value))
                    {
                        sb.Append(value ?? string.Empty);
                        i = close + 1;
                        continue;
                    }
                }
                sb.Append(c);
                i++;
            }

            // Tokens are fixed before the length is bounded, so any extra spaces count toward the
            // limit.
            return Bound(FixTokens(sb.ToString())).Trim();
        }

        /// <summary>
        /// Quita los <c>$</c> sueltos y separa con un espacio cada símbolo <c>$</c> de lo que
        /// lleve pegado detrás, para que el Localizer lo reconozca.
        /// </summary>
        public static string FixTokens(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text ?? string.Empty;

            StringBuilder sb = new StringBuilder(text.Length + 8);
            for (int i = 0; i < text.Length; )
            {
                char c = text[i];
                if (c != '$')
                {
                    sb.Append(c);
                    i++;
                    continue;
                }
                // A '$' at the end of the text, or one not followed by a word character, is
                // dropped rather than passed to the Localizer.
                if (i + 1 >= text.Length || !TextSanitizer.IsWordChar(text[i + 1]))
                {
                    i++; // '$' suelto: se quita.
                    continue;
                }

                int end = i + 1;
                while (end < text.Length && TextSanitizer.IsWordChar(text[end])) end++;

                sb.Append(text, i, end - i);
                // A space is added only when the next character would otherwise join the token.
                // Example: "$item_sword's" becomes "$item_sword 's".
                if (end < text.Length && !IsLocalizerEndChar(text[end])) sb.Append(' ');
                i = end;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Avisos sobre los marcadores del texto, para el editor: desconocidos, sin cerrar,
        /// con un artículo delante, y <c>$</c> sueltos o con algo pegado detrás.
        /// </summary>
        public static List<string> Validate(string template)
        {
            List<string> warnings = new List<string>();

            if (string.IsNullOrEmpty(template))
            {
                warnings.Add("plantilla vacía");
                return warnings;
            }

            for (int i = 0; i < template.Length; i++)
            {
                char c = template[i];

                if (c == '{')
                {
                    int close = template.IndexOf('}', i + 1);
                    if (close < 0)
                    {
                        warnings.Add("'{' sin cerrar");
                        // Stops at the first unclosed '{', so later markers in the same template
                        // are not checked.
                        break;
                    }
                    string name = template.Substring(i + 1, close - i - 1);
                    if (System.Array.IndexOf(Placeholders, name) < 0)
                    {
                        warnings.Add("marcador desconocido {" + name + "}");
                    }
                    else if (name == "mob" || name == "asesino")
                    {
                        // Only {mob} and {asesino} are checked, since their values can be "$"
                        // tokens that need a break after them.
                        if (close + 1 < template.Length && !IsLocalizerEndChar(template[close + 1]))
                            warnings.Add("detrás de {" + name + "} va un espacio o . , ! ? : ) - (no '" + template[close + 1] + "')");
                        string prev = WordBefore(template, i);
                        // The word check is case-insensitive, so "La {mob}" is also caught.
                        if (System.Array.IndexOf(s_articles, prev.ToLowerInvariant()) >= 0)
                            warnings.Add("no pongas '" + prev + "' delante de {" + name + "} (algunos nombres ya traen artículo: 'La Reina')");
                    }
                    i = close;
                    continue;
                }

                if (c == '$')
                {
                    if (i + 1 >= template.Length || !TextSanitizer.IsWordChar(template[i + 1]))
                    {
                        warnings.Add("'$' suelto (se quita)");
                        continue;
                    }
                    int end = i + 1;
                    while (end < template.Length && TextSanitizer.IsWordChar(template[end])) end++;
                    if (end < template.Length && !IsLocalizerEndChar(template[end]))
                        warnings.Add("detrás de " + template.Substring(i, end - i) + " va un espacio o . , ! ? : ) -");
                    // The loop's i++ then lands on the character just after the token.
                    i = end - 1;
                }
            }

            return warnings;
        }

        /// <summary>Como <see cref="Validate(string)"/>, y avisa si <c>{estrellas}</c> va en otra
        /// causa que no sea <c>estrellas</c>.</summary>
        // Fuera de esa causa el hueco suele salir vacío y la esquela queda coja.
        public static List<string> Validate(string template, string cause)
        {
            List<string> warnings = Validate(template);
            if (!string.IsNullOrEmpty(template) && cause != null && cause != "estrellas"
                && template.IndexOf("{estrellas}", StringComparison.Ordinal) >= 0)
                warnings.Add("{estrellas} solo tiene valor en 'estrellas' (en '" + cause + "' suele quedar vacío)");
            return warnings;
        }

        private static string WordBefore(string text, int index)
        {
            int end = index;
            while (end > 0 && text[end - 1] == ' ') end--;
            int start = end;
            while (start > 0 && char.IsLetter(text[start - 1])) start--;
            return end > start ? text.Substring(start, end - start) : string.Empty;
        }

        private static string Bound(string text)
        {
            if (text.Length <= MaxLength) return text;
            // Cut at the last space inside the limit, but only if that keeps more than 200
            // characters; otherwise the text is cut hard at 400. Either way "..." is added, so the
            // result can reach 403 characters.
            int cut = text.LastIndexOf(' ', MaxLength - 1);
            return (cut > 200 ? text.Substring(0, cut) : text.Substring(0, MaxLength)) + "...";
        }

        public static readonly string[] Placeholders = { "jugador", "mob", "estrellas", "arbol", "asesino" };

        private static readonly string[] s_articles =
        {
            "el", "la", "los", "las", "un", "una", "unos", "unas", "al", "del"
        };
    }
}
