using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons;

// Client-only winter flair: diamond dust, snow shaken off trees, crow flocks, cold mist and heavier breath.
internal static class WinterEffects
{
    private static readonly List<GameObject> _sparkle = new();
    private static readonly List<GameObject> _treeSnow = new();
    private static readonly List<GameObject> _biomeExtras = new();
    /// <summary>
    /// Starts just under the 1s threshold so the first tick fires about 0.17s after start instead
    /// of waiting a full second.
    /// </summary>
    private static float _timer = 0.83f;
    private static Material _birdMat;
    private static Material _flakeMat;
    private static Heightmap.Biome _extrasBiome;
    private const Heightmap.Biome Seasonal = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Swamp | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;
    /// <summary>
    /// Assigns _w as a side effect, so every read of _w must come after this property has been
    /// evaluated in the same tick.
    /// </summary>
    private static bool Winter => (_w = SeasonPhase.Presence(Season.Winter)) > 0f && SeasonVisuals.InWorld;
    private static float _w;

    internal static void Tick(float dt)
    {
        if (Plugin.Headless) return;
        _timer += dt;
        // Effects are re-evaluated once per second, not per frame; dt accumulates until then.
        if (_timer < 1f) return;
        _timer = 0f;
        var pl = Player.m_localPlayer;
        // A missing player yields biome 0, which never intersects Seasonal, so all outdoor effects
        // shut off.
        var biome = pl != null ? pl.GetCurrentBiome() : 0;
        // Interiors share the biome but get no outdoor effects.
        bool winterHere = pl != null && Plugin.WinterAmbience.Value && Winter && !Mech.InInterior(pl) && (biome & Seasonal) != 0;
        bool night = winterHere && SeasonPhase.IsNight();
        // Sparkle only in calm weather: storms, snow, rain, mist and fog skip it.
        string env = winterHere ? ParticleKit.EnvName() : "";
        bool stormy = env.Contains("storm") || env.Contains("blizzard");
        bool softweather = winterHere && !stormy && !(env.Contains("snow") || env.Contains("rain") || env.Contains("mist") || env.Contains("fog"));
        Vector3 center = pl != null ? pl.transform.position : Vector3.zero;
        // A count of 0 lets Keep wind the list down, which is how sparkle disappears at night or
        // in bad weather.
        ParticleKit.Keep(_sparkle, winterHere && softweather && !night ? ParticleKit.Scale(4, _w) : 0, center, 30f, NearSpot, MakeSparkle, 2);
        // Snow off the trees follows how much snow lies on the ground.
        ParticleKit.Keep(_treeSnow, winterHere ? ParticleKit.Scale(5, SeasonPhase.SnowPresence) : 0, center, 35f, TreeSpot, MakeTreeSnow, 2);
        // Passing biome 0 outside winter routes BiomeFx to its default branch, retiring any crows,
        // mist or motes.
        BiomeFx(winterHere ? biome : 0, night, center);
    }

    private static bool NearSpot(Vector3 c, out Vector3 pos) => ParticleKit.Land(c, 4f, 25f, Seasonal, out pos);
    private static bool TreeSpot(Vector3 c, out Vector3 pos) => ParticleKit.TreeSpot(c, Seasonal, true, out pos);

