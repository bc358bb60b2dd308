/*
 * Holds per-setting display hints for BepInEx ConfigurationManager; nullable fields let an option
 * stay null, meaning unset.
 */
using System;
using BepInEx.Configuration;

namespace TALRONOR.Core.Config
{
    /// <summary>Atributos que lee BepInEx ConfigurationManager.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? ShowRangeAsPercent;
        public Action<ConfigEntryBase> CustomDrawer;
        public bool? Browsable;
        public string Category;
        public object DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string Description;
        public string DispName;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
        /// <summary>
        /// ObjToStr and StrToObj work as a pair: one renders the value as text, the other parses
        /// edited text back.
        /// </summary>
        public Func<object, string> ObjToStr;
        public Func<string, object> StrToObj;
    }
}
