using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>Where the world stands inside the season: its phase (a quarter of the season each)
    /// and the time left until the next one, as the SeasonTimer setting shows it.</summary>
    internal static class SeasonClock
    {
        /// <summary>0..3; a locked season stays in its first phase.</summary>
        internal static int Phase()
        {
            if (!SeasonClient.HasState || SeasonClient.State.DaysLeft < 0) return 0;
            int len = Mathf.Max(1, SeasonClient.Rules.DaysPerSeason);
            float done = (len - 1 - SeasonClient.State.DaysLeft + SeasonPhase.DayFraction()) / len;
            return Mathf.Clamp(Mathf.FloorToInt(done * 4f), 0, 3);
        }

        private static readonly string[,] Phases =
        {
            { "Thaw", "The last snow melts from the fields.", "Awakening", "The land wakes from its long sleep.",
              "Bloom", "Flowers cover the meadows.", "Greening", "The forests stand in full leaf." },
            { "Rising", "The sun climbs higher every day.", "Growth", "The fields grow tall and green.",
              "Peak", "The sun burns at its height.", "Waning", "The long days begin to shorten." },
            { "Turning", "The first leaves turn to gold.", "Harvest", "The fields are ready to be reaped.",
              "Leaf fall", "The wind strips the trees bare.", "Dusk", "The days grow short and grey." },
            { "First frost", "Frost bites the morning air.", "Deep cold", "Snow buries the world.",
              "Silence", "The land lies still under the snow.", "Last cold", "The cold begins to loosen its grip." },
        };

        /// <summary>The phase's name and line, with no countdown (SeasonTimer = immersive).</summary>
        internal static string PhaseText()
        {
            int s = (int)SeasonClient.State.Season, ph = Phase();
            string key = "phase." + s + "." + ph;
            return Lang.T(key, Phases[s, ph * 2]) + " - " + Lang.T(key + ".line", Phases[s, ph * 2 + 1]);
        }

        internal static string Timer => (SeasonClient.Rules.Mech.SeasonTimer ?? "").Trim().ToLowerInvariant();

        /// <summary>What is ahead, as the timer shows it: the time to the next season, or the phase
        /// (immersive); a locked season says so.</summary>
        internal static string Outlook(string timer)
        {
            if (SeasonClient.State.Forced) return Lang.T("info.locked", "Locked by an admin ('season set auto' goes back to the cycle).");
            if (timer == "immersive") return PhaseText();
            return Lang.F("info.left", "{0} in {1}", SeasonText.Name((Season)(((int)SeasonClient.State.Season + 1) % 4)), TimeLeft(timer));
        }

        /// <summary>Time until the next season: in-game days ("days"), else real time (the world's
        /// clock runs in real seconds; sleeping speeds it up).</summary>
        internal static string TimeLeft(string timer)
        {
            int daysLeft = Mathf.Max(0, SeasonClient.State.DaysLeft);
            if (timer == "days")
                return daysLeft + 1 == 1 ? Lang.T("time.day", "1 day") : Lang.F("time.days", "{0} days", daysLeft + 1);
            double length = EnvMan.instance != null ? System.Math.Max(1L, EnvMan.instance.m_dayLengthSec) : 1800;
            int minutes = (int)((daysLeft + 1 - SeasonPhase.DayFraction()) * length / 60.0);
            return minutes >= 60 ? Lang.F("time.hm", "{0}h {1}min", minutes / 60, minutes % 60) : Lang.F("time.m", "{0}min", minutes);
        }
    }
}
