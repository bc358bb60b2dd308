using System;

namespace TALRONOR.Core.Reflection
{
    /// <summary>
    /// Constantes públicas del juego, leídas por reflection para no depender de ellas al compilar.
    /// El protocolo de red depende de números que cambian entre actualizaciones del juego: ver EDD-003.
    /// </summary>
    internal static class GameConstants
    {
        private static uint? s_networkVersion;
        private static long? s_routedEverybody;

        /// <summary>
        /// Versión del protocolo, leída de <c>Version.c_networkVersion</c> o, si no existe, de <c>m_networkVersion</c>.
        /// </summary>
        public static uint NetworkVersion
        {
            get
            {
                // The names are tried in order; if neither one exists, 0 is returned and cached.
                if (s_networkVersion == null) s_networkVersion = ReadConstant<uint>(typeof(Version), "c_networkVersion", "m_networkVersion");
                return s_networkVersion.Value;
            }
        }

        /// <summary>
        /// Destinatario a todos los peers de <c>ZRoutedRpc</c>. Se lee y no se escribe a mano.
        /// </summary>
        public static long RoutedRpcEverybody
        {
            get
            {
                // If the field does not exist, 0 is cached as the value.
                if (s_routedEverybody == null) s_routedEverybody = ReadConstant<long>(typeof(ZRoutedRpc), "Everybody");
                return s_routedEverybody.Value;
            }
        }

        /// <summary>Versión legible para el log; nunca interviene en nada downstream.</summary>
        public static string GameVersionString
        {
            get
            {
                try { return Version.CurrentVersion.ToString(); }
                catch (Exception) { return "?"; } // Formato de versión del juego distinto al esperado: el log se queda sin el dato.
            }
        }

        private static T ReadConstant<T>(Type type, params string[] names) where T : struct
        {
            foreach (string name in names)
            {
                System.Reflection.FieldInfo? field = type.GetField(name,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (field == null) continue;
                // A const has to be read with GetRawConstantValue; a static field is read with
                // GetValue.
                object? raw = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                if (raw is T typed) return typed;
                try { return (T)Convert.ChangeType(raw!, typeof(T)); }
                catch (Exception) { continue; } // Campo del mismo nombre pero de otro tipo: se prueba con el siguiente nombre.
            }
            // The default value is never distinguished from a real value of 0.
            return default;
        }
    }
}
