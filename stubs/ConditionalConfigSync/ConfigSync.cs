// Stand-in of the config-sync plug-in (GUID _shudnal.ConditionalConfigSync): the server is the source of
// truth for the entries added to a ConfigSync; a client takes the server's values once they arrive.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ConditionalConfigSync
{
    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
    public sealed class ConditionalConfigSyncPlugin : BaseUnityPlugin
    {
        void Awake() => new Harmony("_shudnal.ConditionalConfigSync").PatchAll(typeof(ConditionalConfigSyncPlugin).Assembly);

        // Cada conexión escucha los valores del servidor.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        static class NewConnectionPatch
        {
            static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer())
                    peer.m_rpc.Register<ZPackage>("ConfigSync", (rpc, pkg) => ConfigSync.Receive(pkg));
            }
        }

        // Al cerrar la sesión de un cliente, la próxima vuelve a esperar los valores del servidor.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        static class DestroyPatch
        {
            static void Postfix(ZNet __instance)
            {
                // Only the flag is reset, so entries keep the server's values. The real ConfigSync
                // puts the client's own local values back when the connection ends.
                if (!__instance.IsServer())
                    foreach (ConfigSync sync in ConfigSync.s_all)
                        sync.m_receivedFromServer = false;
            }
        }

        // El servidor manda todos los valores al cliente que acaba de entrar.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
        static class PeerInfoPatch
        {
            static void Postfix(ZNet __instance, ZRpc rpc)
            {
                ZNetPeer peer = __instance.GetPeer(rpc);
                if (__instance.IsServer() && peer != null && peer.IsReady())
                    ConfigSync.SendAll(__instance, peer);
            }
        }
    }

    public class ConfigSync
    {
        internal static readonly List<ConfigSync> s_all = new List<ConfigSync>();
        internal readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        internal readonly List<CustomSyncedValueBase> m_values = new List<CustomSyncedValueBase>();
        internal ConfigEntryBase m_lockingEntry;
        internal bool m_receivedFromServer;

        public ConfigSync(string name)
        {
            Name = name;
            s_all.Add(this);
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        /// <summary>
        /// The version fields and ModRequired are only stored in this stub. In the real ConfigSync
        /// the server uses them to turn away clients with an older or missing mod.
        /// </summary>
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        /// <summary>This process holds the values: it is the server, or there is no network.</summary>
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();
        public bool InitialSyncDone => IsSourceOfTruth || m_receivedFromServer;
        /// <summary>Admin of the server this client is on (the server itself counts as admin).</summary>
        public bool IsAdmin { get; internal set; }
        public event Action InitialSyncCompleted;

        public ConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            m_entries.Add(configEntry);
            configEntry.SettingChanged += (s, e) => Broadcast();
            return configEntry;
        }

        // Un cambio en el servidor llega a todos los clientes conectados.
        internal void Broadcast()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer())
                return;
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.IsReady())
                    SendAll(net, peer);
        }

        internal static void SendAll(ZNet net, ZNetPeer peer)
        {
            var pkg = new ZPackage();
            pkg.Write(s_all.Count);
            foreach (ConfigSync sync in s_all)
            {
                pkg.Write(sync.Name);
                pkg.Write(net.IsAdmin(peer.m_socket.GetHostName()));
                pkg.Write(sync.m_entries.Count);
                foreach (ConfigEntryBase entry in sync.m_entries)
                {
                    pkg.Write(entry.Definition.Section);
                    pkg.Write(entry.Definition.Key);
                    pkg.Write(entry.GetSerializedValue());
                }
                pkg.Write(sync.m_values.Count);
                foreach (CustomSyncedValueBase value in sync.m_values)
                {
                    pkg.Write(value.Identifier);
                    pkg.Write(TomlTypeConverter.ConvertToString(value.BoxedValue, value.ValueType));
                }
            }
            peer.m_rpc.Invoke("ConfigSync", pkg);
        }

        internal static void Receive(ZPackage pkg)
        {
            int syncs = pkg.ReadInt();
            for (int i = 0; i < syncs; i++)
            {
                string name = pkg.ReadString();
                ConfigSync sync = s_all.Find(s => s.Name == name);
                bool admin = pkg.ReadBool();
                var entries = new Dictionary<ConfigDefinition, string>();
                for (int n = pkg.ReadInt(); n > 0; n--)
                    entries[new ConfigDefinition(pkg.ReadString(), pkg.ReadString())] = pkg.ReadString();
                var values = new Dictionary<string, string>();
                for (int n = pkg.ReadInt(); n > 0; n--)
                    values[pkg.ReadString()] = pkg.ReadString();
                if (sync == null)
                    continue;
                sync.IsAdmin = admin;
                foreach (ConfigEntryBase entry in sync.m_entries)
                    if (entries.TryGetValue(entry.Definition, out string text))
                        entry.SetSerializedValue(text);
                foreach (CustomSyncedValueBase value in sync.m_values)
                    if (values.TryGetValue(value.Identifier, out string text))
                        value.BoxedValue = TomlTypeConverter.ConvertToValue(text, value.ValueType);
                sync.MarkReceived();
            }
        }

        public ConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            // The locking entry is stored but never read in this stub. In the real ConfigSync,
            // while it is on, clients that are not admins cannot change synced entries locally.
            m_lockingEntry = lockingConfig;
            return AddConfigEntry(lockingConfig);
        }

        internal void MarkReceived()
        {
            bool first = !m_receivedFromServer;
            m_receivedFromServer = true;
            if (first)
                InitialSyncCompleted?.Invoke();
        }
    }

    public abstract class CustomSyncedValueBase
    {
        protected CustomSyncedValueBase(ConfigSync configSync, string identifier)
        {
            Identifier = identifier;
            configSync.m_values.Add(this);
            ValueChanged += configSync.Broadcast;
        }
        public string Identifier { get; }
        public event Action ValueChanged;
        protected void OnValueChanged() => ValueChanged?.Invoke();
        internal abstract object BoxedValue { get; set; }
        internal abstract Type ValueType { get; }
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        T m_value;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier)
        {
            m_value = value;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (Equals(m_value, value))
                    return;
                m_value = value;
                OnValueChanged();
            }
        }

        internal override object BoxedValue { get => Value; set => Value = (T)value; }
        internal override Type ValueType => typeof(T);
    }
}
