using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TALRONOR.Core.Harmony
{
    /// <summary>
    /// Defensive Harmony patching.
    ///
    /// Members are looked up with <c>DeclaredMethod</c> (no exception on a miss), every miss is reported, and the rest
    /// keeps patching — the mod then runs degraded instead of dead.
    /// </summary>
    internal static class PatchUtil
    {
        /// <summary>
        /// Static and never cleared, so failures from every caller accumulate for the life of the
        /// process.
        /// </summary>
        private static readonly List<string> s_failed = new List<string>();

        /// <summary>Names of the targets that could not be resolved or patched.</summary>
        public static IReadOnlyList<string> FailedTargets => s_failed;

        /// <summary>Whether any target failed — i.e. at least one patch was skipped.</summary>
        public static bool IsDegraded => s_failed.Count > 0;

        /// <summary>
        /// Resolves a declared method, or null (and records + logs the miss) if it is gone. Never throws.
        /// </summary>
        public static MethodInfo DeclaredMethodOrNull(ManualLogSource log, Type type, string name, Type[] parameters, string owner)
        {
            if (type == null)
            {
                Fail(log, owner, name + " (tipo nulo)");
                return null;
            }

            // Searches only members declared on this type, not inherited ones.
            var method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null)
            {
                Fail(log, owner, type.FullName + "." + name + "(" + Describe(parameters) + ")");
            }

            return method;
        }

        /// <summary>
        /// Patches every <c>[HarmonyPatch]</c> class of the assembly one at a time, so a class that fails is logged and
        /// skipped instead of stopping the rest.
        /// </summary>
        public static void PatchAllSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Assembly assembly)
        {
            foreach (var patchClass in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only classes carrying HarmonyPatch (inherited attributes included) are
                // processed.
                if (patchClass.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
                {
                    continue;
                }

                // Each class is patched on its own, so a throwing class cannot stop the ones after
                // it.
                PatchClassSafely(log, harmony, patchClass);
            }
        }

        /// <summary>Patches one class safely. Returns false (logged, recorded) instead of throwing.</summary>
        public static bool PatchClassSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Type patchClass)
        {
            try
            {
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                // Recorded under the Harmony instance id as owner, with the exception type and
                // message.
                Fail(log, harmony.Id, patchClass.FullName + " -> " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private static void Fail(ManualLogSource log, string owner, string what)
        {
            s_failed.Add(what);
            if (log != null) log.LogError("[" + owner + "] No se pudo aplicar el parche (¿cambió el juego?): " + what +
                                          ". El mod sigue cargado en modo degradado.");
        }

        private static string Describe(Type[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
            {
                return string.Empty;
            }

            var names = new string[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                // Null entries print as "?", for example "Int32, ?".
                names[i] = parameters[i] == null ? "?" : parameters[i].Name;
            }

            return string.Join(", ", names);
        }
    }
}
