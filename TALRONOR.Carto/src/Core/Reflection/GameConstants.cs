using System;

namespace TALRONOR.Core.Reflection
{
    /// <summary>
    /// Game constants read by name at runtime instead of compiled in, because their values change between game builds.
    /// </summary>
    internal static class GameConstants
    {
        /// <summary>
        /// Both caches are filled on first read. A failed lookup caches default(T), so the field is
        /// never searched again.
        /// </summary>
        private static uint? s_networkVersion;
        private static long? s_routedEverybody;

        /// <summary>
        /// Tries the constant name first, then the field name, so either shape of the Version class
        /// resolves.
        /// </summary>
        public static uint NetworkVersion
            => s_networkVersion ?? (s_networkVersion = ReadConstant<uint>(typeof(Version), "c_networkVersion", "m_networkVersion")).Value;

        public static long RoutedRpcEverybody
            => s_routedEverybody ?? (s_routedEverybody = ReadConstant<long>(typeof(ZRoutedRpc), "Everybody")).Value;

        /// <summary>The game version as a <see cref="global::Version.CurrentVersion"/> string, or "?" on failure.</summary>
        public static string GameVersionString
        {
            get
            {
                try
                {
                    var current = Version.CurrentVersion;
                    return current.ToString();
                }
                catch (System.Exception)
                {
                    return "?";
                }
            }
        }

        /// <summary>Reads the first field that exists among the given names, as a value rather than a constant literal.</summary>
        private static T ReadConstant<T>(Type type, params string[] names) where T : struct
        {
            foreach (var name in names)
            {
                var field = type.GetField(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                                                System.Reflection.BindingFlags.NonPublic);
                if (field == null)
                {
                    continue;
                }

                // A const field has no storage, so its value comes from metadata. Any other field
                // is read as a static.
                var value = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                if (value is T typed)
                {
                    return typed;
                }

                try
                {
                    // Bridges width or sign differences, for example an int field read as uint. A
                    // failed conversion moves on to the next name.
                    return (T)Convert.ChangeType(value, typeof(T));
                }
                catch (Exception)
                {
                    // Fall through to the next candidate name.
                }
            }

            // No name matched or converted, so the result is zero for the numeric types used here.
            return default;
        }
    }
}
