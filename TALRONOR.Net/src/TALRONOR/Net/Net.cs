using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Reflection;

namespace TALRONOR.Net
{
    /// <summary>
    /// talronor.net: telemetría del plano de datos de ZDO.
    ///
    ///   ZDOMan.SendZDOs(peer, flush) se invoca por peer. En cada llamada rellena la cola de salida
    ///   del socket con ZDO y devuelve true si encoló algo.
    ///
    ///   Por eso medimos la cola en cada llamada: queueBefore = cola al entrar, queueAfter =
    ///   cola al salir. Si SendZDOs no encola nada, queueAfter == queueBefore.
    /// </summary>
    [BepInPlugin("talronor.net", "TELDEBEX Net", "0.1.2")]
    public sealed class NetPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log = null!;
        private Harmony? _harmony;

        public static ConfigEntry<bool> Enabled = null!;
        public static ConfigEntry<float> LogIntervalSeconds = null!;
        public static ConfigEntry<bool> LogToCsv = null!;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("1. Telemetría (servidor)", "Enabled", true,
                "Medir el planificador de envío de ZDO por peer (sin cambiar nada).");
            LogIntervalSeconds = Config.Bind("1. Telemetría (servidor)", "LogIntervalSeconds", 60f,
                new ConfigDescription("Cada cuántos segundos volcar un resumen al log (0 = solo con el comando talronor_net).",
                    new AcceptableValueRange<float>(0f, 3600f)));
            LogToCsv = Config.Bind("1. Telemetría (servidor)", "LogToCsv", true,
                "Además del log, añadir filas a BepInEx/config/talronor.net/telemetria.csv.");

