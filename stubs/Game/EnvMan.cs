// Stand-in for the game's environment manager: the day clock, the weather picked per period for the player's
// biome from weighted lists, and the sky (fog, wind, aurora) set from the current environment every frame.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Picks a weighted weather per period and biome and applies fog and aurora each frame. Unlike the
/// game, it switches environments at once instead of fading between them over a transition time.
/// </summary>
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static int s_auroraIntensity = Shader.PropertyToID("_AuroraIntensity");
    public static int s_auroraGradientCurrent = Shader.PropertyToID("_AuroraGradientCurrent");
    public static int s_auroraGradientNext = Shader.PropertyToID("_AuroraGradientNext");
    public static int s_auroraGradientBlend = Shader.PropertyToID("_AuroraGradientBlend");

    public long m_dayLengthSec = 1800;
    /// <summary>World seconds one weather lasts.</summary>
    public float m_environmentDuration = 666f;
    /// <summary>The weather period last picked for (-1: pick again).</summary>
    public long m_environmentPeriod = -1;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    /// <summary>When set, this environment is used whatever the pick.</summary>
    public string m_debugEnv = "";
    public GameObject[] m_currentPSystems = new GameObject[0];

    private EnvSetup m_currentEnv;
    private EnvSetup m_pickedEnv;
    private Heightmap.Biome m_currentBiome;
    private System.Random m_rng = new System.Random(0);
    private Vector3 m_windDir = Vector3.forward;

    private void Awake()
    {
        instance = this;
        // The environments and biome weights here are fixed in code; the game fills these lists
        // from the EnvMan object's own serialized data.
        Env("Clear", 0.004f, new Color(0.75f, 0.8f, 0.9f), 0.2f);
        Env("Twilight_Clear", 0.004f, new Color(0.3f, 0.35f, 0.5f), 0.1f).m_auroraIntensityNight = 1f;
        Env("Misty", 0.03f, new Color(0.7f, 0.7f, 0.7f), 0.1f, "mist");
        Env("LightRain", 0.01f, new Color(0.6f, 0.63f, 0.68f), 0.4f, "lightrain").m_isWet = true;
        Env("Rain", 0.015f, new Color(0.5f, 0.53f, 0.58f), 0.6f, "rain").m_isWet = true;
        Env("ThunderStorm", 0.02f, new Color(0.35f, 0.37f, 0.42f), 1f, "rain", "lightning").m_isWet = true;
        EnvSetup snow = Env("Snow", 0.015f, new Color(0.85f, 0.88f, 0.92f), 0.4f, "snow");
        snow.m_isCold = snow.m_isFreezing = true;
        EnvSetup storm = Env("SnowStorm", 0.03f, new Color(0.8f, 0.83f, 0.88f), 1f, "snowstorm");
        storm.m_isCold = storm.m_isFreezing = true;
        Env("Ashrain", 0.02f, new Color(0.45f, 0.2f, 0.15f), 0.5f, "ash");
        Biome(Heightmap.Biome.Meadows, "Clear", 5f, "Misty", 1f, "LightRain", 1f, "Rain", 1f, "ThunderStorm", 0.5f);
        Biome(Heightmap.Biome.BlackForest, "Clear", 2f, "Misty", 2f, "Rain", 1f, "ThunderStorm", 1f);
        Biome(Heightmap.Biome.Swamp, "Rain", 3f, "Misty", 2f, "Clear", 1f);
        Biome(Heightmap.Biome.Plains, "Clear", 5f, "LightRain", 1f, "Misty", 1f, "ThunderStorm", 0.5f);
        Biome(Heightmap.Biome.Mountain, "Snow", 2f, "SnowStorm", 1f);
        Biome(Heightmap.Biome.Mistlands, "Misty", 3f, "Clear", 1f, "Rain", 1f);
        Biome(Heightmap.Biome.Ocean, "Clear", 3f, "LightRain", 1f, "Rain", 1f, "ThunderStorm", 1f, "Misty", 1f);
        Biome(Heightmap.Biome.DeepNorth, "Twilight_Clear", 1f, "Snow", 1f, "SnowStorm", 1f);
        Biome(Heightmap.Biome.AshLands, "Ashrain", 1f);
    }

    private EnvSetup Env(string name, float fog, Color fogColor, float wind, params string[] particles)
    {
        EnvSetup e = new EnvSetup { m_name = name, m_fogDensity = fog, m_fogColor = fogColor, m_wind = wind };
        e.m_psystems = new GameObject[particles.Length];
        for (int i = 0; i < particles.Length; i++)
        {
            e.m_psystems[i] = new GameObject(particles[i]);
            e.m_psystems[i].transform.SetParent(transform, false);
            e.m_psystems[i].SetActive(false);
        }
        m_environments.Add(e);
        return e;
    }

    private void Biome(Heightmap.Biome biome, params object[] entries)
    {
        BiomeEnvSetup b = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
        for (int i = 0; i < entries.Length; i += 2)
        {
            string name = (string)entries[i];
            b.m_environments.Add(new EnvEntry { m_environment = name, m_weight = (float)entries[i + 1], m_env = GetEnv(name) });
        }
        m_biomes.Add(b);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (ZNet.instance == null) return;
        long period = (long)(ZNet.instance.GetTimeSeconds() / m_environmentDuration);
        Heightmap.Biome biome = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentBiome() : Heightmap.Biome.Meadows;
        if (period != m_environmentPeriod || biome != m_currentBiome || m_pickedEnv == null)
        {
            m_environmentPeriod = period;
            m_currentBiome = biome;
            // Seeded by the period, so every machine picks the same weather at the same time.
            m_rng = new System.Random(unchecked((int)period * 31 + (int)biome));
            BiomeEnvSetup b = m_biomes.Find(x => x.m_biome == biome);
            m_pickedEnv = (b != null ? SelectWeightedEnvironment(b.m_environments) : null) ?? m_environments[0];
            float angle = (float)m_rng.NextDouble() * 2f * Mathf.PI;
            m_windDir = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        }
        EnvSetup env = (string.IsNullOrEmpty(m_debugEnv) ? null : GetEnv(m_debugEnv)) ?? m_pickedEnv;
        if (env != m_currentEnv)
        {
            InitializeEnvironment(env);
            foreach (GameObject ps in m_currentPSystems) ps.SetActive(false);
            m_currentPSystems = env.m_psystems;
            foreach (GameObject ps in m_currentPSystems) ps.SetActive(true);
            m_currentEnv = env;
        }
        float day = IsNight() ? 0f : 1f;
        SetEnv(env, day, 1f - day, 0f, 0f, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float sum = 0f;
        foreach (EnvEntry e in environments) sum += e.m_weight;
        float r = (float)m_rng.NextDouble() * sum;
        EnvEntry pick = null;
        foreach (EnvEntry e in environments)
        {
            pick = e;
            r -= e.m_weight;
            if (r <= 0f) break;
        }
        return pick == null ? null : pick.m_env ?? GetEnv(pick.m_environment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        // Only fog and aurora are set here, and dt and the morning and evening amounts go unused,
        // while the game's SetEnv also drives the sun and ambient light.
        RenderSettings.fogColor = env.m_fogColor;
        RenderSettings.fogDensity = env.m_fogDensity;
        Shader.SetGlobalFloat(s_auroraIntensity, env.m_auroraIntensityNight * nightInt);
        if (env.m_auroraGradientTexture != null) Shader.SetGlobalTexture(s_auroraGradientCurrent, env.m_auroraGradientTexture);
    }

    /// <summary>Loads what an environment needs before it is shown (its aurora gradient).</summary>
    public void InitializeEnvironment(EnvSetup env)
    {
        if (env.m_auroraIntensityNight <= 0f || env.m_auroraGradientTexture != null) return;
        Texture2D tex = new Texture2D(4, 1, TextureFormat.RGBA32, false);
        tex.SetPixels32(new Color32[] { new Color32(20, 255, 120, 255), new Color32(40, 200, 255, 255), new Color32(160, 80, 255, 255), new Color32(0, 0, 0, 255) });
        tex.Apply(false);
        env.m_auroraGradientTexture = tex;
    }

    public EnvSetup GetEnv(string name) { return m_environments.Find(e => e.m_name == name); }
    public EnvSetup GetCurrentEnvironment() { return m_currentEnv; }
    public int GetCurrentDay() { return (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec); }

    public float GetDayFraction()
    {
        double t = ZNet.instance.GetTimeSeconds() / m_dayLengthSec;
        return (float)(t - Math.Floor(t));
    }

    public static bool IsNight()
    {
        if (instance == null || ZNet.instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    public static bool IsDay() { return !IsNight(); }

    /// <summary>
    /// Only m_isCold is read here, and IsFreezing likewise reads only m_isFreezing; the game's
    /// checks also count environments marked cold or freezing only at night.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsCold() { return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isCold; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsFreezing() { return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isFreezing; }

    public static bool IsWet() { return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet; }

    public Vector3 GetWindDir() { return m_windDir; }
    public float GetWindIntensity() { return m_currentEnv != null ? m_currentEnv.m_wind : 0f; }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isFreezing;
    public Color m_fogColor = Color.white;
    public float m_fogDensity = 0.01f;
    /// <summary>Wind intensity, 0 to 1.</summary>
    public float m_wind = 0.5f;
    public float m_auroraIntensityNight;
    public Texture m_auroraGradientTexture;
    /// <summary>The environment's particle objects (children of EnvMan, active while it is current).</summary>
    public GameObject[] m_psystems;
}

public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public EnvSetup m_env;
}

/// <summary>A biome's weather list.</summary>
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
