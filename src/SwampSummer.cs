using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimSeasons;

/// <summary>
/// Verão no Pântano: libélulas de dia sobre a água rasa, mosquitos de dia e (menos) de noite,
/// e névoa baixa no amanhecer e no entardecer.
/// </summary>
internal static class SwampSummer
{
    /// <summary>
    /// Each list is kept at its own count by Keep and emptied by Reset.
    /// </summary>
    private static readonly List<GameObject> _dragon = new();
    private static readonly List<GameObject> _mosq = new();
    private static readonly List<GameObject> _mist = new();
    /// <summary>
    /// This start value offsets the first update from other 1 s timers starting at zero.
    /// </summary>
    private static float _timer = 0.17f;
    private static Material _dragonMat;
    private static Material _mistMat;
    private static float _onTime;
    private static bool _logged;
    /// <summary>
    /// Written only inside Here, so it can also be refreshed by SpringParticles' own call.
    /// </summary>
    private static float _w;

    // O jogador está no Pântano com o verão presente; guarda em _w a presença da estação.
    internal static bool Here(Player p)
    {
        if (p == null || !Plugin.SwampSummerOn.Value) return false;
        // The assignment runs before the other checks, so _w is refreshed even when the player is
        // not in the swamp.
        return (_w = SeasonPhase.Presence(Season.Summer)) > 0f && SeasonVisuals.InWorld && !Mech.InInterior(p)
               && p.GetCurrentBiome() == Heightmap.Biome.Swamp;
    }

    internal static void Tick(float dt)
    {
        // Headless mode skips the counters too, so the no-water log never fires there.
        if (Plugin.Headless) return; // sem partículas de verdade em modo servidor
        _timer += dt;
        if (_timer < 1f) return;
        _timer = 0f;
        var p = Player.m_localPlayer;
        bool on = Here(p);
        bool night = on && SeasonPhase.IsNight();
        float t = SeasonPhase.DayFraction();
        // Mist windows are about 0.2 to 0.38 and 0.62 to 0.8 of the day, two bands around dawn and
        // dusk.
        bool brume = t > 0.2f && t < 0.38f || t > 0.62f && t < 0.8f;
        var pos = p != null ? p.transform.position : Vector3.zero;
        // A quantidade acompanha a presença do verão.
        float f = _w;
        // Dragonflies fly only by day; gnats stay at night at half the count, 3 instead of 6.
        ParticleKit.Keep(_dragon, on && !night ? ParticleKit.Scale(8, f) : 0, pos, 30f,
                         SpringParticles.SpotWater, MakeDragonflies, 2);
        ParticleKit.Keep(_mosq, on ? ParticleKit.Scale(night ? 3 : 6, f) : 0, pos, 30f,
                         SpringParticles.SpotWater, MakeMosquitos, 2);
        ParticleKit.Keep(_mist, on && brume ? ParticleKit.Scale(6, f) : 0, pos, 35f, SpotLow, MakeMist, 2);
        // Leaving the swamp zeroes the on timer, so the 8 s count restarts on return.
        if (!on) { _onTime = 0f; return; }
        // Counts in 1 s steps; after 8 ticks in the swamp it logs once per session if neither
        // dragonflies nor gnats found a spot (dragonflies stay away at night). _logged is never cleared.
        if (!_logged && (_onTime += 1f) >= 8f) { _logged = true;
            if (_dragon.Count == 0 && _mosq.Count == 0) Plugin.Log.LogInfo("Verão no Pântano: sem água rasa perto do jogador pra libélulas/mosquitos.");
        }
    }

    // Um ponto do Pântano até 28m do jogador, na altura do chão ou da água, o que for mais alto.
    private static bool SpotLow(Vector3 c, out Vector3 pos)
    {
        float water = ParticleKit.WaterLevel;
        // Up to 8 tries; returning false lets Keep skip this spawn.
        for (int i = 0; i < 8; i++)
        {
            var xy = Random.insideUnitCircle * 28f;
            var q = c + new Vector3(xy.x, 0f, xy.y);
            float h;
            // Points whose ground height throws are skipped and cost one try.
            try { h = ZoneSystem.instance.GetGroundHeight(q); } catch { continue; }
            if (ParticleKit.BiomeAt(q) == Heightmap.Biome.Swamp)
            { pos = new Vector3(q.x, Mathf.Max(h, water), q.z); return true; }
        }
        // The output must be assigned on failure too.
        pos = default; return false;
    }