    // Glinting motes hanging in the cold air: diamond dust.
    private static GameObject MakeSparkle(Vector3 at)
    {
        // A null return means no emitter is created this tick; the same applies to the other
        // factory methods.
        var mat = ParticleKit.Glow(); if (mat == null) return null;
        var ps = ParticleKit.NewSystem("ValheimSeasons_DiamondDust", at, out var go, 5f);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.1f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.05f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.93f, 1f, 1f), Color.white);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.002f);
        main.maxParticles = 60;
        var em = ps.emission;
        em.rateOverTime = new ParticleSystem.MinMaxCurve(12f);
        ParticleKit.Box(ps, new Vector3(16f, 5f, 16f), 2.5f);
        ParticleKit.Wander(ps, 0.25f, 0.3f, 0.2f);
        var col = ps.colorOverLifetime;
        col.enabled = true;
        // Zigzag twinkle within each life: off->on->off->on->off.
        col.color = ParticleKit.Alpha(new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
            new GradientAlphaKey(0.1f, 0.25f), new GradientAlphaKey(1f, 0.4f), new GradientAlphaKey(0.15f, 0.6f),
            new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f));
        return ParticleKit.Finish(go, ps, mat);
    }

    // Flakes shaken loose from a tree crown in one burst per cycle.
    private static GameObject MakeTreeSnow(Vector3 at)
    {
        // Material and texture are built once and reused by every tree emitter after that.
        if (_flakeMat == null) _flakeMat = ParticleKit.Mat("valheimseasons_snowflake", FlakeTex());
        var mat = _flakeMat; if (mat == null) return null;
        var root = new GameObject("ValheimSeasons_TreeSnow");
        root.transform.position = at;
        // The emitter cycle runs 7-15s per tree, so neighbouring trees do not shed in step.
        var burstAt = Random.Range(7f, 15f);
        // The burst time is drawn from 0-6s, always inside the shortest 7s cycle, so every cycle
        // gets its burst.
        float phase = Random.Range(0f, 6f);
        float radius = Random.Range(5.5f, 8f); // crown spread varies per tree
        var ps = ParticleKit.NewSystem("Flakes", at, out var go, burstAt);
        // Flakes are parented to a root so the root is what gets returned and tracked in
        // _treeSnow.
        go.transform.SetParent(root.transform, true);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);   // random tumble
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.92f, 0.96f, 1f, 0.95f), Color.white);
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.06f);
        main.maxParticles = 45;
        var em = ps.emission;
        em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
        // One burst of 22-34 flakes at a random offset in the cycle.
        em.SetBursts(new[] { new ParticleSystem.Burst(phase, 22, 34, 1, 0.1f) });
        // The crown source volume.
        ParticleKit.Box(ps, new Vector3(3f, 1f, 3f), radius);
        // Twist as it falls so the thin plates read as flakes, not dust.
        var rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
        ParticleKit.Wander(ps, 0.5f, 0.7f, 0.4f);
        ParticleKit.Fade(ps, 0.05f, 0.8f);
        ParticleKit.Finish(go, ps, mat);
        return root;
    }

    // One 32px flake: 6 arms with side branches and a bright core.
    private static Texture2D FlakeTex()
    {
        return ParticleKit.Draw("valheimseasons_snowflake", 32, 1, (_, x, y) =>
        {
            // Start value sits far above any real segment distance in the unit square, so the
            // first segment always wins.
            float d = 9f; // min distance
            for (int k = 0; k < 6; k++)
            {
                float ang = k * Mathf.PI / 3f;
                var u = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                // Each arm reaches 0.9 of the half-size so flake tips stay inside the texture
                // edge.
                d = Mathf.Min(d, ParticleKit.Seg(x, y, 0f, 0f, u.x * 0.9f, u.y * 0.9f));
                foreach (float t in new[] { 0.45f, 0.68f })
                {
                    // The inner branch pair at 0.45 is longer (0.28) than the outer pair at 0.68
                    // (0.18), tapering the arm.
                    float barb = t < 0.5f ? 0.28f : 0.18f;
                    for (int s = -1; s <= 1; s += 2)
                    {
                        float a2 = ang + s * Mathf.PI / 3f;
                        d = Mathf.Min(d, ParticleKit.Seg(x, y, u.x * t, u.y * t, u.x * t + Mathf.Cos(a2) * barb, u.y * t + Mathf.Sin(a2) * barb));
                    }
                }
            }
            // Antialiased edge: full alpha within about 0.03 of a line, falling to 0 at 0.075,
            // e.g. d=0.05 gives alpha 0.55.
            float a = Mathf.Clamp01((0.075f - d) * 22f);
            if (x * x + y * y < 0.02f) a = 1f; // bright core
            return new Color(1, 1, 1, a);
        });
    }

    // Per-biome extras: crows by day in meadows and forest, cold mist over swamp water, drifting motes in the mistlands.
    private static void BiomeFx(Heightmap.Biome b, bool night, Vector3 c)
    {
        // On a biome change the old biome's emitters are retired before new ones spawn, so effects
        // never overlap.
        if (b != _extrasBiome) { ParticleKit.Retire(_biomeExtras); _extrasBiome = b; }
        switch (b)
        {
            // Crows circle 20-30m up, by day only.
            case Heightmap.Biome.Meadows:
            case Heightmap.Biome.BlackForest:
                // Crows spawn 35-60m out across a 90m keep radius so the flock circles at a
                // distance instead of overhead.
                ParticleKit.Keep(_biomeExtras, night ? 0 : ParticleKit.Scale(2, _w), c, 90f, (Vector3 o, out Vector3 at) => ParticleKit.Land(o, 35f, 60f, b, out at), MakeCrows, 2);
                break;
            case Heightmap.Biome.Swamp:
                ParticleKit.Keep(_biomeExtras, ParticleKit.Scale(5, _w), c, 35f, SpringParticles.SpotWater, p => SwampSummer.MakeMist(p, new Color(0.78f, 0.86f, 0.95f, 0.18f), new Color(0.88f, 0.93f, 1f, 0.26f)), 2);
                break;
            case Heightmap.Biome.Mistlands:
                ParticleKit.Keep(_biomeExtras, ParticleKit.Scale(5, _w), c, 35f, (Vector3 o, out Vector3 at) => ParticleKit.Land(o, 4f, 25f, Heightmap.Biome.Mistlands, out at), p => MistSummer.MakeSpores(p, new Color(0.6f, 0.85f, 1f), new Color(0.88f, 0.96f, 1f)), 2);
                break;
            default:
                // A null factory with count 0 only trims what is left; nothing gets spawned.
                ParticleKit.Keep(_biomeExtras, 0, c, 30f, NearSpot, null, 2);
                break;
        }
    }

    // A flock of 3-5 crows circling in a flat orbit, drifting slowly up or down.
    private static GameObject MakeCrows(Vector3 at)
    {
        if (_birdMat == null) _birdMat = ParticleKit.Mat("valheimseasons_crow", BirdTex());
        var mat = _birdMat; if (mat == null) return null;
        // The 20-30m height is fixed at spawn; after that only the small vertical velocity changes
        // it.
        var ps = ParticleKit.NewSystem("ValheimSeasons_Crows", at + Vector3.up * Random.Range(20f, 30f), out var go, 8f);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(25f, 40f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 0.8f);
        main.startColor = new Color(0.06f, 0.06f, 0.07f, 1f);
        // Matches the 3-5 burst so a flock never grows past one burst.
        main.maxParticles = 5;
        var em = ps.emission;
        em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, 3, 5, 1, 0.1f) });
        var shp = ps.shape;
        shp.shapeType = ParticleSystemShapeType.Circle;
        shp.radius = Random.Range(7f, 11f); // big flat orbit
        shp.radiusThickness = 0f;
        shp.rotation = new Vector3(90f, 0f, 0f);   // circle plane = XZ, normal up
        var vel = ps.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.orbitalY = new ParticleSystem.MinMaxCurve(0.45f, 0.7f);
        vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
        vel.y = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);    // slow climb or slow descent
        vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        ParticleKit.Wander(ps, 0.3f, 0.15f, 0.2f);
        ParticleKit.Fade(ps, 0.1f, 0.9f);
        ParticleKit.Flap(ps, 2, 90); // two-frame wing beat
        return ParticleKit.Finish(go, ps, mat);
    }

    // Two frames, wings up and down: a bent wing line on each side and a small body at the middle.
    private static Texture2D BirdTex()
    {
        return ParticleKit.Draw("valheimseasons_crow", 32, 2, (f, x, y) =>
        {
            // Frame 0 raises the wing at the elbow and frame 1 drops it; mirroring on |x| draws
            // both wings from one formula.
            float up = f == 0 ? 0.35f : -0.2f, ax = Mathf.Abs(x); // mirror X around midline
            float d = Mathf.Min(ParticleKit.Seg(ax, y, 0f, 0f, 0.45f, up), ParticleKit.Seg(ax, y, 0.45f, up, 0.9f, up * 0.4f - 0.05f));
            float body = ParticleKit.Ell(x, y, 0f, -0.02f, 0.14f, 0.1f, 0f); // head/body fill near the midline
            // Body pixels are fully opaque wherever the ellipse test is below 1; elsewhere the
            // wing stroke supplies the alpha.
            float a = Mathf.Max(Mathf.Clamp01((0.08f - d) * 28f), body < 1f ? 1f : 0f);
            return new Color(1, 1, 1, a);
        });
    }

    internal static void Reset()
    {
        ParticleKit.Destroy(_sparkle); ParticleKit.Destroy(_treeSnow); ParticleKit.Destroy(_biomeExtras);
        _extrasBiome = 0;
        // Players are keys here, so the cache is dropped along with the world.
        _breathCache.Clear();
    }

    // Consumed by the Player_UpdateBreathParticles_Patch class. Per-player verdict, rechecked once a second.
    private static readonly Dictionary<Player, BreathCheck> _breathCache = new();
    private struct BreathCheck { public float Next; public bool Ok; }

    internal static bool ExtraBreath(Player pl)
    {
        // Checks server season state directly, not the blended presence, so breath changes only in
        // full winter.
        if (pl == null || !Plugin.WinterBreath.Value || !SeasonClient.Active || SeasonClient.Current != Season.Winter || !SeasonVisuals.InWorld || pl.m_breathParticles == null) return false;
        // Cached verdict avoids rechecking the biome every frame.
        if (_breathCache.TryGetValue(pl, out var c) && Time.time < c.Next) return c.Ok;
        // Drop cached entries for players since gone (dead, logged out).
        if (_breathCache.Count > 64) _breathCache.Clear();
        bool ok = !pl.IsDead() && !Mech.InInterior(pl) && (ParticleKit.BiomeAt(pl.transform.position) & Seasonal) != 0;
        _breathCache[pl] = new BreathCheck { Next = Time.time + 1f, Ok = ok };
        return ok;
    }
}

