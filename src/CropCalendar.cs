using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

/// <summary>Calendário de cultivo no formato "chave:estação+estação,...", ex. "carrot:primavera+verao,turnip:outono".</summary>
internal static class CropCalendar
{
    static string _calCache;
    static Dictionary<string, HashSet<Season>> _cal;
    static readonly FieldInfo PlantTimeKey = AccessTools.Field(typeof(ZDOVars), "s_plantTime");
    static readonly int PauseKey = "ValheimSeasons_pauseAt".GetStableHashCode();

    internal enum State { NotCrop, Good, Off, Winter }

    /// <summary>Chave do calendário contida no nome de um prefab "sapling_", ou null se não é sapling de cultivo listado.</summary>
    internal static string CropKey(Plant p)
    {
        if (p == null) return null;
        string nm = p.name.ToLowerInvariant();
        // Only sapling prefabs count. The first calendar key contained in the name wins, in
        // dictionary order, with no longest-match rule.
        if (!nm.Contains("sapling_")) return null;
        foreach (KeyValuePair<string, HashSet<Season>> kv in Calendar())
            if (nm.Contains(kv.Key)) return kv.Key;
        return null;
    }

    internal static Dictionary<string, HashSet<Season>> Calendar()
    {
        string src = Mech.R.CropSeasons ?? "";
        if (_cal != null && _calCache == src) return _cal;
        _calCache = src;
        _cal = new Dictionary<string, HashSet<Season>>();
        foreach (string raw in src.Split(','))
        {
            string part = raw.Trim();
            int colon = part.IndexOf(':');
            if (colon <= 0) continue;
            var seasons = new HashSet<Season>();
            // Season names are accepted in English or Portuguese; unknown names are ignored, so a
            // key may map to an empty set, which makes the crop off-season all year.
            foreach (string tok in part.Substring(colon + 1).Split('+'))
                switch (tok.Trim().ToLowerInvariant())
                {
                    case "spring":   case "primavera": seasons.Add(Season.Spring); break;
                    case "summer":   case "verao": case "verão": seasons.Add(Season.Summer); break;
                    case "fall":     case "outono":    seasons.Add(Season.Fall); break;
                    case "winter":   case "inverno":   seasons.Add(Season.Winter); break;
                }
            // A repeated key overwrites the earlier entry.
            _cal[part.Substring(0, colon).Trim().ToLowerInvariant()] = seasons;
        }
        return _cal;
    }

    /// <summary>A planta está numa área seasonal (fora dos biomas isentos)?</summary>
    internal static bool SeasonalAt(Vector3 pos)
    {
        try { return WorldGenerator.instance == null || !SeasonBiomes.Excluded(WorldGenerator.instance.GetBiome(pos)); }
        catch { return true; }
    }

    internal static bool WinterFrozen(Vector3 pos) => Mech.On && Mech.R.CropCalendar && Mech.S == Season.Winter && SeasonalAt(pos);

    internal static State StateOf(Plant p, out string key)
    {
        key = CropKey(p);
        if (p == null || !Mech.On || !Mech.R.CropCalendar) return State.NotCrop;
        // In winter every sapling in a seasonal biome counts as frozen, listed or not; exempt
        // biomes report NotCrop and keep growing.
        if (Mech.S == Season.Winter) return SeasonalAt(p.transform.position) ? State.Winter : State.NotCrop;  // biomas isentos crescem no inverno
        if (key == null) return State.NotCrop;
        return Calendar()[key].Contains(Mech.S) ? State.Good : State.Off;
    }

    /// <summary>Multiplicador de crescimento da planta conforme a estação.</summary>
    internal static float GrowMultiplier(Plant p)
    {
        if (p == null || !SeasonalAt(p.transform.position)) return 1f;
        State st = StateOf(p, out _);
        if (st == State.NotCrop) return SeasonClient.GrowMultiplier();
        SeasonMechanics r = Mech.R;
        float f = st == State.Good ? r.CropGoodSeason : st == State.Off ? r.CropOffSeason : 1f;
        // The early-spring bonus multiplies on top of the good or off factor. The result is
        // floored at 0.05 so growth never stops outside winter.
        if (Mech.S == Season.Spring && PlantedEarlySpring(p)) f *= r.EarlySpringBonus;
        return Mathf.Max(0.05f, f);
    }

