using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace TALRONOR.Core.Localization
{
    /// <summary>
    /// Carga traducciones en Localization.instance.AddWord(), aplicando en este orden
    /// (cada capa sobrescribe a la anterior):
    ///   1. Traducciones embebidas que el plugin define en código (<paramref name="embeddedSpanish"/>),
    ///      para que la UI se localice aunque falte la carpeta Translations\.
    ///   2. Translations\Spanish.json.
    ///   3. Translations\&lt;Idioma&gt;.json del idioma elegido, si no es español
    ///      (JSON plano 'clave': 'traduccion', sin anidar).
    /// </summary>
    internal static class TalronorLocalization
    {
        public static void Register(ManualLogSource log, string pluginDirectory,
                                    IDictionary<string, string> embeddedSpanish)
        {
            // Ordinal comparison: keys that differ only in case are separate entries.
            var words = new Dictionary<string, string>(StringComparer.Ordinal);

            // 1) Defaults embebidos (respaldo aunque no haya carpeta Translations\).
            if (embeddedSpanish != null)
            {
                foreach (KeyValuePair<string, string> kv in embeddedSpanish) words[kv.Key] = kv.Value;
            }

            // A null directory gives the relative path "Translations".
            string translations = Path.Combine(pluginDirectory ?? string.Empty, "Translations");
            // 2) Spanish.json — sobrescribible por el usuario si edita el archivo del plugin.
            MergeFile(log, Path.Combine(translations, "Spanish.json"), words);
            string language = SafeSelectedLanguage();
            // Spanish.json was merged just above, so it is not merged twice.
            if (!string.Equals(language, "Spanish", StringComparison.OrdinalIgnoreCase))
            {
                MergeFile(log, Path.Combine(translations, language + ".json"), words);
            }

            Apply(log, words);
        }

        /// <summary>Localiza en runtime: acepta la clave con o sin '$'; si el juego no la
        /// conoce (la devuelve como "[clave]"), se devuelve el token tal cual. Con
        /// <paramref name="args"/>, el texto se formatea con string.Format.</summary>
        public static string Localize(string token, params object[] args)
        {
            string text = token;
            try
            {
                if (global::Localization.instance != null && !string.IsNullOrEmpty(token))
                {
                    // Con o sin '$' delante.
                    bool keyLike = token.IndexOf(' ') < 0 && token.IndexOf('\n') < 0;
                    string cleaned = global::Localization.instance.Localize(keyLike && token[0] != '$' ? "$" + token : token);
                    // El juego envuelve las palabras que no encuentra en "[clave]".
                    text = keyLike && cleaned.Length > 1 && cleaned[0] == '[' && cleaned[cleaned.Length - 1] == ']'
                        ? token : cleaned;
                }
            }
            catch (Exception) { text = token; }

            if (args != null && args.Length > 0)
            {
                // A text with braces that do not fit the arguments comes back unformatted instead
                // of throwing.
                try { text = string.Format(text, args); } catch (FormatException) { /* se queda sin formatear */ }
            }

            return text;
        }

        private static string SafeSelectedLanguage()
        {
            try
            {
                // When there is no localization instance yet, Spanish is used, which also skips
                // merging a second file.
                return global::Localization.instance != null
                    ? global::Localization.instance.GetSelectedLanguage()
                    : "Spanish";
            }
            catch (Exception) { return "Spanish"; }
        }

        private static void Apply(ManualLogSource log, Dictionary<string, string> words)
        {
            if (global::Localization.instance == null)
            {
                if (log != null) log.LogWarning("Localization.instance aún no existe; las traducciones no se han aplicado.");
                return;
            }
            foreach (KeyValuePair<string, string> kv in words)
            {
                // Only one leading '$' is removed, so a key may be written with or without it.
                string key = kv.Key.StartsWith("$", StringComparison.Ordinal) ? kv.Key.Substring(1) : kv.Key;
                global::Localization.instance.AddWord(key, kv.Value);
            }
        }

        private static void MergeFile(ManualLogSource log, string path, Dictionary<string, string> into)
        {
            // A missing file is skipped silently; only a read or parse error is logged.
            if (!File.Exists(path)) return;
            try
            {
                foreach (KeyValuePair<string, string> kv in ParseFlatJson(File.ReadAllText(path, Encoding.UTF8)))
                {
                    // Later layers overwrite earlier ones key by key.
                    into[kv.Key] = kv.Value;
                }
            }
            catch (Exception e)
            {
                if (log != null) log.LogWarning($"No se pudo leer {path}: {e.Message}");
            }
        }

        /// <summary>Parser JSON básico (solo objeto plano de strings). Las traducciones no anidan,
        /// así que basta con esto.</summary>
        public static Dictionary<string, string> ParseFlatJson(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json)) return result;
            int i = 0;
            SkipWs(json, ref i);
            // Anything that is not an object returns an empty dictionary.
            if (i >= json.Length || json[i] != '{') return result;
            i++;
            while (true)
            {
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] == '}') break;
                // Repeated commas are tolerated.
                if (json[i] == ',') { i++; continue; }
                string key = ReadString(json, ref i);
                // A key that is not quoted skips one character and tries again, so a malformed
                // file never loops forever.
                if (key == null) { i++; continue; }
                SkipWs(json, ref i);
                // The colon is optional here.
                if (i < json.Length && json[i] == ':') i++;
                SkipWs(json, ref i);
                if (i < json.Length && json[i] == '"')
                {
                    string val = ReadString(json, ref i);
                    // A duplicate key keeps the last value.
                    result[key] = val ?? string.Empty;
                }
                else
                {
                    // Salta valores no-string (números, true, false, null) cortando hasta , o }.
                    while (i < json.Length && json[i] != ',' && json[i] != '}') i++;
                }
            }
            return result;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') return null;
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c == '\\' && i < s.Length)
                {
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 <= s.Length)
                            {
                                sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                                i += 4;
                            }
                            break;
                        default: sb.Append(e); break;
                    }
                }
                else sb.Append(c);
            }
            // An unterminated string keeps whatever was read up to the end of the input.
            return sb.ToString();
        }
    }
}
