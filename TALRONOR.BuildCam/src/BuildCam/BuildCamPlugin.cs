/*
 * Sets up the mod: it binds the configuration, registers the server-synced limits, applies the
 * Harmony patches and handles the toggle key every frame. Awake binds every entry, then stops
 * there on a dedicated server. On a client it registers Spanish texts, patches, and uses Harmony's
 * patch records to check that the camera, mouse-look and control patches belong to this plugin; if
 * they don't, it unpatches everything. PatchesOk, ReachPatched and ForeignOwners hold the results
 * of patching as static state. Update opens or closes Session on the configured key, and OnDestroy
 * resets Session and removes the patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Core.Config;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Reflection;
using TALRONOR.Core.Runtime;

namespace TALRONOR.BuildCam
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("_shudnal.ConditionalConfigSync")]
    public sealed class BuildCamPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is the Harmony id, the config-sync id and the log prefix. OwnsPatch and
        /// ForeignPatchOwners compare patch owners against it.
        /// </summary>
        internal const string PluginGuid = "talronor.buildcam";
        private const string PluginName = "TELDEBEX BuildCam";
        /// <summary>
        /// This value is also set as the minimum required version for config sync.
        /// </summary>
        internal const string PluginVersion = "0.1.2";

        /// <summary>
        /// Log is assigned in Awake; the null! only silences the nullable warning until then.
        /// </summary>
        internal static ManualLogSource Log = null!;

        /// <summary>
        /// It must exist before any Synced call, because Synced adds entries to it.
        /// </summary>
        private static ConditionalConfigSync.ConfigSync s_sync = null!;
        private Harmony? _harmony;

        /// <summary>
        /// True only when the camera, mouse-look and control prefixes are all recorded under this
        /// plugin's id. When false, Awake removes every patch.
        /// </summary>
        internal static bool PatchesOk;
        /// <summary>
        /// Set by ReachPatch.TargetMethods while patching runs; Awake reads it afterwards.
        /// </summary>
        internal static bool ReachPatched;
        /// <summary>
        /// Holds the sorted, comma-separated ids of other mods patching the camera or mouse-look
        /// methods. It stays empty when there are none, and also on dedicated servers, where Awake
        /// returns before filling it.
        /// </summary>
        internal static string ForeignOwners = string.Empty;

        // --- Configuración ---
        public static ConfigEntry<bool> Enabled = null!;
        /// <summary>
        /// These entries are filled in Awake. Entries passed through Synced follow the server; all
        /// the others are local to each client.
        /// </summary>
        public static ConfigEntry<float> MaxCameraDistance = null!;
        public static ConfigEntry<float> BuildReach = null!;
        public static ConfigEntry<float> MinTerrainClearance = null!;
        public static ConfigEntry<float> CombatCooldownSeconds = null!;
        public static ConfigEntry<float> IdleTimeoutSeconds = null!;
        public static ConfigEntry<bool> RequireCraftingStationNearby = null!;
        public static ConfigEntry<bool> StationRangeFromPlayer = null!;
        public static ConfigEntry<bool> ExitOnDamage = null!;
        public static ConfigEntry<bool> ServerLock = null!;
        public static ConfigEntry<KeyboardShortcut> ToggleKey = null!;
        public static ConfigEntry<float> MoveSpeed = null!;
        public static ConfigEntry<float> FastMultiplier = null!;
        public static ConfigEntry<bool> MoveRelativeToView = null!;
        public static ConfigEntry<float> MoveSmoothing = null!;
        public static ConfigEntry<float> FieldOfView = null!;
        public static ConfigEntry<bool> HideLocalPlayer = null!;
        public static ConfigEntry<bool> ShowMessages = null!;
        public static ConfigEntry<bool> RefuseIfForeignCameraPatches = null!;
        public static ConfigEntry<bool> VerboseLog = null!;

        private void Awake()
        {
            // Log is assigned first so that every later step in Awake can log.
            Log = Logger;

            s_sync = new ConditionalConfigSync.ConfigSync(PluginGuid)
            {
                DisplayName = PluginName,
                CurrentVersion = PluginVersion,
                MinimumRequiredVersion = PluginVersion,
                ModRequired = true
            };

            // Límites: autoridad del servidor; el cliente acata y no puede cambiarlos.
            Enabled = Synced(Config.Bind("1. Límites (servidor)", "Enabled", true,
                new ConfigDescription("Permite usar la cámara de construcción. Con false nadie puede activarla y las cámaras activas se cierran.", null, new ConfigurationManagerAttributes { Order = 100 })));
            // The acceptable-value range keeps values between 3 and 45 m.
            MaxCameraDistance = Synced(Config.Bind("1. Límites (servidor)", "MaxCameraDistance", 25.0f,
                new ConfigDescription("Distancia máxima (m) de la cámara al jugador. La cámara nunca sale de esa esfera (tope duro 45).", new AcceptableValueRange<float>(3f, 45f), new ConfigurationManagerAttributes { Order = 99 })));
            BuildReach = Synced(Config.Bind("1. Límites (servidor)", "BuildReach", 35.0f,
                new ConfigDescription("Alcance de construcción (m, medido desde el jugador) mientras la cámara está activa. Vanilla: 8. Se sube al menos a MaxCameraDistance + 5; tope 50.", new AcceptableValueRange<float>(8f, 50f), new ConfigurationManagerAttributes { Order = 98 })));
            MinTerrainClearance = Synced(Config.Bind("1. Límites (servidor)", "MinTerrainClearance", 1.0f,
                new ConfigDescription("Altura mínima (m) de la cámara sobre el terreno y el agua. Evita mirar bajo el suelo.", new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { Order = 97 })));
            CombatCooldownSeconds = Synced(Config.Bind("1. Límites (servidor)", "CombatCooldownSeconds", 10.0f,
                new ConfigDescription("Segundos desde que un enemigo detectó al jugador hasta poder activar la cámara. Si un enemigo lo detecta con la cámara activa, se cierra.", new AcceptableValueRange<float>(0f, 120f), new ConfigurationManagerAttributes { Order = 96 })));
            // Allowed values run from 0 to 900; the description treats 0 as no limit.
            IdleTimeoutSeconds = Synced(Config.Bind("1. Límites (servidor)", "IdleTimeoutSeconds", 120.0f,
                new ConfigDescription("Segundos sin mover la cámara ni pulsar nada hasta cerrarla (0 = sin límite).", new AcceptableValueRange<float>(0f, 900f), new ConfigurationManagerAttributes { Order = 95 })));
            RequireCraftingStationNearby = Synced(Config.Bind("1. Límites (servidor)", "RequireCraftingStationNearby", true,
                new ConfigDescription("Exige un banco (cualquier estación de crafteo) cuyo rango de construcción cubra al jugador para activar la cámara. Impide usarla para explorar.", null, new ConfigurationManagerAttributes { Order = 94 })));
            // StationRangePatch reads this on every HaveBuildStationInRange call that finds no
            // station.
            StationRangeFromPlayer = Synced(Config.Bind("1. Límites (servidor)", "StationRangeFromPlayer", false,
                new ConfigDescription("Con la cámara activa, si el punto de construcción queda fuera del rango del banco pero el jugador está dentro, se permite construir igualmente.", null, new ConfigurationManagerAttributes { Order = 93 })));
            ExitOnDamage = Synced(Config.Bind("1. Límites (servidor)", "ExitOnDamage", true,
                new ConfigDescription("Cerrar la cámara al recibir daño.", null, new ConfigurationManagerAttributes { Order = 92 })));
            // ServerLock is not passed to Synced. It is registered as the locking entry instead.
            ServerLock = Config.Bind("1. Límites (servidor)", "ServerLock", true, "Bloquea la configuración sincronizada: solo los administradores del servidor pueden cambiarla.");
            s_sync.AddLockingConfigEntry(ServerLock);

            // From here on, no entry goes through Synced, so each client keeps its own controls
            // and debug settings.
            ToggleKey = Config.Bind("2. Controles", "ToggleKey", new KeyboardShortcut(KeyCode.F6), "Tecla para activar/desactivar la cámara (con el martillo equipado).");
            MoveSpeed = Config.Bind("2. Controles", "MoveSpeed", 8.0f, new ConfigDescription("Velocidad de la cámara (m/s).", new AcceptableValueRange<float>(1f, 30f)));
            FastMultiplier = Config.Bind("2. Controles", "FastMultiplier", 2.5f, new ConfigDescription("Multiplicador de velocidad al mantener correr.", new AcceptableValueRange<float>(1f, 5f)));
            MoveRelativeToView = Config.Bind("2. Controles", "MoveRelativeToView", true, "Avanzar sigue la dirección de la mirada (incluida la inclinación). Con false, avanzar es horizontal y solo saltar/agacharse cambian la altura.");
            MoveSmoothing = Config.Bind("2. Controles", "MoveSmoothing", 0.15f, new ConfigDescription("Suavizado del movimiento (s). 0 = respuesta inmediata.", new AcceptableValueRange<float>(0f, 1f)));
            FieldOfView = Config.Bind("2. Controles", "FieldOfView", 0f, new ConfigDescription("Campo de visión con la cámara activa (0 = el del juego).", new AcceptableValueRange<float>(0f, 120f)));
            HideLocalPlayer = Config.Bind("2. Controles", "HideLocalPlayer", false, "Ocultar tu propio cuerpo mientras la cámara está activa.");
            ShowMessages = Config.Bind("2. Controles", "ShowMessages", true, "Avisos en pantalla al activar, cerrar o denegar la cámara.");
            // This is read for the warning further down in Awake; the same ForeignOwners list is
            // built whatever its value.
            RefuseIfForeignCameraPatches = Config.Bind("2. Controles", "RefuseIfForeignCameraPatches", true, "No activar la cámara si otro mod también parchea GameCamera (evita cámaras peleándose).");

            VerboseLog = Config.Bind("3. Depuración", "VerboseLog", false, "Registro detallado en LogOutput.log.");

            Log.LogInfo($"{PluginGuid} {PluginVersion} | Valheim {GameConstants.GameVersionString} | headless={Headless.IsHeadless}");
            // A dedicated server only binds and syncs configuration. _harmony stays null there, so
            // Update returns at once and OnDestroy skips unpatching.
            if (Headless.IsHeadless)
            {
                Log.LogInfo(PluginGuid + ": servidor dedicado: solo configuración, sin parches.");
                return;
            }

            // The Spanish texts in s_spanish are registered together with the plugin's folder.
            TalronorLocalization.Register(Log, System.IO.Path.GetDirectoryName(Info.Location), s_spanish);

            _harmony = new Harmony(PluginGuid);
            // ReachPatched is read after this call, so its value depends on
            // ReachPatch.TargetMethods having run during it.
            PatchUtil.PatchAllSafely(Log, _harmony, System.Reflection.Assembly.GetExecutingAssembly());

            // Ownership is read from Harmony's own patch records. A method that did not resolve
            // counts as not owned, and the && stops at the first failure.
            PatchesOk = OwnsPatch(BuildCamPatches.UpdateCameraMethod)
                     && OwnsPatch(BuildCamPatches.SetMouseLookMethod)
                     && OwnsPatch(BuildCamPatches.SetControlsMethod);

            // GetCameraPosition is checked only here, so another mod patching it is reported but
            // never affects PatchesOk.
            ForeignOwners = string.Join(", ", ForeignPatchOwners(
                BuildCamPatches.UpdateCameraMethod, BuildCamPatches.GetCameraPositionMethod,
                BuildCamPatches.SetMouseLookMethod));
            if (!PatchesOk)
            {
                Log.LogError(PluginGuid + ": faltan parches críticos (UpdateCamera/SetMouseLook/SetControls); la cámara queda desactivada.");
                // Either the camera, mouse-look and control patches are all in place or none of
                // the plugin's patches stay. Setting _harmony to null also turns off the toggle in
                // Update.
                _harmony.UnpatchSelf();
                _harmony = null;
                return;
            }

            // A missing reach target only raises a warning; the camera still opens, with the
            // vanilla reach in that method.
            if (!ReachPatched)
            {
                Log.LogWarning(PluginGuid + ": el alcance de construcción no se pudo ampliar en todos los lectores; la cámara funciona pero con alcance vanilla en ellos.");
            }

            // Other owners are only logged here, with the message saying whether
            // RefuseIfForeignCameraPatches is on.
            if (ForeignOwners.Length > 0)
            {
                Log.LogWarning($"{PluginGuid}: otros mods parchean la cámara: {ForeignOwners}{(RefuseIfForeignCameraPatches.Value ? " → la cámara no se activará (RefuseIfForeignCameraPatches)." : ".")}");
            }
        }

        /// <summary>
        /// Adds the entry to the sync and returns it, so binding and syncing fit in one expression.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
        {
            s_sync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// A null method and a method without patch info both count as not owned.
        /// </summary>
        private static bool OwnsPatch(MethodBase? method)
        {
            if (method == null)
            {
                return false;
            }

            var info = Harmony.GetPatchInfo(method);
            return info != null && info.Owners.Contains(PluginGuid);
        }

        /// <summary>
        /// Owners from all the given methods are collected in a set, so a mod patching several of
        /// them is listed once. For example, owners a.mod and b.mod on one method and b.mod on
        /// another give a.mod, b.mod. Null methods and unpatched methods are skipped.
        /// </summary>
        private static IEnumerable<string> ForeignPatchOwners(params MethodBase?[] methods)
        {
            var others = new HashSet<string>();
            foreach (var method in methods)
            {
                if (method == null)
                {
                    continue;
                }

                var info = Harmony.GetPatchInfo(method);
                if (info == null)
                {
                    continue;
                }

                foreach (var owner in info.Owners)
                {
                    // Owners with the talronor. prefix are not reported as foreign.
                    if (owner != PluginGuid && !owner.StartsWith("talronor.", StringComparison.Ordinal))
                    {
                        others.Add(owner);
                    }
                }
            }

            // Sorting uses the default string comparer, so the logged list comes out in the same
            // order for the same set.
            return others.OrderBy(o => o);
        }

        // --- Interruptor y cierres ---

        private void Update()
        {
            // _harmony is null on dedicated servers and after a failed patch check, so the key
            // does nothing in those cases.
            if (_harmony == null || !Keys.Pressed(ToggleKey.Value))
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Without a local player there is no one to move the camera for.
                return;
            }

            // No robar la tecla a escribir en el chat o las consolas.
            if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) ||
                TextInput.IsVisible())
            {
                return;
            }

            // The same key closes an open camera. When opening fails, TryEnter supplies the reason
            // and Notify shows it to the player.
            if (Session.Active)
            {
                Session.Exit(Denial.User);
            }
            else if (!Session.TryEnter(player, out var denial))
            {
                Session.Notify(player, denial);
            }
        }

        private void OnDestroy()
        {
            // Session is reset before unpatching. On a dedicated server only the reset runs,
            // because _harmony is null there.
            Session.Reset();

            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        // --- Util ---

        public static bool IsConfigReady => s_sync != null && (s_sync.IsSourceOfTruth || s_sync.InitialSyncDone);

        internal static void Verbose(string message)
        {
            // The pattern match returns false while VerboseLog is still null before Awake binds
            // it, and Log?. guards Log in the same way.
            if (VerboseLog is { Value: true })
            {
                Log?.LogInfo($"{PluginGuid}: {message}");
            }
        }

        /// <summary>
        /// The keys are localization ids: deny_ keys for refusals to open and exit_ keys for
        /// closes. Entries containing {0} take one format argument, a number of seconds for combat
        /// and a list of mods for foreign patches.
        /// </summary>
        private static readonly Dictionary<string, string> s_spanish = new Dictionary<string, string>
        {
            { "talronor_buildcam_on", "Cámara de construcción activada" },
            { "talronor_buildcam_off", "Cámara de construcción desactivada" },
            { "talronor_buildcam_deny_notool", "Equipa el martillo (o la herramienta de construcción) primero" },
            { "talronor_buildcam_deny_combat", "Hay enemigos cerca: cámara bloqueada {0} s" },
            { "talronor_buildcam_deny_nostation", "Necesitas un banco de trabajo en rango" },
            { "talronor_buildcam_deny_confignotready", "Esperando la configuración del servidor…" },
            { "talronor_buildcam_deny_disabled", "El servidor tiene desactivada la cámara de construcción" },
            { "talronor_buildcam_deny_noplayer", "No hay jugador para la cámara" },
            { "talronor_buildcam_deny_foreignpatches", "Otro mod controla la cámara ({0}): cámara de construcción desactivada" },
            { "talronor_buildcam_deny_freefly", "Sal antes de la cámara libre del juego" },
            { "talronor_buildcam_deny_uiopen", "Cierra el menú o la ventana abierta primero" },
            { "talronor_buildcam_deny_dead", "No puedes usar la cámara estando muerto" },
            { "talronor_buildcam_deny_cutscene", "No disponible durante una escena" },
            { "talronor_buildcam_deny_teleporting", "No disponible mientras te teletransportas" },
            { "talronor_buildcam_deny_swimming", "No disponible mientras nadas" },
            { "talronor_buildcam_deny_attached", "Baja del barco, la montura o el asiento primero" },
            { "talronor_buildcam_deny_error", "No se pudo activar la cámara de construcción" },
            { "talronor_buildcam_deny_camerabusy", "Otra cámara de TELDEBEX está en uso" },
            { "talronor_buildcam_exit_idle", "Cámara cerrada por inactividad" },
            { "talronor_buildcam_exit_damaged", "Cámara cerrada: has recibido daño" },
            { "talronor_buildcam_exit_combat", "Cámara cerrada: enemigo cerca" },
            { "talronor_buildcam_exit_disabled", "Cámara cerrada: el servidor la ha desactivado" },
            { "talronor_buildcam_exit_confignotready", "Cámara cerrada: esperando la configuración del servidor" },
            { "talronor_buildcam_exit_noplayer", "Cámara cerrada: no hay jugador" },
            { "talronor_buildcam_exit_freefly", "Cámara cerrada: cámara libre del juego activa" },
            { "talronor_buildcam_exit_dead", "Cámara cerrada: has muerto" },
            { "talronor_buildcam_exit_cutscene", "Cámara cerrada por una escena" },
            { "talronor_buildcam_exit_teleporting", "Cámara cerrada: te estás teletransportando" },
            { "talronor_buildcam_exit_swimming", "Cámara cerrada: estás nadando" },
            { "talronor_buildcam_exit_attached", "Cámara cerrada: te has subido a algo" },
            { "talronor_buildcam_exit_notool", "Cámara cerrada: has guardado el martillo" },
            { "talronor_buildcam_exit_error", "Cámara cerrada por un error" }
        };
    }
}
