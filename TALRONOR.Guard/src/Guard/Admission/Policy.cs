/*
 * Models the server's admission policy: required plugins with a version rule and optional hash
 * list, plus pattern lists for client-optional, forbidden and server-only GUIDs and for allowed
 * patcher paths. Parse reads a sectioned "key = value" text and collects problems into a
 * caller-supplied error list instead of throwing. Serialize writes the same layout back, so a
 * policy survives a round trip. FindRequired, FirstMatch and PatternEntry.Matches answer lookups
 * by GUID, while ParseVersion and VersionSatisfies compare version strings under a VersionMode.
 * AutoPopulate seeds a policy from a server's plugin list and the static catalogues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TALRONOR.Guard.Admission
{
    /// <summary>Required plugin with the version rule.</summary>
    public sealed class RequiredEntry
    {
        public string Guid = string.Empty;
        public string Version = string.Empty;
        /// <summary>
        /// Exact is used whenever Parse finds the mode column absent or empty.
        /// </summary>
        public VersionMode Mode = VersionMode.Exact;
        /// <summary>
        /// Hashes compare ignoring case, and Parse also lowercases them on the way in.
        /// </summary>
        public HashSet<string> Hashes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Note = string.Empty;
    }

    /// <summary>Pattern (exact or prefix*) + free-text note.</summary>
    public sealed class PatternEntry
    {
        public string Pattern = string.Empty;
        public string Note = string.Empty;

        /// <summary>
        /// A trailing '*' turns the pattern into a case-insensitive prefix test, so "abc.*" matches
        /// "ABC.tool". Otherwise the whole GUID must equal the pattern, ignoring case. A pattern of
        /// only "*" has an empty prefix and matches any non-null GUID.
        /// </summary>
        public bool Matches(string guid)
        {
            // An empty pattern or a null GUID never matches.
            if (string.IsNullOrEmpty(Pattern) || guid == null) return false;
            if (Pattern.EndsWith("*", StringComparison.Ordinal))
                return guid.StartsWith(Pattern.Substring(0, Pattern.Length - 1),
                                       StringComparison.OrdinalIgnoreCase);
            return string.Equals(Pattern, guid, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>Contents of talronor.guard.policy.cfg.</summary>
    public sealed class Policy
    {
        /// <summary>
        /// Stays 1 unless [guard] has a policyVersion key whose value parses as an integer.
        /// </summary>
        public long Version = 1;
        public List<RequiredEntry> Required = new List<RequiredEntry>();
        public List<PatternEntry> ClientOptional = new List<PatternEntry>();
        public List<PatternEntry> Forbidden = new List<PatternEntry>();
        public List<PatternEntry> ServerOnly = new List<PatternEntry>();

        // ---- seed catalogues -------------------------------------------------
        /// <summary>GUIDs that are harmless if the server does not have them.</summary>
        public static readonly string[] KnownClientOnly = new string[]
        {
            "_shudnal.ConfigurationManager", "com.bepis.bepinex.configurationmanager",
            "talronor.diag", "talronor.connect"
        };

        /// <summary>GUIDs that are server-only; a client carrying them is a bug/abuse.</summary>
        public static readonly KeyValuePair<string, string>[] KnownServerOnly =
            new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("Azumatt.A2SEnabler", "hosting (ValHost): responde a la lista de servidores (A2S)"),
            new KeyValuePair<string, string>("Azumatt.MaxPlayerCount", "hosting (ValHost): límite de jugadores del plan"),
            new KeyValuePair<string, string>("valhost.*", "hosting (ValHost): plugin propio del panel (valhost.plugin)")
        };

        /// <summary>Plugins known to conflict with the fleet's own plugins.</summary>
        public static readonly KeyValuePair<string, string>[] DefaultForbidden =
            new KeyValuePair<string, string>[]
        {
            new KeyValuePair<string, string>("valheim.buildcamera", "Stonaar-ValheimBuildCamera: sustituido por talronor.buildcam"),
            new KeyValuePair<string, string>("lesly.valheim.buildcamera", "BuildCamera antiguo: sustituido por talronor.buildcam"),
            new KeyValuePair<string, string>("Azumatt.BuildCameraCHE", "BuildCameraCHE: compite con talronor.buildcam"),
            new KeyValuePair<string, string>("shudnal.ExtraSlots", "ranuras: compite con talronor.slots"),
            new KeyValuePair<string, string>("Azumatt.AzuExtendedPlayerInventory", "ranuras: compite con talronor.slots"),
            new KeyValuePair<string, string>("randyknapp.mods.equipmentandquickslots", "ranuras: compite con talronor.slots"),
            new KeyValuePair<string, string>("aedenthorn.ExtendedPlayerInventory", "ranuras: compite con talronor.slots"),
            new KeyValuePair<string, string>("com.bruce.valheim.comfyquickslots", "ranuras: compite con talronor.slots"),
            new KeyValuePair<string, string>("shudnal.ExtraSlotsCustomSlots", "ranuras: compite con talronor.slots"),
            new KeyValuePair<string, string>("moreslots", "ranuras: compite con talronor.slots"),
            new KeyValuePair<string, string>("randyknapp.mods.auga", "interfaz Auga: rehace el inventario, choca con talronor.slots"),
            new KeyValuePair<string, string>("toombe.EquipMultipleUtilityItemsUpdate", "varios cinturones a la vez: rompe las ranuras de talronor.slots"),
            new KeyValuePair<string, string>("aedenthorn.EquipMultipleUtilityItems", "varios cinturones a la vez: rompe las ranuras de talronor.slots"),
            new KeyValuePair<string, string>("advize.Armoire", "transfiguración: compite con la de talronor.slots"),
            new KeyValuePair<string, string>("Transmog", "transfiguración (Alpus): compite con la de talronor.slots"),
            new KeyValuePair<string, string>("org.bepinex.plugins.valheim_plus", "ValheimPlus: cambia drops, cámara e inventario"),
            new KeyValuePair<string, string>("CW_Jesse.BetterNetworking", "red: compite con talronor.net"),
            new KeyValuePair<string, string>("org.bepinex.plugins.network", "red (Smoothbrain Network): compite con talronor.net"),
            new KeyValuePair<string, string>("Nosferatu.SmoothServer", "red: compite con talronor.net")
        };

        /// <summary>DLLs whose relative path is allowed under BepInEx/patchers.</summary>
        public List<PatternEntry> PatchersAllowed = new List<PatternEntry>();
        /// <summary>
        /// Starts false and becomes true only for "enforce = true" (any casing) under [patchers].
        /// </summary>
        public bool EnforcePatchers;

        // ---- matching --------------------------------------------------------
        public RequiredEntry FindRequired(string guid)
        {
            // Linear scan that returns the first entry whose GUID equals the argument ignoring
            // case, or null.
            foreach (var r in Required)
                if (string.Equals(r.Guid, guid, StringComparison.OrdinalIgnoreCase)) return r;
            return null;
        }

        public PatternEntry FirstMatch(List<PatternEntry> list, string guid)
        {
            // List order decides which entry, and so whose Note, is returned when several patterns
            // match.
            foreach (var p in list) if (p.Matches(guid)) return p;
            return null;
        }

        // ---- parse / serialize ----------------------------------------------
        public static Policy Parse(string text, List<string> errors)
        {
            var p = new Policy();
            // A null text returns a default policy without adding any error, not even the
            // empty-[required] warning at the end.
            if (text == null) return p;
            // Lines before any header fall into the empty-named section, which reaches the default
            // case and is reported as unknown.
            var section = string.Empty;
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                var raw = lines[i];
                // Comments are stripped before trimming, so a '#' or ';' anywhere on the line,
                // even inside a note, cuts off the rest of it.
                var t = StripComment(raw).Trim();
                if (t.Length == 0) continue;
                if (t.StartsWith("[", StringComparison.Ordinal) && t.EndsWith("]", StringComparison.Ordinal))
                {
                    // Section names are lowercased, which lets "[clientOptional]" as written by
                    // Serialize hit the "clientoptional" case.
                    section = t.Substring(1, t.Length - 2).Trim().ToLowerInvariant();
                    continue;
                }
                var eq = t.IndexOf('=');
                // eq <= 0 rejects both a missing '=' and a line that starts with '=', which would
                // give an empty key. Reported line numbers are one-based.
                if (eq <= 0) { errors.Add("línea " + (i + 1) + ": falta '=' → " + raw.Trim()); continue; }
                var key = t.Substring(0, eq).Trim();
                var value = t.Substring(eq + 1).Trim();
                // Only [required] uses these columns. For example, "1.2.0 | AtLeast | AB,cd |
                // note" gives ["1.2.0", "AtLeast", "AB,cd", "note"]. The other sections keep the
                // whole value as the note.
                var parts = value.Split('|').Select(x => x.Trim()).ToArray();

                switch (section)
                {
                    case "guard":
                        if (key.Equals("policyVersion", StringComparison.OrdinalIgnoreCase))
                        {
                            // A value that is not an integer is ignored silently, with no error.
                            long v; if (long.TryParse(value, NumberStyles.Integer,
                                                      CultureInfo.InvariantCulture, out v)) p.Version = v;
                        }
                        break;

                    case "required":
                        var re = new RequiredEntry { Guid = key };
                        // Split always yields at least one element, so an empty value gives an
                        // empty Version.
                        re.Version = parts.Length > 0 ? parts[0] : string.Empty;
                        if (parts.Length > 1 && parts[1].Length > 0)
                        {
                            VersionMode m;
                            // An unknown mode is reported, but the entry is still added with
                            // TryParseMode's fallback of Exact.
                            if (!TryParseMode(parts[1], out m))
                                errors.Add("línea " + (i + 1) + ": modo desconocido '" + parts[1] + "' (Exact|MinorCompatible|AtLeast|Ignore)");
                            re.Mode = m;
                        }
                        if (parts.Length > 2 && parts[2].Length > 0)
                        {
                            // Items are trimmed and lowercased, and blanks are dropped, so "AB,
                            // ,cd" adds "ab" and "cd".
                            foreach (var h in parts[2].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
                                re.Hashes.Add(h.ToLowerInvariant());
                        }
                        // Any columns beyond the fourth are ignored.
                        re.Note = parts.Length > 3 ? parts[3] : string.Empty;
                        // For a repeated GUID, the error is recorded and every earlier entry with
                        // that GUID is removed, so the last line wins.
                        if (p.FindRequired(key) != null)
                        {
                            errors.Add("línea " + (i + 1) + ": '" + key + "' duplicado en [required] (gana la última)");
                            p.Required.RemoveAll(x => string.Equals(x.Guid, key, StringComparison.OrdinalIgnoreCase));
                        }
                        p.Required.Add(re);
                        break;

                    // Pattern sections keep duplicates and file order, and that order is what
                    // FirstMatch sees.
                    case "clientoptional":
                        p.ClientOptional.Add(new PatternEntry { Pattern = key, Note = value });
                        break;
                    case "forbidden":
                        p.Forbidden.Add(new PatternEntry { Pattern = key, Note = value });
                        break;
                    case "serveronly":
                        p.ServerOnly.Add(new PatternEntry { Pattern = key, Note = value });
                        break;
                    case "patchers":
                        // "enforce" is a reserved key. Any other key is a path pattern, with
                        // backslashes turned into '/' and lowercased, so it lines up with the
                        // relative keys ManifestBuilder.ListPatchers produces.
                        if (key.Equals("enforce", StringComparison.OrdinalIgnoreCase))
                            p.EnforcePatchers = value.Equals("true", StringComparison.OrdinalIgnoreCase);
                        else
                            p.PatchersAllowed.Add(new PatternEntry { Pattern = key.Replace('\\', '/').ToLowerInvariant(), Note = value });
                        break;
                    default:
                        errors.Add("línea " + (i + 1) + ": sección desconocida '" + section + "'");
                        break;
                }
            }
            // This is only a warning; the policy is still returned.
            if (p.Required.Count == 0)
                errors.Add("la sección [required] está vacía: se rechazaría a todo el mundo salvo que unknownMods=warn");
            return p;
        }

        /// <summary>
        /// Cuts at whichever of '#' or ';' comes first, e.g. "x = 1 ; a # b" becomes "x = 1 ".
        /// There is no escaping, so neither character can survive into a value.
        /// </summary>
        private static string StripComment(string line)
        {
            // '#' or ';' start a comment.
            int a = line.IndexOf('#');
            int b = line.IndexOf(';');
            int cut = -1;
            if (a >= 0) cut = a;
            if (b >= 0 && (cut < 0 || b < cut)) cut = b;
            return cut >= 0 ? line.Substring(0, cut) : line;
        }

        /// <summary>
        /// Matching trims and ignores case, and a null string is treated as empty. On failure the
        /// out value is Exact.
        /// </summary>
        public static bool TryParseMode(string s, out VersionMode mode)
        {
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "exact": mode = VersionMode.Exact; return true;
                case "minorcompatible": mode = VersionMode.MinorCompatible; return true;
                case "atleast": mode = VersionMode.AtLeast; return true;
                case "ignore": mode = VersionMode.Ignore; return true;
                default: mode = VersionMode.Exact; return false;
            }
        }

        public static System.Version ParseVersion(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var t = s.Trim();
            // strip any "-beta.1" style suffix for the numeric comparison
            int dash = t.IndexOfAny(new[] { '-', '+', ' ' });
            // dash > 0 means a separator at index 0 is not cut away. The number parse then decides
            // what happens to that text.
            if (dash > 0) t = t.Substring(0, dash);
            var parts = t.Split('.');
            var nums = new int[4];
            if (parts.Length == 0 || parts.Length > 4) return null;
            for (int i = 0; i < parts.Length; i++)
            {
                int v; if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v < 0) return null;
                nums[i] = v;
            }
            return new System.Version(nums[0], nums[1], nums[2], nums[3]);
        }

        public static bool VersionSatisfies(string actual, string expected, VersionMode mode)
        {
            // Ignore accepts anything, including empty or unparsable versions.
            if (mode == VersionMode.Ignore) return true;
            var a = ParseVersion(actual);
            var e = ParseVersion(expected);
            // If either side is not numeric, every mode falls back to trimmed, case-insensitive
            // string equality, so "dev" satisfies "DEV" even under AtLeast.
            if (a == null || e == null)
                return string.Equals((actual ?? string.Empty).Trim(), (expected ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            switch (mode)
            {
                case VersionMode.Exact:
                    // Exact needs equal padded numbers and the same '-'/'+' suffix. "1.2" matches
                    // "1.2.0", but "1.2.0-beta" does not match "1.2.0".
                    return a == e && SuffixEquals(actual, expected);
                case VersionMode.MinorCompatible:
                    // Requires the same major and minor and no downgrade. Expected 1.4.2 accepts
                    // 1.4.5 but rejects 1.4.1 and 1.5.0.
                    return a.Major == e.Major && a.Minor == e.Minor && a >= e;
                case VersionMode.AtLeast:
                    // AtLeast ignores suffixes, so "2.0.0-rc" satisfies "2.0.0".
                    return a >= e;
                default:
                    return false;
            }
        }

        private static bool SuffixEquals(string a, string b)
        {
            return string.Equals(Suffix(a), Suffix(b), StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns everything from the first '-' or '+' onward, including that character, e.g.
        /// "2.0.1+abc" gives "+abc". A space does not start a suffix here.
        /// </summary>
        private static string Suffix(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            int i = s.IndexOfAny(new[] { '-', '+' });
            return i >= 0 ? s.Substring(i) : string.Empty;
        }

        /// <summary>
        /// Writes the sections Parse recognizes, with '#' header lines that Parse skips. Mode names
        /// come from the enum's ToString, which TryParseMode accepts ignoring case. The enforce
        /// line is always written, so re-reading restores EnforcePatchers.
        /// </summary>
        public string Serialize()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# talronor.guard.policy.cfg — política de admisión del servidor (se recarga sola al guardar; solo afecta a conexiones nuevas).");
            sb.AppendLine("# [required]       guid = versión | modo (Exact|MinorCompatible|AtLeast|Ignore) | sha256[,sha256...] | nota");
            sb.AppendLine("# [clientOptional] patrón = nota   -> el cliente puede llevarlo; el servidor no lo necesita ('prefijo*' permitido)");
            sb.AppendLine("# [forbidden]      patrón = nota   -> rechazo aunque otra regla lo permitiera");
            sb.AppendLine("# [serverOnly]     guid = nota     -> solo lo ejecuta el servidor; un cliente que lo lleve es rechazado");
            sb.AppendLine("# Un mod del cliente que no esté en ninguna lista se trata según unknownMods (talronor.guard.cfg).");
            sb.AppendLine();
            sb.AppendLine("[guard]");
            sb.AppendLine("policyVersion = " + Version.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine("[required]");
            foreach (var r in Required)
                sb.AppendLine(r.Guid + " = " + r.Version + " | " + r.Mode.ToString() + " | " +
                              string.Join(",", r.Hashes) + " | " + r.Note);
            sb.AppendLine();
            sb.AppendLine("[clientOptional]");
            foreach (var p in ClientOptional) sb.AppendLine(p.Pattern + " = " + p.Note);
            sb.AppendLine();
            sb.AppendLine("[forbidden]");
            foreach (var p in Forbidden) sb.AppendLine(p.Pattern + " = " + p.Note);
            sb.AppendLine();
            sb.AppendLine("[serverOnly]");
            foreach (var p in ServerOnly) sb.AppendLine(p.Pattern + " = " + p.Note);
            sb.AppendLine();
            sb.AppendLine("[patchers]");
            sb.AppendLine("enforce = " + (EnforcePatchers ? "true" : "false"));
            foreach (var p in PatchersAllowed) sb.AppendLine(p.Pattern + " = " + p.Note);
            return sb.ToString();
        }

        private static bool MatchesAny(IEnumerable<string> patterns, string guid)
        {
            // Each raw string is wrapped in a throwaway PatternEntry, so catalogue keys follow the
            // same '*' prefix rule as policy patterns.
            return patterns.Any(k => new PatternEntry { Pattern = k }.Matches(guid));
        }

        /// <summary>Builds a policy from a server manifest: everything the server runs becomes required.</summary>
        public static Policy AutoPopulate(List<PluginEntry> serverPlugins)
        {
            var p = new Policy { Version = 1 };
            // Each server plugin becomes an Exact requirement on its reported version, noted with
            // its name. GUIDs matching the client-only or server-only catalogues are skipped. The
            // three catalogues are then copied into ClientOptional, ServerOnly and Forbidden.
            foreach (var pl in serverPlugins)
            {
                if (MatchesAny(KnownClientOnly, pl.Guid)) continue;
                if (MatchesAny(KnownServerOnly.Select(k => k.Key), pl.Guid)) continue;
                var re = new RequiredEntry
                {
                    Guid = pl.Guid,
                    Version = pl.Version,
                    Mode = VersionMode.Exact,
                    Note = pl.Name
                };
                // ManifestBuilder reports an empty hash when a file cannot be read, and in that
                // case no hash is recorded.
                if (!string.IsNullOrEmpty(pl.Sha256)) re.Hashes.Add(pl.Sha256);
                p.Required.Add(re);
            }
            foreach (var g in KnownClientOnly)
                p.ClientOptional.Add(new PatternEntry { Pattern = g, Note = "solo cliente (opcional)" });
            foreach (var kv in KnownServerOnly)
                p.ServerOnly.Add(new PatternEntry { Pattern = kv.Key, Note = kv.Value });
            foreach (var kv in DefaultForbidden)
                p.Forbidden.Add(new PatternEntry { Pattern = kv.Key, Note = kv.Value });
            return p;
        }
    }
}
