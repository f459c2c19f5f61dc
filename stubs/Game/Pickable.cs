// Stand-in for the game's pickable: berries, mushrooms, crops and stones that give items when picked and come back after a while.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Interactable, Hoverable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    // 0: never comes back once picked.
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public string m_overrideName = "";
    public bool m_picked;

    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    private ZNetView m_nview;
    private float m_respawnTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null) SetPicked(zdo.GetLong(s_picked, 0L) != 0L);
    }

    // Checks the respawn once a second.
    private void Update()
    {
        m_respawnTimer += Time.deltaTime;
        if (m_respawnTimer < 1f) return;
        m_respawnTimer = 0f;
        UpdateRespawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRespawn()
    {
        if (!m_picked || !ShouldRespawn() || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        long at = m_nview.GetZDO().GetLong(s_pickedTime, 0L);
        if (WorldTime() - new TimeSpan(at).TotalSeconds < m_respawnTimeMinutes * 60f) return;
        m_nview.GetZDO().Set(s_picked, 0L);
        SetPicked(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShouldRespawn() => m_respawnTimeMinutes > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBePicked() => !m_picked && m_itemPrefab != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetName() + (CanBePicked() ? "\n[E] Pick" : "");

    private string GetName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab != null ? m_itemPrefab.name : name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false;
        RPC_Pick(ZNet.GetUID(), 0);
        return true;
    }

    // Gives m_amount (+ bonus) items to the local player and marks the pickable picked in its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Pick(long sender, int bonus)
    {
        if (m_picked) return;
        GiveItems(m_itemPrefab, m_amount + bonus);
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null)
        {
            zdo.Set(s_picked, 1L);
            zdo.Set(s_pickedTime, TimeSpan.FromSeconds(WorldTime()).Ticks);
        }
        SetPicked(true);
    }

    private void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }

    internal static double WorldTime() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    // Puts the items in the local player's inventory and says so in the top-left corner, as the game does.
    internal static void GiveItems(GameObject item, int amount)
    {
        Player player = Player.m_localPlayer;
        if (item == null || amount <= 0 || player == null || !player.GetInventory().AddItem(item, amount)) return;
        player.Message(MessageHud.MessageType.TopLeft, "Picked up " + item.name + " x" + amount);
    }
}
