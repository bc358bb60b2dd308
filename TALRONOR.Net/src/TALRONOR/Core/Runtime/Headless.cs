using UnityEngine;
using UnityEngine.Rendering;

namespace TALRONOR.Core.Runtime
{
    /// <summary>
    /// Detecta el servidor dedicado headless (sin ventana gráfica), para adaptar comportamiento.
    /// Combina <see cref="GraphicsDeviceType.Null"/> con <c>Application.isBatchMode</c>.
    /// </summary>
    internal static class Headless
    {
        private static bool? s_isHeadless;

        public static bool IsHeadless
        {
            get
            {
                // The result is computed once and cached for the whole process.
                if (s_isHeadless == null)
                {
                    // Either condition is enough: no graphics device, or running in batch mode.
                    s_isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                                   || Application.isBatchMode;
                }
                return s_isHeadless.Value;
            }
        }

        public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Servidor dedicado.</summary>
        public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

        /// <summary>Servidor con jugador delante: mismo binario, pero ahí la UI de los mods SÍ debe verse.</summary>
        public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

        public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
    }
}
