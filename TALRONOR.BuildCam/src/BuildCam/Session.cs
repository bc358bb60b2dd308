/*
 * Runs the single static free-camera session for the local player. TryEnter checks Guards, takes
 * the CameraLock, saves the camera's FOV and near plane, places the rig at the current camera pose
 * and subscribes to damage. Each frame, UpdateCamera asks Guards whether to leave, moves the rig
 * from input stored by OnLook and OnControls, limits the result through CameraWorld and writes the
 * camera transform. Exit undoes the entry steps and restores the saved camera values. Reset clears
 * the state and releases the lock without touching the camera. UpdateCamera's return value tells
 * the caller whether the vanilla camera code should still run.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using TALRONOR.Core.Camera;

namespace TALRONOR.BuildCam
{
    /// <summary>
    /// Sesión local de la cámara libre. Singleton: solo hay una cámara y solo
    /// la opera el jugador del cliente.
    /// </summary>
    internal static class Session
    {
        /// <summary>
        /// Changed only by TryEnter, Exit and Reset; every per-frame path returns early while this
        /// is false.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Reason for the most recent exit, shown in StatusLines. TryEnter clears it and Reset sets
        /// it to NoPlayer.
        /// </summary>
        public static Denial LastExit = Denial.None;
        public static readonly CameraRig Rig = new CameraRig();
        private static readonly BodyHider s_body = new BodyHider();

        private static Player s_player;
        private static float s_savedFov;
        private static float s_savedNear;
        private static bool s_savedValid;
        private static Vector3 s_move;       // local frame, X right, Z forward
        private static float s_vertical;     // jump minus crouch
        private static bool s_fast;
        private static float s_lastInputTime;
        private static bool s_damaged;
        private static Vector3 s_lastPos;
        private static float s_enteredAt;
        /// <summary>
        /// One stored delegate is used both to subscribe in TryEnter and to unsubscribe in Exit and
        /// Reset.
        /// </summary>
        private static readonly Action<float, Character> s_damageHandler = OnDamaged;

        // Valores de configuración ya saneados.
        public static float EffectiveReach =>
            Mathf.Clamp(Mathf.Max(BuildCamPlugin.BuildReach.Value, EffectiveDistance + 5f), 8f, 50f);
        /// <summary>
        /// Configured distance kept between 3 and 45, so 60 becomes 45. EffectiveReach above is at
        /// least this plus 5, then clamped to 8..50: with a reach of 10 and a distance of 45 it
        /// gives 50.
        /// </summary>
        public static float EffectiveDistance =>
            Mathf.Clamp(BuildCamPlugin.MaxCameraDistance.Value, 3f, 45f);

        /// <summary>
        /// Order matters here: Guards first, then a live GameCamera, then the lock. A failure in
        /// any step leaves no state behind, and an exception while setting up releases the lock
        /// again.
        /// </summary>
        public static bool TryEnter(Player player, out Denial denial)
        {
            denial = Guards.CanEnter(player);
            if (denial != Denial.None) return false;
            GameCamera cam = GameCamera.instance;
            if (cam == null) { denial = Denial.Error; return false; }
            if (!CameraLock.TryAcquire(BuildCamPlugin.PluginGuid)) { denial = Denial.CameraBusy; return false; }
            try
            {
                s_player = player;
                s_savedFov = cam.m_fov;
                // Falls back to m_nearClipPlaneMin when there is no Unity camera, so Exit always
                // has a near plane to restore.
                s_savedNear = cam.m_camera != null ? cam.m_camera.nearClipPlane : cam.m_nearClipPlaneMin;
                s_savedValid = true;
                // The rig starts at the camera's current pose, and s_lastPos is seeded from it so
                // the first Constrain step starts from where the view already is.
                Rig.Reset(cam.transform.position, cam.transform.forward);
                s_lastPos = Rig.Position;
                s_move = Vector3.zero;
                s_vertical = 0f;
                s_fast = false;
                s_damaged = false;
                // The idle timer starts at entry, so MustExit's timeout counts from this moment.
                s_lastInputTime = Time.time;
                s_enteredAt = Time.time;
                // Unsubscribed in Exit and Reset; OnDamaged only sets s_damaged.
                player.m_onDamaged += s_damageHandler;
                Active = true;
                LastExit = Denial.None;
                Message(player, MessageHud.MessageType.Center, "talronor_buildcam_on");
                BuildCamPlugin.Verbose("cámara activada en " + Rig.Position);
                return true;
            }
            catch (Exception e)
            {
                BuildCamPlugin.Log.LogError("talronor.buildcam: error al activar la cámara: " + e);
                Active = false;
                s_player = null;
                CameraLock.Release(BuildCamPlugin.PluginGuid);
                denial = Denial.Error;
                return false;
            }
        }

        // Salida normal. Restaura siempre, haga lo que haga el resto.
        public static void Exit(Denial reason)
        {
            // Running twice does nothing. Clearing Active first lets UpdateCamera's error path
            // call Exit again without repeating the restore.
            if (!Active) return;
            Active = false;
            LastExit = reason;
            Player player = s_player;
            s_player = null;
            try
            {
                GameCamera cam = GameCamera.instance;
                // s_savedValid keeps the restore from applying values that TryEnter never
                // captured.
                if (cam != null && s_savedValid)
                {
                    if (cam.m_camera != null)
                    {
                        cam.m_camera.fieldOfView = s_savedFov;
                        cam.m_camera.nearClipPlane = s_savedNear;
                    }
                    if (cam.m_skyCamera != null) cam.m_skyCamera.fieldOfView = s_savedFov;
                }
                s_savedValid = false;
                // The body and the lock are released even when no GameCamera instance is left.
                s_body.Restore();
                CameraLock.Release(BuildCamPlugin.PluginGuid);
                if (player != null)
                {
                    player.m_onDamaged -= s_damageHandler;
                    Message(player, MessageHud.MessageType.TopLeft, Guards.ExitToken(reason));
                }
                BuildCamPlugin.Verbose("cámara cerrada: " + reason);
            }
            catch (Exception e)
            {
                BuildCamPlugin.Log.LogWarning("talronor.buildcam: error al cerrar la cámara: " + e.Message);
            }
        }

        // Limpieza sin restaurar la cámara.
        public static void Reset()
        {
            // Used when the camera should not be restored. The body restore and lock release run
            // even if no session is active.
            if (Active)
            {
                Active = false;
                LastExit = Denial.NoPlayer;
                Player player = s_player;
                s_player = null;
                if (player != null)
                {
                    // Exceptions from removing the handler are swallowed so the cleanup below
                    // still runs.
                    try { player.m_onDamaged -= s_damageHandler; } catch (Exception) { }
                }
            }
            s_savedValid = false;
            s_body.Restore();
            CameraLock.Release(BuildCamPlugin.PluginGuid);
        }

        public static bool Owns(Player player)
        {
            return Active && player != null && player == s_player;
        }

        // ---- entrada ----------------------------------------------------------

        public static void OnLook(Vector2 delta)
        {
            // Look input is dropped while UI is open. Any non-zero delta counts as activity for
            // the idle timer.
            if (Guards.InputPaused() || delta == Vector2.zero) return;
            Rig.ApplyLook(delta);
            s_lastInputTime = Time.time;
        }

        public static void OnControls(Vector3 movedir, bool jump, bool crouch, bool run)
        {
            // Each axis is clamped to [-1,1] and Y is dropped. Vertical motion comes from reading
            // the Jump and Crouch buttons directly, not from the jump and crouch parameters.
            s_move = new Vector3(Mathf.Clamp(movedir.x, -1f, 1f), 0f, Mathf.Clamp(movedir.z, -1f, 1f));
            bool up = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
            bool down = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            // Up alone gives 1, down alone gives -1, and both together give 0.
            s_vertical = (up ? 1f : 0f) - (down ? 1f : 0f);
            s_fast = run;
        }

        // Avance de un frame. false = la cámara ya está colocada y se salta el
        // código vanilla. true = vanilla actúa.
        public static bool UpdateCamera(GameCamera cam, float dt)
        {
            // With no session, returning true lets the vanilla camera run.
            if (!Active) return true;
            try
            {
                Player player = s_player;
                // Idle time is the seconds since the last look, move, click or scroll.
                Denial gone = Guards.MustExit(player, Time.time - s_lastInputTime, s_damaged);
                // After leaving, true hands this frame to the vanilla code.
                if (gone != Denial.None) { Exit(gone); return true; }
                bool paused = Guards.InputPaused();
                var settings = new RigSettings
                {
                    Speed = BuildCamPlugin.MoveSpeed.Value,
                    FastMultiplier = BuildCamPlugin.FastMultiplier.Value,
                    MoveRelativeToView = BuildCamPlugin.MoveRelativeToView.Value
                };
                // While paused the desired velocity is zero, but Integrate still runs so smoothing
                // carries the rig down to rest.
                Vector3 desired = paused ? Vector3.zero : Rig.DesiredVelocity(s_move, s_vertical, s_fast, settings);
                if (desired != Vector3.zero) s_lastInputTime = Time.time;
                else if (!paused && (ZInput.GetMouseButton(0) || ZInput.GetMouseButton(1)
                                     || Mathf.Abs(ZInput.GetMouseScrollWheel()) > 0.0001f))
                    s_lastInputTime = Time.time;   // clic o rueda cuentan como actividad
                // Integrate moves the rig's own Position; Constrain below decides how much of that
                // move is kept.
                Rig.Integrate(desired, dt, BuildCamPlugin.MoveSmoothing.Value);
                // The move from the last accepted position to the rig's proposal is limited by the
                // player anchor, EffectiveDistance and the terrain clearance.
                Vector3 next = CameraWorld.Constrain(s_lastPos, Rig.Position, CameraWorld.Anchor(player),
                                                     EffectiveDistance, BuildCamPlugin.MinTerrainClearance.Value, cam);
                // Velocity is worked out again from the move that was accepted, so a blocked move
                // does not keep its speed. For example, 0.1 units in a dt of 0.02 gives 5 units
                // per second. A dt of zero gives zero and avoids dividing by zero.
                Rig.Velocity = dt > 0f ? (next - s_lastPos) / dt : Vector3.zero;
                Rig.Position = next;
                s_lastPos = next;
                Transform tr = cam.transform;
                tr.position = next;
                tr.rotation = Rig.Rotation;
                // A positive FieldOfView setting overrides the camera's own m_fov. Exit puts back
                // the value saved at entry.
                float fov = BuildCamPlugin.FieldOfView.Value > 0f ? BuildCamPlugin.FieldOfView.Value : cam.m_fov;
                if (cam.m_camera != null)
                {
                    cam.m_camera.fieldOfView = fov;
                    // The near plane is forced to its minimum every frame, and Exit restores the
                    // saved value.
                    cam.m_camera.nearClipPlane = cam.m_nearClipPlaneMin;
                }
                if (cam.m_skyCamera != null) cam.m_skyCamera.fieldOfView = fov;
                s_body.Update(player, BuildCamPlugin.HideLocalPlayer.Value);
                // False tells the caller the camera is already placed, so vanilla is skipped.
                return false;
            }
            catch (Exception e)
            {
                // Any exception ends the session and hands control back to vanilla on this same
                // frame.
                BuildCamPlugin.Log.LogError("talronor.buildcam: error en la cámara, se vuelve a la vanilla: " + e);
                Exit(Denial.Error);
                return true;
            }
        }

        private static void OnDamaged(float damage, Character attacker)
        {
            // Only positive damage counts. The flag stays set until the next TryEnter, and
            // MustExit reads it on the next frame.
            if (damage > 0f) s_damaged = true;
        }

        // ---- avisos y estado --------------------------------------------------

        public static void Message(Player player, MessageHud.MessageType type, string token, params object[] args)
        {
            // Nothing is shown when there is no player or messages are turned off.
            if (player == null || !BuildCamPlugin.ShowMessages.Value) return;
            player.Message(type, Core.Localization.TalronorLocalization.Localize(token, args));
        }

        public static void Notify(Player player, Denial denial)
        {
            // Combat messages get the remaining seconds rounded up, so 6.2 becomes 7.
            // Foreign-patch messages get the owners string.
            if (denial == Denial.Combat)
                Message(player, MessageHud.MessageType.TopLeft, Guards.DenialToken(denial),
                        Mathf.CeilToInt(Guards.CombatRemaining(player)));
            else if (denial == Denial.ForeignPatches)
                Message(player, MessageHud.MessageType.TopLeft, Guards.DenialToken(denial), BuildCamPlugin.ForeignOwners);
            else
                Message(player, MessageHud.MessageType.TopLeft, Guards.DenialToken(denial));
        }

        /// <summary>
        /// Yields four lines, plus a fifth about the player when a local player exists. Time and
        /// angles are rounded to whole numbers.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> StatusLines()
        {
            yield return "talronor.buildcam " + BuildCamPlugin.PluginVersion +
                         " | parches=" + (BuildCamPlugin.PatchesOk ? "ok" : "FALTAN") +
                         " | alcance ampliado=" + (BuildCamPlugin.ReachPatched ? "sí" : "no") +
                         " | config lista=" + BuildCamPlugin.IsConfigReady;
            yield return "activa=" + Active + " | última salida=" + LastExit +
                         (Active ? " | tiempo=" + Mathf.RoundToInt(Time.time - s_enteredAt) + " s | pos=" +
                          Rig.Position + " yaw=" + Mathf.RoundToInt(Rig.Yaw) + " pitch=" + Mathf.RoundToInt(Rig.Pitch) : string.Empty);
            yield return "límites: enabled=" + BuildCamPlugin.Enabled.Value +
                         " distancia=" + EffectiveDistance + " alcance=" + EffectiveReach +
                         " holgura=" + BuildCamPlugin.MinTerrainClearance.Value +
                         " combate=" + BuildCamPlugin.CombatCooldownSeconds.Value + "s" +
                         " inactividad=" + BuildCamPlugin.IdleTimeoutSeconds.Value + "s" +
                         " banco=" + BuildCamPlugin.RequireCraftingStationNearby.Value +
                         " bancoDesdeJugador=" + BuildCamPlugin.StationRangeFromPlayer.Value +
                         " salirConDaño=" + BuildCamPlugin.ExitOnDamage.Value;
            yield return "otros parches en la cámara: " +
                         (BuildCamPlugin.ForeignOwners.Length > 0 ? BuildCamPlugin.ForeignOwners : "ninguno");
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                bool tool = player.InPlaceMode();
                yield return "jugador: herramienta=" + tool +
                             " banco cerca=" + Guards.StationNearby(player.transform.position) +
                             " combate restante=" + Guards.CombatRemaining(player).ToString("0.0") + "s" +
                             " m_maxPlaceDistance=" + player.m_maxPlaceDistance;
            }
        }
    }
}
