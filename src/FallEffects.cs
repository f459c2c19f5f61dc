/*
 * Runs fall ambience on a one-second throttle: Tick asks On whether effects apply and stores the
 * fall presence in _w. Each effect list then goes to ParticleKit.Keep with a target count, which
 * is zero whenever its condition fails, plus a spot finder and a maker. Bugs shares one list among
 * all creature kinds and retires it on a biome change. Flock counts down ticks and spawns a bird
 * flock directly. Reset destroys every list and restores the bug biome and flock countdown, but
 * keeps the cached materials.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSeasons
{
    // Autumn ambience: falling leaves in wooded biomes, leaf gusts by day, morning mist,
    // small creatures by biome and an occasional flock of birds. Strength follows how far
    // the fall season has set in.
    internal static class FallEffects
    {
        /// <summary>
        /// On tests the current biome against this mask with a bitwise AND, so a biome outside it
        /// switches every effect off.
        /// </summary>
        private const Heightmap.Biome Seasonal = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp
            | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;
        /// <summary>
        /// Seasonal without Swamp; it both gates falling leaves and is passed to TreeSpot for
        /// placing them.
        /// </summary>
        private const Heightmap.Biome Trees = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest
            | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

        private static readonly List<GameObject> _leaves = new List<GameObject>();
        private static readonly List<GameObject> _gusts = new List<GameObject>();
        private static readonly List<GameObject> _mist = new List<GameObject>();
        /// <summary>
        /// One list serves mosquitoes, hoppers, spores and moths alike, which is why Bugs retires
        /// it when the biome changes.
        /// </summary>
        private static readonly List<GameObject> _bugs = new List<GameObject>();
        /// <summary>
        /// Filled lazily; since the null check runs on every use, a failed creation is attempted
        /// again next time.
        /// </summary>
        private static Material _leafMat, _birdMat;
        /// <summary>
        /// _timer starts at 0.67, so the first tick fires after about 0.33 s of frame time.
        /// _nextFlock counts flock-eligible ticks before the first flock.
        /// </summary>
        private static float _timer = 0.67f, _nextFlock = 30f;
        private static Heightmap.Biome _bugBiome;

        private static readonly Color[] LeafColors = { new Color(0.95f, 0.45f, 0.08f), new Color(0.85f, 0.18f, 0.08f),
            new Color(1.0f, 0.75f, 0.15f), new Color(0.6f, 0.32f, 0.12f) };

        /// <summary>
        /// Set by On at the start of each tick, so every Scale call in that tick uses the current
        /// fall presence.
        /// </summary>
        private static float _w;

        /// <summary>
        /// b is filled even when the result is false, and is None without a player.
        /// </summary>
        private static bool On(Player p, out Heightmap.Biome b)
        {
            b = p != null ? p.GetCurrentBiome() : Heightmap.Biome.None;
            _w = SeasonPhase.Presence(Season.Fall);
            return p != null && Plugin.FallAmbience.Value && _w > 0f && SeasonVisuals.InWorld
                && !Mech.InInterior(p) && (b & Seasonal) != 0;
        }

        /// <summary>
        /// Resets the timer to zero rather than subtracting, so excess time is dropped: an
        /// accumulated 1.3 s becomes 0, not 0.3.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (Plugin.Headless) return;
            _timer += dt;
            if (_timer < 1f) return;
            _timer = 0f;
            Player player = Player.m_localPlayer;
            Heightmap.Biome biome;
            bool on = On(player, out biome);
            // Night counts only when effects are on.
            bool night = on && SeasonPhase.IsNight();
            float day = SeasonPhase.DayFraction();
            // Without a player the position is zero, but on is false then, so every target count
            // is zero.
            Vector3 c = player != null ? player.transform.position : Vector3.zero;

            // Leaves fall where trees grow; gusts blow by day; mist hangs in the morning.
            ParticleKit.Keep(_leaves, on && (biome & Trees) != 0
                ? ParticleKit.Scale(Mathf.Clamp(Plugin.FallLeaves.Value, 0, 15), _w) : 0, c, 35f, TreeSpot, MakeLeaves, 2);
            // Gusts need only Seasonal ground, not trees, and stop at night.
            ParticleKit.Keep(_gusts, on && !night ? ParticleKit.Scale(2, _w) : 0, c, 35f, NearSpot, MakeLeafGust, 2);
            // Mist appears only while the day fraction lies strictly between 0.2 and 0.36.
            ParticleKit.Keep(_mist, on && day > 0.2f && day < 0.36f ? ParticleKit.Scale(6, _w) : 0, c, 35f, MistSpot, SwampSummer.MakeMist, 2);
            // Passing None when off makes Bugs retire any creatures still alive.
            Bugs(on ? biome : Heightmap.Biome.None, night, day, c);
            // Flocks need daylight and a fall presence of at least 0.4.
            Flock(on && !night && _w >= 0.4f, c);
        }

        private static bool TreeSpot(Vector3 c, out Vector3 pos)
            => ParticleKit.TreeSpot(c, Trees, false, out pos, 0f);

        /// <summary>
        /// Both land finders limit spots to Seasonal biomes and differ only in their two numeric
        /// bounds.
        /// </summary>
        private static bool NearSpot(Vector3 c, out Vector3 pos)
            => ParticleKit.Land(c, 5f, 25f, Seasonal, out pos, 8);

        private static bool MistSpot(Vector3 c, out Vector3 pos)
            => ParticleKit.Land(c, 0f, 28f, Seasonal, out pos, 8);

        private static GameObject MakeLeaves(Vector3 at)
        {
            // A null return leaves nothing to keep when the material cannot be built.
            Material mat = LeafMat();
            if (mat == null) return null;
            ParticleSystem ps = ParticleKit.NewSystem("ValheimSeasons_FallingLeaves", at, out GameObject host, 6f);
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(8f, 12f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = ParticleKit.Pick(LeafColors);
            // At 1.6 per second with up to 12 s lifetime, about 19 leaves are alive at once, under
            // the cap of 24.
            m.maxParticles = 24;
            var e = ps.emission;
            e.rateOverTime = 1.6f;
            ParticleKit.Box(ps, new Vector3(10f, 3f, 10f), 7f);
            // The wind is read once here and fixed into the velocity curves, so it stays at this
            // emitter's creation value.
            Vector3 w = ParticleKit.Wind() * 0.15f;
            var v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.World;
            v.x = new ParticleSystem.MinMaxCurve(w.x - 0.2f, w.x + 0.2f);
            // Falling 0.55 to 0.9 per second over 8 to 12 s gives a drop of roughly 4.4 to 10.8
            // units.
            v.y = new ParticleSystem.MinMaxCurve(-0.9f, -0.55f);
            v.z = new ParticleSystem.MinMaxCurve(w.z - 0.2f, w.z + 0.2f);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
            ParticleKit.Wander(ps, 0.9f, 0.5f, 0.4f, false);
            ParticleKit.Fade(ps, 0.08f, 0.85f, 1f);
            // Two frames, matching the two frames LeafTex draws.
            ParticleKit.Flap(ps, 2, 18);
            return ParticleKit.Finish(host, ps, mat);
        }

        // A single burst of leaves carried off by the wind.
        private static GameObject MakeLeafGust(Vector3 at)
        {
            Material mat = LeafMat();
            if (mat == null) return null;
            ParticleSystem ps = ParticleKit.NewSystem("ValheimSeasons_LeafGust", at, out GameObject host,
                Random.Range(8f, 14f));
            var m = ps.main;
            m.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = ParticleKit.Pick(LeafColors);
            m.maxParticles = 30;
            var e = ps.emission;
            e.rateOverTime = 0f;
            // No steady emission; a single burst of 12 to 20 leaves fires at a random time within
            // 0 to 4 s, within the cap of 30.
            e.SetBursts(new[] { new ParticleSystem.Burst(Random.Range(0f, 4f), 12, 20, 1, 0.1f) });
            ParticleKit.Box(ps, new Vector3(5f, 0.2f, 5f), 0.2f);
            Vector3 w = ParticleKit.Wind();
            var v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.World;
            // Gust leaves take 0.7 to 1.1 times the full wind and rise 0.2 to 0.9 per second.
            v.x = new ParticleSystem.MinMaxCurve(w.x * 0.7f, w.x * 1.1f);
            v.y = new ParticleSystem.MinMaxCurve(0.2f, 0.9f);
            v.z = new ParticleSystem.MinMaxCurve(w.z * 0.7f, w.z * 1.1f);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);
            ParticleKit.Wander(ps, 0.9f, 0.6f, 0.8f, false);
            ParticleKit.Fade(ps, 0.1f, 0.8f, 1f);
            ParticleKit.Flap(ps, 2, 10);
            return ParticleKit.Finish(host, ps, mat);
        }

        // Small creatures by biome: mosquitoes in the swamp, hoppers in the plains by day, warm
        // spores in the mistlands and moths in meadows and forests at dusk.
        private static void Bugs(Heightmap.Biome b, bool night, float f, Vector3 c)
        {
            // Retiring on change keeps, for example, swamp mosquitoes from lingering once the
            // player is in the plains.
            if (b != _bugBiome) { ParticleKit.Retire(_bugs); _bugBiome = b; }
            switch (b)
            {
                case Heightmap.Biome.Swamp:
                    ParticleKit.Keep(_bugs, ParticleKit.Scale(3, _w), c, 30f, SpringParticles.SpotWater, SwampSummer.MakeMosquitos, 2); break;
                case Heightmap.Biome.Plains:
                    // Hoppers drop to zero at night.
                    ParticleKit.Keep(_bugs, night ? 0 : ParticleKit.Scale(3, _w), c, 25f,
                        (Vector3 o, out Vector3 at) => ParticleKit.Land(o, 2f, 12f, Heightmap.Biome.Plains, out at, 8), PlainsSummer.MakeHoppers, 2); break;
                case Heightmap.Biome.Mistlands:
                    ParticleKit.Keep(_bugs, ParticleKit.Scale(5, _w), c, 35f,
                        (Vector3 o, out Vector3 at) => ParticleKit.Land(o, 4f, 25f, Heightmap.Biome.Mistlands, out at, 8),
                        delegate (Vector3 at) { return MistSummer.MakeSpores(at, new Color(1f, 0.62f, 0.2f), new Color(1f, 0.82f, 0.35f)); }, 2); break;
                case Heightmap.Biome.Meadows:
                case Heightmap.Biome.BlackForest:
                    // Moths only between day fractions 0.62 and 0.8. The lambda captures b, so
                    // spots lie in whichever of the two biomes is current.
                    ParticleKit.Keep(_bugs, f > 0.62f && f < 0.8f ? ParticleKit.Scale(3, _w) : 0, c, 35f,
                        (Vector3 o, out Vector3 at) => ParticleKit.Land(o, 5f, 25f, b, out at, 8), SpringParticles.MakeMoths, 2); break;
                default:
                    // A zero count with a null maker, for biomes without creatures.
                    ParticleKit.Keep(_bugs, 0, c, 30f, NearSpot, null, 2); break;
            }
        }

        private static Material LeafMat()
            => _leafMat != null ? _leafMat : (_leafMat = ParticleKit.Mat("valheimseasons_leaf", LeafTex(), false));

        private static Texture2D LeafTex()
        {
            return ParticleKit.Draw("valheimseasons_leaf", 32, 2, delegate (int fr, float x, float y)
            {
                // Leaf: a rounded body narrowing towards the top, darker midrib and veins and a
                // stem below; the second frame is squeezed so the leaf appears to turn.
                float w = fr == 0 ? 1f : 0.35f;
                float ax = x / w;
                float body = ParticleKit.Ell(ax, y, 0f, 0.05f, 0.42f, 0.78f, 0f);
                // Half-width 0.42 below y = 0.35, tapering linearly to zero at y = 0.85; at y =
                // 0.6 it is 0.21.
                float half = Mathf.Abs(ax) - 0.42f * (1f - Mathf.Clamp01((y - 0.35f) / 0.5f));
                float stem = ParticleKit.Seg(x, y, 0f, -0.72f, 0f, -0.95f);
                float a = 0f, shade = 1f;
                if (body < 1f)
                {
                    if (y < 0.35f || half < 0f)
                    {
                        // Soft edge: body 0.9 gives alpha 0.6, and body 0.833 or less is opaque.
                        a = Mathf.Min(1f, (1f - body) * 6f);
                        // The midrib is |x| < 0.03, and the veins follow |ax| = (y + 0.5) * 0.35;
                        // both are darkened to 0.7.
                        shade = Mathf.Abs(x) < 0.03f || Mathf.Abs(Mathf.Abs(ax) - (y + 0.5f) * 0.35f) < 0.025f ? 0.7f : 1f;
                    }
                }
                // The stem overrides the body and is drawn opaque and darker.
                if (stem < 0.035f) { a = 1f; shade = 0.55f; }
                // Vertical gradient from 0.85 at y = -1 to 1.0 at y = 1.
                shade *= 0.85f + 0.15f * (y + 1f) * 0.5f;
                return new Color(shade, shade, shade, a);
            });
        }

        // Counts down once per tick and now and then sends a flock over.
        private static void Flock(bool on, Vector3 c)
        {
            if (!on) return;
            // Decrements once per tick only while allowed, so the countdown pauses at night or
            // when fall is weak.
            if ((_nextFlock -= 1f) > 0f) return;
            // Rearmed even when birds are disabled, so enabling them later does not spawn a flock
            // at once.
            _nextFlock = Random.Range(60f, 150f);
            if (Plugin.FallBirds.Value) MakeFlock(c);
        }

        // One flock of dark birds, seven to twelve in a loose wedge, crossing high above the
        // player in a straight line until it is removed.
        private static void MakeFlock(Vector3 c)
        {
            Material mat = _birdMat != null ? _birdMat : (_birdMat = ParticleKit.Mat("valheimseasons_bird", BirdTex(), false));
            if (mat == null) return;
            // Heading is Vector3.back turned by up to 35 degrees either way.
            Vector3 dir = Quaternion.Euler(0f, Random.Range(-35f, 35f), 0f) * Vector3.back;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Starts 160 units behind the player along the heading, up to 50 to either side, 40 to
            // 55 up.
            Vector3 origin = c - dir * 160f + side * Random.Range(-50f, 50f) + Vector3.up * Random.Range(40f, 55f);
            ParticleSystem ps = ParticleKit.NewSystem("ValheimSeasons_Flock", origin, out GameObject host, 1f);
            var m = ps.main;
            m.loop = false;
            m.maxParticles = 16;
            var em = ps.emission;
            // Emission is off; the birds are placed individually with Emit below.
            em.enabled = false;
            ParticleKit.Flap(ps, 2, 60);
            ParticleKit.Finish(host, ps, mat);

            int n = Random.Range(7, 13);
            // About 35.6 s; at speed 9 a bird covers 320 units, from 160 before the player's point
            // to 160 past it.
            float life = 320f / 9f;
            for (int i = 0; i < n; i++)
            {
                // Wedge layout: i = 0 leads at row 0, i = 1 and 2 form row 1 on opposite sides, i
                // = 3 and 4 row 2, and so on. Each row sits 2.2 further back and 2 further out.
                int row = (i + 1) / 2;
                float hand = i == 0 ? 0f : (i % 2 == 0 ? 1f : -1f);
                Vector3 off = -dir * (row * 2.2f) + side * (hand * row * 2f) + Vector3.up * Random.Range(-0.3f, 0.3f);
                var p = new ParticleSystem.EmitParams
                {
                    position = origin + off,
                    velocity = dir * 9f,
                    startLifetime = life,
                    startSize = Random.Range(0.8f, 1.1f),
                    startColor = new Color(0.12f, 0.11f, 0.1f, 1f),
                    applyShapeToPosition = false
                };
                ps.Emit(p, 1);
            }
            // The host is removed one second after the last bird's lifetime ends.
            Object.Destroy(host, life + 1f);
        }

        // A bird silhouette: two bent wings and a small body, with the wings up in the first
        // frame and down in the second.
        private static Texture2D BirdTex()
        {
            return ParticleKit.Draw("valheimseasons_bird", 32, 2, delegate (int fr, float x, float y)
            {
                // Wing-tip height, raised in frame 0 and lowered in frame 1.
                float t = fr == 0 ? 0.35f : -0.2f;
                float ax = Mathf.Abs(x);
                // The distance to a two-segment wing, mirrored through |x| so both wings come from
                // one shape.
                float d = Mathf.Min(ParticleKit.Seg(ax, y, 0f, 0f, 0.45f, t),
                    ParticleKit.Seg(ax, y, 0.45f, t, 0.9f, t * 0.4f - 0.05f));
                float body = ParticleKit.Ell(x, y, 0f, -0.02f, 0.12f, 0.09f, 0f);
                // Wing alpha is full for distances up to about 0.037 and fades to zero at 0.07;
                // the body is solid.
                float a = Mathf.Max(Mathf.Clamp01((0.07f - d) * 30f), body < 1f ? 1f : 0f);
                return new Color(1f, 1f, 1f, a);
            });
        }

        /// <summary>
        /// Leaves _timer and the cached materials untouched.
        /// </summary>
        internal static void Reset()
        {
            ParticleKit.Destroy(_leaves);
            ParticleKit.Destroy(_gusts);
            ParticleKit.Destroy(_mist);
            ParticleKit.Destroy(_bugs);
            _bugBiome = Heightmap.Biome.None;
            _nextFlock = 30f;
        }
    }
}
