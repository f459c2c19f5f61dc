/*
 * Measures the mod's own per-frame cost and lets parts of it be switched off to compare FPS. Start
 * arms a 5-second window that begins 3 seconds later and allocates one total and one peak slot per
 * system. Run times a single system tick into its slot, and EndFrame counts frames inside the
 * window. On the frame the window closes, EndFrame reports FPS, the top systems, the mod's
 * particle systems and the texture count. Start must come before Run, because the arrays only
 * exist once Start has sized them. Toggle flips the three off-flags through their setters and
 * reports the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace ValheimSeasons
{
    // `season perf`: measure how much the mod costs for real, instead of guessing.
    // It measures FPS and how long each system takes per frame, and turns off
    // curated textures / cut grass / mod particles separately so that FPS can be
    // compared side by side (run it again to turn it back on). Measuring starts 3
    // seconds after command call, because commands themselves can cause a frame spike.
    internal static class PerfProbe
    {
        /// <summary>
        /// Each flag means that part is turned off while true; Toggle flips them and OffNow reports
        /// them.
        /// </summary>
        internal static bool NoTextures, NoClutter, NoEffects;
        internal static void Reset()
        {
            // Clears the flags directly, without calling the setters, so nothing is restored or
            // destroyed here; it also abandons any measurement in progress.
            NoTextures = NoEffects = NoClutter = false;
            _measuring = false;
        }

        private static readonly Stopwatch _sw = new Stopwatch();
        private static bool _measuring;
        /// <summary>
        /// _startAt is the end of the warmup, _until is the end of the window, and _fpsTime sums
        /// unscaled frame times counted inside the window.
        /// </summary>
        private static float _until, _fpsTime, _startAt;
        private static int _frames;
        /// <summary>
        /// Totals and peaks are in milliseconds, indexed by the same i given to Run and by the
        /// names array given to EndFrame.
        /// </summary>
        private static double[] _sum, _max;
        private static Terminal _ctx;

        /// <summary>
        /// Stays false during the warmup even though _measuring is already set.
        /// </summary>
        internal static bool Measuring => _measuring && Time.realtimeSinceStartup >= _startAt;

        internal static void Start(Terminal ctx, int systems)
        {
            _ctx = ctx;
            _sum = new double[systems];
            _max = new double[systems];
            _frames = 0;
            _fpsTime = 0f;
            // For example, a call at realtime 100 measures from 103 to 108.
            _startAt = Time.realtimeSinceStartup + 3f;
            _until = _startAt + 5f; // 5 seconds of measuring, after the 3 second warmup
            _measuring = true;
            Say(Lang.T("perf.start",
                "CLOSE THE CONSOLE: measuring for 5 seconds in 3s... stand still looking at the landscape."));
        }

        /// <summary>
        /// i must be below the systems count passed to Start; the elapsed time adds to that
        /// system's total and may raise its peak.
        /// </summary>
        internal static void Run(int i, Action<float> tick, float dt)
        {
            _sw.Restart();
            tick(dt);
            double ms = _sw.Elapsed.TotalMilliseconds;
            _sum[i] += ms;
            if (ms > _max[i]) _max[i] = ms;
        }

        internal static void EndFrame(string[] names)
        {
            if (!_measuring || Time.realtimeSinceStartup < _startAt) return;
            _frames++;
            _fpsTime += Time.unscaledDeltaTime;
            // The frame that crosses _until is still counted before the report is produced.
            if (Time.realtimeSinceStartup < _until) return;
            _measuring = false;

            var sb = new System.Text.StringBuilder();
            // For example, 300 frames over 5 seconds gives 60 FPS; Mathf.Max(1, _frames) keeps the
            // per-frame averages from dividing by zero.
            float fps = _fpsTime > 0f ? _frames / _fpsTime : 0f;
            double total = 0;
            for (int i = 0; i < _sum.Length; i++) total += _sum[i];
            sb.Append(Lang.F("perf.fps", "Average FPS {0:F0} | mod (systems) {1:F3} ms/frame",
                fps, total / Mathf.Max(1, _frames)));
            Say(sb.ToString());

            // The 5 most expensive systems over the measurement.
            var order = new List<int>();
            for (int i = 0; i < _sum.Length; i++) order.Add(i);
            // Sorts the indices by descending total time.
            order.Sort((a, b) => _sum[b].CompareTo(_sum[a]));
            sb.Clear();
            // Mathf.Min allows fewer than five systems.
            for (int k = 0; k < Mathf.Min(5, order.Count); k++)
            {
                int i = order[k];
                sb.Append(Lang.F("perf.sys", "{0} {1:F3}ms (peak {2:F1})  ",
                    names[i], _sum[i] / Mathf.Max(1, _frames), _max[i]));
            }
            Say(Lang.T("perf.top", "most expensive: ") + sb);

            int count = 0, live = 0;
            var byType = new Dictionary<string, int>();
            foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                // Only systems whose name starts with the mod prefix are counted; stripping the
                // prefix groups them by kind, so "ValheimSeasons_Dust" counts under "Dust".
                if (ps == null || !ps.name.StartsWith("ValheimSeasons")) continue;
                count++;
                live += ps.particleCount;
                string k = ps.name.Replace("ValheimSeasons_", "");
                byType[k] = byType.TryGetValue(k, out int n) ? n + 1 : 1;
            }
            sb.Length = 0;
            foreach (var kv in byType) sb.Append(kv.Key).Append(" x").Append(kv.Value).Append("  ");
            Say(Lang.F("perf.particles", "mod particles: {0} system(s), {1} live particle(s) | {2}", count, live, sb));

            Say(Lang.F("perf.textures", "textures generated in memory: {0}", SeasonPainter.GeneratedCount)
                + " | " + OffNow());
            Say(Lang.T("perf.hint",
                "tip: 'season perf flowers' (or textures/particles/all) turns off just that part to compare FPS."));
        }

        internal static void Toggle(Terminal ctx, string what)
        {
            _ctx = ctx;
            switch (what)
            {
                case "texturas": case "textures": case "textura": case "texture":
                    SetTextures(!NoTextures); break;
                case "flowers": case "flores": case "flor": case "grama": case "grass":
                    SetClutter(!NoClutter); break;
                case "efeitos": case "effects": case "particulas": case "partículas": case "particles":
                    SetEffects(!NoEffects); break;
                case "tudo": case "all":
                    // "all" turns all three off unless all are already off, in which case all
                    // three come back on.
                    bool on = !NoTextures || !NoClutter || !NoEffects;
                    SetTextures(on); SetClutter(on); SetEffects(on); break;
                default:
                    Say(Lang.T("perf.usage",
                        "usage: season perf | season perf <textures|flowers|particles|all>"));
                    return;
            }
            Say(OffNow() + Lang.T("perf.again", " (run it again to turn back on)"));
        }

        private static string OffNow()
        {
            string y = Lang.T("ui.yes", "yes"), n = Lang.T("ui.no", "no");
            return Lang.F("perf.off", "turned off now: textures={0} flowers={1} particles={2}",
                NoTextures ? y : n, NoClutter ? y : n, NoEffects ? y : n);
        }

        // Curated textures: off = restore vanilla.
        private static void SetTextures(bool off)
        {
            // Does nothing when the state is unchanged, so vanilla is not restored twice.
            if (off == NoTextures) return;
            NoTextures = off;
            if (off) SeasonVisuals.Restore();
            else SeasonVisuals.Apply();
        }

        // Flowers etc.: the mod's clutter is reset and the vanilla grass is
        // rebuilt around the player.
        private static void SetClutter(bool off)
        {
            if (off == NoClutter) return;
            NoClutter = off;
            // The mod clutter is reset in both directions. The grass is then rebuilt within 400
            // units of the player, or of the origin if there is no player, and any exception is
            // swallowed.
            SpringClutter.Reset();
            var cs = ClutterSystem.instance;
            var p = Player.m_localPlayer;
            if (cs != null) try
                {
                    cs.ResetGrass(p != null ? p.transform.position : Vector3.zero, 400f);
                }
                catch { }
        }

        // Mod's particle systems: on = destroy them and never let them be created.
        private static void SetEffects(bool off)
        {
            if (off == NoEffects) return;
            NoEffects = off;
            // Turning effects back on only clears the flag; nothing is recreated here.
            if (!off) return;
            SpringParticles.Reset();
            SwampSummer.Reset();
            PlainsSummer.Reset();
            MistSummer.Reset();
            FallEffects.Reset();
            WinterEffects.Reset();
        }

        private static void Say(string msg)
        {
            string tag = Lang.T("perf.tag", "[Performance] ");
            Plugin.Log.LogInfo(tag + msg);
            // Every message is always logged; the terminal write is skipped when there is no
            // context, and its exceptions are ignored.
            try { _ctx?.AddString(tag + msg); } catch { }
        }
    }
}
