/*
 * Hooks the game camera, player input, build reach and crafting-station range checks, and sends
 * each one through the shared static Session. The camera prefix hands every UpdateCamera call to
 * Session, and its return value decides whether the game's own update runs. The mouse and control
 * prefixes pass input to Session and withhold it from the player only while Session owns that
 * player. While a player is owned, the reach patch puts a larger placement distance in place
 * around four Player methods and restores it afterwards. The station patch retries the range check
 * from the player's position, the lifetime hooks reset Session, and two console commands are
 * registered once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Reflection;

namespace TALRONOR.BuildCam
{
    internal static class BuildCamPatches
    {
        /// <summary>
        /// The lookup runs again on every read and is not cached. It yields null when there is no
        /// declared overload taking exactly one float, and the plugin then counts the patch as
        /// missing.
        /// </summary>
        internal static MethodBase UpdateCameraMethod => AccessTools.DeclaredMethod(typeof(GameCamera), nameof(GameCamera.UpdateCamera), new[] { typeof(float) });

        /// <summary>
        /// This is only used to look for patches from other mods. The last two parameters must be
        /// by-ref for the lookup to match, and a null result is skipped where it is read.
        /// </summary>
        internal static MethodBase GetCameraPositionMethod => AccessTools.DeclaredMethod(typeof(GameCamera), nameof(GameCamera.GetCameraPosition), new[] { typeof(float), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType() });

        internal static MethodBase SetMouseLookMethod => AccessTools.DeclaredMethod(typeof(Player), nameof(Player.SetMouseLook), new[] { typeof(Vector2) });

        /// <summary>
        /// A move vector followed by eleven bools. The SetControlsPatch attribute and its Prefix
        /// parameter list repeat the same shape and must stay in step with this array.
        /// </summary>
        internal static readonly Type[] SetControlsSignature = {
            typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool)
        };

        internal static MethodBase SetControlsMethod => AccessTools.DeclaredMethod(typeof(Player), nameof(Player.SetControls), SetControlsSignature);

        // --- la cámara libre ---

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) })]
        private static class UpdateCameraPatch
        {
            // High priority puts this ahead of default-priority prefixes. When
            // Session.UpdateCamera returns false, the game's own camera update is skipped.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.High)]
            private static bool Prefix(GameCamera __instance, float dt)
            {
                return Session.UpdateCamera(__instance, dt);
            }
        }

        // --- decidir quién usa el ratón: el juego o la cámara ---

        [HarmonyPatch(typeof(Player), "SetMouseLook", new[] { typeof(Vector2) })]
        private static class SetMouseLookPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, Vector2 mouseLook)
            {
                // For a player that Session does not own, returning true lets the game apply the
                // look delta as usual.
                if (!Session.Owns(__instance))
                {
                    return true;
                }

                Session.OnLook(mouseLook);

                // Skipping the original keeps the character from turning while the delta drives
                // the camera.
                return false;
            }
        }

        // --- decidir quién usa el teclado y el mando ---
        [HarmonyPatch(typeof(Player), "SetControls", new[] { typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
        private static class SetControlsPatch
        {
            // A void prefix never skips the original. The original still runs, but with its ref
            // arguments rewritten, so an owned player receives no input.
            [HarmonyPrefix]
            private static void Prefix(Player __instance,
                ref Vector3 movedir, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool jump, ref bool crouch,
                ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (!Session.Owns(__instance))
                {
                    return;
                }

                // Session reads movement, jump, crouch and run before they are cleared below.
                Session.OnControls(movedir, jump, crouch, run);

                // Auto-run is held on the instance as well as in the argument, so both places are
                // cleared.
                __instance.m_autoRun = false;
                movedir = Vector3.zero;
                attack = false; attackHold = false; secondaryAttack = false; secondaryAttackHold = false;
                block = false; blockHold = false; jump = false; crouch = false;
                run = false; autoRun = false; dodge = false;
            }
        }

        // --- el alcance de construcción: el vanilla de 8 m es inutilizable con la cámara ---

        [HarmonyPatch]
        private static class ReachPatch
        {
            /// <summary>
            /// Each method that fails to resolve is logged and skipped, so the others are still
            /// patched.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                var targets = new List<MethodBase>();

                Add(targets, nameof(Player.PieceRayTest), new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Piece).MakeByRefType(), typeof(Heightmap).MakeByRefType(), typeof(Collider).MakeByRefType(), typeof(bool) });
                Add(targets, nameof(Player.RemovePiece), Type.EmptyTypes);
                Add(targets, nameof(Player.CopyPiece), Type.EmptyTypes);
                Add(targets, nameof(Player.UpdateWearNTearHover), Type.EmptyTypes);

                // This is true only when all four targets resolved. Awake reads it after patching.
                BuildCamPlugin.ReachPatched = targets.Count == 4;

                return targets;
            }

            private static void Add(List<MethodBase> targets, string name, Type[] parameters)
            {
                var candidate = AccessTools.DeclaredMethod(typeof(Player), name, parameters);
                if (candidate == null)
                {
                    BuildCamPlugin.Log.LogError($"talronor.buildcam: no existe Player.{name} en esta versión; el alcance de construcción no se ampliará en ese caso.");
                    return;
                }

                targets.Add(candidate);
            }

            /// <summary>
            /// __state carries the original m_maxPlaceDistance to the finalizer. For an owned
            /// player the value is replaced by Session.EffectiveReach only for the length of the
            /// call. For example, an original 8 comes back as 8 whatever reach was used.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Player __instance, out float __state)
            {
                __state = __instance.m_maxPlaceDistance;

                if (Session.Owns(__instance))
                {
                    __instance.m_maxPlaceDistance = Session.EffectiveReach;
                }
            }

            /// <summary>
            /// A finalizer is used rather than a postfix so the value is restored even when the
            /// patched method throws. For a player that is not owned, it writes back the unchanged
            /// value.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(Player __instance, float __state)
            {
                __instance.m_maxPlaceDistance = __state;
            }
        }

        // Con la cámara activa, si no hay banco en rango del punto de construcción, se mide desde el jugador.
        [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange", new[] { typeof(string), typeof(Vector3) })]
        private static class StationRangePatch
        {
            // The postfix calls the patched method again. Without this per-thread flag, the nested
            // call would run this postfix again.
            [ThreadStatic]
            private static bool s_reentrant;

            [HarmonyPostfix]
            private static void Postfix(string name, ref CraftingStation __result)
            {
                // The check is retried only when the original found no station, the camera is
                // active and the synced option is on. Otherwise the original result stands.
                if (s_reentrant || __result != null || !Session.Active || !BuildCamPlugin.StationRangeFromPlayer.Value)
                {
                    return;
                }

                var player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }

                s_reentrant = true;
                try
                {
                    // The second check is measured from the player's position instead of the build
                    // point. A null result here leaves __result null.
                    __result = CraftingStation.HaveBuildStationInRange(name, player.transform.position);
                }
                finally
                {
                    s_reentrant = false;
                }
            }
        }

        // --- vidas de la sesión ---

        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        private static class SetLocalPlayerPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                // Any change of local player drops the session, whichever player it held.
                Session.Reset();
            }
        }

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        private static class PlayerDestroyPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                // Only the destruction of the owning player ends the session.
                if (Session.Owns(__instance))
                {
                    Session.Reset();
                }
            }
        }

        [HarmonyPatch(typeof(GameCamera), "OnDestroy")]
        private static class CameraDestroyPatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                // The session does not outlive the camera it drives.
                Session.Reset();
            }
        }

        // --- comandos de consola ---

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class TerminalInitPatch
        {
            /// <summary>
            /// The flag limits registration to the first InitTerminal call in this process.
            /// </summary>
            private static bool s_registered;

            [HarmonyPostfix]
            private static void Postfix()
            {
                if (s_registered)
                {
                    return;
                }

                s_registered = true;

                new Terminal.ConsoleCommand("talronor_buildcam", "Estado y límites de la cámara de construcción (talronor.buildcam)", delegate (Terminal.ConsoleEventArgs args)
                {
                    foreach (var line in Session.StatusLines())
                    {
                        args.Context.AddString(line);
                    }
                });

                new Terminal.ConsoleCommand("talronor_buildcam_exit", "Cierra la cámara de construcción si está activa", delegate (Terminal.ConsoleEventArgs args)
                {
                    // Exit is called whether or not a camera is open, and the confirmation is
                    // always printed.
                    Session.Exit(Denial.User);
                    args.Context.AddString("talronor.buildcam: cámara cerrada");
                });
            }
        }
    }
}
