using System;
using BepInEx.Configuration;

namespace TALRONOR.Core.Config;

/// <summary>
/// Display hints for the configuration manager, which reads these fields by name.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Field names must stay as they are, since the configuration manager reads them by name; null
    /// leaves its default behaviour.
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
