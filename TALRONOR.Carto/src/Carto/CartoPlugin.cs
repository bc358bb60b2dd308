/*
 * Serves as the BepInEx entry point for the canvas mod. Awake sets up config synchronization,
 * binds the server-synced settings, registers Spanish text on non-headless instances and applies
 * every Harmony patch in the assembly. Update advances the server canvas each frame and, on
 * non-headless instances, the drawing window as well. OnDestroy resets server state, destroys the
 * window and removes the patches. IsConfigReady and Active gate the patches: config counts as
 * ready on the source of truth or once the first sync from it has completed.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Carto.Canvas;
using TALRONOR.Carto.Net;
using TALRONOR.Core.Config;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Reflection;
using TALRONOR.Core.Runtime;

namespace TALRONOR.Carto
{
    [BepInPlugin(Id, Name, Version)]
    [BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class CartoPlugin : BaseUnityPlugin
    {
        const string Id = "talronor.carto";
        const string Name = "TELDEBEX Carto";
        const string Version = "0.1.2";

        /// <summary>
        /// These are the Spanish default strings, handed to TalronorLocalization.Register. Keys
        /// have no "$" here, and any {0} is filled by the Localize argument.
        /// </summary>
        readonly static Dictionary<string, string> s_spanish = new Dictionary<string, string>()
        {
            { "talronor_carto_table_title", "Mesa de cartografía" },
            { "talronor_carto_draw", "Dibujar en el lienzo" },
            { "talronor_carto_print_hover", "Imprimir una copia" },
            { "talronor_carto_mapitem", "Mapa" },
            { "talronor_carto_frame", "Marco de mapa" },
            { "talronor_carto_waiting", "Esperando la configuración del servidor…" },
            { "talronor_carto_err_notable", "Esta mesa no tiene lienzo" },
            { "talronor_carto_map", "Mapa" },
            { "talronor_carto_by", "por {0}" },
            { "talronor_carto_tools", "Herramientas" },
            { "talronor_carto_brush", "Pincel" },
            { "talronor_carto_eraser", "Goma" },
            { "talronor_carto_fill", "Cubo" },
            { "talronor_carto_line", "Línea" },
            { "talronor_carto_size", "Grosor" },
            { "talronor_carto_inks", "Tintas" },
            { "talronor_carto_undo", "Deshacer" },
            { "talronor_carto_print", "Imprimir" },
            { "talronor_carto_clear", "Borrar todo" },
            { "talronor_carto_close", "Cerrar" },
            { "talronor_carto_noaccess", "No tienes permiso para dibujar aquí" },
            { "talronor_carto_clear_disabled", "El servidor no permite borrar el lienzo" },
            { "talronor_carto_clear_confirm", "Pulsa otra vez para borrar todo el lienzo" },
            { "talronor_carto_loading", "Cargando el lienzo…" },
            { "talronor_carto_unavailable", "El lienzo no está disponible" },
            { "talronor_carto_drawing_now", "Dibujando: {0}" },
            { "talronor_carto_view_help", "Rueda: zoom · Botón derecho: mover" },
            { "talronor_carto_print_blank", "El lienzo está en blanco: no hay nada que imprimir" },
            { "talronor_carto_print_cost", "Te falta {0} para imprimir" },
            { "talronor_carto_print_toobig", "El mapa es demasiado grande para imprimirlo" },
            { "talronor_carto_print_title", "Nombre del mapa" },
            { "talronor_carto_inventory_full", "No te cabe en el inventario" },
            { "talronor_carto_printed", "Mapa impreso: {0}" },
            { "talronor_carto_mapitem_desc", "Una copia de un lienzo de cartografía. Úsalo para verlo o cuélgalo en un soporte." },
            { "talronor_carto_frame_desc", "Un marco para colgar un mapa." },
            { "talronor_carto_stand_take", "Descolgar" },
            { "talronor_carto_stand_size", "Tamaño {0} m" },
        };

        internal static ManualLogSource Log;
        /// <summary>
        /// This is static because IsConfigReady reads it, and it stays null until Awake runs.
        /// </summary>
        static ConfigSync s_sync;
        Harmony _harmony;

        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> CanvasSize;
        public static ConfigEntry<string> PrintCost;
        public static ConfigEntry<string> FrameCost;
        public static ConfigEntry<bool> RespectWards;
        public static ConfigEntry<bool> AllowClear;
        public static ConfigEntry<int> MaxPrintKB;
        public static ConfigEntry<float> MaxDrawDistance;
        public static ConfigEntry<bool> ServerLock;

        // El último mapa abierto para verlo.
        internal static ItemDrop.ItemData LastViewedMap;

        void Awake()
        {
            Log = Logger;

            // The minimum required version is set to the current one and the mod is marked as
            // required.
            s_sync = new ConfigSync(Id) { DisplayName = Name, CurrentVersion = Version, MinimumRequiredVersion = Version, ModRequired = true };

            // Every setting wrapped in Synced is added to the sync, so its value comes from the
            // source of truth once synchronized.
            Enabled = Synced(Config.Bind("1. General (servidor)", "Enabled", true, new ConfigDescription("Usar la mesa de cartografía como lienzo compartido. Con false vuelve el comportamiento vanilla.", null, new ConfigurationManagerAttributes { Order = 100 })));
            CanvasSize = Synced(Config.Bind("1. General (servidor)", "CanvasSize", 512,
                new ConfigDescription("Tamaño en píxeles de los lienzos NUEVOS (los existentes conservan el suyo).", new AcceptableValueRange<int>(128, 1024), new ConfigurationManagerAttributes { Order = 99 })));
            PrintCost = Synced(Config.Bind("1. General (servidor)", "PrintCost", "DeerHide:1", new ConfigDescription("Coste de imprimir una copia: 'Prefab:cantidad,...' (vacío = gratis).", null, new ConfigurationManagerAttributes { Order = 98 })));
            FrameCost = Synced(Config.Bind("1. General (servidor)", "FrameCost", "Wood:4", new ConfigDescription("Coste del Marco de mapa en el martillo: 'Prefab:cantidad,...'.", null, new ConfigurationManagerAttributes { Order = 97 })));
            RespectWards = Synced(Config.Bind("1. General (servidor)", "RespectWards", true, new ConfigDescription("Dentro de una guarda solo quien tenga permiso puede dibujar en la mesa y colgar o descolgar mapas.", null, new ConfigurationManagerAttributes { Order = 96 })));
            AllowClear = Synced(Config.Bind("1. General (servidor)", "AllowClear", true, new ConfigDescription("Permitir el botón 'Borrar todo' del lienzo (con doble confirmación).", null, new ConfigurationManagerAttributes { Order = 95 })));
            MaxPrintKB = Synced(Config.Bind("1. General (servidor)", "MaxPrintKB", 160, new ConfigDescription("Tamaño máximo (KB, comprimido) de un mapa impreso: evita objetos enormes en inventarios y marcos.", new AcceptableValueRange<int>(16, 512), new ConfigurationManagerAttributes { Order = 94 })));
            MaxDrawDistance = Synced(Config.Bind("1. General (servidor)", "MaxDrawDistance", 4f, new ConfigDescription("Distancia máxima (m) a la mesa para seguir dibujando.", new AcceptableValueRange<float>(2f, 20f), new ConfigurationManagerAttributes { Order = 93 })));
            // ServerLock is not passed through Synced; it is registered as the locking entry that
            // decides who may change synced settings.
            ServerLock = Config.Bind("1. General (servidor)", "ServerLock", true, "Bloquea la configuración sincronizada: solo los administradores del servidor pueden cambiarla.");
            s_sync.AddLockingConfigEntry(ServerLock);
            // A change to FrameCost re-applies the frame recipe right away instead of waiting for
            // a restart.
            FrameCost.SettingChanged += delegate { CartoPrefabs.ApplyFrameCost(); };

            Log.LogInfo(Id + " " + Version + " | Valheim " + GameConstants.GameVersionString + " | headless=" + Headless.IsHeadless);

            // Headless instances skip text registration; the plugin's own folder is passed as the
            // base directory.
            if (!Headless.IsHeadless) TalronorLocalization.Register(Log, System.IO.Path.GetDirectoryName(Info.Location), s_spanish);

            _harmony = new Harmony(Id);
            // Failed patches are reported but do not stop loading; the plugin keeps running with
            // whatever was applied.
            PatchUtil.PatchAllSafely(Log, _harmony, Assembly.GetExecutingAssembly());
            if (PatchUtil.IsDegraded) Log.LogError(Id + ": hay parches sin aplicar (ver arriba).");
        }

        /// <summary>
        /// Registers the entry with the sync and returns that same entry, so binding and
        /// registering fit into one expression.
        /// </summary>
        static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
        {
            s_sync.AddConfigEntry(entry);
            return entry;
        }

        public static bool IsConfigReady
        {
            // True on the source of truth, or after the initial sync, and false before Awake has
            // created the sync.
            get { return s_sync != null && (s_sync.IsSourceOfTruth || s_sync.InitialSyncDone); }
        }

        public static bool Active
        {
            // Requires Enabled to be true and config to be ready. Before the first sync both
            // Active and Disabled() in the patches are false, which is why the patches show a
            // waiting message instead of the original behaviour.
            get { return Enabled != null && Enabled.Value && IsConfigReady; }
        }

        void Update()
        {
            // The server tick is called on every instance, but the window tick only when not
            // headless.
            CanvasServer.Tick();
            if (!Headless.IsHeadless) CartoWindow.Tick();
        }

        void OnDestroy()
        {
            CanvasServer.Reset();
            if (!Headless.IsHeadless) CartoWindow.Destroy();
            // Patches are removed only if Awake got far enough to create the Harmony instance.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
