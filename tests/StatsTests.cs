/*
 * Tests the stats plugin through a simulated game host. Each test works on a server-side local
 * player named Ana and causes damage, deaths, key presses, console commands and routed RPCs, then
 * runs frames and checks the stats window, the player's saved custom data, the chat buffer, the
 * message HUD and the log. The constructor and Dispose put shared static state back to a known
 * start and end, so tests do not see each other's config, UI flags or objects. To advance game
 * time, the tests set Time.deltaTime to 1 second, run frames, and set it back to 1/60. Die uses
 * this to get past the per-player obituary limit before each blow. OneLinePerCause loads templates
 * that print their cause, so each assertion can read which cause was chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using TALRONOR.Stats;
using TALRONOR.Stats.Obituaries;
using TalronorHost;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class StatsTests : IDisposable
    {
        /// <summary>
        /// Mark and LogsSince are used together so that a test reads only the log lines written
        /// after its own mark.
        /// </summary>
        readonly Loaded L = Loaded.Instance;
        readonly Player P;
        /// <summary>
        /// Every GameObject a test creates is added here so Dispose can destroy it; anything new
        /// left out of this list would carry over into later tests.
        /// </summary>
        readonly List<GameObject> m_objects = new List<GameObject>();
        static readonly string Templates = Path.Combine(Paths.ConfigPath, "talronor.stats.obituaries.txt");

        public StatsTests()
        {
            // The server host is made current first, so the player and chat set up below belong to
            // it; Send in the server test switches to a client and back.
            GameHost.Server.MakeCurrent();
            Game.instance.m_playerProfile = new PlayerProfile("Ana");
            P = World.LocalPlayer();
            P.m_playerName = "Ana";
            P.OnSpawned(true);
            m_objects.Add(P.gameObject);
            // Emptied so LastObituary sees only lines written by this test.
            Chat.instance.m_chatBuffer.Clear();
            // With 2 s, the 3 s that Die and the server test advance clears the limit, while the
            // 0.1 s of frames inside one Send does not.
            StatsPlugin.ReportCooldownSeconds.Value = 2f;
        }

        public void Dispose()
        {
            // Config entries are static, so each value a test may change is put back here;
            // otherwise a later test would start with obituaries off or the TopLeft channel.
            StatsPlugin.ObituariesEnabled.Value = true;
            StatsPlugin.ObituaryChannel.Value = ObituaryChannelMode.Chat;
            StatsPlugin.WindowScale.Value = 1f;
            StatsPlugin.TemplatesFile.Value = "talronor.stats.obituaries.txt";
            Minimap.s_open = false;
            global::Menu.s_visible = false;
            InventoryGui.instance.m_open = false;
            // Tests that jump the clock set it back themselves, but a failed assertion can leave
            // it at 1 s.
            Time.deltaTime = 1f / 60f;
            foreach (GameObject go in m_objects)
                UnityEngine.Object.Destroy(go);
            // Pressing F7 again hides a window the test left open, so the next test starts with it
            // closed.
            if (Visible)
                Key(KeyCode.F7);
            // One frame lets the destroys and the key press take effect.
            Frames.Run();
        }

        static void Key(KeyCode key) => World.Key(key);

        /// <summary>
        /// Searches inactive objects too, so a hidden window still resolves and Visible returns
        /// false for it instead of failing; returns null if the window was never built.
        /// </summary>
        static GameObject Window => UnityEngine.Object.FindObjectsOfType<RectTransform>(true).FirstOrDefault(t => t.name == "talronor_stats_window")?.gameObject;
        static bool Visible => Window != null && Window.activeSelf;
        /// <summary>
        /// Only active texts, in hierarchy order; tests read a value as the entry that follows its
        /// label.
        /// </summary>
        static List<string> Texts => Window.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToList();

        // Un banco de prueba: una plantilla por causa que dice la causa; acaba en "{asesino}.".
        void OneLinePerCause()
        {
            string file = Path.Combine(GameHost.Root, "esquelas-prueba.txt");
            // Each line reads "cause: <cause> {jugador} / {mob} / {asesino}.", so the output shows
            // the chosen cause in angle brackets; for example, a level 3 troll gives "<estrellas>
            // Ana / [$enemy_troll] / [$enemy_troll].".
            File.WriteAllText(file, string.Join("\n", CauseMap.KnownCauses.Select(c => c + ": <" + c + "> {jugador} / {mob} / {asesino}.")));
            StatsPlugin.TemplatesFile.Value = file;
            // The reload command loads the file at once instead of waiting for the file watcher.
            GameHost.Run("talronor_stats_reload");
        }

        // La última esquela del chat: "<remitente>: <texto>", sin los colores.
        static string LastObituary() => Chat.instance.m_chatBuffer.LastOrDefault(l => l.StartsWith("<color=orange>Valhalla</color>: "))
            ?.Replace("<color=#FFFFFFFF>", "").Replace("</color>", "").Replace("<color=orange>", "");

        Character Creature(string name, int level = 1, bool boss = false)
        {
            var go = new GameObject(name);
            // Gives the creature a ZDO at the origin, keyed by the name's stable hash; the wolf
            // case writes its tamed name into this ZDO.
            go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, name.GetStableHashCode());
            Character c = go.AddComponent<Character>();
            // The window lists this as "enemy_boar", and obituaries show it as "[$enemy_troll]".
            c.m_name = "$enemy_" + name.ToLowerInvariant();
            c.m_level = level;
            c.m_boss = boss;
            m_objects.Add(go);
            return c;
        }

        // Un golpe del juego al jugador local.
        void Hit(float damage, HitData.HitType type, Character attacker = null, float fire = 0f)
        {
            var hit = new HitData(damage) { m_hitType = type };
            // Fire is set apart from the base damage; the surtling case uses it before a Burning
            // death.
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(attacker);
            P.RPC_Damage(0L, hit);
            // The frame lets the plugin handle the hit before the caller reads chat or data.
            Frames.Run();
        }

        // Muere, y el reloj pasa el límite de una esquela por jugador; luego revive.
        string Die(Action blow)
        {
            // Three 1 s frames add 3 s, past the 2 s limit set in the constructor, so this death's
            // obituary is not dropped.
            Time.deltaTime = 1f;
            Frames.Run(3);
            Time.deltaTime = 1f / 60f;
            blow();
            // Read before reviving, so the line belongs to this death.
            string line = LastObituary();
            // Health and respawn are reset so the next Die hits a living player.
            P.m_health = 100f;
            P.OnSpawned(false);
            return line;
        }

        // El jugador mata a la criatura de un golpe.
        void Kill(Character victim)
        {
            var hit = new HitData(500f) { m_hitType = HitData.HitType.PlayerHit };
            hit.SetAttacker(P);
            // No frame is run here, unlike Hit; the kills are counted before the next call runs
            // frames.
            victim.RPC_Damage(0L, hit);
        }

        [Fact]
        public void WindowShowsKillsAndDeathCausesAndCloses()
        {
            // Two boars and one troll killed, then one death by a troll and one by a fall: 3
            // kills; in the bestiary, boar 2 kills and "-" deaths, troll 1 and 1; deaths by cause,
            // Enemigos 1 and Caídas 1.
            Kill(Creature("Boar"));
            Kill(Creature("Boar"));
            Kill(Creature("Troll"));
            Die(() => Hit(500f, HitData.HitType.EnemyHit, Creature("Troll")));
            Die(() => Hit(500f, HitData.HitType.Fall));
            StatsPlugin.WindowScale.Value = 1.5f;
            Key(KeyCode.F7);
            Assert.True(Visible);
            List<string> summary = Texts;
            Assert.Contains("Estadísticas de Ana", summary);
            Assert.Equal("3", summary[summary.IndexOf(StatsReport.KillsLabel) + 1]);
            // The scale is set on the window's direct child RectTransform, not on the window
            // object.
            Assert.Equal(Vector3.one * 1.5f, Window.GetComponentsInChildren<RectTransform>().First(t => t.parent == Window.transform).localScale);

            // Tabs are switched by clicking the Button that contains the label.
            Window.GetComponentsInChildren<TMP_Text>().First(t => t.text == "Bestiario").GetComponentInParent<Button>().onClick.Invoke();
            List<string> bestiary = Texts;
            Assert.Contains(bestiary, t => t.Contains("Criatura"));
            Assert.Equal(new[] { "enemy_boar", "2", "-", "enemy_troll", "1", "1" }, bestiary.SkipWhile(t => t != "enemy_boar").Take(6));
            Window.GetComponentsInChildren<TMP_Text>().First(t => t.text == "Muertes").GetComponentInParent<Button>().onClick.Invoke();
            List<string> deaths = Texts;
            Assert.Equal(new[] { "Enemigos", "1", "Caídas", "1" }, deaths.SkipWhile(t => !t.Contains("Muertes por causa")).Skip(1).Take(4));

            // Escape must close the window without also opening the game menu.
            Key(KeyCode.Escape);
            Assert.False(Visible);
            Assert.False(global::Menu.IsVisible());
            Key(KeyCode.F7);
            // An open minimap, and then an open inventory, must each hide the window.
            Minimap.s_open = true;
            Frames.Run();
            Assert.False(Visible);
            Minimap.s_open = false;
            Key(KeyCode.F7);
            InventoryGui.instance.m_open = true;
            Frames.Run(5);
            Assert.False(Visible);
        }

        [Fact]
        public void AliveStreakIsSavedAndResetByDeath()
        {
            // Twenty 1 s frames; the check is >= 19, so one second of slack is allowed.
            Time.deltaTime = 1f;
            Frames.Run(20);
            Time.deltaTime = 1f / 60f;
            var pkg = new ZPackage();
            P.Save(pkg);
            Assert.True(int.Parse(P.m_customData["talronor.stats.alive"]) >= 19);

            // Otro arranque del personaje: la racha sigue donde se guardó.
            Player again = World.LocalPlayer();
            m_objects.Add(again.gameObject);
            // The package is rewound so Load reads from its start.
            pkg.SetPos(0);
            again.Load(pkg);
            again.OnSpawned(true);
            Time.deltaTime = 1f;
            Frames.Run(5);
            Time.deltaTime = 1f / 60f;
            again.Save(new ZPackage());
            // Five more seconds on the loaded character: 19 + 5 gives >= 24, so the saved streak
            // was kept.
            Assert.True(int.Parse(again.m_customData["talronor.stats.alive"]) >= 24);

            again.RPC_Damage(0L, new HitData(500f) { m_hitType = HitData.HitType.Fall });
            again.Save(new ZPackage());
            // A death sets the current streak to "0", while alivebest keeps the longer run.
            Assert.Equal("0", again.m_customData["talronor.stats.alive"]);
            Assert.True(int.Parse(again.m_customData["talronor.stats.alivebest"]) >= 24);
        }

        [Fact]
        public void DeathCaptureBlamesTheRightCulprit()
        {
            OneLinePerCause();
            Character troll = Creature("Troll", level: 3);
            Assert.Equal("Valhalla: <estrellas> Ana / [$enemy_troll] / [$enemy_troll].", Die(() => Hit(500f, HitData.HitType.EnemyHit, troll)));
            // The killer is also recorded in the nemesis data.
            Assert.Contains("$enemy_troll", P.m_customData["talronor.stats.nemesis"]);

            Character king = Creature("Eikthyr", boss: true);
            Assert.StartsWith("Valhalla: <jefe>", Die(() => Hit(500f, HitData.HitType.EnemyHit, king)));
            Character wolf = Creature("Wolf");
            wolf.m_tamed = true;
            wolf.m_nview.GetZDO().Set(ZDOVars.s_tamedName, "Firulais");
            // The tamed name takes the place of the creature name in both {mob} and {asesino}.
            Assert.Equal("Valhalla: <mascota> Ana / Firulais / Firulais.", Die(() => Hit(500f, HitData.HitType.EnemyHit, wolf)));

            Player bjorn = World.LocalPlayer();
            bjorn.m_playerName = "Bjorn";
            m_objects.Add(bjorn.gameObject);
            // Bjorn comes from the same World.LocalPlayer call as P, so P is made local again
            // before the blow.
            P.SetLocalPlayer();
            Assert.StartsWith("Valhalla: <jugador> Ana / ", Die(() => Hit(500f, HitData.HitType.PlayerHit, bjorn)));

            // Being hit by yourself selects the uno_mismo template.
            Assert.StartsWith("Valhalla: <uno_mismo>", Die(() => Hit(500f, HitData.HitType.EnemyHit, P)));

            Character surtling = Creature("Surtling");
            Assert.Equal("Valhalla: <quemado_por> Ana / [$enemy_surtling] / [$enemy_surtling].", Die(() =>
            {
                // A small fire hit from the surtling, then a Burning death: the surtling is blamed
                // under quemado_por.
                Hit(5f, HitData.HitType.EnemyHit, surtling, fire: 5f);
                Hit(500f, HitData.HitType.Burning);
            }));
            Assert.Equal("Valhalla: <caida_empujado> Ana / [$enemy_troll] / [$enemy_troll].", Die(() =>
            {
                // A small troll hit just before a fall turns it into caida_empujado, with the
                // troll as killer.
                Hit(1f, HitData.HitType.EnemyHit, troll);
                Hit(500f, HitData.HitType.Fall);
            }));
            // 30 s here plus Die's 3 s goes past the 30 s DoT window the status command reports,
            // so the earlier push no longer counts and a plain fall gives caida.
            Time.deltaTime = 1f;
            Frames.Run(30);
            Time.deltaTime = 1f / 60f;
            Assert.StartsWith("Valhalla: <caida>", Die(() => Hit(500f, HitData.HitType.Fall)));
            // The Burning death is also stored in the deathmoves data.
            Assert.Contains("DeathByBurning", P.m_customData["talronor.stats.deathmoves"]);
        }

        // El informe de muerte tal como lo manda un cliente.
        static ZPackage Report(string hitType, string attacker, int level)
        {
            var pkg = new ZPackage();
            // Written in this order: the int 1, hit type name, attacker, level, the int 0 and two
            // empty strings.
            pkg.Write(1);
            pkg.Write(hitType);
            pkg.Write(attacker);
            pkg.Write(level);
            pkg.Write(0);
            pkg.Write("");
            pkg.Write("");
            return pkg;
        }

        [Fact]
        public void ServerComposesRateLimitsAndBroadcastsObituaries()
        {
            OneLinePerCause();
            ZNet client = Net.ConnectClient("Bea");
            m_objects.Add(client.gameObject);
            int mark = L.Mark;
            void Send()
            {
                // The RPC goes out as the client to the server peer; back on the server, six 1/60
                // s frames deliver it.
                client.MakeCurrent();
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "TALRONOR_Stats_Died", Report("Drowning", "", 1));
                GameHost.Server.MakeCurrent();
                Frames.Run(6);
            }
            Send();
            Assert.StartsWith("Valhalla: <ahogado> Bea / ", LastObituary());
            Assert.Contains(L.LogsSince(mark, LogLevel.Info), l => l.StartsWith("talronor.stats: esquela [Drowning] <ahogado> Bea"));
            Chat.instance.m_chatBuffer.Clear();
            // Sent about 0.1 s after the first, inside the 2 s limit, so it is dropped and logged.
            Send();
            Assert.Null(LastObituary());
            Assert.Contains(L.LogsSince(mark, LogLevel.Info), l => l == "talronor.stats: informe de muerte repetido de Bea (ignorado por límite de frecuencia).");

            // 3 s clears the limit, so only the disabled setting can stop this third report.
            Time.deltaTime = 1f;
            Frames.Run(3);
            Time.deltaTime = 1f / 60f;
            StatsPlugin.ObituariesEnabled.Value = false;
            Send();
            Assert.Null(LastObituary());
        }

        [Fact]
        public void ObituaryIsShownOnTheConfiguredChannel()
        {
            OneLinePerCause();
            MessageHud.instance.m_shown.Clear();
            // The console command builds a sample with a "[prueba]" prefix and the player "Vikingo
            // de prueba".
            GameHost.Run("talronor_stats_obituary quemado_por");
            Assert.Equal("Valhalla: [prueba] <quemado_por> Vikingo de prueba / [$enemy_surtling] / [$enemy_surtling].", LastObituary());
            // The Chat channel leaves the HUD untouched.
            Assert.Empty(MessageHud.instance.m_shown);
            StatsPlugin.ObituaryChannel.Value = ObituaryChannelMode.TopLeft;
            Chat.instance.m_chatBuffer.Clear();
            GameHost.Run("talronor_stats_obituary humo");
            Assert.Null(LastObituary());
            Assert.StartsWith("[prueba] <humo> Vikingo de prueba", MessageHud.instance.m_shown.Last());
            StatsPlugin.ObituaryChannel.Value = ObituaryChannelMode.Both;
            GameHost.Run("talronor_stats_obituary humo");
            Assert.NotNull(LastObituary());
            // Both puts a chat line and a second HUD message, after the one from the TopLeft step.
            Assert.Equal(2, MessageHud.instance.m_shown.Count);
        }

        [Fact]
        public void TemplateFileIsCreatedParsedAndReloaded()
        {
            string file = Path.Combine(GameHost.Root, "esquelas-nuevas.txt");
            // Deleted so that the reload has to create the file with the default text.
            File.Delete(file);
            StatsPlugin.TemplatesFile.Value = file;
            int mark = L.Mark;
            Assert.StartsWith("talronor.stats: 65 plantillas (32 causas) desde " + file, GameHost.Run("talronor_stats_reload").Single());
            Assert.Equal(TemplateBook.DefaultText, File.ReadAllText(file));
            // The default text must parse with no warnings.
            Assert.Empty(TemplateBook.Defaults().Warnings);

            mark = L.Mark;
            File.WriteAllText(file, "sin dos puntos\ninventada: hola {jugador}\nhumo: {jugador} tosió {nada}\nagua: {jugador} se mojó.\n");
            // This reload comes from the file watcher, so the loop polls up to 30 × 100 ms and
            // runs frames until a 2-template load is logged; the assertions below catch a timeout.
            for (int i = 0; i < 30 && !L.LogsSince(mark, LogLevel.Info).Any(l => l.StartsWith("talronor.stats: esquelas cargadas: 2 plantillas")); i++)
            {
                Thread.Sleep(100);
                Frames.Run();
            }
            Assert.Contains(L.LogsSince(mark, LogLevel.Info), l => l == "talronor.stats: el archivo de esquelas cambió; recargando.");
            List<string> warnings = L.LogsSince(mark, LogLevel.Warning);
            Assert.Contains(warnings, w => w.Contains("línea 1: falta 'causa:'"));
            Assert.Contains(warnings, w => w.Contains("línea 2: causa desconocida 'inventada'"));
            Assert.Contains(warnings, w => w.Contains("línea 3: marcador desconocido {nada}"));
        }

        [Fact]
        public void ConsoleCommands()
        {
            // Status line: version, obituaries flag, channel, DoT window and whether config is
            // ready; the second line describes the server.
            Assert.Equal("talronor.stats 0.1.2 | esquelas=True | canal=Chat | ventana DoT=30 s | config lista=True", GameHost.Run("talronor_stats")[0]);
            Assert.StartsWith("servidor: ", GameHost.Run("talronor_stats")[1]);
            Assert.StartsWith("talronor.stats: ", GameHost.Run("talronor_stats_reload").Single());
            Assert.StartsWith("[arbol] ", GameHost.Run("talronor_stats_obituary arbol").Single());
            // An unknown cause answers with the list of known causes.
            Assert.StartsWith("Causa desconocida. Causas: enemigo, estrellas", GameHost.Run("talronor_stats_obituary nada").Single());
        }
    }
}
