using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TALRONOR.Core.Harmony
{
    /// <summary>Parcheo defensivo, para que un cambio del juego degrade un mod en vez
    /// de tumbar la carga: cada clase de parches se aplica por separado, los fallos se
    /// anotan y se sigue con el resto. Un método que no se resuelve se devuelve como
    /// fallo explícito.</summary>
    internal static class PatchUtil
    {
        /// <summary>
        /// Static, so failures from every mod sharing this class accumulate in the same list.
        /// </summary>
        private static readonly List<string> s_failed = new List<string>();

        /// <summary>Objetivos que no se han podido resolver o aplicar en esta carga.</summary>
        public static IReadOnlyList<string> FailedTargets => s_failed;

        /// <summary>¿Ha habido al menos un objetivo sin aplicar? Permite desactivar del
        /// todo el mod en vez de dejarlo a medio parchear.</summary>
        public static bool IsDegraded => s_failed.Count > 0;

        /// <summary>Resuelve un método declarado con la firma exacta. Si el tipo es nulo o
        /// el método no existe, anota el fallo en la lista de objetivos caídos y devuelve
        /// null. Los arrays de parámetros son <b>explícitos</b> (<c>new Type[0]</c> si no
        /// tiene parámetros): puede haber sobrecargas.</summary>
        public static MethodInfo DeclaredMethodOrNull(ManualLogSource log, Type type, string name,
                                                      Type[] parameters, string owner)
        {
            if (type == null)
            {
                Fail(log, owner, name + " (tipo nulo)");
                return null;
            }
            // The parameter types must match exactly; passing null for parameters does not mean
            // "no parameters".
            MethodInfo info = AccessTools.DeclaredMethod(type, name, parameters);
            if (info == null)
            {
                Fail(log, owner, type.FullName + "." + name + "(" + Describe(parameters) + ")");
            }
            return info;
        }

        /// <summary>Parchea todas las clases del ensamblado que anuncien <c>[HarmonyPatch]</c>.</summary>
        public static void PatchAllSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Assembly assembly)
        {
            foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
            {
                // Only the attribute on the class itself is checked; nested patch classes are
                // reached because GetTypesFromAssembly also lists nested types.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), inherit: true).Length == 0) { continue; }
                PatchClassSafely(log, harmony, type);
            }
        }

        /// <summary>Parchea una clase anotada sin propagar la excepción. Devuelve si quedó
        /// aplicada, por si el llamador quiere actuar en consecuencia.</summary>
        public static bool PatchClassSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Type patchClass)
        {
            try
            {
                // One class processor per class, so an exception affects that class only.
                harmony.CreateClassProcessor(patchClass).Patch();
                return true;
            }
            catch (Exception e)
            {
                // The Harmony id serves as the owner in the log.
                Fail(log, harmony.Id, patchClass.FullName + " -> " + e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        private static void Fail(ManualLogSource log, string owner, string what)
        {
            s_failed.Add(what);
            if (log != null)
            {
                log.LogError("[" + owner + "] No se pudo aplicar el parche (¿cambió el juego?): " +
                             what + ". El mod sigue cargado en modo degradado.");
            }
        }

        private static string Describe(Type[] parameters)
        {
            if (parameters == null || parameters.Length == 0) { return string.Empty; }
            var names = new string[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                // A null type shows as "?" so the message can still be built.
                names[i] = parameters[i] == null ? "?" : parameters[i].Name;
            }
            return string.Join(", ", names);
        }
    }
}
