// Stand-in for the game's clutter (grass, ferns, flowers): tufts laid around the player from the clutter list, by biome.
using System.Collections.Generic;
using UnityEngine;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public List<Clutter> m_clutter = new List<Clutter>();
    // How far around the centre tufts are laid.
    public float m_distance = 32f;

    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
        public bool m_inForest = true;
        public GameObject m_prefab;
        // Tufts over the whole circle.
        public int m_amount = 20;
        // Least height above the water.
        public float m_minAlt;
    }

    private bool m_laid;
    private Vector3 m_center;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The grass follows the player: laid anew once the player is half the distance away from the last centre.
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 d = p.transform.position - m_center;
        d.y = 0f;
        if (!m_laid || d.magnitude > m_distance * 0.5f) ResetGrass(p.transform.position, m_distance);
    }

    // Removes the tufts and lays them again within radius of center: every enabled clutter puts its tufts where the ground's biome is one of its own.
    public void ResetGrass(Vector3 center, float radius)
    {
        var old = new List<GameObject>();
        foreach (Transform child in transform) old.Add(child.gameObject);
        foreach (GameObject g in old) Destroy(g);
        m_laid = true;
        m_center = center;
        float r = Mathf.Min(radius, m_distance);
        float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
        var rng = new System.Random(Mathf.FloorToInt(center.x) * 7919 + Mathf.FloorToInt(center.z));
        foreach (Clutter c in m_clutter)
        {
            if (!c.m_enabled || c.m_prefab == null) continue;
            for (int i = 0; i < c.m_amount; i++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f, dist = Mathf.Sqrt((float)rng.NextDouble()) * r;
                Vector3 p = new Vector3(center.x + Mathf.Cos(a) * dist, 0f, center.z + Mathf.Sin(a) * dist);
                if ((Heightmap.FindBiome(p) & c.m_biome) == 0) continue;
                p.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : center.y;
                if (p.y - water < c.m_minAlt) continue;
                GameObject tuft = Instantiate(c.m_prefab, p, Quaternion.identity, transform);
                tuft.name = c.m_prefab.name;
            }
        }
    }
}
