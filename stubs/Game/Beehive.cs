// Stand-in for the game's beehive: makes a unit of honey every m_secPerUnit seconds of world time, up to m_maxHoney, taken by interacting.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Turns elapsed world time into honey and hands it all out on interaction. Interact here ignores
/// repeat and alt, whereas the game's beehive returns false on a repeated (held) interaction.
/// </summary>
public class Beehive : MonoBehaviour, Interactable, Hoverable
{
    public string m_name = "Beehive";
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public GameObject m_honeyItem;

    private static readonly int s_level = "level".GetStableHashCode();
    private static readonly int s_product = "product".GetStableHashCode();
    private static readonly int s_lastTime = "lastTime".GetStableHashCode();
    private ZNetView m_nview;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < 1f) return;
        m_timer = 0f;
        UpdateBees();
    }

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? (int)m_nview.GetZDO().GetLong(s_level, 0L) : 0;

    // Each second of world time passed since the last call makes 1/m_secPerUnit of a unit of honey (m_secPerUnit as it is at the call).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        double now = Pickable.WorldTime();
        long last = zdo.GetLong(s_lastTime, 0L);
        zdo.Set(s_lastTime, TimeSpan.FromSeconds(now).Ticks);
        if (last == 0L) return;
        double product = zdo.GetLong(s_product, 0L) / 1e6 + (now - new TimeSpan(last).TotalSeconds) / m_secPerUnit;
        int level = GetHoneyLevel();
        while (level < m_maxHoney && product >= 1.0)
        {
            product -= 1.0;
            level++;
        }
        if (level >= m_maxHoney) product = 0.0;
        zdo.Set(s_level, (long)level);
        zdo.Set(s_product, (long)(product * 1e6));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (GetHoneyLevel() <= 0)
        {
            character?.Message(MessageHud.MessageType.Center, "No honey yet");
            return false;
        }
        RPC_Extract(ZNet.GetUID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0) return;
        m_nview.GetZDO().Set(s_level, 0L);
        Pickable.GiveItems(m_honeyItem, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name + "\n( Honey " + GetHoneyLevel() + " / " + m_maxHoney + " )\n[E] Extract";
}
