/*
 * Applies Harmony patches class by class and resolves patch target methods, collecting every
 * failure in one shared list instead of throwing. PatchAllSafely scans an assembly and hands each
 * class carrying [HarmonyPatch] to PatchClassSafely, whose own try/catch keeps one broken class
 * from stopping the rest. DeclaredMethodOrNull reports a missing target the same way. Fail records
 * the description and logs it when a log is given.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace TALRONOR.Core.Harmony;

/// <summary>
/// Applies patches one class at a time, so a game change that breaks one patch leaves the
/// rest working. Failures are recorded and the mod runs degraded.
/// </summary>
internal static class PatchUtil
{
    /// <summary>
    /// Shared by all callers for the whole process; the shown code only appends, so IsDegraded
    /// stays true once any failure is recorded.
    /// </summary>
    private static readonly List<string> s_failed = new List<string>();

    public static IReadOnlyList<string> FailedTargets => s_failed;

    public static bool IsDegraded => s_failed.Count > 0;

    public static MethodInfo DeclaredMethodOrNull(ManualLogSource log, Type type, string name, Type[] parameters, string owner)
    {
        if (type == null)
        {
            Fail(log, owner, name + " (tipo nulo)");
            return null;
        }

        MethodInfo method = AccessTools.DeclaredMethod(type, name, parameters, null);
        if (method == null)
        {
            // Example: Player.Update with parameters {float} is recorded as the full type name
            // followed by .Update(Single).
            Fail(log, owner, type.FullName + "." + name + "(" + Describe(parameters) + ")");
        }

        return method;
    }

    public static void PatchAllSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Assembly assembly)
    {
        foreach (Type type in AccessTools.GetTypesFromAssembly(assembly))
        {
            if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0)
            {
                continue;
            }

            PatchClassSafely(log, harmony, type);
        }
    }

    public static bool PatchClassSafely(ManualLogSource log, HarmonyLib.Harmony harmony, Type patchClass)
    {
        try
        {
            harmony.CreateClassProcessor(patchClass).Patch();
            return true;
        }
        catch (Exception ex)
        {
            // The Harmony id is the owner here; the exception type and message are kept so the log
            // shows why the class failed.
            Fail(log, harmony.Id, patchClass.FullName + " -> " + ex.GetType().Name + ": " + ex.Message);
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
            names[i] = parameters[i] == null ? "?" : parameters[i].Name;
        }

        return string.Join(", ", names);
    }
}
