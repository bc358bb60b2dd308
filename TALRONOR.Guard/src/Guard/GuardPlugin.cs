/*
 * Bootstraps the guard as a BepInEx plugin. Awake binds the configuration into static entries that
 * the patches and admission code read through .Value, loads text overrides from the plugin folder,
 * and initialises AdmissionCore, PolicyManager and manifest hashing with the shared log. Only
 * after that does it apply the assembly's Harmony patches, so hooks never run against
 * uninitialised state. Start loads the policy on a headless server, Update ticks policy then
 * admission every frame, and OnDestroy disposes the policy and removes this plugin's patches.
 */
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TALRONOR.Core.Config;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Runtime;
using TALRONOR.Guard.Admission;

namespace TALRONOR.Guard
{
    /// <summary>
    /// Bootstrap de talronor.guard: enlaza la configuración, inicializa la admisión, la política y el cálculo
    /// del hash del manifiesto, y aplica los parches de <see cref="GuardPatches"/> con la degradación
    /// por parche del Core.
    /// </summary>
    [BepInPlugin("talronor.guard", "TELDEBEX Guard", "0.1.2")]
    public sealed class GuardPlugin : BaseUnityPlugin
    {
        public static GuardPlugin Instance { get; private set; }

        /// <summary>
        /// Static copy of the BepInEx logger so the static patch and admission classes can log
        /// without an instance.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Each entry is read through .Value at the point of use; for example, HashMode is read
        /// again every frame in Update.
        /// </summary>
        public static ConfigEntry<UnknownModsMode> UnknownMods;
        public static ConfigEntry<HashMode> HashMode;
        public static ConfigEntry<SelfCheckMode> SelfCheck;
        public static ConfigEntry<bool> AdminExempt;
        public static ConfigEntry<bool> EnforcePatchers;
        public static ConfigEntry<float> DisconnectDelaySeconds;
        public static ConfigEntry<bool> ClientRequireGuardServer;
        public static ConfigEntry<bool> Verbose;
        /// <summary>
        /// Test toggle whose description says the server should then reject everyone.
        /// </summary>
        public static ConfigEntry<bool> DebugThrowInValidator;
        public static ConfigEntry<bool> DebugDropChunk;

        /// <summary>
        /// Kept so OnDestroy can unpatch exactly what this Harmony ID applied.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Instance and Log are assigned first because every later step logs through Log.
            Instance = this;
            Log = Logger;

            UnknownMods = Config.Bind("1. Servidor", "unknownMods", UnknownModsMode.Reject,
                new ConfigDescription("Qué hacer con un mod del cliente que no está en ninguna lista de la política: " +
                                      "Reject = no entra; Warn = entra y se registra en el log.",
                    null, new ConfigurationManagerAttributes { Order = 10 }));

            HashMode = Config.Bind("1. Servidor", "hashMode", TALRONOR.Guard.Admission.HashMode.Strict,
                new ConfigDescription("Strict = además de la versión se comprueba el SHA-256 del DLL cuando la " +
                                      "política lo indica; Off = interruptor de emergencia que ignora los hashes.",
                    null, new ConfigurationManagerAttributes { Order = 9 }));

            SelfCheck = Config.Bind("1. Servidor", "selfCheck", SelfCheckMode.Strict,
                new ConfigDescription("Si el propio servidor no tiene cargado algo que exige: Strict = rechaza a " +
                                      "todos hasta corregir la política; Warn = solo lo registra.",
                    null, new ConfigurationManagerAttributes { Order = 8 }));

            AdminExempt = Config.Bind("1. Servidor", "adminExempt", false,
                new ConfigDescription("Permite entrar a los admins (adminlist.txt) aunque no cumplan la política. " +
                                      "Solo para probar builds nuevas; se registra en el log.",
                    null, new ConfigurationManagerAttributes { Order = 7 }));

