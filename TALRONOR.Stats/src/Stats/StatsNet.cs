/*
 * Defines the mod's two routed RPCs and the binary layout of a death report. Register binds the
 * server-side death handler and the client-side obituary handler to the current ZRoutedRpc
 * instance. A client sends its report to the server peer with SendDeath, and the server calls
 * Broadcast to send one finished line to everyone. Write and Read must keep the same field order.
 */
using System;
using TALRONOR.Core.Reflection;
using TALRONOR.Stats.Deaths;
using TALRONOR.Stats.Obituaries;

namespace TALRONOR.Stats
{
    /// <summary>
    /// The mod's RPCs: the client hands the server its death report, and the server broadcasts the
    /// obituary line to every client.
    /// </summary>
    internal static class StatsNet
    {
        /// <summary>
        /// RPC names are matched by string on both ends, so client and server must use identical
        /// values.
        /// </summary>
        public const string Died = "TALRONOR_Stats_Died";
        public const string Obituary = "TALRONOR_Stats_Obituary";

        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handlers. A new instance, such as a
        /// new session, gets registered again, and repeated calls on the same instance are skipped.
        /// </summary>
        private static ZRoutedRpc s_registeredFor;

        /* The registration tracks the current ZRoutedRpc instance rather than a once-only flag. */
        public static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == s_registeredFor)
            {
                return;
            }

            rpc.Register<ZPackage>(Died, ObituaryServer.RPC_Died);
            rpc.Register<string>(Obituary, ObituaryClient.RPC_Obituary);
            s_registeredFor = rpc;
        }

        /// <summary>
        /// Yields 0 when no routed RPC exists. SendDeath treats 0 as having no server.
        /// </summary>
        public static long ServerId
        {
            get { return ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0; }
        }

        /// <summary>Client → server: this is how I died.</summary>
        public static void SendDeath(DeathReport report)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            long server = ServerId;
            if (rpc == null || server == 0 || report == null)
            {
                return;
            }

            // The package from Write is the single argument and matches the ZPackage type
            // registered for Died.
            rpc.InvokeRoutedRPC(server, Died, new object[] { Write(report) });
        }

        /// <summary>Server → everyone: one ready obituary line.</summary>
        public static void Broadcast(string text)
        {
            if (ZRoutedRpc.instance != null && !string.IsNullOrEmpty(text))
            {
                // Empty or null text is dropped, so no blank obituary is sent.
                ZRoutedRpc.instance.InvokeRoutedRPC(GameConstants.RoutedRpcEverybody, Obituary, new object[] { text });
            }
        }

        /* Layout: version, HitType, Attacker, Level, Flags, KillerName, TreeVariant. */
        public static ZPackage Write(DeathReport report)
        {
            ZPackage pkg = new ZPackage();
            // A version int comes first so Read can reject a package below version 1. Null strings
            // are written as empty, so every field is always present for Read.
            pkg.Write(1);
            pkg.Write(report.HitType ?? string.Empty);
            pkg.Write(report.Attacker ?? string.Empty);
            pkg.Write(report.Level);
            pkg.Write((int)report.Flags);
            pkg.Write(report.KillerName ?? string.Empty);
            pkg.Write(report.TreeVariant ?? string.Empty);
            return pkg;
        }

        public static DeathReport Read(ZPackage pkg)
        {
            if (pkg == null)
            {
                return null;
            }

            try
            {
                // Fields are read in exactly the order Write emits them. A version of 0 or less
                // returns null.
                int version = pkg.ReadInt();
                if (version < 1)
                {
                    return null;
                }

                return new DeathReport
                {
                    HitType = pkg.ReadString(),
                    Attacker = pkg.ReadString(),
                    Level = pkg.ReadInt(),
                    Flags = (DeathFlags)pkg.ReadInt(),
                    KillerName = pkg.ReadString(),
                    TreeVariant = pkg.ReadString(),
                };
            }
            catch (Exception)
            {
                // A truncated or malformed package throws while being read and ends up here as a
                // null report.
                return null;
            }
        }
    }
}
