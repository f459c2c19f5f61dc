using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimSeasons;

/// <summary>
/// Primavera: vaga-lumes de noite e borboletas de dia. Verão: pólen de dia e vaga-lumes de noite
/// (verdes e em dobro no Pântano, azulados nas Névoas), ao redor do jogador.
/// </summary>
internal static class SpringParticles
{
    /// <summary>
    /// Active firefly or pollen emitters around the player; retired whenever the wanted style
    /// changes, so they are never mixed styles.
    /// </summary>
    private static readonly List<GameObject> _live = new();

    /// <summary>
    /// Butterfly emitters, kept apart from _live so a style change does not retire them.
    /// </summary>
    private static readonly List<GameObject> _bflies = new();
    /// <summary>
    /// Built once on first use and reused by butterflies and moths; built again only if it comes
    /// back null.
    /// </summary>
    private static Material _bmat;

    // Estilo das partículas do bioma atual.
    private static float _timer;
    /// <summary>
    /// Starts at None so the first tick that wants any style retires the empty list and switches.
    /// </summary>
    private static Style _style = Style.None;

    private enum Style { None, Fireflies, Pollen, FirefliesSwamp, FirefliesMist }

    // Chamar a cada frame no Updater; a cada ~1s ajusta ao bioma em que o jogador está.
    internal static void Tick(float dt)
    {
        // Headless builds never touch the lists, so Reset has nothing to destroy there.
        if (Plugin.Headless) { return; } // modo servidor: não cria partículas
        _timer += dt;
        // Throttles the work to about once per second; dt accumulates, so a long frame still
        // triggers only one update.
        if (_timer < 1f) return;
        _timer = 0f;
        var player = Player.m_localPlayer;
        // With no local player every count below drops to zero and existing emitters are wound
        // down.
        var want = player != null ? Wanted(player) : Style.None;
        // Retire runs before _style changes, so emitters built by Make with the old style get
        // cleared rather than kept under the new one.
        if (want != _style) { ParticleKit.Retire(_live); _style = want; }
        // The zero vector is used only when the player is missing, and then every wanted count is
        // zero.
        var pos = player != null ? player.transform.position : Vector3.zero;
        // No verão a quantidade acompanha a presença da estação.
        float f = SeasonClient.Current == Season.Summer ? SeasonPhase.Presence(Season.Summer) : 1f;
        // Summer pollen days use the summer butterfly count; in spring the count applies only
        // while SpringButterflies holds, otherwise zero.
        int bflies = _style == Style.Pollen
            ? Plugin.SummerButterflies.Value
            : SpringButterflies(player) ? Plugin.SpringButterflies.Value : 0;
        // Butterflies are capped at 15 before scaling by presence; for example 15 at presence 0.5
        // asks Scale for about half.
        ParticleKit.Keep(_bflies,
            ParticleKit.Scale(Mathf.Clamp(bflies, 0, 15), f), pos, 40f,
            ButterflySpot, at => Flutter(at, false), 2);
        // The config is clamped to 0..40 before the swamp doubling, so the swamp can ask for up to
        // 80 emitters.
        int count = Mathf.Clamp(Plugin.SpringParticlesCount.Value, 0, 40)
                    * (_style == Style.FirefliesSwamp ? 2 : 1); // Pântano: em dobro
        // None forces zero emitters; the swamp style places most of its emitters over shallow
        // water through SwampOrLand.
        ParticleKit.Keep(_live,
            _style == Style.None ? 0 : ParticleKit.Scale(count, f), pos, 45f,
            _style == Style.FirefliesSwamp ? SwampOrLand : Spot, at => Make(at, _style), 3);
    }

    // Qual estilo de partícula este bioma pede agora; None se for bioma off ou estação não-partícula.
    private static Style Wanted(Player p)
    {
        // Interiors, being out of the world or an inactive season all give None, which drops the
        // firefly count to zero.
        if (!SeasonClient.Active || !SeasonVisuals.InWorld || Mech.InInterior(p)) return Style.None;
        var biome = p.GetCurrentBiome();
        switch (SeasonClient.Current)
        {
            case Season.Spring:
                // Spring has no daytime style here; its daytime butterflies are counted apart, in
                // Tick.
                if (!Plugin.SpringParticlesOn.Value || (Mask() & biome) == 0) return Style.None;
                return SeasonPhase.IsNight() ? Style.Fireflies : Style.None;
            case Season.Summer:
                if (!Plugin.SummerParticlesOn.Value || (Mask() & biome) == 0) return Style.None;
                if (!SeasonPhase.IsNight())
                {
                    // De dia, pólen — exceto na planície quando o verão próprio dela está ligado
                    return biome == Heightmap.Biome.Plains && Plugin.PlainsSummerOn.Value ? Style.None : Style.Pollen;
                }
                // The swamp check also records summer presence for SwampSummer, because Here
                // writes _w as a side effect.
                if (SwampSummer.Here(p)) return Style.FirefliesSwamp;
                return MistSummer.Here(p) ? Style.FirefliesMist : Style.Fireflies;
            default:
                return Style.None;
        }
    }

