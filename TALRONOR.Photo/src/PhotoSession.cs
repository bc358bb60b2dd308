using System;
using System.Reflection;
using Steamworks;
using UnityEngine;
using TALRONOR.Core.Camera;
using TALRONOR.Core.Localization;
using CameraRig = TALRONOR.Core.Camera.CameraRig;

namespace TALRONOR.Photo
{
    /// <summary>
    /// La sesión de fotos. Sin jugador no hay sesión.
    /// Toda la matemática de cámara vive en TALRONOR.Core; aquí solo va Unity, la entrada por
    /// ZInput y la integración con el juego (GameCamera, EnvMan.SetEnv, CameraEffects).
    /// </summary>
    internal static class PhotoSession
    {
        /// <summary>
        /// Set only while a session runs; Restore clears it first, so Owns and the damage handler
        /// detach never see a stale player.
        /// </summary>
        private static Player s_player;

        // Estado de la cámara.
        private static readonly CameraRig s_rig = new CameraRig();
        private static Vector3 s_move;
        private static float s_vertical;
        private static bool s_fast;
        /// <summary>
        /// Last position after constraint; Constrain clamps the move from here, so it must be reset
        /// on entry or the first frame would clamp from the previous session.
        /// </summary>
        private static Vector3 s_lastPos;
        /// <summary>
        /// Set by the damage handler, read by MustExit; cleared on entry so damage from an earlier
        /// session never ends a new one.
        /// </summary>
        private static bool s_damaged;
        private static readonly BodyHider s_body = new BodyHider();

        // Marca el daño recibido durante la sesión.
        private static readonly Action<float, Character> s_damageHandler =
            (damage, attacker) => { if (damage > 0f) s_damaged = true; };

        /// <summary>
        /// Working field of view, kept within 10 to 100 on entry and reset; s_baseFov is the game's
        /// own value, used to scale look speed and as the reset target.
        /// </summary>
        private static float s_fov;
        private static float s_baseFov;
        private static float s_roll;
        private static bool s_hideBody;
        /// <summary>
        /// True while a capture coroutine runs; Paused() reads it so the camera stops moving
        /// between hiding the interface and taking the shot.
        /// </summary>
        private static bool s_capturing;
        /// <summary>
        /// True only when the game interface was shown because a menu opened, so closing the menu
        /// hides it again without overriding the player's own toggle.
        /// </summary>
        private static bool s_uiShownForMenu;

        // Valores de cámara guardados para volver y hora elegida.
        private static float s_savedCamFov;
        private static float s_savedNear;
        private static bool s_timeOverride;
        private static float s_time;

        /// <summary>
        /// Se incrementa al entrar y al restaurar: una corrutina
        /// de captura comprueba este valor tras cada `yield` y no sigue aplicando efectos
        /// sobre una sesión que ya no existe.
        /// </summary>
        private static int s_session;

        /// <summary>Acumulador de la rueda: da un paso cuando supera el umbral.</summary>
        private static float s_scrollAcc;

        public static bool Active { get; private set; }

        /// <summary>
        /// True only for the exact player the session started with, and only while active.
        /// </summary>
        public static bool Owns(Player player)
        {
            return Active && player != null && player == s_player;
        }

        /// <summary>
        /// Lo lee el parche de hora: solo vale con la sesión activa.
        /// </summary>
        public static bool TimeOverrideActive
        {
            get { return Active && s_timeOverride; }
        }
        public static bool WantsBodyVisible
        {
            get { return Active && !s_hideBody; }
        }

        /// <summary>
        /// Lo lee un parche para ocultar el fantasma de construcción del jugador de la sesión.
        /// </summary>
        public static bool HidesBuildGhost(Player player)
        {
            return Owns(player);
        }

        // --- Entrada: bloqueos ------------------------------------------------

