using System;

namespace ValheimSeasons
{
    // Versões de mod diferentes (protocolo, ou schema): mensagem amigável para quem conecta.
    internal class SeasonProtocolException : Exception
    {
        /// <summary>
        /// Thrown by SeasonState.Read when the protocol or schema differs; the text is localized
        /// through Lang.
        /// </summary>
        internal SeasonProtocolException() : base(Lang.T("ui.version_mismatch", "ValheimSeasons: your mod version is different from the server's. Update the mod for seasons to work.")) { }
    }
}
