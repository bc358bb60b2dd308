/*
 * Exercises per-peer network telemetry through its console command. Each test connects clients,
 * creates ZDOs so there is data to send, advances frames, then parses the peer line that
 * `talronor_net` prints. The constructor zeroes the report interval and resets the counters.
 * Dispose restores the plugin settings, disconnects peers, destroys the client ZNet objects and
 * deletes every ZDO, so a test does not see the previous test's peers or objects. The tests cover
 * send counting, the periodic log and CSV, the owners breakdown, reset, the non-server answer, and
 * recording after the net is destroyed or disabled.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using TALRONOR.Net;
using TalronorHost;
using UnityEngine;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class NetTests : IDisposable
    {
        /// <summary>
        /// Shared log capture: Mark and LogsSince bracket the lines produced by one step.
        /// </summary>
        readonly Loaded L = Loaded.Instance;

        public NetTests()
        {
            NetPlugin.LogIntervalSeconds.Value = 0f;
            // Reset here so the turn and send counts in each test cover only that test's own
            // frames.
            GameHost.Run("talronor_net reset");
        }

        public void Dispose()
        {
            NetPlugin.Enabled.Value = true;
            NetPlugin.LogIntervalSeconds.Value = 0f;
            // Puts back the 60 fps frame time, which the periodic-report test changes to one
            // second.
            Time.deltaTime = 1f / 60f;
            // Back to server mode, which the console test switches off to check the answer given
            // off the server.
            ZNet.instance.m_isServer = true;
            foreach (ZNetPeer p in ZNet.instance.m_peers.ToArray())
                ZNet.instance.Disconnect(p);
            // Los clientes terminan su sesión: otra prueba no hereda su configuración recibida.
            foreach (ZNet client in UnityEngine.Object.FindObjectsOfType<ZNet>())
                if (client != ZNet.instance)
                    UnityEngine.Object.Destroy(client.gameObject);
            // Enumerates a copy, so the loop is unaffected if destroying a ZDO removes it from the
            // dictionary.
            foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values.ToArray())
                ZDOMan.instance.DestroyZDO(z);
        }

        /// <summary>
        /// Creates count ZDOs along the x axis, each carrying a zero-filled array of the given
        /// size. For example, AddZdos(200, 400) gives about 80 KB of blobs to sync.
        /// </summary>
        static void AddZdos(int count, int bytes)
        {
            for (int i = 0; i < count; i++)
                ZDOMan.instance.CreateNewZDO(new Vector3(i, 0f, 0f), 1).Set("blob", new byte[bytes]);
        }

        /// <summary>
        /// First console line with the name followed by " (", or null when the peer is not listed.
        /// </summary>
        static string PeerLine(string name) => GameHost.Run("talronor_net").FirstOrDefault(l => l.Contains(name + " ("));

        [Fact]
        public void EverySendToAPeerIsCounted()
        {
            // Throttled to 1024 bytes per second so the queued ZDO data outruns the client within
            // ten frames.
            ZNet client = Net.ConnectClient("Ana", bandwidth: 1024);
            AddZdos(200, 400);
            Frames.Run(10);
            string line = PeerLine("Ana");
            Assert.Matches(@"turnos=\d+ envíos=\d+", line);
            // turnos counts calls for the peer and envíos the calls that actually sent. The test
            // needs at least one turn per frame, at least one send, and never more sends than
            // turns.
            int calls = int.Parse(System.Text.RegularExpressions.Regex.Match(line, @"turnos=(\d+)").Groups[1].Value);
            int sent = int.Parse(System.Text.RegularExpressions.Regex.Match(line, @"envíos=(\d+)").Groups[1].Value);
            Assert.True(calls >= 10 && sent >= 1 && sent <= calls, line);
            // Con 1 KB/s la cola pasa de la ventana de 10 KB: las llamadas siguientes cuentan como bloqueadas.
            Assert.DoesNotContain("bloqueado=0%", line);
            // The test expects the ping reported by the connection, 20 ms.
            Assert.Contains("ping=20 ms", line);
            Assert.DoesNotContain("salida≈0.0 KB/s", line);
            // The client did receive objects, so the counting ran alongside real sync.
            Assert.True(client.m_zdoMan.m_objectsByID.Count > 0);
        }

        [Fact]
        public void PeriodicReportLogsWritesCsvAndDropsGonePeers()
        {
            // The CSV sits under the BepInEx config folder and is read after the run.
            string csv = Path.Combine(Paths.ConfigPath, "talronor.net", "telemetria.csv");
            ZNet bea = Net.ConnectClient("Bea");
            ZNet cai = Net.ConnectClient("Cai");
            AddZdos(5, 10);
            int mark = L.Mark;
            // El informe siguiente quedó programado con el intervalo anterior: se corre el reloj de segundo en segundo.
            Time.deltaTime = 1f;
            NetPlugin.LogIntervalSeconds.Value = 2f;
            // With 1 s frames and a 2 s interval, 70 frames produce many reports, yet the header
            // must appear exactly once.
            Frames.Run(70);
            var info = L.LogsSince(mark, LogLevel.Info);
            Assert.Contains(info, l => l.StartsWith("talronor.net: peers=2"));
            Assert.Contains(info, l => l.Contains("Bea ("));
            string[] rows = File.ReadAllLines(csv);
            Assert.Equal(PeerStats.CsvHeader, rows[0]);
            Assert.Equal(1, rows.Count(r => r == PeerStats.CsvHeader));
            // The second CSV column holds the peer name.
            Assert.Contains(rows, r => r.Split(';')[1] == "Cai");

            // After a peer drops, the next report counts one peer and leaves the dropped one out.
            Net.Drop(bea);
            mark = L.Mark;
            Frames.Run(5);
            info = L.LogsSince(mark, LogLevel.Info);
            Assert.Contains(info, l => l.StartsWith("talronor.net: peers=1"));
            Assert.DoesNotContain(info, l => l.Contains("Bea ("));
            // La ventana se reinicia en cada informe: dos turnos por ventana de dos segundos.
            Assert.Contains(info, l => l.Contains("Cai (") && l.Contains("turnos=2 "));
        }

        [Fact]
        public void ConsoleSnapshotOwnersResetAndClientAnswer()
        {
            ZNet client = Net.ConnectClient("Dan");
            AddZdos(3, 10);
            // Hands one of the three ZDOs to the client, giving a 2 to 1 owner split of 66% and
            // 33%.
            ZDOMan.instance.m_objectsByID.Values.First().SetOwner(client.GetUID());
            Frames.Run(5);
            string first = PeerLine("Dan");
            Frames.Run(5);
            string second = PeerLine("Dan");
            // Snapshots taken five frames apart differ, so the command reads live counters.
            Assert.NotEqual(first, second);

            var owners = GameHost.Run("talronor_net owners");
            Assert.Equal("talronor.net: 3 ZDO en memoria; por dueño:", owners[0]);
            Assert.Contains(owners, l => l.Trim().StartsWith("servidor: 2 (66") && l.EndsWith("%)"));
            Assert.Contains(owners, l => l.Trim().StartsWith("Dan: 1 (33"));

            // Reset answers with exactly one confirmation line.
            Assert.Equal("talronor_net: contadores reiniciados.", GameHost.Run("talronor_net reset").Single());
            // El comando corre y luego un frame: un turno desde el reinicio.
            Assert.Contains("turnos=1 ", PeerLine("Dan"));

            // Off the server, the command answers with a single notice instead of data.
            ZNet.instance.m_isServer = false;
            Assert.Equal("talronor_net: solo tiene datos en el servidor (o anfitrión).", GameHost.Run("talronor_net").Single());
        }

        [Fact]
        public void DestroyedNetClearsAndDisabledRecordsNothing()
        {
            ZNet client = Net.ConnectClient("Eva");
            AddZdos(3, 10);
            Frames.Run(5);
            Assert.DoesNotContain("turnos=0 ", PeerLine("Eva"));
            // Once the client's net is destroyed, its peer is still listed but with zero turns.
            UnityEngine.Object.Destroy(client.gameObject);
            Assert.Contains("turnos=0 ", PeerLine("Eva"));

            ZNet other = Net.ConnectClient("Fer");
            // With the plugin disabled and the counters reset, ZDOs still reach the client but no
            // turn is counted.
            NetPlugin.Enabled.Value = false;
            GameHost.Run("talronor_net reset");
            AddZdos(3, 10);
            Frames.Run(5);
            Assert.True(other.m_zdoMan.m_objectsByID.Count >= 3);
            Assert.Contains("turnos=0 ", PeerLine("Fer"));
        }
    }
}
