// Stand-in for the game's plant: a sapling that turns into its grown prefab once its grow time has passed since planting.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "";
    // Seconds of world time from planting to grown.
    public float m_growTime = 3000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    // World time of the next growth check.
    public float m_updateTime;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo != null && zdo.GetLong(ZDOVars.s_plantTime, 0L) == 0L)
            zdo.Set(ZDOVars.s_plantTime, TimeSpan.FromSeconds(Pickable.WorldTime()).Ticks);
    }

    private void Update()
    {
        SUpdate((float)Pickable.WorldTime());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetGrowTime() => m_growTime;

    // Seconds of world time since planting.
    private double TimeSincePlanted()
    {
        ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
        long t = zdo != null ? zdo.GetLong(ZDOVars.s_plantTime, 0L) : 0L;
        return t > 0L ? Pickable.WorldTime() - new TimeSpan(t).TotalSeconds : 0.0;
    }

    // Every 10 s of world time the owner checks whether the plant has grown.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SUpdate(float time)
    {
        if (time <= m_updateTime) return;
        m_updateTime = time + 10f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (TimeSincePlanted() >= GetGrowTime()) Grow();
    }

    private void Grow()
    {
        if (m_grownPrefabs.Length > 0)
            Instantiate(m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)], transform.position, transform.rotation);
        m_nview.Destroy();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        float grow = GetGrowTime();
        int pct = grow > 0f ? Mathf.Clamp(Mathf.FloorToInt((float)(TimeSincePlanted() / grow) * 100f), 0, 100) : 100;
        return m_name + "\nGrowing (" + pct + "%)";
    }
}
