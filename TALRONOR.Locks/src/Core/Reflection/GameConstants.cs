using System;
using System.Reflection;

namespace TALRONOR.Core.Reflection
{
    // Constantes que conviene LEER del juego en lugar de asumir: la versión de red y el id de
    // "todos los peers" en RPCs enrutados.
    internal static class GameConstants
    {
        private static uint? s_networkVersion;
        private static long? s_routedEverybody;

        public static uint NetworkVersion
        {
            get
            {
                // Cached on the first call, including the default of 0 if none of the names is
                // found.
                if (!s_networkVersion.HasValue)
                    s_networkVersion = ReadConstant<uint>(typeof(Version), "c_networkVersion", "m_networkVersion");
                return s_networkVersion.Value;
            }
        }

        public static long RoutedRpcEverybody
        {
            get
            {
                // The value 0 is returned and cached if the field is not found.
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
                    // Calls into the game can throw depending on the build; "?" keeps the startup
                    // log line from failing.
                    return Version.CurrentVersion.ToString();
                }
                catch (Exception)
                {
                    return "?";
                }
            }
        }

        // Lee una constante del juego probando nombres (la build cambia) y aceptando campos const/static/readonly.
        private static T ReadConstant<T>(Type type, params string[] names) where T : struct
        {
            foreach (string name in names)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field == null)
                    continue;
                // A const field has no storage to read, so its value comes from metadata instead.
                object raw = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                if (raw is T typed)
                    return typed;
                try
                {
                    return (T)Convert.ChangeType(raw, typeof(T));
                }
                catch (Exception) // tipo cambiado en la build -> probar el siguiente nombre
                {
                }
            }
            // Returns 0 for numeric types when no name yields a usable value; callers cannot tell
            // this from a real 0.
            return default(T);
        }
    }
}
