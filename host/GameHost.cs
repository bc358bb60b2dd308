using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace TalronorHost
{
    // Lo que hace el juego con el cargador de mods: carpeta BepInEx, plug-ins cargados y la escena del juego.
    public static class GameHost
    {
        public static bool Started { get; private set; }
        public static string Root { get; private set; }
        /// <summary>The process's own server (listen host or dedicated).</summary>
        public static ZNet Server { get; private set; }

        // Las partes del build: las assemblies TALRONOR.* junto al anfitrión, más el plug-in de sincronización.
        public static IEnumerable<Assembly> PartAssemblies()
        {
            yield return typeof(ConditionalConfigSync.ConfigSync).Assembly;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "TALRONOR.*.dll").OrderBy(f => f, StringComparer.Ordinal))
                if (!file.EndsWith(".Tests.dll", StringComparison.Ordinal))
                    yield return Assembly.Load(AssemblyName.GetAssemblyName(file));
        }

        public static void Start(string workDir, bool dedicated)
        {
            if (Started)
                return;
            Started = true;
            Root = Path.GetFullPath(workDir);
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            global::Utils.s_saveDataPath = Path.Combine(Root, "save");
            Application.isBatchMode = dedicated;
            SystemInfo.graphicsDeviceType = dedicated ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.OpenGLCore;

            Chainloader.Load(PartAssemblies());
            Frames.Run();

            // La escena del juego: red (servidor), mundo, interfaz y consola.
            Server = new GameObject("_NetScene").AddComponent<ZNet>();
            Server.m_isServer = true;
            Server.m_isDedicated = dedicated;
            var main = new GameObject("_GameMain");
            main.AddComponent<ZoneSystem>();
            main.AddComponent<RandEventSystem>();
            main.AddComponent<Game>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<ZNetScene>();
            var gui = new GameObject("_GameMain/GUI");
            gui.AddComponent<MessageHud>();
            gui.AddComponent<TextInput>();
            gui.AddComponent<Hud>();
            gui.AddComponent<TextViewer>();
            gui.AddComponent<Chat>();
            gui.AddComponent<global::Menu>();
            gui.AddComponent<InventoryGui>();
            new GameObject("Console").AddComponent<global::Console>();
            if (!dedicated)
            {
                // Un anfitrión juega: cámara del juego y jugador local.
                GameObject camera = new GameObject("Main Camera");
                camera.AddComponent<GameCamera>();
                camera.AddComponent<CameraEffects>();
                new GameObject("_Environment").AddComponent<EnvMan>();
                Game.instance.m_playerProfile = new PlayerProfile("jugador");
                Game.instance.SpawnPlayer(Vector3.zero);
            }
            Frames.Run(3);
        }

        // Una línea de consola; devuelve lo que el juego escribió en respuesta.
        public static List<string> Run(string line)
        {
            var console = global::Console.instance;
            int before = console.m_chatBuffer.Count;
            console.TryRunCommand(line);
            Frames.Run();
            return console.m_chatBuffer.Skip(before).ToList();
        }
    }
}
