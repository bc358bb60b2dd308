using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using TALRONOR.Guard;
using TALRONOR.Guard.Admission;
using TalronorHost;
using TMPro;
using UnityEngine;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class GuardTests : IDisposable
    {
        /// <summary>
        /// Log capture shared by every test.
        /// </summary>
        readonly Loaded L = Loaded.Instance;
        static string s_autoPolicy;
        readonly List<ZNet> m_clients = new List<ZNet>();

        public GuardTests()
        {
            GameHost.Server.MakeCurrent();
            // The first instance stores the policy generated from the loaded mods. Dispose writes
            // it back so each test starts from it.
            if (s_autoPolicy == null)
            {
                // La primera conexión del anfitrión carga la política (creada de los mods cargados).
                m_clients.Add(Net.ConnectClient("primero"));
                s_autoPolicy = File.ReadAllText(PolicyManager.PathToFile);
            }
        }

        /// <summary>
        /// HashMode is not reset here; the test that changes it restores it itself.
        /// </summary>
        public void Dispose()
        {
            GuardPlugin.SelfCheck.Value = SelfCheckMode.Strict;
            GuardPlugin.DebugThrowInValidator.Value = false;
            GuardPlugin.DebugDropChunk.Value = false;
            GuardPlugin.ClientRequireGuardServer.Value = true;
            GuardPlugin.DisconnectDelaySeconds.Value = 1.5f;
            GuardPlugin.UnknownMods.Value = UnknownModsMode.Reject;
            WritePolicy(s_autoPolicy);
            foreach (ZNet c in m_clients)
                UnityEngine.Object.Destroy(c.gameObject);
            GameHost.Server.MakeCurrent();
            // Two frames let the deferred Destroy calls take effect. The pending reason is then
            // drained so a leftover reason cannot satisfy the next test's Reason().
            Frames.Run(2);
            AdmissionCore.TakePendingReason(out _);
        }

        static void WritePolicy(string text)
        {
            File.WriteAllText(PolicyManager.PathToFile, text);
            GameHost.Run("talronor_guard_reload");
        }

        static Policy Auto() => Policy.Parse(s_autoPolicy, new List<string>());

        // Un cliente de este proceso entra; devuelve si el servidor lo tiene como peer listo.
        (ZNet client, bool admitted) Join(string name)
        {
            ZNet client = Net.ConnectClient(name);
            m_clients.Add(client);
            // A peer counts as admitted only when the server holds it as ready under that name.
            return (client, GameHost.Server.m_peers.Any(p => p.IsReady() && p.m_playerName == name));
        }

        static string Reason()
        {
            // Takes the stored refusal reason and clears it; fails when none is pending.
            Assert.True(AdmissionCore.TakePendingReason(out string reason));
            return reason;
        }

        [Fact]
        public void DedicatedServerCreatesPolicyAtStart()
        {
            string dir = Path.Combine(GameHost.Root, "dedicado");
            // A separate dedicated-server process. Closing its input after one command lets it
            // exit, so ReadToEnd returns.
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "TalronorHost.dll") + "\" --server --dir \"" + dir + "\"")
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using Process p = Process.Start(psi);
            p.StandardInput.WriteLine("talronor_guard_dump");
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            string file = Path.Combine(dir, "BepInEx", "config", PolicyManager.FileName);
            Assert.True(File.Exists(file), output);
            Assert.Contains("no existía política; se generó", output);
            Assert.Contains("talronor.guard = 0.1.2 | Exact |", File.ReadAllText(file));
            Assert.Contains("política v1 (", output);
        }

        [Fact]
        public void PolicyReloadsAfterAnEditAndKeepsTheOldOneOnError()
        {
            Policy edited = Auto();
            edited.Version = 7;
            int mark = L.Mark;
            File.WriteAllText(PolicyManager.PathToFile, edited.Serialize() + "línea sin igual\n");
            // Waits up to 30 × 100 ms for the file watcher, running frames so the change is picked
            // up. The bad line only warns; the rest still applies.
            for (int i = 0; i < 30 && PolicyManager.Current.Version != 7; i++)
            {
                Thread.Sleep(100);
                Frames.Run();
            }
            Assert.Equal(7, PolicyManager.Current.Version);
            Assert.Contains(L.LogsSince(mark, LogLevel.Warning), l => l.StartsWith("talronor.guard: política: línea ") && l.Contains("falta '='"));

            // Without a file the reload fails and version 7 stays in force.
            File.Delete(PolicyManager.PathToFile);
            mark = L.Mark;
            GameHost.Run("talronor_guard_reload");
            Assert.Equal(7, PolicyManager.Current.Version);
            Assert.Contains(L.LogsSince(mark, LogLevel.Error), l => l.Contains("error en la política") && l.Contains("se conserva la anterior"));
        }

        [Fact]
        public void SelfCheckRefusesEveryoneWhenStrictAndOnlyLogsWhenWarn()
        {
            Policy policy = Auto();
            policy.Required.Add(new RequiredEntry { Guid = "tests.nothere", Version = "1.0.0" });
            int mark = L.Mark;
            WritePolicy(policy.Serialize());
            Assert.Contains(L.LogsSince(mark, LogLevel.Error), l => l.StartsWith("talronor.guard: AUTOCOMPROBACIÓN: tests.nothere"));

            // In Strict mode a server that fails its own policy refuses every client, whatever
            // mods that client has.
            Assert.False(Join("Ana").admitted);
            Assert.Contains("El servidor está mal configurado (TELDEBEX Guard): tests.nothere 1.0.0 (no cargado en el servidor)", Reason());

            GuardPlugin.SelfCheck.Value = SelfCheckMode.Warn;
            Assert.False(Join("Bea").admitted);
            string reason = Reason();
            Assert.DoesNotContain("mal configurado", reason);
            Assert.Contains("Falta el mod requerido tests.nothere", reason);
        }

        [Fact]
        public void AdmissionAdmitsAMatchingClientAndRefusesWithReasons()
        {
            GuardPlugin.DisconnectDelaySeconds.Value = 0.5f;
            int mark = L.Mark;
            Assert.True(Join("Ana").admitted);
            Assert.Contains(L.LogsSince(mark, LogLevel.Info), l => l.StartsWith("TELDEBEX Guard: admitido 127.0.0.1:50000 (0.1.2) con "));

            Policy policy = Auto();
            // Each edit makes one mismatch: the pattern forbids talronor.drops, and talronor.locks
            // becomes unnamed. tests.nothere is missing, talronor.net wants 9.9.9, and
            // adminportals gets a hash that does not match.
            policy.Forbidden.Add(new PatternEntry { Pattern = "talronor.dro*", Note = "prueba" });
            policy.Required.RemoveAll(r => r.Guid == "talronor.locks");
            policy.Required.Add(new RequiredEntry { Guid = "tests.nothere", Version = "1.0.0" });
            policy.FindRequired("talronor.net").Version = "9.9.9";
            RequiredEntry hashed = policy.FindRequired("talronor.adminportals");
            hashed.Hashes.Clear();
            hashed.Hashes.Add(new string('0', 64));
            // Warn mode is needed because the server itself no longer meets this policy.
            GuardPlugin.SelfCheck.Value = SelfCheckMode.Warn;
            WritePolicy(policy.Serialize());

            mark = L.Mark;
            (ZNet client, bool admitted) = Join("Bea");
            Assert.False(admitted);
            string log = L.LogsSince(mark, LogLevel.Warning).Single(l => l.StartsWith("TELDEBEX Guard: rechazado"));
            foreach (string part in new[] { "forbidden talronor.drops", "unknown talronor.locks", "missing tests.nothere", "version talronor.net 9.9.9 (Exact)≠0.1.2", "hash talronor.adminportals" })
                Assert.Contains(part, log);
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.m_connectionStatus);
            Assert.StartsWith("El servidor rechazó tu conexión por los mods (TELDEBEX Guard 0.1.2, política 1):", Reason());

            // Conectado hasta que pasa el plazo; luego el servidor cierra.
            Assert.Contains(GameHost.Server.m_peers, p => p.m_socket.GetHostName() == "127.0.0.1:50000" && !p.IsReady());
            Frames.Run(40);
            Assert.DoesNotContain(GameHost.Server.m_peers, p => !p.IsReady());
            Assert.Empty(client.m_peers);

            policy = Auto();
            policy.FindRequired("talronor.adminportals").Hashes.Add(new string('0', 64));
            policy.FindRequired("talronor.adminportals").Hashes.RemoveWhere(h => h != new string('0', 64));
            WritePolicy(policy.Serialize());
            // The policy's only hash for adminportals is the one that does not match, so admission
            // here depends on hash checking being off.
            GuardPlugin.HashMode.Value = HashMode.Off;
            try { Assert.True(Join("Cai").admitted); }
            finally { GuardPlugin.HashMode.Value = HashMode.Strict; }
        }

        [Fact]
        public void UnknownModIsAdmittedAndLoggedWhenWarn()
        {
            Policy policy = Auto();
            policy.Required.RemoveAll(r => r.Guid == "talronor.locks");
            WritePolicy(policy.Serialize());
            GuardPlugin.UnknownMods.Value = UnknownModsMode.Warn;
            int mark = L.Mark;
            Assert.True(Join("Dan").admitted);
            Assert.Equal("talronor.guard: 127.0.0.1:50000 entra con un mod que la política no nombra: talronor.locks 0.1.2",
                L.LogsSince(mark, LogLevel.Warning).Single(l => l.Contains("no nombra")));
        }

        [Fact]
        public void ClientShowsTheReasonOnTheConnectionFailedPanel()
        {
            GuardPlugin.DebugThrowInValidator.Value = true;
            ZNet client = Join("Ana").client;
            var menu = new GameObject("Menu").AddComponent<FejdStartup>();
            menu.m_connectionFailedPanel = new GameObject("panel");
            menu.m_connectionFailedPanel.SetActive(false);
            menu.m_connectionFailedError = new GameObject("text").AddComponent<TextMeshProUGUI>();
            try
            {
                // The panel reads the reason from the current ZNet, so the client must be current.
                client.MakeCurrent();
                menu.ShowConnectError();
                string text = menu.m_connectionFailedError.text;
                Assert.StartsWith("[$error_incompatibleversion]\n\nEl servidor rechazó tu conexión", text);
                Assert.Contains("Error interno al validar tus mods", text);
                // The reason is shown once; a second call shows only the base error.
                menu.ShowConnectError();
                Assert.Equal("[$error_incompatibleversion]", menu.m_connectionFailedError.text);
            }
            finally
            {
                UnityEngine.Object.Destroy(menu.gameObject);
            }
        }

        [Fact]
        public void ClientRefusesAServerWithoutGuard()
        {
            bool Connect(out ZNet client)
            {
                var (serverSocket, clientSocket) = LoopbackSocket.Pair("127.0.0.1:50000");
                client = new GameObject("client").AddComponent<ZNet>();
                client.m_isServer = false;
                m_clients.Add(client);
                GameHost.Server.MakeCurrent();
                // Un servidor vanilla: contesta al handshake sin Hello de Guard.
                var vanilla = new ZRpc(serverSocket);
                bool peerInfo = false;
                vanilla.Register("ServerHandshake", rpc => rpc.Invoke("ClientHandshake", false, ""));
                vanilla.Register<ZPackage>("PeerInfo", (rpc, pkg) => peerInfo = true);
                client.OnNewConnection(new ZNetPeer(clientSocket, true));
                // Each round runs client frames, delivers the queued server traffic and runs the
                // stub, which is enough for the handshake to finish or be dropped.
                for (int i = 0; i < 6; i++)
                {
                    Frames.Run();
                    serverSocket.Deliver();
                    vanilla.Update(0f);
                }
                return peerInfo;
            }

            Assert.False(Connect(out ZNet refused));
            Assert.Empty(refused.m_peers);
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.m_connectionStatus);
            Assert.Equal("Este servidor no tiene TELDEBEX Guard; el perfil del grupo solo permite servidores con TELDEBEX Guard.", Reason());

            // Once the requirement is off, the same server is accepted.
            GuardPlugin.ClientRequireGuardServer.Value = false;
            Assert.True(Connect(out _));
        }

        [Fact]
        public void ConsoleDumpAndReload()
        {
            List<string> dump = GameHost.Run("talronor_guard_dump");
            Assert.StartsWith("talronor.guard 0.1.2 | política v1 (", dump[0]);
            Assert.Contains(dump, l => l.StartsWith("Mods cargados (") );
            Assert.Contains(dump, l => l.StartsWith("  talronor.locks 0.1.2 "));
            Assert.Contains("Dueños Harmony de RPC_PeerInfo: talronor.guard, _shudnal.ConditionalConfigSync", dump);

            Assert.Equal("talronor.guard: política recargada", GameHost.Run("talronor_guard_reload").Single());
            Policy policy = Auto();
            policy.Required.Add(new RequiredEntry { Guid = "tests.nothere", Version = "1.0.0" });
            File.WriteAllText(PolicyManager.PathToFile, policy.Serialize());
            Assert.Equal("talronor.guard: política recargada (AUTOCOMPROBACIÓN FALLIDA, ver log)", GameHost.Run("talronor_guard_reload").Single());
        }

        [Fact]
        public void DroppedChunkIsAnIncompleteManifest()
        {
            // A missing chunk must read as an incomplete manifest, not as a mismatch.
            GuardPlugin.DebugDropChunk.Value = true;
            Assert.False(Join("Ana").admitted);
            Assert.Contains("Tu cliente no envió la lista de mods", Reason());
        }

        [Fact]
        public void ManifestRoundTripsAndHmacCoversEveryField()
        {
            byte[] nonce = ManifestBuilder.RandomBytes(32);
            Manifest m = ManifestBuilder.Build(nonce, "0.1.2");
            Manifest back = Manifest.FromBytes(m.ToBytes());
            // The HMAC is keyed by the nonce. It survives a round trip, but a different nonce or
            // any changed field alters it.
            Assert.Equal(m.Hmac, back.ComputeHmac(nonce));
            Assert.NotEqual(m.Hmac, back.ComputeHmac(ManifestBuilder.RandomBytes(32)));
            back.Plugins[0].Version = "9";
            Assert.NotEqual(m.Hmac, back.ComputeHmac(nonce));

            // 20000 bytes in 8192-byte chunks give 8192 + 8192 + 3616, so 3 chunks.
            byte[] data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            List<byte[]> chunks = Chunker.Split(data, 8192);
            Assert.Equal(3, chunks.Count);
            var asm = new Chunker.Assembler();
            // Chunks may arrive in any order.
            Assert.True(asm.Add(2, 3, chunks[2]));
            Assert.True(asm.Add(0, 3, chunks[0]));
            Assert.False(asm.IsComplete);
            // A chunk whose total disagrees with the earlier chunks is refused, and the correct
            // one still completes the set.
            Assert.False(asm.Add(1, 4, chunks[1]));
            Assert.True(asm.Add(1, 3, chunks[1]));
            Assert.Equal(data, asm.Result());
        }
    }
}
