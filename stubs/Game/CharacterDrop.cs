// Stand-in for the game's creature drops: what a creature leaves when it dies.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Amounts here ignore creature level, whereas the game can scale a drop's amount by the creature's
/// level.
/// </summary>
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || Random.value > d.m_chance) continue;
            int n = Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (n > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, n));
        }
        return list;
    }
}