            EnforcePatchers = Config.Bind("1. Servidor", "enforcePatchers", false,
                new ConfigDescription("Exigir que los DLL de BepInEx/patchers del cliente estén en la lista " +
                                      "[patchers] de la política. Por defecto solo se informan.",
                    null, new ConfigurationManagerAttributes { Order = 6 }));

            // AcceptableValueRange keeps the delay between 0.1 and 10 seconds; the default is 1.5.
            DisconnectDelaySeconds = Config.Bind("1. Servidor", "disconnectDelaySeconds", 1.5f,
                new ConfigDescription("Segundos que espera el servidor tras enviar el motivo antes de cerrar la " +
                                      "conexión rechazada (da tiempo a que el cliente lo reciba).",
                    new AcceptableValueRange<float>(0.1f, 10f), new ConfigurationManagerAttributes { Order = 5 }));

            ClientRequireGuardServer = Config.Bind("2. Cliente", "clientRequireGuardServer", true,
                new ConfigDescription("Si el servidor al que te conectas no tiene TELDEBEX Guard, abortar la " +
                                      "conexión (evita entrar a servidores sin el modpack).",
                    null, new ConfigurationManagerAttributes { Order = 10 }));

            Verbose = Config.Bind("3. Depuración", "verbose", false,
                "Registrar Hello/manifiesto y detalles del handshake.");

            DebugThrowInValidator = Config.Bind("3. Depuración", "debugThrowInValidator", false,
                "SOLO PRUEBAS: lanza una excepción en la validación para comprobar que el servidor falla cerrado " +
                "(rechaza a todos).");

            // Browsable = false hides this test toggle from the configuration manager UI while
            // keeping it in the config file.
            DebugDropChunk = Config.Bind("3. Depuración", "debugDropChunk", false,
                new ConfigDescription("SOLO PRUEBAS: el cliente omite el último trozo del manifiesto para comprobar " +
                                      "el rechazo por manifiesto incompleto (con true el servidor te rechaza).",
                    null, new ConfigurationManagerAttributes { Browsable = false }));

            // Overrides de textos desde la carpeta del plugin.
            string pluginDir = Path.GetDirectoryName(Info.Location);
            // Overrides are loaded before the subsystems start, so any text they build uses the
            // overridden strings.
            Texts.LoadOverrides(pluginDir);

            // Subsystems are initialised before patching, because a patched RPC may arrive as soon
            // as the patches are in place.
            AdmissionCore.Init(Log);
            PolicyManager.Init(Log);
            ManifestBuilder.StartHashing(Log);
            Log.LogInfo($"talronor.guard 0.1.2 | Valheim {TALRONOR.Core.Reflection.GameConstants.GameVersionString} | red {TALRONOR.Core.Reflection.GameConstants.NetworkVersion} | headless={Headless.IsHeadless}");

            _harmony = new Harmony("talronor.guard");
            // Patches are applied from this assembly under the "talronor.guard" ID, which is the
            // owner name the dump command lists.
            PatchUtil.PatchAllSafely(Log, _harmony, Assembly.GetExecutingAssembly());
            if (PatchUtil.IsDegraded)
            {
                // Only an error is logged and startup continues; the consequence stated in the
                // message is handled elsewhere.
                Log.LogError("talronor.guard: hay parches sin aplicar; el servidor rechazará a todos los clientes hasta que se corrija (ver arriba).");
            }
        }

        private void Start()
        {
            // The policy is loaded eagerly only on a headless process.
            if (Headless.IsHeadless)
            {
                PolicyManager.EnsureLoaded(HashMode.Value);
            }
        }

        private void Update()
        {
            // Policy is ticked before admission each frame, with the hash mode read fresh, so a
            // changed setting applies on the next tick.
            PolicyManager.Tick(HashMode.Value);
            AdmissionCore.Tick();
        }

        private void OnDestroy()
        {
            PolicyManager.Dispose();
            // The null-conditional covers the case where Awake stopped before _harmony was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
