/*
 * Binds the drop-multiplier settings, registers most of them with ConditionalConfigSync so the
 * source of truth pushes its values to clients, and supplies the hooks and console commands that
 * the Harmony patches and players use. Awake builds the sync object first, binds every entry,
 * creates the synced blob that carries category overrides, initializes ItemClassifier and only
 * then applies every patch in the assembly. Once ObjectDB is populated, OnObjectDbReady rebuilds
 * the classification and then either loads the override file from disk (source of truth) or
 * re-applies the last received blob. On the source of truth, override text goes from disk through
 * parsing and normalization into both ItemClassifier and the synced blob; on clients it goes from
 * the blob through OnOverridesChanged into ItemClassifier. s_lastAppliedOverrides is shared by
 * these paths so the same text is not applied twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ConditionalConfigSync;
using TALRONOR.Core.Config;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Reflection;
using TALRONOR.Core.Runtime;
using TALRONOR.Drops.Categories;
using TALRONOR.Drops.Scaling;
using TALRONOR.Drops.Stats;

namespace TALRONOR.Drops
{
    /// <summary>
    /// Declares the plugin with a hard BepInEx dependency on the sync library, so BepInEx loads
    /// that library first and skips this plugin if it is absent.
    /// </summary>
    [BepInPlugin("talronor.drops", "TELDEBEX Drops", "0.1.2")]
    [BepInDependency(CcsGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class DropsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Must equal the sync library's plugin GUID, because the dependency attribute above uses
        /// it.
        /// </summary>
        public const string CcsGuid = "_shudnal.ConditionalConfigSync";
        /// <summary>
        /// Override file in the BepInEx config folder; only the source of truth reads it, and
        /// LoadOverridesFromDisk creates it from a template when it does not exist.
        /// </summary>
        public const string OverrideFileName = "talronor.drops.categories.txt";
        /// <summary>
        /// Written on world entry and by the dump command; nothing in this class reads it back.
        /// </summary>
        public const string GeneratedFileName = "talronor.drops.categories.generated.txt";

        /// <summary>
        /// Set at the start of Awake; static so that the static hooks and ItemClassifier can log
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Created in Awake and dereferenced without null checks by the hooks and commands, so they
        /// must run after Awake; IsSourceOfTruth selects the server-side branches.
        /// </summary>
        private static ConditionalConfigSync.ConfigSync s_sync;
        /// <summary>
        /// Holds the normalized override text under the key "talronor.drops.categories"; it starts
        /// empty.
        /// </summary>
        private static CustomSyncedValue<string> s_overridesBlob;
        /// <summary>
        /// Last override text handed to ItemClassifier; it lets an identical blob be skipped and
        /// lets clients re-apply it after ObjectDB is rebuilt.
        /// </summary>
        private static string s_lastAppliedOverrides;
        private Harmony _harmony;

        // ---- configuración ---------------------------------------------

        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Not passed through Synced; it is registered as the locking entry instead.
        /// </summary>
        public static ConfigEntry<bool> ServerLock;

        public static ConfigEntry<bool> IgnoreWorldResourceRate;
        public static ConfigEntry<bool> IgnoreDontScale;
        public static ConfigEntry<bool> IgnoreNonScaledDropTypes;
        /// <summary>
        /// Limited to 0–200 by the range given in Awake; 0 turns the cap off.
        /// </summary>
        public static ConfigEntry<int> MaxUnitsPerEvent;

        /// <summary>
        /// The six category multipliers below accept 0–10 through Range(); 1.0 leaves the amount
        /// unchanged.
        /// </summary>
        public static ConfigEntry<float> Madera;
        public static ConfigEntry<float> Ores;
        public static ConfigEntry<float> Piedras;
        public static ConfigEntry<float> DropsDeMobs;
        public static ConfigEntry<float> Cosecha;
        public static ConfigEntry<float> Otros;

        public static ConfigEntry<bool> MultiplyChestLoot;
        public static ConfigEntry<bool> MultiplyLootSpawners;
        public static ConfigEntry<bool> MultiplyFishing;
        public static ConfigEntry<bool> MultiplyBeehiveAndSap;
        public static ConfigEntry<bool> MultiplyUnknownCallers;

        /// <summary>
        /// These three entries are never passed to Synced, so each machine keeps its own value.
        /// </summary>
        public static ConfigEntry<bool> WriteGeneratedCategoryFile;
        public static ConfigEntry<bool> LogUnclassifiedItems;
        public static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// False until Awake creates s_sync; true at once on the source of truth, and on clients
        /// only after the initial sync, so until then clients do not report the mod as active.
        /// </summary>
        public static bool IsConfigReady
        {
            get { return s_sync != null && (s_sync.IsSourceOfTruth || s_sync.InitialSyncDone); }
        }

        /// <summary>
        /// Multiplicador configurado de una categoría. En una categoría desconocida → 1.0 (vanilla).
        /// </summary>
        public static float Multiplier(DropCategory category)
        {
            // Maps each category to its bound entry; with defaults, Ores gives 1.5 and Madera 2.0,
            // and any other enum value gives 1.0.
            switch (category)
            {
                case DropCategory.Madera: return Madera.Value;
                case DropCategory.Ores: return Ores.Value;
                case DropCategory.Piedras: return Piedras.Value;
                case DropCategory.DropsDeMobs: return DropsDeMobs.Value;
                case DropCategory.Cosecha: return Cosecha.Value;
                case DropCategory.Otros: return Otros.Value;
                default: return 1f;
            }
        }

        // ---- ciclo de vida -----------------------------------------------

        private void Awake()
        {
            // Assigned first because ItemClassifier.Init and the warnings below use it.
            Log = Logger;

            // The same identifier is used as the Harmony ID, and the synced blob key starts with
            // it.
            s_sync = new ConditionalConfigSync.ConfigSync("talronor.drops")
            {
                DisplayName = "TELDEBEX Drops",
                CurrentVersion = "0.1.2",
                MinimumRequiredVersion = "0.1.2",
                ModRequired = true,
            };

            // --- General ---
            Enabled = Synced<bool>(Bind("1. General", "Enabled", true,
                "Activa o desactiva todos los multiplicadores de drops. Con false el juego se comporta como vanilla.", 100));
            // Bound before AddLockingConfigEntry, which needs the entry to exist.
            ServerLock = Bind("1. General", "ServerLock", true,
                "Bloquea la configuración: solo los administradores del servidor pueden cambiarla desde el cliente.", 99);
            s_sync.AddLockingConfigEntry(ServerLock);

            IgnoreWorldResourceRate = Synced<bool>(Bind("1. General", "IgnoreWorldResourceRate", true,
                "Neutraliza el modificador de mundo 'Recursos' dentro de cada evento de drop para que NO se multiplique dos veces. " +
                "Recomendado: mundo en Recursos=Normal y controlar todo desde aquí.", 98));
            IgnoreDontScale = Synced<bool>(Bind("1. General", "IgnoreDontScale", false,
                "Si es true, multiplica también los ítems que el juego marca como 'no escalables' (drops de jefes, llaves...). " +
                "Los trofeos NUNCA se multiplican.", 97));
            IgnoreNonScaledDropTypes = Synced<bool>(Bind("1. General", "IgnoreNonScaledDropTypes", false,
                "Si es true, ignora la lista vanilla de tipos de ítem no escalables (normalmente Trofeo y Pez). " +
                "Los trofeos siguen excluidos siempre.", 96));
            // Classification depends on whether the vanilla non-scaled types are honored, so
            // changing this flag discards the classifier's cached results.
            IgnoreNonScaledDropTypes.SettingChanged += delegate { ItemClassifier.InvalidateCache(); };
            // Values outside 0–200 are constrained by BepInEx through the AcceptableValueRange.
            MaxUnitsPerEvent = Synced<int>(Bind("1. General", "MaxUnitsPerEvent", 40,
                "Tope de unidades de un mismo ítem por evento de drop (por árbol, por sección de veta, por criatura, por planta). " +
                "Protege el rendimiento. 0 = sin tope.", 95,
                new AcceptableValueRange<int>(0, 200)));

            // --- Multiplicadores ---
            Madera = Synced<float>(Bind("2. Multiplicadores", "Madera", 2f,
                "Multiplicador para madera de todos los tipos (Wood, FineWood, RoundLog, ElderBark, YggdrasilWood, Blackwood, Frostwood...). " +
                "1.0 = vanilla.", 90, Range()));
            Ores = Synced<float>(Bind("2. Multiplicadores", "Ores", 1.5f,
                "Multiplicador para menas y chatarra metálica (CopperOre, TinOre, IronScrap, SilverOre, BlackMetalScrap, FlametalOre, GoldOre, Chitin...). " +
                "Incluye BlackMetalScrap aunque lo suelten criaturas.", 89, Range()));
            Piedras = Synced<float>(Bind("2. Multiplicadores", "Piedras", 1f,
                "Multiplicador para piedras de todos los tipos (Stone, Flint, Obsidian, Grausten, BlackMarble, Ice, Crystal...).", 88, Range()));
            DropsDeMobs = Synced<float>(Bind("2. Multiplicadores", "DropsDeMobs", 1f,
                "Multiplicador para materiales que sueltan las criaturas y que no son mena, piedra ni madera (pieles, carne, huesos, " +
                "glándulas, colmillos, plumas...). Los trofeos no se multiplican.", 87, Range()));
            Cosecha = Synced<float>(Bind("2. Multiplicadores", "Cosecha", 1f,
                "Multiplicador para bayas, hongos, cultivos, semillas, piñas, cardo y diente de león (y miel/savia si se activa esa fuente).", 86, Range()));
            Otros = Synced<float>(Bind("2. Multiplicadores", "Otros", 1f,
                "Multiplicador para todo ítem escalable que no cae en otra categoría (carbón, resina, alquitrán, núcleos, ámbar, monedas, gemas...).", 85, Range()));

            // --- Fuentes opcionales ---
            MultiplyChestLoot = Synced<bool>(Bind("3. Fuentes opcionales", "MultiplyChestLoot", false,
                "Multiplicar también el contenido inicial de cofres del mundo. Por defecto los cofres quedan vanilla.", 80));
            MultiplyLootSpawners = Synced<bool>(Bind("3. Fuentes opcionales", "MultiplyLootSpawners", false,
                "Multiplicar también los montones de botín que reaparecen en mazmorras y campamentos.", 79));
            MultiplyFishing = Synced<bool>(Bind("3. Fuentes opcionales", "MultiplyFishing", false,
                "Multiplicar los ítems extra de la tabla de pesca. Los peces en sí nunca se multiplican.", 78));
            MultiplyBeehiveAndSap = Synced<bool>(Bind("3. Fuentes opcionales", "MultiplyBeehiveAndSap", false,
                "Multiplicar la miel de panales y la savia de extractores con el multiplicador de su categoría (Cosecha por defecto).", 77));
            MultiplyUnknownCallers = Synced<bool>(Bind("3. Fuentes opcionales", "MultiplyUnknownCallers", true,
                "Aplicar multiplicadores cuando la tabla de drops la invoca código desconocido (p. ej. otro mod). " +
                "Se clasifica por ítem igual que siempre.", 76));

            // --- Categorías ---
            WriteGeneratedCategoryFile = Bind("4. Categorías", "WriteGeneratedCategoryFile", true,
                "Escribir talronor.drops.categories.generated.txt con la clasificación completa detectada al cargar (informativo, no se lee).", 70);
            LogUnclassifiedItems = Bind("4. Categorías", "LogUnclassifiedItems", true,
                "Registrar en el log cada ítem que cae en 'Otros' solo por regla de respaldo, para revisarlo tras cada parche del juego.", 69);

            // --- Depuración ---
            DebugLogging = Bind("5. Depuración", "DebugLogging", false,
                "Registrar cada evento de drop escalado (fuente, ítem, categoría, base → final). Solo para pruebas; genera mucho log.", 60);

            // ---- bloque de config sincronizado (excepciones de categoría) ----
            s_overridesBlob = new CustomSyncedValue<string>(s_sync, "talronor.drops.categories", string.Empty);
            s_overridesBlob.ValueChanged += OnOverridesChanged;

            // Initialized before patching, so the patches do not run against an uninitialized
            // classifier.
            ItemClassifier.Init(Log);
            Log.LogInfo("talronor.drops 0.1.2 | Valheim " + GameConstants.GameVersionString + " | headless=" + Headless.IsHeadless);

            _harmony = new Harmony("talronor.drops");
            // Patch failures are exposed through PatchUtil.IsDegraded and FailedTargets, which the
            // stats command prints.
            PatchUtil.PatchAllSafely(Log, _harmony, Assembly.GetExecutingAssembly());

            // Only a log warning; the neutralizing itself depends on IgnoreWorldResourceRate
            // inside each drop event.
            if (Game.m_resourceRate != 1f)
            {
                Log.LogWarning("talronor.drops: el modificador de mundo 'Recursos' no es Normal (" + Game.m_resourceRate +
                    "). Con IgnoreWorldResourceRate=true se neutraliza dentro de cada evento de drop.");
            }
        }

        private void OnDestroy()
        {
            // Null check covers an Awake that threw before the Harmony instance was created.
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// Adds a ConfigurationManager Order, so entries with higher numbers are listed first
        /// within their section.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, int order,
            AcceptableValueBase range = null)
        {
            return Config.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { Order = order }));
        }

        /// <summary>
        /// Registers the entry with s_sync and returns it unchanged so it can wrap Bind; s_sync
        /// must already exist.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
        {
            s_sync.AddConfigEntry(entry);
            return entry;
        }

        private static AcceptableValueRange<float> Range()
        {
            // Shared 0–10 range for every category multiplier.
            return new AcceptableValueRange<float>(0f, 10f);
        }

        // ---- hooks llamados por los parches ------------------------------

        /// <summary>Clasificador listo: ObjectDB poblada.</summary>
        internal static void OnObjectDbReady()
        {
            // Errors are logged rather than rethrown, so a failure here does not break the game
            // method being patched.
            try
            {
                ObjectDB odb = ObjectDB.instance;
                // An empty ObjectDB is skipped, so the classification is not built from missing
                // items; a later call with items does the work.
                if (odb == null || odb.m_items == null || odb.m_items.Count == 0) return;

                ItemClassifier.Rebuild(odb);

                // The source of truth reads its own file, while a client re-applies the text it
                // already received so that overrides resolve against the now-complete ObjectDB.
                if (s_sync.IsSourceOfTruth)
                {
                    // El servidor es la fuente de verdad: carga su fichero y lo difunde.
                    LoadOverridesFromDisk();
                }
                else if (!string.IsNullOrEmpty(s_lastAppliedOverrides))
                {
                    // El paquete llegó antes que la carga del mundo: re-aplica con la ObjectDB ya buena.
                    ItemClassifier.SetOverrides(CategoryFile.Parse(s_lastAppliedOverrides, null));
                }

                // Logs the vanilla non-scaled item types for reference; this does not affect
                // classification here.
                if (Game.instance != null && Game.instance.m_nonScaledDropTypes != null)
                {
                    Log.LogInfo("talronor.drops: tipos no escalables vanilla = " +
                        string.Join(", ", Game.instance.m_nonScaledDropTypes.ConvertAll(delegate(ItemDrop.ItemData.ItemType t) { return t.ToString(); })));
                }
            }
            catch (Exception e)
            {
                Log.LogError("talronor.drops: error preparando el clasificador: " + e);
            }
        }

        /// <summary>Entrada al mundo: limpia estadísticas de sesión y construye las pistas de origen.</summary>
        internal static void OnWorldEnter()
        {
            // Called outside the try, so the counters are cleared even when building hints fails.
            SessionStats.Reset();
            try
            {
                ItemClassifier.BuildSourceHints(ZNetScene.instance);
                // Generated file is written only when enabled and ObjectDB exists.
                if (WriteGeneratedCategoryFile.Value && ObjectDB.instance != null)
                {
                    ItemClassifier.WriteGeneratedFile(Path.Combine(Paths.ConfigPath, GeneratedFileName), ObjectDB.instance);
                }
            }
            catch (Exception e)
            {
                Log.LogError("talronor.drops: error construyendo pistas de origen: " + e);
            }

            // Repeats the warning at world entry, this time together with the neutralizing
            // setting.
            if (Game.m_resourceRate != 1f)
            {
                Log.LogWarning("talronor.drops: Recursos del mundo = " + Game.m_resourceRate +
                               " (se neutraliza: " + IgnoreWorldResourceRate.Value + ")");
            }
        }

        // ---- excepciones de categoría ---------------------------------

        private static void LoadOverridesFromDisk()
        {
            // Resolved in the BepInEx config folder.
            string path = Path.Combine(Paths.ConfigPath, OverrideFileName);
            try
            {
                if (!File.Exists(path))
                {
                    // Template is written as UTF-8 without a BOM and is then parsed like any user
                    // file.
                    File.WriteAllText(path, CategoryFile.Template(), new System.Text.UTF8Encoding(false));
                    Log.LogInfo("talronor.drops: creado " + path + " (plantilla comentada)");
                }
                // Parse reports problems through this list, and each one is logged with the file
                // name.
                List<string> warnings = new List<string>();
                Dictionary<string, DropCategory> map = CategoryFile.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8), warnings);
                foreach (string w in warnings) Log.LogWarning("talronor.drops: " + OverrideFileName + ": " + w);

                // Normalized text is the form that is compared, stored and sent, so differences in
                // formatting alone do not count as changes.
                string normalized = CategoryFile.Normalize(map);
                ItemClassifier.SetOverrides(map);
                // Recorded before the blob is assigned, so if ValueChanged fires for that
                // assignment, OnOverridesChanged sees equal text and returns.
                s_lastAppliedOverrides = normalized;
                // Assigns only when the text differs, avoiding a change notification for identical
                // content.
                if (s_overridesBlob.Value != normalized) s_overridesBlob.Value = normalized;
                // The short hash prefix lets the same override text be matched across machines'
                // logs.
                Log.LogInfo("talronor.drops: " + map.Count + " excepciones de categoría cargadas (sha " +
                            CategoryFile.Sha256(normalized).Substring(0, 12) + ")");
            }
            catch (Exception e)
            {
                // On failure ItemClassifier keeps whatever overrides it already had.
                Log.LogError("talronor.drops: no se pudo leer " + path + ": " + e.Message);
            }
        }

        private static void OnOverridesChanged()
        {
            try
            {
                // A null value is treated as empty text.
                string blob = s_overridesBlob.Value ?? string.Empty;
                // Identical text, including the server's own assignment, is not parsed or applied
                // again.
                if (blob == s_lastAppliedOverrides) return;
                s_lastAppliedOverrides = blob;
                // No warnings list is passed, so parse problems in received text are not logged.
                Dictionary<string, DropCategory> map = CategoryFile.Parse(blob, null);
                ItemClassifier.SetOverrides(map);
                Log.LogInfo("talronor.drops: excepciones de categoría del servidor aplicadas (" + map.Count + ")");
            }
            catch (Exception e)
            {
                Log.LogError("talronor.drops: error aplicando excepciones: " + e.Message);
            }
        }

        // ---- comandos de consola -----------------------------------------

        internal static void RegisterCommands()
        {
            // Looks up the category of one prefab and reports where it came from and the
            // multiplier that would apply.
            new Terminal.ConsoleCommand("talronor_drops_class", "talronor_drops_class <prefab> — muestra la categoría de un ítem", delegate(Terminal.ConsoleEventArgs args)
            {
                // args[0] is the command itself, so fewer than two entries means no prefab was
                // given.
                if (args.Length < 2) { args.Context.AddString("Uso: talronor_drops_class <nombre de prefab>"); return; }
                string prefab = args[1];
                DropCategory c = ItemClassifier.Classify(prefab, null);
                // Precedence is server override, then the default table, then rules; for example,
                // a prefab present in Overrides reports "override del servidor" whatever the
                // defaults say.
                string by = ItemClassifier.Overrides.ContainsKey(prefab) ? "override del servidor"
                    : (CategoryRules.Defaults.ContainsKey(prefab) ? "tabla por defecto" : "regla");
                args.Context.AddString(prefab + " → " + DropCategoryNames.Display(c) + " (" + by + ", x" + Multiplier(c).ToString("0.00") + ")");
            });
            new Terminal.ConsoleCommand("talronor_drops_stats", "Estadísticas de drops escalados en esta sesión", delegate(Terminal.ConsoleEventArgs args)
            {
                // Active is shown only when Enabled is on and the config is ready; failed patch
                // targets are listed only in degraded state.
                args.Context.AddString("talronor.drops 0.1.2" +
                    " | activo=" + (Enabled.Value && IsConfigReady) +
                    " | config lista=" + IsConfigReady +
                    " | Recursos mundo=" + Game.m_resourceRate +
                    (PatchUtil.IsDegraded ? " | DEGRADADO: " + string.Join(" | ", PatchUtil.FailedTargets) : string.Empty));
                args.Context.AddString("Multiplicadores: Madera x" + Madera.Value + " Ores x" + Ores.Value + " Piedras x" + Piedras.Value +
                    " Mobs x" + DropsDeMobs.Value + " Cosecha x" + Cosecha.Value + " Otros x" + Otros.Value);
                // Tracks whether Lines yielded anything, so an empty session prints a placeholder.
                bool any = false;
                foreach (string line in SessionStats.Lines()) { any = true; args.Context.AddString(line); }
                if (!any) args.Context.AddString("(sin eventos de drop escalados todavía)");
            });
            new Terminal.ConsoleCommand("talronor_drops_reload", "Recarga talronor.drops.categories.txt y lo reenvía a los clientes (solo servidor/admin)", delegate(Terminal.ConsoleEventArgs args)
            {
                // Only the source of truth may reload, because clients receive overrides through
                // the synced blob.
                if (!s_sync.IsSourceOfTruth) { args.Context.AddString("Solo el servidor/anfitrión puede recargar las excepciones."); return; }
                LoadOverridesFromDisk();
                args.Context.AddString("talronor.drops: excepciones recargadas (" + ItemClassifier.Overrides.Count + ")");
            }, false, false, true, false, false, false, null, false, false, true);
            new Terminal.ConsoleCommand("talronor_drops_dump", "Vuelve a escribir talronor.drops.categories.generated.txt", delegate(Terminal.ConsoleEventArgs args)
            {
                // Writing needs ObjectDB, so the command stops without it.
                if (ObjectDB.instance == null) { args.Context.AddString("ObjectDB no disponible."); return; }
                string path = Path.Combine(Paths.ConfigPath, GeneratedFileName);
                ItemClassifier.WriteGeneratedFile(path, ObjectDB.instance);
                args.Context.AddString("talronor.drops: escrito " + path);
            });
        }
    }
}
