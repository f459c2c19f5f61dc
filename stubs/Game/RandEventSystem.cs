// Stand-in for the game's random events (raids): the events and which of them could start now, and where.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public Heightmap.Biome m_biome;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Each enabled event paired with the position of the first player standing in one of its biomes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<RandomEvent, Vector3>> GetPossibleRandomEvents()
    {
        var list = new List<KeyValuePair<RandomEvent, Vector3>>();
        foreach (RandomEvent ev in m_events)
        {
            if (!ev.m_enabled) continue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if ((p.GetCurrentBiome() & ev.m_biome) == 0) continue;
                list.Add(new KeyValuePair<RandomEvent, Vector3>(ev, p.transform.position));
                break;
            }
        }
        return list;
    }
}
