using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    // Shared helpers for the atmospheric particle systems: look up the current environment,
    // convert comma lists to biome masks, and pick ground spots (land / shallow water) safely.
    internal static class ParticleKit
    {
        // EnvMan.GetCurrentEnvironment, looked up by reflection.
        private static MethodInfo _curEnv;

        // Rendering: built lazily the first time a system spawns and kept for the session.
        private static Shader _alpha, _additive;
        private static Material _glow;    // additive soft blob — sparkle / spark systems
        private static Material _dotAlpha; // soft alpha dot      — mist / ash / trail / splash
        private static Texture2D _dot;    // 32x32 radial falloff, white

        private static readonly Dictionary<string, Heightmap.Biome> _masks
            = new Dictionary<string, Heightmap.Biome>();

        /// <summary>
        /// A weight above 1 is clamped. For example, Scale(5, 0.5) = RoundToInt(2.5) = 2, since
        /// Unity rounds halves to even.
        /// </summary>
        internal static int Scale(int n, float w) => w <= 0f ? 0 : Mathf.RoundToInt(n * Mathf.Clamp01(w));
        /// <summary>
        /// 30 is used when no ZoneSystem exists yet.
        /// </summary>
        internal static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        internal static Heightmap.Biome BiomeMask(string csv)
        {
            csv = csv ?? "";
            // Results are cached per exact string. Names not matched below add nothing, so unknown
            // text yields mask 0.
            if (_masks.TryGetValue(csv, out var mask)) return mask;
            mask = 0;
            foreach (var p in SeasonMechanics.ParseList(csv))
            {
                // Only spaces are removed; case is not changed here. The match depends on what
                // ParseList returns.
                switch (p.Replace(" ", ""))
                {
                    case "meadows": case "prado": mask |= Heightmap.Biome.Meadows; break;
                    case "blackforest": case "florestanegra": mask |= Heightmap.Biome.BlackForest; break;
                    case "pantano": case "pântano": case "swamp": mask |= Heightmap.Biome.Swamp; break;
                    case "mistlands": mask |= Heightmap.Biome.Mistlands; break;
                    case "planicies": case "planícies": case "plains": mask |= Heightmap.Biome.Plains; break;
                }
            }
            return _masks[csv] = mask;
        }

        internal static Heightmap.Biome BiomeAt(Vector3 p) =>
            WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : (Heightmap.Biome)0;

        // Dry land (ground height a little above water level) whose biome is in the mask.
        internal static bool Land(Vector3 c, float min, float max, Heightmap.Biome mask, out Vector3 pos, int tries = 8)
        {
            float wl = WaterLevel;
            for (int i = 0; i < tries; i++)
            {
                // The direction is normalized, so the distance is uniform between min and max,
                // never inside min. A zero vector from insideUnitCircle would give a spot at c
                // itself.
                var o = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(min, max);
                var q = c + new Vector3(o.x, 0f, o.y);
                float g;
                // A failed height query skips that try instead of aborting the search.
                try { g = ZoneSystem.instance.GetGroundHeight(q); } catch { continue; }
                // Land must be at least 0.3 above water. Any overlap with the mask is accepted.
                if (g < wl + 0.3f || (BiomeAt(q) & mask) == 0) continue;
                pos = new Vector3(q.x, g, q.z);
                return true;
            }
            // On failure pos is zero, and callers must check the return value.
            pos = default;
            return false;
        }

        // A shallow-water spot: ground close to the water level, biome still inside the mask.
        internal static bool Shallow(Vector3 c, Heightmap.Biome biome, out Vector3 pos)
        {
            float wl = WaterLevel;
            for (int i = 0; i < 16; i++)
            {
                var o = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3f, 18f);
                var q = c + new Vector3(o.x, 0f, o.y);
                float g;
                try { g = ZoneSystem.instance.GetGroundHeight(q); } catch { continue; }
                // Ground from 6 below to 0.6 above water counts. Here the biome must equal the
                // argument exactly, not just overlap it.
                if (g > wl + 0.6f || g < wl - 6f || BiomeAt(q) != biome) continue;
                // Underwater ground is lifted to the surface so the system floats on the water.
                pos = new Vector3(q.x, Mathf.Max(g, wl), q.z);
                return true;
            }
            pos = default;
            return false;
        }

        // A standing tree near a land spot: a conifer or a leafy kind, as asked.
        private static readonly string[] Leafy = { "beech", "birch", "oak", "tree", "yggashoot", "ygga", "maple", "poplar" };
        private static readonly string[] Needles = { "pine", "fir" };
        private static readonly Collider[] _hits = new Collider[24];
        /// <summary>
        /// -1 marks the layer mask as not built yet.
        /// </summary>
        private static int _treeMask = -1;

        internal static bool TreeSpot(Vector3 c, Heightmap.Biome mask, bool conifers, out Vector3 pos,
            float minHeight = 0f) // least height of the tree's top above the ground
        {
            if (_treeMask == -1)
                _treeMask = LayerMask.GetMask(
                    "Default", "static_solid", "Default_small");
            for (int i = 0; i < 6; i++)
            {
                // One try per round: six rounds give six candidate ground points.
                if (!Land(c, 4f, 28f, mask, out var g, 1)) continue;
                // The results array holds 24 hits; any beyond that in the sphere are not seen.
                int n = Physics.OverlapSphereNonAlloc(g + Vector3.up * 2f, 8f, _hits, _treeMask, QueryTriggerInteraction.Ignore);
                for (int k = 0; k < n; k++)
                {
                    // The hit may be a trunk's child — the root is the object the prefab
                    // name actually belongs to.
                    var r = _hits[k].transform.root;
                    string nm = r.name.ToLowerInvariant();
                    // Stumps and logs are rejected first, since their names may also contain a
                    // tree keyword.
                    if (nm.Contains("stub") || nm.Contains("log")) continue;
                    bool needles = Has(nm, Needles);
                    // Names with needle keywords pass only when conifers are asked for. "tree" in
                    // Leafy makes most other tree names count as leafy.
                    if (needles ? !conifers : !Has(nm, Leafy)) continue;
                    // with a minimum height, small and young kinds are skipped outright
                    if (minHeight > 0f && (nm.Contains("small") || nm.Contains("sapling") || nm.Contains("young"))) continue;
                    var b = _hits[k].bounds;
                    var p = b.center;
                    float gy;
                    try { gy = ZoneSystem.instance.GetGroundHeight(p); } catch { gy = g.y; }
                    // Height is measured from the ground under the collider's centre to its top.
                    // Only with minHeight set are short trees rejected.
                    if (minHeight > 0f && b.max.y - gy < minHeight) continue;
                    // The spot sits at the tree's centre column on the ground, not at the random
                    // land point.
                    pos = new Vector3(p.x, gy, p.z);
                    return true;
                }
            }
            pos = default;
            return false;
        }

        private static bool Has(string s, string[] keys)
        {
            foreach (var k in keys) if (s.Contains(k)) return true;
            return false;
        }

        // Lowercased current environment name ("" without an EnvMan or on error).
        private static string _envName = "";
        private static float _envAt = -10f;
        internal static string EnvName()
        {
            // systems query this from several Ticks in one frame; the reflection call
            // is the expensive part — once per half second is more than precise enough
            if (Time.time - _envAt < 0.5f) return _envName;
            _envAt = Time.time;
            try
            {
                // The time is stamped before this check, so a missing EnvMan is also retried only
                // every half second.
                if (EnvMan.instance == null) return _envName = "";
                _curEnv ??= AccessTools.Method(typeof(EnvMan), "GetCurrentEnvironment");
                return _envName = ((_curEnv?.Invoke(EnvMan.instance, null) as EnvSetup)?.m_name ?? "").ToLowerInvariant();
            }
            catch { return _envName = ""; }
        }

        // Incremental lifecycle for per-biome ambient systems: drops destroyed entries,
        // retires the surplus, moves far ones back near the centre and makes up to
        // perTick new ones.
        internal static void Keep(List<GameObject> list, int count, Vector3 c, float far, SpotFn spot,
            Func<Vector3, GameObject> make, int perTick = 2)
        {
            // Destroyed objects compare equal to null in Unity, so they drop out here before any
            // transform is touched.
            list.RemoveAll(IsGone); // static delegate: allocation-free
            // The surplus goes from the end of the list and is retired to fade out. A count of 0
            // retires everything.
            while (list.Count > count) { Retire(list[list.Count - 1]); list.RemoveAt(list.Count - 1); }
            if (count <= 0) return;
            for (int i = 0; i < list.Count; i++)
                if ((list[i].transform.position - c).sqrMagnitude > far * far && spot(c, out var p))
                    list[i].transform.position = p;
            int made = 0;
            while (list.Count < count && made < perTick && spot(c, out var pos))
            {
                // A failed make ends this tick without counting it. If no material exists, the
                // list simply stays short.
                var go = make(pos); if (go == null) return; list.Add(go); made++;
            }
        }

        internal delegate bool SpotFn(Vector3 c, out Vector3 pos);

        // Non-capturing so the predicate is a cached delegate, not a fresh allocation per tick.
        private static readonly Predicate<GameObject> IsGone = x => x == null;

        // Shared setup for every system this mod adds.
        internal static ParticleSystem NewSystem(string name, Vector3 at, out GameObject go, float duration)
        {
            go = new GameObject(name);
            // Kept inactive while it is configured, so playOnAwake doesn't start it with default
            // settings.
            go.SetActive(false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // Clears anything the new component began before the settings below are applied.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = duration;
            main.gravityModifier = 0f;
            // World space lets particles stay where they were emitted when a far system moves back
            // to the centre.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            return ps;
        }

        internal static GameObject Finish(GameObject go, ParticleSystem ps, Material mat)
        {
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = mat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            // Activating here, after the renderer is set up, is what first shows the system.
            go.SetActive(true);
            ps.Play();
            return go;
        }

        // Alpha fades in until inT, holds at mid from outT, and fades out to the end.
        internal static void Fade(ParticleSystem ps, float inT, float outT, float mid = 1f)
        {
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = Alpha(new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inT),
                new GradientAlphaKey(mid, outT), new GradientAlphaKey(0f, 1f));
        }

        // White gradient carrying only the given alpha keys.
        internal static Gradient Alpha(params GradientAlphaKey[] keys)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, keys);
            return g;
        }

        // Each particle starts with one of the given colours at random.
        internal static ParticleSystem.MinMaxGradient Pick(params Color[] colors)
        {
            var keys = new GradientColorKey[colors.Length];
            for (int i = 0; i < colors.Length; i++)
                keys[i] = new GradientColorKey(colors[i], (i + 1f) / colors.Length);
            var g = new Gradient { mode = GradientMode.Fixed };
            g.SetKeys(keys, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }

        // Plays a one-row sheet of tiles over each particle's life, cycles times.
        internal static void Flap(ParticleSystem ps, int tiles, int cycles)
        {
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.numTilesX = tiles;
            tsa.numTilesY = 1;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // The frame runs linearly across the whole sheet once per cycle over the particle's
            // life.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
            tsa.cycleCount = cycles;
        }

        internal static void Wander(ParticleSystem ps, float strength, float frequency, float scroll, bool damping = false)
        {
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(strength);
            noise.frequency = frequency;
            noise.scrollSpeed = scroll;
            noise.damping = damping;
        }

        internal static void Box(ParticleSystem ps, Vector3 size, float y)
        {
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = size;
            shape.position = new Vector3(0f, y, 0f);
        }

        // Horizontal wind velocity, 2..5 by intensity; forward at half strength if unknown.
        internal static Vector3 Wind()
        {
            var dir = Vector3.forward;
            float intensity = 0.5f;
            try
            {
                if (EnvMan.instance != null)
                {
                    dir = EnvMan.instance.GetWindDir();
                    intensity = EnvMan.instance.GetWindIntensity();
                }
            }
            catch { }
            dir.y = 0f;
            // A wind pointing nearly straight up or down leaves no horizontal part, so forward is
            // used.
            if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
            return dir.normalized * Mathf.Lerp(2f, 5f, Mathf.Clamp01(intensity));
        }

        internal static void Retire(GameObject go)
        {
            if (go == null) return;
            float life = 0f;
            foreach (var p in go.GetComponentsInChildren<ParticleSystem>())
            {
                p.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // The delay uses the longest possible lifetime, so particles already emitted can
                // fade out before the object goes.
                life = Mathf.Max(life, p.main.startLifetime.constantMax);
            }
            UnityEngine.Object.Destroy(go, life + 0.5f);
        }

        internal static void Retire(List<GameObject> list)
        {
            foreach (var go in list) Retire(go);
            list.Clear();
        }

        internal static void Destroy(List<GameObject> list)
        {
            // Immediate removal with no fade-out, unlike Retire.
            foreach (var go in list) if (go != null) UnityEngine.Object.Destroy(go);
            list.Clear();
        }

        // ------------------------------------------------------------------ rendering

        private static Shader Find(params string[] names)
        {
            foreach (var n in names) { var s = Shader.Find(n); if (s != null) return s; }
            // Shaders are tried in order, so Sprites/Default is used only when no particle shader
            // is found.
            return null; // caller null-checks
        }

        // alpha: standard translucency.  additive: light only adds up — for glowing cores
        // and sparkle bursts (black background contributes nothing, so a square tile shows
        // only where its pixels are bright).
        internal static Material Mat(string name, Texture tex, bool additive = false)
        {
            var shader = additive
                ? _additive ?? (_additive = Find(
                    "Legacy Shaders/Particles/Additive", "Particles/Additive",
                    "Mobile/Particles/Additive", "Sprites/Default"))
                : _alpha ?? (_alpha = Find(
                    "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended",
                    "Mobile/Particles/Alpha Blended", "Sprites/Default"));
            if (shader == null) return null;
            var m = new Material(shader) { name = name, mainTexture = tex };
            // legacy additive honours _TintColor — 0.5 means authored color at full intensity
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            // Materials outlive scene loads because they are cached in static fields for the
            // session.
            UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }

        // Soft radial dot (white, alpha only).
        internal static Texture2D DotTex()
        {
            // The texture is built once. Glow and DotAlpha both share it.
            if (_dot != null) return _dot;
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "valheimseasons_dot", wrapMode = TextureWrapMode.Clamp };
            _dot = t;
            var px = new Color32[32 * 32];
            // The centre is 15.5, between pixels, so the dot is symmetric. d reaches 1 at 15.5
            // pixels from the centre, and the corners clamp to alpha 0.
            float cx = 15.5f;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = Mathf.Sqrt((x - cx) * (x - cx) + (y - cx) * (y - cx)) / cx;
                    float a = Mathf.Clamp01(1f - d);
                    // At the centre a = 1. At half radius a = 0.5 becomes 0.25·0.8 = 0.2.
                    a = a * a * (0.6f + 0.4f * a); // core-weighted falloff: hot center, soft rim
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px);
            t.Apply(false);
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }

        /// <summary>
        /// Unity's bool check on the material also rebuilds it if the cached one was destroyed. A
        /// null result is retried on the next call.
        /// </summary>
        internal static Material Glow() => _glow ? _glow : _glow = Mat("valheimseasons_glow", DotTex(), additive: true);
        internal static Material DotAlpha() => _dotAlpha ? _dotAlpha : _dotAlpha = Mat("valheimseasons_dot", DotTex());

        // Draws a frames-wide atlas of s×s cells (left→right), with per-pixel centered
        // coords -1..1 (y up). draw returns a color; any black-bg RGB is dropped by additive.
        internal static Texture2D Draw(string name, int s, int frames, Func<int, float, float, Color> draw)
        {
            var t = new Texture2D(s * frames, s, TextureFormat.RGBA32, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[s * frames * s];
            for (int f = 0; f < frames; f++)
                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        float u = (x + 0.5f - s * 0.5f) / (s * 0.5f), v = (y + 0.5f - s * 0.5f) / (s * 0.5f);
                        // Frames sit side by side in one row. Pixel (x, y) of frame f is at column
                        // f·s + x.
                        px[y * s * frames + f * s + x] = draw(f, u, v);
                    }
            t.SetPixels32(px);
            // Mipmaps are generated here, unlike the dot texture.
            t.Apply(true);
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }

        // Shape helpers for drawn textures: squared normalised distance in a rotated ellipse.
        internal static float Ell(float x, float y, float cx, float cy, float rx, float ry, float rot)
        {
            float c = Mathf.Cos(rot), s = Mathf.Sin(rot);
            x -= cx; y -= cy;
            float u = (x * c + y * s) / rx, v = (-x * s + y * c) / ry;
            return u * u + v * v; // ≤1 is inside
        }

        // Distance from a point to a segment.
        internal static float Seg(float px, float py, float ax, float ay, float bx, float by)
        {
            // A zero-length segment divides 0 by 0, and NaN then runs through the result.
            float dx = bx - ax, dy = by - ay, t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / (dx * dx + dy * dy));
            float ex = px - ax - t * dx, ey = py - ay - t * dy;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        internal static float Sq(float v) => v * v;

    }
}
