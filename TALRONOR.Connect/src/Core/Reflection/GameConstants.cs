using System;
using System.Reflection;

namespace TALRONOR.Core.Reflection
{
    /// <summary>Valores de constantes del juego leídos por reflexión. Da igual que sean
    /// constantes o campos estáticos, públicos o privados; si el juego ya no las tiene se
    /// devuelve el valor por defecto.</summary>
    internal static class GameConstants
    {
        private static uint? s_networkVersion;
        private static long? s_routedEverybody;

        /// <summary>Versión de red del juego (identifica el build para la conexión).</summary>
        public static uint NetworkVersion
        {
            get
            {
                if (!s_networkVersion.HasValue)
                {
                    // El nombre del campo ha variado entre versiones.
                    s_networkVersion = ReadConstant<uint>(typeof(Version),
                        "c_networkVersion", "m_networkVersion");
                }
                return s_networkVersion.Value;
            }
        }

        /// <summary>Destinatario de RPC: "a todos" en las routed RPC entre clientes.</summary>
        public static long RoutedRpcEverybody
        {
            get
            {
                if (!s_routedEverybody.HasValue)
                {
                    // If the field is missing this gives 0, which would be a real target rather
                    // than "everybody".
                    s_routedEverybody = ReadConstant<long>(typeof(ZRoutedRpc), "Everybody");
                }
                return s_routedEverybody.Value;
            }
        }

        /// <summary>Versión del juego en ejecución como texto ("?" si no se puede leer).</summary>
        public static string GameVersionString
        {
            get
            {
                try
                {
                    return Version.CurrentVersion.ToString();
                }
                catch (Exception) { return "?"; }
            }
        }

        private static T ReadConstant<T>(Type type, params string[] names) where T : struct
        {
            foreach (string name in names)
            {
                FieldInfo field = type.GetField(name,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                if (field == null) { continue; }
                // Literal constants are read with GetRawConstantValue, because GetValue would not
                // work for them.
                object raw = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                if (raw is T exact) { return exact; }
                try
                {
                    // For example, a field declared as int is converted to uint here; a value that
                    // does not fit throws and the next name is tried.
                    return (T)Convert.ChangeType(raw, typeof(T));
                }
                catch (Exception) { /* prueba el siguiente candidato */ }
            }
            // Also cached, so a missing field keeps returning default for the whole session.
            return default;
        }
    }
}
