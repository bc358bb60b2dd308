/*
 * Hooks the game with Harmony so that, while PhotoSession claims the local player, camera updates,
 * mouse look and movement input go to the photo session and the player itself stays still.
 * Prefixes that return false skip the game method; the input prefixes hand the values to
 * PhotoSession before clearing them. Sky, build-ghost and hover hooks let the session redraw the
 * time of day and hide building aids. Changing the local player or destroying the player or camera
 * resets the session, and a console command reports its status.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace TALRONOR.Photo
{
    /// <summary>
    /// Los puntos de entrada del modo foto: cámara, ratón, entrada del jugador y tiempo.
    /// </summary>
    internal static class PhotoPatches
    {
        /// <summary>
        /// Parameter types of Player.SetControls: one Vector3 followed by eleven bools, the same
        /// list given to the SetControlsPatch attribute.
        /// </summary>
        internal static readonly Type[] SetControlsSignature =
        {
            typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
            typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
        };

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera", typeof(float))]
        private static class UpdateCameraPatch
        {
            /// <summary>
            /// The camera prefix runs before normal-priority prefixes, and the game's camera update
            /// runs only if PhotoSession.UpdateCamera returns true.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPriority(Priority.HigherThanNormal)]
            private static bool Prefix(GameCamera __instance, float dt)
                => PhotoSession.UpdateCamera(__instance, dt);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook), typeof(Vector2))]
        private static class SetMouseLookPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, Vector2 mouseLook)
            {
                // For any player PhotoSession does not own, the game's own mouse look runs
                // unchanged.
                if (!PhotoSession.Owns(__instance)) return true;
                PhotoSession.OnLook(mouseLook);
                return false;
            }
        }

        /// <summary>
        /// Vuelo libre de verdad: la entrada se pasa al vuelo y al jugador no le llega nada.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls), new[]
        {
            typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
            typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
        })]
        private static class SetControlsPatch
        {
            [HarmonyPrefix]
            private static void Prefix(
                Player __instance,
                ref Vector3 movedir,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run,
                ref bool autoRun, ref bool dodge)
            {
                if (!PhotoSession.Owns(__instance)) return;
                // The movement, jump, crouch and run values are handed on before they are zeroed
                // below, so this call must stay first.
                PhotoSession.OnControls(movedir, jump, crouch, run);
                // Clears the player's stored m_autoRun field too, not only this call's autoRun
                // argument.
                __instance.m_autoRun = false;
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = crouch = run = autoRun = dodge = false;
            }
        }

        /// <summary>El jugador no lee la entrada mientras dure el modo.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static class TakeInputPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ref bool __result)
            {
                // A postfix replaces whatever the game computed, so the owned player always
                // reports that it takes no input.
                if (PhotoSession.Owns(__instance)) __result = false;
            }
        }

        /// <summary>
        /// Tras el paso del cielo se aplica la hora del modo foto, una sola vez por frame
        /// aunque FixedUpdate corra en varios pasos de física.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "FixedUpdate")]
        private static class EnvFixedUpdatePatch
        {
            /// <summary>
            /// FixedUpdate stamps s_lastFrame with the frame count, so the state is true only on
            /// the first physics step of a frame.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(out bool __state) => __state = Time.frameCount != EnvMan.s_lastFrame;

            [HarmonyPostfix]
            private static void Postfix(EnvMan __instance, bool __state)
            {
                // The fake time is drawn after the game's own sky step, on that first step only.
                if (__state) PhotoSession.RenderFakeTime(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost), typeof(bool))]
        private static class PlacementGhostPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance)
            {
                if (!PhotoSession.HidesBuildGhost(__instance)) return true;
                // The ghost and marker are hidden and the game method is skipped, so nothing shows
                // them again during this call.
                if (__instance.m_placementGhost != null) __instance.m_placementGhost.SetActive(false);
                if (__instance.m_placementMarkerInstance != null) __instance.m_placementMarkerInstance.SetActive(false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateWearNTearHover))]
        private static class WearNTearHoverPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance)
            {
                if (!PhotoSession.HidesBuildGhost(__instance)) return true;
                // The hovered piece is cleared before the hover update is skipped.
                __instance.m_hoveringPiece = null;
                return false;
            }
        }

        /// <summary>Al cambiar el jugador local o destruirse el jugador o la cámara, el modo se cierra.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        private static class SetLocalPlayerPatch
        {
            [HarmonyPostfix]
            private static void Postfix() => PhotoSession.Reset();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
        private static class PlayerDestroyPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                // Only the owned player's destruction ends the session.
                if (PhotoSession.Owns(__instance)) PhotoSession.Reset();
            }
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.OnDestroy))]
        private static class CameraDestroyPatch
        {
            [HarmonyPrefix]
            private static void Prefix() => PhotoSession.Reset();
        }

        /// <summary>
        /// Registra una sola vez el comando de consola `talronor_photo`, que muestra el estado
        /// del modo foto.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class TerminalInitPatch
        {
            private static bool s_registered;

            [HarmonyPostfix]
            private static void Postfix()
            {
                // InitTerminal can run more than once, and this flag keeps the command from being
                // registered twice.
                if (s_registered) return;
                s_registered = true;
                new Terminal.ConsoleCommand(
                    "talronor_photo",
                    "Estado y límites del modo foto (talronor.photo)",
                    args => args.Context.AddString(PhotoSession.Status()));
            }
        }
    }
}
