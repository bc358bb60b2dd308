/*
 * Plain holder of optional display hints for one config entry; it runs no logic of its own, and
 * each nullable field left null means that hint is unset.
 */
using System;
using System.ComponentModel;
using BepInEx.Configuration;

namespace TALRONOR.Core.Config
{
    /// <summary>
    /// Attributes the ConfigurationManager reads off a <see cref="ConfigEntry{T}"/>'s tags to decide how to show it.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ShowRangeAsPercent = null;
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? Browsable = null;
        public string Category = null;
        public object DefaultValue;
        public bool? HideDefaultButton = null;
        public bool? HideSettingName = null;
        public string Description = null;
        public string DispName = null;
        public int? Order = null;
        public bool? ReadOnly = null;
        public bool? IsAdvanced = null;
        public bool? IsAdminOnly = null;
        /// <summary>
        /// Turns an entry's value into text; StrToObj below turns text back into a value.
        /// </summary>
        public Func<object, string> ObjToStr = null;
        public Func<string, object> StrToObj = null;
    }
}
