using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TALRONOR.Core.Localization
{
    /// <summary>
    /// Registra traducciones en el <c>Localization.instance</c> del juego.
    ///
    /// La base es el catálogo embebido que se pase; encima se mezcla <c>Translations/Spanish.json</c> y, si el idioma
    /// activo no es Spanish y existe <c>&lt;Idioma&gt;.json</c>, también ese. El JSON se parsea sin dependencias.
    /// </summary>
    internal static class TalronorLocalization
    {
        /// <summary>Aplica el embebido y luego pisa con los .json de la carpeta Translations.</summary>
        public static void Register(ManualLogSource log, string pluginDirectory, IDictionary<string, string> embeddedSpanish)
        {
            // Keys are ordinal, so "$foo" and "foo" stay separate here. Apply maps both to "foo",
            // and whichever is enumerated last wins.
            var words = new Dictionary<string, string>(StringComparer.Ordinal);

            if (embeddedSpanish != null)
            {
                foreach (var kv in embeddedSpanish)
                {
                    words[kv.Key] = kv.Value;
                }
            }

            // A null directory gives a relative "Translations" path.
            var translations = Path.Combine(pluginDirectory ?? string.Empty, "Translations");
            // Order matters. Spanish.json overrides the embedded catalog, then the active language
            // overrides both. A language file missing some keys therefore falls back to Spanish
            // key by key.
            MergeFile(log, Path.Combine(translations, "Spanish.json"), words);

            var lang = SafeSelectedLanguage();
            // Avoids merging Spanish.json a second time as the language file.
            if (!string.Equals(lang, "Spanish", StringComparison.OrdinalIgnoreCase))
            {
                MergeFile(log, Path.Combine(translations, lang + ".json"), words);
            }

            Apply(log, words);
        }

        /// <summary>
        /// El texto final tal como lo ve el jugador: resuelve la clave contra el catálogo, deja intacto el texto libre y
        /// aplica los argumentos con <c>string.Format</c>.
        /// </summary>
        public static string Localize(this string token, params object[] args)
        {
            // Any failure below leaves the raw token as the shown text.
            var text = token;
            try
            {
                if (global::Localization.instance != null && !string.IsNullOrEmpty(token))
                {
                    // Un token sin `$`, espacios ni saltos de línea se trata como clave y se le antepone `$`.
                    var isKey = token[0] != '$' && token.IndexOf(' ') < 0 && token.IndexOf('\n') < 0;
                    // For example, "map_title" is looked up as "$map_title", while "$map_title"
                    // and "Hello world" pass unchanged.
                    var localized = global::Localization.instance.Localize(isKey ? '$' + token : token);

                    // El juego devuelve la propia clave entre corchetes cuando no la conoce: entonces se muestra la
                    // clave sin los corchetes.
                    text = isKey && localized.Length > 1 && localized[0] == '[' && localized[localized.Length - 1] == ']'
                        ? token
                        : localized;
                }
            }
            catch (Exception)
            {
                text = token;
            }

            if (args != null && args.Length > 0)
            {
                try { text = string.Format(text, args); } catch (FormatException) { /* formato mal escrito en un catálogo: se muestra tal cual */ }
            }

            return text;
        }

        private static string SafeSelectedLanguage()
        {
            // Spanish is assumed when localization does not exist yet or the call throws.
            try { return global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : "Spanish"; }
            catch (Exception) { return "Spanish"; }
        }

        private static void Apply(ManualLogSource log, Dictionary<string, string> words)
        {
            // Nothing is queued for later, so Register must run after Localization.instance
            // exists.
            if (global::Localization.instance == null)
            {
                if (log != null) log.LogWarning("Localization.instance aún no existe; las traducciones no se han aplicado.");
                return;
            }

            foreach (var entry in words)
            {
                // Se acepta la clave con o sin prefijo `$` y se inyecta sin él.
                var key = entry.Key.StartsWith("$", StringComparison.Ordinal) ? entry.Key.Substring(1) : entry.Key;
                global::Localization.instance.AddWord(key, entry.Value);
            }
        }

        private static void MergeFile(ManualLogSource log, string path, Dictionary<string, string> into)
        {
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                // A file that fails to parse is logged and skipped. Keys merged before the
                // exception stay merged.
                foreach (var kv in ParseFlatJson(File.ReadAllText(path, Encoding.UTF8)))
                {
                    into[kv.Key] = kv.Value;
                }
            }
            catch (Exception e)
            {
                if (log != null) log.LogWarning("No se pudo leer " + path + ": " + e.Message);
            }
        }

        /// <summary>
        /// Parser mínimo de objetos JSON planos {"clave":"valor"} (sin anidación ni arrays). Basta para los catálogos de traducción.
        /// </summary>
        public static Dictionary<string, string> ParseFlatJson(string json)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json))
            {
                return map;
            }

            var i = 0;
            SkipWs(json, ref i);
            // Input that does not start with an object yields an empty map.
            if (i >= json.Length || json[i] != '{')
            {
                return map;
            }

            i++;
            while (true)
            {
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] == '}')
                {
                    break;
                }
                // Commas are skipped loosely, so trailing or repeated commas are tolerated.
                if (json[i] == ',')
                {
                    i++;
                    continue;
                }

                var key = ReadString(json, ref i);
                // An unexpected character where a key should be is stepped over one at a time, so
                // the loop always advances.
                if (key == null)
                {
                    i++;
                    continue;
                }

                SkipWs(json, ref i);
                // A missing colon is tolerated, and the value is read anyway.
                if (i < json.Length && json[i] == ':')
                {
                    i++;
                }

                SkipWs(json, ref i);
                if (i < json.Length && json[i] == '"')
                {
                    var val = ReadString(json, ref i);
                    map[key] = val ?? string.Empty;
                }
                else
                {
                    // Valor no-string (número/true/false/null/objeto): se descarta saltando hasta la siguiente coma o cierre.
                    while (i < json.Length && json[i] != ',' && json[i] != '}')
                    {
                        i++;
                    }
                }
            }

            return map;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Returns null only when not positioned on a quote. An unterminated string returns the
        /// rest of the input.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                var c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\' && i < s.Length)
                {
                    var e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 <= s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; }
                            break;
                        // Covers \" \\ and \/ by appending the escaped character itself.
                        default: sb.Append(e); break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
