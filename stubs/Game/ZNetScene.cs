// Stand-in for the game's prefab registry: every networked prefab, found by name.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name)
    {
        foreach (GameObject p in m_prefabs)
        {
            if (p != null && p.name == name) return p;
        }
        return null;
    }
}
