/*
 * A postfix on the static biome colour lookup swaps each biome's ground colour for another biome's
 * according to the season. The season, next season and blend are read once per frame and cached.
 * Borrowed colours come from calling the target through a delegate; that call runs this postfix
 * too, and a per-thread flag makes that inner run return the colour untouched, so the borrowed
 * colour is the game's own.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    // Seasonal ground. Heightmap.GetBiomeColor is what paints the ground: each season borrows another
    // biome's colour (the Mountain's snow in winter), blended toward the next season in a transition.
    [HarmonyPatch]
    internal static class Heightmap_GetBiomeColor_Patch
    {
        /// <summary>
        /// Bound to the target method; calls through it also pass through this postfix, hence the
        /// _inside guard.
        /// </summary>
        private static Func<Heightmap.Biome, Color32> _original;
        private static bool _on;
        private static Season _cur, _next;
        private static float _blend;
        /// <summary>
        /// Per thread, so a Vanilla call on one thread does not silence the patch on another.
        /// </summary>
        [ThreadStatic] private static bool _inside;
        /// <summary>
        /// -1 matches no frame, so the next call refreshes the cache; Invalidate sets it back to
        /// force that.
        /// </summary>
        private static int _frame = -1;

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Heightmap), "GetBiomeColor", new[] { typeof(Heightmap.Biome) });
        }

        private static bool Prepare()
        {
            var m = TargetMethod() as MethodInfo;
            // Only a static method can be bound to this delegate shape without an instance;
            // otherwise the patch is skipped.
            if (m == null || !m.IsStatic) return false;
            _original = AccessTools.MethodDelegate<Func<Heightmap.Biome, Color32>>(m);
            return true;
        }

        internal static void Invalidate() { _frame = -1; }

        // The game's own colour of a biome, without this patch.
        private static Color32 Vanilla(Heightmap.Biome b)
        {
            // The previous value is restored rather than cleared, so nested calls leave the flag
            // as they found it.
            var was = _inside;
            _inside = true;
            try { return _original(b); }
            finally { _inside = was; }
        }

        private static void Postfix(Heightmap.Biome biome, ref Color32 __result)
        {
            if (_inside) return;
            // The settings and season state are read on the first call of each frame only.
            if (Time.frameCount != _frame)
            {
                _frame = Time.frameCount;
                _on = SeasonClient.Active && Plugin.SeasonalTerrain.Value && !Plugin.Headless && SeasonVisuals.InWorld;
                if (_on)
                {
                    _cur = SeasonClient.Current;
                    _next = SeasonPhase.Next;
                    _blend = SeasonPhase.GroundBlend;
                }
            }
            if (!_on) return;

            var orig = __result;
            var now = For(_cur, biome, orig);
            // No transition: the season's own colour, without a Lerp.
            if (_blend <= 0f) { __result = now; return; }

            // In a transition, blend toward the next season's colour.
            __result = Color32.Lerp(now, For(_next, biome, orig), _blend);
        }

        // What the ground looks like in a season.
        private static Color32 For(Season season, Heightmap.Biome biome, Color32 orig)
        {
            switch (season)
            {
                case Season.Winter:
                    return biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.Swamp
                                    || biome == Heightmap.Biome.BlackForest || biome == Heightmap.Biome.Plains
                                    || biome == Heightmap.Biome.Mistlands
                        ? Vanilla(Heightmap.Biome.Mountain)
                        : orig;
                case Season.Spring:
                    return biome == Heightmap.Biome.Swamp ? Vanilla(Heightmap.Biome.BlackForest)
                         : biome == Heightmap.Biome.Plains ? Vanilla(Heightmap.Biome.Meadows)
                         : orig;
                case Season.Fall:
                    return biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.BlackForest
                                    || biome == Heightmap.Biome.Swamp || biome == Heightmap.Biome.Mistlands
                        ? Vanilla(Heightmap.Biome.Plains)
                        : orig;
                // Summer has no case, so it and any other season keep the game's colour.
                default:
                    return orig;
            }
        }
    }
}
