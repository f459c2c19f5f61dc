/*
 * Gives each Season a localized display name and arrival phrase through Lang.T, with English
 * fallbacks. It also turns typed text in Portuguese or English into a Season. In both switches any
 * value other than Spring, Summer or Fall falls to the Winter text.
 */
namespace ValheimSeasons
{
    // Nomes das quatro estações, do HUD, do relatório e dos comandos, num lugar só.
    internal static class SeasonText
    {
        internal static string Name(Season s) => s switch
        {
            Season.Spring => Lang.T("season.spring", "Spring"),
            Season.Summer => Lang.T("season.summer", "Summer"),
            Season.Fall => Lang.T("season.fall", "Fall"),
            _ => Lang.T("season.winter", "Winter")
        };

        // Frase curta da chegada da estação.
        internal static string Arrival(Season s) => s switch
        {
            Season.Spring => Lang.T("arrive.spring", "Spring awakens the land"),
            Season.Summer => Lang.T("arrive.summer", "Summer warms the fields"),
            Season.Fall => Lang.T("arrive.fall", "Fall paints the forests"),
            _ => Lang.T("arrive.winter", "Winter covers the world in snow")
        };

        // Reconhece pt e en.
        internal static bool TryParse(string s, out Season season)
        {
            // Null becomes empty, and input is trimmed and lowercased, so " Inverno " matches
            // winter.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "primavera": case "spring": season = Season.Spring; return true;
                // Both the accented and the unaccented Portuguese spelling are accepted.
                case "verao": case "verão": case "summer": season = Season.Summer; return true;
                case "outono": case "autumn": case "fall": season = Season.Fall; return true;
                case "inverno": case "winter": season = Season.Winter; return true;
                // On no match the out value is Summer, so callers must check the return value
                // before using it.
                default: season = Season.Summer; return false;
            }
        }
    }
}