        public static PhotoDenial CanEnter(Player player)
        {
            // Checks run cheapest and most fundamental first; the first failing one is the reason
            // shown, so combat is reported only when nothing else blocks.
            if (!PhotoPlugin.PatchesOk) return PhotoDenial.PatchesMissing;
            if (!PhotoPlugin.Enabled.Value) return PhotoDenial.Disabled;
            if (!PhotoPlugin.IsConfigReady) return PhotoDenial.ConfigNotReady;
            if (player == null || player != Player.m_localPlayer || GameCamera.instance == null)
                return PhotoDenial.NoPlayer;
            if (GameCamera.InFreeFly()) return PhotoDenial.FreeFly;

            // La cámara compartida puede tenerla otro mod.
            string holder = CameraLock.Holder();
            // The lock may be held by this mod itself; only another holder blocks entry.
            if (holder != null && holder != "talronor.photo") return PhotoDenial.CameraBusy;

            if (UiOpen()) return PhotoDenial.UiOpen;

            PhotoDenial state = BodyState(player);
            if (state != PhotoDenial.None) return state;

            if (CombatRemaining(player) > 0f) return PhotoDenial.Combat;
            return PhotoDenial.None;
        }

        private static PhotoDenial BodyState(Player player)
        {
            if (player.IsDead()) return PhotoDenial.Dead;
            if (player.InCutscene() || player.InIntro()) return PhotoDenial.Cutscene;
            if (player.IsTeleporting()) return PhotoDenial.Teleporting;
            if (player.IsSwimming()) return PhotoDenial.Swimming;
            return PhotoDenial.None;
        }

        /// <summary>Segundos que faltan antes de poder entrar, por el combate.</summary>
        public static float CombatRemaining(Player player)
        {
            // Example: cooldown 8 s and 3 s since last sensed gives 5 s remaining; once past the
            // cooldown it stays at 0, never negative.
            return Mathf.Max(0f, PhotoPlugin.CombatCooldownSeconds.Value - player.m_timeSinceSensed);
        }