    /// <summary>
    /// The mask follows the current season, so Spot and ButterflySpot change biomes when the season
    /// changes with no reset.
    /// </summary>
    private static Heightmap.Biome Mask() => ParticleKit.BiomeMask(
        SeasonClient.Current == Season.Summer ? Plugin.SummerParticlesBiomes.Value : Plugin.SpringParticlesBiomes.Value);

    // Um ponto de terra no raio do jogador, nos biomas configurados.
    private static bool Spot(Vector3 c, out Vector3 pos) => ParticleKit.Land(c, 6f, 35f, Mask(), out pos, 6);

    // Borboletas de primavera: só de dia, fora de interiores, nos biomas configurados para elas.
    private static bool SpringButterflies(Player p)
        => p != null && SeasonClient.Active && SeasonClient.Current == Season.Spring
           && SeasonVisuals.InWorld && !Mech.InInterior(p) && !SeasonPhase.IsNight()
           && (p.GetCurrentBiome() & ParticleKit.BiomeMask(Plugin.SpringButterflyBiomes.Value)) != 0;

    // Local da borboleta:
    // - primavera: biomas configurados para as borboletas de primavera.
    // - verão: biomas das partículas de verão, menos Planície, Pântano e Névoas quando o
    //   verão próprio de cada um está ligado.
    private static bool ButterflySpot(Vector3 c, out Vector3 pos)
    {
        // Spring uses the butterfly biome list, not the spring particle biomes.
        if (SeasonClient.Current == Season.Spring)
            return ParticleKit.Land(c, 6f, 35f, ParticleKit.BiomeMask(Plugin.SpringButterflyBiomes.Value), out pos, 6);
        // Verão: tira os biomas que têm verão próprio ligado.
        var mask = Mask();
        // Each removal applies only while that biome's own summer is on; if all three are on and
        // the mask held only those, Land gets an empty mask.
        if (Plugin.PlainsSummerOn.Value) mask &= ~Heightmap.Biome.Plains;
        if (Plugin.SwampSummerOn.Value) mask &= ~Heightmap.Biome.Swamp;
        if (Plugin.MistlandsSummerOn.Value) mask &= ~Heightmap.Biome.Mistlands;
        return ParticleKit.Land(c, 6f, 35f, mask, out pos, 6);
    }

    // Pântano: na maioria das vezes tenta água rasa, senão um ponto de terra.
    private static bool SwampOrLand(Vector3 c, out Vector3 pos)
        => (Random.value < 0.7f && SpotWater(c, out pos)) || Spot(c, out pos);

    // Um ponto em água rasa do Pântano perto do jogador.
    internal static bool SpotWater(Vector3 c, out Vector3 pos)
        => ParticleKit.Shallow(c, Heightmap.Biome.Swamp, out pos);

