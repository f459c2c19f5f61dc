// Stand-in for the game's language setup and its platform preferences.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Localization
{
    public static Localization m_instance;
    public string m_language = "English";

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public string GetSelectedLanguage() { return PlatformPrefs.GetString("language", "English"); }

    /// <summary>The game calls this when its language is set up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
    }

    /// <summary>Host-facing: the player picks a language in the game's settings.</summary>
    public static void SetLanguage(string language)
    {
        PlayerPrefs.SetString("language", language);
        instance.SetupLanguage(language);
    }
}

public static class PlatformPrefs
{
    public static string GetString(string key, string defaultValue) { return PlayerPrefs.GetString(key, defaultValue); }
}
