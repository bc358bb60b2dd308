using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TALRONOR.Core.Harmony
{
    internal static class PatchUtil
    {
        /// <summary>
        /// This list is shared by every plugin using the helper and is never cleared.
        /// </summary>
        private static readonly List<string> s_failed = new List<string>();

        public static IReadOnlyList<string> FailedTargets => s_failed;
        public static bool IsDegraded => s_failed.Count > 0;

        // Localiza un método declarado (no heredado): si no existe o la firma cambió, se deja constancia en el
        // log con el dueño + Clase.Metodo + parámetros y devuelve null (el patcher correspondiente se salta).
        public static MethodInfo DeclaredMethodOrNull(ManualLogSource log, Type type, string name, Type[] parameters, string owner)
        {
            if (type == null)
            {
                Fail(log, owner, name + " (tipo nulo)");
                return null;
            }
            // Inherited methods are not found here, so a target moved to a base class counts as
            // missing.
            MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters);
            if (method == null)
                Fail(log, owner, type.FullName + "." + name + "(" + Describe(parameters) + ")");
            return method;
        }

        // Parchea la assembly una clase a la vez: una clase rota aislada en vez de tumbar todo el mod.
        public static void PatchAllSafely(ManualLogSource log, global::HarmonyLib.Harmony harmony, Assembly assembly)
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only classes carrying HarmonyPatch are processed; helper types in the assembly
                // are skipped.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Length == 0)
                    continue;
                PatchClassSafely(log, harmony, type);
            }
        }

        public static bool PatchClassSafely(ManualLogSource log, global::HarmonyLib.Harmony harmony, Type patchClass)
        {
            try
            {
                // Each class is applied on its own, so a failure leaves patches from earlier
                // classes in place.
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e) // firma cambiada / target ausente en esta build -> no tumbar el mod
            {
                Fail(log, harmony.Id, patchClass.FullName + " -> " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private static void Fail(ManualLogSource log, string owner, string what)
        {
            s_failed.Add(what);
            if (log != null)
                log.LogError("[" + owner + "] No se pudo aplicar el parche (¿cambió el juego?): " + what
                             + ". El mod sigue cargado en modo degradado.");
        }

        private static string Describe(Type[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
                return string.Empty;
            var names = new string[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
                names[i] = parameters[i] == null ? "?" : parameters[i].Name;
            return string.Join(", ", names);
        }
    }
}
