using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TALRONOR.Core.Harmony
{
    /// <summary>
    /// Resolves Harmony patch targets defensively. A method Valheim renames or removes between game
    /// updates must degrade to "this one feature is inactive" - never a thrown exception out of the
    /// plugin's Awake, which would abort the mod's ENTIRE initialisation.
    /// </summary>
    internal static class PatchUtil
    {
        /// <summary>
        /// Static for the process and never cleared, so failures from every patch call add up.
        /// </summary>
        private static readonly List<string> s_failed = new List<string>();

        /// <summary>
        /// Targets that could not be resolved, by patch class and method. Exposed as data so a feature
        /// that is off is discoverable as off, not merely quiet.
        /// </summary>
        public static IReadOnlyList<string> FailedTargets => s_failed;

        /// <summary>True when at least one patch target could not be resolved on this game build.</summary>
        public static bool IsDegraded => s_failed.Count > 0;

        /// <summary>
        /// AccessTools.DeclaredMethod that logs instead of returning null, so a missing target is
        /// never silent. Callers MUST null-check the result and skip that one patch on null.
        /// </summary>
        public static MethodInfo DeclaredMethodOrNull(ManualLogSource log, Type type, string name, Type[] parameters, string owner)
        {
            if (type == null)
            {
                Fail(log, owner, name + " (tipo nulo)");
                return null;
            }

            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null)
            {
                Fail(log, owner, type.FullName + "." + name + "(" + Describe(parameters) + ")");
            }

            return method;
        }

        /// <summary>
        /// Harmony.PatchAll that isolates each patch class: one class with a stale target cannot abort
        /// the mod's whole initialisation. Logs every skipped class.
        /// </summary>
        public static void PatchAllSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Assembly assembly)
        {
            // Only classes carrying HarmonyPatch are processed, each in its own try.
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Length == 0)
                {
                    continue; // not a patch class
                }

                PatchClassSafely(log, harmony, type);
            }
        }

        /// <summary>Patches one class; returns false (logged) instead of throwing.</summary>
        public static bool PatchClassSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Type patchClass)
        {
            try
            {
                // A class that throws is reported while classes already patched stay applied.
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                // The Harmony id is the owner tag in the log.
                Fail(log, harmony.Id, patchClass.FullName + " -> " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private static void Fail(ManualLogSource log, string owner, string what)
        {
            s_failed.Add(what);
            if (log != null)
            {
                log.LogError("[" + owner + "] No se pudo aplicar el parche (¿cambió el juego?): " + what + ". El mod sigue cargado en modo degradado.");
            }
        }

        private static string Describe(Type[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
            {
                return string.Empty;
            }

            string[] names = new string[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // A null parameter type is shown as "?" so describing the failure never throws.
                names[i] = parameters[i] == null ? "?" : parameters[i].Name;
            }

            return string.Join(", ", names);
        }
    }
}
