using UnityEngine;
using UnityEngine.Rendering;

namespace TALRONOR.Core.Runtime
{
    /// <summary>Detección de modo headless — la usan los servicios que no necesitan UI.</summary>
    internal static class Headless
    {
        private static bool? s_isHeadless;

        public static bool IsHeadless
        {
            get
            {
                // Checked once and cached for the life of the process.
                if (!s_isHeadless.HasValue)
                {
                    // A Null graphics device or batch mode both count as headless.
                    s_isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                                   || Application.isBatchMode;
                }
                return s_isHeadless.Value;
            }
        }

        /// <summary>Proceso que actúa como servidor: dedicado o jugador con el mundo abierto
        /// (host local). Mira <see cref="IsListenHost"/> / <see cref="IsDedicatedServer"/>
        /// para distinguir los dos casos cuando importe.</summary>
        public static bool IsServerProcess =>
            ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>Servidor dedicado: <c>IsServer()</c> e <c>IsDedicated()</c>.</summary>
        public static bool IsDedicatedServer =>
            ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

        /// <summary>Servidor que también es jugador (host local): <c>IsServer()</c> pero no
        /// dedicado. Distinto de <see cref="IsDedicatedServer"/>.</summary>
        public static bool IsListenHost =>
            ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

        /// <summary>Cliente de verdad: conectado a otro servidor, no es el servidor.</summary>
        public static bool IsRemoteClient =>
            ZNet.instance != null && !ZNet.instance.IsServer();
    }
}
