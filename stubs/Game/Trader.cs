// Stand-in for the game's trader: the wares it sells (some only once a global key is set), its lines, and the store it opens.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Trader : MonoBehaviour, Interactable
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();

    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    // The wares on sale now: those without a key, and those whose global key is set.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems()
    {
        var list = new List<TradeItem>();
        foreach (TradeItem item in m_items)
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                list.Add(item);
        return list;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        OpenStore();
        return true;
    }

    // Opens the store: the trader greets (with its newest greeting) and the wares are listed in the console.
    public string OpenStore()
    {
        var sb = new StringBuilder();
        string who = gameObject.name.Replace("(Clone)", "");
        if (m_randomGreets.Count > 0) sb.Append(who).Append(": ").Append(m_randomGreets[m_randomGreets.Count - 1]).Append('\n');
        sb.Append(who).Append("'s store:");
        foreach (TradeItem item in GetAvailableItems())
            if (item.m_prefab != null)
                sb.Append('\n').Append("  ").Append(item.m_prefab.name).Append(" x").Append(item.m_stack).Append(" - ").Append(item.m_price).Append(" coins");
        string text = sb.ToString();
        foreach (string line in text.Split('\n')) Console.instance?.Print(line);
        return text;
    }
}
