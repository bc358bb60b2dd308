/*
 * Reports what kind of process is running. IsHeadless is computed once and cached, while the
 * server and client checks read ZNet on every access, so all four are false until a ZNet instance
 * exists.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TALRONOR.Core.Runtime;

/// <summary>What kind of process this is: headless, server, listen host or remote client.</summary>
internal static class Headless
{
    private static bool? s_isHeadless;

    public static bool IsHeadless
    {
        get
        {
            if (!s_isHeadless.HasValue)
            {
                // Either a null graphics device or Unity batch mode counts as headless.
                s_isHeadless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || Application.isBatchMode;
            }

            return s_isHeadless.Value;
        }
    }

    public static bool IsServerProcess => ZNet.instance != null && ZNet.instance.IsServer();

    public static bool IsDedicatedServer => ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated();

    public static bool IsListenHost => ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();

    public static bool IsRemoteClient => ZNet.instance != null && !ZNet.instance.IsServer();
}
