/*
 * The BepInEx entry point. Awake binds the configuration, registers the synced entries with
 * ConditionalConfigSync, registers the Spanish table where there is a UI, and applies the Harmony
 * patches. On a headless host, Awake also loads the obituary templates. Each frame, Update ticks
 * the obituary server. On clients it also advances the alive streak, prunes expired
 * damage-over-time records, handles the window's toggle key, and ticks the window. TakeSnapshot
 * collects the profile's stats, the death-capture data and the alive counters into one
 * StatsSnapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
using TALRONOR.Stats.Deaths;
using TALRONOR.Stats.Obituaries;

namespace TALRONOR.Stats
{
    /// <summary>
    /// Personal stats for every player: a toggleable window with kills per enemy, deaths and time alive,
    /// plus server-side obituaries announcing each player's death to everyone.
    /// </summary>
    [BepInPlugin("talronor.stats", "MEL Stats", "0.1.2")]
    [BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class StatsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set at the start of Awake. The other static classes log through it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Created in Awake before any Synced call, because Synced adds entries to it.
        /// </summary>
        private static ConditionalConfigSync.ConfigSync s_sync;
        /// <summary>
        /// Stays null until Awake reaches patching, and Update skips all client work while it is
        /// null.
        /// </summary>
        private Harmony _harmony;

        /// <summary>The accent colour shared by the window and the obituary notices.</summary>
        internal static readonly Color AccentColor = new Color(1f, 0.79f, 0.36f);

        /// <summary>
        /// The ToggleKey, TopMobs and WindowScale entries are local window settings. The entries
        /// wrapped in Synced come from the server, and the last two entries stay local to the
        /// server.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ToggleKey;
        public static ConfigEntry<int> TopMobs;
        public static ConfigEntry<float> WindowScale;
        public static ConfigEntry<bool> ObituariesEnabled;
        public static ConfigEntry<ObituaryChannelMode> ObituaryChannel;
        public static ConfigEntry<float> DotWindowSeconds;
        public static ConfigEntry<bool> ServerLock;
        public static ConfigEntry<string> TemplatesFile;
        public static ConfigEntry<float> ReportCooldownSeconds;

        private void Awake()
        {
            Log = Logger;

            // The minimum required version equals the current one, and the mod is marked as
            // required.
            s_sync = new ConditionalConfigSync.ConfigSync("talronor.stats")
            {
                DisplayName = "MEL Stats",
                CurrentVersion = "0.1.2",
                MinimumRequiredVersion = "0.1.2",
                ModRequired = true,
            };

            ToggleKey = Config.Bind("1. Ventana", "ToggleKey", new KeyboardShortcut(KeyCode.F7),
                "Tecla para abrir/cerrar la ventana de estadísticas.");
            // The range of 0 to 14 is enforced by the AcceptableValueRange, so larger values are
            // clamped to 14.
            TopMobs = Config.Bind("1. Ventana", "TopMobs", 10,
                new ConfigDescription("Cuántos enemigos mostrar en 'Más matados' (máximo 14: los que caben en la ventana).",
                    new AcceptableValueRange<int>(0, 14)));
            WindowScale = Config.Bind("1. Ventana", "WindowScale", 1f,
                new ConfigDescription("Escala de la ventana.", new AcceptableValueRange<float>(0.5f, 2f)));

            // Synced returns the bound entry, so the value is used as usual while also being
            // synced. The Order attributes set the display order in the configuration manager.
            ObituariesEnabled = Synced(Config.Bind("2. Esquelas (servidor)", "ObituariesEnabled", true,
                new ConfigDescription("Anunciar a todos, con un mensaje gracioso, cómo murió cada jugador.",
                    null, new ConfigurationManagerAttributes { Order = 100 })));
            ObituaryChannel = Synced(Config.Bind("2. Esquelas (servidor)", "ObituaryChannel",
                ObituaryChannelMode.Chat,
                new ConfigDescription("Dónde se ven las esquelas: Chat (con remitente 'Valhalla'), TopLeft (arriba a la izquierda, queda en el registro de mensajes) o Both. Nunca en el centro: pisaría el '¡HAS MUERTO!'.",
                    null, new ConfigurationManagerAttributes { Order = 99 })));
            DotWindowSeconds = Synced(Config.Bind("2. Esquelas (servidor)", "DotWindowSeconds", 30f,
                new ConfigDescription("Si mueres quemado o envenenado, se culpa a la criatura que te prendió fuego o te envenenó en los últimos N segundos; si no, cuenta como el entorno (lava, fogata...).",
                    new AcceptableValueRange<float>(5f, 120f),
                    new ConfigurationManagerAttributes { Order = 98 })));
            // ServerLock is not added as a synced entry. It is registered below as the entry that
            // locks the synced ones.
            ServerLock = Config.Bind("2. Esquelas (servidor)", "ServerLock", true,
                "Bloquea la configuración sincronizada: solo los administradores del servidor pueden cambiarla.");
            s_sync.AddLockingConfigEntry(ServerLock);

            // The template path and the report cooldown are read only on the server and are not
            // synced to clients.
            TemplatesFile = Config.Bind("3. Servidor (no se sincroniza)", "TemplatesFile", ObituaryServer.DefaultFileName,
                "Archivo de plantillas de las esquelas (relativo a BepInEx/config o ruta absoluta). Si no existe se crea con los textos por defecto; se recarga solo al guardarlo o con 'talronor_stats_reload'.");
            ReportCooldownSeconds = Config.Bind("3. Servidor (no se sincroniza)", "ReportCooldownSeconds", 10f,
                new ConfigDescription("Mínimo de segundos entre dos esquelas del mismo jugador (anti-spam; el respawn tarda 10 s).",
                    new AcceptableValueRange<float>(2f, 120f)));

            Log.LogInfo("talronor.stats 0.1.2"
                + " | Valheim " + GameConstants.GameVersionString
                + " | headless=" + Headless.IsHeadless);

            /* The plugin's spanish table is registered only where there is a UI. */
            if (!Headless.IsHeadless)
            {
                // The table is registered from the plugin's own folder, taken from Info.Location.
                TalronorLocalization.Register(Log, Path.GetDirectoryName(Info.Location), s_spanish);
            }

            /* Patches are applied one by one, so a failing patch leaves the rest in place. */
            _harmony = new Harmony("talronor.stats");
            // PatchUtil.IsDegraded reports afterwards whether any patch failed.
            PatchUtil.PatchAllSafely(Log, _harmony, Assembly.GetExecutingAssembly());
            if (PatchUtil.IsDegraded)
            {
                Log.LogError("talronor.stats: hay parches sin aplicar (ver arriba).");
            }

            /* On a dedicated server the obituary file is loaded at startup. */
            if (Headless.IsHeadless)
            {
                // On a non-headless host acting as server, the templates are instead loaded by the
                // Game.Start postfix.
                ObituaryServer.EnsureLoaded();
            }
        }

        /// <summary>Registers the entry for server sync; the entry stays a plain Config.Bind.</summary>
        private static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
        {
            s_sync.AddConfigEntry(entry);
            return entry;
        }

        /// <summary>True once this instance is the source of truth or the initial sync has completed.</summary>
        public static bool IsConfigReady
        {
            // False before Awake has created the sync object.
            get { return s_sync != null && (s_sync.IsSourceOfTruth || s_sync.InitialSyncDone); }
        }

        private void Update()
        {
            // Runs before the early return, so the obituary server also ticks on headless hosts.
            ObituaryServer.Tick();
            if (_harmony == null || Headless.IsHeadless)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Time.deltaTime is the frame time in seconds, so the alive streak grows in real
                // time.
                AliveTracker.Tick(player, Time.deltaTime);
                DotTracker.PruneExpired(player);
            }

            // The key is ignored while the console, chat or a text input is active, so typing the
            // key into a text field does not open the window.
            if (Keys.Pressed(ToggleKey.Value) && player != null
                && !Console.IsVisible()
                && (Chat.instance == null || !Chat.instance.HasFocus())
                && !TextInput.IsVisible())
            {
                StatsWindow.Toggle();
            }

            // Runs every frame, even when there is no local player.
            StatsWindow.Tick();
        }

        private void OnDestroy()
        {
            StatsWindow.Destroy();
            // The window is destroyed and the obituary server shut down before the patches are
            // removed.
            ObituaryServer.Shutdown();
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }
        }

        internal static StatsSnapshot TakeSnapshot()
        {
            Player player = Player.m_localPlayer;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Only the first entry of m_playerStats is read. Without a player, a profile or that
            // entry, the method returns null.
            if (player == null || profile == null || profile.m_playerStats == null || profile.m_playerStats[0] == null)
            {
                return null;
            }

            PlayerProfile.PlayerStats stats = profile.m_playerStats[0];
            Dictionary<string, float> byName = new Dictionary<string, float>(StringComparer.Ordinal);
            // The enum keys are turned into their names so readStat can look stats up by string. A
            // missing name reads as 0.
            foreach (KeyValuePair<PlayerStatType, float> entry in stats.m_stats)
            {
                byName[entry.Key.ToString()] = entry.Value;
            }

            // Play time since the last profile save or load is added to the stored totals, clamped
            // at 0. For example, 3600 s stored for this world with the last save 120 s ago gives
            // SecondsWorld 3720.
            double unsaved = Math.Max(0, (DateTime.Now - profile.m_lastSaveLoad).TotalSeconds);
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "?";
            double onThisWorld = 0;
            double allWorlds = 0;
            // Time is summed over every known world. The current world's entry is matched by
            // exact, ordinal name.
            foreach (KeyValuePair<string, float> knownWorld in stats.m_knownWorlds)
            {
                allWorlds += knownWorld.Value;
                if (string.Equals(knownWorld.Key, world, StringComparison.Ordinal))
                {
                    onThisWorld = knownWorld.Value;
                }
            }

            Func<string, float> readStat = name =>
            {
                float value;
                return byName.TryGetValue(name, out value) ? value : 0f;
            };

            StatsSnapshot snapshot = new StatsSnapshot
            {
                Character = profile.GetName(),
                World = world,
                /* The raw stats are adjusted by DeathReclass with the moves recorded by the death capture. */
                Stat = DeathReclass.Apply(readStat, DeathCapture.ReadMoves(player)),
                EnemyKills = stats.m_enemyStats[0],
                KillsUnarmed = Sum(stats.m_enemyStats[1]),
                KillsMagic = Sum(stats.m_enemyStats[2]),
                KillsRanged = Sum(stats.m_enemyStats[3]),
                KillsMelee = Sum(stats.m_enemyStats[4]),
                SecondsWorld = onThisWorld + unsaved,
                SecondsTotal = allWorlds + unsaved,
                AliveSeconds = AliveTracker.Alive,
                BestAliveSeconds = AliveTracker.Best,
                Nemesis = DeathCapture.Read(player, false),
                PvpNemesis = DeathCapture.Read(player, true),
                Localize = token => Localization.instance != null ? Localization.instance.Localize(token) : token,
            };

            // A missing per-creature table becomes an empty dictionary, so the window can iterate
            // it without a null check.
            if (snapshot.EnemyKills == null)
            {
                snapshot.EnemyKills = new Dictionary<string, float>();
            }

            return snapshot;
        }

        /// <summary>
        /// Totals all values of one table. A null table counts as 0.
        /// </summary>
        private static float Sum(Dictionary<string, float> d)
        {
            float result = 0f;
            if (d != null)
            {
                foreach (float value in d.Values)
                {
                    result += value;
                }
            }

            return result;
        }

        /// <summary>
        /// The plugin's own spanish table.
        /// </summary>
        private static readonly Dictionary<string, string> s_spanish = new Dictionary<string, string>
        {
            { "talronor_stats_title", "Estadísticas de {0}" },
            { "talronor_stats_tab_summary", "Resumen" },
            { "talronor_stats_tab_bestiary", "Bestiario" },
            { "talronor_stats_tab_deaths", "Muertes" },
            { "talronor_stats_obituary_sender", "Valhalla" },
            { "talronor_stats_col_creature", "Criatura" },
            { "talronor_stats_col_kills", "Matados" },
            { "talronor_stats_col_killedyou", "Te mataron" },
            { "talronor_stats_bestiary_empty", "Todavía no has matado a ninguna criatura." },
            { "talronor_stats_bestiary_range", "{0}–{1} de {2} (rueda para desplazar)" },
            { "talronor_stats_footer", "Mundo: {0} · contando desde {1} · {2} cierra" },
            { "talronor_stats_footer_split", "Mundo: {0} · contando desde {1} (némesis desde {3}) · {2} cierra" },
        };
    }
}