    // Libélulas: quadriláteros com a textura de libélula, voo rápido e batida de asa acelerada.
    internal static GameObject MakeDragonflies(Vector3 at)
    {
        if (_dragonMat == null) _dragonMat = ParticleKit.Mat("valheimseasons_dragonfly", DragonflyTex(), false);
        var mat = _dragonMat;
        if (mat == null) return null;
        var ps = ParticleKit.NewSystem("ValheimSeasons_Dragonflies", at, out var go, 5f);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.2f);
        main.startColor = ParticleKit.Pick(new Color(0.55f, 0.1f, 0.07f), new Color(0.2f, 0.45f, 0.12f),
                                           new Color(0.65f, 0.52f, 0.1f)); // vermelha, verde, dourada
        main.maxParticles = 4;
        var emit = ps.emission;
        emit.rateOverTime = 0.8f;
        ParticleKit.Box(ps, new Vector3(8f, 0.6f, 8f), 0.8f);
        ParticleKit.Wander(ps, 2.2f, 0.9f, 1.3f, true);
        ParticleKit.Fade(ps, 0.08f, 0.92f, 1f);
        // Two frames drawn by DragonflyTex, so the 2 here must match that.
        ParticleKit.Flap(ps, 2, 160); // batida de asa rápida
        return ParticleKit.Finish(go, ps, mat);
    }

    // Mosquitos: pontinhos escuros num enxame pequeno, um pouco acima da água.
    internal static GameObject MakeMosquitos(Vector3 at)
    {
        var mat = ParticleKit.DotAlpha();
        if (mat == null) return null;
        var ps = ParticleKit.NewSystem("ValheimSeasons_Gnats",
                                       at + Vector3.up * Random.Range(1f, 1.6f), out var go, 3f);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.25f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.08f);
        main.startColor = new Color(0.05f, 0.05f, 0.04f, 1f);
        // At 20 per second and up to 3.5 s of life, about 70 could be alive, so 60 caps the swarm.
        main.maxParticles = 60;
        var emit = ps.emission;
        emit.rateOverTime = 20f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.8f;
        ParticleKit.Wander(ps, 1.2f, 3f, 2f, true);
        ParticleKit.Fade(ps, 0.15f, 0.85f, 1f);
        return ParticleKit.Finish(go, ps, mat);
    }

    // Névoa baixa do Pântano, em tons verde-acinzentados.
    internal static GameObject MakeMist(Vector3 at)
        => MakeMist(at, new Color(0.78f, 0.84f, 0.74f, 0.16f), new Color(0.85f, 0.88f, 0.8f, 0.22f));

    // `lo`/`hi` dão a faixa de cor da nuvem, para reusar a mesma névoa com outras cores.
    internal static GameObject MakeMist(Vector3 at, Color lo, Color hi)
    {
        if (_mistMat == null) _mistMat = ParticleKit.Mat("valheimseasons_mist", MistTex(), false);
        var mat = _mistMat;
        if (mat == null) return null;
        // Every mist shares one material and one name, whatever the colours passed in.
        var ps = ParticleKit.NewSystem("ValheimSeasons_SwampMist", at, out var go, 8f);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(12f, 18f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.15f);
        main.startSize = new ParticleSystem.MinMaxCurve(4f, 7f);
        main.startColor = new ParticleSystem.MinMaxGradient(lo, hi);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.maxParticles = 10;
        var emit = ps.emission;
        emit.rateOverTime = 0.6f;
        ParticleKit.Box(ps, new Vector3(18f, 0.2f, 18f), 0.5f);
        ParticleKit.Fade(ps, 0.25f, 0.75f, 1f);
        // Finish's return is ignored here; go is still used directly below for the renderer cap.
        ParticleKit.Finish(go, ps, mat);
        go.GetComponent<ParticleSystemRenderer>().maxParticleSize = 3f; // limita o tamanho das nuvens na tela
        return go;
    }

    // Névoa: mancha difusa com ruído.
    private static Texture2D MistTex()
        => ParticleKit.Draw("valheimseasons_mist", 64, 1,
            (_, x, y) =>
            {
                float r = Mathf.Sqrt(x * x + y * y);
                float n = Mathf.PerlinNoise(x * 2.9f + 3f, y * 2.9f + 3f);
                // Noise makes the edge uneven: the fade radius ranges from about 0.83 to 1.18.
                float a = Mathf.Clamp01(1f - r * (0.85f + 0.35f * n));
                // Squaring alpha softens the centre falloff.
                return new Color(1f, 1f, 1f, a * a);
            });

    private static Texture2D DragonflyTex()

        // Libélula vista de cima: corpo comprido e quatro asas largas.
        => ParticleKit.Draw("valheimseasons_dragonfly", 64, 2,
            (f, dx, dy) =>
            {
                float a = Mathf.Abs(dx);
                // The two frames tilt the wings opposite ways to give a flap.
                float twist = f == 0 ? 0.22f : -0.12f;
                var rgba = new Color(0f, 0f, 0f, 0f);
                float wing = Mathf.Min(ParticleKit.Ell(a, dy, 0.45f, 0.36f, 0.44f, 0.085f, twist),
                                       ParticleKit.Ell(a, dy, 0.42f, 0.18f, 0.42f, 0.09f, twist - 0.25f));
                if (wing < 1f)
                    rgba = new Color(0.92f, 0.95f, 1f, wing > 0.7f ? 0.65f
                                                      : 0.38f * Mathf.Min(1f, (1f - wing) * 6f));
                float body = ParticleKit.Ell(dx, dy, 0f, -0.32f, 0.045f, 0.55f, 0f);
                float head = ParticleKit.Ell(dx, dy, 0f, 0.27f, 0.08f, 0.13f, 0f);
                if (body < 1f || head < 1f)
                {
                    // Stripes cover 22% of each 1/9 band along the body; the head stays plain.
                    float v = body < 1f && Mathf.Repeat((dy + 0.87f) * 9f, 1f) < 0.22f ? 0.25f : 1f;
                    rgba = new Color(v, v, v, 1f);
                }
                float eye = Mathf.Min(ParticleKit.Ell(dx, dy, -0.06f, 0.48f, 0.065f, 0.06f, 0f),
                                      ParticleKit.Ell(dx, dy, 0.06f, 0.48f, 0.065f, 0.06f, 0f));
                if (eye < 1f) rgba = new Color(0.1f, 0.1f, 0.12f, 1f); // olhos escuros
                return rgba;
            });

    // Destrói todas as partículas criadas.
    internal static void Reset()
    {
        ParticleKit.Destroy(_dragon);
        ParticleKit.Destroy(_mosq);
        ParticleKit.Destroy(_mist);
        // _logged is not reset, so the no-water message appears at most once.
        _onTime = 0f;
    }
}
