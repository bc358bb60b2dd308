/*
 * Owns the admission policy file in the BepInEx config folder. On first use it creates the file
 * from the loaded plugins if missing, parses it into Current, and self-checks the policy against
 * this process's own plugins. A file watcher only raises a dirty flag from its own thread. Tick,
 * called repeatedly, reloads once the file has been quiet for 500 ms. A failed read or parse keeps
 * the previous Current and records the message in LastError. Without Init, nothing is logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;

namespace TALRONOR.Guard.Admission
{
    // Política: config/talronor.guard.policy.cfg, recargada a caliente con vigilancia de cambios y un
    // autodiagnóstico que la compara contra los plugins que este proceso tiene cargados.
    public static class PolicyManager
    {
        public const string FileName = "talronor.guard.policy.cfg";

        static ManualLogSource s_log;
        static FileSystemWatcher s_watcher;
        /// <summary>
        /// Set to 1 by watcher events and cleared by Tick; it is an int so Interlocked can update
        /// it across threads.
        /// </summary>
        static int s_dirty;
        /// <summary>
        /// Time of the latest change event; each new event pushes the quiet window back.
        /// </summary>
        static DateTime s_dirtySince;

        public static Policy Current { get; private set; }
        public static List<ReasonItem> SelfCheckItems { get; private set; } = new List<ReasonItem>();
        public static string LastError { get; private set; } = string.Empty;
        public static bool SelfCheckFailed { get { return SelfCheckItems.Count > 0; } }

        public static string PathToFile { get { return Path.Combine(Paths.ConfigPath, FileName); } }

        public static void Init(ManualLogSource log)
        {
            s_log = log;
        }

        // Idempotente: la primera vez crea el archivo si falta, lo carga y arranca la vigilancia.
        static bool s_loadedOnce;

        public static void EnsureLoaded(HashMode hashMode)
        {
            if (s_loadedOnce) return;
            // The flag is set before any work, so a failure during creation or loading is not
            // retried by later calls.
            s_loadedOnce = true;
            if (!File.Exists(PathToFile)) AutoCreate();
            Reload(hashMode);
            StartWatcher();
        }

        // Crea la política desde los plugins cargados, como requeridos. Espera a que los hashes estén calculados.
        static void AutoCreate()
        {
            try
            {
                // Waits up to 5000 ms for hash computation before the plugin list is read.
                ManifestBuilder.WaitForHashes(5000);
                List<PluginEntry> plugins = ManifestBuilder.LoadedPlugins();
                Policy policy = Policy.AutoPopulate(plugins);
                File.WriteAllText(PathToFile, policy.Serialize(), new UTF8Encoding(false));
                if (s_log != null)
                    s_log.LogWarning(Texts.Get("talronor_guard_policy_created", PathToFile, policy.Required.Count));
            }
            catch (Exception e)
            {
                LastError = e.Message;
                if (s_log != null) s_log.LogError("talronor.guard: no se pudo crear la política: " + e.Message);
            }
        }

        public static void Reload(HashMode hashMode)
        {
            try
            {
                string text = ReadStable(PathToFile);
                if (text == null)
                {
                    LastError = "no se pudo leer " + PathToFile;
                    if (s_log != null) s_log.LogError(Texts.Get("talronor_guard_policy_error", LastError));
                    return;
                }

                List<string> lenient = new List<string>();
                Policy parsed = Policy.Parse(text, lenient);
                // Parse appends tolerated problems to this list; each one is logged as a warning
                // and the policy is still applied.
                foreach (string line in lenient)
                    if (s_log != null) s_log.LogWarning("talronor.guard: política: " + line);

                // Current is replaced only after parsing succeeds; the self-check then runs
                // against the new policy.
                Current = parsed;
                LastError = string.Empty;
                RunSelfCheck(hashMode);

                if (s_log != null)
                    s_log.LogInfo(Texts.Get("talronor_guard_policy_reloaded", parsed.Version, parsed.Required.Count,
                        parsed.ClientOptional.Count, parsed.Forbidden.Count, parsed.ServerOnly.Count));
            }
            catch (Exception e)
            {
                LastError = e.Message;
                if (s_log != null) s_log.LogError(Texts.Get("talronor_guard_policy_error", e.Message));
            }
        }

        // Si el propio servidor no cumpliría su política, se avisa en el log.
        static void RunSelfCheck(HashMode hashMode)
        {
            // This wait and ReadStable's sleeps both block whichever thread calls Reload,
            // including through Tick.
            ManifestBuilder.WaitForHashes(5000);
            SelfCheckItems = Validator.SelfCheck(Current, ManifestBuilder.LoadedPlugins(), hashMode);
            if (SelfCheckItems.Count > 0 && s_log != null)
                foreach (ReasonItem item in SelfCheckItems)
                    s_log.LogError("talronor.guard: AUTOCOMPROBACIÓN: " + item.Guid + " esperado " + item.Expected + " actual "
                                   + item.Actual + " " + item.Note);
        }

        // Lee reintentando hasta que dos lecturas seguidas coinciden (ediciones en curso).
        static string ReadStable(string path)
        {
            string prev = null;
            // Up to six reads 60 ms apart, returning as soon as two consecutive reads match.
            // Example: reads A, B, B return B on the third read. If every read differs or fails,
            // the last successful text, or null, is returned.
            for (int i = 0; i < 6; i++)
            {
                try
                {
                    string cur = File.ReadAllText(path, Encoding.UTF8);
                    if (cur == prev) return cur;
                    prev = cur;
                }
                catch (IOException) { }
                Thread.Sleep(60);
            }
            return prev;
        }

        static void StartWatcher()
        {
            try
            {
                if (s_watcher != null) return;
                s_watcher = new FileSystemWatcher(Paths.ConfigPath, FileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                };
                s_watcher.Changed += MarkDirty;
                s_watcher.Created += MarkDirty;
                // Renamed is hooked too, so a save that renames a temporary file onto the policy
                // name still marks it dirty.
                s_watcher.Renamed += (s, e) => MarkDirty(s, e);
            }
            catch (Exception e)
            {
                if (s_log != null) s_log.LogWarning("talronor.guard: sin vigilancia del archivo de política: " + e.Message);
            }
        }

        static void MarkDirty(object sender, FileSystemEventArgs e)
        {
            s_dirtySince = DateTime.UtcNow;
            Interlocked.Exchange(ref s_dirty, 1);
        }

        // Llamar periódicamente: recarga si la ventana de calma pasó.
        public static void Tick(HashMode hashMode)
        {
            if (Interlocked.CompareExchange(ref s_dirty, 0, 0) == 0) return;
            // Waits until 500 ms have passed since the last event, so a burst of writes causes a
            // single reload.
            if ((DateTime.UtcNow - s_dirtySince).TotalMilliseconds < 500) return;
            // The flag is cleared before reloading, so an event during the reload sets it again
            // and triggers one more reload later.
            Interlocked.Exchange(ref s_dirty, 0);
            Reload(hashMode);
        }

        /// <summary>
        /// The loaded flag stays set after disposal, so a later EnsureLoaded will not restart the
        /// watcher.
        /// </summary>
        public static void Dispose()
        {
            if (s_watcher != null)
            {
                s_watcher.EnableRaisingEvents = false;
                s_watcher.Dispose();
                s_watcher = null;
            }
        }
    }
}
