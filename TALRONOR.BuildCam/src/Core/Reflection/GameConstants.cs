using System;
using System.Reflection;

namespace TALRONOR.Core.Reflection
{
    /// <summary>
    /// Lectura por nombre (vía reflexión) de constantes del juego, con caché.
    /// Evita depender del valor hardcodeado o del nombre exacto del campo:
    /// prueba varias grafías conocidas antes de fallar.
    /// </summary>
    internal static class GameConstants
    {
        private static uint? s_networkVersion;
        private static long? s_routedEverybody;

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

        /// <summary>Versión leída del juego, solo informativa.</summary>
        public static string GameVersionString
        {
            get
            {
                try { return Version.CurrentVersion.ToString(); }
                catch (Exception) { return "?"; }
            }
        }

        private static T ReadConstant<T>(Type type, params string[] names) where T : struct
        {
            foreach (string name in names)
            {
                FieldInfo f = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (f == null) continue;
                // Const fields must be read with GetRawConstantValue; static readonly fields are
                // read with GetValue.
                object raw = f.IsLiteral ? f.GetRawConstantValue() : f.GetValue(null);
                if (raw is T value) return value;
                // Converts integral types of another width, such as int to uint; a failed
                // conversion goes on to the next name.
                try { return (T)Convert.ChangeType(raw, typeof(T)); }
                catch (Exception) { /* siguiente nombre */ }
            }

            // If no name matches, the default 0 is returned, and the caller caches it like a real
            // value.
            return default(T);
        }
    }
}
