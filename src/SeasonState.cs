namespace ValheimSeasons
{
    // Estado da estação: [protocolo][schema][estação][forçado][dias restantes][dia].
    // Mod de outra versão troca o protocolo ou o schema: a conexão cai como "versão errada", em
    // vez de ler lixo do pacote ou assumir estação errada.
    internal struct SeasonState
    {
        /// <summary>
        /// Changing the Write layout requires bumping this, or older peers misread the package.
        /// </summary>
        internal const int Protocol = 3;
        public Season Season;
        public bool Forced;
        public int DaysLeft;
        public int Day;

        internal void Write(ZPackage p)
        {
            p.Write(Protocol);
            p.Write(SeasonMechanics.Schema);
            p.Write((int)Season);
            p.Write(Forced);
            p.Write(DaysLeft);
            p.Write(Day);
        }

        internal static SeasonState Read(ZPackage p)
        {
            // Another protocol's layout is unknown, so its schema int is not read; on a mismatch the
            // caller drops the package.
            if (p.ReadInt() != Protocol || p.ReadInt() != SeasonMechanics.Schema)
                throw new SeasonProtocolException();
            return new SeasonState
            {
                Season = (Season)p.ReadInt(),
                Forced = p.ReadBool(),
                DaysLeft = p.ReadInt(),
                Day = p.ReadInt()
            };
        }

        /// <summary>
        /// Compares all fields; a change to DaysLeft or Day alone counts as a different state.
        /// </summary>
        internal bool SameAs(SeasonState o) =>
            Season == o.Season && Forced == o.Forced && DaysLeft == o.DaysLeft && Day == o.Day;
    }
}
