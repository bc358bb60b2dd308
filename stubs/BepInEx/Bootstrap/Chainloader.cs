// Stand-in of the mod loader's Chainloader: creates each plug-in on its own GameObject in dependency order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<string> DependencyErrors { get; } = new List<string>();
        public static GameObject ManagerObject { get; private set; }
        static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        // Busca los plug-ins de las assemblies, los ordena por dependencias y los crea (Awake al momento).
        public static void Load(IEnumerable<Assembly> assemblies)
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (Assembly asm in assemblies)
                foreach (Type t in asm.GetTypes())
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t))
                        continue;
                    BepInPlugin meta = MetadataHelper.GetMetadata(t);
                    if (meta == null)
                        continue;
                    found[meta.GUID] = new PluginInfo { Metadata = meta, Dependencies = MetadataHelper.GetDependencies(t), Type = t, Location = asm.Location };
                }
            if (ManagerObject == null)
                ManagerObject = new GameObject("BepInEx_Manager");
            var done = new HashSet<string>(PluginInfos.Keys);
            foreach (PluginInfo info in Order(found))
            {
                // This stub only checks that each hard dependency was loaded. Real BepInEx also
                // rejects a dependency older than its declared minimum version, and its error
                // message lists every missing dependency rather than only the first.
                string missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !done.Contains(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).FirstOrDefault();
                if (missing != null)
                {
                    string error = "Could not load [" + info + "] because it has missing dependencies: " + missing;
                    DependencyErrors.Add(error);
                    s_log.LogError(error);
                    continue;
                }
                s_log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    ManagerObject.AddComponent(info.Type);
                    done.Add(info.Metadata.GUID);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    s_log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
        }

        static List<PluginInfo> Order(Dictionary<string, PluginInfo> found)
        {
            var result = new List<PluginInfo>();
            var visiting = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (result.Contains(p) || !visiting.Add(p.Metadata.GUID))
                    return;
                foreach (BepInDependency d in p.Dependencies)
                    if (found.TryGetValue(d.DependencyGUID, out PluginInfo dep))
                        Visit(dep);
                result.Add(p);
            }
            foreach (PluginInfo p in found.Values.OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal))
                Visit(p);
            return result;
        }
    }
}
