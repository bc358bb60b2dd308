/*
 * Builds one table of mod-owned strings and registers it with the game's Localization instance,
 * and resolves tokens back through that instance at display time. Register layers three sources in
 * order (the embedded dictionary, Translations/Spanish.json, then the selected language's file),
 * and each later layer overwrites the keys it repeats. The JSON files are read by a small
 * hand-written parser that keeps only the string values of a flat object. Localize can run at any
 * time, and it falls back to the token it was given whenever there is no instance, the lookup
 * throws, or the key is unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;

namespace TALRONOR.Core.Localization
{
    /// <summary>Adds mod-owned keys through Valheim's native Localization runtime; game text remains untouched.</summary>
    internal static class TalronorLocalization
    {
        /// <summary>Spanish is embedded; a Spanish.json file and then the selected language's file override it.</summary>
        public static void Register(ManualLogSource log, string pluginDirectory, IDictionary<string, string> embeddedSpanish)
        {
            // Ordinal comparison makes keys case-sensitive, so "Title" and "title" stay two
            // separate entries.
            Dictionary<string, string> merged = new Dictionary<string, string>(StringComparer.Ordinal);
            if (embeddedSpanish != null)
            {
                foreach (KeyValuePair<string, string> pair in embeddedSpanish)
                {
                    merged[pair.Key] = pair.Value;
                }
            }

            // A null plugin directory makes this a relative "Translations" path. A missing file is
            // then skipped quietly.
            string translations = Path.Combine(pluginDirectory ?? string.Empty, "Translations");
            MergeFile(log, Path.Combine(translations, "Spanish.json"), merged);

            string selected = SafeSelectedLanguage();
            // Spanish.json has already been merged, so this check keeps it from being merged a
            // second time.
            if (!string.Equals(selected, "Spanish", StringComparison.OrdinalIgnoreCase))
            {
                MergeFile(log, Path.Combine(translations, selected + ".json"), merged);
            }

            // Nothing is registered if the game's instance does not exist yet, but the merged
            // table is still built in full first.
            Apply(log, merged);
        }

        /// <summary>Resolves a key like a game token; unknown keys fall back to the provided (or literal) text.</summary>
        public static string Localize(string token, params object[] args)
        {
            string text = token;
            try
            {
                if (global::Localization.instance != null && !string.IsNullOrEmpty(token))
                {
                    // A bare token has no '$', no space and no newline, so it gets a '$' prefix.
                    // Example: "stats_title" is looked up as "$stats_title". If the game answers
                    // "[stats_title]", the brackets count as a miss and "stats_title" is returned.
                    bool bare = token[0] != '$' && token.IndexOf(' ') < 0 && token.IndexOf('\n') < 0;
                    string localized = global::Localization.instance.Localize(bare ? "$" + token : token);
                    text = bare && localized.Length > 1 && localized[0] == '[' && localized[localized.Length - 1] == ']'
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
                try
                {
                    // Example: "{0} kills" with argument 5 gives "5 kills". A malformed pattern
                    // leaves the text unformatted instead of throwing.
                    text = string.Format(text, args);
                }
                catch (FormatException)
                {
                }
            }

            return text;
        }

        /// <summary>Selected game language, defensively (some environments run before it is initialised).</summary>
        private static string SafeSelectedLanguage()
        {
            try
            {
                return global::Localization.instance != null
                    ? global::Localization.instance.GetSelectedLanguage()
                    : "Spanish";
            }
            catch (Exception)
            {
                return "Spanish";
            }
        }

        private static void Apply(ManualLogSource log, Dictionary<string, string> words)
        {
            // Register can be called before the game has created its instance, and in that case
            // the call only logs a warning.
            if (global::Localization.instance == null)
            {
                if (log != null)
                {
                    log.LogWarning("Localization.instance aún no existe; las traducciones no se han aplicado.");
                }

                return;
            }

            foreach (KeyValuePair<string, string> pair in words)
            {
                // Keys may be written with or without '$' in the files, and both forms register
                // under the same bare name.
                string key = pair.Key.StartsWith("$", StringComparison.Ordinal) ? pair.Key.Substring(1) : pair.Key;
                global::Localization.instance.AddWord(key, pair.Value);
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
                // The whole file is parsed before any key is merged, so a parse exception leaves
                // none of this file's keys in the table.
                foreach (KeyValuePair<string, string> pair in ParseFlatJson(File.ReadAllText(path, Encoding.UTF8)))
                {
                    into[pair.Key] = pair.Value; // a later locale file overrides the base for its own keys
                }
            }
            catch (Exception e)
            {
                if (log != null)
                {
                    log.LogWarning("No se pudo leer " + path + ": " + e.Message);
                }
            }
        }

        /// <summary>Minimal flat {"key": "value"} parser (no external JSON dependency in the mod).</summary>
        public static Dictionary<string, string> ParseFlatJson(string json)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(json))
            {
                return result;
            }

            int i = 0;
            SkipWs(json, ref i);
            // Input that does not start with an object yields an empty table rather than an error.
            if (i >= json.Length || json[i] != '{')
            {
                return result;
            }

            i++;
            while (true)
            {
                SkipWs(json, ref i);
                if (i >= json.Length || json[i] == '}')
                {
                    break;
                }

                // Commas are simply skipped, so a stray or trailing comma is tolerated.
                if (json[i] == ',')
                {
                    i++;
                    continue;
                }

                string key = ReadString(json, ref i);
                // Anything other than a quoted key is passed over one character at a time, so the
                // loop always moves forward.
                if (key == null)
                {
                    i++;
                    continue;
                }

                SkipWs(json, ref i);
                if (i < json.Length && json[i] == ':')
                {
                    i++;
                }

                SkipWs(json, ref i);
                // Only string values are kept. Example: {"a": "x", "b": 3} yields only a=x,
                // because the number is scanned past up to the next ',' or '}'.
                if (i < json.Length && json[i] == '"')
                {
                    string value = ReadString(json, ref i);
                    result[key] = value ?? string.Empty;
                }
                else
                {
                    while (i < json.Length && json[i] != ',' && json[i] != '}')
                    {
                        i++;
                    }
                }
            }

            return result;
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i]))
            {
                i++;
            }
        }

        private static string ReadString(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"')
            {
                return null;
            }

            i++;
            StringBuilder sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }

                // A backslash that is the last character is appended as-is, since there is no
                // character after it to escape.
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
                        // Escapes such as \" \\ and \/ fall through here and append the escaped
                        // character itself.
                        default: sb.Append(e); break;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }

            // An unterminated string returns whatever it has collected up to the end of the input.
            return sb.ToString();
        }
    }
}
