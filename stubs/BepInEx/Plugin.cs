// Stand-in of the mod loader (BepInEx 5): plug-in base class, attributes, plug-in info and paths.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = TryParse(Version);
            VersionExtra = Version.Substring(Math.Min(Version.Length, this.Version.ToString().Length));
        }
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
        /// <summary>What the version text carries after the numbers System.Version reads (e.g. "-beta").</summary>
        public string VersionExtra { get; }

        static System.Version TryParse(string text)
        {
            int end = 0;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.'))
                end++;
            // Text with no readable numbers gives 0.0 in this stub. BepInEx returns null when the
            // text parses neither as a System.Version nor as a semantic version.
            return System.Version.TryParse(text.Substring(0, end).TrimEnd('.'), out System.Version v) ? v : new System.Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = System.Version.Parse(MinimumDependencyVersion);
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public System.Version MinimumVersion { get; } = new System.Version(0, 0);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BepInDependency[] Dependencies { get; internal set; } = Array.Empty<BepInDependency>();
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public Type Type { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without BepInPlugin fails below with a null reference. BepInEx throws
            // InvalidOperationException instead.
            BepInPlugin meta = MetadataHelper.GetMetadata(GetType());
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
            {
                // Info made here is added to Chainloader.PluginInfos and has no dependencies.
                // BepInEx leaves that table alone and reads Dependencies from the attributes.
                info = new PluginInfo { Metadata = meta, Type = GetType(), Location = GetType().Assembly.Location };
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class MetadataHelper
    {
        public static BepInPlugin GetMetadata(Type pluginType) => (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
        public static BepInDependency[] GetDependencies(Type pluginType) => (BepInDependency[])Attribute.GetCustomAttributes(pluginType, typeof(BepInDependency));
    }

    // Carpetas de BepInEx; el anfitrión y las pruebas las fijan con SetRoot.
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");

        public static void SetRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(PatcherPluginPath);
        }
    }
}
