/*
 * Builds the game's translation table from layered sources and offers a tolerant lookup. Register
 * copies the embedded Spanish words, merges Translations/Spanish.json and then the selected
 * language's file over them, with later sources overwriting earlier keys, and hands the result to
 * the game's Localization in Apply. Files are read by a small flat-JSON parser built from SkipWs
 * and ReadString. Localize resolves a token through the same Localization instance and falls back
 * to the token itself when it is missing or the lookup fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;

namespace TALRONOR.Core.Localization;

/// <summary>
/// Registers translations: the embedded Spanish words first, then Translations/Spanish.json,
/// then the file for the selected language when it is not Spanish.
/// </summary>
internal static class TalronorLocalization
{
    public static void Register(ManualLogSource log, string pluginDirectory, IDictionary<string, string> embeddedSpanish)
    {
        Dictionary<string, string> words = new Dictionary<string, string>(StringComparer.Ordinal);

        if (embeddedSpanish != null)
        {
            foreach (KeyValuePair<string, string> pair in embeddedSpanish)
            {
                words[pair.Key] = pair.Value;
            }
        }

        // A null plugin directory yields the relative path Translations rather than an exception.
        string folder = Path.Combine(pluginDirectory ?? string.Empty, "Translations");
        MergeFile(log, Path.Combine(folder, "Spanish.json"), words);

        // When no Localization instance exists yet this reports Spanish, so only Spanish.json is
        // merged.
        string language = SafeSelectedLanguage();
        if (!string.Equals(language, "Spanish", StringComparison.OrdinalIgnoreCase))
        {
            MergeFile(log, Path.Combine(folder, language + ".json"), words);
        }

        Apply(log, words);
    }

    /// <summary>
    /// Localizes a token, adding the "$" prefix to a bare token. An unknown bare token is
    /// returned as given rather than in brackets.
    /// </summary>
    public static string Localize(string token, params object[] args)
    {
        string result = token;

        try
        {
            if (global::Localization.instance != null && !string.IsNullOrEmpty(token))
            {
                // Bare means no leading $, space or newline. Example: item_wood is looked up as
                // $item_wood; if that comes back as [item_wood] it counts as missing and item_wood
                // is returned. A full sentence is passed through unchanged.
                bool bare = token[0] != '$' && token.IndexOf(' ') < 0 && token.IndexOf('\n') < 0;
                string localized = global::Localization.instance.Localize(bare ? "$" + token : token);
                bool missing = bare && localized.Length > 1 && localized[0] == '[' && localized[localized.Length - 1] == ']';
                result = missing ? token : localized;
            }
        }
        catch (Exception)
        {
            result = token;
        }

        if (args != null && args.Length != 0)
        {
            try
            {
                // A bad format string leaves the unformatted text rather than throwing.
                result = string.Format(result, args);
            }
            catch (FormatException)
            {
            }
        }

        return result;
    }

    private static string SafeSelectedLanguage()
    {
        try
        {
            return global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : "Spanish";
        }
        catch (Exception)
        {
            return "Spanish";
        }
    }

    private static void Apply(ManualLogSource log, Dictionary<string, string> words)
    {
        // Without an instance the merged words are dropped, not kept for later; Register has to
        // run again.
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
            // One leading $ is removed, so a file key $drops_title is added as drops_title.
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
            foreach (KeyValuePair<string, string> pair in ParseFlatJson(File.ReadAllText(path, Encoding.UTF8)))
            {
                into[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            if (log != null)
            {
                log.LogWarning("No se pudo leer " + path + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Reads a flat JSON object of string keys and string values. Values that are not strings
    /// are skipped.
    /// </summary>
    public static Dictionary<string, string> ParseFlatJson(string json)
    {
        Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);

        if (string.IsNullOrEmpty(json))
        {
            return result;
        }

        int pos = 0;
        SkipWs(json, ref pos);
        // Input that does not start with { yields an empty table.
        if (pos >= json.Length || json[pos] != '{')
        {
            return result;
        }

        pos++;

        while (true)
        {
            SkipWs(json, ref pos);
            if (pos >= json.Length || json[pos] == '}')
            {
                break;
            }

            if (json[pos] == ',')
            {
                pos++;
                continue;
            }

            // A key that is not a quoted string skips one character and retries, so stray text
            // between entries is stepped over.
            string key = ReadString(json, ref pos);
            if (key == null)
            {
                pos++;
                continue;
            }

            SkipWs(json, ref pos);
            if (pos < json.Length && json[pos] == ':')
            {
                pos++;
            }

            SkipWs(json, ref pos);
            // A missing colon is tolerated. Example: {"a": "x", "b": 3} gives only a = x; the 3 is
            // skipped up to the next comma or closing brace.
            if (pos < json.Length && json[pos] == '"')
            {
                string value = ReadString(json, ref pos);
                result[key] = value ?? string.Empty;
            }
            else
            {
                while (pos < json.Length && json[pos] != ',' && json[pos] != '}')
                {
                    pos++;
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

            // A backslash as the last character has nothing after it and is kept literally.
            if (c == '\\' && i < s.Length)
            {
                char escaped = s[i++];
                switch (escaped)
                {
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 't':
                        sb.Append('\t');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    case 'b':
                        sb.Append('\b');
                        break;
                    case 'f':
                        sb.Append('\f');
                        break;
                    case 'u':
                        if (i + 4 <= s.Length)
                        {
                            sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                            i += 4;
                        }
                        break;
                    // Any other escape keeps the escaped character, so \" gives " and \\ gives \.
                    default:
                        sb.Append(escaped);
                        break;
                }
            }
            else
            {
                sb.Append(c);
            }
        }

        // An unterminated string returns what was read up to the end of the input.
        return sb.ToString();
    }
}