    /// <summary>Plantado nos primeiros dias (EarlySpringDays) da estação atual, no mundo compartilhado.</summary>
    static bool PlantedEarlySpring(Plant p)
    {
        try
        {
            if (!SeasonClient.HasState || SeasonClient.State.Forced || EnvMan.instance == null) return false;
            ZDO zdo = p.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null || PlantTimeKey == null) return false;
            long t = zdo.GetLong((int)PlantTimeKey.GetValue(null), 0L);
            if (t <= 0) return false;
            double len = Math.Max(1, EnvMan.instance.m_dayLengthSec);
            // Plant time is stored in ticks; e.g. 1,800 s with a 1,200 s day gives day 1.
            int plantDay = (int)(new TimeSpan(t).TotalSeconds / len);
            int daysPerSeason = Math.Max(1, SeasonClient.Rules.DaysPerSeason);
            // Works back to the first day of the current season: with 10 days per season, day 25
            // and 5 days left, start = 25 − (9 − 5) = 21.
            int seasonStart = SeasonClient.State.Day - (daysPerSeason - 1 - SeasonClient.State.DaysLeft);
            return plantDay >= seasonStart && plantDay < seasonStart + Math.Max(1, Mech.R.EarlySpringDays);
        }
        catch { return false; }
    }

    /// <summary>Inverno: grava o início da pausa; fora dele, adianta o tempo de plantio pela duração
    /// da pausa e apaga a marca. Retorna true se o crescimento deve ser pulado.</summary>
    internal static bool PauseTick(Plant p)
    {
        ZNetView nv = p.GetComponent<ZNetView>();
        // Only the ZDO owner writes the pause marks, so one client decides the pause and the shift
        // in plant time.
        if (nv == null || !nv.IsValid() || !nv.IsOwner() || ZNet.instance == null || PlantTimeKey == null) return false;
        ZDO zdo = nv.GetZDO();
        int timeKey = (int)PlantTimeKey.GetValue(null);
        long t = zdo.GetLong(timeKey, 0L);
        if (t <= 0) return false;
        double now = ZNet.instance.GetTimeSeconds();
        double plantSec = new TimeSpan(t).TotalSeconds;
        long pausedAt = zdo.GetLong(PauseKey, 0L);
        if (StateOf(p, out _) == State.Winter)
        {
            // The pause is dated from winter's start, but never before the planting, so a sapling
            // planted mid-winter loses no growth time from before it existed.
            if (pausedAt <= 0) { double start = WinterStartSeconds(now); if (start < plantSec) start = plantSec; zdo.Set(PauseKey, TimeSpan.FromSeconds(start).Ticks); }
            return true;
        }
        if (pausedAt > 0)
        {
            // The pause ends with winter, so spring days that pass while the area is unloaded
            // still count as growth.
            double dur = WinterEndSeconds(now) - new TimeSpan(pausedAt).TotalSeconds;
            // Shifting plant time forward by the paused span makes the plant resume where it
            // stopped, e.g. 3,600 s of winter moves it 3,600 s later.
            if (dur > 0) zdo.Set(timeKey, t + TimeSpan.FromSeconds(dur).Ticks);
            // -1 rather than 0 clears the mark; both fail the pausedAt > 0 test, so the next winter
            // records a new start.
            zdo.Set(PauseKey, -1L);
        }
        return false;
    }

    /// <summary>Início do inverno atual em segundos de jogo (estado compartilhado), ou now se desconhecido.</summary>
    static double WinterStartSeconds(double now)
    {
        if (!SeasonClient.HasState || SeasonClient.State.Forced || SeasonClient.State.Season != Season.Winter || EnvMan.instance == null) return now;
        int daysPerSeason = Math.Max(1, SeasonClient.Rules.DaysPerSeason);
        double winterStartDay = SeasonClient.State.Day - (daysPerSeason - 1 - SeasonClient.State.DaysLeft);
        double start = winterStartDay * Math.Max(1, EnvMan.instance.m_dayLengthSec);
        // Falls back to now when the computed start is not in the past, which effectively pauses
        // from this moment.
        return start > 0 && start < now ? start : now;
    }

    /// <summary>Fim do último inverno (início da primavera seguinte) em segundos de jogo, ou now se desconhecido ou em prévia de teste.</summary>
    static double WinterEndSeconds(double now)
    {
        if (!SeasonClient.HasState || SeasonClient.State.Forced || SeasonClient.Testing || SeasonClient.State.Season == Season.Winter || EnvMan.instance == null) return now;
        int daysPerSeason = Math.Max(1, SeasonClient.Rules.DaysPerSeason);
        // The current season's first day, one season back for each season since spring.
        double springStartDay = SeasonClient.State.Day - (daysPerSeason - 1 - SeasonClient.State.DaysLeft) - (int)SeasonClient.State.Season * daysPerSeason;
        double end = springStartDay * Math.Max(1, EnvMan.instance.m_dayLengthSec);
        return end > 0 && end < now ? end : now;
    }

    internal static void Reset() { }

    /// <summary>Texto extra no hover conforme o estado do cultivo.</summary>
    internal static string Hover(Plant p)
    {
        switch (StateOf(p, out _))
        {
            case State.Good:   return Lang.T("crop.good", "<color=#9be564>Good season: grows faster</color>");
            case State.Off:    return Lang.T("crop.off", "<color=#e5c364>Off season: grows slowly</color>");
            case State.Winter: return Lang.T("crop.frozen", "<color=#9fd3ff>Frozen: nothing grows in winter (resumes in spring)</color>");
            default:           return null;
        }
    }
}

