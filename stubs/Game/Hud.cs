// Stand-in for the game's HUD: the local player's health, status effects (with the seconds left) and the wear of the
// items in hand, printed as one "[Hud] ..." line whenever what it shows changes.
using System.Collections.Generic;
using UnityEngine;

public class Hud : MonoBehaviour
{
    private string m_shown = "";

    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        var effects = new List<string>();
        var timed = new List<string>();
        foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
        {
            effects.Add(se.m_name);
            timed.Add(se.m_name + (se.m_ttl > 0f ? " " + Mathf.CeilToInt(se.GetRemaningTime()) + "s" : ""));
        }
        string items = "";
        foreach (ItemDrop.ItemData it in new[] { p.m_rightItem, p.m_leftItem })
        {
            if (it != null && it.m_shared.m_useDurability) items += " | " + it.m_dropPrefab.name + " " + Mathf.CeilToInt(it.m_durability * 100f / it.m_shared.m_maxDurability) + "%";
        }
        string shown = "health " + Mathf.CeilToInt(p.GetHealth()) + " | " + string.Join(", ", effects) + items;
        if (shown == m_shown) return;
        m_shown = shown;
        System.Console.WriteLine("[Hud] health " + Mathf.CeilToInt(p.GetHealth()) + " | " + string.Join(", ", timed) + items);
    }
}
