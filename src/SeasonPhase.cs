/*
 * Turns the season state held by SeasonClient into transition values for the last days of a
 * season. Progress maps the remaining transition days plus the time of day to 0..1. Step cuts that
 * into whole steps, and the blend and presence properties weight the current and next season from
 * the step. Tick runs about once a second: it refreshes terrain when the step moves and advances a
 * stored vegetation stage, and it can hold increases until night.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    internal static class SeasonPhase
    {
        internal static int Steps => Mathf.Clamp(SeasonClient.Rules.TransitionSteps, 1, 24);

        /// <summary>
        /// Capped at one day under the season length, so each season keeps at least one day without
        /// any transition.
        /// </summary>
        private static int TransitionDays
        {
            get
            {
                int seasonDays = Mathf.Max(1, SeasonClient.Rules.DaysPerSeason);
                return Mathf.Clamp(SeasonClient.Rules.TransitionDays, 0, seasonDays - 1);
            }
        }

        internal static Season Next => (Season)(((int)SeasonClient.Current + 1) % 4);

        /// <summary>
        /// Returns -1 outside a transition or while the season is forced. With T transition days
        /// and L days left, the result is (T - 1 - L + time of day) / T; for T = 3 and L = 2 at
        /// midday this is 0.5 / 3 ≈ 0.17.
        /// </summary>
        internal static float Progress
        {
            get
            {
                if (!SeasonClient.HasState || SeasonClient.State.Forced) return -1f;
                int transition = TransitionDays;
                int daysLeft = SeasonClient.State.DaysLeft;
                if (transition <= 0 || daysLeft < 0 || daysLeft >= transition) return -1f;
                return Mathf.Clamp01((transition - 1 - daysLeft + DayFraction()) / transition);
            }
        }

        /// <summary>
        /// A value of 0 means no transition; otherwise the result is 1..Steps. With 6 steps, a
        /// progress of 0.1 gives floor(0.6) + 1 = 1.
        /// </summary>
        internal static int Step
        {
            get
            {
                if (!SeasonClient.Active) return 0;
                if (SeasonClient.Testing) return Mathf.Clamp(_testStep, 0, Steps);

                float progress = Progress;
                if (progress < 0f) return 0;
                return Mathf.Clamp(Mathf.FloorToInt(progress * Steps) + 1, 1, Steps);
            }
        }

        internal static float Blend
        {
            get
            {
                int step = Step;
                // With 6 steps, step 6 gives 6 / 7 ≈ 0.86, so the blend stays below 1 until the
                // season flips.
                return step <= 0 ? 0f : step / (Steps + 1f);
            }
        }

        /// <summary>
        /// A transition into or out of winter lags by a third of the steps and then stretches so it
        /// still ends at the full count. With 6 steps the delay is 2: step 2 gives 0, step 4 gives
        /// (4 - 2) × 6 / 4 = 3, and step 6 gives 6.
        /// </summary>
        internal static float LaggedStep(int step, Season cur)
        {
            if (step <= 0)
            {
                return 0f;
            }
            Season next = (Season)(((int)cur + 1) % 4);
            if (cur != Season.Winter && next != Season.Winter)
            {
                return step;
            }
            int total = Steps;
            int delay = Mathf.Max(1, total / 3);
            if (total <= delay)
            {
                return step;
            }
            return Mathf.Max(0f, (step - delay) * (float)total / (total - delay));
        }

        internal static float GroundBlend
        {
            get
            {
                int step = Step;
                return step <= 0 ? 0f : LaggedStep(step, SeasonClient.Current) / (Steps + 1f);
            }
        }

        internal static float SnowPresence
        {
            get
            {
                if (!SeasonClient.Active) return 0f;
                Season current = SeasonClient.Current;
                if (!Plugin.TransitionAmbience.Value) return current == Season.Winter ? 1f : 0f;
                if (current == Season.Winter) return 1f - GroundBlend;
                return Next == Season.Winter ? GroundBlend : 0f;
            }
        }

        internal static float WeatherBlend
        {
            get
            {
                float blend = Blend;
                // The square root lifts weather early in a transition: a blend of 0.25 becomes
                // 0.5.
                return blend <= 0f ? 0f : Mathf.Sqrt(blend);
            }
        }

        internal static bool FirstSnowNight
        {
            get
            {
                if (Next != Season.Winter || SeasonClient.Testing) return false;
                float progress = Progress;
                if (progress < 0f) return false;
                int transition = Mathf.Clamp(SeasonClient.Rules.TransitionDays, 0, Mathf.Max(1, SeasonClient.Rules.DaysPerSeason) - 1);
                // A progress below 1 / T means the world is still on the first of T transition
                // days.
                if (transition <= 0 || progress >= 1f / transition) return false;
                return DayFraction() > 0.72f;
            }
        }

        internal static float Presence(Season s)
        {
            if (!SeasonClient.Active) return 0f;
            Season current = SeasonClient.Current;
            if (!Plugin.TransitionAmbience.Value) return s == current ? 1f : 0f;
            float blend = Blend;
            if (s == current) return 1f - blend;
            if (s == Next) return blend;
            return 0f;
        }

        internal static int TargetVegStage => Step;

        /// <summary>
        /// Right after a season change, before Tick records it, this reports the new target instead
        /// of the old season's stage.
        /// </summary>
        internal static int WantedVegStage => SeasonClient.Current != _lastSeason ? TargetVegStage : _vegStage;

        private static int _vegStage;
        private static float _timer;
        private static int _lastStep = -1;
        /// <summary>
        /// The value -1 matches no season, so the first Tick after Reset takes the season-change
        /// path.
        /// </summary>
        private static Season _lastSeason = (Season)(-1);
        private static double _lastWorldTime = -1d;
        private static int _catchUp;

        internal static void Reset()
        {
            _lastStep = -1;
            _vegStage = 0;
            _testStep = 0;
            _lastWorldTime = -1;
            _catchUp = 0;
            _lastSeason = (Season)(-1);
        }

        internal static void Tick(float dt)
        {
            if (!SeasonClient.Active || Plugin.Headless || !SeasonVisuals.InWorld) return;
            _timer += dt;
            if (_timer < 1f) return;
            _timer = 0f;

            Season current = SeasonClient.Current;
            int step = Step;
            double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            // A jump of more than 120 s of world time between ticks, for example a sleep or a
            // reconnect, counts as a long absence. This lets vegetation catch up without waiting
            // for night. The server sends the new day only every 2 s, so the catch-up stays open
            // for the next few ticks.
            if (_lastWorldTime >= 0 && time - _lastWorldTime > 120) _catchUp = 4;
            bool longAbsence = _catchUp > 0;
            _catchUp = Mathf.Max(0, _catchUp - 1);
            _lastWorldTime = time;

            // A new season snaps the stage straight to its target and returns, so no terrain
            // refresh or arrival message fires for the flip itself.
            if (current != _lastSeason)
            {
                _lastSeason = current;
                _vegStage = TargetVegStage;
                _lastStep = step;
                return;
            }

            if (step != _lastStep)
            {
                int before = _lastStep;
                _lastStep = step;
                SeasonVisuals.RefreshTerrain();
                if (before <= 0 && step > 0 && Plugin.ShowMessages.Value && Player.m_localPlayer != null)
                {
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, Arrival(Next));
                }
            }

            int target = TargetVegStage;
            if (target != _vegStage)
            {
                // With SwapAtNight set, only forward moves wait for night; moves back down apply
                // at once.
                if (target > _vegStage && SeasonClient.Rules.SwapAtNight && !SeasonClient.Testing && !longAbsence && !IsNight()) return;
                _vegStage = target;
                SeasonVisuals.Apply();
            }
        }

        private static int _testStep = 0;

        internal static void SetTestStep(int step)
        {
            _testStep = Mathf.Clamp(step, 0, Steps);
            if (_testStep == 0)
            {
                _vegStage = 0;
            }
            // A timer above 1 makes the next Tick run at once instead of waiting out its second.
            _timer = 99f;
        }

        internal static string Arrival(Season next)
        {
            switch (next)
            {
                case Season.Winter: return Lang.T("near.winter", "The air grows cold... winter is coming");
                case Season.Spring: return Lang.T("near.spring", "The snow begins to melt");
                case Season.Summer: return Lang.T("near.summer", "The days grow warmer");
                default: return Lang.T("near.fall", "The wind shifts... fall is coming");
            }
        }

        /// <summary>
        /// With an 1800 s day and a world time of 4500 s, 4500 / 1800 = 2.5, so the result is 0.5.
        /// </summary>
        internal static float DayFraction()
        {
            EnvMan env = EnvMan.instance;
            if (env == null || ZNet.instance == null) return 0f;
            double length = System.Math.Max(1.0, env.m_dayLengthSec);
            double t = ZNet.instance.GetTimeSeconds() / length;
            return (float)(t - System.Math.Floor(t));
        }

        internal static bool IsNight()
        {
            // The result is cached per rendered frame, so repeated calls within one frame do a
            // single lookup.
            if (_nightFrame == Time.frameCount) return _night;
            _nightFrame = Time.frameCount;
            return _night = IsNightNow();
        }

        private static MethodInfo _isNight;
        private static bool _isNightLooked;
        private static int _nightFrame = -1;
        private static bool _night;

        private static bool IsNightNow()
        {
            try
            {
                if (!_isNightLooked)
                {
                    _isNightLooked = true;
                    _isNight = AccessTools.Method(typeof(EnvMan), "IsNight", System.Type.EmptyTypes);
                }
                if (_isNight != null) return (bool)_isNight.Invoke(_isNight.IsStatic ? null : EnvMan.instance, null);
            }
            catch
            {
            }
            // Used when IsNight is missing or throws: night is then the part of the day before
            // 0.22 or after 0.78.
            float df = DayFraction();
            return df < 0.22f || df > 0.78f;
        }
    }
}
