/*
 * Tests the plugin's language handling. With the Language setting on auto, the game's language
 * picks the messages, the name of the player's season effect and the config file comments.
 * Lang.Load reads a language file line by line, and Lang.T and Lang.F fall back to the given
 * English text for any key that is missing.
 */
using System.IO;
using Xunit;

namespace ValheimSeasons.Tests
{
    public class LangTests
    {
        [Fact]
        public void GameLanguagePortugueseGivesPortugueseTextsAndConfig()
        {
            TestHost.NewWorld();
            Assert.Equal("auto", Plugin.Language.Value);
            try
            {
                global::Localization.SetLanguage("Portuguese_Brazilian");
                Assert.Contains("Primavera, dia 1", TestHost.Type("season info"));
                // The season's effect the player holds takes the new name too.
                Assert.Equal("Primavera", global::Player.m_localPlayer.GetSEMan().GetStatusEffect(SeasonEffects.Hash(Season.Spring)).m_name);
                Assert.Contains("## Quantos dias de jogo dura cada estação", File.ReadAllText(Plugin.Cfg.ConfigFilePath));
            }
            finally { global::Localization.SetLanguage("English"); }
            // Switching back to English rewrites the config file's comments in English.
            Assert.Contains("## In-game days each season lasts", File.ReadAllText(Plugin.Cfg.ConfigFilePath));
        }

        [Fact]
        public void LoadReadsTheFileByItsRules()
        {
            Example.Host.LoadPlugin(TestHost.ConfigDir);
            string file = Path.Combine(Lang.Folder, "Test.txt");
            // The file mixes a comment line, a blank line, a line with no key, a line with no '=',
            // a quoted value with inner spaces, an escaped \n, an empty value and two format
            // strings.
            File.WriteAllText(file, "# a=comment\n\n=x\nno equals\n a.key = \"  spaced  \" \nb.key=one\\ntwo\nc.key=\n"
                + "d.key={1} de {0}\ne.key={2} de {0}\n");
            try
            {
                Lang.Load("Test");
                Assert.Equal("  spaced  ", Lang.T("a.key", "en"));
                Assert.Equal("one\ntwo", Lang.T("b.key", "en"));
                Assert.Equal("en", Lang.T("c.key", "en"));
                Assert.Equal("en", Lang.T("# a", "en"));
                Assert.Equal("en", Lang.T("", "en"));
                Assert.Equal("2 de 1", Lang.F("d.key", "{0} of {1}", 1, 2));
                // {2} does not fit two arguments, so the English format is used instead.
                Assert.Equal("1 of 2", Lang.F("e.key", "{0} of {1}", 1, 2));
                // An unknown language has no file, so every key falls back to its default.
                Lang.Load("Klingon");
                Assert.Equal("en", Lang.T("a.key", "en"));
            }
            finally
            {
                File.Delete(file);
                // The configured language is loaded again for later tests.
                Lang.Load(Plugin.Language.Value);
            }
        }
    }
}
