/*
 * Harmony postfixes rewrite the game's cold and freezing checks for the local player by season.
 * Both leave the game's answer alone when the season client is inactive, there is no local player
 * or the player is excluded. Cold keeps a cold the game reports unless the player is warm, and
 * adds winter cold when not warm. Freezing is forced off outside winter and, in winter, rebuilt
 * from the mechanics settings.
 */
using System.Reflection;
using HarmonyLib;

namespace ValheimSeasons
{
    // Winter cold and freezing for the local player.
    [HarmonyPatch]
    internal static class EnvMan_IsCold_Patch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(EnvMan), "IsCold");
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch when the method cannot be found.
        /// </summary>
        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(ref bool __result)
        {
            if (!SeasonClient.Active || Player.m_localPlayer == null || SeasonBiomes.LocalPlayerExcluded()) return;

            if (__result)
            {
                // Being warm takes away even the biome's own cold.
                if (Survival.LocalWarm()) __result = false;
                return;
            }

            if (!SeasonClient.Rules.WinterCold || SeasonClient.Current != Season.Winter) return;
            __result = !Survival.LocalWarm();
        }
    }

    [HarmonyPatch]
    internal static class EnvMan_IsFreezing_Patch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(EnvMan), "IsFreezing");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(ref bool __result)
        {
            var player = Player.m_localPlayer;
            if (!SeasonClient.Active || player == null) return;

            if (SeasonBiomes.LocalPlayerExcluded()) return;

            if (SeasonClient.Current != Season.Winter) { __result = false; return; }

            var m = SeasonClient.Rules.Mech;
            var night = SeasonPhase.IsNight();
            // Since | binds tighter than &&, this reads NightFreeze && (FreezeAllDay | night) &&
            // not warm, so by day with FreezeAllDay off nothing freezes.
            var freeze = m.NightFreeze && m.FreezeAllDay | night && !Survival.LocalWarm();

            // Shelter takes the freeze away at any hour; clothing only by day.
            if (freeze && m.ShelterNoFreeze && Survival.LocalSheltered()) freeze = false;
            if (freeze && !night && m.DayFreezeNoClothes && Survival.LocalDressed()) freeze = false;

            __result = freeze;
        }
    }
}
