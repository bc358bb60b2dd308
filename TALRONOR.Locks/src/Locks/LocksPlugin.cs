/*
 * Pins settings of other BepInEx plugins to fixed values. Rules written as GUID|Section|Key=Value
 * in the synced Rules entry are parsed into LockRule objects and resolved to the target plugin's
 * ConfigEntryBase, which is then overwritten. ApplyAll runs at Start and on every change of
 * Enabled or Rules. It releases entries no longer resolved and restores their description, then
 * locks the resolved ones. Locked entries get handlers on their ConfigFile, so later writes or
 * reloads are reverted. Read-only marking swaps each entry's description through reflection and
 * keeps the original so it can be restored.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using TALRONOR.Core.Config;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Runtime;

namespace TALRONOR.Locks
{
    /// <summary>
    /// One pinned setting; ParseList fills and trims every field.
    /// </summary>
    public sealed class LockRule
    {
        public string Guid;
        public string Section;
        public string Key;
        public string Value;

        public override string ToString() => Guid + " [" + Section + "] " + Key + " = " + Value;

        // Varias reglas separadas por ';' o saltos de línea; las que empiezan por '#' se ignoran.
        public static List<LockRule> ParseList(string text, List<string> errors)
        {
            var rules = new List<LockRule>();
            if (string.IsNullOrEmpty(text))
                return rules;
            // Splitting on both '\r' and '\n' with empty entries removed handles CRLF text and
            // blank lines.
            foreach (var raw in text.Split(new char[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string entry = raw.Trim();
                if (entry.Length == 0 || entry.StartsWith("#", StringComparison.Ordinal))
                    continue;
                int eq = entry.IndexOf('=');
                string head = eq > 0 ? entry.Substring(0, eq) : entry;
                string[] left = head.Split(new char[] { '|' });
                // Only the first '=' splits, so "g|S|K=a=b" has value "a=b". An entry with no '='
                // or starting with '=' is rejected, as is a head without exactly three '|' parts.
                if (eq <= 0 || left.Length != 3)
                {
                    errors?.Add("regla mal escrita (se espera GUID|Sección|Clave=Valor): " + entry);
                    continue;
                }
                string section = left[1].Trim();
                // "[Plant]" is accepted as "Plant", the way sections appear in a .cfg header.
                if (section.Length >= 2 && section[0] == '[' && section[section.Length - 1] == ']')
                    section = section.Substring(1, section.Length - 2).Trim();
                var rule = new LockRule
                {
                    Guid = left[0].Trim(),
                    Section = section,
                    Key = left[2].Trim(),
                    Value = entry.Substring(eq + 1).Trim()
                };
                // An empty Value is allowed here; whether it suits the setting is checked later by
                // ApplyAll.
                if (rule.Guid.Length == 0 || rule.Section.Length == 0 || rule.Key.Length == 0)
                {
                    errors?.Add("regla incompleta: " + entry);
                    continue;
                }
                if (rule.Section.IndexOfAny(InvalidNameChars) >= 0 || rule.Key.IndexOfAny(InvalidNameChars) >= 0)
                {
                    errors?.Add("sección o clave con caracteres no válidos (\\ \" ' [ ] tabulador): " + entry);
                    continue;
                }
                // La última gana.
                rules.RemoveAll(r => r.SameSetting(rule));
                rules.Add(rule);
            }
            return rules;
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "pickup" and "Pickup" are different
        /// settings.
        /// </summary>
        public bool SameSetting(LockRule other) =>
            other != null
            && string.Equals(Guid, other.Guid, StringComparison.Ordinal)
            && string.Equals(Section, other.Section, StringComparison.Ordinal)
            && string.Equals(Key, other.Key, StringComparison.Ordinal);

        static readonly char[] InvalidNameChars = { '\t', '\\', '"', '\'', '[', ']' };
    }

    [BepInPlugin("talronor.locks", "TELDEBEX Locks", "0.1.2")]
    [BepInDependency("_shudnal.ConditionalConfigSync")] // obligatoria: el servidor manda el conjunto de reglas
    [BepInDependency("xeio.MassFarming", BepInDependency.DependencyFlags.SoftDependency)] // la forzada por defecto
    public sealed class LocksPlugin : BaseUnityPlugin
    {
        public const string DefaultRules = "xeio.MassFarming|Pickup|MassInteractRange=5;xeio.MassFarming|Plant|IgnoreDurability=false";

        /// <summary>
        /// Entries currently enforced, each with its rule; the file handlers in Hook look changed
        /// settings up here.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, LockRule> _locked = new Dictionary<ConfigEntryBase, LockRule>();
        /// <summary>
        /// The first description seen for each entry, cached so repeated locking doesn't stack the
        /// suffix and unlocking restores the pre-lock text.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, ConfigDescription> _originalDescriptions = new Dictionary<ConfigEntryBase, ConfigDescription>();
        /// <summary>
        /// Handlers are attached once per file and never removed. They then act only on entries
        /// still in _locked.
        /// </summary>
        private readonly HashSet<ConfigFile> _hookedFiles = new HashSet<ConfigFile>();
        /// <summary>
        /// Every message already logged; the set is never cleared, so each distinct text is logged
        /// once per process.
        /// </summary>
        private readonly HashSet<string> _warned = new HashSet<string>();
        /// <summary>
        /// Reentrancy guard: SetSerializedValue raises SettingChanged, whose handler would call
        /// Enforce again.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// ApplyAll is a no-op until Start, since other plugins' configs may not be bound during
        /// Awake.
        /// </summary>
        private bool _started;

        internal static ManualLogSource Log;
        private static ConditionalConfigSync.ConfigSync s_sync;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> Rules;
        public static ConfigEntry<bool> ServerLock;

        void Awake()
        {
            Log = Logger;
            s_sync = new ConditionalConfigSync.ConfigSync("talronor.locks")
            {
                DisplayName = "TELDEBEX Locks",
                CurrentVersion = "0.1.2",
                MinimumRequiredVersion = "0.1.2",
                ModRequired = true
            };

            Enabled = Config.Bind("1. General", "Enabled", true, new ConfigDescription("Aplica las reglas: los ajustes de otros mods de la lista quedan fijos con el valor del servidor.", null, new ConfigurationManagerAttributes { Order = 100 }));
            Rules = Config.Bind("1. General", "Rules", DefaultRules,
                new ConfigDescription("Ajustes fijados, separados por ';': GUID|Sección|Clave=Valor (los nombres exactos del .cfg del otro mod).", null, new ConfigurationManagerAttributes { Order = 99 }));
            ServerLock = Config.Bind("1. General", "ServerLock", true, new ConfigDescription("Bloquea la configuración sincronizada: solo los administradores del servidor pueden cambiarla.", null, new ConfigurationManagerAttributes { Order = 98 }));

            s_sync.AddConfigEntry(Enabled);
            s_sync.AddConfigEntry(Rules);
            // ServerLock is registered as the locking entry of the sync object rather than as a
            // synced value.
            s_sync.AddLockingConfigEntry(ServerLock);

            // Changes to either entry re-run the full reconcile; before Start these calls return
            // at once.
            Enabled.SettingChanged += (s, e) => ApplyAll();
            Rules.SettingChanged += (s, e) => ApplyAll();

            Log.LogInfo("talronor.locks 0.1.2 | Valheim " + Core.Reflection.GameConstants.GameVersionString + " | headless=" + TALRONOR.Core.Runtime.Headless.IsHeadless);
        }

        void Start()
        {
            // Start corre después del Awake de todos los plugins: aquí ya están las configs de los demás mods.
            _started = true;
            ApplyAll();
        }

        // Convergente: fija las reglas que resuelven, quita las que ya no, y re-fija lo que otro código escribió encima.
        void ApplyAll()
        {
            if (!_started)
                return;
            var syntaxErrors = new List<string>();
            // When disabled, the rule list is empty, so the loop below releases every locked
            // entry.
            List<LockRule> rules = Enabled.Value ? LockRule.ParseList(Rules.Value, syntaxErrors) : new List<LockRule>();
            foreach (string e in syntaxErrors)
                WarnOnce("talronor.locks: " + e);
            var resolved = new Dictionary<ConfigEntryBase, LockRule>();
            foreach (LockRule rule in rules)
            {
                try
                {
                    ConfigEntryBase entry = Find(rule);
                    if (entry == null)
                        continue;
                    // The converted value is discarded; the call only throws for a value the
                    // setting's type can't take, for example "abc" for an int, which the catch
                    // turns into a warning.
                    TomlTypeConverter.ConvertToValue(rule.Value, entry.SettingType); // valor no válido -> no se fija nada
                    resolved[entry] = rule;
                }
                catch (Exception e) { WarnOnce("talronor.locks: regla no válida " + rule + ": " + e.Message); }
            }
            // Keys are copied because entries are removed from _locked during the loop.
            foreach (ConfigEntryBase entry in new List<ConfigEntryBase>(_locked.Keys))
            {
                if (!resolved.ContainsKey(entry))
                {
                    SetReadOnly(entry, false);
                    _locked.Remove(entry);
                }
            }
            // Every resolved entry is re-enforced on each pass, so values changed before its file
            // was hooked are also reset.
            foreach (KeyValuePair<ConfigEntryBase, LockRule> pair in resolved)
            {
                _locked[pair.Key] = pair.Value;
                Hook(pair.Key.ConfigFile);
                SetReadOnly(pair.Key, true);
                Enforce(pair.Key, pair.Value);
            }
        }

        ConfigEntryBase Find(LockRule rule)
        {
            // A plugin that is missing or has no instance skips its rule only for this pass; the
            // next ApplyAll tries again.
            if (!Chainloader.PluginInfos.TryGetValue(rule.Guid, out PluginInfo info) || info == null || info.Instance == null)
            {
                WarnOnce("talronor.locks: no está cargado el mod " + rule.Guid + " (regla " + rule + ")");
                return null;
            }
            ConfigFile cfg = info.Instance.Config;
            var def = new ConfigDefinition(rule.Section, rule.Key);
            // The setting must already be bound in the other plugin's ConfigFile to be found.
            if (cfg == null || !cfg.ContainsKey(def))
            {
                WarnOnce("talronor.locks: " + rule.Guid + " no tiene el ajuste [" + rule.Section + "] " + rule.Key);
                return null;
            }
            return cfg[def];
        }

        void Enforce(ConfigEntryBase entry, LockRule rule)
        {
            // Also set while SetSerializedValue is running, so the SettingChanged it raises does
            // not re-enter.
            if (_applying)
                return;
            try
            {
                _applying = true;
                // Serialized text is compared before and after, so only real changes are logged.
                string before = entry.GetSerializedValue();
                entry.SetSerializedValue(rule.Value);
                string after = entry.GetSerializedValue();
                if (after != before)
                    Log.LogInfo("talronor.locks: " + rule.Guid + " [" + rule.Section + "] " + rule.Key + " = " + after + " (antes " + before + ")");
            }
            catch (Exception e) { WarnOnce("talronor.locks: no se pudo fijar " + rule + ": " + e.Message); }
            finally { _applying = false; }
        }

        void Hook(ConfigFile file)
        {
            if (file == null || !_hookedFiles.Add(file))
                return;
            // Any write to a locked setting of this file, by a UI or other code, is immediately
            // overwritten with the rule's value.
            file.SettingChanged += (s, e) =>
            {
                if (e == null || e.ChangedSetting == null)
                    return;
                if (_locked.TryGetValue(e.ChangedSetting, out LockRule rule))
                    Enforce(e.ChangedSetting, rule);
            };
            // Al recargar el fichero de disco se reponen los valores fijados.
            file.ConfigReloaded += (s, e) =>
            {
                // Enforce doesn't change _locked, so enumerating it here is fine.
                foreach (KeyValuePair<ConfigEntryBase, LockRule> pair in _locked)
                    if (pair.Key.ConfigFile == file)
                        Enforce(pair.Key, pair.Value);
            };
        }

        /// <summary>
        /// Backing field of the Description auto-property; null when not found, in which case
        /// entries are still enforced but not marked.
        /// </summary>
        static readonly FieldInfo s_descriptionField = typeof(ConfigEntryBase).GetField("<Description>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);

        void SetReadOnly(ConfigEntryBase entry, bool locked)
        {
            if (s_descriptionField == null)
            {
                WarnOnce("talronor.locks: esta versión de BepInEx no deja marcar ajustes como de solo lectura (se reponen igual).");
                return;
            }
            try
            {
                // The original is cached on the first call only, so later calls never treat an
                // already-marked description as the original.
                if (!_originalDescriptions.TryGetValue(entry, out ConfigDescription original))
                {
                    original = entry.Description;
                    _originalDescriptions[entry] = original;
                }
                if (!locked)
                {
                    s_descriptionField.SetValue(entry, original);
                    return;
                }
                var tags = new List<object>();
                if (original != null && original.Tags != null)
                    tags.AddRange(original.Tags);
                // The tags are copied, so the original description's tag array is left untouched
                // when the ReadOnly tag is added.
                tags.Add(new ConfigurationManagerAttributes { ReadOnly = true });
                string desc = (original != null ? original.Description : string.Empty) + "\n[Fijado por el servidor (TELDEBEX Locks)]";
                s_descriptionField.SetValue(entry, new ConfigDescription(desc, original != null ? original.AcceptableValues : null, tags.ToArray()));
            }
            catch (Exception e) { WarnOnce("talronor.locks: no se pudo marcar " + entry.Definition + " como de solo lectura: " + e.Message); }
        }

        void WarnOnce(string message)
        {
            // Duplicates are matched on exact text, so a message with different details is logged
            // again.
            if (_warned.Add(message))
                Log.LogWarning(message);
        }
    }
}
