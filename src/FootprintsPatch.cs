using HarmonyLib;

namespace ValheimSeasons
{
    // Adds the snow mark to a character's footstep data once it has started.
    [HarmonyPatch]
    internal static class FootStep_Start_Patch
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(FootStep), "Start") ?? AccessTools.Method(typeof(FootStep), "Awake");
        private static bool Prepare() => TargetMethod() != null;
        private static void Postfix(FootStep __instance)
        { try { Footprints.OnFootStep(__instance); } catch { } }
    }

    // Reports snow as the ground material while the land is snow-covered, so the snow step
    // entries of the footstep data play.
    [HarmonyPatch]
    internal static class FootStep_GroundMaterial_Patch
    {
        private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(FootStep), "GetGroundMaterial");
        private static bool Prepare() => TargetMethod() != null;
        private static void Postfix(FootStep __instance, ref FootStep.GroundMaterial __result)
        {
            try
            {
                if (!Plugin.SnowFootprints.Value || !SeasonClient.Active || !Plugin.SeasonalTerrain.Value) return;
                // Only plain ground types turn to snow, and not in excluded biomes.
                if (SeasonPhase.SnowPresence < 0.5f) return;
                string mat = __result.ToString();
                if (mat != "Grass" && mat != "GenericGround" && mat != "Default" && mat != "Mud") return;
                if (SeasonBiomes.Excluded(Heightmap.FindBiome(__instance.transform.position))) return;
                object snow = Footprints.Snow;
                // A cast from the parsed boxed enum; snow is only substituted when the parse
                // succeeded.
                if (snow != null) __result = (FootStep.GroundMaterial)snow;
            }
            catch { }
        }
    }
}
