namespace ValheimSeasons
{
    /// <summary>Shortcuts for the season mechanics: the rules in effect, the season
    /// state and whether the local player can be affected.</summary>
    internal static class Mech
    {
        internal static SeasonMechanics R => SeasonClient.Rules.Mech;
        internal static bool On => SeasonClient.Active;
        internal static Season S => SeasonClient.Current;

        /// <summary>True when the seasons are on and the local player is alive,
        /// on a client and outside an excluded biome.</summary>
        internal static bool LocalOk(out Player p)
        {
            p = Player.m_localPlayer;
            // Headless (a server without a local player) is always excluded, even if a player
            // object exists.
            return On && p != null && !p.IsDead() && !Plugin.Headless && !SeasonBiomes.Excluded(p.GetCurrentBiome());
        }

        internal static bool InInterior(Player p)
        {
            // Any exception while checking counts as outdoors.
            try { return p.InInterior(); }
            catch { return false; }
        }
    }
}
