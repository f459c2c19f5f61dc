/*
 * Carries ice block breaks and pushes between peers and keeps a shared table of when each broken
 * block may regrow. Blocks are addressed by a key built from their home position, so a receiver
 * finds its own copy through Floe.All. Breaks go to everybody at once, while pushes are summed per
 * block by QueuePush and flushed by Tick from the deltas it is given.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSeasons;

// rede dos blocos de gelo. Quebra é um evento único mandado a todos; empurrão é
// acumulado e mandado em rajada a cada 0,25 s só pros jogadores perto.
// O efeito de empurrar é contínuo (decai), então receber com 250 ms de atraso passa batido.
internal static class FloeNet
{
    private const string RpcBreak = "ValheimSeasons_FloeBreak";
    private const string RpcPush = "ValheimSeasons_FloePush";

    /// <summary>
    /// Regrow deadline per key in network seconds; entries stay after expiry until pruned.
    /// </summary>
    private static readonly Dictionary<long, double> _broken = [];

    internal static long KeyOf(Vector3 p)
    {
        // Quantises x and z to quarter units: x goes into the high 32 bits and z's unsigned bits
        // are xored into the low half, y is ignored. For (10.1, y, -3) that is 40 shifted up with
        // 4294967284 (-12) below.
        return (((long)Mathf.RoundToInt(p.x * 4f)) << 32) ^ (uint)Mathf.RoundToInt(p.z * 4f);
    }

    internal static void Register()
    {
        ZRoutedRpc.instance.Register<Vector3>(RpcBreak, OnBreak);
        ZRoutedRpc.instance.Register<Vector3, Vector3>(RpcPush, OnPush);
    }

    // no dedicado Time.time pausa quando não há player: os timers iam parar
    private static double Now { get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; } }

    internal static void MarkBroken(long key, float seconds)
    {
        // A newer break overwrites the earlier deadline.
        _broken[key] = Now + seconds;
        // Expired entries are pruned only once the table holds more than 500 keys.
        if (_broken.Count > 500)
        {
            List<long> old = [];
            foreach (KeyValuePair<long, double> kv in _broken)
            {
                if (kv.Value < Now) old.Add(kv.Key);
            }
            foreach (long k in old) _broken.Remove(k);
        }
    }

    internal static float BrokenLeft(long key)
    {
        // Unknown or expired keys give zero; the result is never negative.
        return _broken.TryGetValue(key, out double until) ? Mathf.Max(0f, (float)(until - Now)) : 0f;
    }

    internal static void SendBreak(Floe f)
    {
        try
        {
            // The home position is sent, not the drifted one, because receivers rebuild the key
            // from it.
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcBreak, f.Home);
        }
        catch { }
    }

    // empurrões acumulados entre envios, por bloco (e só pros jogadores perto)
    private static readonly Dictionary<Floe, Vector3> _pending = [];
    private static readonly List<long> _near = [];
    private static float _sendTimer;

    internal static void QueuePush(Floe f, Vector3 v)
    {
        _pending.TryGetValue(f, out Vector3 acc);
        _pending[f] = acc + v;
    }

    internal static void Tick(float dt)
    {
        // The timer only advances while pushes are waiting, and a flush happens at most every 0.25
        // s.
        if (_pending.Count == 0) return;
        _sendTimer += dt;
        if (_sendTimer < 0.25f) return;
        _sendTimer = 0f;

        _near.Clear();
        Player me = Player.m_localPlayer;
        if (me != null)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == me) continue;
                // Targets are the owners of other players within 250 m of the local player;
                // players without a valid network view are skipped.
                if ((p.transform.position - me.transform.position).sqrMagnitude > 250f * 250f) continue;
                ZNetView znv = p.GetComponent<ZNetView>();
                long owner = znv != null && znv.IsValid() ? znv.GetZDO().GetOwner() : 0L;
                if (owner != 0L) _near.Add(owner);
            }
        }
        // With nobody near, the queued pushes are simply dropped by the Clear below.
        if (_near.Count > 0)
        {
            foreach (KeyValuePair<Floe, Vector3> kv in _pending)
            {
                if (kv.Key == null || kv.Value.sqrMagnitude <= 0.0001f) continue;
                foreach (long uid in _near)
                {
                    try { ZRoutedRpc.instance?.InvokeRoutedRPC(uid, RpcPush, kv.Key.Home, kv.Value); }
                    catch { }
                }
            }
        }
        _pending.Clear();
    }

    private static bool FromMe(long sender)
    {
        try { return sender == ZNet.GetUID(); }
        catch { return false; }
    }

    private static Floe Find(Vector3 home)
    {
        long key = KeyOf(home);
        foreach (Floe f in Floe.All)
        {
            if (f != null && f.Key == key) return f;
        }
        return null;
    }

    private static void OnBreak(long sender, Vector3 home)
    {
        // The deadline is recorded before the sender and headless checks, so every peer, server
        // included, keeps the same table.
        MarkBroken(KeyOf(home), Floe.RegrowSeconds);
        if (FromMe(sender) || Plugin.Headless) return;
        Find(home)?.Break(false);
    }

    private static void OnPush(long sender, Vector3 home, Vector3 v)
    {
        if (FromMe(sender) || Plugin.Headless) return;
        Find(home)?.Push(v, false);
    }

    /// <summary>
    /// Game teardown clears both tables so a new session starts with no broken blocks or pending
    /// pushes.
    /// </summary>
    internal static void Reset()
    {
        _broken.Clear();
        _pending.Clear();
    }
}
