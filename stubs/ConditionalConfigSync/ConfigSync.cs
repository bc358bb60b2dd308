// Stand-in of the config-sync plug-in (GUID _shudnal.ConditionalConfigSync): the server is the source of
// truth for the entries added to a ConfigSync; a client takes the server's values once they arrive.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    [BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.0")]
    public sealed class ConditionalConfigSyncPlugin : BaseUnityPlugin { }

    public class ConfigSync
    {
        internal static readonly List<ConfigSync> s_all = new List<ConfigSync>();
        internal readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        internal readonly List<CustomSyncedValueBase> m_values = new List<CustomSyncedValueBase>();
        internal ConfigEntryBase m_lockingEntry;
        bool m_receivedFromServer;

        public ConfigSync(string name)
        {
            Name = name;
            s_all.Add(this);
        }

        public string Name { get; }
        public string DisplayName { get; set; }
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
            return configEntry;
        }

        public ConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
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
