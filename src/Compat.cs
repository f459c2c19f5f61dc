/*
 * Looks up a few EnvMan and ZRoutedRpc methods by reflection and wraps each one. The accessor
 * tries the reflected call first. If the method is absent or throws, it falls back to reading
 * fields or computing the value itself. CurrentDay, GetEnv and ServerPeerId run the one-time Init
 * before use, while ForceWeatherReroll resolves its field on every call.
 */
using System;
using System.Reflection;

namespace ValheimSeasons;

/// <summary>
/// Tolerância a mudanças do jogo: em vez de chamar membros que podem ter sumido, tenta por
/// reflexão (com fallback).
/// </summary>
internal static class Compat
{
    /// <summary>
    /// Any of these stays null when the member isn't found, and callers check for that before
    /// invoking.
    /// </summary>
    static MethodInfo _getCurrentDay, _getEnv, _getServerPeerId;
    static bool _init;

    static void Init()
    {
        if (_init) return;
        // Set first, so the lookups are attempted at most once.
        _init = true;
        _getCurrentDay = HarmonyLib.AccessTools.Method(typeof(EnvMan), "GetCurrentDay", Type.EmptyTypes);
        _getEnv = HarmonyLib.AccessTools.Method(typeof(EnvMan), "GetEnv", new[] { typeof(string) });
        _getServerPeerId = HarmonyLib.AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID", Type.EmptyTypes);
    }

    internal static int CurrentDay()
    {
        Init();
        EnvMan em = EnvMan.instance;
        if (em == null || ZNet.instance == null) return 0;
        try { if (_getCurrentDay != null) return (int)_getCurrentDay.Invoke(em, null); } catch { }
        // Fallback counts whole days of game time, e.g. 3000 s with 1200 s days gives day 2; the
        // Max keeps a zero day length from dividing by zero.
        double len = Math.Max(1, em.m_dayLengthSec);
        return (int)(ZNet.instance.GetTimeSeconds() / len);
    }

    internal static EnvSetup GetEnv(string name)
    {
        Init();
        EnvMan em = EnvMan.instance;
        if (em == null) return null;
        try { if (_getEnv != null) return _getEnv.Invoke(em, new object[] { name }) as EnvSetup; } catch { }
        // Fallback returns the first listed environment whose name matches exactly, case included.
        var l = HarmonyLib.AccessTools.Field(typeof(EnvMan), "m_environments")?.GetValue(em) as System.Collections.Generic.List<EnvSetup>;
        if (l != null)
            foreach (EnvSetup e in l)
                if (e != null && e.m_name == name) return e;
        return null;
    }

    /// <summary>Força o jogo a re-sortear o próximo ambiente: pondo o relógio de período em -1.</summary>
    internal static void ForceWeatherReroll()
    {
        EnvMan em = EnvMan.instance; if (em == null) return;
        try
        {
            FieldInfo f = HarmonyLib.AccessTools.Field(typeof(EnvMan), "m_environmentPeriod");
            if (f == null) return;
            // ChangeType converts -1 to whatever numeric type the field has.
            f.SetValue(em, Convert.ChangeType(-1, f.FieldType));
        }
        catch { }
    }

    internal static long ServerPeerId()
    {
        Init();
        try { if (_getServerPeerId != null && ZRoutedRpc.instance != null) return (long)_getServerPeerId.Invoke(ZRoutedRpc.instance, null); } catch { }
        // Fallback uses the server peer's uid, or this instance's own session ID when there is no
        // server peer.
        ZNetPeer p = ZNet.instance?.GetServerPeer();
        return p != null ? p.m_uid : ZDOMan.GetSessionID();
    }
}