[HarmonyPatch]
internal static class Player_UpdateBreathParticles_Patch
{
    // Private field on Player; FieldRef beats AccessTools.Field per frame.
    private static AccessTools.FieldRef<Player, float> TimerRef()
    {
        try { return AccessTools.FieldRefAccess<Player, float>("m_breathParticleTimer"); }
        catch { return null; }
    }

    private static readonly AccessTools.FieldRef<Player, float> Timer = TimerRef();

    private static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(Player), "UpdateBreathParticles");
    /// <summary>
    /// If the private timer field or the method is missing, the patch is skipped rather than
    /// applied partly.
    /// </summary>
    private static bool Prepare() => TargetMethod() != null && Timer != null;

    private static bool Prefix(Player __instance, float __0)
    {
        // Outside winter the original method runs untouched.
        if (!WinterEffects.ExtraBreath(__instance)) return true;
        // Base cadence: low-stamina breath time near empty, high-stamina at full; winter puffs are bigger.
        float max = Mathf.Max(1f, __instance.GetMaxStamina());
        // Stamina ratio 0..1 selects the interval, e.g. half stamina lands midway between the low
        // and high times; max is floored at 1 so division by zero can't happen.
        float interval = Mathf.Lerp(__instance.m_lowStaminaBreathTime, __instance.m_highStaminaBreathTime, __instance.GetStamina() / max);
        ref float timer = ref Timer(__instance);
        timer += __0;
        if (timer <= interval) return false;
        timer = 0f;
        // Emits 4 or 5 particles, because the int Range upper bound is exclusive.
        __instance.m_breathParticles.Emit(Random.Range(4, 6));
        __instance.m_breathParticles.Play();
        // The original never runs while this prefix applies, so the timer is only advanced here.
        return false;
    }
}
