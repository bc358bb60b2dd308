/*
 * Sets up a server-synced photo mode: on load it binds every setting, and on a non-headless client
 * it also applies and verifies its patches; after that it passes the toggle key and other
 * per-frame input to PhotoSession. Awake creates the sync object first, then binds the
 * configuration in three groups. Eight server limits are registered for syncing and guarded by
 * ServerLock, while keys and camera tuning stay local to each player. On a dedicated server only
 * the configuration exists. On a client, patching must succeed on four specific methods or the
 * whole feature is switched off by clearing _harmony, which Update checks every frame. Other
 * classes read the static ConfigEntry fields, Log and PatchesOk directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Core.Config;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Reflection;
using TALRONOR.Core.Runtime;

namespace TALRONOR.Photo
{
    // Modo foto de servidor: cámara libre cinemática separada del cuerpo real, con sus propios ajustes sincronizados.
    [BepInPlugin("talronor.photo", "TELDEBEX Photo", "0.1.2")]
    [BepInDependency("_shudnal.ConditionalConfigSync")]
    public sealed class PhotoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned at the start of Awake; until then it is null despite the null! initializer, so
        /// code that logs before Awake would throw.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log = null!;
        /// <summary>
        /// Created in Awake before any Synced call, because Synced dereferences it; IsConfigReady
        /// tests it for null for the same reason.
        /// </summary>
        private static ConditionalConfigSync.ConfigSync s_sync = null!;
        /// <summary>
        /// Acts as the on/off switch for the whole client feature: it stays null on a headless
        /// server and is set back to null when the patch check fails, and Update returns at once
        /// while it is null.
        /// </summary>
        private Harmony? _harmony;
        /// <summary>
        /// Keeps its default false on a headless server because only the client branch of Awake
        /// assigns it.
        /// </summary>
        internal static bool PatchesOk;

        // ---------------------------------------------------------------- configuration
        public static ConfigEntry<bool> Enabled = null!;
        /// <summary>
        /// From here to AllowDepthOfField each entry is wrapped in Synced. The Order values count
        /// down from 100 so the configuration manager lists these entries in declaration order.
        /// Values set outside an AcceptableValueRange are clamped by BepInEx, so for example 80
        /// becomes 60.
        /// </summary>
        public static ConfigEntry<float> MaxCameraDistance = null!;
        public static ConfigEntry<float> MinTerrainClearance = null!;
        public static ConfigEntry<float> CombatCooldownSeconds = null!;
        public static ConfigEntry<bool> ExitOnDamage = null!;
        public static ConfigEntry<bool> ExitWhenSensed = null!;
        public static ConfigEntry<bool> AllowTimeOfDay = null!;
        public static ConfigEntry<bool> AllowDepthOfField = null!;
        public static ConfigEntry<bool> ServerLock = null!;

        /// <summary>
        /// Only the toggle is a KeyboardShortcut, so it can carry modifier keys; the remaining keys
        /// are single KeyCode values. None of the key entries are synced, so each player keeps
        /// their own bindings.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleKey = null!;
        public static ConfigEntry<KeyCode> CaptureKey = null!;
        public static ConfigEntry<KeyCode> RollLeftKey = null!;
        public static ConfigEntry<KeyCode> RollRightKey = null!;
        public static ConfigEntry<KeyCode> ResetKey = null!;
        public static ConfigEntry<KeyCode> TimeEarlierKey = null!;
        public static ConfigEntry<KeyCode> TimeLaterKey = null!;
        public static ConfigEntry<KeyCode> TimeResetKey = null!;
        public static ConfigEntry<KeyCode> DofKey = null!;
        public static ConfigEntry<KeyCode> HideBodyKey = null!;
        public static ConfigEntry<KeyCode> GridKey = null!;
        public static ConfigEntry<KeyCode> GameUiKey = null!;
        public static ConfigEntry<KeyCode> HelpKey = null!;

        /// <summary>
        /// Camera tuning is local and unsynced, and these entries carry no Order attribute, unlike
        /// the limits section.
        /// </summary>
        public static ConfigEntry<float> MoveSpeed = null!;
        public static ConfigEntry<float> FastMultiplier = null!;
        public static ConfigEntry<float> SlowMultiplier = null!;
        public static ConfigEntry<float> MoveSmoothing = null!;
        public static ConfigEntry<float> ZoomStepPercent = null!;
        public static ConfigEntry<float> RollSpeed = null!;
        public static ConfigEntry<float> TimeSpeed = null!;
        public static ConfigEntry<float> Aperture = null!;
        public static ConfigEntry<bool> HideGameUiOnEnter = null!;
        public static ConfigEntry<bool> ShowHelpOnEnter = null!;
        public static ConfigEntry<bool> GridOnEnter = null!;

        /// <summary>
        /// Binding happens before the headless branch so a dedicated server still owns every synced
        /// entry and can send it to clients, even though it applies no patches.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // MinimumRequiredVersion equals CurrentVersion and ModRequired is set, so peers must
            // run this mod at this same version.
            s_sync = new ConditionalConfigSync.ConfigSync("talronor.photo")
            {
                DisplayName = "TELDEBEX Photo",
                CurrentVersion = "0.1.2",
                MinimumRequiredVersion = "0.1.2",
                ModRequired = true
            };

            Enabled = Synced(Config.Bind("1. Límites (servidor)", "Enabled", true,
                new ConfigDescription("Permite usar el modo foto. Con false nadie puede entrar y los que estén dentro salen.",
                    null, new ConfigurationManagerAttributes { Order = 100 })));
            MaxCameraDistance = Synced(Config.Bind("1. Límites (servidor)", "MaxCameraDistance", 30f,
                new ConfigDescription("Distancia máxima (m) de la cámara al jugador. En un servidor sin mapa evita usarlo para " +
                    "explorar (tope 60).", new AcceptableValueRange<float>(3f, 60f),
                    new ConfigurationManagerAttributes { Order = 99 })));
            MinTerrainClearance = Synced(Config.Bind("1. Límites (servidor)", "MinTerrainClearance", 0.3f,
                new ConfigDescription("Altura mínima (m) de la cámara sobre el terreno y el agua.", new AcceptableValueRange<float>(0f, 5f),
                    new ConfigurationManagerAttributes { Order = 98 })));
            // Notify reads the remaining part of this cooldown through
            // PhotoSession.CombatRemaining and shows it rounded up to whole seconds.
            CombatCooldownSeconds = Synced(Config.Bind("1. Límites (servidor)", "CombatCooldownSeconds", 5f,
                new ConfigDescription("Segundos desde que un enemigo detectó al jugador hasta poder entrar en modo foto.",
                    new AcceptableValueRange<float>(0f, 120f), new ConfigurationManagerAttributes { Order = 97 })));
            ExitOnDamage = Synced(Config.Bind("1. Límites (servidor)", "ExitOnDamage", true,
                new ConfigDescription("Salir del modo foto al recibir daño (el cuerpo queda quieto y vulnerable).",
                    null, new ConfigurationManagerAttributes { Order = 96 })));
            ExitWhenSensed = Synced(Config.Bind("1. Límites (servidor)", "ExitWhenSensed", false,
                new ConfigDescription("Salir del modo foto en cuanto un enemigo te detecte (con false se pueden sacar fotos de combate).",
                    null, new ConfigurationManagerAttributes { Order = 95 })));
            AllowTimeOfDay = Synced(Config.Bind("1. Límites (servidor)", "AllowTimeOfDay", true,
                new ConfigDescription("Permitir cambiar la hora del día (solo visual y solo para quien hace la foto; no cambia la noche " +
                    "real ni los spawns).", null, new ConfigurationManagerAttributes { Order = 94 })));
            AllowDepthOfField = Synced(Config.Bind("1. Límites (servidor)", "AllowDepthOfField", true,
                new ConfigDescription("Permitir la profundidad de campo (fondo desenfocado).", null,
                    new ConfigurationManagerAttributes { Order = 93 })));
            // ServerLock is not passed to Synced; it is registered as the locking entry instead,
            // and it decides whether the synced entries above can be edited locally.
            ServerLock = Config.Bind("1. Límites (servidor)", "ServerLock", true,
                "Bloquea la configuración sincronizada: solo los administradores del servidor pueden cambiarla.");
            s_sync.AddLockingConfigEntry(ServerLock);

            ToggleKey = Config.Bind("2. Teclas", "ToggleKey", new KeyboardShortcut(KeyCode.F8),
                "Entrar/salir del modo foto (también se sale con Esc).");
            // Mouse0 is the left mouse button.
            CaptureKey = Config.Bind("2. Teclas", "CaptureKey", KeyCode.Mouse0,
                "Hacer la captura de Steam (igual que F12, sin la cuadrícula ni la ayuda).");
            RollLeftKey = Config.Bind("2. Teclas", "RollLeftKey", KeyCode.Q, "Inclinar la cámara a la izquierda (mantener).");
            RollRightKey = Config.Bind("2. Teclas", "RollRightKey", KeyCode.E, "Inclinar la cámara a la derecha (mantener).");
            ResetKey = Config.Bind("2. Teclas", "ResetKey", KeyCode.R, "Quitar inclinación y zoom.");
            TimeEarlierKey = Config.Bind("2. Teclas", "TimeEarlierKey", KeyCode.Z, "Retrasar la hora del día (mantener; solo visual).");
            TimeLaterKey = Config.Bind("2. Teclas", "TimeLaterKey", KeyCode.X, "Adelantar la hora del día (mantener; solo visual).");
            TimeResetKey = Config.Bind("2. Teclas", "TimeResetKey", KeyCode.C, "Volver a la hora real.");
            DofKey = Config.Bind("2. Teclas", "DepthOfFieldKey", KeyCode.F, "Activar/desactivar la profundidad de campo (enfoca lo que está en el centro; Alt + rueda = apertura).");
            HideBodyKey = Config.Bind("2. Teclas", "HideBodyKey", KeyCode.V, "Ocultar/mostrar tu personaje.");
            GridKey = Config.Bind("2. Teclas", "GridKey", KeyCode.G, "Mostrar/ocultar la cuadrícula de tercios.");
            GameUiKey = Config.Bind("2. Teclas", "GameUiKey", KeyCode.U, "Mostrar/ocultar la interfaz del juego.");
            HelpKey = Config.Bind("2. Teclas", "HelpKey", KeyCode.H, "Mostrar/ocultar la ayuda de controles.");

            MoveSpeed = Config.Bind("3. Cámara", "MoveSpeed", 5f, new ConfigDescription("Velocidad de la cámara (m/s).", new AcceptableValueRange<float>(0.5f, 30f)));
            FastMultiplier = Config.Bind("3. Cámara", "FastMultiplier", 3f, new ConfigDescription("Multiplicador al mantener correr.", new AcceptableValueRange<float>(1f, 6f)));
            SlowMultiplier = Config.Bind("3. Cámara", "SlowMultiplier", 0.25f, new ConfigDescription("Multiplicador al mantener Alt (movimiento fino).", new AcceptableValueRange<float>(0.05f, 1f)));
            MoveSmoothing = Config.Bind("3. Cámara", "MoveSmoothing", 0.3f, new ConfigDescription("Suavizado del movimiento (s). Más alto = más cinematográfico.", new AcceptableValueRange<float>(0f, 1.5f)));
            ZoomStepPercent = Config.Bind("3. Cámara", "ZoomStepPercent", 8f, new ConfigDescription("Cuánto cambia el zoom por paso de rueda (%).", new AcceptableValueRange<float>(1f, 50f)));
            RollSpeed = Config.Bind("3. Cámara", "RollSpeed", 30f, new ConfigDescription("Velocidad de inclinación (grados/s).", new AcceptableValueRange<float>(5f, 120f)));
            // Worked example for the default: one hour is 1/24 ≈ 0.0417 of a day, and 0.0417 /
            // 0.05 ≈ 0.83 s of holding the key per in-game hour.
            TimeSpeed = Config.Bind("3. Cámara", "TimeSpeed", 0.05f, new ConfigDescription("Velocidad al cambiar la hora (fracción del día por segundo; 0,05 ≈ 1 h cada 0,8 s).", new AcceptableValueRange<float>(0.005f, 0.5f)));
            Aperture = Config.Bind("3. Cámara", "Aperture", 0.6f, new ConfigDescription("Apertura de la profundidad de campo (más alto = fondo más borroso; máximo 0,9).", new AcceptableValueRange<float>(0.05f, 0.9f)));
            HideGameUiOnEnter = Config.Bind("3. Cámara", "HideGameUiOnEnter", true, "Ocultar la interfaz del juego al entrar en modo foto.");
            ShowHelpOnEnter = Config.Bind("3. Cámara", "ShowHelpOnEnter", true, "Mostrar la ayuda de controles al entrar.");
            GridOnEnter = Config.Bind("3. Cámara", "GridOnEnter", false, "Mostrar la cuadrícula de tercios al entrar.");

            Log.LogInfo($"talronor.photo 0.1.2 | Valheim {GameConstants.GameVersionString} | headless={Headless.IsHeadless}");

            // A headless process keeps the bound and synced configuration but skips localization
            // and patching, so _harmony stays null and Update does nothing.
            if (Headless.IsHeadless)
            {
                Log.LogInfo("talronor.photo: servidor dedicado: solo configuración, sin parches.");
            }
            else
            {
                // The plugin's own folder, taken from Info.Location, is passed along with the
                // built-in string table.
                TalronorLocalization.Register(Log, Path.GetDirectoryName(Info.Location), s_spanish);
                _harmony = new Harmony("talronor.photo");
                PatchUtil.PatchAllSafely(Log, _harmony, Assembly.GetExecutingAssembly());

                // Un parche ajeno sobre los mismos métodos cambiaría su efecto: por eso el modo foto
                // solo se permite si los cuatro parches críticos son nuestros.
                PatchesOk = Owns(AccessTools.DeclaredMethod(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) }))
                            && Owns(AccessTools.DeclaredMethod(typeof(Player), "SetMouseLook", new[] { typeof(Vector2) }))
                            && Owns(AccessTools.DeclaredMethod(typeof(Player), "SetControls", PhotoPatches.SetControlsSignature))
                            && Owns(AccessTools.DeclaredMethod(typeof(Player), "TakeInput"));

                // Owns fails when AccessTools cannot find a method, for example after a signature
                // change, or when the method has no patch under this plugin's id. The && chain
                // stops at the first such failure. Every patch from this instance is then removed
                // and _harmony is cleared, leaving photo mode unavailable for the rest of the run.
                if (!PatchesOk)
                {
                    Log.LogError("talronor.photo: faltan parches críticos; el modo foto queda desactivado.");
                    _harmony.UnpatchSelf();
                    _harmony = null;
                }
            }
        }

        /// <summary>
        /// Returns the same entry it receives, so it can wrap Config.Bind inline; it must run after
        /// s_sync is created in Awake.
        /// </summary>
        private static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
        {
            s_sync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>
        /// m is null when the DeclaredMethod lookup found nothing. GetPatchInfo returns null for a
        /// method with no Harmony patches, and Owners holds the ids of every instance that patched
        /// it, so other mods' patches do not make this false.
        /// </summary>
        private static bool Owns(MethodBase? m)
        {
            if (m is null)
            {
                return false;
            }

            Patches info = Harmony.GetPatchInfo(m);
            return info != null && info.Owners.Contains("talronor.photo");
        }

        /// <summary>True once the configuration is the server’s one (it is the source of truth, or the first sync arrived).</summary>
        public static bool IsConfigReady => s_sync != null && (s_sync.IsSourceOfTruth || s_sync.InitialSyncDone);

        // ---------------------------------------------------------------- update
        private void Update()
        {
            if (_harmony is null)
            {
                return;
            }

            // m_localPlayer can be null, for example before a character is loaded. The toggle
            // requires a player, but HandleKeys below is still reached with no player.
            Player player = Player.m_localPlayer;

            // The toggle is ignored while the console, a focused chat or a text-input box is
            // showing, so typing the key's character there does not switch modes. Chat.instance is
            // null-checked before HasFocus is called.
            if (Keys.Pressed(ToggleKey.Value)
                && player != null
                && !Console.IsVisible()
                && (Chat.instance == null || !Chat.instance.HasFocus())
                && !TextInput.IsVisible())
            {
                // Leaving through the toggle key passes PhotoDenial.User as the reason.
                if (PhotoSession.Active)
                {
                    PhotoSession.Exit(PhotoDenial.User);
                }
                else if (!PhotoSession.TryEnter(player, out PhotoDenial denial))
                {
                    Notify(player, denial);
                }

                // Returning here skips HandleKeys for the frame in which the mode was toggled, so
                // other photo keys pressed in that same frame are not handled.
                return;
            }

            PhotoSession.HandleKeys(this);
        }

        /// <summary>
        /// Combat is the only denial whose message has a placeholder. CeilToInt rounds the
        /// remaining cooldown up, so 2.1 s shows as "3 s" and a positive remainder never displays
        /// as 0.
        /// </summary>
        private static void Notify(Player player, PhotoDenial denial)
        {
            // The localization key is built from the enum name in lower case, so
            // PhotoDenial.CameraBusy maps to "talronor_photo_deny_camerabusy"; renaming an enum
            // member requires renaming its key in s_spanish.
            string key = "talronor_photo_deny_" + denial.ToString().ToLowerInvariant();
            string message = denial == PhotoDenial.Combat
                ? TalronorLocalization.Localize(key, Mathf.CeilToInt(PhotoSession.CombatRemaining(player)))
                : TalronorLocalization.Localize(key);
            // The message goes to the top-left HUD area with an amount of 0 and no icon.
            player.Message(MessageHud.MessageType.TopLeft, message, 0, null);
        }

        /// <summary>
        /// The session and overlay are static, so they outlive this component; they are reset
        /// before the patches are removed. _harmony is already null on headless hosts or after a
        /// failed patch check, in which case there is nothing to unpatch.
        /// </summary>
        private void OnDestroy()
        {
            PhotoSession.Reset();
            PhotoOverlay.Destroy();
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        /// <summary>
        /// Built-in strings passed to TalronorLocalization.Register. Every deny_ key must equal
        /// "talronor_photo_deny_" plus a PhotoDenial member name in lower case, because Notify
        /// builds keys that way. The help text uses thirteen placeholders, {0} to {12}, which its
        /// caller must supply in that order; "on", "aperture", "time" and "deny_combat" each take
        /// one argument.
        /// </summary>
        private static readonly Dictionary<string, string> s_spanish = new Dictionary<string, string>
        {
            { "talronor_photo_on", "Modo foto · {0} para salir" },
            { "talronor_photo_captured", "Captura de Steam hecha" },
            { "talronor_photo_no_steam", "Steam no está disponible: usa F12" },
            { "talronor_photo_deny_combat", "Hay enemigos cerca: modo foto bloqueado {0} s" },
            { "talronor_photo_deny_camerabusy", "La cámara de construcción está activa: ciérrala primero" },
            { "talronor_photo_deny_confignotready", "Esperando la configuración del servidor…" },
            { "talronor_photo_exit_damaged", "Modo foto cerrado: has recibido daño" },
            { "talronor_photo_help", "<b>Modo foto</b>\n" +
                "Mover: WASD · Subir/bajar: saltar/agacharse · Correr: rápido · Alt: lento\n" +
                "Rueda: zoom · {0}: captura\n" +
                "{1} / {2}: inclinar · {3}: quitar inclinación y zoom\n" +
                "{4} / {5}: hora antes/después · {6}: hora real\n" +
                "{7}: profundidad de campo (Alt + rueda: apertura)\n" +
                "{8}: ocultar personaje · {9}: cuadrícula · {10}: interfaz del juego\n" +
                "{11}: esta ayuda · {12} o Esc: salir" },
            { "talronor_photo_aperture", "Apertura {0}" },
            { "talronor_photo_reset", "Inclinación y zoom restablecidos" },
            { "talronor_photo_time", "Hora {0}" },
            { "talronor_photo_time_real", "Hora real" },
            { "talronor_photo_dof_disabled", "El servidor no permite la profundidad de campo" },
            { "talronor_photo_dof_on", "Profundidad de campo activada" },
            { "talronor_photo_dof_off", "Profundidad de campo desactivada" },
            { "talronor_photo_body_hidden", "Personaje oculto" },
            { "talronor_photo_body_shown", "Personaje visible" },
            { "talronor_photo_deny_disabled", "El servidor tiene desactivado el modo foto" },
            { "talronor_photo_deny_noplayer", "No hay jugador para el modo foto" },
            { "talronor_photo_deny_freefly", "Sal antes de la cámara libre del juego" },
            { "talronor_photo_deny_uiopen", "Cierra el menú o la ventana abierta primero" },
            { "talronor_photo_deny_dead", "No puedes usar el modo foto estando muerto" },
            { "talronor_photo_deny_cutscene", "No disponible durante una escena" },
            { "talronor_photo_deny_teleporting", "No disponible mientras te teletransportas" },
            { "talronor_photo_deny_swimming", "No disponible mientras nadas" },
            { "talronor_photo_deny_error", "No se pudo entrar en modo foto" },
            { "talronor_photo_exit_disabled", "Modo foto cerrado: el servidor lo ha desactivado" },
            { "talronor_photo_exit_confignotready", "Modo foto cerrado: esperando la configuración del servidor" },
            { "talronor_photo_exit_noplayer", "Modo foto cerrado: no hay jugador" },
            { "talronor_photo_exit_menu", "Modo foto cerrado" },
            { "talronor_photo_exit_freefly", "Modo foto cerrado: cámara libre del juego activa" },
            { "talronor_photo_exit_dead", "Modo foto cerrado: has muerto" },
            { "talronor_photo_exit_cutscene", "Modo foto cerrado por una escena" },
            { "talronor_photo_exit_teleporting", "Modo foto cerrado: te estás teletransportando" },
            { "talronor_photo_exit_swimming", "Modo foto cerrado: estás nadando" },
            { "talronor_photo_exit_sensed", "Modo foto cerrado: un enemigo te ha detectado" },
            { "talronor_photo_exit_error", "Modo foto cerrado por un error" }
        };
    }
}
