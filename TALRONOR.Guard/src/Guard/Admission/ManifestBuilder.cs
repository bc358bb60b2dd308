using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using TALRONOR.Core.Reflection;

namespace TALRONOR.Guard.Admission
{
    /// <summary>
    /// Constructs the Manifest by listing BepInEx/plugins and computing hashes.
    /// Uses a small, lock-protected cache which is updated by a background SHA task.
    /// </summary>
    public static class ManifestBuilder
    {
        private static readonly object s_lock = new object();
        /// <summary>
        /// Keys are full file paths compared case-insensitively, so the same DLL reached with
        /// different casing shares one entry.
        /// </summary>
        private static readonly Dictionary<string, string> s_hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Task s_hashTask;
        private static ManualLogSource s_log;

        /// <summary>Compute hashes asynchronously so we don't block the main thread for too long.</summary>
        public static void StartHashing(ManualLogSource log)
        {
            s_log = log;
            // Enumerate candidate files on the main thread
            var files = new List<string>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info == null) continue;
                if (!string.IsNullOrEmpty(info.Location))
                    files.Add(info.Location);
            }
            // Patchers are hashed by their full path (the pair's Value), matching the path later
            // passed to GetHash from Build.
            files.AddRange(ListPatchers().Select(p => p.Value));
            // Kick off worker to compute file hashes; results are stored into cache via lock
            s_hashTask = Task.Run(() =>
            {
                foreach (var f in files)
                {
                    // An unreadable file yields an empty string, which GetHash treats as a miss
                    // and recomputes.
                    var h = Sha256File(f);
                    lock (s_lock)
                    {
                        s_hashes[f] = h;
                    }
                }
            });
        }

        /// <summary>Wait a bounded amount of time for the background hashing task to finish.</summary>
        public static void WaitForHashes(int milliseconds)
        {
            try
            {
                var t = s_hashTask;
                if (t != null)
                {
                    // Returns after the timeout even if hashing is still running; hashes not yet
                    // cached are then computed synchronously by GetHash.
                    t.Wait(milliseconds);
                }
            }
            catch (Exception ex)
            {
                if (s_log != null) s_log.LogWarning("talronor.guard: fallo calculando hashes: " + ex.Message);
            }
        }

        /// <summary>Return cached hash for a given file path or compute it synchronously if not cached.</summary>
        public static string GetHash(string file)
        {
            if (string.IsNullOrEmpty(file)) return string.Empty;
            lock (s_lock)
            {
                string v;
                // An empty cached value counts as absent, so a file that failed to hash earlier is
                // retried here.
                if (s_hashes.TryGetValue(file, out v) && !string.IsNullOrEmpty(v)) return v;
            }
            // Hashing runs outside the lock so a slow read does not block the background worker's
            // writes.
            var h = Sha256File(file);
            lock (s_lock) { s_hashes[file] = h; }
            return h;
        }

        /// <summary>Compute SHA256 of a file and return lowercase hex string.</summary>
        public static string Sha256File(string path)
        {
            try
            {
                using (var sha = SHA256.Create())
                using (var fs = File.OpenRead(path))
                {
                    var h = sha.ComputeHash(fs);
                    // Example: bytes 0A-1F become "0a1f"; output is always 64 lowercase hex
                    // characters for SHA-256.
                    return BitConverter.ToString(h).Replace("-", string.Empty).ToLowerInvariant();
                }
            }
            catch (Exception)
            {
                // Any I/O or access failure maps to an empty hash rather than throwing; callers
                // see "" as "no hash".
                return string.Empty;
            }
        }

        /// <summary>Enumerate BepInEx plugins loaded in this process and return PluginEntry list.</summary>
        public static List<PluginEntry> LoadedPlugins()
        {
            var list = new List<PluginEntry>();
            // Determine whether Chainloader._loaded is true; if so, apply the Awake‑callback filter
            var chainLoaded = ChainloaderLoaded();
            foreach (var kv in Chainloader.PluginInfos)
            {
                var info = kv.Value;
                if (info == null) continue;
                if (info.Metadata == null) continue;
                // Once the chainloader reports loading finished, plugins without an instance are
                // left out of the manifest.
                if (chainLoaded)
                {
                    // Only include mods whose instance exists (considered as completed Awake)
                    if (info.Instance == null) continue;
                }
                var entry = new PluginEntry
                {
                    Guid = info.Metadata.GUID ?? kv.Key,
                    Name = info.Metadata.Name ?? string.Empty,
                    Version = VersionString(info.Metadata),
                    Sha256 = GetHash(info.Location)
                };
                list.Add(entry);
            }
            // Ordinal sort on GUID keeps the plugin order stable, so the same set yields the same
            // manifest and HMAC input.
            list.Sort((a, b) => string.CompareOrdinal(a.Guid, b.Guid));
            return list;
        }

        /// <summary>Build the plugin's version string, including its extra suffix if any.</summary>
        public static string VersionString(BepInPlugin metadata)
        {
            if (metadata == null || metadata.Version == null) return string.Empty;
            var baseVer = metadata.Version.ToString();
            var extra = metadata.VersionExtra;
            // The extra suffix is appended directly with no separator, e.g. "1.2.3" plus "-beta"
            // gives "1.2.3-beta".
            return string.IsNullOrEmpty(extra) ? baseVer : baseVer + extra;
        }

        private static bool ChainloaderLoaded()
        {
            try
            {
                // Try to read non-public static field `_loaded` from Chainloader
                var fi = typeof(Chainloader).GetField("_loaded", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                // If the field is absent or unreadable the result is true, which applies the
                // stricter instance filter.
                if (fi == null) return true; // conservatively assume true
                return (bool)fi.GetValue(null);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>List patcher DLLs in BepInEx/patchers (relative path lower‑case as key). </summary>
        public static List<KeyValuePair<string, string>> ListPatchers()
        {
            var list = new List<KeyValuePair<string, string>>();
            try
            {
                var patchersDir = BepInEx.Paths.PatcherPluginPath;
                if (string.IsNullOrEmpty(patchersDir) || !Directory.Exists(patchersDir)) return list;
                foreach (var file in Directory.GetFiles(patchersDir, "*.dll", SearchOption.AllDirectories))
                {
                    // Build a relative path: strip the patchers dir and leading slash, normalize separators, lowercase
                    var rel = file.Substring(patchersDir.Length).TrimStart('\\', '/').Replace('\\', '/').ToLowerInvariant();
                    // store key as 'relpath' -> file fullpath so hash lookup can use file fullpath
                    list.Add(new KeyValuePair<string, string>(rel, file));
                }
                list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>Build a complete Manifest for admission and compute its HMAC.</summary>
        public static Manifest Build(byte[] nonce, string guardVersion)
        {
            // Try to wait briefly for background hashing to finish (bounded)
            WaitForHashes(2000);
            var m = new Manifest
            {
                GameVersion = GameConstants.GameVersionString,
                NetworkVersion = GameConstants.NetworkVersion,
                GuardVersion = guardVersion ?? string.Empty,
                Plugins = LoadedPlugins()
            };
            // Snapshot dependency errors (truncate each message to 2000 chars for safety)
            foreach (var e in Chainloader.DependencyErrors)
            {
                if (!string.IsNullOrEmpty(e))
                {
                    // Messages longer than 2000 characters are cut to their first 2000.
                    m.DependencyErrors.Add(e.Length > 2000 ? e.Substring(0, 2000) : e);
                }
            }
            // List patchers with cached hashes
            foreach (var kv in ListPatchers())
            {
                m.Patchers.Add(new PatcherEntry { RelPath = kv.Key, Sha256 = GetHash(kv.Value) });
            }
            // The HMAC must be computed last, after every field it may cover has been filled in.
            m.Hmac = m.ComputeHmac(nonce);
            return m;
        }

        public static byte[] RandomBytes(int count)
        {
            var b = new byte[count];
            using (var rng = new RNGCryptoServiceProvider())
            {
                // Uses a cryptographic generator; count must be non-negative or the array
                // allocation throws.
                rng.GetBytes(b);
            }
            return b;
        }
    }
}
