using BepInEx;

namespace TALRONOR.Carto.Net
{
    /// <summary>
    /// Nombres de los RPC de Carto y su registro sobre <c>ZRoutedRpc.instance</c>.
    /// </summary>
    internal static class CartoNet
    {
        public const string Open = "TALRONOR_Carto_Open";          // dibujante → servidor : loc
        public const string Close = "TALRONOR_Carto_Close";        // dibujante → servidor : loc
        public const string Ops = "TALRONOR_Carto_Ops";            // dibujante → servidor : loc + paquete de operaciones
        public const string Undo = "TALRONOR_Carto_Undo";          // dibujante → servidor : loc
        public const string Snapshot = "TALRONOR_Carto_Snapshot";  // servidor → dibujante : loc + paquete del lienzo
        public const string Apply = "TALRONOR_Carto_Apply";        // servidor → dibujante : loc + paquete (eco/undo)
        public const string Drawers = "TALRONOR_Carto_Drawers";    // servidor → mapa      : loc + dibujantes
        public const string Denied = "TALRONOR_Carto_Denied";      // servidor → dibujante : loc + razón

        /// <summary>
        /// Instancia de ZRoutedRpc en la que ya se registró. Idempotente: al cambiar la instancia
        /// se registra en la nueva.
        /// </summary>
        private static ZRoutedRpc s_registeredFor;

        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Register may be called repeatedly. It does nothing until ZRoutedRpc exists, and
            // nothing again for the same instance, so handlers are never registered twice; a new
            // instance gets a fresh set.
            if (rpc == null || rpc == s_registeredFor) { return; }

            // Dibujante → servidor.
            rpc.Register<ZDOID>(Open, CanvasServer.RPC_Open);
            rpc.Register<ZDOID>(Close, CanvasServer.RPC_Close);
            rpc.Register<ZDOID, ZPackage>(Ops, CanvasServer.RPC_Ops);
            rpc.Register<ZDOID>(Undo, CanvasServer.RPC_Undo);
            // Servidor → dibujante / mapa.
            rpc.Register<ZDOID, ZPackage>(Snapshot, CanvasClient.RPC_Snapshot);
            rpc.Register<ZDOID, ZPackage>(Apply, CanvasClient.RPC_Apply);
            rpc.Register<ZDOID, string>(Drawers, CanvasClient.RPC_Drawers);
            rpc.Register<ZDOID, string>(Denied, CanvasClient.RPC_Denied);
            // Recorded only after every handler is in place, so an early call while the instance
            // is null simply retries on the next call.
            s_registeredFor = rpc;
        }

        /// <summary>Id del peer servidor, o 0 si no hay ZRoutedRpc todavía.</summary>
        public static long ServerId => ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0;

        /// <summary>Dibujante → servidor.</summary>
        public static void ToServer(string method, params object[] args)
        {
            if (ZRoutedRpc.instance != null)
            {
                // ServerId can only be 0 when the instance is null, and that case is excluded
                // here.
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, method, args);
            }
        }

        /// <summary>Servidor → un dibujante concreto.</summary>
        public static void ToPeer(long peer, string method, params object[] args)
        {
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, method, args);
            }
        }
    }
}
