using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TalronorHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALRONOR.Tests
{
    // Las partes se cargan una vez por ejecución, como en el anfitrión (servidor anfitrión, no dedicado).
    public sealed class Loaded : ILogListener
    {
        /// <summary>
        /// Guards the one-time start: the host and the chainloader must run only once per process.
        /// </summary>
        static readonly object s_lock = new object();
        static Loaded s_instance;
        public readonly List<LogEventArgs> Logs = new List<LogEventArgs>();

        public static Loaded Instance
        {
            get
            {
                lock (s_lock)
                {
                    if (s_instance == null)
                    {
                        // The listener is added before GameHost.Start, so log lines written while
                        // the host starts are captured too.
                        s_instance = new Loaded();
                        Logger.Listeners.Add(s_instance);
                        // A new temp folder each run, so config files from an earlier run are
                        // never read back.
                        string dir = Path.Combine(Path.GetTempPath(), "talronor-tests-" + Guid.NewGuid().ToString("N"));
                        GameHost.Start(dir, dedicated: false);
                        // Otro mod cargado junto a las partes (entrada de las pruebas de Locks).
                        BepInEx.Bootstrap.Chainloader.Load(new[] { typeof(Loaded).Assembly });
                    }
                    return s_instance;
                }
            }
        }

        /// <summary>
        /// Listeners may be called from other threads, so every access to Logs takes the same lock.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs e)
        {
            lock (Logs)
                Logs.Add(e);
        }

        /// <summary>
        /// mark comes from Mark. level is a flag mask, so an entry matches if it shares any bit
        /// with it.
        /// </summary>
        public List<string> LogsSince(int mark, LogLevel level)
        {
            lock (Logs)
                return Logs.Skip(mark).Where(e => (e.Level & level) != 0).Select(e => e.Data?.ToString()).ToList();
        }

        /// <summary>
        /// Take this before the action under test, then pass it to LogsSince to see only the lines
        /// written after it.
        /// </summary>
        public int Mark
        {
            get { lock (Logs) return Logs.Count; }
        }
    }
}

namespace TALRONOR.Tests
{
    using UnityEngine;

    public static class Net
    {
        // Un cliente que se conecta al servidor del proceso; el proceso sigue siendo el servidor.
        public static ZNet ConnectClient(string playerName, float bandwidth = 256 * 1024)
        {
            ZNet server = ZNet.instance;
            ZNet client = new GameObject("client " + playerName).AddComponent<ZNet>();
            client.m_isServer = false;
            client.m_playerName = playerName;
            server.MakeCurrent();
            client.Connect(server);
            // The frames let the handshake finish. After that, the new client's peer is taken to
            // be the last entry in m_peers.
            Frames.Run(10);
            ((LoopbackSocket)server.m_peers[server.m_peers.Count - 1].m_socket).m_bandwidth = bandwidth;
            return client;
        }

        public static void Drop(ZNet client)
        {
            Object.Destroy(client.gameObject);
            // Two frames let the server process the dropped connection.
            Frames.Run(2);
        }
    }
}

namespace TALRONOR.Tests
{
    using UnityEngine;

    public static class World
    {
        // El jugador local de este proceso (entrada de las pruebas).
        public static Player LocalPlayer(Vector3 position = default)
        {
            var go = new GameObject("Player");
            // The view gets its ZDO before the Player component is added.
            go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            var player = go.AddComponent<Player>();
            player.transform.position = position;
            player.SetLocalPlayer();
            return player;
        }

        // Pulsa una tecla durante un frame, como el jugador.
        public static void Key(KeyCode key)
        {
            Input.Press(key);
            Frames.Run();
            // Releasing after one frame means the next frame sees the key up, so toggles fire
            // once.
            Input.Release(key);
        }

        /// <summary>
        /// Returns null when no message has been shown.
        /// </summary>
        public static string LastMessage() => MessageHud.instance.m_shown.Count == 0 ? null : MessageHud.instance.m_shown[MessageHud.instance.m_shown.Count - 1];
    }
}
