using UnityEngine;

namespace TALRONOR.Core.Runtime
{
    /// <summary>
    /// Tells what kind of process the mod runs in: headless, server, listen host or remote client.
    /// </summary>
    internal static class Headless
    {
        /// <summary>
        /// Null until first read, then cached for the rest of the process.
        /// </summary>
        private static bool? s_isHeadless;

        /// <summary>
        /// True with no graphics device or in batch mode; computed once.
        /// </summary>
        public static bool IsHeadless
        {
            get
            {
                if (!s_isHeadless.HasValue)
                {
                    // A Null graphics device or batch mode counts as headless.
                    s_isHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                        || Application.isBatchMode;
                }
                return s_isHeadless.Value;
            }
        }

        /// <summary>
        /// True when the network runs as a server, dedicated or hosted by a player.
        /// </summary>
        public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>True on a dedicated server.</summary>
        public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer()
            && ZNet.instance.IsDedicated();

        /// <summary>True when a player hosts the server.</summary>
        public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer()
            && !ZNet.instance.IsDedicated();

        /// <summary>True when connected as a client to another server.</summary>
        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
    }
}
