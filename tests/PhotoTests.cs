/*
 * Drives photo mode through simulated keys and input axes, then checks the camera, overlay, game
 * UI and messages after each step. Each test runs on the server host with a local player that has
 * a child MeshRenderer named body. Status reads the single line printed by the `talronor_photo`
 * command, and Active takes the activo flag from that line. Overlay and Part find the mode's
 * canvas and its named children, including inactive ones. Dispose leaves photo mode if it is still
 * on, restores the config, releases keys and axes, closes menus and destroys the player.
 */
using System;
using System.Linq;
using TALRONOR.Photo;
using TalronorHost;
using TMPro;
using UnityEngine;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class PhotoTests : IDisposable
    {
        readonly Loaded L = Loaded.Instance;
        readonly Player P;
        readonly Renderer m_body;

        public PhotoTests()
        {
            GameHost.Server.MakeCurrent();
            P = World.LocalPlayer();
            // The hide-body key is expected to toggle this renderer's enabled flag.
            m_body = new GameObject("body").AddComponent<MeshRenderer>();
            m_body.transform.SetParent(P.transform, false);
            Frames.Run();
        }

        public void Dispose()
        {
            // Leaves with F8 like a player would, so the mode's own exit path runs before the
            // player is destroyed.
            if (Active)
                Key(KeyCode.F8);
            PhotoPlugin.Enabled.Value = true;
            PhotoPlugin.ExitWhenSensed.Value = false;
            PhotoPlugin.Aperture.Value = 0.6f;
            foreach (KeyCode k in new[] { KeyCode.W, KeyCode.LeftAlt, KeyCode.Q, KeyCode.X })
                Input.Release(k);
            Input.SetAxis("Mouse ScrollWheel", 0f);
            Input.SetAxis("Mouse X", 0f);
            Menu.s_visible = false;
            Minimap.s_open = false;
            // Steam counts as not initialised unless a test turns it on; the capture test does.
            SteamManager.Initialized = false;
            UnityEngine.Object.Destroy(P.gameObject);
            Frames.Run();
        }

        static void Key(KeyCode key) => World.Key(key);

        static string Status => GameHost.Run("talronor_photo").Single();
        /// <summary>
        /// Depends on the exact "| activo=True |" field, so a change to the status format affects
        /// every test that uses Active.
        /// </summary>
        static bool Active => Status.Contains("| activo=True |");
        /// <summary>
        /// Passing true includes inactive objects, so the overlay is found even while hidden.
        /// Single throws if it is missing or duplicated.
        /// </summary>
        static GameObject Overlay => UnityEngine.Object.FindObjectsOfType<Canvas>(true).Single(c => c.name == "talronor_photo_overlay").gameObject;
        static GameObject Part(string name) => Overlay.GetComponentsInChildren<RectTransform>(true).Single(t => t.name == name).gameObject;
        static string Toast => Part("toast").GetComponent<TextMeshProUGUI>().text;
        static Camera Cam => GameCamera.instance.m_camera;

        [Fact]
        public void ToggleKeyEntersLeavesAndRefuses()
        {
            Key(KeyCode.F8);
            Assert.True(Active);
            // Status names the camera owner: the photo mode while active, nobody after exit.
            Assert.Contains("cámara de=talronor.photo", Status);
            Assert.True(Overlay.activeSelf);
            Assert.Equal("Modo foto · F8 para salir", Toast);
            Key(KeyCode.F8);
            Assert.False(Active);
            Assert.False(Overlay.activeSelf);
            Assert.Contains("cámara de=nadie", Status);

            // Applies a blocking condition, tries to enter, removes the condition and returns the
            // refusal message. The mode must still be inactive.
            string Refused(Action set, Action unset)
            {
                set();
                Key(KeyCode.F8);
                unset();
                Assert.False(Active);
                return World.LastMessage();
            }
            // A sensing time of 2 s blocks entry and 1000 s clears it. The refusal message quotes
            // a 3 s block.
            Assert.Equal("Hay enemigos cerca: modo foto bloqueado 3 s", Refused(() => P.m_timeSinceSensed = 2f, () => P.m_timeSinceSensed = 1000f));
            GameObject other = null;
            // A child of the game camera named with the camera-lock prefix and another owner's id
            // counts as another mode already holding the camera.
            Assert.Equal("La cámara de construcción está activa: ciérrala primero", Refused(
                () => (other = new GameObject("talronor_camera_lock:talronor.buildcam")).transform.SetParent(GameCamera.instance.transform, false),
                () => UnityEngine.Object.Destroy(other)));
            Assert.Equal("Cierra el menú o la ventana abierta primero", Refused(() => Minimap.s_open = true, () => Minimap.s_open = false));
            Assert.Equal("No puedes usar el modo foto estando muerto", Refused(() => P.m_health = 0f, () => P.m_health = 100f));
        }

        [Fact]
        public void FreeCinematicCameraFliesInsideItsLimits()
        {
            // A build table and a placement ghost; photo mode should hide the ghost and leave no
            // hovered piece.
            P.m_buildPieces = new PieceTable();
            P.m_placementGhost = new GameObject("ghost");
            Key(KeyCode.F8);
            Transform cam = GameCamera.instance.transform;
            Vector3 body = P.transform.position;
            // Holds the keys for 20 frames, releases them, runs 30 more frames so any glide
            // settles, then returns the straight-line distance the camera moved.
            float Fly(params KeyCode[] keys)
            {
                Vector3 from = cam.position;
                foreach (KeyCode k in keys) Input.Press(k);
                Frames.Run(20);
                foreach (KeyCode k in keys) Input.Release(k);
                Frames.Run(30);
                return Vector3.Distance(from, cam.position);
            }
            float normal = Fly(KeyCode.W);
            float slow = Fly(KeyCode.W, KeyCode.LeftAlt);
            // Holding LeftAlt with W must move the camera less than half as far as W alone.
            Assert.True(normal > 1f && slow < normal * 0.5f, normal + " / " + slow);
            float y = cam.position.y;
            Fly(KeyCode.Space);
            Assert.True(cam.position.y > y + 0.5f);
            // The body stays where it was; only the camera flies.
            Assert.Equal(body, P.transform.position);
            Assert.False(P.m_placementGhost.activeSelf);
            Assert.Null(P.m_hoveringPiece);

            // Con zoom, el mismo movimiento del ratón gira menos.
            float Turn()
            {
                // Yaw change produced by a single frame of Mouse X at 10.
                float before = cam.eulerAngles.y;
                Input.SetAxis("Mouse X", 10f);
                Frames.Run();
                Input.SetAxis("Mouse X", 0f);
                return Mathf.Abs(Mathf.DeltaAngle(before, cam.eulerAngles.y));
            }
            float wide = Turn();
            // Ten scroll steps of 0.2 zoom in; after them the same mouse input must turn the
            // camera less than 70% as much.
            for (int i = 0; i < 10; i++)
            {
                Input.SetAxis("Mouse ScrollWheel", 0.2f);
                Frames.Run();
            }
            Input.SetAxis("Mouse ScrollWheel", 0f);
            Assert.True(Turn() < wide * 0.7f);

            Input.Press(KeyCode.W);
            // 600 frames of W push the camera as far as it can go. It must stay within 31 of the
            // eye and no lower than a height of 0.3.
            Frames.Run(600);
            Input.Release(KeyCode.W);
            Assert.True(Vector3.Distance(cam.position, P.m_eye.position) <= 31f);
            Assert.True(cam.position.y >= 0.3f - 1e-3f);
        }

        [Fact]
        public void LensZoomRollAndReset()
        {
            Key(KeyCode.F8);
            Input.SetAxis("Mouse ScrollWheel", 0.2f);
            Frames.Run();
            Input.SetAxis("Mouse ScrollWheel", 0f);
            Frames.Run();
            // One scroll step of 0.2 narrows the 65 degree field of view by a factor of 0.92, to
            // 59.8.
            Assert.Equal(65f * 0.92f, Cam.fieldOfView, 3);
            // Holding Q for 30 frames must roll the camera more than 5 degrees.
            Input.Press(KeyCode.Q);
            Frames.Run(30);
            Input.Release(KeyCode.Q);
            Frames.Run();
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(0f, GameCamera.instance.transform.eulerAngles.z)) > 5f);
            // R restores both roll and field of view and shows a toast saying so.
            Key(KeyCode.R);
            Frames.Run();
            Assert.Equal(65f, Cam.fieldOfView, 3);
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(0f, GameCamera.instance.transform.eulerAngles.z)) < 0.01f);
            Assert.Equal("Inclinación y zoom restablecidos", Toast);
        }

        [Fact]
        public void TimeOfDayChangesOnlyWhatTheSkyIsDrawnAt()
        {
            EnvMan env = EnvMan.instance;
            Key(KeyCode.F8);
            // Holding X for 60 frames shifts the drawn day fraction more than 10 degrees of the
            // day circle away from the real smooth fraction. C puts the drawn fraction back on the
            // real one.
            Input.Press(KeyCode.X);
            Frames.Run(60);
            Input.Release(KeyCode.X);
            Frames.Run();
            float real = env.m_smoothDayFraction;
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(env.m_drawnDayFraction * 360f, real * 360f)) > 10f);
            Assert.StartsWith("Hora ", Toast);
            Key(KeyCode.C);
            Frames.Run();
            Assert.Equal(env.m_smoothDayFraction, env.m_drawnDayFraction);
            Assert.Equal("Hora real", Toast);
        }

        [Fact]
        public void DepthOfFieldFocusesAheadAndGivesTheGameValuesBack()
        {
            DepthOfField dof = CameraEffects.instance.m_dof;
            Key(KeyCode.F8);
            // F turns on manual depth of field: the game's autofocus goes off, the focal length
            // goes past 190 and the aperture takes the configured 0.6.
            Key(KeyCode.F);
            Frames.Run(30);
            Assert.True(dof.enabled);
            Assert.False(CameraEffects.instance.m_dofAutoFocus);
            Assert.True(dof.focalLength > 190f);
            Assert.Equal(0.6f, dof.aperture, 3);
            // Alt with scroll changes the aperture setting by 0.05 instead of zooming, so the
            // field of view stays at 65.
            Input.Press(KeyCode.LeftAlt);
            Input.SetAxis("Mouse ScrollWheel", 0.2f);
            Frames.Run();
            Input.SetAxis("Mouse ScrollWheel", 0f);
            Input.Release(KeyCode.LeftAlt);
            Assert.Equal(0.65f, PhotoPlugin.Aperture.Value, 3);
            Assert.Equal(65f, Cam.fieldOfView, 3);
            // Turning focus off hands back autofocus, focal length 10 and aperture 0.5.
            Key(KeyCode.F);
            Assert.False(dof.enabled);
            Assert.True(CameraEffects.instance.m_dofAutoFocus);
            Assert.Equal(10f, dof.focalLength);
            Assert.Equal(0.5f, dof.aperture);
        }

        [Fact]
        public void HideBodyKey()
        {
            Key(KeyCode.F8);
            // V toggles the body renderer off and on, with a toast on hiding.
            Key(KeyCode.V);
            Frames.Run();
            Assert.False(m_body.enabled);
            Assert.Equal("Personaje oculto", Toast);
            Key(KeyCode.V);
            Frames.Run();
            Assert.True(m_body.enabled);
        }

        [Fact]
        public void OverlayGridHelpAndToasts()
        {
            Key(KeyCode.F8);
            // The grid starts hidden and the help panel shown. G and H toggle them, and the toast
            // stays visible.
            Assert.False(Part("grid").activeSelf);
            Assert.True(Part("help").activeSelf);
            string help = Part("text").GetComponent<TextMeshProUGUI>().text;
            Assert.Contains("Mouse0: captura", help);
            Assert.Contains("F8 o Esc: salir", help);
            Key(KeyCode.G);
            Assert.True(Part("grid").activeSelf);
            Key(KeyCode.H);
            Assert.False(Part("help").activeSelf);
            Assert.True(Part("toast").activeSelf);
        }

        [Fact]
        public void GameUiIsHiddenAndShownWithMenus()
        {
            // A screen-space canvas and a world-space one; photo mode hides only the screen-space
            // canvas.
            Canvas hud = new GameObject("hud").AddComponent<Canvas>();
            Canvas world = new GameObject("sign").AddComponent<Canvas>();
            world.renderMode = RenderMode.WorldSpace;
            try
            {
                Key(KeyCode.F8);
                Assert.False(hud.enabled);
                Assert.True(world.enabled);
                // An open map brings the HUD back for as long as the map stays open.
                Minimap.s_open = true;
                Frames.Run();
                Assert.True(hud.enabled);
                Minimap.s_open = false;
                Frames.Run();
                Assert.False(hud.enabled);
                // U toggles the game UI by hand, and leaving the mode shows it again.
                Key(KeyCode.U);
                Assert.True(hud.enabled);
                Key(KeyCode.U);
                Assert.False(hud.enabled);
                Key(KeyCode.F8);
                Assert.True(hud.enabled);
            }
            finally
            {
                UnityEngine.Object.Destroy(hud.gameObject);
                UnityEngine.Object.Destroy(world.gameObject);
            }
        }

        [Fact]
        public void CaptureAsksSteamWithTheOverlayHidden()
        {
            Key(KeyCode.F8);
            // Counts Steam screenshot triggers so the test can compare before and after.
            int before = Steamworks.SteamScreenshots.s_triggered;
            Key(KeyCode.Mouse0);
            // The help panel hides at once for the capture and comes back afterwards.
            Assert.False(Part("help").activeSelf);
            Frames.Run(30);
            // Without Steam no capture is triggered, and the toast points to F12 instead.
            Assert.Equal(before, Steamworks.SteamScreenshots.s_triggered);
            Assert.Equal("Steam no está disponible: usa F12", Toast);
            Assert.True(Part("help").activeSelf);

            SteamManager.Initialized = true;
            Key(KeyCode.Mouse0);
            Frames.Run(30);
            Assert.Equal(before + 1, Steamworks.SteamScreenshots.s_triggered);
            Assert.Equal("Captura de Steam hecha", Toast);
        }

        [Fact]
        public void ForcedExitsRestoreAndSayWhy()
        {
            // Enters and zooms one step so there is something to restore. It applies the cause,
            // runs two frames and undoes the cause. It then checks that the mode has left with the
            // field of view back at 65 and returns the exit message.
            string Exit(Action cause, Action undo)
            {
                Key(KeyCode.F8);
                Input.SetAxis("Mouse ScrollWheel", 0.2f);
                Frames.Run();
                Input.SetAxis("Mouse ScrollWheel", 0f);
                Assert.True(Active);
                cause();
                Frames.Run(2);
                undo();
                Assert.False(Active);
                Assert.Equal(65f, Cam.fieldOfView, 3);
                return World.LastMessage();
            }
            Assert.Equal("Modo foto cerrado", Exit(() => Menu.s_visible = true, () => Menu.s_visible = false));
            Assert.Equal("Modo foto cerrado: el servidor lo ha desactivado", Exit(() => PhotoPlugin.Enabled.Value = false, () => PhotoPlugin.Enabled.Value = true));
            // Leaving on being sensed is a setting; only with it on does sensing close the mode.
            PhotoPlugin.ExitWhenSensed.Value = true;
            Assert.Equal("Modo foto cerrado: un enemigo te ha detectado", Exit(() => P.m_timeSinceSensed = 0f, () => P.m_timeSinceSensed = 1000f));
            // 5 damage closes the mode as damage; 500 damage kills the player and closes it as
            // death.
            Assert.Equal("Modo foto cerrado: has recibido daño", Exit(() => P.RPC_Damage(0L, new HitData(5f)), () => { }));
            Assert.Equal("Modo foto cerrado: estás nadando", Exit(() => P.m_swimming = true, () => P.m_swimming = false));
            Assert.Equal("Modo foto cerrado: has muerto", Exit(() => P.RPC_Damage(0L, new HitData(500f)), () => { }));
        }

        [Fact]
        public void ConsoleStatusAndStartUpCheck()
        {
            // The status line carries the patch check, config state, activity and last exit. It
            // ends with the time and depth feature checks and the Steam state.
            Assert.StartsWith("talronor.photo 0.1.2 | parches=ok | config lista=True | activo=False | última salida=", Status);
            Assert.EndsWith("hora=True profundidad=True | Steam=False", Status);
        }
    }
}
