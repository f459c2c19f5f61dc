using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimSeasons
{
    // Summer, open grasslands (Plains): dry-season dust boiling up in the wind,
    // straw tumbling across the ground, and grasshoppers jumping when startled.
    // All strictly daytime.
    internal static class PlainsSummer
    {
        /// <summary>
        /// Starts at 0.33 so the first one-second check comes after 0.67 s instead of a full
        /// second.
        /// </summary>
        private static float _timer = 0.33f;
        private static readonly List<GameObject> _gusts = new List<GameObject>();
        private static readonly List<GameObject> _devils = new List<GameObject>();
        private static readonly List<GameObject> _straw = new List<GameObject>();
        private static readonly List<GameObject> _hoppers = new List<GameObject>();
        // Dust devils are rare: once per minute we roll on a hash of the minute,
        // and a funnel lives for up to ~34s.
        private static uint _devilWindow = uint.MaxValue;

        private static float _w;
        private static bool Here(Player p)
        {
            if (p == null || !Plugin.PlainsSummerOn.Value) return false;
            // Stores the summer presence weight in _w as a side effect; Tick reads it later for
            // the particle counts and the devil threshold.
            if ((_w = SeasonPhase.Presence(Season.Summer)) <= 0f) return false;
            if (!SeasonVisuals.InWorld || Mech.InInterior(p)) return false;
            if (p.GetCurrentBiome() != Heightmap.Biome.Plains) return false;
            return !SeasonPhase.IsNight();
        }

        internal static void Tick(float dt)
        {
            if (Plugin.Headless) return;
            _timer += dt;
            // Spawn and despawn decisions are made at most about once per second, not every frame.
            if (_timer < 1f) return;
            _timer = 0f;
            var p = Player.m_localPlayer;
            bool here = Here(p);
            Vector3 c = p != null ? p.transform.position : Vector3.zero;
            // One roll per minute; once a devil has lived in this minute's
            // window, no new one spawns in the same window after it is gone.
            uint minute = (uint)(Time.time / 60f);
            // Destroyed devils, which remove themselves after their life ends, are pruned first,
            // so Count reflects only live ones.
            _devils.RemoveAll(x => x == null);
            // A devil is allowed only when summer weight is at least half and the multiplicative
            // hash of the minute has bit 16 clear. Roughly half of all minutes qualify.
            bool devilTime = here && _w >= 0.5f
                             && ((minute * 2654435761u >> 16) & 1) == 0
                             && (minute != _devilWindow || _devils.Count > 0);
            ParticleKit.Keep(_gusts, here ? ParticleKit.Scale(3, _w) : 0, c, 35f, SpotNear, MakeGust, 2);
            ParticleKit.Keep(_devils, devilTime ? 1 : 0, c, 70f, SpotFar, MakeDevil, 2);
            // The window is recorded only while a devil exists, so a minute with no devil can
            // still spawn one later in that same minute.
            if (_devils.Count > 0) _devilWindow = minute;
            ParticleKit.Keep(_straw, here ? ParticleKit.Scale(4, _w) : 0, c, 35f, SpotNear, MakeStraw, 2);
            ParticleKit.Keep(_hoppers, here ? ParticleKit.Scale(5, _w) : 0, c, 25f, SpotClose, MakeHoppers, 2);
        }

        // Ground spots on Plains land, in three distance bands around the player.
        private static bool SpotNear(Vector3 c, out Vector3 pos)
            => ParticleKit.Land(c, 5f, 25f, Heightmap.Biome.Plains, out pos, 8);
        /// <summary>
        /// Devils are placed 25–50 m out, so they are seen crossing the landscape instead of
        /// spawning on top of the player.
        /// </summary>
        private static bool SpotFar(Vector3 c, out Vector3 pos)
            => ParticleKit.Land(c, 25f, 50f, Heightmap.Biome.Plains, out pos, 8);
        private static bool SpotClose(Vector3 c, out Vector3 pos)
            => ParticleKit.Land(c, 2f, 12f, Heightmap.Biome.Plains, out pos, 8);

        // Fade curve shared by the dust gusts.
        private static void DustFade(ParticleSystem ps) => ParticleKit.Fade(ps, 0.2f, 0.6f, 0.7f);

        // Dust gusts: warm earth-toned wash in soft puffs that lie flat along
        // the wind and swell as they go.
        private static GameObject MakeGust(Vector3 at)
        {
            var mat = ParticleKit.DotAlpha();
            if (mat == null) return null;
            // The last argument is a randomised 7–12 value passed to NewSystem, so gusts do not
            // all expire in step.
            var ps = ParticleKit.NewSystem("ValheimSeasons_Dust", at, out var go, UnityEngine.Random.Range(7f, 12f));
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.78f, 0.66f, 0.45f, 0.22f), new Color(0.88f, 0.76f, 0.52f, 0.3f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 40;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // One burst per cycle at a random time between 0 and 4 s, so gusts do not puff
            // together. Each burst emits 18–26 particles, spread over 0.12 s intervals.
            emission.SetBursts(new[] { new ParticleSystem.Burst(UnityEngine.Random.Range(0f, 4f),
                18, 26, 1, 0.12f) });
            ParticleKit.Box(ps, new Vector3(6f, 0.3f, 6f), 0.4f);
            Vector3 wind = ParticleKit.Wind();
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Drift follows the wind at 0.8–1.2 times its strength, giving puffs slightly
            // different speeds.
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * 0.8f, wind.x * 1.2f);
            vel.y = new ParticleSystem.MinMaxCurve(0.05f, 0.35f);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * 0.8f, wind.z * 1.2f);
            ParticleKit.Wander(ps, 0.6f, 0.4f, 0.5f, false);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
            DustFade(ps);
            return ParticleKit.Finish(go, ps, mat);
        }

        // Dust devils: slow and brief; the DustDevil component carries them
        // across the grass while the funnel keeps turning.
        private static GameObject MakeDevil(Vector3 at)
        {
            var mat = SmokeMat();
            if (mat == null) return null;
            // The root object carries the mod prefix in its name. Its child systems are named
            // "Funnel" and "Base", so the perf particle count, which matches on the prefix, does
            // not include them.
            var root = new GameObject("ValheimSeasons_DustDevil");
            root.transform.position = at;
            var systems = new List<ParticleSystem>
            {
                DevilPart(root, "Funnel", mat, Funnel),
                DevilPart(root, "Base", mat, BaseCloud)
            };
            var dd = root.AddComponent<DustDevil>();
            dd.Systems = systems.ToArray();
            // Drifts at 35% of wind speed, slower than the gusts around it.
            dd.Velocity = ParticleKit.Wind() * 0.35f;
            return root;
        }

        // Each layer of the devil is its own particle system on a child
        // object of the root.
        private static ParticleSystem DevilPart(GameObject root, string name,
            Material mat, Action<ParticleSystem> setup)
        {
            var ps = ParticleKit.NewSystem(name, root.transform.position, out var go, 5f);
            // worldPositionStays is true, so the child keeps the root position it was created at
            // while moving with the root from then on.
            go.transform.SetParent(root.transform, true);
            setup(ps);
            ParticleKit.Finish(go, ps, mat);
            return ps;
        }

        // Orbit plus an outward push makes a radial spin: a slow turn on the
        // ground, speeding up and flaring higher as it climbs. space = Local,
        // so the column stays planted while the whole thing drifts across the
        // grass.
        private static void Spin(ParticleSystem ps, float orbitLo, float orbitHi,
            ParticleSystem.MinMaxCurve radial, float upLo, float upHi)
        {
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Because the simulation space is local, particles move with the root as DustDevil
            // drags it, so the column stays upright.
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(orbitLo, orbitHi);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.radial = radial;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(upLo, upHi);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        }

        // Emit from the ground circle, not a point (circle lies flat: Unity's
        // Circle is in the XY plane, so it is rotated onto XZ).
        private static void Ring(ParticleSystem ps, float radius)
        {
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // Rotating 90° about X turns Unity's XY circle onto the ground plane.
            shape.rotation = new Vector3(90f, 0f, 0f);
        }

        private static void Grow(ParticleSystem ps, float from, float to)
        {
            var s = ps.sizeOverLifetime;
            s.enabled = true;
            s.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, from, 1f, to));
        }

        // Funnel column: wide at the mouth, pinching in mid-air, dust climbing
        // the spiral as it goes.
        private static void Funnel(ParticleSystem ps)
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 3.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(1f, 1.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.74f, 0.62f, 0.42f, 0.3f), new Color(0.84f, 0.72f, 0.5f, 0.4f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 110;
            var emission = ps.emission;
            emission.rateOverTime = 32f;
            Ring(ps, 0.3f);
            Spin(ps, 4.5f, 6f,
                new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0f, 1f, 1.2f)),
                2.4f, 3.2f);
            Swirl(ps);
            Grow(ps, 0.6f, 3.2f);
            ParticleKit.Fade(ps, 0.15f, 0.55f, 0.8f);
        }

        // Ground plume: the soft cloud at the foot of the funnel (same vortex,
        // lazier, with only a little lift).
        private static void BaseCloud(ParticleSystem ps)
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 3.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.76f, 0.64f, 0.44f, 0.16f), new Color(0.84f, 0.72f, 0.5f, 0.24f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 30;
            var emission = ps.emission;
            emission.rateOverTime = 9f;
            Ring(ps, 1.4f);
            Spin(ps, 1.5f, 2.5f,
                new ParticleSystem.MinMaxCurve(0.4f, 0.9f), 0.1f, 0.4f);
            Swirl(ps);
            Grow(ps, 0.7f, 1.5f);
            ParticleKit.Fade(ps, 0.2f, 0.6f, 0.8f);
        }

        private static void Swirl(ParticleSystem ps)
        {
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
        }

        // Soft, broken-up smoke puff material (alpha blended).
        internal static Material SmokeMat()
            => _smoke != null ? _smoke : (_smoke = ParticleKit.Mat(
                "valheimseasons_smoke", SmokeTex(), additive: false));
        /// <summary>
        /// Cached, so every devil shares one material and one texture.
        /// </summary>
        private static Material _smoke;

        private static Texture2D SmokeTex()
            => ParticleKit.Draw("valheimseasons_smoke", 64, 1, (_, x, y) =>
            {
                // x and y are used as coordinates centred on zero, with r the distance from the
                // centre. The two noise octaves, weighted 0.65 and 0.35, make the edge ragged.
                float r = Mathf.Sqrt(x * x + y * y);
                float breakup = Mathf.PerlinNoise(x * 2.2f + 7f, y * 2.2f + 3f) * 0.65f
                              + Mathf.PerlinNoise(x * 5f + 1f, y * 5f + 9f) * 0.35f;
                float shape = Mathf.Clamp01((1f - r * (0.7f + 0.6f * breakup)) * 1.8f)
                              * (0.45f + 0.55f * breakup);
                return new Color(1f, 1f, 1f, Mathf.Pow(shape, 1.2f));
            });

        private static Material _strawMat, _hopperMat;

        // Straw: a few sandy wisps tumbling downwind
        private static GameObject MakeStraw(Vector3 at)
        {
            var mat = _strawMat != null ? _strawMat
                : (_strawMat = ParticleKit.Mat("valheimseasons_straw", StrawTex(), false));
            if (mat == null) return null;
            var ps = ParticleKit.NewSystem("ValheimSeasons_Straw", at, out var go, 5f);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6.5f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.86f, 0.74f, 0.42f), new Color(0.7f, 0.58f, 0.3f));
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = 20;
            var emission = ps.emission;
            emission.rateOverTime = 2.2f;
            ParticleKit.Box(ps, new Vector3(14f, 2f, 14f), 1.2f);
            Vector3 wind = ParticleKit.Wind();
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * 0.6f, wind.x * 1f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.1f, 0.25f);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * 0.6f, wind.z * 1f);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
            ParticleKit.Wander(ps, 0.8f, 0.6f, 0.8f, false);
            ParticleKit.Fade(ps, 0.1f, 0.85f, 1.0f);
            return ParticleKit.Finish(go, ps, mat);
        }

        // A handful of small grasshoppers jumping around the player's feet,
        // in greenish-brown tones, each in its own colour.
        internal static GameObject MakeHoppers(Vector3 at)
        {
            var mat = _hopperMat != null ? _hopperMat : (_hopperMat = ParticleKit.Mat(
                "valheimseasons_grasshopper", HopperTex(), false));
            if (mat == null) return null;
            var ps = ParticleKit.NewSystem("ValheimSeasons_Grasshoppers", at, out var go, 4f);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.4f, 3.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.11f);
            main.gravityModifier = 1f;
            main.startColor = ParticleKit.Pick(
                new Color(0.42f, 0.55f, 0.2f),  // brown-green
                new Color(0.55f, 0.45f, 0.25f), // olive
                new Color(0.65f, 0.6f, 0.3f));  // dry straw-green
            main.maxParticles = 8;
            var emission = ps.emission;
            emission.rateOverTime = 2.5f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = 4f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            shape.position = new Vector3(0f, 0.15f, 0f);
            return ParticleKit.Finish(go, ps, mat);
        }

        // Straw: a slightly curved blade with a faint banding along its length.
        private static Texture2D StrawTex()
            => ParticleKit.Draw("valheimseasons_straw", 32, 1, (_, x, y) =>
            {
                // The blade is cut off past |x| 0.92 and bends along y = 0.12·x². The band
                // half-width is 0.09, and a factor of 22 sharpens its edge.
                float body = Mathf.Abs(x) > 0.92f ? 0f
                    : Mathf.Clamp01((0.09f - Mathf.Abs(y - 0.12f * x * x)) * 22f);
                float tone = 0.85f + 0.15f * Mathf.Sin(x * 9f);
                return new Color(tone, tone, tone, body);
            });

        // Grasshopper in profile: oval body, round head, a bent hind leg, a
        // short front leg and an antenna.
        private static Texture2D HopperTex()
            => ParticleKit.Draw("valheimseasons_grasshopper", 32, 1, (_, x, y) =>
            {
                float thorax = ParticleKit.Sq((x + 0.05f) / 0.6f) + ParticleKit.Sq(y / 0.17f);
                float head = ParticleKit.Sq((x - 0.58f) / 0.15f) + ParticleKit.Sq((y - 0.05f) / 0.15f);
                float leg1 = Mathf.Min(
                    ParticleKit.Seg(x, y, -0.05f, 0.02f, -0.45f, 0.38f),
                    ParticleKit.Seg(x, y, -0.45f, 0.38f, -0.6f, -0.25f));
                float leg2 = ParticleKit.Seg(x, y, 0.35f, -0.08f, 0.4f, -0.35f);
                float antenna = ParticleKit.Seg(x, y, 0.66f, 0.12f, 0.95f, 0.45f);
                // Each part is turned into a steep alpha ramp and the brightest wins. The thorax
                // and head ellipses use their unit-circle test; the legs and antenna use segment
                // distance against their widths.
                float body = Mathf.Max(Mathf.Max((1f - Mathf.Min(thorax, head)) * 5f,
                    (0.06f - leg1) * 30f), Mathf.Max((0.04f - leg2) * 30f, (0.03f - antenna) * 40f));
                // Upper back half drawn at 0.75 brightness to suggest a shaded back.
                float tone = y > 0.05f && x < 0.4f ? 0.75f : 1f; // back dimmer
                return new Color(tone, tone, tone, Mathf.Clamp01(body));
            });

        internal static void Reset()
        {
            ParticleKit.Destroy(_gusts);
            ParticleKit.Destroy(_devils);
            ParticleKit.Destroy(_straw);
            ParticleKit.Destroy(_hoppers);
        }

        // One dust devil: funnel plus base cloud, drifting across the grass with
        // the wind while both keep spinning in place. Fades in and out round the
        // edges of its life, then cleans itself up.
        private class DustDevil : MonoBehaviour
        {
            public ParticleSystem[] Systems;
            public Vector3 Velocity;
            private float _age, _life, _seed;
            private float[] _rates;
            /// <summary>
            /// Base emission rates are captured once, so the fade scales them instead of
            /// compounding on earlier fades.
            /// </summary>
            private void Start()
            {
                _life = UnityEngine.Random.Range(18f, 30f);
                _seed = UnityEngine.Random.Range(0f, 100f);
                _rates = new float[Systems.Length];
                for (int i = 0; i < Systems.Length; i++)
                    _rates[i] = Systems[i].emission.rateOverTimeMultiplier;
            }

            private void Update()
            {
                _age += Time.deltaTime;
                // The fade ramps in over 3 s and out over the last 4 s. Example: life 20 s at age
                // 18 gives 1 × 0.5 = 0.5.
                float fade = Mathf.Clamp01(_age / 3f)
                             * Mathf.Clamp01((_life - _age) / 4f);
                for (int i = 0; i < Systems.Length; i++)
                {
                    if (Systems[i] == null) continue;
                    var em = Systems[i].emission;
                    em.rateOverTimeMultiplier = _rates[i] * fade;
                }
                // Perpendicular to the drift on the ground plane. A sine along it makes the path
                // weave about 0.8 of the speed to either side.
                Vector3 side = new Vector3(-Velocity.z, 0f, Velocity.x);
                Vector3 pos = transform.position
                    + (Velocity + side * (Mathf.Sin(_age * 0.7f + _seed) * 0.8f)) * Time.deltaTime;
                // Keeps the devil on the terrain. If the ground query fails, the previous height
                // is kept.
                try { pos.y = ZoneSystem.instance.GetGroundHeight(pos); } catch { }
                transform.position = pos;
                // Destroyed 4 s after its life ends, so particles already emitted can fade out
                // first.
                if (_age > _life + 4f) Destroy(gameObject);
            }
        }
    }
}
