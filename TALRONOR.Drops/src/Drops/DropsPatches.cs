/*
 * Hooks the game's drop-producing methods with Harmony so DropScaler can change what they yield.
 * Drop-table results, single added stacks, character drop lists and producer amounts are rewritten
 * in postfixes, each wrapped so that a scaling error is only logged. The gathering and loot
 * methods are bracketed by a DropScope. The prefix enters it with a source tag and the config
 * flag, and a finalizer exits it whether or not the method throws. The remaining patches forward
 * ObjectDB, ZNetScene and terminal start-up to DropsPlugin.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Drops.Scaling;

namespace TALRONOR.Drops
{
    /// <summary>
    /// The Harmony patches. Drop lists, added stacks, character drops and producer output are
    /// scaled in postfixes, and a drop scope is set around each gathering hit. Whether the
    /// world-resource rate is neutralised inside that scope follows the config setting.
    /// </summary>
    internal static class DropsPatches
    {
        /// <summary>
        /// Read at every scope entry, so a changed config value applies from the next entry onward
        /// without re-patching.
        /// </summary>
        private static bool Neutralize => DropsPlugin.IgnoreWorldResourceRate.Value;

        /// <summary>
        /// The int overload is named explicitly so Harmony binds to a single GetDropList. The
        /// postfix runs only when the game method returns normally.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new[] { typeof(int) })]
        private static class GetDropListPatch
        {
            [HarmonyPostfix]
            private static void Postfix(DropTable __instance, List<GameObject> __result)
            {
                try
                {
                    // The returned list is passed to the scaler and not reassigned, so any change
                    // lands on the same list object the caller receives.
                    DropScaler.ScaleDropList(__instance, __result);
                }
                catch (Exception e) { DropsPlugin.Log.LogError("talronor.drops: GetDropList: " + e); }
            }
        }

        /// <summary>
        /// The private method is targeted by string name with its parameter types, so the signature
        /// must match exactly for the patch to bind.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), "AddItemToList", new[] { typeof(List<ItemDrop.ItemData>), typeof(DropTable.DropData) })]
        private static class AddItemToListPatch
        {
            [HarmonyPostfix]
            private static void Postfix(List<ItemDrop.ItemData> toDrop, DropTable.DropData data)
            {
                try
                {
                    // Gets the target list and the drop entry that the game method was called
                    // with.
                    DropScaler.ScaleAddedStack(toDrop, data);
                }
                catch (Exception e) { DropsPlugin.Log.LogError("talronor.drops: AddItemToList: " + e); }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class GenerateDropListPatch
        {
            /// <summary>
            /// Entering before GenerateDropList runs means the postfix below scales while the
            /// CharacterDrop scope is still open. The finalizer, which runs after the postfix,
            /// closes it.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.CharacterDrop, Neutralize);

            [HarmonyPostfix]
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                try
                {
                    DropScaler.ScaleCharacterDrops(__instance, __result);
                }
                catch (Exception e) { DropsPlugin.Log.LogError("talronor.drops: GenerateDropList: " + e); }
            }

            /// <summary>
            /// Harmony runs finalizers even when the original or a patch throws, so Exit here keeps
            /// each Enter paired. Returning __exception unchanged lets the game see the same error.
            /// </summary>
            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Pickable), "RPC_Pick", new[] { typeof(long), typeof(int) })]
        private static class RpcPickPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Pickable __instance, out int __state)
            {
                // int.MinValue marks that m_amount was not changed, so the finalizer has nothing
                // to restore.
                __state = int.MinValue;
                // Entered before the try, so a failure in the scaler still leaves an open scope
                // for the finalizer to exit.
                DropScope.Enter(DropSource.Pickable, Neutralize);

                // The amount is scaled per gather, not cumulatively: the original value is
                // restored in the finalizer so the live field never carries the factor forward.
                try
                {
                    int scaled = DropScaler.ScaledPickableAmount(__instance);
                    // A negative result, or one equal to the current amount, leaves the field
                    // alone. Example: with m_amount 3 and scaled 6, __state keeps 3 and the pick
                    // runs with 6, then the finalizer puts 3 back.
                    if (scaled >= 0 && scaled != __instance.m_amount)
                    {
                        __state = __instance.m_amount;
                        __instance.m_amount = scaled;
                    }
                }
                catch (Exception e) { DropsPlugin.Log.LogError("talronor.drops: RPC_Pick: " + e); }
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Pickable __instance, int __state, Exception __exception)
            {
                // __state carries the amount the prefix saved. The restore is skipped when nothing
                // was saved or when the instance compares equal to null.
                if (__state != int.MinValue && __instance != null)
                    __instance.m_amount = __state;
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// The postfix replaces the game's return value through ref __result. If the scaler throws,
        /// __result keeps the game's value.
        /// </summary>
        [HarmonyPatch(typeof(Game), nameof(Game.ScaleDrops), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class ScaleDropsProducerPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData data, int amount, ref int __result)
            {
                try
                {
                    __result = DropScaler.ScaleProducer(data, __result);
                }
                catch (Exception e) { DropsPlugin.Log.LogError("talronor.drops: ScaleDrops: " + e); }
            }
        }

        /// <summary>
        /// Each scope class below has the same shape: the prefix enters a DropScope with its own
        /// DropSource tag and the finalizer exits it. DropScope therefore carries that source for
        /// as long as the patched call is running.
        /// </summary>
        [HarmonyPatch(typeof(MineRock), "RPC_Hit", new[] { typeof(long), typeof(HitData), typeof(int) })]
        private static class MineRockScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.MineRock, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// MineRock5 is scoped at DamageArea, which takes an int and the hit, rather than at an RPC
        /// handler.
        /// </summary>
        [HarmonyPatch(typeof(MineRock5), "DamageArea", new[] { typeof(int), typeof(HitData) })]
        private static class MineRock5Scope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.MineRock5, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage", new[] { typeof(long), typeof(HitData) })]
        private static class TreeBaseScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.TreeBase, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// TreeLog.Destroy is bound by its HitData and bool parameters.
        /// </summary>
        [HarmonyPatch(typeof(TreeLog), "Destroy", new[] { typeof(HitData), typeof(bool) })]
        private static class TreeLogScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.TreeLog, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
        private static class DropOnDestroyedScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.DropOnDestroyed, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// No parameter types are given here, so Harmony binds UpdateSpawner by name alone.
        /// </summary>
        [HarmonyPatch(typeof(LootSpawner), "UpdateSpawner")]
        private static class LootSpawnerScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.LootSpawner, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// Container default loot is bound by name alone, like the spawner above.
        /// </summary>
        [HarmonyPatch(typeof(Container), "AddDefaultItems")]
        private static class ContainerScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.Container, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// Fishing catches are tagged at FishingFloat.Catch, which takes the fish and the catching
        /// character.
        /// </summary>
        [HarmonyPatch(typeof(FishingFloat), "Catch", new[] { typeof(Fish), typeof(Character) })]
        private static class FishingScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.Fishing, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// Beehive and SapCollector both extract through RPC_Extract(long) but get separate
        /// DropSource tags.
        /// </summary>
        [HarmonyPatch(typeof(Beehive), "RPC_Extract", new[] { typeof(long) })]
        private static class BeehiveScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.Beehive, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        [HarmonyPatch(typeof(SapCollector), "RPC_Extract", new[] { typeof(long) })]
        private static class SapScope
        {
            [HarmonyPrefix]
            private static void Prefix() => DropScope.Enter(DropSource.Sap, Neutralize);

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                DropScope.Exit();
                return __exception;
            }
        }

        /// <summary>
        /// OnObjectDbReady is reached from both Awake and CopyOtherDB, so it can run more than once
        /// in a session.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDbAwakePatch
        {
            [HarmonyPostfix]
            private static void Postfix() => DropsPlugin.OnObjectDbReady();
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB), new[] { typeof(ObjectDB) })]
        private static class ObjectDbCopyPatch
        {
            [HarmonyPostfix]
            private static void Postfix() => DropsPlugin.OnObjectDbReady();
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            /// <summary>
            /// Runs after every ZNetScene Awake.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix() => DropsPlugin.OnWorldEnter();
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class InitTerminalPatch
        {
            /// <summary>
            /// Static, so the flag lasts for the life of the process. Later InitTerminal calls
            /// return early, and commands are registered once.
            /// </summary>
            private static bool s_registered;

            [HarmonyPostfix]
            private static void Postfix()
            {
                if (s_registered) return;
                s_registered = true;
                DropsPlugin.RegisterCommands();
            }
        }
    }
}
