using BepInEx.Configuration;

namespace TALRONOR.Core.Runtime
{
    internal static class Headless
    {
        private static bool? s_isHeadless;

        public static bool IsHeadless
        {
            get
            {
                // Cached after the first read; a null graphics device or batch mode both count as
                // headless.
                if (!s_isHeadless.HasValue)
                    s_isHeadless = UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                                   || UnityEngine.Application.isBatchMode;
                return s_isHeadless.Value;
            }
        }

        // El server (o la parte server de una sesión local) es quien tiene ZNet instancia con IsServer() == true.
        public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();
        /// <summary>
        /// A listen host counts as a server but not as dedicated, so IsServerProcess is true for
        /// both of these.
        /// </summary>
        public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();
        public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();
        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
    }

    internal static class Keys
    {
        // Atajo pulsado en este frame con todos sus modificadores mantenidos (vía ZInput).
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            UnityEngine.KeyCode key = shortcut.MainKey;
            // Extra modifiers held down do not block a match. Only the listed modifiers must be
            // held.
            return key != UnityEngine.KeyCode.None
                && ZInput.GetKeyDown(key)
                && System.Linq.Enumerable.All(shortcut.Modifiers, m => ZInput.GetKey(m));
        }
    }
}
