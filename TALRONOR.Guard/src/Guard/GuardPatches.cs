/*
 * Harmony patches route every stage of a connection through AdmissionCore. New connections and the
 * server handshake are only reported to it. The client-handshake and RPC_PeerInfo prefixes return
 * its bool, which decides whether the original method runs, and the disconnect prefix drops
 * per-peer state. The PeerInfo prefix takes top priority and is ordered ahead of the config-sync
 * Harmony IDs declared here. Postfixes append a pending rejection reason to the version-error
 * panel and register the dump and reload console commands once.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Reflection;
using TALRONOR.Guard.Admission;

namespace TALRONOR.Guard
{
    /// <summary>
    /// Parches de <see cref="ZNet"/>, <see cref="FejdStartup"/> y <see cref="Terminal"/> que implementan
    /// la puerta de admisión de talronor.guard.
    /// </summary>
    internal static class GuardPatches
    {
        // IDs Harmony de los sincronizadores de configuración que también parchean RPC_PeerInfo.
        internal const string CcsHarmonyId = "_shudnal.ConditionalConfigSync";
        /// <summary>
        /// Same ID without the leading underscore; both spellings are listed so HarmonyBefore
        /// matches whichever one the sync mod registers.
        /// </summary>
        internal const string CcsHarmonyIdAlt = "shudnal.ConditionalConfigSync";
        internal const string ServerSyncHarmonyId = "org.bepinex.helpers.ServerSync";

        /// <summary>Nueva conexión: se pasa el peer a <see cref="AdmissionCore"/>.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection), new[] { typeof(ZNetPeer) })]
        private static class OnNewConnectionPatch
        {
            // Priority.First lets AdmissionCore see the peer before other prefixes. Exceptions are
            // logged and swallowed, so the original connection setup still runs.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                try { AdmissionCore.OnNewConnection(__instance, peer); }
                catch (Exception e) { GuardPlugin.Log.LogError($"talronor.guard: OnNewConnection: {e}"); }
            }
        }

        /// <summary>Handshake en el servidor: se notifica a <see cref="AdmissionCore"/> solo si somos servidor.</summary>
        [HarmonyPatch(typeof(ZNet), "RPC_ServerHandshake", new[] { typeof(ZRpc), typeof(string) })]
        private static class ServerHandshakePatch
        {
            [HarmonyPrefix]
            private static void Prefix(ZNet __instance, ZRpc rpc)
            {
                // The RPC handler can be invoked on a non-server instance; this check limits
                // admission bookkeeping to the server side.
                if (__instance.IsServer())
                {
                    AdmissionCore.OnServerHandshake(__instance, rpc);
                }
            }
        }

        /// <summary>
        /// Handshake en el cliente: <see cref="AdmissionCore"/> decide si se ejecuta el método original.
        /// Ante una excepción se deja pasar (fail-open).
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake", new[] { typeof(ZRpc), typeof(bool), typeof(string) })]
        private static class ClientHandshakePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                // True lets the original RPC_ClientHandshake run and false skips it. On an
                // exception it returns true, so the handshake proceeds as if no guard were
                // present.
                try { return AdmissionCore.OnClientHandshake(__instance, rpc); }
                catch (Exception e) { GuardPlugin.Log.LogError($"talronor.guard: ClientHandshake: {e}"); return true; }
            }
        }

        /// <summary>
        /// La puerta de <c>RPC_PeerInfo</c>: prioridad máxima y por delante de los sincronizadores de
        /// configuración. Ante una excepción, el servidor rechaza y el cliente deja pasar.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo", new[] { typeof(ZRpc), typeof(ZPackage) })]
        [HarmonyBefore(GuardPatches.CcsHarmonyId, GuardPatches.CcsHarmonyIdAlt, GuardPatches.ServerSyncHarmonyId)]
        private static class PeerInfoPatch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(ZNet __instance, ZRpc rpc)
            {
                // GateAllows returning false skips the original RPC_PeerInfo for this peer, so the
                // peer info is never processed.
                try { return AdmissionCore.GateAllows(__instance, rpc); }
                catch (Exception e)
                {
                    GuardPlugin.Log.LogError($"talronor.guard: excepción en la puerta de PeerInfo (se rechaza): {e}");
                    // On a server IsServer() is true, so the prefix returns false and the peer is
                    // refused. On a client it returns true, so a local error does not block
                    // joining.
                    return !__instance.IsServer(); // el servidor rechaza; el cliente deja pasar
                }
            }
        }

        /// <summary>Limpieza del estado por peer al desconectar.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect), new[] { typeof(ZNetPeer) })]
        private static class DisconnectPatch
        {
            [HarmonyPrefix]
            private static void Prefix(ZNetPeer peer)
            {
                // As a prefix this runs before the original Disconnect, while the peer object is
                // still intact, so AdmissionCore can discard its per-peer entry.
                AdmissionCore.OnDisconnect(peer);
            }
        }

        /// <summary>
        /// Cuando FejdStartup muestra el error de versión, anexa al texto del panel el motivo de
        /// rechazo pendiente.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError", new[] { typeof(ZNet.ConnectionStatus) })]
        private static class ShowConnectErrorPatch
        {
            [HarmonyPostfix]
            private static void Postfix(FejdStartup __instance, ZNet.ConnectionStatus statusOverride)
            {
                try
                {
                    // None means the caller gave no override, so the current global status is
                    // used. For example, ShowConnectError(None) after a version mismatch still
                    // resolves to ErrorVersion.
                    ZNet.ConnectionStatus status = statusOverride != ZNet.ConnectionStatus.None
                        ? statusOverride
                        : ZNet.GetConnectionStatus();
                    // Only a version error is paired with an admission reason; every other status
                    // leaves the panel text as the original set it.
                    if (status != ZNet.ConnectionStatus.ErrorVersion)
                    {
                        return;
                    }

                    // If the panel is missing, hidden, or has no text field, the method returns
                    // before TakePendingReason is called, so any reason stays pending.
                    if (__instance.m_connectionFailedPanel == null
                        || !__instance.m_connectionFailedPanel.activeSelf
                        || __instance.m_connectionFailedError == null)
                    {
                        return;
                    }

                    // When a reason is pending it goes after a blank line; for example,
                    // "Incompatible version" becomes "Incompatible version\n\n<reason>".
                    if (AdmissionCore.TakePendingReason(out string deniedMessage))
                    {
                        __instance.m_connectionFailedError.text =
                            __instance.m_connectionFailedError.text + "\n\n" + deniedMessage;
                    }
                }
                catch (Exception e)
                {
                    // Only a warning with the exception message is logged, since failing here
                    // affects just the text shown.
                    GuardPlugin.Log.LogWarning($"talronor.guard: no se pudo anexar el motivo al panel: {e.Message}");
                }
            }
        }

        /// <summary>
        /// Comandos de consola <c>talronor_guard_dump</c> y <c>talronor_guard_reload</c>, registrados tras
        /// <see cref="Terminal.InitTerminal"/>. Un único registro aunque se repita la inicialización.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class InitTerminalPatch
        {
            /// <summary>
            /// A static flag outlives terminal instances, so repeated InitTerminal calls do not
            /// create the commands a second time.
            /// </summary>
            private static bool s_registered;

            [HarmonyPostfix]
            private static void Postfix()
            {
                if (s_registered)
                {
                    return;
                }

                s_registered = true;

                new Terminal.ConsoleCommand("talronor_guard_dump",
                    "Muestra mods cargados (GUID, versión, hash), patchers, errores de dependencias, " +
                    "política y estado de talronor.guard",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // Each dump line is written both to the console that ran the command and
                        // to the plugin log.
                        foreach (string line in AdmissionCore.DumpLines())
                        {
                            args.Context.AddString(line);
                            GuardPlugin.Log.LogInfo(line);
                        }

                        try
                        {
                            // Looks up RPC_PeerInfo with the same signature PeerInfoPatch targets,
                            // so the report covers the method the gate patches.
                            MethodInfo target = AccessTools.DeclaredMethod(
                                typeof(ZNet), "RPC_PeerInfo",
                                new Type[] { typeof(ZRpc), typeof(ZPackage) });
                            // GetPatchInfo yields null for an unpatched method; that case prints
                            // "(sin parches)" instead of owners.
                            Patches patchInfo = target != null ? Harmony.GetPatchInfo(target) : null;
                            string owners = patchInfo == null ? "(sin parches)" : string.Join(", ", patchInfo.Owners);
                            args.Context.AddString($"Dueños Harmony de RPC_PeerInfo: {owners}");
                            if (patchInfo != null)
                            {
                                // Prefixes are listed from highest priority down. Each line shows
                                // the owner, its priority and any HarmonyBefore IDs, which shows
                                // whether the guard sits ahead of the sync mods.
                                foreach (Patch p in patchInfo.Prefixes.OrderByDescending(p => p.priority))
                                {
                                    args.Context.AddString(
                                        $"  prefix {p.owner} prioridad {p.priority}{(p.before != null && p.before.Length > 0 ? " before " + string.Join(",", p.before) : string.Empty)}");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A reflection failure is reported only in the console; the dump lines
                            // above were already printed.
                            args.Context.AddString($"(no se pudo leer la información de Harmony: {e.Message})");
                        }
                    });

                // onlyServer and onlyAdmin restrict this command to admins on the server.
                new Terminal.ConsoleCommand("talronor_guard_reload",
                    "Recarga talronor.guard.policy.cfg (solo servidor/admin)",
                    (Terminal.ConsoleEventArgs args) =>
                    {
                        // Reload uses the hash mode currently configured. The reply adds a marker
                        // when PolicyManager reports a failed self-check.
                        PolicyManager.Reload(GuardPlugin.HashMode.Value);
                        args.Context.AddString("talronor.guard: política recargada" +
                                               (PolicyManager.SelfCheckFailed ? " (AUTOCOMPROBACIÓN FALLIDA, ver log)" : string.Empty));
                    },
                    isCheat: false, isNetwork: false, onlyServer: true, isSecret: false, onlyAdmin: true);
            }
        }
    }
}
