// Stand-in for the game's world generator: biome and ground height by position, from a small fixed map
// (land areas around the spawn, sea elsewhere, the Deep North and the Ashlands at the far ends).
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    public const float worldSize = 9300f;
    public WorldInfo m_world;

    private struct Area
    {
        public float x0, x1, z0, z1, height;
        public Heightmap.Biome biome;
    }

    private static readonly Area[] s_land =
    {
        new Area { x0 = -400, x1 = 400, z0 = -400, z1 = 400, height = 35f, biome = Heightmap.Biome.Meadows },
        new Area { x0 = 400, x1 = 800, z0 = -400, z1 = 400, height = 40f, biome = Heightmap.Biome.BlackForest },
        new Area { x0 = -800, x1 = -400, z0 = -400, z1 = 400, height = 30.5f, biome = Heightmap.Biome.Swamp },
        new Area { x0 = -400, x1 = 400, z0 = 400, z1 = 800, height = 36f, biome = Heightmap.Biome.Plains },
        new Area { x0 = -400, x1 = 400, z0 = -800, z1 = -400, height = 120f, biome = Heightmap.Biome.Mountain },
        new Area { x0 = 400, x1 = 800, z0 = 400, z1 = 800, height = 45f, biome = Heightmap.Biome.Mistlands }
    };

    public WorldGenerator(WorldInfo world) { m_world = world; }

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }
    /// <summary>
    /// The oceanLevel and waterAlwaysOcean arguments are ignored in this stub, so the biome comes
    /// from position alone; in the game they can turn ground below the ocean level into Ocean.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean) { return GetBiome(wx, wy); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Heightmap.Biome GetBiome(float x, float z)
    {
        if (x * x + z * z > worldSize * worldSize) return Heightmap.Biome.Ocean;
        if (z > 6000f) return Heightmap.Biome.DeepNorth;
        if (z < -6000f) return Heightmap.Biome.AshLands;
        foreach (Area a in s_land)
        {
            if (x >= a.x0 && x <= a.x1 && z >= a.z0 && z <= a.z1) return a.biome;
        }
        return Heightmap.Biome.Ocean;
    }

    public float GetHeight(float x, float z)
    {
        const float sea = -10f;
        if (x * x + z * z > worldSize * worldSize) return sea;
        if (z > 6000f) return Mathf.Abs(x) < 200f && z > 6400f && z < 6800f ? 40f : sea;
        if (z < -6000f) return Mathf.Abs(x) < 200f && z > -6800f && z < -6400f ? 40f : sea;
        if (Circle(x, z, 150f, 150f, 30f)) return 29.5f;
        if (Circle(x, z, -600f, 0f, 60f)) return 29.4f;
        // Land by its area; the sea floor ramps up to the nearest land within 60 m of it.
        float best = sea;
        foreach (Area a in s_land)
        {
            float dx = Mathf.Max(Mathf.Max(a.x0 - x, x - a.x1), 0f);
            float dz = Mathf.Max(Mathf.Max(a.z0 - z, z - a.z1), 0f);
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            if (d == 0f) return a.height;
            if (d < 60f) best = Mathf.Max(best, Mathf.Lerp(a.height, sea, d / 60f));
        }
        return best;
    }

    /// <summary>The lava pool on the Ashlands island.</summary>
    internal static bool IsLavaAt(float x, float z)
    {
        return Mathf.Abs(x) < 20f && Mathf.Abs(z + 6600f) < 20f;
    }

    public static bool IsAshlands(float x, float z) { return z < -6000f && x * x + z * z <= worldSize * worldSize; }

    private static bool Circle(float x, float z, float cx, float cz, float r)
    {
        return (x - cx) * (x - cx) + (z - cz) * (z - cz) < r * r;
    }
}
