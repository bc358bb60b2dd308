/*
 * Builds one table of words in layers and pushes it into the game's Localization.instance:
 * embedded Spanish first, then Translations/Spanish.json, then the active language's file. A later
 * layer overwrites an earlier key. MergeFile feeds each file through ParseFlatJson, a lenient
 * reader for a flat object of string values. Localize reads words back through the game and falls
 * back to the raw token when the game reports a miss. Register must run once Localization.instance
 * exists; otherwise Apply only logs a warning and nothing is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace TALRONOR.Core.Localization
{
    // Registro y traducción de textos propios de los mods TALRONOR (traducciones embebidas por cada plugin;
    // fichero Translations/<idioma>.json para sobreescribirlas o traducir más idiomas).
    internal static class TalronorLocalization
    {
        // Registra en Localization.instance: lo embebido primero, encima Translations/Spanish.json y por encima
        // el fichero del idioma activo.
        public static void Register(ManualLogSource log, string pluginDirectory, IDictionary<string, string> embeddedSpanish)
        {
            // Ordinal keys are case-sensitive, so "Title" and "title" stay separate and are only
            // overwritten by an exact match.
            var words = new Dictionary<string, string>(StringComparer.Ordinal);
            if (embeddedSpanish != null)
                foreach (KeyValuePair<string, string> kv in embeddedSpanish)
                    words[kv.Key] = kv.Value;

            string dir = Path.Combine(pluginDirectory ?? string.Empty, "Translations");
            MergeFile(log, Path.Combine(dir, "Spanish.json"), words);
            string selected = SafeSelectedLanguage();
            // Spanish.json was merged just above, so it is not merged a second time when the
            // active language is Spanish in any casing.
            if (!string.Equals(selected, "Spanish", StringComparison.OrdinalIgnoreCase))
                MergeFile(log, Path.Combine(dir, selected + ".json"), words);

            Apply(log, words);
        }

        // Traduce un token (con o sin '$') al idioma actual y aplica string.Format si hay argumentos.
        public static string Localize(string token, params object[] args)
        {
            string value = token;
            try
            {
                if (global::Localization.instance != null && !string.IsNullOrEmpty(token))
                {
                    // A token counts as bare when it doesn't start with '$' and has no space or
                    // newline. For example "lock_title" is looked up as "$lock_title", while
                    // "Hello world" is passed through unchanged.
                    bool bare = token.IndexOf('$') != 0 && token.IndexOf(' ') < 0 && token.IndexOf('\n') < 0;
                    string resolved = global::Localization.instance.Localize(bare ? "$" + token : token);
                    // Si no está en el diccionario el juego devuelve "[$clave]"; mejor el original.
                    value = bare && resolved.Length > 1 && resolved[0] == '[' && (resolved[resolved.Length - 1] == ']')
                        ? token : resolved;
                }
            }
            catch (Exception)
            {
                // Any failure inside the game's lookup leaves the untranslated token.
                value = token;
            }
            // With no arguments, Format is skipped, so braces in a translated text are returned
            // literally.
            if (args == null || args.Length == 0)
                return value;
            try
            {
                // For example a value of "{0} locked" with argument 3 gives "3 locked".
                return string.Format(value, args);
            }
            catch (FormatException) // texto sin los huecos esperados
            {
                return value;
            }
        }

        // El idioma se pregunta siempre al juego.
        private static string SafeSelectedLanguage()
        {
            try
            {
                // Without an instance the language defaults to "Spanish", which makes Register
                // skip the second file.
                return global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage()
                                                             : "Spanish";
            }
            catch (Exception)
            {
                return "Spanish";
            }
        }

        // Añade las palabras al diccionario del juego (sin el '$' inicial). Idempotente.
        private static void Apply(ManualLogSource log, Dictionary<string, string> words)
        {
            if (global::Localization.instance == null)
            {
                if (log != null)
                    log.LogWarning("Localization.instance aún no existe; las traducciones no se han aplicado.");
                return;
            }
            foreach (KeyValuePair<string, string> kv in words)
            {
                // "$x" and "x" are both passed as "x", so either spelling in a file registers the
                // same word.
                string key = kv.Key.StartsWith("$", StringComparison.Ordinal) ? kv.Key.Substring(1) : kv.Key;
                global::Localization.instance.AddWord(key, kv.Value);
            }
        }

        private static void MergeFile(ManualLogSource log, string path, Dictionary<string, string> into)
        {
            // A missing file is skipped silently; only read or parse failures are logged.
            if (!File.Exists(path))
                return;
            try
            {
                foreach (KeyValuePair<string, string> kv in ParseFlatJson(File.ReadAllText(path, Encoding.UTF8)))
                    into[kv.Key] = kv.Value;
            }
            catch (Exception e)
            {
                if (log != null)
                    log.LogWarning("No se pudo leer " + path + ": " + e.Message);
            }
        }

        // Objeto plano { "clave": "valor", ... }; tolerante con texto suelto y valores que no son string.
        // Soporta \n \t \r \b \f \/ \" \\ \uXXXX.
        public static Dictionary<string, string> ParseFlatJson(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json))
                return result;
            int i = 0;
            SkipWs(json, ref i);
            // Input that doesn't start with '{' after whitespace yields an empty table.
            if (i >= json.Length || json[i] != '{')
                return result;
            i++;
            while (true)
            {
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] == '}')
                    break;
                // Stray or repeated commas are skipped.
                if (json[i] == ',')
                {
                    i++;
                    continue;
                }
                string key = ReadString(json, ref i);
                if (key == null)
                {
                    // Anything that isn't a quoted key is skipped one character at a time until a
                    // quote, comma or '}' appears.
                    i++;
                    continue;
                }
                SkipWs(json, ref i);
                // The colon is optional; a missing one is tolerated.
                if (i < json.Length && json[i] == ':')
                    i++;
                SkipWs(json, ref i);
                if (i < json.Length && json[i] == '"')
                {
                    string value = ReadString(json, ref i);
                    // Only quoted values are stored, and a repeated key keeps its last value.
                    result[key] = value ?? string.Empty;
                    continue;
                }
                // Non-string values such as numbers, true or null are skipped up to the next ','
                // or '}'.
                while (i < json.Length && json[i] != ',' && json[i] != '}')
                    i++;
            }
            return result;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
                i++;
        }

        private static string ReadString(string s, ref int i)
        {
            // Null tells the caller there was no opening quote at i.
            if (i >= s.Length || s[i] != '"')
                return null;
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"')
                    return sb.ToString();
                // A backslash that is the last character of the input is kept literally.
                if (c != '\\' || i >= s.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char esc = s[i++];
                switch (esc)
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
                    // This covers \" \\ \/ and any unknown escape; for example "\q" yields "q".
                    default:
                        sb.Append(esc);
                        break;
                }
            }
            // An unterminated string returns whatever was read up to the end of the input.
            return sb.ToString();
        }
    }
}
