using UnityEngine;
using UnityEngine.Rendering;

namespace TALRONOR.Core.Runtime;

/// <summary>
/// Papel del proceso: sin gráficos (servidor dedicado), servidor, anfitrión de escucha o cliente remoto.
/// </summary>
internal static class Headless
{
    static bool? s_isHeadless;

    /// <summary>Sin dispositivo gráfico o en modo por lotes.</summary>
    public static bool IsHeadless
    {
        get
        {
            // Se calcula una vez y se guarda.
            if (s_isHeadless == null)
                s_isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Application.isBatchMode;
            return s_isHeadless.Value;
        }
    }

    /// <summary>El proceso es el servidor.</summary>
    public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();

    /// <summary>El proceso es un servidor dedicado.</summary>
    public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

    /// <summary>Servidor de escucha: el servidor corre en el mismo proceso que el cliente del jugador.</summary>
    public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

    /// <summary>Cliente conectado a un servidor remoto.</summary>
    public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
}
