/*
 * Runs mod admission between a Guard server and a Guard client over three RPCs. On the server,
 * OnNewConnection gives each connection a PeerState with a random nonce, and OnServerHandshake
 * sends the Hello once. Manifest chunks then collect in that peer's assembler, and GateAllows
 * reaches a verdict once and caches it. A rejection sends the rendered reasons and a version
 * error, and Tick closes the connection after a delay. On the client, the Hello's nonce is stored
 * per connection, and OnClientHandshake answers with a manifest bound to it, or refuses a server
 * that sent no Hello when that is required. Per-connection state is keyed by ZRpc and dropped in
 * OnDisconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using TALRONOR.Core.Harmony;

namespace TALRONOR.Guard.Admission
{
    /// <summary>
    /// La admisión de punta a punta. Servidor: un PeerState por conexión, el Hello (nonce y versión de
    /// Guard) antes del handshake del juego, el manifiesto por trozos y el veredicto en RPC_PeerInfo.
    /// Cliente: responde al Hello con su manifiesto y guarda el motivo de un rechazo para mostrarlo.
    /// </summary>
    public static class AdmissionCore
    {
        /// <summary>
        /// These RPC names must match on both sides. Each is registered in OnNewConnection and
        /// invoked by the other end.
        /// </summary>
        private const string RpcHello = "TalronorGuard_Hello";
        private const string RpcManifest = "TalronorGuard_Manifest";
        private const string RpcDenied = "TalronorGuard_Denied";
        /// <summary>
        /// Number of random bytes generated per connection and sent in the Hello.
        /// </summary>
        private const int NonceSize = 32;

        private static ManualLogSource s_log;
        /// <summary>
        /// Server side: admission state per connection, created in OnNewConnection or GateAllows
        /// and removed in OnDisconnect.
        /// </summary>
        private static readonly Dictionary<ZRpc, PeerState> s_peers = new Dictionary<ZRpc, PeerState>();
        /// <summary>Cliente: el Hello recibido de cada servidor (nonce y su versión de Guard).</summary>
        private static readonly Dictionary<ZRpc, KeyValuePair<byte[], string>> s_hellos = new Dictionary<ZRpc, KeyValuePair<byte[], string>>();
        /// <summary>
        /// Rejected peers waiting to be closed, each paired with the Time.time from which Tick may
        /// close it.
        /// </summary>
        private static readonly List<KeyValuePair<float, KeyValuePair<ZNet, ZNetPeer>>> s_disconnects = new List<KeyValuePair<float, KeyValuePair<ZNet, ZNetPeer>>>();
        /// <summary>
        /// Client side: the latest refusal reason, set by the server's Denied RPC or by a local
        /// refusal. TakePendingReason hands it out once.
        /// </summary>
        private static string s_pendingReason;

        /// <summary>
        /// Empty when the plugin instance is not available. The value is sent in the Hello and
        /// passed to the manifest and the validator.
        /// </summary>
        public static string GuardVersion =>
            GuardPlugin.Instance != null ? ManifestBuilder.VersionString(GuardPlugin.Instance.Info.Metadata) : string.Empty;

        public static void Init(ManualLogSource log)
        {
            s_log = log;
        }

        private static void Verbose(string message)
        {
            if (GuardPlugin.Verbose != null && GuardPlugin.Verbose.Value && s_log != null) s_log.LogInfo("talronor.guard: " + message);
        }

        /// <summary>Cierra las conexiones rechazadas cuyo plazo venció.</summary>
        public static void Tick()
        {
            // The loop runs backwards so RemoveAt does not skip entries. Example: a peer rejected
            // at Time.time 100 with a 2-second delay is closed by the first Tick at 102 or later.
            for (int i = s_disconnects.Count - 1; i >= 0; i--)
            {
                if (Time.time < s_disconnects[i].Key) continue;
                KeyValuePair<ZNet, ZNetPeer> target = s_disconnects[i].Value;
                s_disconnects.RemoveAt(i);
                // The entry is removed before disconnecting. If its ZNet is missing, the entry is
                // simply dropped.
                if (target.Key != null) target.Key.Disconnect(target.Value);
            }
        }

        public static void OnNewConnection(ZNet znet, ZNetPeer peer)
        {
            if (znet == null || peer == null) return;
            if (znet.IsServer())
            {
                // Ensures the policy is loaded with the current hash mode before this connection
                // can be judged.
                PolicyManager.EnsureLoaded(GuardPlugin.HashMode.Value);
                var state = new PeerState
                {
                    Nonce = ManifestBuilder.RandomBytes(NonceSize),
                    HostName = peer.m_socket != null ? peer.m_socket.GetHostName() : string.Empty,
                    Chunks = new Chunker.Assembler(),
                };
                // A reused ZRpc replaces any previous state.
                s_peers[peer.m_rpc] = state;
                // The handler captures this state, so chunks go to this connection's assembler
                // without a dictionary lookup.
                peer.m_rpc.Register<ZPackage>(RpcManifest, (rpc, pkg) => OnManifestChunk(state, pkg));
            }
            else
            {
                peer.m_rpc.Register<ZPackage>(RpcHello, (rpc, pkg) =>
                {
                    // Fields are read in the order OnServerHandshake writes them: nonce, then
                    // Guard version.
                    byte[] nonce = pkg.ReadByteArray();
                    string version = pkg.ReadString();
                    s_hellos[rpc] = new KeyValuePair<byte[], string>(nonce, version);
                    Verbose("Hello del servidor (Guard " + version + ")");
                });
                // The reason is only stored here. TakePendingReason picks it up later.
                peer.m_rpc.Register<string>(RpcDenied, (rpc, reason) => s_pendingReason = reason);
            }
        }

        private static void OnManifestChunk(PeerState state, ZPackage pkg)
        {
            // Fields are read in the order the client writes them: index, total, then the bytes.
            int index = pkg.ReadInt();
            int total = pkg.ReadInt();
            byte[] data = pkg.ReadByteArray();
            // A chunk the assembler refuses is only logged. If that leaves the manifest
            // incomplete, Verdict returns NoManifest.
            if (!state.Chunks.Add(index, total, data))
                Verbose("trozo de manifiesto descartado de " + state.HostName);
        }

        public static void OnServerHandshake(ZNet znet, ZRpc rpc)
        {
            // Nothing is sent for connections without state or after the Hello has gone out, so
            // repeated handshakes send it once.
            if (rpc == null || !s_peers.TryGetValue(rpc, out PeerState state) || state.HelloSent) return;
            var pkg = new ZPackage();
            pkg.Write(state.Nonce);
            pkg.Write(GuardVersion);
            rpc.Invoke(RpcHello, pkg);
            state.HelloSent = true;
            Verbose("Hello enviado a " + state.HostName);
        }

        /// <summary>Cliente: con Hello, envía el manifiesto y deja seguir el handshake; sin Hello, decide clientRequireGuardServer.</summary>
        public static bool OnClientHandshake(ZNet znet, ZRpc rpc)
        {
            // Without a stored Hello, the connection continues unless ClientRequireGuardServer is
            // set. In that case the reason is kept for display, the peer is disconnected, the
            // status is set to ErrorVersion, and false is returned.
            if (rpc == null || !s_hellos.TryGetValue(rpc, out KeyValuePair<byte[], string> hello))
            {
                if (!GuardPlugin.ClientRequireGuardServer.Value) return true;
                s_pendingReason = Texts.Get("talronor_guard_server_vanilla");
                s_log?.LogWarning("talronor.guard: " + s_pendingReason);
                ZNetPeer peer = znet.GetPeer(rpc);
                if (peer != null) znet.Disconnect(peer);
                ZNet.m_connectionStatus = ZNet.ConnectionStatus.ErrorVersion;
                return false;
            }

            // The manifest is built from the server's nonce, which is the value the server's HMAC
            // check uses, binding the manifest to this connection.
            Manifest manifest = ManifestBuilder.Build(hello.Key, GuardVersion);
            List<byte[]> chunks = Chunker.Split(manifest.ToBytes(), Chunker.DefaultChunkSize);
            // With DebugDropChunk on, the last chunk is held back, so the server receives one
            // chunk fewer than the total it is told.
            int send = GuardPlugin.DebugDropChunk.Value ? chunks.Count - 1 : chunks.Count;
            for (int i = 0; i < send; i++)
            {
                var pkg = new ZPackage();
                pkg.Write(i);
                pkg.Write(chunks.Count);
                pkg.Write(chunks[i]);
                rpc.Invoke(RpcManifest, pkg);
            }
            Verbose("manifiesto enviado: " + manifest.Plugins.Count + " plugins en " + send + "/" + chunks.Count + " trozos");
            return true;
        }

        /// <summary>Servidor: el veredicto antes de que el juego acepte al peer. El cliente siempre pasa.</summary>
        public static bool GateAllows(ZNet znet, ZRpc rpc)
        {
            // Clients always pass; only the server judges.
            if (!znet.IsServer()) return true;
            // A connection that OnNewConnection did not register gets a bare state with no nonce,
            // so it cannot pass the checks in Verdict.
            if (!s_peers.TryGetValue(rpc, out PeerState state))
            {
                state = new PeerState { Chunks = new Chunker.Assembler() };
                s_peers[rpc] = state;
            }
            // The verdict is computed once. Later calls repeat it from Rejected.
            if (state.Validated) return !state.Rejected;

            Manifest manifest = null;
            List<ReasonItem> reasons = Verdict(state, ref manifest);
            state.Manifest = manifest;
            state.Items = reasons;
            state.Validated = true;

            // The admin exemption runs after state.Items has stored the real reasons, and it only
            // clears the local list. The peer is admitted while its state keeps those reasons.
            if (reasons.Count > 0 && GuardPlugin.AdminExempt.Value && znet.IsAdmin(state.HostName))
            {
                s_log?.LogWarning("talronor.guard: admin exento " + state.HostName + " entra sin cumplir la política: " + Texts.Summary(reasons));
                reasons = new List<ReasonItem>();
            }

            // Shows "?" when no manifest could be read.
            string version = manifest != null ? manifest.GuardVersion : "?";
            if (reasons.Count == 0)
            {
                // Con UnknownMods=Warn el cliente entra, y cada mod que ninguna lista de la política nombra queda en el log.
                Policy policy = PolicyManager.Current;
                // Only in Warn mode, a plugin whose GUID no required, optional, forbidden or
                // server-only list names is logged but does not block entry.
                if (GuardPlugin.UnknownMods.Value == UnknownModsMode.Warn && policy != null && manifest != null)
                    foreach (PluginEntry p in manifest.Plugins)
                        if (!string.IsNullOrEmpty(p.Guid) && policy.FindRequired(p.Guid) == null && policy.FirstMatch(policy.ClientOptional, p.Guid) == null
                            && policy.FirstMatch(policy.Forbidden, p.Guid) == null && policy.FirstMatch(policy.ServerOnly, p.Guid) == null)
                            s_log?.LogWarning("talronor.guard: " + state.HostName + " entra con un mod que la política no nombra: " + p.Guid + " " + p.Version);
                s_log?.LogInfo(Texts.Get("talronor_guard_admitted_log", state.HostName, version, manifest != null ? manifest.Plugins.Count : 0));
                return true;
            }

            // Rejected makes later calls to GateAllows return false at once.
            state.Rejected = true;
            s_log?.LogWarning(Texts.Get("talronor_guard_rejected_log", state.HostName, version, Texts.Summary(reasons)));
            long policyVersion = PolicyManager.Current != null ? PolicyManager.Current.Version : 0;
            // The client receives the rendered reasons, with the Guard version and the policy
            // version (0 without a policy), before the version error.
            rpc.Invoke(RpcDenied, Texts.Render(reasons, GuardVersion, policyVersion));
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            ZNetPeer peer = znet.GetPeer(rpc);
            // Closing is left to Tick after DisconnectDelaySeconds rather than happening here.
            // Without a peer, nothing is queued.
            if (peer != null)
                s_disconnects.Add(new KeyValuePair<float, KeyValuePair<ZNet, ZNetPeer>>(Time.time + GuardPlugin.DisconnectDelaySeconds.Value, new KeyValuePair<ZNet, ZNetPeer>(znet, peer)));
            return false;
        }

        private static List<ReasonItem> Verdict(PeerState state, ref Manifest manifest)
        {
            // Checks run in order, and the first failure is returned alone: unapplied patches, a
            // failed strict self-check, an incomplete or unreadable manifest, an HMAC mismatch,
            // and then the policy validator.
            var reasons = new List<ReasonItem>();
            if (PatchUtil.IsDegraded)
            {
                reasons.Add(new ReasonItem(ReasonCode.ServerMisconfig, "talronor.guard", "", "", "parches sin aplicar: " + string.Join(" | ", PatchUtil.FailedTargets)));
                return reasons;
            }
            // A failed strict self-check returns a new list holding the self-check items as the
            // reasons.
            if (GuardPlugin.SelfCheck.Value == SelfCheckMode.Strict && PolicyManager.SelfCheckFailed)
                return new List<ReasonItem>(PolicyManager.SelfCheckItems);
            if (state.Chunks == null || !state.Chunks.IsComplete)
            {
                reasons.Add(new ReasonItem(ReasonCode.NoManifest));
                return reasons;
            }
            try
            {
                manifest = Manifest.FromBytes(state.Chunks.Result());
            }
            catch (Exception)
            {
                reasons.Add(new ReasonItem(ReasonCode.NoManifest, "", "", "", "manifiesto ilegible"));
                return reasons;
            }
            // Set only after the bytes have parsed as a manifest.
            state.ManifestReceived = true;
            // The HMAC is recomputed with this connection's nonce and compared ordinally. A
            // missing nonce also fails.
            if (state.Nonce == null || !string.Equals(manifest.ComputeHmac(state.Nonce), manifest.Hmac, StringComparison.Ordinal))
            {
                reasons.Add(new ReasonItem(ReasonCode.Hmac));
                return reasons;
            }
            try
            {
                // The debug switch throws here to reach the Internal branch below.
                if (GuardPlugin.DebugThrowInValidator.Value) throw new InvalidOperationException("debugThrowInValidator");
                return Validator.Run(PolicyManager.Current, manifest, new ValidatorSettings
                {
                    UnknownMods = GuardPlugin.UnknownMods.Value,
                    HashMode = GuardPlugin.HashMode.Value,
                    EnforcePatchersOverride = GuardPlugin.EnforcePatchers.Value,
                    OwnGuid = "talronor.guard",
                    OwnVersion = GuardVersion,
                });
            }
            catch (Exception e)
            {
                // Any exception from the validator becomes an Internal reason carrying its
                // message, so the peer is rejected.
                s_log?.LogError("talronor.guard: error interno validando a " + state.HostName + ": " + e.Message);
                reasons.Add(new ReasonItem(ReasonCode.Internal, "", "", "", e.Message));
                return reasons;
            }
        }

        public static void OnDisconnect(ZNetPeer peer)
        {
            // Removes both the server and the client entries for the connection. Queued
            // disconnects stay in s_disconnects until Tick handles them.
            if (peer == null || peer.m_rpc == null) return;
            s_peers.Remove(peer.m_rpc);
            s_hellos.Remove(peer.m_rpc);
        }

        /// <summary>Cliente: el motivo del último rechazo, una sola vez.</summary>
        public static bool TakePendingReason(out string reason)
        {
            // Reading clears the reason, so it is shown only once.
            reason = s_pendingReason;
            s_pendingReason = null;
            return !string.IsNullOrEmpty(reason);
        }

        public static IEnumerable<string> DumpLines()
        {
            Policy policy = PolicyManager.Current;
            // Status line with the Guard version, policy version and required count, file path,
            // and any self-check, error or degraded flags.
            yield return "talronor.guard " + GuardVersion + " | política " + (policy != null ? "v" + policy.Version + " (" + policy.Required.Count + " requeridos)" : "sin cargar")
                         + " " + PolicyManager.PathToFile
                         + (PolicyManager.SelfCheckFailed ? " | AUTOCOMPROBACIÓN FALLIDA" : string.Empty)
                         + (string.IsNullOrEmpty(PolicyManager.LastError) ? string.Empty : " | error: " + PolicyManager.LastError)
                         + (PatchUtil.IsDegraded ? " | DEGRADADO" : string.Empty);
            List<PluginEntry> plugins = ManifestBuilder.LoadedPlugins();
            yield return "Mods cargados (" + plugins.Count + "):";
            // Each hash is cut to its first 12 characters.
            foreach (PluginEntry p in plugins)
                yield return "  " + p.Guid + " " + p.Version + " " + (p.Sha256.Length > 12 ? p.Sha256.Substring(0, 12) : p.Sha256);
            List<KeyValuePair<string, string>> patchers = ManifestBuilder.ListPatchers();
            yield return "Patchers (" + patchers.Count + "):";
            foreach (KeyValuePair<string, string> p in patchers)
                yield return "  " + p.Key;
            yield return "Errores de dependencias (" + Chainloader.DependencyErrors.Count + "):";
            foreach (string e in Chainloader.DependencyErrors)
                yield return "  " + e;
            // Count of connections with admission state, plus those still waiting to be closed.
            yield return "Conexiones en admisión: " + s_peers.Count + (s_disconnects.Count > 0 ? " (" + s_disconnects.Count + " por cerrar)" : string.Empty);
        }
    }
}