        private static bool UiOpen()
        {
            return (Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible()
                || TextInput.IsVisible()
                || StoreGui.IsVisible()
                || InventoryGui.IsVisible()
                || Menu.IsVisible()
                || Minimap.IsOpen()
                || Hud.IsPieceSelectionVisible()
                || Hud.InRadial()
                || UnifiedPopup.IsVisible()
                || PlayerCustomizaton.IsBarberGuiVisible()
                || (TextViewer.instance != null && TextViewer.instance.IsVisible());
        }

        // --- Entrada / salida --------------------------------------------------

        /// <summary>
        /// Entrada única y completa: nada de modo a medias.
        /// </summary>
        public static bool TryEnter(Player player, out PhotoDenial denial)
        {
            denial = CanEnter(player);
            if (denial != PhotoDenial.None) return false;

            GameCamera cam = GameCamera.instance;
            // Acquired only after every check passes, so a denial never leaves the lock taken;
            // from here on any failure must go through Restore to release it.
            if (!CameraLock.TryAcquire("talronor.photo"))
            {
                denial = PhotoDenial.CameraBusy;
                return false;
            }

            try
            {
                s_player = player;
                // Saved before anything is changed so Restore can put the real camera back; falls
                // back to the configured values when the Unity camera is missing.
                s_savedCamFov = cam.m_camera != null ? cam.m_camera.fieldOfView : cam.m_fov;
                s_savedNear = cam.m_camera != null ? cam.m_camera.nearClipPlane : cam.m_nearClipPlaneMin;

                // A field of view of 1 or less is treated as unset and 65 is used, so zoom and
                // look scaling never divide by a near-zero base.
                s_baseFov = cam.m_fov > 1f ? cam.m_fov : 65f;
                s_fov = Mathf.Clamp(s_savedCamFov, PhotoMath.MinFov, PhotoMath.MaxFov);
                s_roll = 0f;

                s_rig.Reset(cam.transform.position, cam.transform.forward);
                s_lastPos = s_rig.Position;
                s_move = Vector3.zero;
                s_vertical = 0f;
                s_fast = false;
                s_damaged = false;
                s_hideBody = false;

                s_timeOverride = false;
                s_time = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : 0.5f;

                s_scrollAcc = 0f;
                // Bumping the counter invalidates any capture coroutine still waiting from a
                // previous session.
                s_session++;

                // Al entrar no se sigue corriendo solo.
                player.m_autoRun = false;

                // La profundidad de campo viaja con la sesión: al salir se devuelven los
                // valores que había.
                s_dofOn = false;
                // Cleared so UpdateDof saves the game's depth-of-field values fresh for this
                // session and RestoreDof has nothing stale to write back.
                s_dofSaved = false;

                // Subscribed last among the player changes so Restore, which removes it, covers
                // every path that reaches it.
                player.m_onDamaged += s_damageHandler;
                Active = true;
                LastExit = PhotoDenial.None;

                PhotoOverlay.Ensure();
                PhotoOverlay.SetActive(true);
                PhotoOverlay.GridVisible = PhotoPlugin.GridOnEnter.Value;
                PhotoOverlay.HelpVisible = PhotoPlugin.ShowHelpOnEnter.Value;
                PhotoOverlay.SetHelp(HelpText());
                PhotoOverlay.Suppress(false);

                if (PhotoPlugin.HideGameUiOnEnter.Value)
                    UiHider.Hide(PhotoOverlay.Canvas);

                PhotoOverlay.Toast(L("talronor_photo_on",
                    PhotoPlugin.ToggleKey.Value.ToString()), 2.5f);
                return true;
            }
            catch (Exception ex)
            {
                PhotoPlugin.Log.LogError("talronor.photo: error al entrar en modo foto: " + ex);
                // Removing a handler that was not added yet does nothing; the lock is still
                // released in Restore's finally.
                Restore(player);
                denial = PhotoDenial.Error;
                return false;
            }
        }

        /// <summary>
        /// Salida única. Restaura cámara, tiempo, UI y cámara compartida, guarda el
        /// motivo y devuelve el control al juego.
        /// </summary>
        public static void Exit(PhotoDenial reason)
        {
            if (!Active) return;

            LastExit = reason;
            Player player = s_player;
            Restore(player);

            if (player != null && reason != PhotoDenial.User)
                player.Message(MessageHud.MessageType.TopLeft,
                    L("talronor_photo_exit_" + reason.ToString().ToLowerInvariant()), 0, null);
        }

        /// <summary>
        /// Devuelve la cámara y libera el bloqueo aunque algo falle.
        /// </summary>
        private static void Restore(Player player)
        {
            // Flags are cleared before the guarded block so that even if restoring throws, the
            // session counts as ended and no update keeps driving the camera.
            Active = false;
            s_player = null;
            s_capturing = false;
            s_uiShownForMenu = false;

            try
            {
                GameCamera cam = GameCamera.instance;
                if (cam != null)
                {
                    if (cam.m_camera != null)
                    {
                        // A saved value of 1 or less counts as unset, so the configured field of
                        // view is used instead.
                        cam.m_camera.fieldOfView = s_savedCamFov > 1f ? s_savedCamFov : cam.m_fov;
                        cam.m_camera.nearClipPlane = s_savedNear;
                    }
                    if (cam.m_skyCamera != null)
                        cam.m_skyCamera.fieldOfView = s_savedCamFov > 1f ? s_savedCamFov : cam.m_fov;
                }

                s_timeOverride = false;
                // Increments again so a capture waiting on a yield sees a different session and
                // does not turn the overlay back on.
                s_session++;

                RestoreDof();
                s_body.Restore();
                UiHider.Show();
                PhotoOverlay.Suppress(false);
                PhotoOverlay.SetActive(false);

                if (player != null)
                    player.m_onDamaged -= s_damageHandler;
            }
            catch (Exception ex)
            {
                PhotoPlugin.Log.LogWarning(
                    "talronor.photo: error al restaurar: " + ex.Message);
            }
            finally
            {
                // Released in finally so a failure while restoring never leaves the shared camera
                // held by this mod.
                CameraLock.Release("talronor.photo");
            }
        }

        /// <summary>Reinicio del mod: sin liberar nada a medias.</summary>
        public static void Reset()
        {
            if (!Active) return;
            LastExit = PhotoDenial.NoPlayer;
            Player player = s_player;
            // Exceptions are swallowed so a mod reload always continues.
            try { Restore(player); } catch (Exception) { }
        }

        // --- Entrada de control ------------------------------------------------

        public static void OnLook(Vector2 delta)
        {
            if (Paused() || delta == Vector2.zero) return;
            // Look speed scales with zoom, so narrow fields of view turn more slowly.
            s_rig.ApplyLook(delta * PhotoMath.LookScale(s_fov, s_baseFov));
        }

        public static void OnControls(Vector3 movedir, bool jump, bool crouch, bool run)
        {
            // Los ejes de ZInput pueden superar 1 con el teclado.
            s_move = new Vector3(
                Mathf.Clamp(movedir.x, -1f, 1f),
                0f,
                Mathf.Clamp(movedir.z, -1f, 1f));
            s_fast = run;
        }

        /// <summary>
        /// Vertical propia con ZInput: saltar sube y agacharse baja.
        /// </summary>
        internal static float HeldVertical()
        {
            bool up = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
            bool down = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            // Both held gives 0; neither gives 0.
            return (up ? 1f : 0f) - (down ? 1f : 0f);
        }

        // --- Teclado y captura --------------------------------------------------

        private static bool Paused()
        {
            return UiOpen() || s_capturing;
        }

        // Las teclas del mod pasan por `ZInput`, como el resto del input del juego.
        private static bool Key(KeyCode k) { return k != KeyCode.None && ZInput.GetKey(k); }
        private static bool KeyDown(KeyCode k) { return k != KeyCode.None && ZInput.GetKeyDown(k); }

        public static void HandleKeys(MonoBehaviour host)
        {
            if (!Active) return;

            // Con un menú abierto se enseña la UI del juego y se vuelve a ocultar al cerrarlo.
            bool paused = UiOpen();
            if (paused && UiHider.Hidden)
            {
                UiHider.Show();
                s_uiShownForMenu = true;
            }
            else if (!paused && s_uiShownForMenu)
            {
                s_uiShownForMenu = false;
                UiHider.Hide(PhotoOverlay.Canvas);
            }

            // Paused() also covers an active capture, so no input is read while a shot is being
            // taken.
            if (Paused())
            {
                // Si no, el saldo de antes de la pausa salta al reanudar.
                s_scrollAcc = 0f;
                return;
            }

            // Unscaled time keeps roll and time-of-day speed the same when the game's time scale
            // changes.
            float dt = Time.unscaledDeltaTime;

            s_scrollAcc += ZInput.GetMouseScrollWheel();
            float step = 0f;
            // One step per crossing of 0.1 and the remainder is discarded, so a fast spin still
            // moves only one step per frame.
            if (s_scrollAcc > 0.1f)
            {
                step = 1f;
                s_scrollAcc = 0f;
            }
            else if (s_scrollAcc < -0.1f)
            {
                step = -1f;
                s_scrollAcc = 0f;
            }
            if (step != 0f)
            {
                // Con la profundidad de campo encendida, la rueda con Alt mueve
                // la apertura y no el zoom.
                if (s_dofOn && Key(KeyCode.LeftAlt))
                {
                    PhotoPlugin.Aperture.Value = Mathf.Clamp(
                        Mathf.Round((PhotoPlugin.Aperture.Value + step * 0.05f) * 20f) / 20f,
                        0.05f, PhotoMath.MaxAperture);
                    PhotoOverlay.Toast(L("talronor_photo_aperture",
                        PhotoPlugin.Aperture.Value.ToString("0.00")), 1f);
                }
                else
                    s_fov = PhotoMath.Zoom(s_fov, step, PhotoPlugin.ZoomStepPercent.Value);
            }

            if (Key(PhotoPlugin.RollLeftKey.Value))
                s_roll = PhotoMath.Roll(s_roll, PhotoPlugin.RollSpeed.Value * dt);
            if (Key(PhotoPlugin.RollRightKey.Value))
                s_roll = PhotoMath.Roll(s_roll, -PhotoPlugin.RollSpeed.Value * dt);
            if (KeyDown(PhotoPlugin.ResetKey.Value))
            {
                s_roll = 0f;
                s_fov = Mathf.Clamp(s_baseFov, PhotoMath.MinFov, PhotoMath.MaxFov);
                PhotoOverlay.Toast(L("talronor_photo_reset"), 1.2f);
            }

            bool earlierHeld = Key(PhotoPlugin.TimeEarlierKey.Value);
            bool laterHeld = Key(PhotoPlugin.TimeLaterKey.Value);
            // Holding both keys moves later, since the direction checks only the later key.
            if ((earlierHeld || laterHeld) && PhotoPlugin.AllowTimeOfDay.Value && EnvMan.instance != null)
            {
                if (!s_timeOverride)
                {
                    // Empieza desde la hora real: el primer pulso no salta nada.
                    s_timeOverride = true;
                    s_time = EnvMan.instance.GetDayFraction();
                }
                s_time = PhotoMath.TimeOfDay(s_time,
                    (laterHeld ? 1f : -1f) * PhotoPlugin.TimeSpeed.Value * dt);
                PhotoOverlay.Toast(L("talronor_photo_time", PhotoMath.Clock(s_time)), 1f);
            }
            // Going back to real time only clears the flag; the chosen hour stays in s_time and is
            // taken again from the clock on the next press.
            if (KeyDown(PhotoPlugin.TimeResetKey.Value) && s_timeOverride && EnvMan.instance != null)
            {
                s_timeOverride = false;
                PhotoOverlay.Toast(L("talronor_photo_time_real"), 1.2f);
            }

            if (KeyDown(PhotoPlugin.DofKey.Value))
            {
                if (!PhotoPlugin.AllowDepthOfField.Value)
                    PhotoOverlay.Toast(L("talronor_photo_dof_disabled"), 1.5f);
                else
                {
                    s_dofOn = !s_dofOn;
                    // Turning it off restores the game's values at once and clears the saved flag,
                    // so the next switch-on saves them again.
                    if (!s_dofOn) RestoreDof();
                    PhotoOverlay.Toast(L(s_dofOn ? "talronor_photo_dof_on" : "talronor_photo_dof_off"), 1.2f);
                }
            }

            if (KeyDown(PhotoPlugin.HideBodyKey.Value))
            {
                s_hideBody = !s_hideBody;
                PhotoOverlay.Toast(L(s_hideBody ? "talronor_photo_body_hidden" : "talronor_photo_body_shown"), 1.2f);
            }
            if (KeyDown(PhotoPlugin.GridKey.Value))
            {
                PhotoOverlay.GridVisible = !PhotoOverlay.GridVisible;
                PhotoOverlay.Refresh();
            }
            if (KeyDown(PhotoPlugin.HelpKey.Value))
            {
                PhotoOverlay.HelpVisible = !PhotoOverlay.HelpVisible;
                PhotoOverlay.Refresh();
            }

            if (KeyDown(PhotoPlugin.GameUiKey.Value))
            {
                // A manual toggle takes over from the menu logic, so closing a menu will not hide
                // the interface again.
                s_uiShownForMenu = false;
                if (UiHider.Hidden) UiHider.Show(); else UiHider.Hide(PhotoOverlay.Canvas);
            }

            if (KeyDown(PhotoPlugin.CaptureKey.Value))
                host.StartCoroutine(Capture());

            PhotoOverlay.Refresh();
            UiHider.Tick(PhotoOverlay.Canvas);
        }

        /// <summary>
        /// Captura de Steam con la interfaz oculta.
        /// </summary>
        private static System.Collections.IEnumerator Capture()
        {
            // A second press while a capture is running does nothing.
            if (s_capturing) yield break;
            int session = s_session;

            s_capturing = true;
            PhotoOverlay.Suppress(true);
            UiHider.Rescan(PhotoOverlay.Canvas);
            // One frame so the hidden canvases stop drawing, then the end of frame so the shot is
            // of a fully rendered image.
            yield return null;                    // un frame para que desaparezcan
            yield return new WaitForEndOfFrame(); // y pintar antes de capturar

            // The session may have ended or restarted during the wait; if so the overlay is left
            // as Restore set it.
            if (!Active || session != s_session)
            {
                s_capturing = false;
                yield break;
            }

            // Se vuelve a escanear por si algo ha reaparecido durante la espera.
            UiHider.Rescan(PhotoOverlay.Canvas);

            bool ok = false;
            try
            {
                if (SteamManager.Initialized)
                {
                    SteamScreenshots.TriggerScreenshot();
                    ok = true;
                }
            }
            catch (Exception ex)
            {
                PhotoPlugin.Log.LogWarning("talronor.photo: la captura de Steam falló: " + ex.Message);
            }

            // The interface stays hidden briefly so Steam takes the shot before it reappears.
            yield return new WaitForSecondsRealtime(0.3f); // antes de devolver el interfaz
            // Cleared before the session check so an ended session never leaves capturing stuck
            // on.
            s_capturing = false;

            if (!Active || session != s_session)
                yield break;

            PhotoOverlay.Suppress(false);

            PhotoOverlay.Toast(L(ok ? "talronor_photo_captured" : "talronor_photo_no_steam"), ok ? 1.2f : 3f);
        }

        // --- Cámara -------------------------------------------------------------

        /// <summary>
        /// Coloca la cámara. Devuelve true si la cámara del juego debe seguir su curso
        /// (sin sesión, o tras haber salido con <see cref="Exit"/>).
        /// </summary>
        public static bool UpdateCamera(GameCamera cam, float dt)
        {
            // Returning true hands control back to the game's camera for this frame.
            if (!Active) return true;

            try
            {
                Player player = s_player;
                // Checked before moving the camera so an exit restores the camera this same frame.
                PhotoDenial exit = MustExit(player);
                if (exit != PhotoDenial.None)
                {
                    Exit(exit);
                    return true;
                }

                bool paused = Paused();

                RigSettings settings = new RigSettings();
                settings.Speed = PhotoMath.Speed(
                    PhotoPlugin.MoveSpeed.Value, false,
                    !paused && Key(KeyCode.LeftAlt),
                    1f, PhotoPlugin.SlowMultiplier.Value);
                settings.FastMultiplier = PhotoPlugin.FastMultiplier.Value;
                settings.MoveRelativeToView = true;

                // While paused the target velocity is zero but Integrate still runs, so movement
                // eases to a stop instead of halting abruptly.
                s_vertical = paused ? 0f : HeldVertical();

                Vector3 wanted = paused
                    ? Vector3.zero
                    : s_rig.DesiredVelocity(s_move, s_vertical, s_fast, settings);
                s_rig.Integrate(wanted, dt, PhotoPlugin.MoveSmoothing.Value);

                float maxDistance = Mathf.Clamp(PhotoPlugin.MaxCameraDistance.Value, 3f, 60f);
                // The position is limited to the max distance (kept within 3 to 60) from the
                // player anchor and to terrain clearance, starting from last frame's position.
                Vector3 pos = CameraWorld.Constrain(s_lastPos, s_rig.Position,
                    CameraWorld.Anchor(player), maxDistance,
                    PhotoPlugin.MinTerrainClearance.Value, cam);

                // Velocity is recomputed from the constrained move so smoothing does not keep
                // pushing into the limit; a zero dt gives zero velocity instead of dividing by
                // zero.
                s_rig.Velocity = dt > 0f ? (pos - s_lastPos) / dt : Vector3.zero;
                s_rig.Position = pos;
                s_lastPos = pos;

                Transform t = cam.transform;
                t.position = pos;
                // Roll is applied about the view axis after the rig's look rotation.
                t.rotation = s_rig.Rotation * Quaternion.Euler(0f, 0f, s_roll);

                if (cam.m_camera != null)
                {
                    cam.m_camera.fieldOfView = s_fov;
                    // The minimum near clip is forced each frame; the saved value is returned on
                    // exit.
                    cam.m_camera.nearClipPlane = cam.m_nearClipPlaneMin;
                }
                if (cam.m_skyCamera != null)
                    cam.m_skyCamera.fieldOfView = s_fov;

                s_body.Update(player, s_hideBody);
                // Mientras no se oculta hay que devolver la visibilidad del personaje.
                if (!s_hideBody) player.SetVisible(true);

                if (s_dofOn) UpdateDof(t);

                return false;
            }
            catch (Exception ex)
            {
                PhotoPlugin.Log.LogError("talronor.photo: error en la cámara, se vuelve a la vanilla: " + ex);
                Exit(PhotoDenial.Error);
                return true;
            }
        }

        /// <summary>
        /// Motivo por el que hay que salir ahora mismo, o None. Lo comprueba
        /// <see cref="UpdateCamera"/> en cada frame.
        /// </summary>
        private static PhotoDenial MustExit(Player player)
        {
            if (!PhotoPlugin.Enabled.Value) return PhotoDenial.Disabled;
            if (!PhotoPlugin.IsConfigReady) return PhotoDenial.ConfigNotReady;
            if (player == null || player != Player.m_localPlayer) return PhotoDenial.NoPlayer;
            // Among the open menus only the main menu forces an exit; the others only pause input.
            if (Menu.IsVisible()) return PhotoDenial.Menu;
            if (GameCamera.InFreeFly()) return PhotoDenial.FreeFly;

            PhotoDenial state = BodyState(player);
            if (state != PhotoDenial.None) return state;

            if (s_damaged && PhotoPlugin.ExitOnDamage.Value) return PhotoDenial.Damaged;
            // Unlike entry, which waits out the combat cooldown, exit happens only when currently
            // sensed and the option is on.
            if (PhotoPlugin.ExitWhenSensed.Value && player.IsSensed()) return PhotoDenial.Sensed;
            return PhotoDenial.None;
        }

        // --- Hora del día --------------------------------------------------------

        /// <summary>
        /// Pinta la hora elegida llamando al SetEnv del juego con las fracciones
        /// calculadas por PhotoMath, y devuelve después la fracción real del día.
        /// </summary>
        public static void RenderFakeTime(EnvMan env)
        {
            if (!TimeOverrideActive || env == null) return;

            // The real day fraction is kept and put back in finally, so the game's clock and later
            // logic never see the chosen hour.
            float saved = env.m_smoothDayFraction;
            try
            {
                // A forced environment takes priority over the current one, matching what the game
                // shows.
                EnvSetup setup = !string.IsNullOrEmpty(env.m_forceEnv)
                    ? env.GetEnv(env.m_forceEnv)
                    : env.m_currentEnv;
                if (setup == null) return;

                env.m_smoothDayFraction = s_time;
                Vector4 w = PhotoMath.DayWeights(s_time,
                    env.m_sunHorizonTransitionL, env.m_sunHorizonTransitionH);
                // The day weights are passed in a different order from DayWeights' components; the
                // order must match SetEnv's parameters.
                env.SetEnv(setup, w.y, w.x, w.z, w.w, 0f);
            }
            catch (Exception ex)
            {
                PhotoPlugin.Log.LogWarning(
                    "talronor.photo: no se pudo pintar la hora elegida, se vuelve a la real: " + ex.Message);
                // After a failure the override is turned off so it is not retried every frame.
                s_timeOverride = false;
            }
            finally
            {
                env.m_smoothDayFraction = saved;
            }
        }

        // --- Profundidad de campo -------------------------------------------------
        //
        // Se usa el componente de profundidad de campo de CameraEffects del juego.

        private static readonly FieldInfo s_dofField =
            HarmonyLib.AccessTools.Field(typeof(CameraEffects), "m_dof");

        private static bool s_dofOn;
        private static bool s_dofSaved;
        private static bool s_savedDofEnabled;
        private static bool s_savedDofAuto;
        private static float s_savedFocal;
        private static float s_savedAperture;
        private static float s_focus = 10f;

        private static Behaviour Dof(CameraEffects fx)
        {
            return fx != null && s_dofField != null ? s_dofField.GetValue(fx) as Behaviour : null;
        }

        /// <summary>
        /// focalLength y aperture se leen y escriben por reflexión, solo si son float.
        /// </summary>
        private static void SetDofField(Behaviour dof, string name, float value)
        {
            FieldInfo f = HarmonyLib.AccessTools.Field(dof.GetType(), name);
            // Fields missing or not float are skipped silently.
            if (f != null && f.FieldType == typeof(float)) f.SetValue(dof, value);
        }

        private static float GetDofField(Behaviour dof, string name, float fallback)
        {
            FieldInfo f = HarmonyLib.AccessTools.Field(dof.GetType(), name);
            return f != null && f.FieldType == typeof(float) ? (float) f.GetValue(dof) : fallback;
        }

        /// <summary>
        /// Foco automático: el centro de la imagen enfoca lo que se tiene
        /// delante y la apertura regula cuánto se difumina el resto.
        /// </summary>
        private static void UpdateDof(Transform camT)
        {
            CameraEffects fx = CameraEffects.instance;
            Behaviour dof = Dof(fx);
            if (dof == null) return;

            // Saved once per session, not once per switch-on, so restoring always returns the
            // game's own settings.
            if (!s_dofSaved)
            {
                // Solo se guarda una vez por sesión; si se apaga y se enciende se devuelve
                // lo que el juego tenía antes, no el valor que dejamos nosotros.
                s_dofSaved = true;
                s_savedDofEnabled = dof.enabled;
                s_savedDofAuto = fx.m_dofAutoFocus;
                s_savedFocal = GetDofField(dof, "focalLength", 10f);
                s_savedAperture = GetDofField(dof, "aperture", 0.5f);
                s_focus = s_savedFocal;
            }

            // The game's autofocus is turned off so it does not overwrite the focus set here.
            fx.m_dofAutoFocus = false;
            dof.enabled = true;

            float distance = 200f;
            // With no hit within 500 the focus goes to 200; hits closer than 0.3 are held at 0.3.
            if (Physics.Raycast(camT.position, camT.forward, out RaycastHit hit, 500f, fx.m_dofRayMask))
                distance = Mathf.Max(0.3f, hit.distance);
            // Moves a quarter of the way each frame; example, focus 10 and a hit at 50 gives 20 on
            // the next frame.
            s_focus = Mathf.Lerp(s_focus, distance, 0.25f);

            SetDofField(dof, "focalLength", s_focus);
            SetDofField(dof, "aperture", Mathf.Clamp(PhotoPlugin.Aperture.Value, 0.05f, PhotoMath.MaxAperture));
        }

        private static void RestoreDof()
        {
            // Nothing to restore if depth of field was never turned on this session.
            if (!s_dofSaved) return;
            // The flag is cleared before the instance check, so if the effect is gone the saved
            // values are dropped instead of applied later.
            s_dofSaved = false;

            CameraEffects fx = CameraEffects.instance;
            Behaviour dof = Dof(fx);
            if (dof == null) return;

            fx.m_dofAutoFocus = s_savedDofAuto;
            dof.enabled = s_savedDofEnabled;
            SetDofField(dof, "focalLength", s_savedFocal);
            SetDofField(dof, "aperture", s_savedAperture);
        }

        // --- Varios ----------------------------------------------------------------

        private static string L(string token, params object[] args)
        {
            return TalronorLocalization.Localize(token, args);
        }

        private static string HelpText()
        {
            return L("talronor_photo_help",
                PhotoPlugin.CaptureKey.Value, PhotoPlugin.RollLeftKey.Value,
                PhotoPlugin.RollRightKey.Value, PhotoPlugin.ResetKey.Value,
                PhotoPlugin.TimeEarlierKey.Value, PhotoPlugin.TimeLaterKey.Value,
                PhotoPlugin.TimeResetKey.Value, PhotoPlugin.DofKey.Value,
                PhotoPlugin.HideBodyKey.Value, PhotoPlugin.GridKey.Value,
                PhotoPlugin.GameUiKey.Value, PhotoPlugin.HelpKey.Value,
                PhotoPlugin.ToggleKey.Value);
        }

        /// <summary>Estado del mod en una línea.</summary>
        public static string Status()
        {
            return "talronor.photo 0.1.2"
                + " | parches=" + (PhotoPlugin.PatchesOk ? "ok" : "FALTAN")
                + " | config lista=" + PhotoPlugin.IsConfigReady
                + " | activo=" + Active
                + " | última salida=" + LastExit
                + " | cámara de=" + (CameraLock.Holder() ?? "nadie")
                + " | límites: enabled=" + PhotoPlugin.Enabled.Value
                + " distancia=" + PhotoPlugin.MaxCameraDistance.Value
                + " combate=" + PhotoPlugin.CombatCooldownSeconds.Value + "s"
                + " salirConDaño=" + PhotoPlugin.ExitOnDamage.Value
                + " salirSiTeDetectan=" + PhotoPlugin.ExitWhenSensed.Value
                + " hora=" + PhotoPlugin.AllowTimeOfDay.Value
                + " profundidad=" + PhotoPlugin.AllowDepthOfField.Value
                + " | Steam=" + SteamManager.Initialized;
        }

        /// <summary>Por qué se salió la última vez.</summary>
        public static PhotoDenial LastExit = PhotoDenial.None;
    }
}
