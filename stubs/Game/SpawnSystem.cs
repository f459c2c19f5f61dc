// Stand-in for the game's creature spawn system: the spawn lists and their entries (what spawns where, how often and how many).
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Only holds the lists here and nothing spawns from them, unlike the game's SpawnSystem, which
/// spawns creatures from these entries around players.
/// </summary>
public class SpawnSystem : MonoBehaviour
{
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1;
        public float m_spawnInterval = 4f;
        public float m_spawnChance = 100f;
        public float m_spawnDistance = 10f;
        public float m_spawnRadiusMin;
        public float m_spawnRadiusMax;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius = 3f;
        public bool m_spawnAtNight = true;
        public bool m_spawnAtDay = true;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 35f;
        public bool m_inForest = true;
        public bool m_outsideForest = true;
        public bool m_inLava;
        public bool m_outsideLava = true;
        public bool m_canSpawnCloseToPlayer;
        public bool m_insidePlayerBase;
        public bool m_huntPlayer;
        public float m_groundOffset = 0.5f;
        public int m_maxLevel = 1;
        public int m_minLevel = 1;
    }
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
