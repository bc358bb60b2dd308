/*
 * Reads game constants by reflection on first use and caches them in nullable fields, so later
 * reads skip reflection. GameVersionString is computed on every call and returns ? if that fails.
 */
using System;
using System.Reflection;

namespace TALRONOR.Core.Reflection;

/// <summary>Game constants read by reflection, so a rename in the game does not break the build.</summary>
internal static class GameConstants
{
    private static uint? s_networkVersion;
    private static long? s_routedEverybody;

    public static uint NetworkVersion
    {
        get
        {
            if (!s_networkVersion.HasValue)
            {
                // The names are tried in order, so c_networkVersion wins when both exist.
                s_networkVersion = ReadConstant<uint>(typeof(global::Version), "c_networkVersion", "m_networkVersion");
            }

            // A field that is not found caches 0, which is then returned for the rest of the
            // process.
            return s_networkVersion.Value;
        }
    }

    public static long RoutedRpcEverybody
    {
        get
        {
            if (!s_routedEverybody.HasValue)
            {
                s_routedEverybody = ReadConstant<long>(typeof(ZRoutedRpc), "Everybody");
            }

            return s_routedEverybody.Value;
        }
    }

    public static string GameVersionString
    {
        get
        {
            try
            {
                GameVersion version = global::Version.CurrentVersion;
                return version.ToString();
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
            FieldInfo field = type.GetField(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
            {
                continue;
            }

            // A const field has no runtime storage, so its raw value comes from metadata; a static
            // field is read directly.
            object value = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
            if (value is T typed)
            {
                return typed;
            }

            try
            {
                // A field of another numeric type is converted, e.g. an int 5 becomes uint 5; a
                // failed conversion moves on to the next name.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception)
            {
                continue;
            }
        }

        return default;
    }
}
