namespace ValheimSeasons
{
    // Biomas sem arte de estação (Montanha, Ashlands, Deep North): a estação some ali.
    internal static class SeasonBiomes
    {
        /// <summary>
        /// Needs an exact match: a value with several biome bits set is not excluded.
        /// </summary>
        internal static bool Excluded(Heightmap.Biome b) =>
               b == Heightmap.Biome.Mountain
            || b == Heightmap.Biome.AshLands
            || b == Heightmap.Biome.DeepNorth;

        internal static bool LocalPlayerExcluded()
        {
            var p = Player.m_localPlayer;
            // With no local player, such as on a server, nothing counts as excluded.
            return p != null && Excluded(p.GetCurrentBiome());
        }
    }
}
