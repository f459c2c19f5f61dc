// Stand-in for the game's terrain chunks: biomes, the ground colour of each biome, and chunks whose colours are
// worked out again on request.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    [Flags]
    public enum BiomeArea
    {
        Edge = 1,
        Median = 2,
        Everything = 3
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>Cells per side; the chunk is m_width * m_scale metres wide, centred on its position.</summary>
    public int m_width = 8;
    public float m_scale = 8f;
    /// <summary>The ground colour of each cell, row by row (x first, then z).</summary>
    public Color32[] m_colors;
    /// <summary>Non-zero: the colours are worked out again on the next frame.</summary>
    public int m_regenRequest;

    private void Awake() { s_heightmaps.Add(this); }
    private void OnDestroy() { s_heightmaps.Remove(this); }
    private void Start() { Regenerate(); }

    private void Update()
    {
        if (m_regenRequest != 0) Regenerate();
    }

    public static List<Heightmap> GetAllHeightmaps() { return s_heightmaps; }

    public static Biome FindBiome(Vector3 point)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Color32 GetBiomeColor(Biome biome)
    {
        switch (biome)
        {
            case Biome.Meadows: return new Color32(90, 140, 50, 255);
            case Biome.Swamp: return new Color32(90, 70, 50, 255);
            case Biome.Mountain: return new Color32(240, 245, 255, 255);
            case Biome.BlackForest: return new Color32(50, 80, 40, 255);
            case Biome.Plains: return new Color32(190, 170, 90, 255);
            case Biome.AshLands: return new Color32(70, 30, 20, 255);
            case Biome.DeepNorth: return new Color32(210, 225, 240, 255);
            case Biome.Ocean: return new Color32(40, 60, 90, 255);
            case Biome.Mistlands: return new Color32(80, 90, 100, 255);
            default: return new Color32(0, 0, 0, 255);
        }
    }

    /// <summary>Asks for the chunk to be rebuilt: now, or on the next frame when delayed.</summary>
    public void Poke(int index, bool delayed)
    {
        if (delayed) m_regenRequest = 1;
        else Regenerate();
    }

    public void Regenerate()
    {
        m_regenRequest = 0;
        if (m_colors == null) m_colors = new Color32[m_width * m_width];
        Vector3 o = transform.position;
        float start = (1 - m_width) * m_scale / 2f;
        for (int z = 0; z < m_width; z++)
        {
            for (int x = 0; x < m_width; x++)
            {
                Vector3 p = new Vector3(o.x + start + x * m_scale, o.y, o.z + start + z * m_scale);
                m_colors[z * m_width + x] = GetBiomeColor(FindBiome(p));
            }
        }
    }
}
