using System;
using System.Reflection;

namespace TALRONOR.Core.Reflection;

/// <summary>Constantes de la versión del juego y del enrutado RPC, leídas del juego por reflexión.</summary>
internal static class GameConstants
{
    static uint? s_networkVersion;
    /// <summary>
    /// Tries the constant name first, then the field name; 0 if neither field is readable.
    /// </summary>
    public static uint NetworkVersion => s_networkVersion ??= ReadConstant<uint>(typeof(Version), "c_networkVersion", "m_networkVersion");

    static long? s_routedEverybody;
    /// <summary>Destinatario de una llamada RPC enrutada a todos los participantes.</summary>
    public static long RoutedRpcEverybody => s_routedEverybody ??= ReadConstant<long>(typeof(ZRoutedRpc), "Everybody");

    /// <summary>Versión del juego como texto; «?» si no se puede leer.</summary>
    public static string GameVersionString
    {
        get
        {
            try { return Version.CurrentVersion.ToString(); }
            catch (Exception) { return "?"; }
        }
    }

    /// <summary>Lee el valor de un campo estático, sea <c>const</c> o <c>static readonly</c>, probando los
    /// nombres alternativos en orden; sin resultado devuelve el valor por defecto.</summary>
    static T ReadConstant<T>(Type type, params string[] names) where T : struct
    {
        foreach (var name in names)
        {
            var f = type.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            if (f == null) continue;
            // A const field has no storage, so its value must come from the literal metadata
            // rather than GetValue.
            object value = f.IsLiteral ? f.GetRawConstantValue() : f.GetValue(null);
            if (value is T typed) return typed;
            // Conversion covers numeric fields of another type, such as int stored where uint is
            // asked.
            try { return (T)Convert.ChangeType(value, typeof(T)); }
            catch (Exception) { /* se prueba el siguiente nombre */ }
        }
        return default(T);
    }
}
