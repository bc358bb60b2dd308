using UnityEngine;
using UnityEngine.Rendering;

namespace TALRONOR.Core.Runtime
{
    /// <summary>
    /// Detección de servidor dedicado headless y roles de ejecución.
    /// </summary>
    internal static class Headless
    {
        private static bool? s_isHeadless;

        public static bool IsHeadless
        {
            get
            {
                // Computed once and cached; the graphics device and batch mode do not change while
                // the process runs.
                if (!s_isHeadless.HasValue)
                    s_isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                                || Application.isBatchMode;
                return s_isHeadless.Value;
            }
        }

        // ZNet.IsServer() retorna true en servidor dedicado Y en listen host.
        // La distinción: listen host tiene jugador local renderizando; dedicado no renderiza.
        public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();
        public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer()
                                                && ZNet.instance.IsDedicated();
        public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer()
                                           && !ZNet.instance.IsDedicated();
        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
    }
}
