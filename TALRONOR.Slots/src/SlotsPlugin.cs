/*
 * A BepInEx plugin for Valheim that adds equipment slots, a cap on inventory rows and appearance
 * changes for worn gear. Awake builds the ConfigSync object, binds the settings and registers the
 * gameplay ones for server sync, then applies Harmony patches in stages: the network patch always,
 * and on clients only, translations, the safety patches, then the feature patches, with UI patches
 * only when the drag patch succeeds. Two static flags record how far that got and gate later work:
 * row enforcement needs the safety patches, while per-frame ticks and look refreshes also need the
 * feature stage. Config changes and the first server sync re-apply the enabled slots, the row cap
 * and the looks. The class also holds rate-limited on-screen messages, once-per-key error logging
 * and two console commands.
 */
using System;
using System.IO;
using System.Collections.Generic;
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
using TALRONOR.Slots.Core;
using TALRONOR.Slots.Runtime;
using TALRONOR.Slots.Transmog;
using TALRONOR.Slots.Ui;

namespace TALRONOR.Slots
{
    /// <summary>
    /// The hard dependency makes BepInEx refuse to load this plugin without ConditionalConfigSync.
    /// </summary>
    [BepInPlugin("talronor.slots", "TELDEBEX Slots", VERSION)]
    [BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class SlotsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also passed to ConfigSync as the minimum required version, so changing it changes what
        /// peers must run.
        /// </summary>
        internal const string VERSION = "0.1.2";

        /// <summary>
        /// Assigned at the start of Awake; static code that runs before Awake would see null.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Created in Awake; IsConfigReady reports false while this is still null.
        /// </summary>
        private static ConfigSync s_sync;
        /// <summary>
        /// Uses the same id as the ConfigSync object, and OnDestroy removes exactly the patches
        /// made through this instance.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// True only if every class in SafetyPatches.Classes patched; stays false on a headless
        /// server, so EnforceRows never runs there.
        /// </summary>
        private static bool s_safetyOk;
        /// <summary>
        /// Set only at the very end of the client path in Awake, so it is false on headless servers
        /// and after a safety failure, but true even when the drag patch failed.
        /// </summary>
        private static bool s_featuresOk;

        // ─────────────────────────────────────────────────────────────────────────────
        // configuration (gameplay entries synced from the server)
        // ─────────────────────────────────────────────────────────────────────────────
        public static ConfigEntry<string> EnabledSlots;

        /// <summary>
        /// Legal, fixed or free cap, as the RowsCap description below explains; the three entries
        /// after it tune the first two modes.
        /// </summary>
        public static ConfigEntry<RowsCapMode> RowsCap;
        public static ConfigEntry<int> RowsBase;
        public static ConfigEntry<string> RowsLegalKeys;
        public static ConfigEntry<int> RowsFixedMax;

        public static ConfigEntry<bool> TransmogEnabled;
        public static ConfigEntry<bool> TransmogRequireKnown;
        public static ConfigEntry<bool> TransmogAllowHide;

        /// <summary>
        /// Registered as the locking entry, not a plain synced one.
        /// </summary>
        public static ConfigEntry<bool> ServerLock;

        /// <summary>
        /// None of the interface entries below are added to s_sync, so each client keeps its own
        /// values.
        /// </summary>
        public static ConfigEntry<bool> ShowSlotLabels;
        public static ConfigEntry<float> PanelGapX;
        public static ConfigEntry<float> PanelOffsetY;
        public static ConfigEntry<float> PanelScale;
        public static ConfigEntry<bool> ShowMessages;

        // ─────────────────────────────────────────────────────────────────────────────

        private void Awake()
        {
            Log = Logger;

            // Must exist before BindConfig, which adds every synced entry to it.
            s_sync = new ConfigSync("talronor.slots")
            {
                DisplayName = "TELDEBEX Slots",
                CurrentVersion = VERSION,
                MinimumRequiredVersion = VERSION,
                ModRequired = true
            };

            BindConfig();
            // Uses the local value for now; OnServerConfig applies it again once the server values
            // arrive.
            SlotLayout.SetEnabled(EnabledSlots.Value);

            s_sync.InitialSyncCompleted += OnServerConfig;
            Log.LogInfo($"talronor.slots {VERSION} | Valheim {GameConstants.GameVersionString} | headless={Headless.IsHeadless}");

            _harmony = new Harmony("talronor.slots");
            // Patched before the headless check so dedicated servers also register the trim RPC in
            // NetPatch.
            PatchUtil.PatchClassSafely(Log, _harmony, typeof(NetPatch));
            // Leaving here keeps both flags false, so LateUpdate, EnforceRows and RefreshLooks all
            // do nothing on a dedicated server.
            if (Headless.IsHeadless)
            {
                Log.LogInfo("talronor.slots: servidor dedicado: configuración y registro de recortes, sin parches de inventario.");
                return;
            }

            // traducciones (ver docs/LOCALIZACION.md): solo en el cliente
            TalronorLocalization.Register(Log, Path.GetDirectoryName(Info.Location), s_spanish);

            // &= does not short-circuit, so every safety class is still attempted after one fails,
            // and each failure gets logged.
            s_safetyOk = true;
            foreach (var c in SafetyPatches.Classes)
                s_safetyOk &= PatchUtil.PatchClassSafely(Log, _harmony, c);

            // Returning here leaves s_featuresOk false, which stops the reconciler and the panel
            // in LateUpdate.
            if (!s_safetyOk)
            {
                Log.LogError("talronor.slots: faltan parches de seguridad (¿cambió el juego?). Las ranuras quedan en modo protegido: sin panel ni arrastres.");
                return;
            }

            // Only this result is kept; the next three patches run whatever it returns and their
            // results are ignored.
            var ok = PatchUtil.PatchClassSafely(Log, _harmony, typeof(DragResolver));
            PatchUtil.PatchClassSafely(Log, _harmony, typeof(TransmogRuntime.ApplyPatch));  // independiente del arrastre: va sola si el arrastre falla
            PatchUtil.PatchClassSafely(Log, _harmony, typeof(GraveEasyFit));
            PatchUtil.PatchClassSafely(Log, _harmony, typeof(CommandsPatch));

            // The UI patches depend on the drag patch, so they are skipped as a group when it
            // failed.
            if (ok)
            {
                foreach (var c in UiPatches.Classes)
                    PatchUtil.PatchClassSafely(Log, _harmony, c);
            }
            else
            {
                Log.LogError("talronor.slots: no se pudo enganchar el arrastre; el panel de equipo no se muestra (las ranuras siguen funcionando con clic derecho).");
            }

            // Reached whether or not the drag patch worked, so the reconciler and panel ticks
            // still run without the UI patches.
            s_featuresOk = true;
        }

        private void BindConfig()
        {
            // The default lists all six ids named in the description; removing one sends that
            // slot's item back to the inventory.
            EnabledSlots = Config.Bind("1. Ranuras", "EnabledSlots", "helmet,chest,legs,shoulder,utility,trinket",
                new ConfigDescription("Ranuras activas (ids separados por coma: helmet, chest, legs, shoulder, utility, trinket). Lo que haya en una ranura desactivada vuelve al inventario.",
                    null, new ConfigurationManagerAttributes { Order = 100 }));
            // Synced: the server's value overrides the local one after the initial sync.
            s_sync.AddConfigEntry(EnabledSlots);

            ServerLock = Config.Bind("1. Ranuras", "ServerLock", true,
                "Bloquea la configuración sincronizada: solo los administradores del servidor pueden cambiarla.");
            // Only the locking entry is added this way; it decides whether clients may change the
            // synced entries.
            s_sync.AddLockingConfigEntry(ServerLock);

            RowsCap = Config.Bind("2. Filas del inventario", "RowsCap", RowsCapMode.Legal,
                new ConfigDescription(
                    "Tope de filas del inventario. Legal = base + una por cada bolsillo comprado a Haldor (lo que se puede conseguir jugando; quien traiga más filas de un mundo con trucos se recorta al entrar). Fijo = el máximo de RowsFixedMax para todos. Libre = sin tope (hasta 9).",
                    null, new ConfigurationManagerAttributes { Order = 90 }));
            // Limited to 1 to 9 rows, matching the "up to 9" stated for the free mode.
            RowsBase = Config.Bind("2. Filas del inventario", "RowsBase", 4,
                new ConfigDescription("Filas con las que empieza todo personaje (vanilla: 4). Solo en modo Legal.",
                    new AcceptableValueRange<int>(1, 9),
                    new ConfigurationManagerAttributes { Order = 89 }));
            RowsLegalKeys = Config.Bind("2. Filas del inventario", "RowsLegalKeys", "invslot1,invslot2",
                new ConfigDescription("Claves de compra que dan una fila cada una (vanilla: invslot1 = Bolsillos más amplios, invslot2 = Bolsillos más profundos). Solo en modo Legal.",
                    null, new ConfigurationManagerAttributes { Order = 88 }));
            RowsFixedMax = Config.Bind("2. Filas del inventario", "RowsFixedMax", 6,
                new ConfigDescription("Máximo de filas en modo Fijo.",
                    new AcceptableValueRange<int>(1, 9),
                    new ConfigurationManagerAttributes { Order = 87 }));
            // All four row settings are synced, so the cap a client enforces is the server's.
            s_sync.AddConfigEntry(RowsCap);
            s_sync.AddConfigEntry(RowsBase);
            s_sync.AddConfigEntry(RowsLegalKeys);
            s_sync.AddConfigEntry(RowsFixedMax);

            // The three transfiguration settings are synced like the row settings and refresh
            // looks when changed.
            TransmogEnabled = Config.Bind("3. Transfiguración", "Enabled", true,
                new ConfigDescription("Permite cambiar la apariencia del equipo (las estadísticas siguen siendo las de la pieza real). Apagarlo desde el servidor quita todas las apariencias.",
                    null, new ConfigurationManagerAttributes { Order = 80 }));
            TransmogRequireKnown = Config.Bind("3. Transfiguración", "RequireKnown", true,
                new ConfigDescription("Solo se pueden elegir apariencias de piezas que el jugador ya haya tenido alguna vez en el inventario.",
                    null, new ConfigurationManagerAttributes { Order = 79 }));
            TransmogAllowHide = Config.Bind("3. Transfiguración", "AllowHide", true,
                new ConfigDescription("Permite ocultar una pieza (se ve el cuerpo o el pelo, pero la pieza sigue protegiendo).",
                    null, new ConfigurationManagerAttributes { Order = 78 }));
            s_sync.AddConfigEntry(TransmogEnabled);
            s_sync.AddConfigEntry(TransmogRequireKnown);
            s_sync.AddConfigEntry(TransmogAllowHide);

            // The interface settings have no change handlers; they are read where they are used.
            ShowSlotLabels = Config.Bind("4. Interfaz", "ShowSlotLabels", true, "Nombre de cada ranura debajo de la celda.");
            PanelGapX = Config.Bind("4. Interfaz", "PanelGapX", 8f, "Separación horizontal (píxeles) entre las pestañas de armadura/peso y el panel de equipo.");
            PanelOffsetY = Config.Bind("4. Interfaz", "PanelOffsetY", 0f, "Desplazamiento vertical del panel de equipo (píxeles).");
            PanelScale = Config.Bind("4. Interfaz", "PanelScale", 1f, new ConfigDescription("Escala del panel de equipo (se encoge solo si no cabe).",
                new AcceptableValueRange<float>(0.5f, 2f)));
            ShowMessages = Config.Bind("4. Interfaz", "ShowMessages", true, "Avisos en pantalla (objeto que no va en la ranura, inventario lleno, recortes).");

            // Changing the slot list also refreshes looks, since appearances are kept per slot id.
            EnabledSlots.SettingChanged += (s, e) => { SlotLayout.SetEnabled(EnabledSlots.Value); RefreshLooks(); };
            // Any of the four row settings re-runs the cap, tagged "config" as the reason passed
            // to RowCap.Enforce.
            RowsCap.SettingChanged += (s, e) => EnforceRows("config");
            RowsBase.SettingChanged += (s, e) => EnforceRows("config");
            RowsLegalKeys.SettingChanged += (s, e) => EnforceRows("config");
            RowsFixedMax.SettingChanged += (s, e) => EnforceRows("config");
            TransmogEnabled.SettingChanged += (s, e) => RefreshLooks();
            TransmogRequireKnown.SettingChanged += (s, e) => RefreshLooks();
            TransmogAllowHide.SettingChanged += (s, e) => RefreshLooks();
        }

        // Traducciones de la interfaz del mod (docs/LOCALIZACION.md). Inglés = texto del código.
        private static readonly Dictionary<string, string> s_spanish = new Dictionary<string, string>
        {
            ["talronor_slots_title"] = "Equipo",
            ["talronor_slots_helmet"] = "Casco",
            ["talronor_slots_chest"] = "Pecho",
            ["talronor_slots_legs"] = "Piernas",
            ["talronor_slots_shoulder"] = "Capa",
            ["talronor_slots_utility"] = "Cinturón",
            ["talronor_slots_trinket"] = "Trinket",
            ["talronor_slots_close"] = "Cerrar",
            ["talronor_slots_wrong_type"] = "Eso no va en la ranura de {0}",
            ["talronor_slots_swap_blocked"] = "No se puede cambiar: {0} no va en la ranura de {1}",
            ["talronor_slots_inventory_full"] = "Inventario lleno: no hay sitio para quitártelo",
            ["talronor_slots_stuck"] = "{0} está esperando sitio en tu inventario para salir de la fila de equipo",
            ["talronor_slots_rows_dropped"] = "No cabía todo: {0} objetos quedaron en el suelo junto a ti",
            ["talronor_slots_rows_trimmed"] = "El servidor permite {1} filas de inventario (tenías {0}). Lo que no cupo quedó en el suelo junto a ti.",
            ["talronor_slots_transmog_button"] = "Transfigurar",
            ["talronor_slots_transmog_title"] = "Transfiguración",
            ["talronor_slots_transmog_wearing"] = "{0}: llevas {1}. Elige cómo se ve (las estadísticas no cambian).",
            ["talronor_slots_transmog_nothing"] = "{0}: no llevas nada. La apariencia elegida se verá cuando te pongas una pieza.",
            ["talronor_slots_transmog_none_known"] = "Todavía no has tenido ninguna pieza de {0}. Cuando consigas una, aparecerá aquí.",
            ["talronor_slots_transmog_original"] = "Original",
            ["talronor_slots_transmog_original_tip"] = "Se ve la pieza que llevas puesta",
            ["talronor_slots_transmog_hide"] = "Ocultar",
            ["talronor_slots_transmog_hide_tip"] = "No se ve nada en esta ranura (la pieza sigue protegiendo)",
            ["talronor_slots_transmog_reset_all"] = "Quitar todas",
            ["talronor_slots_transmog_saved_empty"] = "Guardado: se verá cuando lleves algo en la ranura de {0}"
        };

        // La sincronización puede llegar antes o después de entrar al mundo: se aplica siempre
        private static void OnServerConfig()
        {
            // Runs in one pass the same steps the individual change handlers run, whether or not a
            // world is loaded yet.
            SlotLayout.SetEnabled(EnabledSlots.Value);
            EnforceRows("config del servidor");
            RefreshLooks();
        }

        // Con el mundo cargado se aplica el tope de filas
        private static void EnforceRows(string when)
        {
            // Before the world loads there is no local player and this returns without doing
            // anything; the row cap needs only the safety patches, not the full feature set.
            if (!s_safetyOk || Player.m_localPlayer == null) return;
            // Errors are logged in full every time and swallowed, so a failing cap does not break
            // the config event that called it.
            try { RowCap.Enforce(Player.m_localPlayer, when); }
            catch (Exception e) { Log.LogError($"talronor.slots: tope de filas: {e}"); }
        }

        /// <summary>
        /// Stricter than EnforceRows: needs s_featuresOk and a local player.
        /// </summary>
        private static void RefreshLooks()
        {
            if (s_featuresOk && Player.m_localPlayer != null)
                TransmogRuntime.Refresh(Player.m_localPlayer);
        }

        /// <summary>
        /// Runs every frame; the two ticks have separate try blocks, so a fault in the reconciler
        /// does not stop the panel tick.
        /// </summary>
        private void LateUpdate()
        {
            if (!s_featuresOk) return;   // la protección no ha superado la comprobación: ni ranuras ni panel
            try { Reconciler.Tick(); }
            catch (Exception e) { LogOnce("reconcile", $"talronor.slots: reconciliación: {e}"); }
            try { EquipmentPanel.Tick(); }
            catch (Exception e) { LogOnce("panel", $"talronor.slots: panel: {e}"); }
        }

        /// <summary>
        /// The panels are destroyed before the patches are removed.
        /// </summary>
        private void OnDestroy()
        {
            TransmogPanel.Destroy();
            EquipmentPanel.Destroy();
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// True on the side that owns the config, or on a client once the initial sync has
        /// finished.
        /// </summary>
        public static bool IsConfigReady
            => s_sync != null && (s_sync.IsSourceOfTruth || s_sync.InitialSyncDone);

        // ─────────────────────────────────────────────────────────────────────────────
        // avisos (mostrados por el cliente que interactuó)
        // ─────────────────────────────────────────────────────────────────────────────
        private static float s_lastMessage;

        /// <summary>
        /// Shows a centered HUD message for player p, localizing the token with the given
        /// arguments.
        /// </summary>
        internal static void Message(Player p, string token, params object[] args)
        {
            // Does nothing for a null player or when the local ShowMessages setting is off.
            if (p == null || !ShowMessages.Value) return;
            // One window shared by all tokens: a message at 10.0 s shows, one at 10.6 s is dropped
            // and not queued, and one at 11.2 s shows. Unscaled time keeps this independent of the
            // game's time scale.
            if (Time.unscaledTime - s_lastMessage < 1f) return;   // antirrebote
            s_lastMessage = Time.unscaledTime;

            // Any string argument that starts with '$' and has at least two characters is
            // localized in place, which changes the caller's array.
            if (args != null)
                for (var i = 0; i < args.Length; i++)
                    if (args[i] is string t && t.Length > 1 && t[0] == '$') args[i] = TalronorLocalization.Localize(t);

            p.Message(MessageHud.MessageType.Center, TalronorLocalization.Localize(token, args));
        }

        /// <summary>
        /// Never cleared, so each key logs at most once for the life of the process.
        /// </summary>
        private static readonly HashSet<string> s_loggedOnce = new HashSet<string>();
        internal static void LogOnce(string key, string message)
        {
            if (s_loggedOnce.Add(key)) Log.LogError(message);   // una vez por causa, no a 20 veces por segundo
        }

        // ─────────────────────────────────────────────────────────────────────────────

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        internal static class NetPatch
        {
            /// <summary>
            /// Compared with the current ZRoutedRpc.instance so that each new instance gets the RPC
            /// registered once.
            /// </summary>
            private static ZRoutedRpc s_registeredFor;   // registrar una vez POR ZRoutedRpc

            [HarmonyPostfix]
            private static void Postfix()
            {
                // Runs after Game.Start; with no ZRoutedRpc instance nothing is registered or
                // reset.
                var rpc = ZRoutedRpc.instance;
                if (rpc != null && rpc != s_registeredFor)
                {
                    // The type arguments string, int, int must match RowCap.RPC_RowsTrimmed's
                    // parameters.
                    rpc.Register<string, int, int>(RowCap.TrimmedRpc, RowCap.RPC_RowsTrimmed);
                    s_registeredFor = rpc;
                    // Slot state and reconciler memory are cleared only when a new RPC instance is
                    // seen, not on every Game.Start.
                    SlotState.Reset();
                    Reconciler.Forget();
                }
            }
        }

        /// <summary>
        /// Patched only on clients whose safety patches succeeded; commands are created again on
        /// every InitTerminal call.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        internal static class CommandsPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                RegisterCommands();
            }
        }

