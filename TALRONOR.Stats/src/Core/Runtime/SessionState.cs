/*
 * Small runtime queries that other code reads directly. Headless reports whether the process has
 * graphics and which network role it holds. Keys checks a configured shortcut against the game's
 * input. GameConstants reads network constants from the game's own types through reflection.
 * Headless and GameConstants cache each reflected or hardware value after its first read.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TALRONOR.Core.Runtime
{
    internal static class Headless
    {
        /// <summary>
        /// Null until the first read. After that the answer stays fixed for the life of the
        /// process.
        /// </summary>
        private static bool? s_isHeadless;

        /// <summary>True without a graphics device (server builds) or in -batchmode.</summary>
        public static bool IsHeadless
        {
            get
            {
                if (!s_isHeadless.HasValue)
                {
                    s_isHeadless = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                                   || UnityEngine.Application.isBatchMode;
                }

                return s_isHeadless.Value;
            }
        }

        /// <summary>
        /// These role checks are not cached. Each read queries ZNet.instance again, and all of them
        /// are false until it exists.
        /// </summary>
        public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();

        public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

        public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
    }

    internal static class Keys
    {
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            KeyCode key = shortcut.MainKey;
            // The main key must go down this frame while every listed modifier is held. Extra held
            // keys do not block a match.
            return key != KeyCode.None
                && ZInput.GetKeyDown(key, false)
                && shortcut.Modifiers.All(m => ZInput.GetKey(m, false));
        }
    }

}

namespace TALRONOR.Core.Reflection
{
    /// <summary>
    /// Reads the game's own network fingerprint from the installed assembly instead of trusting a constant
    /// compiled in from a build snapshot.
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
                {
                    // The field names are tried in order. If none resolves, the cached value is 0
                    // and it stays 0.
                    s_networkVersion = ReadConstant<uint>(typeof(Version), "c_networkVersion", "m_networkVersion");
                }

                return s_networkVersion.Value;
            }
        }

        /// <summary>
        /// Valheim's "to everyone" sender. It is assembly_valheim's own field and is read from the game
        /// instead of being duplicated as an unexplained literal in mod code.
        /// </summary>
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

        /// <summary>Main-menu style text for human-readable logs only.</summary>
        public static string GameVersionString
        {
            get
            {
                try
                {
                    GameVersion version = Version.CurrentVersion;
                    return version.ToString();
                }
                catch (Exception)
                {
                    return "?";
                }
            }
        }

        /// <summary>
        /// Returns the first named static field whose value is of type T or converts to it, and
        /// default(T) if none does.
        /// </summary>
        private static T ReadConstant<T>(Type type, params string[] names) where T : struct
        {
            foreach (string name in names)
            {
                System.Reflection.FieldInfo field = type.GetField(
                    name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (field == null)
                {
                    continue;
                }

                // A const field has no storage to read, so its value is taken from metadata. A
                // static field is read as a normal field.
                object value = field.IsLiteral ? field.GetRawConstantValue() : field.GetValue(null);
                if (value is T typed)
                {
                    return typed;
                }

                try
                {
                    // This covers a field of another numeric type. Example: an int field read as
                    // uint converts when its value is not negative.
                    return (T)Convert.ChangeType(value, typeof(T));
                }
                catch (Exception)
                {
                    continue;
                }
            }

            return default(T);
        }
    }
}
