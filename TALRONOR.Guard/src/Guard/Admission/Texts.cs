/*
 * Holds user-facing and log message templates keyed by identifier. Built-in Spanish defaults can
 * be overridden by a flat JSON file in the plugin's Translations folder. Get formats a template
 * with positional arguments. RenderItem turns one rejection reason into a line whose template
 * depends on its code. Render joins a header, up to 64 reason lines and a footer into one message,
 * and Summary builds a compact single-line form for logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TALRONOR.Core.Localization;

namespace TALRONOR.Guard.Admission
{
    // Textos del usuario. Defaults en castellano embebidos, sobrescribibles desde Translations/Spanish.json
    // (posicionales {0},{1},…).
    public static class Texts
    {
        /// <summary>
        /// The ordinal comparer makes keys case-sensitive, so an override must use the exact
        /// lowercase key.
        /// </summary>
        static readonly Dictionary<string, string> s_words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "talronor_guard_header", "El servidor rechazó tu conexión por los mods (TELDEBEX Guard {0}, política {1}):" },
            { "talronor_guard_missing", "• Falta el mod requerido {0} (versión {1}). {2}" },
            { "talronor_guard_version", "• Versión incorrecta de {0}: el servidor exige {1} y tú tienes {2}." },
            { "talronor_guard_hash", "• El archivo de {0} ({2}) no coincide con el del servidor. Reinstala el perfil del grupo." },
            { "talronor_guard_forbidden", "• El mod {0} ({2}) no está permitido: {3}. Desactívalo." },
            { "talronor_guard_unknown", "• El mod {0} ({2}) no está en la lista de permitidos. Pide al admin que lo autorice o desactívalo." },
            { "talronor_guard_serveronly", "• El mod {0} es solo de servidor; quítalo de tu cliente." },
            { "talronor_guard_failed_load", "• Tienes {0} instalado pero no cargó: {3}" },
            { "talronor_guard_no_manifest", "Tu cliente no envió la lista de mods. Instala el perfil del grupo (incluye TELDEBEX Guard {0})." },
            { "talronor_guard_protocol", "Tu TELDEBEX Guard ({2}) no es compatible con el del servidor ({1}). Actualiza el perfil." },
            { "talronor_guard_hmac", "La lista de mods no superó la verificación. Reinicia el juego e inténtalo de nuevo." },
            { "talronor_guard_internal", "Error interno al validar tus mods; se rechaza por seguridad. Avisa al admin (log del servidor)." },
            { "talronor_guard_server_misconfig", "El servidor está mal configurado (TELDEBEX Guard): {0}. Avisa al admin." },
            { "talronor_guard_patcher", "• El patcher {0} no está permitido en este servidor." },
            { "talronor_guard_footer", "Corrige lo anterior y vuelve a entrar. En la consola (F5) escribe talronor_guard_dump para ver tus mods." },
            { "talronor_guard_server_vanilla", "Este servidor no tiene TELDEBEX Guard; el perfil del grupo solo permite servidores con TELDEBEX Guard." },
            { "talronor_guard_policy_created", "TELDEBEX Guard: no existía política; se generó {0} con los {1} plugins de este servidor como requeridos. Revísala." },
            { "talronor_guard_policy_reloaded", "TELDEBEX Guard: política v{0} cargada ({1} requeridos, {2} opcionales, {3} prohibidos, {4} solo servidor)." },
            { "talronor_guard_policy_error", "TELDEBEX Guard: error en la política ({0}); se conserva la anterior." },
            { "talronor_guard_rejected_log", "TELDEBEX Guard: rechazado {0} ({1}) — {2}" },
            { "talronor_guard_admitted_log", "TELDEBEX Guard: admitido {0} ({1}) con {2} plugins." },
        };

        /// <summary>
        /// Exposes the live dictionary rather than a copy, so changes made through it affect every
        /// later Get.
        /// </summary>
        public static IDictionary<string, string> All { get { return s_words; } }

        // Sobrescribe desde Translations/Spanish.json. Claves ausentes → default.
        public static void LoadOverrides(string pluginDirectory)
        {
            try
            {
                // A null plugin directory makes the path relative to the current directory.
                string path = Path.Combine(Path.Combine(pluginDirectory ?? string.Empty, "Translations"), "Spanish.json");
                if (!File.Exists(path)) return;
                // Keys in the file replace defaults, and new keys are added. Any read or parse
                // error is swallowed, leaving whatever was assigned before it.
                foreach (KeyValuePair<string, string> kv in TalronorLocalization.ParseFlatJson(File.ReadAllText(path, Encoding.UTF8)))
                {
                    // A leading "$" on a JSON key is stripped, so "$talronor_guard_header"
                    // overrides "talronor_guard_header".
                    string key = kv.Key.StartsWith("$", StringComparison.Ordinal) ? kv.Key.Substring(1) : kv.Key;
                    s_words[key] = kv.Value;
                }
            }
            catch (Exception) { }
        }

        public static string Get(string key, params object[] args)
        {
            string format;
            // An unknown key becomes its own text, so a missing template shows its identifier
            // instead of failing.
            if (!s_words.TryGetValue(key, out format)) format = key;
            if (args == null || args.Length == 0) return format;
            // A template whose placeholders exceed the arguments, for example {3} with three
            // arguments, raises FormatException, and the raw template is returned.
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }

        public static string Render(List<ReasonItem> items, string guardVersion, long policyVersion)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(Get("talronor_guard_header", guardVersion, policyVersion));
            int n = 0;
            foreach (ReasonItem item in items)
            {
                // n is tested before it increments, so items 0 to 63 are rendered. A 65th item
                // adds a single ellipsis line instead, capping the output at 64 reason lines.
                if (n++ >= 64) { sb.AppendLine("• …"); break; } // tope de líneas
                sb.AppendLine(RenderItem(item, guardVersion));
            }
            sb.Append(Get("talronor_guard_footer"));
            return sb.ToString();
        }

        public static string RenderItem(ReasonItem item, string guardVersion)
        {
            // Most calls pass guid, expected, actual and note in that order even when the template
            // skips some, so positions stay aligned; Missing passes the note third.
            switch (item.Code)
            {
                case ReasonCode.Missing: return Get("talronor_guard_missing", item.Guid, item.Expected, item.Note);
                case ReasonCode.Version: return Get("talronor_guard_version", item.Guid, item.Expected, item.Actual);
                case ReasonCode.Hash: return Get("talronor_guard_hash", item.Guid, item.Expected, item.Actual);
                case ReasonCode.Forbidden: return Get("talronor_guard_forbidden", item.Guid, item.Expected, item.Actual, item.Note);
                case ReasonCode.Unknown: return Get("talronor_guard_unknown", item.Guid, item.Expected, item.Actual);
                case ReasonCode.ServerOnly: return Get("talronor_guard_serveronly", item.Guid);
                case ReasonCode.FailedLoad: return Get("talronor_guard_failed_load", item.Guid, item.Expected, item.Actual, item.Note);
                // The guard version is used because the item Validator builds for this code has
                // empty fields.
                case ReasonCode.NoManifest: return Get("talronor_guard_no_manifest", guardVersion);
                case ReasonCode.Protocol: return Get("talronor_guard_protocol", item.Guid, item.Expected, item.Actual);
                case ReasonCode.Hmac: return Get("talronor_guard_hmac");
                case ReasonCode.Internal: return Get("talronor_guard_internal");
                // The fields are joined with spaces and trimmed, so empty leading fields vanish.
                // For example ("", "", "", "bad") gives "bad". Empty fields in the middle leave
                // double spaces.
                case ReasonCode.ServerMisconfig: return Get("talronor_guard_server_misconfig", (item.Guid + " " + item.Expected + " " + item.Actual + " " + item.Note).Trim());
                case ReasonCode.Patcher: return Get("talronor_guard_patcher", item.Guid);
                // Codes without a template fall back to the code name and guid.
                default: return "• " + item.Code.ToString() + " " + item.Guid;
            }
        }

        // Resumen corto y sin colores para el log: items separados por "; " ("código guid esperado≠actual").
        public static string Summary(List<ReasonItem> items)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ReasonItem item in items)
            {
                if (sb.Length > 0) sb.Append("; ");
                // Example: a Version item for "a.b" expecting "1.2 (Exact)" with actual "1.0"
                // becomes "version a.b 1.2 (Exact)≠1.0". The ≠ part is left out only when expected
                // and actual are both empty.
                sb.Append(item.Code.ToString().ToLowerInvariant()).Append(' ').Append(item.Guid);
                if (!string.IsNullOrEmpty(item.Expected) || !string.IsNullOrEmpty(item.Actual))
                    sb.Append(' ').Append(item.Expected).Append('≠').Append(item.Actual);
            }
            return sb.ToString();
        }
    }
}