        private static void RegisterCommands()
        {
            // Prints the version, row counts, cap and flags, then one line per slot comparing what
            // is in the slot's cell with what is equipped.
            new Terminal.ConsoleCommand("talronor_slots_dump", "Estado de las ranuras de equipo (filas, altura, contenido, apariencias)",
                args =>
                {
                    var p = Player.m_localPlayer;
                    if (p == null) { args.Context.AddString("Sin jugador local."); return; }

                    var inv = p.m_inventory;
                    var rows = SlotState.VisibleRows(p);
                    args.Context.AddString($"talronor.slots {VERSION} | filas visibles={rows} (tope {RowCap.MaxRows(p)}, {RowsCap.Value}) | altura={inv.m_height} | config lista={IsConfigReady} | seguridad={s_safetyOk} | funciones={s_featuresOk}");

                    foreach (var d in SlotLayout.All)
                    {
                        // The slot cells depend on the number of visible rows, so the same slot
                        // moves when the row count changes.
                        var cell = SlotLayout.CellOf(d, rows);
                        var insideIt = inv.GetItemAt(cell.x, cell.y);
                        var equipped = d.Equipped(p);
                        // Hidden appears as "oculto"; otherwise the prefab, plus ":" and the
                        // variant when it is above 0, so prefab X with variant 2 shows "X:2".
                        // Without an entry it shows "-".
                        var look = TransmogRuntime.Get(p).TryGet(d.Id, out var a)
                            ? (a.Hidden ? "oculto" : a.Prefab + (a.Variant > 0 ? ":" + a.Variant : string.Empty))
                            : "-";
                        args.Context.AddString($"  {d.Id}{(SlotLayout.IsEnabled(d) ? string.Empty : " (desactivada)")} @{cell.x},{cell.y}: {insideIt?.m_shared.m_name ?? "-"} | puesto: {equipped?.m_shared.m_name ?? "-"} | apariencia: {look}"
                            + ((insideIt != null && insideIt != equipped) ? "  <-- en espera / incoherente" : string.Empty));
                    }

                    // Objetos atascados en celdas que ya no son de ranura (p. ej. tras bajar las filas)
                    int stuck = 0;
                    foreach (var it in inv.GetAllItems())
                    {
                        // Counts items in the row just past the visible rows (y == rows, so y == 4
                        // with 4 rows) whose cell maps to no slot.
                        if (it.m_gridPos.y == rows && SlotLayout.SlotAt(it.m_gridPos, rows) == null) stuck++;
                    }
                    args.Context.AddString($"Objetos atascados en celdas reservadas: {stuck}");
                });

            // Clears every saved appearance; prints nothing when there is no local player.
            new Terminal.ConsoleCommand("talronor_slots_transmog_reset", "Quita todas tus apariencias de transfiguración",
                args =>
                {
                    var p = Player.m_localPlayer;
                    if (p == null) return;
                    TransmogRuntime.ClearAll(p);
                    args.Context.AddString("Apariencias quitadas.");
                });
        }
    }
}
