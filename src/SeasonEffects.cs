using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>The season's status effect on the local player (SeasonalEffects): one effect named for
    /// the season, its icon drawn by SeasonIcons, its tooltip the time left. It changes no stat.</summary>
    internal static class SeasonEffects
    {
        private static readonly StatusEffect[] _effects = new StatusEffect[4];
        private static float _timer = 1f;

        internal static int Hash(Season s) => ("ValheimSeasons_" + s).GetStableHashCode();

        private static readonly Color[] Tints =
        {
            new Color(0.55f, 0.9f, 0.45f), new Color(1f, 0.8f, 0.25f), new Color(0.9f, 0.5f, 0.2f), new Color(0.75f, 0.88f, 1f)
        };

        private static StatusEffect Effect(Season s)
        {
            StatusEffect e = _effects[(int)s];
            if (e == null)
            {
                e = _effects[(int)s] = ScriptableObject.CreateInstance<StatusEffect>();
                e.name = "ValheimSeasons_" + s;
                e.m_icon = SeasonIcons.Load(s.ToString()) ?? SeasonIcons.Make(s.ToString(), Tints[(int)s]);
                Object.DontDestroyOnLoad(e);
            }
            e.m_name = SeasonText.Name(s);
            return e;
        }

        internal static void Tick(float dt)
        {
            Player p = Player.m_localPlayer;
            if (p == null || Plugin.Headless || p.GetSEMan() == null) return;
            SEMan se = p.GetSEMan();
            bool on = SeasonClient.Active && SeasonClient.Rules.Effects;
            Season cur = SeasonClient.Current;
            // Once a second for the tooltip, or at once when the season's effect is missing.
            _timer += dt;
            if (_timer < 1f && (!on || se.HaveStatusEffect(Hash(cur)))) return;
            _timer = 0f;
            for (int i = 0; i < 4; i++)
                if ((!on || i != (int)cur) && se.HaveStatusEffect(Hash((Season)i))) se.RemoveStatusEffect(Hash((Season)i), true);
            if (!on) return;
            StatusEffect e = Effect(cur);
            e.m_tooltip = SeasonClock.Outlook(SeasonClock.Timer);
            StatusEffect held = se.GetStatusEffect(Hash(cur)) ?? se.AddStatusEffect(e, true, 0, 0f, -1);
            if (held != null) { held.m_name = e.m_name; held.m_tooltip = e.m_tooltip; }
        }

        /// <summary>Takes the season's effect and the plugin's Chill, Refresh and Warm off the player.</summary>
        internal static void RemoveAll(Player p)
        {
            SEMan se = p != null ? p.GetSEMan() : null;
            if (se == null) return;
            for (int i = 0; i < 4; i++) se.RemoveStatusEffect(Hash((Season)i), true);
            se.RemoveStatusEffect(Survival.ChillHash, true);
            se.RemoveStatusEffect(Survival.RefreshHash, true);
            se.RemoveStatusEffect(Survival.WarmHash, true);
        }
    }
}
