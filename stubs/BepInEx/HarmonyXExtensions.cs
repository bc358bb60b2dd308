// Stand-in of HarmonyX's additions over the real Lib.Harmony: UnpatchSelf hands on to UnpatchAll(Id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
