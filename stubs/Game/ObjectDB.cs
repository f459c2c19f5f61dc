// Stand-in for the game's item database: the item prefabs and the game's own status effects.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// A linear scan here; the game looks it up by name hash.
    /// </summary>
    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject p in m_items)
        {
            if (p != null && p.name == name) return p;
        }
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se.NameHash() == nameHash);
    }
}
