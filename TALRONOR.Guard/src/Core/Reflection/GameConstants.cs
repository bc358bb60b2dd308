/*
 * Resolves game protocol values by reflection and caches each one in a nullable static, so the
 * lookup runs only once. ReadConstant tries the candidate field names in order and converts the
 * first usable value. GameVersionString is read fresh on each call and falls back to "?" if
 * reading it throws.
 */
using System;
using System.Reflection;

namespace TALRONOR.Core.Reflection
{
    internal static class GameConstants
    {
        private static uint? s_networkVersion;
        private static long? s_routedEverybody;

        // Read by reflection so protocol numbers are never hardcoded.
        public static uint NetworkVersion
        {
            get
            {
                if (!s_networkVersion.HasValue)
                    s_networkVersion = ReadConstant<uint>(typeof(Version), "c_networkVersion", "m_networkVersion");
                return s_networkVersion.Value;
            }
        }

        public static long RoutedRpcEverybody
        {
            get
            {
                if (!s_routedEverybody.HasValue)
                    s_routedEverybody = ReadConstant<long>(typeof(ZRoutedRpc), "Everybody");
                return s_routedEverybody.Value;
            }
        }

        public static string GameVersionString
        {
            get
            {
                try
                {
                    GameVersion current = Version.CurrentVersion;
                    return current.ToString();
                }
                catch (Exception)
                {
                    return "?";
                }
            }
        }

        private static T ReadConstant<T>(Type type, params string[] names) where T : struct
        {
            foreach (string name in names)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (field == null) continue;
                // Literal const fields have no storage, so their value comes from metadata through
                // GetRawConstantValue; static fields are read with a null instance.
                object value = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                if (value is T exact) return exact;
                // A value of another numeric type, for example an int 27 asked for as uint, is
                // converted; if conversion throws, the next name is tried.
                try { return (T)Convert.ChangeType(value, typeof(T)); }
                catch (Exception) { continue; }
            }
            return default(T);
        }
    }
}
