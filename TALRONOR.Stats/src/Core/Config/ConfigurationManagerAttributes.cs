using System;
using BepInEx.Configuration;

namespace TALRONOR.Core.Config
{
    /// <summary>
    /// Duck-typed mirror of the ConfigurationManager's ConfigurationManagerAttributes.
    /// ConfigurationManager reads its FIELDS by name through reflection (names must match the plugin's),
    /// so this never has to be the same runtime type.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// The field names must match exactly, because the reader finds them by name; all are
        /// optional and null means unset.
        /// </summary>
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
        public Func<object, string> ObjToStr;
        public Func<string, object> StrToObj;
    }
}