            Log.LogInfo($"talronor.net 0.1.2 (telemetría) | Valheim {GameConstants.GameVersionString} | red {GameConstants.NetworkVersion} | headless={Core.Runtime.Headless.IsHeadless}");
            _harmony = new Harmony("talronor.net");
            PatchUtil.PatchAllSafely(Log, _harmony, System.Reflection.Assembly.GetExecutingAssembly());
            if (PatchUtil.IsDegraded)
            {
                Log.LogWarning("talronor.net: algún parche de telemetría no se aplicó; las métricas pueden estar incompletas.");
            }
        }

        private void Update()
        {
            Telemetry.Tick();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Estado de medición del envío de ZDO hacia un peer concreto (el servidor tiene uno por cliente).
    /// </summary>
    public sealed class PeerStats
    {
        public string Name = "?";
        public long Uid;

        // --- ventana actual (se reinicia en cada informe) ---
        public int Calls;
        public int Sent;
        public int BlockedFull;
        public int BlockedBudget;
        public long BytesQueued;
        public int QueueMax;
        public double QueueAvg;
        /// <summary>Frecuencia de los ENVÍOS efectivos (llamadas en las que SendZDOs devolvió true).</summary>
        public double CycleHz;
        public double WindowStart;
        public int Ping = -1;

        public double LastSendTime = -1;
        private bool _haveCycle;
        private bool _haveAvg;

        /// <summary>
        /// Called once per SendZDOs when the prefix read the queue; queueBefore and queueAfter are
        /// send-queue sizes as the socket reports them, and now is Time.timeAsDouble.
        /// </summary>
        public void RecordCall(int queueBefore, int queueAfter, bool sent, double now)
        {
            Calls++;
            // Bloqueo según la cola al entrar: por encima de la ventana o sin el presupuesto mínimo libre.
            if (queueBefore > Window) BlockedFull++;
            else if (Window - queueBefore < MinBudget) BlockedBudget++;

            if (queueBefore > QueueMax) QueueMax = queueBefore;
            // The first call seeds the average with its own sample; afterwards it is an
            // exponential mean with alpha 0.05, so a jump from 0 to 2000 moves it to 100.
            QueueAvg = _haveAvg ? QueueAvg + (queueBefore - QueueAvg) * 0.05 : queueBefore;
            _haveAvg = true;

            // Blocking and queue size are counted for every call, but bytes and the send rate only
            // for calls that queued something.
            if (!sent) return;

            Sent++;
            int encoded = queueAfter - queueBefore;
            // A negative difference means the socket drained between reads, so it is ignored
            // instead of subtracting throughput.
            if (encoded > 0) BytesQueued += encoded;

            // The first send only sets LastSendTime; two sends in the same instant are skipped,
            // which avoids dividing by zero.
            if (LastSendTime >= 0 && now > LastSendTime)
            {
                double hz = 1.0 / (now - LastSendTime);
                // The first interval sets CycleHz directly; after that the mean uses alpha 0.2.
                // For example, 10 Hz followed by a 0.2 s gap (5 Hz) gives 9 Hz.
                CycleHz = _haveCycle ? CycleHz + (hz - CycleHz) * 0.2 : hz;
                _haveCycle = true;
            }
            LastSendTime = now;
        }

        /// <summary>
        /// This gives 0 on an empty window instead of dividing by zero.
        /// </summary>
        public double BlockedPercent => Calls == 0 ? 0 : 100.0 * (BlockedFull + BlockedBudget) / Calls;

        public double KilobytesPerSecond(double now)
        {
            double window = now - WindowStart;
            // This gives 0 when no time has passed, for example at creation or right after a reset
            // in the same frame.
            return window <= 0 ? 0 : BytesQueued / 1024.0 / window;
        }

        /// <summary>
        /// QueueAvg, CycleHz, LastSendTime and Ping carry across windows; only the counters and the
        /// window start are reset.
        /// </summary>
        public void ResetWindow(double now)
        {
            Calls = 0; Sent = 0; BlockedFull = 0; BlockedBudget = 0;
            BytesQueued = 0; QueueMax = 0;
            WindowStart = now;
        }

        /// <summary>Cola a partir de la cual la llamada cuenta como bloqueada (10 KB).</summary>
        public const int Window = 10 * 1024;
        /// <summary>Espacio libre mínimo bajo la ventana; por debajo la llamada cuenta como bloqueada por presupuesto (2 KB).</summary>
        public const int MinBudget = 2 * 1024;

        /// <summary>Línea de informe para el log (legible; el CSV lleva separador ';' y decimal invariante).</summary>
        public string Line(double now)
        {
            var c = CultureInfo.InvariantCulture;
            // Invariant culture is used so a decimal comma in the server locale cannot mix with
            // the log separators.
            return $"{Name} ({Uid}): ciclo={CycleHz.ToString("0.0", c)} Hz | turnos={Calls} envíos={Sent} | " +
                   $"bloqueado={BlockedPercent.ToString("0", c)}% (ventana {BlockedFull}, presupuesto {BlockedBudget}) | " +
                   $"cola media/máx={(QueueAvg / 1024).ToString("0.0", c)}/{(QueueMax / 1024.0).ToString("0.0", c)} KB | " +
                   $"salida≈{KilobytesPerSecond(now).ToString("0.0", c)} KB/s" + (Ping >= 0 ? $" | ping={Ping} ms" : string.Empty);
        }

        /// <summary>Columnas del CSV, en el mismo orden que <see cref="Csv"/>.</summary>
        public const string CsvHeader = "hora;peer;uid;cicloHz;turnos;envios;bloqueadoPct;colaMedia;colaMax;kbps;ping;zdosEnviadosPorSeg;fpsServidor";

        /// <summary>Fila CSV para volcado offline (separador ';' y decimal invariante).</summary>
        public string Csv(string timestamp, double now, int zdosSentPerSec, double serverFps)
        {
            var c = CultureInfo.InvariantCulture;
            // A ';' in the player name is swapped for ',' so it does not shift the CSV columns;
            // the field order must match CsvHeader.
            return string.Join(";", new[]
            {
                timestamp, Name.Replace(';', ','), Uid.ToString(c),
                CycleHz.ToString("0.00", c), Calls.ToString(c), Sent.ToString(c), BlockedPercent.ToString("0.0", c),
                QueueAvg.ToString("0", c), QueueMax.ToString(c), KilobytesPerSecond(now).ToString("0.00", c),
                Ping.ToString(c), zdosSentPerSec.ToString(c), serverFps.ToString("0.0", c),
            });
        }

        /// <summary>
        /// Ciclo teórico por peer: 1 / (peers / fpsServidor + 0.05). Devuelve 0 sin peers o sin fps.
        /// </summary>
        public static double TheoreticalCycleHz(int peers, double serverFps)
        {
            if (peers <= 0 || serverFps <= 0) return 0;
            // For example, 10 peers at 50 fps gives a period of 0.2 + 0.05 = 0.25 s, which is 4 Hz
            // per peer.
            double period = peers / serverFps + 0.05;
            return 1.0 / period;
        }
    }

    /// <summary>
    /// Recogida y volcado. Los parches delegan aquí para no mezclar medición y decisión.
    /// </summary>
    internal static class Telemetry
    {
        private static readonly Dictionary<long, PeerStats> s_peers = new Dictionary<long, PeerStats>();
        private static double s_fps;
        private static float s_nextLog;
        private static string? s_csvPath;

        /// <summary>
        /// Stats are recorded only on the server with a live session; clients never fill s_peers.
        /// </summary>
        public static bool Active =>
            NetPlugin.Enabled.Value && ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

        /// <summary>
        /// This creates the entry on first sight, keyed by uid. The name is refreshed on each call
        /// because it may arrive after the connection.
        /// </summary>
        public static PeerStats? For(ZNetPeer? peer)
        {
            if (peer == null) return null;
            if (!s_peers.TryGetValue(peer.m_uid, out var stats))
            {
                stats = new PeerStats { Uid = peer.m_uid, WindowStart = Time.timeAsDouble };
                s_peers[peer.m_uid] = stats;
            }
            if (!string.IsNullOrEmpty(peer.m_playerName)) stats.Name = peer.m_playerName;
            return stats;
        }

        public static void Tick()
        {
            if (!Active) return;
            float dt = Time.deltaTime;
            if (dt > 0) // Media exponencial de los fps, alpha bajo para no saltar.
            {
                double sample = 1.0 / dt;
                // The first sample seeds the mean; after that alpha is 0.05.
                s_fps = s_fps <= 0 ? sample : s_fps + (sample - s_fps) * 0.05;
            }

            float interval = NetPlugin.LogIntervalSeconds.Value;
            // Setting interval to 0 turns off the automatic report; s_nextLog starts at 0, so the
            // first active frame reports at once.
            if (interval > 0 && Time.time >= s_nextLog)
            {
                s_nextLog = Time.time + interval;
                Snapshot(reset: true);
            }
        }

        /// <summary>Informe de todos los peers. Si reset, vacía las ventanas y escribe el CSV.</summary>
        public static List<string> Snapshot(bool reset)
        {
            var lines = new List<string>();
            if (ZDOMan.instance == null || ZNet.instance == null)
            {
                lines.Add("talronor.net: sin sesión.");
                return lines;
            }

            double now = Time.timeAsDouble;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            // This figure is global for the session, so the same value goes into every peer's CSV
            // row.
            int zdosSent = ZDOMan.instance.GetSentZDOs();
            lines.Add($"talronor.net: peers={peers.Count} | ZDO={ZDOMan.instance.NrOfObjects()} | " +
                      $"ZDO enviadas/s={zdosSent} recibidas/s={ZDOMan.instance.GetRecvZDOs()} | " +
                      $"fps servidor≈{s_fps.ToString("0")} | ciclo teórico por peer≈{PeerStats.TheoreticalCycleHz(peers.Count, s_fps).ToString("0.0")} Hz");

            var seen = new HashSet<long>();
            System.Text.StringBuilder? csv = null;
            // The timestamp is in local time and is shared by every row of one report.
            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            foreach (ZNetPeer? peer in peers)
            {
                if (peer == null) continue;
                seen.Add(peer.m_uid);
                // For is never null here because peer is not null.
                PeerStats stats = For(peer)!;
                stats.Ping = SafePing(peer);
                lines.Add("  " + stats.Line(now));
                if (reset && NetPlugin.LogToCsv.Value)
                {
                    (csv ??= new System.Text.StringBuilder()).AppendLine(stats.Csv(ts, now, zdosSent, s_fps));
                }
                // The window is reset after the line and the CSV row are built, so both see the
                // same values.
                if (reset) stats.ResetWindow(now);
            }

            // Entries are removed after the loop because a Dictionary cannot be changed while it
            // is being enumerated.
            var gone = new List<long>();
            foreach (long uid in s_peers.Keys)
            {
                if (!seen.Contains(uid)) gone.Add(uid);
            }
            foreach (long uid in gone) s_peers.Remove(uid);

            // Only automatic reports are logged and written to the CSV; the console command just
            // returns the lines.
            if (reset)
            {
                foreach (string line in lines) NetPlugin.Log.LogInfo(line);
                if (csv != null) WriteCsv(csv.ToString());
            }
            return lines;
        }

        /// <summary>
        /// Returns -1 when there is no socket or the query fails; Line and Csv treat -1 as no ping.
        /// </summary>
        private static int SafePing(ZNetPeer? peer)
        {
            try
            {
                if (peer?.m_socket == null) return -1;
                peer.m_socket.GetConnectionQuality(out _, out _, out int ping, out _, out _);
                return ping;
            }
            catch (Exception) { return -1; }
        }

        private static void WriteCsv(string rows)
        {
            try
            {
                // The path and the header are resolved only on the first write. The header is only
                // written if the file does not exist yet, so rows keep appending across restarts.
                if (s_csvPath == null)
                {
                    string dir = Path.Combine(Paths.ConfigPath, "talronor.net");
                    Directory.CreateDirectory(dir);
                    s_csvPath = Path.Combine(dir, "telemetria.csv");
                    if (!File.Exists(s_csvPath)) File.WriteAllText(s_csvPath, PeerStats.CsvHeader + Environment.NewLine, new UTF8Encoding(false));
                }
                // UTF-8 without a BOM, so that spreadsheets do not see a stray character in the
                // first column.
                File.AppendAllText(s_csvPath, rows, new UTF8Encoding(false));
            }
            catch (Exception ex) { NetPlugin.Log.LogWarning($"talronor.net: no se pudo escribir el CSV: {ex.Message}"); }
        }

        /// <summary>
        /// Reparto de los ZDO que tiene el servidor en memoria por dueño, ordenado de más a menos.
        /// Es O(ZDO) y se ejecuta solo a petición, nunca por frame.
        /// </summary>
        public static List<string> Owners()
        {
            var lines = new List<string>();
            if (ZDOMan.instance == null || ZNet.instance == null)
            {
                lines.Add("talronor.net: sin sesión.");
                return lines;
            }

            var byOwner = new Dictionary<long, int>();
            int total = 0;
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                total++;
                long owner = zdo.GetOwner();
                byOwner.TryGetValue(owner, out int n);
                byOwner[owner] = n + 1;
            }

            var names = new Dictionary<long, string>();
            foreach (ZNetPeer? peer in ZNet.instance.GetPeers())
            {
                if (peer != null) names[peer.m_uid] = peer.m_playerName;
            }

            var sorted = new List<KeyValuePair<long, int>>(byOwner);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            lines.Add($"talronor.net: {total} ZDO en memoria; por dueño:");
            foreach (var pair in sorted)
            {
                // Owner 0 is shown as no owner, and the server's own session ID as "servidor"; a
                // uid with no connected peer is shown by its number.
                string label = pair.Key == 0 ? "sin dueño"
                    : pair.Key == ZDOMan.GetSessionID() ? "servidor"
                    : names.ContainsKey(pair.Key) ? names[pair.Key] : $"peer {pair.Key}";
                // Math.Max avoids dividing by zero when there are no ZDOs.
                lines.Add($"  {label}: {pair.Value} ({(100.0 * pair.Value / Math.Max(1, total)).ToString("0.0")}%)");
            }
            return lines;
        }

        public static void Reset()
        {
            s_peers.Clear();
            s_fps = 0;
        }
    }

    internal static class NetPatches
    {
        /// <summary>
        /// Captura la cola de salida del socket antes y después de que el motor encole.
        /// Si la lectura falla, esa llamada no se mide.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs), new[] { typeof(ZDOMan.ZDOPeer), typeof(bool) })]
        private static class SendZdosPatch
        {
            [HarmonyPrefix]
            private static void Prefix(ZDOMan.ZDOPeer peer, out int __state)
            {
                // -1 tells the postfix not to measure: telemetry is inactive, there is no socket,
                // or the read failed.
                __state = -1;
                try
                {
                    if (Telemetry.Active && peer != null && peer.m_peer != null && peer.m_peer.m_socket != null)
                    {
                        __state = peer.m_peer.m_socket.GetSendQueueSize();
                    }
                }
                catch (Exception) { __state = -1; } // El motor ya funciona sin nosotros, no se bloquea.
            }

            [HarmonyPostfix]
            private static void Postfix(ZDOMan.ZDOPeer peer, bool __result, int __state)
            {
                if (__state < 0 || peer == null || peer.m_peer == null) return;
                try
                {
                    // When nothing was queued, the queue is not read again and is taken as
                    // unchanged, so the recorded difference is 0.
                    int queueAfter = (__result && peer.m_peer.m_socket != null) ? peer.m_peer.m_socket.GetSendQueueSize() : __state;
                    PeerStats? stats = Telemetry.For(peer.m_peer);
                    stats?.RecordCall(__state, queueAfter, __result, Time.timeAsDouble);
                }
                catch (Exception) { /* No medimos sobre un estado que no entendemos. */ }
            }
        }

        /// <summary>
        /// Parche para limpiar el estado de telemetría cuando se destruye la instancia de ZNet (por ejemplo, al salir al menú).
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static class ZNetDestroyPatch
        {
            /// <summary>
            /// This clears the peers and the fps mean so a new session does not carry stats from
            /// the previous one.
            /// </summary>
            [HarmonyPostfix] private static void Postfix() => Telemetry.Reset();
        }

        /// <summary>Comando de consola del mod: talronor_net [owners|reset].</summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class TerminalInitPatch
        {
            /// <summary>
            /// InitTerminal can run more than once; the flag keeps the command from being
            /// registered twice.
            /// </summary>
            private static bool s_registered;

            [HarmonyPostfix]
            private static void Postfix()
            {
                if (s_registered) return;
                s_registered = true;
                new Terminal.ConsoleCommand("talronor_net", "Telemetría de red del servidor: talronor_net [owners|reset]", args =>
                {
                    if (ZNet.instance == null || !ZNet.instance.IsServer())
                    {
                        args.Context.AddString("talronor_net: solo tiene datos en el servidor (o anfitrión).");
                        return;
                    }
                    // Args[0] is the command itself, so the subcommand is in Args[1]. Anything
                    // unknown or missing shows the report without a reset.
                    string sub = args.Length > 1 ? args.Args[1].ToLowerInvariant() : string.Empty;
                    if (sub == "owners")
                    {
                        foreach (string line in Telemetry.Owners()) args.Context.AddString(line);
                    }
                    else if (sub == "reset")
                    {
                        Telemetry.Reset();
                        args.Context.AddString("talronor_net: contadores reiniciados.");
                    }
                    else
                    {
                        // reset false: the console report neither resets the windows nor writes
                        // the CSV.
                        foreach (string line in Telemetry.Snapshot(reset: false)) args.Context.AddString(line);
                    }
                });
            }
        }
    }
}