    // Vaga-lumes: pontos de luz que flutuam e piscam, 4-7s de vida; pólen: grãos claros, 6-10s.
    // Primavera: vaga-lumes amarelo-esverdeados; verão: pólen ou vaga-lumes com cor do bioma.
    private static GameObject Make(Vector3 at, Style style)
    {
        var mat = ParticleKit.Glow();
        // A null return tells the caller no emitter was made; a missing glow material skips
        // creation entirely.
        if (mat == null || style == Style.None) return null;
        bool pollen = style == Style.Pollen;
        var ps = ParticleKit.NewSystem(pollen ? "ValheimSeasons_Pollen" : "ValheimSeasons_Fireflies",
                                       at, out var go, 5f);
        var main = ps.main;
        // Pólen vive mais e é menor que os vaga-lumes.
        main.startLifetime = pollen ? new ParticleSystem.MinMaxCurve(6f, 10f)
                                    : new ParticleSystem.MinMaxCurve(4f, 7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
        main.startSize = pollen ? new ParticleSystem.MinMaxCurve(0.04f, 0.08f)
                                : new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
        switch (style)
        {
            case Style.Pollen: // pólen branco-amarelado, sutil
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 1f, 0.95f, 0.8f), new Color(1f, 0.93f, 0.7f, 0.8f));
                break;
            case Style.FirefliesSwamp: // verde-néon — em dobro no Pântano
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.4f, 1f, 0.3f), new Color(0.7f, 1f, 0.4f));
                break;
            case Style.FirefliesMist: // azulados nas Névoas
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.3f, 0.6f, 1f), new Color(0.55f, 0.85f, 1f));
                break;
            default: // vaga-lumes amarelo-esverdeados de sempre
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.7f, 1f, 0.3f), new Color(1f, 0.95f, 0.45f));
                break;
        }
        // Caps live particles per emitter; at 5 per second and up to 7 s of life the cap of 40 can
        // be reached.
        main.maxParticles = 40;
        var emit = ps.emission;
        emit.rateOverTime = pollen ? 4f : 5f;
        // Pólen espalhado numa caixa de 16x16m; vaga-lumes em 12x12m.
        ParticleKit.Box(ps, pollen ? new Vector3(16f, 3.5f, 16f) : new Vector3(12f, 2.5f, 12f),
                        pollen ? 2f : 1.6f);
        // Drift is in world space, so pollen moves the same way whatever the emitter's rotation.
        if (pollen) // pólen deriva como se levado pelo vento
        {
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            vel.y = new ParticleSystem.MinMaxCurve(0.02f, 0.1f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.1f, 0.2f);
        }
        ParticleKit.Wander(ps, 0.5f, 0.35f, 0.25f, false);
        // Pólen: surge e some suave; vaga-lumes: piscam com dois picos de brilho.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        // The firefly curve dips to 0.25 at 35% of life and rises again at 55%, giving two flashes
        // before it fades out.
        col.color = pollen
            ? ParticleKit.Alpha(new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                                new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f))
            : ParticleKit.Alpha(new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                                new GradientAlphaKey(0.25f, 0.35f), new GradientAlphaKey(1f, 0.55f),
                                new GradientAlphaKey(0.3f, 0.75f), new GradientAlphaKey(0f, 1f));
        return ParticleKit.Finish(go, ps, mat);
    }

    // Mariposas de noite — mesma flutuação da borboleta, em tons pálidos.
    internal static GameObject MakeMoths(Vector3 at) => Flutter(at, true);

    // Borboletas e mariposas: quadriláteros com a textura de asas, batendo asa enquanto vagueiam.
    // Borboletas coloridas de dia; mariposas pálidas. Poucas, lentas e espalhadas.
    private static GameObject Flutter(Vector3 at, bool moth)
    {
        // The wing texture is drawn once and kept in the shared material, so later emitters reuse
        // it.
        if (_bmat == null) _bmat = ParticleKit.Mat("valheimseasons_butterfly", ButterflyTex(), false);
        var mat = _bmat;
        if (mat == null) return null;
        var ps = ParticleKit.NewSystem(moth ? "ValheimSeasons_Moths" : "ValheimSeasons_Butterflies",
                                       at, out var go, 6f);
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 15f); // vivem bem mais que os vaga-lumes
        main.startSpeed = moth ? new ParticleSystem.MinMaxCurve(0.1f, 0.35f)
                               : new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
        main.startSize = moth ? new ParticleSystem.MinMaxCurve(0.09f, 0.13f)
                              : new ParticleSystem.MinMaxCurve(0.11f, 0.17f);
        // Cor sorteada de uma pequena paleta, multiplicada pela textura.
        main.startColor = moth
            ? ParticleKit.Pick(new Color(0.92f, 0.9f, 0.84f), new Color(0.78f, 0.76f, 0.72f),
                               new Color(0.85f, 0.82f, 0.92f))
            : ParticleKit.Pick(new Color(1f, 0.55f, 0.12f), new Color(1f, 0.9f, 0.25f),
                               new Color(1f, 1f, 0.97f), new Color(0.3f, 0.55f, 1f), new Color(0.7f, 0.4f, 1f));
        // At 0.5 per second and 9 to 15 s of life, about 5 to 7 could be alive, so the cap of 6
        // trims the top.
        main.maxParticles = 6;
        var emit = ps.emission;
        emit.rateOverTime = 0.5f; // poucas, uma a cada dois segundos
        ParticleKit.Box(ps, new Vector3(14f, 1f, 14f), 0.9f);
        ParticleKit.Wander(ps, moth ? 0.7f : 1.1f, 0.5f, 0.6f, true);
        ParticleKit.Fade(ps, 0.1f, 0.9f, 1f); // surge e some aos poucos
        // Flap uses 4 frames because ButterflyTex draws one frame per Squeeze entry.
        ParticleKit.Flap(ps, 4, moth ? 30 : 45);
        return ParticleKit.Finish(go, ps, mat);
    }

    // Quatro quadros com as asas apertadas em larguras diferentes — o Flap alterna entre eles
    // para a borboleta bater asa.
    private static readonly float[] Squeeze = { 1f, 0.55f, 0.18f, 0.55f };

    /// <summary>
    /// Squeeze.Length sets the frame count; this and the 4 passed to Flap must change together.
    /// </summary>
    private static Texture2D ButterflyTex()
        => ParticleKit.Draw("valheimseasons_butterfly", 64, Squeeze.Length,
            (f, dx, dy) =>
            {
                // Dividing by the squeeze narrows the wing in each frame; at 0.18 a point 0.09
                // from centre reads as 0.5.
                float a = Mathf.Abs(dx) / Squeeze[f];
                float alpha = 0f, v = 0f;
                bool thorax = false;
                float upper = ParticleKit.Ell(a, dy, 0.44f, 0.26f, 0.47f, 0.31f, 0.45f);
                float lower = ParticleKit.Ell(a, dy, 0.3f, -0.26f, 0.3f, 0.27f, -0.55f);
                float wing = Mathf.Min(upper, lower);
                if (wing < 1f)
                {
                    alpha = Mathf.Min(1f, (1f - wing) * 7f); // borda suavizada
                    v = 1f;
                    if (Mathf.Abs(Mathf.Sin(Mathf.Atan2(dy - 0.02f, a - 0.04f) * (upper < lower ? 7f : 5f))) < 0.09f
                        && wing > 0.12f && wing < 0.62f) v = 0.5f; // nervura fininha
                    v *= 0.78f + 0.22f * Mathf.Min(1f, Mathf.Sqrt(a * a + dy * dy) / 0.5f); // clareia pra fora
                    // The outline overrides the vein and shading set above for the outer part of
                    // each wing.
                    if (wing > 0.62f)
                    {
                        v = 0.16f; // borda de contorno escura
                        if (wing > 0.74f && wing < 0.9f
                            && Mathf.Abs(Mathf.Sin(Mathf.Atan2(dy, a) * 11f)) > 0.8f) v = 0.95f; // manchas na borda
                    }
                    // The eye spot is drawn last among the wing details, so it covers vein and
                    // border.
                    if (upper < lower) // só a asa de cima tem o olho
                    {
                        float spot = ParticleKit.Ell(a, dy, 0.62f, 0.42f, 0.075f, 0.075f, 0f);
                        if (spot < 1f) v = spot > 0.35f ? 0.12f : 1f;
                    }
                }
                // The body is measured with signed dx so it stays unsqueezed in every frame while
                // the wings narrow.
                float body = Mathf.Min(ParticleKit.Ell(dx, dy, 0f, 0.06f, 0.06f, 0.20f, 0f),  // corpo escuro
                              Mathf.Min(ParticleKit.Ell(dx, dy, 0f, -0.30f, 0.045f, 0.30f, 0f), ParticleKit.Ell(dx, dy, 0f, 0.30f, 0.065f, 0.065f, 0f)));
                if (body < 1f) { alpha = Mathf.Max(alpha, Mathf.Min(1f, (1f - body) * 5f)); thorax = true; }
                for (int side = -1; side <= 1; side += 2) // antenas
                {
                    float stalk = ParticleKit.Seg(dx, dy, side * 0.03f, 0.34f, side * 0.24f, 0.78f);
                    float ball = Mathf.Sqrt(ParticleKit.Sq(dx - side * 0.24f) + ParticleKit.Sq(dy - 0.78f));
                    if (stalk < 0.022f || ball < 0.04f)
                    { alpha = Mathf.Max(alpha, stalk < 0.014f || ball < 0.03f ? 1f : 0.5f); thorax = true; }
                }
                // Body and antenna pixels are a fixed dark colour; wing pixels stay grey so
                // startColor can tint them.
                return thorax ? new Color(0.16f, 0.13f, 0.1f, alpha) : new Color(v, v, v, alpha);
            });

    // Destrói todas as partículas criadas e volta ao estado inicial.
    internal static void Reset()
    {
        ParticleKit.Destroy(_live);
        ParticleKit.Destroy(_bflies);
        // Only _style is reset; _timer and _bmat survive, so the material is reused after a reset.
        _style = Style.None;
    }
}
