/*
 * Drives the Mistlands summer ambience for the local player once per second. It keeps spore, moth,
 * hopper and mosquito particle groups sized by summer presence, keeps a separate spring dragonfly
 * group, and thins the game's ParticleMist by scaling its emission fields through reflection. Tick
 * works out each group's target count and hands it to ParticleKit.Keep with a spot finder and a
 * maker. Here both gates summer and stores the weight _w that Tick reads afterwards. The mist
 * instance, its saved originals and the current factor persist between ticks, and Reset destroys
 * the groups and restores the mist.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    internal static class MistSummer
    {
        private static readonly List<GameObject> _spores = new List<GameObject>();
        private static readonly List<GameObject> _moths = new List<GameObject>();
        private static readonly List<GameObject> _hoppers = new List<GameObject>();
        private static readonly List<GameObject> _mosq = new List<GameObject>();
        private static readonly List<GameObject> _dragon = new List<GameObject>();
        /// <summary>
        /// _timer starts at 0.5, so the first pass comes half a second after start rather than a
        /// full second; _w holds the summer weight last written by Here.
        /// </summary>
        private static float _timer = 0.5f, _w;

        // ParticleMist's tuning fields, scaled on the live instance.
        private static readonly string[] MistFieldNames =
            { "m_localEmission", "m_distantEmissionMax", "m_emissionMax" };
        // ParticleMist's static instance field.
        private static FieldInfo _instField;
        private static FieldInfo[] _mistFields;
        private static float[] _mistOrig;
        private static object _mistInst;
        private static float _mistFactor = 1f;

        /// <summary>
        /// The tests short-circuit, so _w is only written once the player exists and the option is
        /// on; otherwise it keeps its old value, which Tick ignores because on is then false.
        /// </summary>
        internal static bool Here(Player p) =>
            p != null && Plugin.MistlandsSummerOn.Value && (_w = SeasonPhase.Presence(Season.Summer)) > 0f
            && SeasonVisuals.InWorld && !Mech.InInterior(p) && p.GetCurrentBiome() == Heightmap.Biome.Mistlands;

        internal static void Tick(float dt)
        {
            if (Plugin.Headless) return;
            _timer += dt;
            if (_timer < 1f) return;
            _timer = 0f;

            var p = Player.m_localPlayer;
            bool on = Here(p);
            bool night = on && SeasonPhase.IsNight();
            var c = p != null ? p.transform.position : Vector3.zero;
            // Counts scale by rounding: at _w 0.5, Scale(6, 0.5) gives 3 spores; a count of 0
            // makes Keep retire the whole group.
            ParticleKit.Keep(_spores,  on ? ParticleKit.Scale(6, _w) : 0, c, 35f, Spot, MakeSpores, 2);
            // moths and hoppers only by day; mosquitos thin out at night.
            ParticleKit.Keep(_moths,   on && !night ? ParticleKit.Scale(5, _w) : 0, c, 35f, Spot, SpringParticles.MakeMoths, 2);
            ParticleKit.Keep(_hoppers, on && !night ? ParticleKit.Scale(4, _w) : 0, c, 25f, SpotClose, PlainsSummer.MakeHoppers, 2);
            ParticleKit.Keep(_mosq,    on ? ParticleKit.Scale(night ? 2 : 4, _w) : 0, c, 30f, SpotWater, SwampSummer.MakeMosquitos, 2);

            // dragonflies: a spring group of their own, by day, over water or land.
            float sp = SeasonPhase.Presence(Season.Spring);
            // Unlike summer, this also needs the current season to be Spring, not just a positive
            // spring presence, and it is tested here rather than through Here.
            bool dragonfly = p != null && Plugin.MistlandsSpringOn.Value && sp > 0f
                && SeasonClient.Current == Season.Spring && SeasonVisuals.InWorld && !Mech.InInterior(p)
                && p.GetCurrentBiome() == Heightmap.Biome.Mistlands && !SeasonPhase.IsNight();
            ParticleKit.Keep(_dragon, dragonfly ? ParticleKit.Scale(6, sp) : 0, c, 30f, WaterOrLand, SwampSummer.MakeDragonflies, 2);
            // At full summer weight the mist aims at 0.45 of normal, and at _w 0.5 at 0.725; night
            // or leaving the biome aims back at 1.
            Mist(on && !night ? Mathf.Lerp(1f, 0.45f, _w) : 1f);
        }

        private static bool Spot(Vector3 c, out Vector3 pos) =>
            ParticleKit.Land(c, 4f, 25f, Heightmap.Biome.Mistlands, out pos);

        private static bool SpotClose(Vector3 c, out Vector3 pos) =>
            ParticleKit.Land(c, 2f, 12f, Heightmap.Biome.Mistlands, out pos);

        private static bool SpotWater(Vector3 c, out Vector3 pos) =>
            ParticleKit.Shallow(c, Heightmap.Biome.Mistlands, out pos);

        /// <summary>
        /// Shallow water is tried first, and land 4 to 20 m out only when no water spot turns up.
        /// </summary>
        private static bool WaterOrLand(Vector3 c, out Vector3 pos) =>
            SpotWater(c, out pos) || ParticleKit.Land(c, 4f, 20f, Heightmap.Biome.Mistlands, out pos);

        private static GameObject MakeSpores(Vector3 at) =>
            MakeSpores(at, new Color(0.4f, 0.55f, 1f), new Color(0.72f, 0.42f, 1f));

        // Rising motes in the colours given by the caller.
        internal static GameObject MakeSpores(Vector3 at, Color lo, Color hi)
        {
            var mat = ParticleKit.Glow();
            if (mat == null) return null;
            var ps = ParticleKit.NewSystem("ValheimSeasons_Spores", at, out var go, 5f);
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
            main.startColor = new ParticleSystem.MinMaxGradient(lo, hi);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.004f);
            // At 3.5 per second with lifetimes up to 10 s, as many as 35 motes could be alive, so
            // the cap of 30 holds the count below that.
            main.maxParticles = 30;
            var em = ps.emission;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(3.5f);
            ParticleKit.Box(ps, new Vector3(12f, 1.5f, 12f), 0.8f);
            ParticleKit.Wander(ps, 0.35f, 0.3f, 0.2f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Alpha rises to 0.9 by a fifth of the life, dips to 0.45 near the middle and returns
            // to 0.9 before fading, so each mote pulses once.
            col.color = ParticleKit.Alpha(new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.2f),
                new GradientAlphaKey(0.45f, 0.45f), new GradientAlphaKey(0.9f, 0.7f), new GradientAlphaKey(0f, 1f));
            return ParticleKit.Finish(go, ps, mat);
        }

        private static void Mist(float target)
        {
            // The instance is fetched on every call; when it changes, its original
            // values are saved afresh before scaling.
            _mistFields ??= FindFields();
            // Nothing is read or written while the mist should be normal and is already restored.
            if (target >= 1f && _mistFactor >= 1f) return;
            object inst;
            try { inst = _instField?.GetValue(null); } catch { inst = null; }
            // Without a live instance all saved state is dropped, so the next instance starts from
            // factor 1 with fresh originals.
            if (inst == null) { _mistInst = null; _mistOrig = null; _mistFactor = 1f; return; }
            if (!ReferenceEquals(inst, _mistInst))
            {
                _mistInst = inst; _mistFactor = 1f;
                _mistOrig = new float[_mistFields.Length];
                // A field that cannot be read or converted is nulled, and Apply skips it from then
                // on.
                for (int i = 0; i < _mistFields.Length; i++)
                    try { _mistOrig[i] = _mistFields[i] != null ? Convert.ToSingle(_mistFields[i].GetValue(inst)) : 0f; }
                    catch { _mistFields[i] = null; }
            }
            // The factor moves at most 0.05 per tick, one tick a second, so going from 1 to 0.45
            // takes 11 seconds.
            _mistFactor = Mathf.MoveTowards(_mistFactor, target, 0.05f);
            Apply(_mistFactor);
        }

        private static FieldInfo[] FindFields()
        {
            _instField = AccessTools.Field(typeof(ParticleMist), "m_instance");
            var fi = new FieldInfo[MistFieldNames.Length];
            for (int i = 0; i < MistFieldNames.Length; i++) fi[i] = AccessTools.Field(typeof(ParticleMist), MistFieldNames[i]);
            return fi;
        }

        private static void Apply(float f)
        {
            if (_mistInst == null || _mistOrig == null) return;
            for (int i = 0; i < _mistFields.Length; i++)
            {
                var fi = _mistFields[i];
                if (fi == null) continue;
                // Writes the original times the factor, converted back to the field's own type, so
                // a factor of 1 puts the saved values back.
                try { fi.SetValue(_mistInst, Convert.ChangeType(_mistOrig[i] * f, fi.FieldType)); }
                catch { _mistFields[i] = null; }
            }
        }

        internal static void Reset()
        {
            ParticleKit.Destroy(_spores); ParticleKit.Destroy(_moths);
            ParticleKit.Destroy(_hoppers); ParticleKit.Destroy(_mosq); ParticleKit.Destroy(_dragon);
            // Apply has to run before the state is cleared, because it returns early once
            // _mistInst or _mistOrig is null and the mist would stay thinned.
            Apply(1f); _mistFactor = 1f; _mistInst = null; _mistOrig = null;
        }
    }
}
