// Stand-in for the game's effect lists (sounds, particles) and effect areas (heat, player base).
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates every enabled effect at the spot (attached to the parent where asked).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (scale != 1f) go.transform.localScale = go.transform.localScale * scale;
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 8
    }

    private static readonly List<EffectArea> s_areas = new List<EffectArea>();
    public Type m_type;
    public float m_radius = 5f;

    private void Awake() { s_areas.Add(this); }
    private void OnDestroy() { s_areas.Remove(this); }

    /// <summary>An area of that type reaching within <paramref name="radius"/> of the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea a in s_areas)
        {
            if ((a.m_type & type) != 0 && (a.transform.position - p).magnitude <= a.m_radius + radius) return a;
        }
        return null;
    }
}
