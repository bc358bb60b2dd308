using System;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Stats.Deaths;
using TALRONOR.Stats.Obituaries;

namespace TALRONOR.Stats
{
    internal static class StatsPatches
    {
        /* The routed RPCs are (re-)registered on every Game.Start. */
        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                StatsNet.Register();
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    ObituaryServer.EnsureLoaded();
                }
            }
        }

        /* Window and per-world state must not survive the world. */
        [HarmonyPatch(typeof(Game), "OnDestroy")]
        private static class GameDestroyPatch
        {
            /// <summary>
            /// A prefix runs before the game tears down its objects, so the window is gone before
            /// the objects it may use.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix()
            {
                StatsWindow.Destroy();
                AliveTracker.Reset();
                DeathCapture.Reset();
            }
        }

        /* The server's session bookkeeping is reset when the network object goes away. */
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class ZNetDestroyPatch
        {
            [HarmonyPrefix]
            private static void Prefix()
            {
                ObituaryServer.ResetSession();
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned", new[] { typeof(bool) })]
        private static class OnSpawnedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                // Remote player instances also spawn; only the local one owns the streak and the
                // capture state.
                if (__instance == Player.m_localPlayer)
                {
                    AliveTracker.Load(__instance);
                    DeathCapture.OnSpawned();
                }
            }
        }

        /* Before: capture the death report. After: close the local player's alive streak. */
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class OnDeathPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                try
                {
                    // The capture must run before OnDeath itself, while the death's state is still
                    // available; a failure is logged and never blocks the game's death handling.
                    DeathCapture.OnDeathPrefix(__instance);
                }
                catch (Exception ex)
                {
                    StatsPlugin.Log.LogError("talronor.stats: error al registrar la muerte: " + ex);
                }
            }

            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer)
                {
                    AliveTracker.OnDeath(__instance);
                }
            }
        }

        /* The alive-streak counters live in the character file, so they are flushed whenever the game
           writes one. */
        [HarmonyPatch(typeof(Player), "Save", new[] { typeof(ZPackage) })]
        private static class SavePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                // Flushing before Save lets the game write the latest counters into the same file.
                if (__instance == Player.m_localPlayer)
                {
                    AliveTracker.Save(__instance);
                }
            }
        }

        /// <summary>
        /// The damage feed behind death attribution. The try/catch keeps a tracker failure from surfacing
        /// as an exception on the game's damage path.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) })]
        private static class RpcDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance, HitData hit, out DotTracker.Pending __state)
            {
                // The state is set first so the postfix always sees null when the prefix fails
                // partway.
                __state = null;
                try
                {
                    DotTracker.Prefix(__instance, hit, out __state);
                }
                catch (Exception)
                {
                    __state = null;
                }
            }

            [HarmonyPostfix]
            private static void Postfix(Character __instance, HitData hit, DotTracker.Pending __state)
            {
                // With no pending state from the prefix there is nothing to finish, so
                // DotTracker.Postfix only runs for hits the prefix recorded.
                if (__state == null)
                {
                    return;
                }

                try
                {
                    DotTracker.Postfix(__instance, hit, __state);
                }
                catch (Exception)
                {
                }
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class TerminalInitPatch
        {
            private static bool s_registered;

            [HarmonyPostfix]
            private static void Postfix()
            {
                // InitTerminal can run more than once, and registering the commands again would
                // duplicate them.
                if (s_registered)
                {
                    return;
                }

                s_registered = true;
                StatsCommands.Register();
            }
        }

        /// <summary>
        /// While the stats window is up the cursor is kept free and visible.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class MouseCapturePatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (StatsWindow.Visible)
                {
                    ZCursor.LockState = CursorLockMode.None;
                    ZCursor.Show();
                }
            }
        }

        /// <summary>
        /// Frozen scroll wheel: while the window is up, the zoom sensitivity that UpdateCamera reads is zeroed
        /// before it runs and put back afterwards; the finalizer restores the real value even if the method throws.
        /// </summary>
        [HarmonyPatch(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) })]
        private static class CameraZoomPatch
        {
            [HarmonyPrefix]
            private static void Prefix(GameCamera __instance, out float __state)
            {
                // -1 means untouched; a real sensitivity is never negative, so the finalizer can
                // tell the two apart.
                __state = -1f;
                if (StatsWindow.Visible && __instance != null)
                {
                    __state = __instance.m_zoomSens;
                    __instance.m_zoomSens = 0f;
                }
            }

            // A finalizer runs even when UpdateCamera throws, so the zoom can't stay stuck at
            // zero.
            [HarmonyFinalizer]
            private static void Finalizer(GameCamera __instance, float __state)
            {
                if (__state >= 0f && __instance != null)
                {
                    __instance.m_zoomSens = __state;
                }
            }
        }

        /// <summary>
        /// Gate at the source: do not hand input to the local player while the window is up. Only the local
        /// player is affected.
        /// </summary>
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class TakeInputPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (StatsWindow.Visible && __instance == Player.m_localPlayer)
                {
                    __result = false;
                }
            }
        }

        /// <summary>Skips the local player's mouse-look while the window is up.</summary>
        [HarmonyPatch(typeof(Player), "SetMouseLook", new[] { typeof(Vector2) })]
        private static class MouseLookPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Player __instance)
            {
                // Returning false skips the original method only for the local player while the
                // window is up.
                return !StatsWindow.Visible || __instance != Player.m_localPlayer;
            }
        }

        /// <summary>
        /// Stops the pause/escape menu from updating while the window blocks it.
        /// </summary>
        [HarmonyPatch(typeof(Menu), "Update")]
        private static class MenuUpdatePatch
        {
            [HarmonyPrefix]
            private static bool Prefix()
            {
                // Skipping Menu.Update keeps Escape from opening the pause menu while the window
                // takes it.
                return !StatsWindow.BlocksMenu;
            }
        }
    }
}
