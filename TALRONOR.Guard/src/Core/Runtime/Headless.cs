/*
 * Answers runtime-role questions. The no-graphics-device or batch-mode check is cached after its
 * first read. The server, dedicated, listen-host and remote-client checks read the live network
 * instance on every call.
 */
using UnityEngine;

namespace TALRONOR.Core.Runtime
{
    internal static class Headless
    {
        private static bool? s_isHeadless;
        public static bool IsHeadless
        {
            get
            {
                if (!s_isHeadless.HasValue)
                {
                    s_isHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                                   || Application.isBatchMode;
                }

                return s_isHeadless.Value;
            }
        }

        public static bool IsServerProcess
        {
            // These return false while no network instance exists, so before connecting the
            // process counts as neither server nor client.
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        public static bool IsDedicatedServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.IsDedicated(); }
        }

        public static bool IsListenHost
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated(); }
        }

        public static bool IsRemoteClient
        {
            get { return ZNet.instance != null && !ZNet.instance.IsServer(); }
        }
    }
}
