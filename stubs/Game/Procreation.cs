// Stand-in for the game's breeding: a tamed creature with room around it gets pregnant and, m_pregnancyDuration seconds of world time later, gives birth.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_pregnancyDuration = 60f;
    public int m_maxCreatures = 4;
    public float m_totalCheckRange = 20f;
    public GameObject m_offspring;

    private static readonly int s_pregnant = "pregnant".GetStableHashCode();
    private ZNetView m_nview;
    private Character m_character;
    private float m_timer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < m_updateInterval) return;
        m_timer = 0f;
        Procreate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Procreate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed() || m_offspring == null) return;
        ZDO zdo = m_nview.GetZDO();
        double now = Pickable.WorldTime();
        long since = zdo.GetLong(s_pregnant, 0L);
        if (since == 0L)
        {
            // Only the count of same-named creatures nearby decides a pregnancy here; the game's
            // Procreation also needs a partner in range, collected love points and a chance roll.
            if (Nearby() < m_maxCreatures) zdo.Set(s_pregnant, TimeSpan.FromSeconds(now).Ticks);
            return;
        }
        if (now - new TimeSpan(since).TotalSeconds < m_pregnancyDuration) return;
        zdo.Set(s_pregnant, 0L);
        Instantiate(m_offspring, transform.position - transform.forward * 1.5f, transform.rotation);
    }

    // Creatures of the same kind within m_totalCheckRange.
    private int Nearby()
    {
        string kind = name.Replace("(Clone)", "");
        int n = 0;
        foreach (Character c in Character.GetAllCharacters())
            if (c != null && c.name.Replace("(Clone)", "") == kind && (c.transform.position - transform.position).magnitude < m_totalCheckRange) n++;
        return n;
    }
}
