using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimSeasons
{
    // Seasonal weather: the weights of a biome's weather list shift with the season, and in winter
    // rain becomes snow (and a storm a SnowStorm). Lists with special skies keep their own weather.
    internal static class SeasonWeather
    {
        private enum Kind { Clear, Rain, Storm, Mist, Other }

        private static FieldInfo[] _fields;

        private static Kind Classify(EnvEntry e)
        {
            // Kinds come from the environment name; a null name counts as Other. Storm is tested
            // before rain, so "ThunderStorm" and a rainy storm both count as Storm.
            var n = (e.m_environment ?? "").ToLowerInvariant();
            if (n.Contains("thunder") || n.Contains("storm")) return Kind.Storm;
            if (n.Contains("rain")) return Kind.Rain;
            if (n.Contains("mist") || n.Contains("fog")) return Kind.Mist;
            if (n.Contains("clear")) return Kind.Clear;
            return Kind.Other;
        }

        // Lists with snow, ash, crypt, cave or deep north skies, or any freezing sky, keep their own weather.
        private static bool IsSpecialBiome(List<EnvEntry> list)
        {
            foreach (var e in list)
            {
                var n = (e.m_environment ?? "").ToLowerInvariant();
                if (n.Contains("snow") || n.Contains("ash") || n.Contains("crypt")
                    || n.Contains("caves") || n.Contains("deepnorth")) return true;
                if (e.m_env != null && e.m_env.m_isFreezing) return true;
            }
            return false;
        }

        // Returns a new list for the season, or src itself where nothing changes.
        internal static List<EnvEntry> Adjust(List<EnvEntry> src)
        {
            // These lists are returned as they are, so the game's own snow and freezing skies are
            // never reweighted.
            if (IsSpecialBiome(src)) return src;
            if (EnvMan.instance == null) return src;

            var season = SeasonClient.Current;

            // Nothing but snow on the first snow night.
            if (SeasonPhase.FirstSnowNight)
            {
                // The single snow entry takes the list's full weight, at least 0.1, so it is never
                // zero. If Snow cannot be found the normal path runs.
                float total = 0f;
                foreach (var e in src) total += e.m_weight;
                var snow = new List<EnvEntry>(1);
                if (AddEnv(snow, "Snow", Mathf.Max(0.1f, total))) return snow;
            }

            var now = For(src, season);
            float t = SeasonPhase.WeatherBlend;
            if (t <= 0f) return now;

            var nextList = For(src, SeasonPhase.Next);
            // Leaving winter, the next season's storms stay out.
            if (season == Season.Winter) nextList.RemoveAll(e => Classify(e) == Kind.Storm);

            // Both seasons' lists together, weighted by how far the transition has come.
            var blended = new List<EnvEntry>(now.Count + nextList.Count);
            // Weights scale by 1-t and t. Example: t 0.25, a rain entry of 2 now and a clear entry
            // of 4 next give 1.5 and 1.
            foreach (var e in now) blended.Add(Copy(e, e.m_env, e.m_environment, e.m_weight * (1f - t)));
            foreach (var e in nextList) blended.Add(Copy(e, e.m_env, e.m_environment, e.m_weight * t));
            // Falls back to src if both lists are empty, so the pick is never given an empty list.
            return blended.Count > 0 ? blended : src;
        }

        private static List<EnvEntry> For(List<EnvEntry> src, Season season)
        {
            // The extra room is for entries that AddEnv appends.
            var list = new List<EnvEntry>(src.Count + 2);
            float total = 0f;
            foreach (var e in src) total += e.m_weight;

            switch (season)
            {
                case Season.Spring:
                    foreach (var e in src)
                    {
                        // Spring only raises rain, by half; every other weight stays the same.
                        float w = Classify(e) == Kind.Rain ? 1.5f : 1f;
                        list.Add(Copy(e, e.m_env, e.m_environment, e.m_weight * w));
                    }
                    break;

                case Season.Summer:
                    // Clearer skies and less rain; with the clear-sky setting even more so, and less mist.
                    foreach (var e in src)
                    {
                        var kind = Classify(e);
                        bool dry = Plugin.SummerClearSky.Value;
                        float w = kind == Kind.Clear ? (dry ? 2.4f : 1.6f)
                            : kind == Kind.Rain ? (dry ? 0.25f : 0.5f)
                            : kind == Kind.Storm ? (dry ? 0.25f : 0.5f)
                            : kind == Kind.Mist && dry ? 0.5f
                            : 1f;
                        list.Add(Copy(e, e.m_env, e.m_environment, e.m_weight * w));
                    }
                    break;

                case Season.Fall:
                    // More rain and mist, fewer clear skies.
                    foreach (var e in src)
                    {
                        var kind = Classify(e);
                        float w = kind == Kind.Rain || kind == Kind.Mist ? 1.5f
                            : kind == Kind.Clear ? 0.8f
                            : 1f;
                        list.Add(Copy(e, e.m_env, e.m_environment, e.m_weight * w));
                    }
                    break;

                case Season.Winter:
                    foreach (var e in src)
                    {
                        var kind = Classify(e);
                        // Rain keeps its weight as Snow. A storm becomes SnowStorm, or Snow if
                        // there is no SnowStorm, and is dropped if neither exists.
                        if (kind == Kind.Rain) AddEnv(list, "Snow", e.m_weight);
                        else if (kind == Kind.Storm) { if (!AddEnv(list, "SnowStorm", e.m_weight)) AddEnv(list, "Snow", e.m_weight); }
                        else list.Add(e); // the rest stays as it is
                    }
                    // On top of that, extra snow at 35% of the source total weight. Example: total
                    // 10 adds Snow at 3.5.
                    AddEnv(list, "Snow", total * 0.35f);
                    break;

                default:
                    // A copy, so the caller's list is never changed.
                    return new List<EnvEntry>(src);
            }

            if (IsSwamp(src)) AdjustSwamp(list, total, season);
            // AddEnv skips entries without an env, which would leave the pick nothing to choose from.
            return list.Count > 0 ? list : new List<EnvEntry>(src);
        }

        // Swamp lists get their own extra weather per season.
        private static bool IsSwamp(List<EnvEntry> list)
        {
            foreach (var e in list)
                if ((e.m_environment ?? "").ToLowerInvariant().Contains("swamp")) return true;
            return false;
        }

        private static void AdjustSwamp(List<EnvEntry> list, float total, Season season)
        {
            switch (season)
            {
                case Season.Spring:
                    AddEnv(list, "LightRain", total * 0.5f);
                    AddEnv(list, "Misty", total * 0.3f);
                    break;
                case Season.Summer:
                    for (int i = 0; i < list.Count; i++)
                        if (Classify(list[i]) == Kind.Rain || Classify(list[i]) == Kind.Storm) list[i].m_weight *= 0.55f;
                    AddEnv(list, "Clear", total * 0.5f); // peaceful afternoons
                    break;
                case Season.Fall:
                    AddEnv(list, "Misty", total * 0.8f); // the foggy season
                    break;
            }
        }

        private static bool AddEnv(List<EnvEntry> list, string envName, float weight)
        {
            var env = Compat.GetEnv(envName);
            if (env == null) return false;
            // A freezing sky is let in only under a snow name, so swamp rain or clear skies cannot
            // turn freezing.
            if (env.m_isFreezing && !envName.ToLowerInvariant().Contains("snow")) return false; // no random freezing rain
            list.Add(new EnvEntry { m_environment = envName, m_env = env, m_weight = weight });
            return true;
        }

        private static EnvEntry Copy(EnvEntry src, EnvSetup env, string name, float weight)
        {
            // Every field, public and private, is copied, so data the game adds to EnvEntry
            // survives; only name, env and weight change. The field list is cached after the first
            // call.
            _fields = _fields ?? typeof(EnvEntry).GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var e = new EnvEntry();
            foreach (var f in _fields) f.SetValue(e, f.GetValue(src));
            e.m_environment = name;
            e.m_env = env;
            e.m_weight = weight;
            return e;
        }
    }
}
