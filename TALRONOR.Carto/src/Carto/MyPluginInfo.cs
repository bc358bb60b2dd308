/*
 * Fixed plugin identifier, display name and version, kept as compile-time constants.
 */
namespace TALRONOR.Carto
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "talronor.carto";
        public const string PLUGIN_NAME = "TELDEBEX Carto";
        public const string PLUGIN_VERSION = "0.1.2";
    }
}
