// Stands in for the one HarmonyX member (Harmony.UnpatchSelf) that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyXShim
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
