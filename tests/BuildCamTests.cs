/*
 * Drives the build camera plugin through its toggle key, console commands and config, with the
 * server as the current network instance. The constructor gives the local player a piece table
 * that stands for an equipped tool, a child MeshRenderer for checking that the body is hidden, and
 * a workbench at the origin. Dispose leaves the camera through the console, resets every changed
 * config value, input and flag, and destroys the objects. Active reads the second status line.
 * LockHeld looks for a child of the game camera whose name marks a camera lock; the refusal test
 * adds one under another owner's name to stand for a second camera.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using TALRONOR.BuildCam;
using TalronorHost;
using UnityEngine;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class BuildCamTests : IDisposable
    {
        readonly Loaded L = Loaded.Instance;
        readonly Player P;
        readonly CraftingStation m_bench;
        readonly Renderer m_body;

        public BuildCamTests()
        {
            GameHost.Server.MakeCurrent();
            P = World.LocalPlayer();
            // A non-null piece table counts as holding the hammer. Tests set it to null to put the
            // tool away.
            P.m_buildPieces = new PieceTable();
            // Child renderer of the player; the hide option is checked through its enabled flag.
            m_body = new GameObject("body").AddComponent<MeshRenderer>();
            m_body.transform.SetParent(P.transform, false);
            // The workbench is matched by its m_name and sits at the origin beside the player, so
            // it counts as in range until the player is moved.
            m_bench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
            m_bench.m_name = "$piece_workbench";
            Frames.Run();
        }

        public void Dispose()
        {
            // The camera is left first, so its lock, field of view and body renderer are restored
            // before the config values change.
            GameHost.Run("talronor_buildcam_exit");
            BuildCamPlugin.Enabled.Value = true;
            BuildCamPlugin.FieldOfView.Value = 0f;
            BuildCamPlugin.HideLocalPlayer.Value = false;
            BuildCamPlugin.IdleTimeoutSeconds.Value = 120f;
            BuildCamPlugin.StationRangeFromPlayer.Value = false;
            foreach (KeyCode k in new[] { KeyCode.W, KeyCode.Space })
                Input.Release(k);
            Input.SetAxis("Mouse X", 0f);
            Input.SetAxis("Mouse Y", 0f);
            Chat.instance.m_focused = false;
            Minimap.s_open = false;
            GameCamera.instance.m_freeFly = false;
            UnityEngine.Object.Destroy(P.gameObject);
            UnityEngine.Object.Destroy(m_bench.gameObject);
            Frames.Run();
        }

        /// <summary>
        /// Presses and releases F6, the key the tests use to toggle the camera.
        /// </summary>
        static void Toggle() => World.Key(KeyCode.F6);

        static bool Active => GameHost.Run("talronor_buildcam")[1].StartsWith("activa=True");
        static bool LockHeld => GameCamera.instance.transform.Cast<Transform>().Any(t => t.name.StartsWith("talronor_camera_lock:"));

        [Fact]
        public void ToggleKeyEntersAndLeaves()
        {
            Toggle();
            Assert.True(Active);
            Assert.Equal("Cámara de construcción activada", World.LastMessage());
            Assert.True(LockHeld);
            // While the chat has focus the key is ignored, so the camera stays on until focus is
            // dropped and the key is pressed again.
            Chat.instance.m_focused = true;
            Toggle();
            Assert.True(Active);
            Chat.instance.m_focused = false;
            Toggle();
            Assert.False(Active);
            Assert.Equal("Cámara de construcción desactivada", World.LastMessage());
        }

        [Fact]
        public void RefusalsGiveTheirMessage()
        {
            // Applies one blocking condition, presses the toggle and undoes the condition. The
            // camera must still be off, and the message shown is returned.
            string Refused(Action set, Action unset)
            {
                set();
                Toggle();
                unset();
                Assert.False(Active);
                return World.LastMessage();
            }
            Assert.Equal("El servidor tiene desactivada la cámara de construcción", Refused(() => BuildCamPlugin.Enabled.Value = false, () => BuildCamPlugin.Enabled.Value = true));
            Assert.Equal("No puedes usar la cámara estando muerto", Refused(() => P.m_health = 0f, () => P.m_health = 100f));
            Assert.Equal("No disponible mientras nadas", Refused(() => P.m_swimming = true, () => P.m_swimming = false));
            Assert.Equal("No disponible mientras te teletransportas", Refused(() => P.m_teleporting = true, () => P.m_teleporting = false));
            Assert.Equal("Baja del barco, la montura o el asiento primero", Refused(() => P.m_sitting = true, () => P.m_sitting = false));
            Assert.Equal("Sal antes de la cámara libre del juego", Refused(() => GameCamera.instance.m_freeFly = true, () => GameCamera.instance.m_freeFly = false));
            Assert.Equal("Cierra el menú o la ventana abierta primero", Refused(() => Minimap.s_open = true, () => Minimap.s_open = false));
            // For an enemy sensed 3 s ago, the message reports 7 s of lock left.
            Assert.Equal("Hay enemigos cerca: cámara bloqueada 7 s", Refused(() => P.m_timeSinceSensed = 3f, () => P.m_timeSinceSensed = 1000f));
            // At 100 units along x the player is out of the workbench's range.
            Assert.Equal("Necesitas un banco de trabajo en rango", Refused(() => P.transform.position = new Vector3(100f, 0f, 0f), () => P.transform.position = Vector3.zero));
            Assert.Equal("Equipa el martillo (o la herramienta de construcción) primero", Refused(() => P.m_buildPieces = null, () => P.m_buildPieces = new PieceTable()));
            GameObject other = null;
            // A lock child under another owner's name stands for a different camera holding the
            // view.
            Assert.Equal("Otra cámara de TELDEBEX está en uso", Refused(
                () => (other = new GameObject("talronor_camera_lock:talronor.photo")).transform.SetParent(GameCamera.instance.transform, false),
                () => UnityEngine.Object.Destroy(other)));

            // A second ZNet that is not a server. While it is current there is no server config
            // yet, so entering is refused with the waiting message.
            ZNet client = new GameObject("client").AddComponent<ZNet>();
            client.m_isServer = false;
            try
            {
                Assert.Equal("Esperando la configuración del servidor…", Refused(() => client.MakeCurrent(), () => GameHost.Server.MakeCurrent()));
            }
            finally { UnityEngine.Object.Destroy(client.gameObject); }
        }

        [Fact]
        public void FreeCameraMovesTurnsAndStaysInsideItsLimits()
        {
            // Field of view 80 and hiding the body take effect on entry and are checked after 30
            // frames of W.
            BuildCamPlugin.FieldOfView.Value = 80f;
            BuildCamPlugin.HideLocalPlayer.Value = true;
            Toggle();
            Transform cam = GameCamera.instance.transform;
            Vector3 start = cam.position;
            Vector3 body = P.transform.position;
            Input.Press(KeyCode.W);
            Frames.Run(30);
            // W moves the camera more than 2 units toward plus z in 30 frames, while the player's
            // body stays where it was.
            Assert.True(cam.position.z > start.z + 2f, cam.position.ToString());
            Assert.Equal(body, P.transform.position);
            Assert.Equal(80f, GameCamera.instance.m_camera.fieldOfView);
            Assert.False(m_body.enabled);

            // Holding W for 400 more frames tests the leash: the camera stays within 26 units of
            // the player's eye.
            Frames.Run(400);
            Assert.True(Vector3.Distance(cam.position, P.m_eye.position) <= 26f);
            Input.Release(KeyCode.W);

            // Mouse Y of -80 over three frames pitches the view until forward is within about 26
            // degrees of straight down, a dot product above 0.9. Mouse X then turns the camera but
            // leaves the player's look direction at 0.
            Input.SetAxis("Mouse Y", -80f);
            Frames.Run(3);
            Input.SetAxis("Mouse Y", 0f);
            Input.SetAxis("Mouse X", 90f);
            Frames.Run();
            Input.SetAxis("Mouse X", 0f);
            Assert.True(Vector3.Dot(cam.forward, Vector3.down) > 0.9f);
            Assert.Equal(0f, P.m_lookDir.x);
            // Flying forward while looking down must stop at the floor: the camera ends no lower
            // than y 1, give or take 0.001.
            Input.Press(KeyCode.W);
            Frames.Run(300);
            Input.Release(KeyCode.W);
            Assert.True(cam.position.y >= 1f - 1e-3f, cam.position.ToString());
        }

        [Fact]
        public void BuildReachIsWidenedWhileActive()
        {
            // A piece 20 units ahead of the eye is out of the normal build ray before entry and is
            // hit once the camera is on.
            Vector3 ahead = P.m_eye.position + P.m_eye.forward * 20f;
            var piece = new GameObject("wood_wall").AddComponent<Piece>();
            piece.transform.position = ahead;
            Assert.False(P.PieceRayTest(out _, out _, out _, out _, out _, false));
            Toggle();
            Assert.True(P.PieceRayTest(out Vector3 point, out _, out Piece hit, out _, out _, false));
            Assert.Same(piece, hit);
            // m_maxPlaceDistance still reads 8 while the piece at 20 units is reachable, and again
            // after removing it, so the wider reach does not come from that field.
            Assert.Equal(8f, P.m_maxPlaceDistance);
            Assert.True(P.CopyPiece());
            // The hover update is run by hand, so m_hoveringPiece is set before RemovePiece.
            P.UpdateWearNTearHover();
            Assert.Same(piece, P.m_hoveringPiece);
            Assert.True(P.RemovePiece());
            Assert.Equal(8f, P.m_maxPlaceDistance);
        }

        [Fact]
        public void StationRangeCountsFromThePlayer()
        {
            // A point 60 units from the bench. With the option off, the station is looked up from
            // that point and missed. With it on, the lookup counts from the player at the origin
            // and finds the bench. After exit it misses again.
            var far = new Vector3(60f, 0f, 0f);
            Toggle();
            Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_workbench", far));
            BuildCamPlugin.StationRangeFromPlayer.Value = true;
            Assert.Same(m_bench, CraftingStation.HaveBuildStationInRange("$piece_workbench", far));
            GameHost.Run("talronor_buildcam_exit");
            Assert.Null(CraftingStation.HaveBuildStationInRange("$piece_workbench", far));
        }

        [Fact]
        public void AutomaticExitsRestoreTheView()
        {
            BuildCamPlugin.FieldOfView.Value = 80f;
            BuildCamPlugin.HideLocalPlayer.Value = true;
            // Enters, waits two frames, applies the cause, waits two frames and undoes it. It then
            // checks that the camera is off, the field of view is back to 65, the body is shown
            // and no lock remains.
            string Exit(Action cause, Action undo)
            {
                Toggle();
                Frames.Run(2);
                Assert.True(Active);
                cause();
                Frames.Run(2);
                undo();
                Assert.False(Active);
                Assert.Equal(65f, GameCamera.instance.m_camera.fieldOfView);
                Assert.True(m_body.enabled);
                Assert.False(LockHeld);
                return World.LastMessage();
            }
            Assert.Equal("Cámara cerrada: el servidor la ha desactivado", Exit(() => BuildCamPlugin.Enabled.Value = false, () => BuildCamPlugin.Enabled.Value = true));
            Assert.Equal("Cámara cerrada: has guardado el martillo", Exit(() => P.m_buildPieces = null, () => P.m_buildPieces = new PieceTable()));
            Assert.Equal("Cámara cerrada: enemigo cerca", Exit(() => P.m_timeSinceSensed = 0f, () => P.m_timeSinceSensed = 1000f));
            // 5 damage leaves the player alive, so the exit names damage; there is nothing to
            // undo.
            Assert.Equal("Cámara cerrada: has recibido daño", Exit(() => P.RPC_Damage(0L, new HitData(5f)), () => { }));
            Assert.Equal("Cámara cerrada: estás nadando", Exit(() => P.m_swimming = true, () => P.m_swimming = false));
            // With a 0.5 s timeout and no input, the 40 frames of the cause must exceed it; the
            // undo restores 120 s, the value Dispose also sets.
            BuildCamPlugin.IdleTimeoutSeconds.Value = 0.5f;
            Assert.Equal("Cámara cerrada por inactividad", Exit(() => Frames.Run(40), () => BuildCamPlugin.IdleTimeoutSeconds.Value = 120f));
            // 500 damage kills the player, so the exit reason is death rather than damage.
            Assert.Equal("Cámara cerrada: has muerto", Exit(() => P.RPC_Damage(0L, new HitData(500f)), () => { }));
        }

        [Fact]
        public void ConsoleStatusAndExit()
        {
            Toggle();
            var status = GameHost.Run("talronor_buildcam");
            Assert.Equal("talronor.buildcam 0.1.2 | parches=ok | alcance ampliado=sí | config lista=True", status[0]);
            Assert.StartsWith("activa=True | última salida=None | tiempo=", status[1]);
            Assert.Equal("otros parches en la cámara: ninguno", status[3]);
            Assert.StartsWith("jugador: herramienta=True banco cerca=True combate restante=0.0s m_maxPlaceDistance=8", status[4]);
            // The exit command answers with a single line and records User as the last exit
            // reason.
            Assert.Equal("talronor.buildcam: cámara cerrada", GameHost.Run("talronor_buildcam_exit").Single());
            Assert.StartsWith("activa=False | última salida=User", GameHost.Run("talronor_buildcam")[1]);
        }

        /// <summary>
        /// Empty prefix, used only to give another Harmony owner a patch on the camera update.
        /// </summary>
        static void Prefix() { }

        [Fact]
        public void StartUpCheckSeesOtherCameraPatches()
        {
            // The plugin instance from the BepInEx Chainloader. Awake and _harmony are private, so
            // reflection reaches them.
            object plugin = Chainloader.PluginInfos["talronor.buildcam"].Instance;
            MethodInfo start = plugin.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo harmony = plugin.GetType().GetField("_harmony", BindingFlags.Instance | BindingFlags.NonPublic);
            // El arranque del plug-in de nuevo, como en una carga nueva: sin sus parches previos.
            void awake()
            {
                ((Harmony)harmony.GetValue(plugin))?.UnpatchSelf();
                // Unpatching before rerunning Awake keeps its patches from stacking; the
                // single-prefix assertion after the finally checks this.
                start.Invoke(plugin, null);
            }
            // GameCamera.UpdateCamera(float), the method that both Harmony owners patch here.
            MethodInfo update = AccessTools.DeclaredMethod(typeof(GameCamera), nameof(GameCamera.UpdateCamera), new[] { typeof(float) });
            var other = new Harmony("tests.othercam");
            other.Patch(update, prefix: new HarmonyMethod(typeof(BuildCamTests).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic)));
            try
            {
                int mark = L.Mark;
                awake();
                Assert.Contains(L.LogsSince(mark, LogLevel.Warning), l => l == "talronor.buildcam: otros mods parchean la cámara: tests.othercam → la cámara no se activará (RefuseIfForeignCameraPatches).");
                Toggle();
                Assert.False(Active);
                Assert.Equal("Otro mod controla la cámara (tests.othercam): cámara de construcción desactivada", World.LastMessage());
            }
            finally
            {
                // The foreign patch is removed and Awake rerun, so the start-up check finds no
                // other owner and the camera can enter again.
                other.UnpatchAll("tests.othercam");
                awake();
            }
            Assert.Single(Harmony.GetPatchInfo(update).Prefixes, p => p.owner == "talronor.buildcam");
            Toggle();
            Assert.True(Active);
        }
    }
}
