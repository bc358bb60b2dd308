/*
 * Exercises the admin-portal plugin on an in-process server and, once a test calls AsClient, on a
 * connected client. Tests build portal ZDOs with Portal, which records them for Dispose to
 * destroy. When hover, interact or teleport is needed, PortalObject wraps a ZDO in a scene object.
 * The constructor makes the server current, registers the portal prefab hash, sets the noportals
 * global key and fills the player history and admin list, so creator indices 0 and 2 count as
 * admins and 1 does not. Dispose makes the server current again before undoing config and state,
 * because a test may end with the client current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Splatform;
using TALRONOR.AdminPortals;
using TalronorHost;
using UnityEngine;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class AdminPortalsTests : IDisposable
    {
        /// <summary>
        /// Shared log capture: a test takes L.Mark before an action and then reads only the lines
        /// logged after it with LogsSince.
        /// </summary>
        readonly Loaded L = Loaded.Instance;
        /// <summary>
        /// Stable hash of the prefab name: the constructor adds it to PortalPrefabHash, and every
        /// ZDO made by Portal uses it as its prefab.
        /// </summary>
        static readonly int PortalHash = "portal_wood".GetStableHashCode();
        readonly List<ZDO> m_portals = new List<ZDO>();
        readonly List<GameObject> m_objects = new List<GameObject>();
        /// <summary>
        /// Set only by AsClient, so Dispose destroys a client object only when a test connected
        /// one.
        /// </summary>
        ZNet m_client;

        public AdminPortalsTests()
        {
            GameHost.Server.MakeCurrent();
            Game.instance.PortalPrefabHash.Add(PortalHash);
            // The tests expect that, with this key set, only portals built by an admin work.
            ZoneSystem.instance.SetGlobalKey(GlobalKeys.noportals);
            // Historia del mundo: 0 el anfitrión (admin por serlo), 1 un jugador, 2 un admin de la lista.
            ZNet.World.m_playerHistory = new List<PlayerHistoryEntry>
            {
                new PlayerHistoryEntry(UserInfo.GetLocalUser().UserId),
                new PlayerHistoryEntry(new PlatformUserID("Steam", "2")),
                new PlayerHistoryEntry(new PlatformUserID("Steam", "3")),
            };
            // An admin entry is the platform and the id joined by an underscore, which matches the
            // third history entry, Steam id 3.
            GameHost.Server.m_adminList = new List<string> { "Steam_3" };
        }

        public void Dispose()
        {
            // The server is made current first, so the config and the global key are reset there
            // even when the test ended on the client.
            GameHost.Server.MakeCurrent();
            AdminPortalsPlugin.AdminOnlyTravel.Value = false;
            AdminPortalsPlugin.LockTagsForNonAdmins.Value = false;
            ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.noportals);
            foreach (ZDO z in m_portals)
                ZDOMan.instance.DestroyZDO(z);
            if (m_client != null)
                UnityEngine.Object.Destroy(m_client.gameObject);
            // Every Player in the scene is also destroyed, so none carries over into the next
            // test.
            foreach (GameObject go in m_objects.Concat(UnityEngine.Object.FindObjectsOfType<Player>().Select(p => p.gameObject)))
                UnityEngine.Object.Destroy(go);
            // One frame lets the queued Destroy calls take effect before the next test starts.
            Frames.Run();
        }

        ZDO Portal(int creatorIndex, string tag, Vector3 pos = default)
        {
            // The creator index points into the player history set in the constructor, and the tag
            // is the name that pairing matches on.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, PortalHash);
            zdo.Set(ZDOVars.s_creatorIndex, creatorIndex);
            zdo.Set(ZDOVars.s_tag, tag);
            m_portals.Add(zdo);
            return zdo;
        }

        // El portal en la escena de este proceso, sobre su ZDO.
        TeleportWorld PortalObject(ZDO zdo)
        {
            var go = new GameObject("portal_wood(Clone)");
            // The view is given the ZDO directly, so TeleportWorld reads the same tag and
            // connection as the network data.
            go.AddComponent<ZNetView>().m_zdo = zdo;
            go.AddComponent<Piece>();
            m_objects.Add(go);
            return go.AddComponent<TeleportWorld>();
        }

        // Este proceso pasa a ser un cliente (no admin) conectado al servidor.
        void AsClient()
        {
            m_client = Net.ConnectClient("Ana");
            m_client.MakeCurrent();
        }

        /// <summary>
        /// Returns the portal this ZDO links to; IsNone means it has no link.
        /// </summary>
        static ZDOID Link(ZDO z) => z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

        [Fact]
        public void ServerPairsOnlyAdminPortalsAndUndoesOthers()
        {
            // Under tag a, the host's and the listed admin's portals must pair and the player's
            // must stay alone. Under tag b, an admin and player pair starts out linked by hand,
            // and ConnectPortals must undo that link.
            ZDO host = Portal(0, "a"), listed = Portal(2, "a"), player = Portal(1, "a");
            ZDO adminB = Portal(0, "b"), playerB = Portal(1, "b");
            Game.instance.SetConnection(adminB, playerB.m_uid, false);
            Game.instance.SetConnection(playerB, adminB.m_uid, false);

            Game.instance.ConnectPortals();

            Assert.Equal(listed.m_uid, Link(host));
            Assert.Equal(host.m_uid, Link(listed));
            Assert.True(Link(player).IsNone());
            Assert.True(Link(adminB).IsNone());
            Assert.True(Link(playerB).IsNone());
        }

        [Fact]
        public void GateIsPublishedAndClientActsOnlyOnATrueGate()
        {
            // Two server frames publish the gate, and after that the client shows this portal as
            // disabled.
            TeleportWorld tw = PortalObject(Portal(0, "libre"));
            Frames.Run(2);
            AsClient();
            Assert.Contains("Portales desactivados", tw.GetHoverText());

            // A private static flag is set through reflection. With it false, restarting the game
            // logs an error. A few frames later the client shows only the plain portal name,
            // because the gate it receives is no longer true.
            FieldInfo ok = typeof(AdminPortalsPlugin).GetField("ServerPatchesOk", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                ok.SetValue(null, false);
                GameHost.Server.MakeCurrent();
                int mark = L.Mark;
                Game.instance.Start();
                Assert.Contains(L.LogsSince(mark, LogLevel.Error), l => l.Contains("faltan parches de servidor"));
                Frames.Run(3);
                m_client.MakeCurrent();
                Assert.Equal("Portal \"libre\"", tw.GetHoverText());
            }
            finally
            {
                // The flag is restored and the game restarted, so later tests again get a true
                // gate.
                ok.SetValue(null, true);
                GameHost.Server.MakeCurrent();
                Game.instance.Start();
            }
        }

        [Fact]
        public void ClientTravelsThroughConnectedPortalUnlessRefused()
        {
            // The destination sits at 100, 0, 50 and is turned 90 degrees about y, so its forward
            // is plus x. The expected arrival point 101, 1, 50 is one unit along that forward and
            // one unit up.
            ZDO from = Portal(0, "t"), to = Portal(2, "t", new Vector3(100f, 0f, 50f));
            to.SetRotation(Quaternion.Euler(0f, 90f, 0f));
            Game.instance.ConnectPortals();
            AsClient();
            // The client's own copy of the source ZDO, so the teleport runs from the client side.
            TeleportWorld tw = PortalObject(m_client.m_zdoMan.GetZDO(from.m_uid));
            Player player = World.LocalPlayer();

            tw.Teleport(player);
            Assert.True(Vector3.Distance(new Vector3(101f, 1f, 50f), player.transform.position) < 0.01f, player.transform.position.ToString());

            player.transform.position = Vector3.zero;
            // A non-teleportable item makes the game refuse the second attempt with its noteleport
            // message, and the player stays at the origin.
            player.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_shared = { m_teleportable = false } });
            tw.Teleport(player);
            Assert.Equal("[$msg_noteleport]", World.LastMessage());
            Assert.Equal(Vector3.zero, player.transform.position);

            GameHost.Server.MakeCurrent();
            // Admin-only travel is switched on at the server and needs a few frames to reach the
            // client before the third attempt is refused.
            AdminPortalsPlugin.AdminOnlyTravel.Value = true;
            Frames.Run(3);
            m_client.MakeCurrent();
            tw.Teleport(player);
            Assert.Equal("Solo los administradores pueden usar los portales en este servidor", World.LastMessage());
            Assert.Equal(Vector3.zero, player.transform.position);
        }

        [Fact]
        public void NonAdminCannotPlaceAPortal()
        {
            // The portal object serves as the piece to place. The wall is a piece without
            // TeleportWorld, which the client may still place.
            TeleportWorld prefab = PortalObject(Portal(0, "p"));
            var plain = new GameObject("wood_wall");
            m_objects.Add(plain);
            AsClient();
            Player player = World.LocalPlayer();
            // Piece count taken beforehand, to show that the refused placement adds no piece.
            int pieces = UnityEngine.Object.FindObjectsOfType<Piece>().Length;

            Assert.False(player.TryPlacePiece(prefab.GetComponent<Piece>()));
            Assert.Equal("Solo un administrador puede construir portales en este servidor", World.LastMessage());
            Assert.Equal(pieces, UnityEngine.Object.FindObjectsOfType<Piece>().Length);

            Assert.True(player.TryPlacePiece(plain.AddComponent<Piece>()));
        }

        [Fact]
        public void HoverOfUnconnectedPortalExplainsAndRenameLocks()
        {
            // Portals a and b share a tag and pair. The lone portal has no partner, so its hover
            // adds the disabled note.
            ZDO a = Portal(0, "h"), b = Portal(0, "h"), lone = Portal(0, "solo");
            Game.instance.ConnectPortals();
            Assert.Equal("Portal \"h\"", PortalObject(a).GetHoverText());
            Assert.Equal("Portal \"solo\"\nPortales desactivados: solo funcionan los que construye un administrador", PortalObject(lone).GetHoverText());

            // With tag locking on, the host, who is an admin, still gets the rename prompt and can
            // enter a new name. After AsClient the same interact returns true but queues no prompt
            // and shows the refusal message.
            AdminPortalsPlugin.LockTagsForNonAdmins.Value = true;
            TeleportWorld tw = PortalObject(lone);
            Player player = World.LocalPlayer();
            Assert.True(tw.Interact(player, false, false));
            Assert.Same(tw, TextInput.instance.m_queuedSign);
            TextInput.instance.OnEnter("nuevo");
            Frames.Run(3);

            AsClient();
            Assert.True(tw.Interact(player, false, false));
            Assert.Null(TextInput.instance.m_queuedSign);
            Assert.Equal("Solo un administrador puede cambiar el nombre de los portales", World.LastMessage());
        }
    }
}
