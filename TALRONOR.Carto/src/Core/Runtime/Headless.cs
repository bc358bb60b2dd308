using UnityEngine;


namespace TALRONOR.Core.Runtime
{
    /// <summary>
    /// El guard de ejecución: sin dispositivo gráfico o en batch mode no hay UI.
    /// </summary>
    internal static class Headless
    {
        private static bool? s_isHeadless;

        public static bool IsHeadless
        {
            get
            {
                // Computed once: the graphics device and batch mode do not change while the
                // process runs.
                if (!s_isHeadless.HasValue)
                {
                    s_isHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                        || Application.isBatchMode;
                }
                return s_isHeadless.Value;
            }
        }

        /// <summary>Proceso servidor: dedicado o listen-host. Conservador: false mientras no haya ZNet.</summary>
        public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// All three checks are false until ZNet exists.
        /// </summary>
        public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

        public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

        /// <summary>
        /// False before ZNet exists, so a client not yet connected is not reported as remote.
        /// </summary>
        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
    }
}
