/*
 * Compares a client's reported plugins and patchers with the policy and collects every rejection
 * reason instead of stopping at the first. Each plugin with a guid is classified in a fixed order:
 * server-only, forbidden, required (version, then hash), optional, otherwise unknown. Required
 * plugins missing from the report are then added, then unallowed patchers if enforcement is on.
 * SelfCheck applies the required rules to the server's own plugins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALRONOR.Guard.Admission
{
    public sealed class ValidatorSettings
    {
        /// <summary>
        /// Only Reject adds reasons for unlisted plugins; any other mode lets them through.
        /// </summary>
        public UnknownModsMode UnknownMods = UnknownModsMode.Reject;
        public bool EnforcePatchersOverride;
        public HashMode HashMode = HashMode.Strict;
        public string OwnGuid = "talronor.guard";
        public string OwnVersion = string.Empty;
    }

    // Motor puro de admisión: política vs manifiesto → lista de rechazos (vacía = admitido). Sin Unity, sin
    // reflexión: testeable como función pura.
    public static class Validator
    {
        public static List<ReasonItem> Run(Policy policy, Manifest manifest, ValidatorSettings settings)
        {
            List<ReasonItem> reasons = new List<ReasonItem>();
            // A missing policy or manifest returns a single reason at once and skips every other
            // check.
            if (policy == null) { reasons.Add(new ReasonItem(ReasonCode.ServerMisconfig, "", "", "", "sin política cargada")); return reasons; }
            if (manifest == null) { reasons.Add(new ReasonItem(ReasonCode.NoManifest, "", "", "", "")); return reasons; }

            // —— Protocolo propio ——
            PluginEntry self = manifest.Plugins.FirstOrDefault(p => string.Equals(p.Guid, settings.OwnGuid, StringComparison.OrdinalIgnoreCase));
            if (self == null)
            {
                reasons.Add(new ReasonItem(ReasonCode.Protocol, settings.OwnGuid, settings.OwnVersion, "(ausente)", ""));
            }
            else if (!Policy.VersionSatisfies(self.Version, settings.OwnVersion, VersionMode.Exact) &&
                     policy.FindRequired(settings.OwnGuid) == null)
            {
                // Reached only when the version is not an exact match and the policy has no
                // required entry for this guid. With such an entry, the loop below judges the
                // version under that entry's mode instead.
                reasons.Add(new ReasonItem(ReasonCode.Protocol, settings.OwnGuid, settings.OwnVersion, self.Version, ""));
            }

            // Reported guids, compared ignoring case, so the later pass can find required plugins
            // the client lacks.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // —— Plugins del cliente ——
            foreach (PluginEntry plugin in manifest.Plugins)
            {
                if (string.IsNullOrEmpty(plugin.Guid)) continue;
                seen.Add(plugin.Guid);

                // Lists are checked in priority order and each plugin gets at most one reason; a
                // guid matching both server-only and forbidden is reported only as server-only.
                PatternEntry serverOnly = policy.FirstMatch(policy.ServerOnly, plugin.Guid);
                if (serverOnly != null)
                {
                    reasons.Add(new ReasonItem(ReasonCode.ServerOnly, plugin.Guid, "", plugin.Version, serverOnly.Note));
                    continue;
                }

                PatternEntry forbidden = policy.FirstMatch(policy.Forbidden, plugin.Guid);
                if (forbidden != null)
                {
                    reasons.Add(new ReasonItem(ReasonCode.Forbidden, plugin.Guid, "", plugin.Version, forbidden.Note));
                    continue;
                }

                RequiredEntry required = policy.FindRequired(plugin.Guid);
                if (required != null)
                {
                    // The hash is checked only after the version passes, in Strict mode, and when
                    // the entry lists hashes. Example: listed hashes {h1, h2} admit a plugin with
                    // h2 but reject one with h3 or with none.
                    if (!Policy.VersionSatisfies(plugin.Version, required.Version, required.Mode))
                        reasons.Add(new ReasonItem(ReasonCode.Version, plugin.Guid, required.Version + " (" + required.Mode + ")", plugin.Version, required.Note));
                    else if (settings.HashMode == HashMode.Strict && required.Hashes.Count > 0)
                    {
                        // Si el hash falta o no coincide con ninguna variante conocida → rechazo.
                        if (string.IsNullOrEmpty(plugin.Sha256) || !required.Hashes.Contains(plugin.Sha256))
                            reasons.Add(new ReasonItem(ReasonCode.Hash, plugin.Guid, required.Version, plugin.Version, required.Note));
                    }
                    continue;
                }

                if (policy.FirstMatch(policy.ClientOptional, plugin.Guid) != null) continue;

                if (settings.UnknownMods == UnknownModsMode.Reject)
                    reasons.Add(new ReasonItem(ReasonCode.Unknown, plugin.Guid, "", plugin.Version, ""));
            }

            // —— Requeridos que faltan ——
            foreach (RequiredEntry required in policy.Required)
            {
                // A reported guid, even one rejected above, is never also reported as missing.
                if (seen.Contains(required.Guid)) continue;
                // ¿Hay un error de dependencia que lo nombra? (fallo de carga)
                string dep = manifest.DependencyErrors.FirstOrDefault(d => d != null && d.IndexOf(required.Guid, StringComparison.OrdinalIgnoreCase) >= 0);
                if (dep != null)
                    reasons.Add(new ReasonItem(ReasonCode.FailedLoad, required.Guid, required.Version, "", dep));
                else
                    reasons.Add(new ReasonItem(ReasonCode.Missing, required.Guid, required.Version, "", required.Note));
            }

            // —— Patchers ——
            if (policy.EnforcePatchers || settings.EnforcePatchersOverride)
            {
                foreach (PatcherEntry patcher in manifest.Patchers)
                {
                    if (policy.FirstMatch(policy.PatchersAllowed, patcher.RelPath) == null)
                        reasons.Add(new ReasonItem(ReasonCode.Patcher, patcher.RelPath, "", patcher.Sha256, ""));
                }
            }

            return reasons;
        }

        // Autodiagnóstico: lo que este servidor exige vs sus propios plugins. Si no cumpliría, la política está
        // mal hecha.
        public static List<ReasonItem> SelfCheck(Policy policy, List<PluginEntry> serverPlugins, HashMode hashMode)
        {
            List<ReasonItem> reasons = new List<ReasonItem>();
            // A null policy yields no findings here, whereas Run reports it as a misconfiguration.
            if (policy == null) return reasons;
            foreach (RequiredEntry required in policy.Required)
            {
                PluginEntry plugin = serverPlugins.FirstOrDefault(p => string.Equals(p.Guid, required.Guid, StringComparison.OrdinalIgnoreCase));
                if (plugin == null)
                    reasons.Add(new ReasonItem(ReasonCode.ServerMisconfig, required.Guid, required.Version, "(no cargado en el servidor)", required.Note));
                else if (!Policy.VersionSatisfies(plugin.Version, required.Version, required.Mode))
                    reasons.Add(new ReasonItem(ReasonCode.ServerMisconfig, required.Guid, required.Version, plugin.Version, "versión del servidor distinta"));
                else if (hashMode == HashMode.Strict && required.Hashes.Count > 0
                         && !string.IsNullOrEmpty(plugin.Sha256) && !required.Hashes.Contains(plugin.Sha256))
                    reasons.Add(new ReasonItem(ReasonCode.ServerMisconfig, required.Guid, string.Join(",", required.Hashes), plugin.Sha256, "hash del servidor distinto"));
            }
            return reasons;
        }
    }
}
