/*
 * Decides whether the local player may open the free build camera and whether an open session must
 * end. CanEnter and MustExit each run checks in a fixed order and return the first failing Denial,
 * or Denial.None. Both share the plugin, player-identity and body-state checks. Only entry looks
 * at foreign camera patches, open UI, the combat cooldown and station range, while only staying
 * looks at damage, current sensing and idleness. The token helpers turn a Denial name into the
 * localization key that Session shows.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TALRONOR.BuildCam
{
    /// <summary>
    /// Condiciones de entrada y de salida de la cámara libre.
    /// </summary>
    internal static class Guards
    {
        // ¿Hay algún panel, chat o campo de texto vanilla abierto?
        public static bool UiOpen()
        {
            // Chat needs an instance null check before asking about focus.
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible() || InventoryGui.IsVisible()
                || Menu.IsVisible() || Minimap.IsOpen() || Hud.IsPieceSelectionVisible() || Hud.InRadial()
                || UnifiedPopup.IsVisible() || PlayerCustomizaton.IsBarberGuiVisible())
                return true;
            // TextViewer and the build search field are reached through instances, so each link is
            // null-checked before use.
            if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return true;
            if (Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused)
                return true;
            return false;
        }

        // ¿Hay que congelar el rig? Mientras haya interfaz abierta, nada se mueve.
        public static bool InputPaused()
        {
            // Session calls this every frame to freeze look and movement while any interface is
            // open; it does not end the session.
            return UiOpen();
        }

        /// <summary>
        /// Seconds left before combat allows entry. For example, a 10 s cooldown with
        /// m_timeSinceSensed at 3.5 gives 6.5, and once more than 10 s have passed it gives 0.
        /// </summary>
        public static float CombatRemaining(Player player)
        {
            return Mathf.Max(0f, BuildCamPlugin.CombatCooldownSeconds.Value - player.m_timeSinceSensed);
        }

        // Todas las condiciones para ENTRAR. La primera que falla, esa.
        public static Denial CanEnter(Player player)
        {
            // Plugin-level reasons come first, so a disabled or unpatched plugin is reported
            // before anything about the player.
            if (!BuildCamPlugin.PatchesOk) return Denial.PatchesMissing;
            if (!BuildCamPlugin.Enabled.Value) return Denial.Disabled;
            if (!BuildCamPlugin.IsConfigReady) return Denial.ConfigNotReady;
            // Only the client's own player can open the camera.
            if (player == null || player != Player.m_localPlayer) return Denial.NoPlayer;
            if (BuildCamPlugin.RefuseIfForeignCameraPatches.Value && BuildCamPlugin.ForeignOwners.Length > 0)
                return Denial.ForeignPatches;
            if (GameCamera.InFreeFly()) return Denial.FreeFly;
            // Open UI blocks entry only; MustExit has no UI check.
            if (UiOpen()) return Denial.UiOpen;
            Denial body = BodyState(player);
            if (body != Denial.None) return body;
            // Entry waits for the full cooldown to run out, while staying only requires that the
            // player is not currently sensed (see MustExit).
            if (CombatRemaining(player) > 0f) return Denial.Combat;
            // The station rule is applied at entry only, so walking out of range later does not
            // close the camera.
            if (BuildCamPlugin.RequireCraftingStationNearby.Value && !StationNearby(player.transform.position))
                return Denial.NoStation;
            return Denial.None;
        }

        // Condiciones para QUEDARSE.
        public static Denial MustExit(Player player, float idleSeconds, bool damaged)
        {
            if (!BuildCamPlugin.PatchesOk) return Denial.PatchesMissing;
            if (!BuildCamPlugin.Enabled.Value) return Denial.Disabled;
            if (!BuildCamPlugin.IsConfigReady) return Denial.ConfigNotReady;
            if (player == null || player != Player.m_localPlayer) return Denial.NoPlayer;
            if (GameCamera.InFreeFly()) return Denial.FreeFly;
            Denial body = BodyState(player);
            if (body != Denial.None) return body;
            if (player.IsSensed()) return Denial.Combat;
            if (damaged && BuildCamPlugin.ExitOnDamage.Value) return Denial.Damaged;
            float idle = BuildCamPlugin.IdleTimeoutSeconds.Value;
            // A timeout of zero or less disables idle exit. For example, a 120 s timeout ends the
            // session once 121 s pass without input.
            if (idle > 0f && idleSeconds > idle) return Denial.Idle;
            return Denial.None;
        }

        /// <summary>
        /// Body checks shared by entry and stay, in priority order; NoTool comes last, so the
        /// player must be in place mode once every other state is clear.
        /// </summary>
        private static Denial BodyState(Player player)
        {
            if (player.IsDead()) return Denial.Dead;
            if (player.InCutscene() || player.InIntro()) return Denial.Cutscene;
            if (player.IsTeleporting()) return Denial.Teleporting;
            if (player.IsSwimming()) return Denial.Swimming;
            // barco, montura, cama, silla o doodad.
            if (player.IsAttached() || player.IsRiding() || player.InBed() || player.IsSitting()
                || player.GetDoodadController() != null)
                return Denial.Attached;
            if (!player.InPlaceMode()) return Denial.NoTool;
            return Denial.None;
        }

        // ¿Algún banco cubre el punto con su rango de construcción (en el plano xz)?
        public static bool StationNearby(Vector3 point)
        {
            // The list is only read by index and null entries are skipped, so destroyed stations
            // do not stop the scan.
            List<CraftingStation> stations = CraftingStation.m_allStations;   // solo lectura
            if (stations == null) return false;
            for (int i = 0; i < stations.Count; i++)
            {
                CraftingStation s = stations[i];
                if (s == null) continue;
                Vector3 sp = s.transform.position;
                Vector3 levelled = point;
                // For a station at (0,10,0) and a point at (3,40,4), the levelled point is
                // (3,10,4) and the distance is 5.
                levelled.y = sp.y;   // pliegue xz: la cota no abre el rango
                // The comparison is strict, so a distance of exactly the build range does not
                // count as nearby.
                if (Vector3.Distance(sp, levelled) < s.GetStationBuildRange()) return true;
            }
            return false;
        }

        /// <summary>
        /// For example, Denial.NoStation becomes "talronor_buildcam_deny_nostation".
        /// </summary>
        public static string DenialToken(Denial denial)
        {
            return "talronor_buildcam_deny_" + denial.ToString().ToLowerInvariant();
        }

        public static string ExitToken(Denial denial)
        {
            // User exits use the plain "off" key. Any other reason, such as Idle, becomes
            // "talronor_buildcam_exit_idle".
            return denial == Denial.User ? "talronor_buildcam_off" : "talronor_buildcam_exit_" + denial.ToString().ToLowerInvariant();
        }
    }
}
