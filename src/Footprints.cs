using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    // Snow footprints: the snow step effects of the player prefab's footstep data are looked up
    // once, and those that leave a lingering mark are kept. Their particle lifetime is stretched
    // to the configured seconds, and the marks are added as a snow entry to the footstep data of
    // other characters.
    internal static class Footprints
    {
        private static bool _ready;
        private static GameObject[] _marks;
        private static object _snow;
        private static System.Reflection.FieldInfo _effects, _material, _motion, _prefabs, _name;
        private static Type _stepType;

        /// <summary>
        /// A value of -1 never matches a clamped setting of at least 1, so the first Tune always
        /// applies.
        /// </summary>
        private static float _tunedFor = -1f;

        internal static object Snow
        {
            get
            {
                if (_snow == null)
                {
                    // Parsed by name at runtime; if the game has no Snow value this stays null and
                    // the snow features stay off.
                    try { _snow = Enum.Parse(typeof(FootStep.GroundMaterial), "Snow"); }
                    catch { }
                }
                return _snow;
            }
        }

        internal static void Reset() { _ready = false; _marks = null; _tunedFor = -1f; }

        private static bool Reflect()
        {
            // Reflection runs only once. After that the cached result depends on the step type
            // having been found.
            if (_effects != null) return _stepType != null;
            _effects = AccessTools.Field(typeof(FootStep), "m_effects");
            _stepType = AccessTools.Inner(typeof(FootStep), "StepEffect");
            if (_stepType == null) return false;
            _material = AccessTools.Field(_stepType, "m_material");
            _motion = AccessTools.Field(_stepType, "m_motionType");
            _prefabs = AccessTools.Field(_stepType, "m_effectPrefabs");
            _name = AccessTools.Field(_stepType, "m_name");
            return _effects != null && _material != null && _prefabs != null;
        }

        // Collects the mark prefabs from the snow-flagged entries of the player prefab's footstep
        // list and stretches their lifetime.
        private static void Init()
        {
            if (_ready) return;
            if (ZNetScene.instance == null || !Reflect() || Snow == null) return;
            // The flag is set before the lookup, so a failed or empty search is not repeated until
            // Reset.
            _ready = true;   // only tried once
            try
            {
                GameObject player = ZNetScene.instance.GetPrefab("Player");
                FootStep fs = player != null ? player.GetComponent<FootStep>() : null;
                if (fs == null || !(_effects.GetValue(fs) is System.Collections.IList effects)) return;
                int snowBit = Convert.ToInt32(Snow);
                List<GameObject> found = new List<GameObject>();
                foreach (object e in effects)
                {
                    // Material is a bit flag, so an entry counts for snow when any of its bits
                    // include the Snow bit.
                    if (e == null || (Convert.ToInt32(_material.GetValue(e)) & snowBit) == 0) continue;
                    if (!(_prefabs.GetValue(e) is GameObject[] list)) continue;
                    foreach (GameObject g in list)
                        if (g != null && !found.Contains(g) && HasMark(g)) found.Add(g);
                }
                _marks = found.Count > 0 ? found.ToArray() : null;
                Plugin.Log.LogInfo(_marks != null
                    ? "Snow footprints: using the game's snow step mark (" + string.Join(", ", Array.ConvertAll(_marks, m => m.name)) + ")."
                    : "Snow footprints: the game's snow step mark was not found.");
                Tune();
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Snow footprints: " + ex.Message); }
        }

        private static bool HasMark(GameObject g)
        {
            foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true))
                if (Still(ps)) return true;
            return false;
        }

        // A print is a mark that lands and lingers: no real start speed and no gravity.
        private static bool Still(ParticleSystem ps)
        {
            var m = ps.main;
            // Checks the curve maxima, so any random spread in speed or gravity also disqualifies
            // the system.
            return m.startSpeed.constantMax < 0.05f && Mathf.Abs(m.gravityModifier.constantMax) < 0.01f;
        }

        // Stretch the marks: every still particle system lives the configured seconds, and a
        // TimedDestruction component on the prefab keeps its timeout at least that long.
        // Applies only when the setting changes.
        internal static void Tune()
        {
            if (_marks == null) return;
            float sec = Mathf.Clamp(Plugin.FootprintSeconds.Value, 1f, 600f);
            // Retuning the shared prefabs is skipped when the clamped seconds have not changed.
            if (Mathf.Approximately(sec, _tunedFor)) return;
            _tunedFor = sec;
            foreach (GameObject g in _marks)
            {
                if (g == null) continue;
                float life = 0f;
                foreach (ParticleSystem ps in g.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (!Still(ps)) continue;
                    var main = ps.main;
                    main.startLifetime = sec;
                    main.duration = Mathf.Max(main.duration, 0.05f);
                    // PauseAndCatchup keeps marks aging while they are off-screen.
                    main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
                    life = Mathf.Max(life, sec);
                }
                foreach (Component c in g.GetComponentsInChildren(typeof(Component), true))
                {
                    if (c == null || c.GetType().Name != "TimedDestruction") continue;
                    System.Reflection.FieldInfo ft = AccessTools.Field(c.GetType(), "m_timeout");
                    if (ft != null && ft.FieldType == typeof(float))
                        ft.SetValue(c, Mathf.Max((float)ft.GetValue(c), life + 1f));
                }
            }
        }

        internal static void OnFootStep(FootStep fs)
        {
            if (fs == null || Plugin.Headless) return;
            Init();
            if (_marks == null || !Plugin.SnowFootprints.Value) return;
            Character c = fs.GetComponent<Character>();
            // Players already have the snow marks in their own data; only other characters get
            // them added.
            if (c == null || c is Player) return;
            try
            {
                if (!(_effects.GetValue(fs) is System.Collections.IList effects)) return;
                int snowBit = Convert.ToInt32(Snow);
                // The list already holds one of the marks for snow: nothing to add.
                foreach (object e in effects)
                {
                    if (e == null || (Convert.ToInt32(_material.GetValue(e)) & snowBit) == 0) continue;
                    if (!(_prefabs.GetValue(e) is GameObject[] list)) continue;
                    foreach (GameObject g in list)
                        if (g != null && Array.IndexOf(_marks, g) >= 0) return;
                }
                object step = Activator.CreateInstance(_stepType);
                _name?.SetValue(step, "ValheimSeasons_snow_mark");
                _material.SetValue(step, Snow);
                if (_motion != null)
                    _motion.SetValue(step, Enum.ToObject(_motion.FieldType, int.MaxValue));
                _prefabs.SetValue(step, _marks);
                // Changes this instance's effect list in place. The check above keeps repeated
                // calls from adding duplicates.
                effects.Add(step);
            }
            catch { }
        }
    }
}
