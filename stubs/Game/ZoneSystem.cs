// Stand-in for the game's zone system: water level, ground height, lava, global keys and the vegetation list.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p) { return WorldGenerator.instance.GetHeight(p.x, p.z); }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }

    public bool IsLava(ref Vector3 p, bool defaultTrue = false)
    {
        return WorldGenerator.IsLavaAt(p.x, p.z);
    }
}

/// <summary>One kind of vegetation the zones place: its prefab, where it grows, its scale range and its height offset.</summary>
public class ZoneVegetation
{
    public string m_name = "";
    public GameObject m_prefab;
    public Heightmap.Biome m_biome;
    public bool m_enable = true;
    public bool m_snapToWater;
    public float m_scaleMin = 1f;
    public float m_scaleMax = 1f;
    public float m_groundOffset;
}