/// <summary>
/// O crescimento das plantas pausa no inverno (fora dos biomas isentos):
/// SUpdate do dono vira no-op. No fim do inverno retoma do ponto.
/// </summary>
[HarmonyPatch]
internal static class Plant_SUpdate_Patch
{
    static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Plant), "SUpdate");
    static bool Prepare() => TargetMethod() != null;

    static bool Prefix(Plant __instance, float __0)
    {
        // Lets the original SUpdate run its own throttle while the next-update time has not yet
        // arrived.
        if (UpdateTime != null && __0 <= UpdateTime(__instance)) return true;
        if (!CropCalendar.PauseTick(__instance)) return true;
        // While paused, pushes the next check 10 seconds ahead so the pause logic is not run on
        // every call.
        if (UpdateTime != null) UpdateTime(__instance) = __0 + 10f;
        return false;
    }

    static AccessTools.FieldRef<Plant, float> UpdateTimeRef()
    {
        try { return AccessTools.FieldRefAccess<Plant, float>("m_updateTime"); }
        catch { return null; }
    }
    static readonly AccessTools.FieldRef<Plant, float> UpdateTime = UpdateTimeRef();
}

// Não planta nada no inverno e avisa (bloqueio do lado do jogador local).
[HarmonyPatch]
internal static class Player_TryPlacePiece_Winter_Patch
{
    static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
    static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Player), "TryPlacePiece");
    static bool Prepare() => TargetMethod() != null;

    static bool Prefix(Player __instance, Piece __0,ref bool __result)
    {
        // Only the local player's placement of pieces that carry a Plant is blocked, and it is
        // checked at the ghost's position where one exists.
        if (__instance != Player.m_localPlayer || __0 == null || __0.GetComponent<Plant>() == null) return true;
        var ghost = Ghost?.GetValue(__instance) as GameObject;
        if (!CropCalendar.WinterFrozen(ghost != null ? ghost.transform.position : __instance.transform.position)) return true;
        __instance.Message(MessageHud.MessageType.Center, Lang.T("crop.noplant", "The ground is frozen: you can't plant in winter"));
        __result = false;
        return false;
    }
}

/// <summary>Texto de hover do cultivo com o estado.</summary>
[HarmonyPatch]
internal static class Plant_GetHoverText_Patch
{
    static MethodBase TargetMethod()
        => AccessTools.Method(typeof(Plant), "GetHoverText");
    static bool Prepare() => TargetMethod() != null;

    static void Postfix(Plant __instance, ref string __result)
    {
        string extra = CropCalendar.Hover(__instance);
        if (extra != null) __result = __result + "\n" + extra;
    }
}
