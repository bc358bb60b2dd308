/*
 * Drives connection remembering and the quick-join button end to end against one dedicated server
 * that is shared by every test in the class, named "Mi servidor", at host.example:2456. Each test
 * builds a minimal main menu, joins through the menu's own join path and checks three things: the
 * last-server file, the injected button and the console commands. The password store and the
 * last-server record format are also checked directly. The constructor and Dispose reset the host,
 * the profile list, the remembered server, the config switch and the leftover client objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using TALRONOR.Connect;
using TalronorHost;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class ConnectTests : IDisposable
    {
        readonly Loaded L = Loaded.Instance;
        /// <summary>
        /// Static so the listening server is created once and reused by every test instance; xUnit
        /// builds a new class instance per test.
        /// </summary>
        static ZNet s_remote;
        /// <summary>
        /// Location of the last-server record; its presence or absence is how the tests tell
        /// whether a join was remembered.
        /// </summary>
        static readonly string LastPath = Path.Combine(Paths.ConfigPath, "talronor.connect.last.txt");
        FejdStartup m_menu;

        public ConnectTests()
        {
            // Only the first test creates the remote; later tests find it already listening.
            if (s_remote == null)
            {
                s_remote = new GameObject("remote").AddComponent<ZNet>();
                s_remote.m_isDedicated = true;
                s_remote.Listen("host.example:2456", "Mi servidor");
            }
            GameHost.Server.MakeCurrent();
            // One profile, "ana", so profile index 0 in Join resolves to a real character and the
            // record stores that name.
            SaveSystem.s_playerProfiles = new System.Collections.Generic.List<PlayerProfile> { new PlayerProfile("ana") };
            // Clears any record left by an earlier test, so every test starts with no last server
            // and no quick-join button.
            GameHost.Run("talronor_connect_last forget");
        }

        /// <summary>
        /// Undoes what a test may have changed: the button switch, the client-side ZNet objects
        /// left by joins, and the menu.
        /// </summary>
        public void Dispose()
        {
            ConnectPlugin.QuickJoinButton.Value = true;
            // Only non-server instances are destroyed, so the shared remote created in the
            // constructor survives between tests.
            foreach (ZNet net in UnityEngine.Object.FindObjectsOfType<ZNet>(true).Where(n => !n.m_isServer))
                UnityEngine.Object.Destroy(net.gameObject);
            if (m_menu != null)
                UnityEngine.Object.Destroy(m_menu.gameObject);
            GameHost.Server.MakeCurrent();
            // Unity destroys objects at the end of a frame, so a frame is pumped before the next
            // test starts.
            Frames.Run();
        }

        // El menú principal del juego con su botón de empezar (entrada de la prueba).
        FejdStartup Menu()
        {
            var root = new GameObject("Menu");
            m_menu = root.AddComponent<FejdStartup>();
            m_menu.m_mainMenu = new GameObject("MainMenu", typeof(RectTransform));
            m_menu.m_mainMenu.transform.SetParent(root.transform);
            m_menu.m_menuList = new GameObject("MenuList", typeof(RectTransform));
            m_menu.m_menuList.transform.SetParent(m_menu.m_mainMenu.transform);
            m_menu.m_characterSelectScreen = new GameObject("SelectCharacter");
            m_menu.m_characterSelectScreen.SetActive(false);
            // The start button carries a gamepad hint and a localized label; the quick-join tests
            // check that neither is copied into the injected button.
            var start = new GameObject("StartGame", typeof(RectTransform), typeof(Button), typeof(UIGamePad));
            start.transform.SetParent(m_menu.m_menuList.transform);
            start.GetComponent<UIGamePad>().m_hint = new GameObject("hint");
            start.GetComponent<UIGamePad>().m_hint.transform.SetParent(start.transform);
            var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(Localize));
            label.transform.SetParent(start.transform);
            // A second entry after the start button lets the tests verify the quick-join button is
            // inserted between them, at sibling index 1.
            new GameObject("Settings", typeof(RectTransform), typeof(Button)).transform.SetParent(m_menu.m_menuList.transform);
            // One frame lets the menu's startup code run; that is where the quick-join button
            // appears if a last server is recorded.
            Frames.Run();
            return m_menu;
        }

        /// <summary>
        /// Reuses the current menu when one exists, so a test can join several times through the
        /// same FejdStartup.
        /// </summary>
        void Join(string host)
        {
            FejdStartup menu = m_menu ?? Menu();
            menu.m_profileIndex = 0;
            menu.m_joinServer = new ServerJoinData(new ServerJoinDataDedicated(host, 2456));
            menu.JoinServer();
            // Ten frames give the client time to reach Connected or fail before the assertions
            // read the status.
            Frames.Run(10);
        }

        [Fact]
        public void RealJoinThatConnectsIsRememberedOthersAreNot()
        {
            // An unreachable host ends in ErrorConnectFailed and must leave no record.
            Join("nadie.example");
            Assert.Equal(ZNet.ConnectionStatus.ErrorConnectFailed, ZNet.GetConnectionStatus());
            Assert.False(File.Exists(LastPath));

            // Un mundo propio: la entrada termina con este proceso como servidor.
            m_menu.gameObject.SetActive(true);
            m_menu.m_joinServer = new ServerJoinData(new ServerJoinDataDedicated("host.example", 2456));
            m_menu.JoinServer();
            // Cancelling the menu's pending invokes and switching back to the server stops this
            // join from completing as a client.
            m_menu.CancelInvoke();
            GameHost.Server.MakeCurrent();
            Frames.Run(3);
            Assert.False(File.Exists(LastPath));

            m_menu.gameObject.SetActive(true);
            Join("host.example");
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            Assert.False(ZNet.instance.IsServer());
            // Tab-separated fields in order: format version, kind, host, port, server name,
            // character, and a final field; the file ends with a newline.
            Assert.Equal("v1\tDedicated\thost.example\t2456\tMi servidor\tana\t1\n", File.ReadAllText(LastPath));
            LastServer back = LastServer.LoadFrom(LastPath);
            Assert.Equal(ServerKind.Dedicated, back.Kind);
            Assert.Equal("Mi servidor", back.Label);
        }

        [Fact]
        public void QuickJoinButtonStandsInTheMenuAndJoins()
        {
            // A successful join first writes the record; the menu is then rebuilt so its startup
            // sees that record.
            Join("host.example");
            GameHost.Server.MakeCurrent();
            UnityEngine.Object.Destroy(m_menu.gameObject);
            FejdStartup menu = Menu();

            Button[] buttons = menu.m_menuList.GetComponentsInChildren<Button>(true);
            Button quick = buttons.Single(b => b.name == "talronor_connect_quickjoin");
            Assert.True(quick.gameObject.activeSelf);
            // Index 1 places the button directly after StartGame and before Settings.
            Assert.Equal(1, quick.transform.GetSiblingIndex());
            Assert.Equal("Entrar a Mi servidor", quick.GetComponentInChildren<TMP_Text>().text);
            // With no Localize or UIGamePad on the copy, the literal "Entrar a Mi servidor" text
            // stays in place and no gamepad hint is duplicated.
            Assert.Empty(quick.GetComponentsInChildren<Localize>(true));
            Assert.Empty(quick.GetComponentsInChildren<UIGamePad>(true));
            Assert.Contains(quick, menu.m_menuButtons);

            // Clicking hides the main menu and fills the join data from the record, then the ten
            // frames complete the connection.
            quick.onClick.Invoke();
            Assert.False(menu.m_mainMenu.activeSelf);
            Assert.Equal("host.example", menu.m_joinServer.Dedicated.m_host);
            Frames.Run(10);
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());

            // El personaje guardado ya no existe: se abre la elección de personaje.
            GameHost.Server.MakeCurrent();
            menu.gameObject.SetActive(true);
            // With no profiles the stored character cannot be found, so the join is queued and
            // character selection opens instead.
            menu.m_profiles.Clear();
            quick.onClick.Invoke();
            Assert.True(menu.m_characterSelectScreen.activeSelf);
            Assert.Equal("host.example:2456", menu.m_queuedJoinServer.Address);

            // Turning the switch off hides the button at once and removes it from the menu's
            // button list, without rebuilding the menu.
            ConnectPlugin.QuickJoinButton.Value = false;
            Assert.False(quick.gameObject.activeSelf);
            Assert.DoesNotContain(quick, menu.m_menuButtons);
        }

        [Fact]
        public void ConsoleListsForgetsAndShowsLast()
        {
            Assert.Equal("talronor.connect: todavía no hay último servidor (entra una vez a uno).", GameHost.Run("talronor_connect_last").Single());
            Join("host.example");
            GameHost.Server.MakeCurrent();
            Assert.Equal("talronor.connect: último servidor = Mi servidor [Dedicated host.example:2456] con ana", GameHost.Run("talronor_connect_last").Single());
            // The forget command deletes the record file, which is what makes the button disappear
            // on the next menu build.
            Assert.Equal("talronor.connect: último servidor olvidado (el botón desaparece).", GameHost.Run("talronor_connect_last forget").Single());
            Assert.False(File.Exists(LastPath));

            Assert.StartsWith("talronor.connect: 0 servidores (", GameHost.Run("talronor_connect_list").Single());
            Assert.StartsWith("uso: talronor_connect_forget", GameHost.Run("talronor_connect_forget").Single());
            // Forgetting a password that was never stored reports it instead of failing, for one
            // address and for "all".
            Assert.Equal("talronor.connect: no había contraseña para host.example:2456", GameHost.Run("talronor_connect_forget host.example:2456").Single());
            Assert.Equal("talronor.connect: no había contraseña para all", GameHost.Run("talronor_connect_forget all").Single());
        }

        /// <summary>
        /// XORs each byte with 0x5A and reverses the order; applying it twice returns the input, so
        /// one function serves as both protect and unprotect.
        /// </summary>
        static byte[] Flip(byte[] b) => b.Select(x => (byte)(x ^ 0x5A)).Reverse().ToArray();

        [Fact]
        public void PasswordStoreSavesLoadsForgetsAndSkipsDamagedLines()
        {
            string path = Path.Combine(GameHost.Root, "passwords.txt");
            var store = new PasswordStore(Flip, Flip);
            // Keys are matched without regard to case ("Host.Example" is read back as
            // "host.example"), and a tab inside a value must survive the tab-separated file.
            store.Set("Host.Example:2456", "secreta");
            store.Set("otro:2457", "clave\tcon tab");
            store.SaveTo(path);
            // The plain password must not appear in the file, because values are passed through
            // the protect function before saving.
            Assert.DoesNotContain("secreta", File.ReadAllText(path));

            var back = new PasswordStore(Flip, Flip);
            File.AppendAllText(path, "sin-tabulador\nroto:1\t%%%no-base64\n\tvacio\n");
            // The three appended lines have no tab, a value that is not base64, and an empty key;
            // LoadFrom returns 3 for them while only the two good entries load.
            Assert.Equal(3, back.LoadFrom(path));
            Assert.Equal(2, back.Count);
            Assert.Equal("secreta", back.Get("host.example:2456"));
            Assert.Equal("clave\tcon tab", back.Get("OTRO:2457"));

            // Remove returns true only when an entry existed, so a second removal of the same key
            // returns false.
            Assert.True(back.Remove("otro:2457"));
            Assert.False(back.Remove("otro:2457"));
            back.SaveTo(path);
            // After saving the one remaining entry the file reloads with 0 skipped lines.
            Assert.Equal(0, new PasswordStore(Flip, Flip).LoadFrom(path));
            back.Clear();
            Assert.Null(back.Get("host.example:2456"));

            // When unprotect throws, the entry is dropped rather than failing the load, so Get
            // returns null.
            var wrongKey = new PasswordStore(Flip, _ => throw new InvalidOperationException());
            wrongKey.LoadFrom(path);
            Assert.Null(wrongKey.Get("host.example:2456"));
            // A tab in a key is refused because it would break the tab-separated line format.
            Assert.Throws<ArgumentException>(() => store.Set("a\tb", "x"));
        }

        [Fact]
        public void LastServerRejectsMalformedRecords()
        {
            // Rejected records: an unknown version, port 0, a Steam kind with a negative address,
            // and an unknown kind name.
            Assert.Null(LastServer.Parse("v2\tDedicated\th\t2456\tn\tc\t0"));
            Assert.Null(LastServer.Parse("v1\tDedicated\th\t0\tn\tc\t0"));
            Assert.Null(LastServer.Parse("v1\tSteam\t-12\t0\tn\tc\t0"));
            Assert.Null(LastServer.Parse("v1\tNadie\th\t1\tn\tc\t0"));
            // A leading BOM is ignored, the kind is matched without regard to case, extra trailing
            // fields are ignored, and an empty name makes the label fall back to "host:port".
            Assert.Equal("h:2456", LastServer.Parse("\uFEFFv1\tdedicated\th\t2456\t\tc\t0\textra").Label);
            var s = new LastServer { Kind = ServerKind.PlayFab, Address = "id\tcon\ntab", Name = "N" };
            // Tabs and newlines inside a field are written as spaces, so the record still parses
            // as one line.
            Assert.Equal("id con tab", LastServer.Parse(s.Serialize()).Address);
        }
    }
}
