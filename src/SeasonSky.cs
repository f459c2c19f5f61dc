/*
 * Two patches shape the sky by season. A prefix hands the weather pick a list reweighted by
 * SeasonWeather.Adjust. A postfix runs after the game sets each environment and applies, in order,
 * thinner summer fog, a swamp fog tint, a warm Plains fog tint and the winter aurora. Each effect
 * keeps its own blend that moves toward its target by a fraction of Time.deltaTime per call, so it
 * fades in and out. The two tints both lerp RenderSettings.fogColor, the Plains tint working on
 * the swamp tint's result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    // Seasonal skies: the weather pick, and fog tints and winter auroras after each environment change.

    // The weather pick: the biome's list is reweighted for the season.
    [HarmonyPatch]
    internal static class EnvMan_SelectWeightedEnvironment_Patch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(EnvMan), "SelectWeightedEnvironment");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        /// <summary>
        /// Assigning the ref parameter makes the game pick from the adjusted list; Adjust may hand
        /// back the same list.
        /// </summary>
        private static void Prefix(ref List<EnvEntry> environments)
        {
            if (!SeasonClient.Active || !SeasonClient.Rules.Weather || environments == null || environments.Count == 0) return;
            environments = SeasonWeather.Adjust(environments);
        }
    }

    // After the game sets its sky: thinner summer fog, a seasonal swamp tint, warm Plains light in
    // summer and the aurora on clear winter nights.
    [HarmonyPatch]
    internal static class EnvMan_SetEnv_Patch
    {
        private static float _summerBlend, _plainsBlend, _auroraBlend;
        /// <summary>
        /// -1 until FindAurora reads the shader property ids from EnvMan.
        /// </summary>
        private static int _idIntensity = -1, _idCurrent, _idNext, _idBlend;
        private static EnvSetup _auroraEnv;
        /// <summary>
        /// Set before the search, so the search runs once; a search that found nothing is not
        /// repeated.
        /// </summary>
        private static bool _auroraLooked;
        private static float _swampBlend;
        private static Season _swampSeason;

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(EnvMan), "SetEnv");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static void Postfix(EnvMan __instance)
        {
            SummerFog();
            SwampTint();
            PlainsTint();
            WinterAurora();
        }

        private static void WinterAurora()
        {
            var player = Player.m_localPlayer;
            var show = false;
            var presence = SeasonPhase.Presence(Season.Winter);
            if (Plugin.WinterAurora.Value && presence > 0f && player != null && !Mech.InInterior(player)
                && !SeasonBiomes.LocalPlayerExcluded() && SeasonPhase.IsNight())
            {
                var env = ParticleKit.EnvName();
                show = !env.Contains("snow") && !env.Contains("storm") && !env.Contains("rain")
                       && !env.Contains("mist") && !env.Contains("fog");
            }
            // Each call moves the blend at most deltaTime/10 toward the target, so at 60 frames a
            // second a step is about 0.0017.
            _auroraBlend = Mathf.MoveTowards(_auroraBlend, show ? presence : 0f, Time.deltaTime / 10f);
            // The search only happens once the blend is above zero, so it waits until an aurora is
            // first wanted.
            if (_auroraBlend <= 0.001f || !FindAurora()) return;

            // Current and next get the same gradient with blend 0, so the shader shows that one
            // gradient alone.
            Shader.SetGlobalTexture(_idCurrent, _auroraEnv.m_auroraGradientTexture);
            Shader.SetGlobalTexture(_idNext, _auroraEnv.m_auroraGradientTexture);
            Shader.SetGlobalFloat(_idBlend, 0f);
            // The sky's night intensity scaled by the blend: intensity 2 at blend 0.5 gives 1.
            Shader.SetGlobalFloat(_idIntensity, Mathf.Max(0.0001f, _auroraEnv.m_auroraIntensityNight) * _auroraBlend);
        }

        // The game's own aurora: a twilight sky's if there is one, else the strongest of any sky.
        private static bool FindAurora()
        {
            if (_auroraEnv != null) return _auroraEnv.m_auroraGradientTexture != null;
            if (_auroraLooked) return false;
            _auroraLooked = true;
            try
            {
                // The ids are read from EnvMan's static fields; any failure here lands in the
                // catch below.
                _idIntensity = (int)AccessTools.Field(typeof(EnvMan), "s_auroraIntensity").GetValue(null);
                _idCurrent = (int)AccessTools.Field(typeof(EnvMan), "s_auroraGradientCurrent").GetValue(null);
                _idNext = (int)AccessTools.Field(typeof(EnvMan), "s_auroraGradientNext").GetValue(null);
                _idBlend = (int)AccessTools.Field(typeof(EnvMan), "s_auroraGradientBlend").GetValue(null);
                var envs = AccessTools.Field(typeof(EnvMan), "m_environments")?.GetValue(EnvMan.instance) as List<EnvSetup>;
                if (envs != null)
                {
                    foreach (var env in envs)
                    {
                        if (env == null || env.m_auroraIntensityNight <= 0f) continue;
                        // First pass: only skies whose name contains twilight, keeping the one
                        // with the strongest night aurora.
                        if (!(env.m_name ?? "").ToLowerInvariant().Contains("twilight")) continue;
                        if (_auroraEnv == null || env.m_auroraIntensityNight > _auroraEnv.m_auroraIntensityNight) _auroraEnv = env;
                    }
                    // Second pass, without the name test, when no twilight sky had an aurora.
                    if (_auroraEnv == null)
                    {
                        foreach (var env in envs)
                        {
                            if (env == null || env.m_auroraIntensityNight <= 0f) continue;
                            if (_auroraEnv == null || env.m_auroraIntensityNight > _auroraEnv.m_auroraIntensityNight) _auroraEnv = env;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Aurora do jogo não encontrada: " + e.Message);
                // Cleared so a half-finished search leaves no sky chosen; with _auroraLooked set,
                // it is not tried again.
                _auroraEnv = null;
            }
            if (_auroraEnv != null)
            {
                Plugin.Log.LogInfo("Inverno: aurora boreal usando o céu do clima '" + _auroraEnv.m_name + "'.");
                if (_auroraEnv.m_auroraGradientTexture == null)
                {
                    try
                    {
                        // A sky without a gradient texture yet is passed to the game's own
                        // InitializeEnvironment; the texture is checked again below.
                        AccessTools.Method(typeof(EnvMan), "InitializeEnvironment")?.Invoke(EnvMan.instance, new object[] { _auroraEnv });
                    }
                    catch
                    {
                    }
                }
            }
            return _auroraEnv != null && _auroraEnv.m_auroraGradientTexture != null;
        }

        private static void PlainsTint()
        {
            var player = Player.m_localPlayer;
            var presence = SeasonPhase.Presence(Season.Summer);
            var on = Plugin.PlainsSummerOn.Value && presence > 0f && player != null && !Mech.InInterior(player)
                     && player.GetCurrentBiome() == Heightmap.Biome.Plains;
            // Target is the summer presence, not 1, so a half-present summer gives at most half
            // the tint.
            _plainsBlend = Mathf.MoveTowards(_plainsBlend, on ? presence : 0f, Time.deltaTime / 6f);
            if (_plainsBlend <= 0.001f) return;

            // A warm haze at the fog's own brightness.
            var fog = RenderSettings.fogColor;
            var warm = new Color(1f, 0.82f, 0.55f);
            var bright = Mathf.Max(0.02f, fog.grayscale);
            // Scaled so the tint's brightness matches the fog's: the warm colour's grayscale is
            // about 0.84, so fog at 0.5 gives about (0.59, 0.49, 0.33).
            var tint = warm * (bright / warm.grayscale);
            // Multiplying a Color by a float scales alpha too, so the fog's alpha is put back.
            tint.a = fog.a;
            // At full blend the fog moves 35% of the way toward the warm tint.
            RenderSettings.fogColor = Color.Lerp(fog, tint, 0.35f * _plainsBlend);
        }

        private static void SummerFog()
        {
            var player = Player.m_localPlayer;
            var thin = false;
            var presence = SeasonPhase.Presence(Season.Summer);
            if (Plugin.SummerClearSky.Value && presence > 0f && player != null && !Mech.InInterior(player))
            {
                var biome = player.GetCurrentBiome();
                thin = biome != Heightmap.Biome.Mountain && biome != Heightmap.Biome.AshLands
                       && biome != Heightmap.Biome.DeepNorth;
            }
            _summerBlend = Mathf.MoveTowards(_summerBlend, thin ? presence : 0f, Time.deltaTime / 6f);
            // At full blend the density the game set is cut to 65%.
            if (_summerBlend > 0.001f) RenderSettings.fogDensity *= Mathf.Lerp(1f, 0.65f, _summerBlend);
        }

        /// <summary>
        /// Returns false for winter and any season without a case, meaning no tint.
        /// </summary>
        private static bool SwampTintOf(Season s, out Color tint, out float amount)
        {
            switch (s)
            {
                case Season.Spring:
                    tint = new Color(0.62f, 0.78f, 0.55f);
                    amount = 0.45f;
                    return true;
                case Season.Summer:
                    tint = new Color(0.45f, 0.6f, 0.42f);
                    amount = 0.3f;
                    return true;
                case Season.Fall:
                    tint = new Color(0.8f, 0.6f, 0.35f);
                    amount = 0.5f;
                    return true;
                default:
                    tint = default(Color);
                    amount = 0f;
                    return false;
            }
        }

        private static void SwampTint()
        {
            var player = Player.m_localPlayer;
            var on = Plugin.SwampSeasonTint.Value && SeasonClient.Active && SeasonClient.Current != Season.Winter
                     && player != null && player.GetCurrentBiome() == Heightmap.Biome.Swamp;
            // Unlike the other effects, the target here is 1 rather than the season's presence.
            _swampBlend = Mathf.MoveTowards(_swampBlend, on ? 1f : 0f, Time.deltaTime / 6f);
            // Remembered while active, so after leaving the swamp or entering winter the tint
            // fades out in the colour it last had.
            if (on) _swampSeason = SeasonClient.Current;
            if (_swampBlend <= 0.001f) return;

            Color tint;
            float amount;
            if (!SwampTintOf(_swampSeason, out tint, out amount)) return;

            // In a transition, toward the next season's tint, or fading out if it has none.
            var t = Plugin.TransitionAmbience.Value && _swampSeason == SeasonClient.Current ? SeasonPhase.Blend : 0f;
            if (t > 0f)
            {
                Color nextTint;
                float nextAmount;
                if (SwampTintOf(SeasonPhase.Next, out nextTint, out nextAmount))
                {
                    tint = Color.Lerp(tint, nextTint, t);
                    amount = Mathf.Lerp(amount, nextAmount, t);
                }
                else amount *= 1f - t;
            }

            var fog = RenderSettings.fogColor;
            var bright = Mathf.Max(0.02f, fog.grayscale);
            // The divisor is at least 0.05, so a dark tint cannot blow the scale up.
            var target = tint * (bright / Mathf.Max(0.05f, tint.grayscale));
            target.a = fog.a;
            RenderSettings.fogColor = Color.Lerp(fog, target, amount * _swampBlend);
        }
    }
}
