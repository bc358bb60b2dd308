/*
 * Server side of the obituaries, plus a per-key rate limiter. A death report comes in through
 * RPC_Died, which checks that this peer is the server and the feature is on. It then reads the
 * report, takes the victim's name from the sending peer and rate-limits by sender ID. Last, it
 * composes the text from the shared template book and broadcasts it. The book and its path are
 * static state set by Load. A FileSystemWatcher marks the file dirty from its own thread, and
 * Tick, which must be called repeatedly, does the reload on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using UnityEngine;
using TALRONOR.Stats.Deaths;

namespace TALRONOR.Stats.Obituaries
{
    /// <summary>
    /// Remembers the time of the last accepted call for each key and refuses a key again until
    /// MinIntervalSeconds have passed; the map is kept to at most MaxKeys entries.
    /// </summary>
    public sealed class RateLimiter
    {
        /// <summary>
        /// Key to the `now` value of its last accepted call, in whatever unit the caller passes
        /// (seconds here).
        /// </summary>
        private readonly Dictionary<long, double> _last = new Dictionary<long, double>();

        public RateLimiter(double minIntervalSeconds, int maxKeys = 512)
        {
            MinIntervalSeconds = minIntervalSeconds;
            // Clamped to at least 1 so the eviction loop in Prune always has a size it can reach.
            MaxKeys = maxKeys < 1 ? 1 : maxKeys;
        }

        public double MinIntervalSeconds { get; set; }
        public int MaxKeys { get; }
        public int Count { get { return _last.Count; } }

        /// <summary>
        /// Refuses only when a previous time exists, is not in the future and is closer than the
        /// interval. With an interval of 10 and a previous time of 100: now 105 is refused, and now
        /// 110 is accepted and stores 110. A refused call stores nothing, so the window runs from
        /// the last accepted call. A `now` earlier than the stored time is accepted, which copes
        /// with a clock that went back.
        /// </summary>
        public bool TryAcquire(long key, double now)
        {
            double previous;
            if (_last.TryGetValue(key, out previous) && now >= previous && now - previous < MinIntervalSeconds)
                return false;

            _last[key] = now;
            // Pruning runs only when an insert pushes the count past the cap.
            if (_last.Count > MaxKeys) Prune(now);
            return true;
        }

        public void Clear() { _last.Clear(); }

        private void Prune(double now)
        {
            // First drops entries that would be accepted anyway (interval already over, or time in
            // the future), so forgetting them changes no answer. The keys are copied to a list
            // first because the dictionary can't be changed while it is being enumerated.
            foreach (long key in System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(_last, kv => now - kv.Value >= MinIntervalSeconds || now < kv.Value),
                    kv => kv.Key)))
                _last.Remove(key);

            // If it is still too big, it evicts the oldest times one at a time, sorting on each
            // pass. An evicted key counts as new on its next call.
            while (_last.Count > MaxKeys)
            {
                long oldest = System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(_last, kv => kv.Value)).Key;
                _last.Remove(oldest);
            }
        }
    }

    /// <summary>
    /// Lado servidor: carga las plantillas, recibe el informe de muerte de cada cliente,
    /// redacta la esquela y se la manda a todos (ellos deciden dónde se ve). En quien no
    /// sea el servidor, el informe se ignora.
    /// </summary>
    internal static class ObituaryServer
    {
        /// <summary>
        /// Used when the configured name is empty, and as the fallback when the configured path
        /// can't be resolved.
        /// </summary>
        public const string DefaultFileName = "talronor.stats.obituaries.txt";

        // Tope de avisos al log: los primeros bastan, y el resumen de la recarga dice cuántos hay.
        private const int MaxLoggedWarnings = 40;

        // Un informe por jugador cada tantos segundos.
        private static readonly RateLimiter s_limiter = new RateLimiter(10.0);
        /// <summary>
        /// One generator shared by real obituaries and previews.
        /// </summary>
        private static readonly System.Random s_rng = new System.Random();

        /// <summary>
        /// Null until the first Load; after that it never goes back to null, because failed reads
        /// keep the previous book or fall back to the defaults.
        /// </summary>
        private static TemplateBook s_book;
        private static string s_path;

        private static string s_watchedPath;
        private static FileSystemWatcher s_watcher;
        /// <summary>
        /// 0/1 flag written with Interlocked and read with Volatile because the watcher sets it
        /// from another thread; s_dirtySince is the time of the latest file event, used for the
        /// debounce.
        /// </summary>
        private static int s_dirty;
        private static DateTime s_dirtySince;

        public static bool Loaded { get { return s_book != null; } }
        public static int TemplateCount { get { return s_book != null ? s_book.Count : 0; } }
        /// <summary>
        /// Before anything has loaded, reports the path the config would resolve to.
        /// </summary>
        public static string PathInUse { get { return s_path ?? ResolvePath(); } }

        /// <summary>Ruta absoluta; una relativa cuelga de la carpeta de configuración.</summary>
        public static string ResolvePath()
        {
            // The config entry may not be bound yet, so null is allowed and means the default
            // name.
            string name = StatsPlugin.TemplatesFile != null ? StatsPlugin.TemplatesFile.Value : null;
            if (string.IsNullOrWhiteSpace(name)) name = DefaultFileName;
            try
            {
                // GetFullPath normalises the path and throws on invalid names; any exception falls
                // back to the default file in the config folder.
                string absolute = Path.IsPathRooted(name) ? name : Path.Combine(Paths.ConfigPath, name);
                return Path.GetFullPath(absolute);
            }
            catch (Exception)
            {
                return Path.Combine(Paths.ConfigPath, DefaultFileName);
            }
        }

        /// <summary>
        /// Carga perezosa: la primera vez que hace falta, y arranca el vigilante del fichero.
        /// </summary>
        public static void EnsureLoaded()
        {
            // Loads only once, but the watcher call runs every time; it returns early when it
            // already watches this path.
            if (s_book == null) Load();
            StartWatcher();
        }

        /// <summary>Recarga el fichero y devuelve un resumen para mostrarlo.</summary>
        public static string Reload()
        {
            // Always rereads, even if already loaded. Load may change s_path (a new name in the
            // config), so the watcher is pointed at it again.
            Load();
            StartWatcher();
            return "talronor.stats: " + TemplateCount.ToString() + " plantillas (" + (s_book != null ? s_book.CauseCount : 0).ToString() + " causas) desde " + s_path
                + (s_book != null && s_book.Warnings.Count > 0 ? " · " + s_book.Warnings.Count.ToString() + " avisos (ver LogOutput.log)" : string.Empty);
        }

        /// <summary>
        /// El vigilante avisa desde otro hilo: allí solo se marca, y la recarga se hace
        /// aquí, en el hilo principal.
        /// </summary>
        public static void Tick()
        {
            // Waits until 500 ms after the latest event. Saves at 0 ms and 300 ms move
            // s_dirtySince to 300, so the reload happens at 800 ms or later. The flag is cleared
            // before Load, so an event during the load sets it again and causes one more reload.
            if (Volatile.Read(ref s_dirty) == 0) return;
            if ((DateTime.UtcNow - s_dirtySince).TotalMilliseconds < 500d) return; // varios guardados seguidos = una sola recarga
            Interlocked.Exchange(ref s_dirty, 0);

            StatsPlugin.Log.LogInfo("talronor.stats: el archivo de esquelas cambió; recargando.");
            Load();
        }

        /// <summary>
        /// Al irse del mundo: olvida el límite de frecuencia de los informes.
        /// </summary>
        public static void ResetSession()
        {
            // Only the per-player report timing is forgotten; templates and watcher stay as they
            // are.
            s_limiter.Clear();
        }

        /// <summary>
        /// Apaga y libera el vigilante del fichero.
        /// </summary>
        public static void Shutdown()
        {
            if (s_watcher != null)
            {
                try
                {
                    // Events are switched off before disposing. Errors are ignored and the fields
                    // are cleared anyway, so StartWatcher will build a fresh watcher.
                    s_watcher.EnableRaisingEvents = false;
                    s_watcher.Dispose();
                }
                catch (Exception) { }
                s_watcher = null;
                s_watchedPath = null;
            }
        }

        /// <summary>
        /// Creates the file with the default text when it is missing, parses it, logs at most
        /// MaxLoggedWarnings warnings and uses the defaults when no template is valid. s_book and
        /// s_path change only on success or on a failed first load.
        /// </summary>
        private static void Load()
        {
            string path = ResolvePath();
            try
            {
                if (!File.Exists(path))
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // The folder is created first because WriteAllText does not create missing
                    // folders; UTF8Encoding(false) writes no byte-order mark.
                    File.WriteAllText(path, TemplateBook.DefaultText, new UTF8Encoding(false));
                    StatsPlugin.Log.LogInfo("talronor.stats: creado " + path + " con las esquelas por defecto.");
                }

                TemplateBook book = TemplateBook.Parse(File.ReadAllText(path, Encoding.UTF8));

                for (int i = 0; i < book.Warnings.Count && i < MaxLoggedWarnings; i++)
                    StatsPlugin.Log.LogWarning("talronor.stats: " + Path.GetFileName(path) + ", " + book.Warnings[i]);
                // A file that parses to zero templates still leaves a usable book.
                if (book.Count == 0)
                {
                    StatsPlugin.Log.LogWarning("talronor.stats: " + path + " no tiene ninguna plantilla válida: se usan las de por defecto.");
                    book = TemplateBook.Defaults();
                }

                s_book = book;
                s_path = path;
                StatsPlugin.Log.LogInfo("talronor.stats: esquelas cargadas: " + book.Count.ToString() + " plantillas, " + book.CauseCount.ToString() + " causas (" + path + ").");
            }
            catch (Exception e)
            {
                StatsPlugin.Log.LogError("talronor.stats: no se pudo leer " + path + ": " + e.Message
                    + (s_book != null ? " (se conservan las anteriores)" : " (se usan las de por defecto)"));
                // Even a failing first read leaves Loaded true, so later calls don't retry Load
                // until Reload or Tick.
                if (s_book == null) { s_book = TemplateBook.Defaults(); s_path = path; }
            }
        }

        // Solo si el fichero en uso no es el que ya se vigila.
        private static void StartWatcher()
        {
            // Compared case-insensitively; a different path disposes the old watcher before
            // creating the new one.
            string path = s_path;
            if (string.IsNullOrEmpty(path) || string.Equals(path, s_watchedPath, StringComparison.OrdinalIgnoreCase)) return;
            Shutdown();

            try
            {
                string dir = Path.GetDirectoryName(path);
                // With no folder there is no watcher and s_watchedPath stays null, so the next
                // EnsureLoaded tries again.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                // Filtered to the exact file name; the notify filters also catch renames and
                // creations, so a save done by writing another file and renaming it over this one
                // is still seen.
                s_watcher = new FileSystemWatcher(dir, Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };
                s_watcher.Changed += MarkDirty;
                s_watcher.Created += MarkDirty;
                s_watcher.Deleted += MarkDirty;
                // Renamed uses its own handler type, so it is wrapped to forward to the same
                // MarkDirty.
                s_watcher.Renamed += delegate(object s, RenamedEventArgs e) { MarkDirty(s, e); };
                s_watchedPath = path;
            }
            catch (Exception e)
            {
                StatsPlugin.Log.LogWarning("talronor.stats: sin recarga automática de las esquelas (usa talronor_stats_reload): " + e.Message);
            }
        }

        // Hilo del gestor de archivos: nada de estado de Valheim, solo la marca.
        private static void MarkDirty(object sender, FileSystemEventArgs e)
        {
            // The time is stored before the flag so Tick measures the 500 ms from this event.
            s_dirtySince = DateTime.UtcNow;
            Interlocked.Exchange(ref s_dirty, 1);
        }

        /// <remarks>Informe de muerte de un cliente: el servidor redacta la esquela y la manda
        /// a todos, como mucho una por jugador en el intervalo configurado.</remarks>
        public static void RPC_Died(long sender, ZPackage pkg)
        {
            try
            {
                // Todos los peers reciben la RPC; solo el que arbitra (servidor local o
                // dedicado) compone y distribuye la esquela.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // A server with obituaries switched off drops reports before reading them.
                if (!StatsPlugin.ObituariesEnabled.Value) return;

                // A null from Read means the package could not be parsed; the report is logged and
                // dropped.
                DeathReport report = StatsNet.Read(pkg);
                if (report == null)
                {
                    StatsPlugin.Log.LogWarning("talronor.stats: informe de muerte mal formado de " + sender + " (ignorado).");
                    return;
                }
                // The victim comes from the sending peer, not from the report. Null means the
                // sender is not a ready peer, or it is a dedicated server's own session.
                string victim = VictimName(sender);
                if (victim == null)
                {
                    StatsPlugin.Log.LogWarning("talronor.stats: informe de muerte de un peer desconocido (" + sender + "): ignorado.");
                    return;
                }

                // The cooldown is reread from the config on every report, so a change applies
                // without a restart; 10 is used when the entry is not bound.
                s_limiter.MinIntervalSeconds = StatsPlugin.ReportCooldownSeconds != null ? StatsPlugin.ReportCooldownSeconds.Value : 10.0f;
                // Checked only after the report and sender are valid, so rejected reports don't
                // use up the player's slot.
                if (!s_limiter.TryAcquire(sender, Time.realtimeSinceStartup))
                {
                    StatsPlugin.Log.LogInfo("talronor.stats: informe de muerte repetido de " + victim + " (ignorado por límite de frecuencia).");
                    return;
                }

                // Templates load lazily on the first death that gets this far.
                EnsureLoaded();

                string obituary = ObituaryComposer.Compose(s_book, report, victim, s_rng);
                // The log uses the sanitised HitType, the same one CauseMap sees inside Compose.
                StatsPlugin.Log.LogInfo("talronor.stats: esquela [" + report.Sanitized().HitType + "] " + obituary);
                StatsNet.Broadcast(obituary);
            }
            catch (Exception e)
            {
                StatsPlugin.Log.LogError("talronor.stats: error al procesar una muerte: " + e);
            }
        }

        private static string VictimName(long sender)
        {
            string raw;

            // El informe viene del propio host: su jugador es el de este juego.
            if (sender == ZDOMan.GetSessionID())
            {
                // A dedicated server has no local player, so a report from its own session ID has
                // no victim.
                if (ZNet.instance.IsDedicated()) return null;
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                raw = profile != null ? profile.GetName() : null;
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || !peer.IsReady()) return null;

                // Uses the peer's announced name, and the name stored on its character ZDO when
                // that is empty.
                raw = peer.m_playerName;
                if (string.IsNullOrEmpty(raw) && !peer.m_characterID.IsNone() && ZDOMan.instance != null)
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    raw = zdo != null ? zdo.GetString(ZDOVars.s_playerName) : null;
                }
            }

            string clean = TextSanitizer.FreeText(raw, TextSanitizer.MaxNameLength);
            // A name that sanitises to nothing becomes UnknownVictim, so null is returned only for
            // rejected senders.
            return clean.Length > 0 ? clean : ObituaryFormatter.UnknownVictim;
        }

        /// <summary>
        /// Redacta una esquela de muestra para la causa dada y, opcionalmente, el jugador,
        /// sin matar a nadie.
        /// </summary>
        public static string Preview(string cause, string victim)
        {
            // Composes through the same path as a real death, with the same template book and
            // random picks.
            EnsureLoaded();
            DeathReport sample = SampleFor(cause);
            return ObituaryComposer.Compose(s_book, sample, victim, s_rng);
        }

        // Informe bien formado de cada causa para la muestra: así sale la sección que le
        // toca (p. ej. "veneno_por"); una causa desconocida da un informe "Undefined".
        private static DeathReport SampleFor(string cause)
        {
            // Each sample sets the fields CauseMap.Chain reads to reach that section. "estrellas"
            // has Level 3, so Level > 1 gives ["estrellas","enemigo","desconocido"].
            // "caida_empujado" has Pushed plus an attacker, so it gives
            // ["caida_empujado","caida","desconocido"]. The default "Undefined" maps to no causes,
            // leaving only "desconocido".
            switch (cause)
            {
                case "enemigo": return new DeathReport { HitType = "EnemyHit", Attacker = "$enemy_greydwarf", Level = 1 };
                case "estrellas": return new DeathReport { HitType = "EnemyHit", Attacker = "$enemy_troll", Level = 3 };
                case "jefe": return new DeathReport { HitType = "EnemyHit", Attacker = "$enemy_gdking", Level = 1, Flags = DeathFlags.Boss };
                case "mascota": return new DeathReport { HitType = "EnemyHit", Attacker = "$enemy_wolf", Level = 1, Flags = DeathFlags.Tamed, KillerName = "Firulais" };
                case "misterio": return new DeathReport { HitType = "EnemyHit" };
                case "jugador": return new DeathReport { HitType = "PlayerHit", Flags = DeathFlags.Player, KillerName = "Bjorn" };
                case "uno_mismo": return new DeathReport { HitType = "Self" };
                case "caida": return new DeathReport { HitType = "Fall", Flags = DeathFlags.Environment };
                case "caida_empujado": return new DeathReport { HitType = "Fall", Attacker = "$enemy_troll", Level = 1, Flags = DeathFlags.Pushed };
                case "ahogado": return new DeathReport { HitType = "Drowning" };
                case "quemado": return new DeathReport { HitType = "Burning", Flags = DeathFlags.Environment };
                case "quemado_por": return new DeathReport { HitType = "Burning", Attacker = "$enemy_surtling", Level = 1, Flags = DeathFlags.Dot };
                case "lava": return new DeathReport { HitType = "AshlandsLava" };
                case "brasas": return new DeathReport { HitType = "CinderFire" };
                case "congelado": return new DeathReport { HitType = "Freezing" };
                case "veneno": return new DeathReport { HitType = "Poisoned", Flags = DeathFlags.Environment };
                case "veneno_por": return new DeathReport { HitType = "Poisoned", Attacker = "$enemy_blob", Level = 1, Flags = DeathFlags.Dot };
                case "humo": return new DeathReport { HitType = "Smoke" };
                case "agua": return new DeathReport { HitType = "Water" };
                case "fin_del_mundo": return new DeathReport { HitType = "EdgeOfWorld" };
                case "impacto": return new DeathReport { HitType = "Impact" };
                case "carro": return new DeathReport { HitType = "Cart" };
                case "arbol": return new DeathReport { HitType = "Tree", TreeVariant = "TreeBirch" };
                case "estructura": return new DeathReport { HitType = "Structural" };
                case "torreta": return new DeathReport { HitType = "Turret" };
                case "barco": return new DeathReport { HitType = "Boat" };
                case "estalactita": return new DeathReport { HitType = "Stalagtite" };
                case "catapulta": return new DeathReport { HitType = "Catapult" };
                case "mar_cenizas": return new DeathReport { HitType = "AshlandsOcean" };
                case "incinerador": return new DeathReport { HitType = "Incinerator" };
                case "puente_levadizo": return new DeathReport { HitType = "DrawBridge" };
                default: return new DeathReport { HitType = "Undefined" };
            }
        }

        /// <summary>Manda a todos un texto ya redactado (p. ej. una vista previa).</summary>
        public static void BroadcastPreview(string text)
        {
            // Sends the text as given: no composing, no rate limit and no server check here.
            StatsNet.Broadcast(text);
        }


    }
}
