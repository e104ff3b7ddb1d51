using System.Globalization;

namespace DalraVel.Core;

/// <summary>
/// Looks keys up in the table of the current language, falling back to English and then to the
/// key itself.
/// </summary>
public static class Text
{
    public static AppLanguage Current { get; private set; } = Resolve(AppLanguage.Automatic);

    /// <summary>Automatic follows the user's UI culture, English where no table fits it.</summary>
    public static void Use(AppLanguage language) => Current = Resolve(language);

    public static string Get(string key)
    {
        if (TableOf(Current).TryGetValue(key, out var text)) return text;
        return English.Table.TryGetValue(key, out var english) ? english : key;
    }

    /// <summary>The name shown in the language list: each language in its own words.</summary>
    public static string NameOf(AppLanguage language) => language switch
    {
        AppLanguage.Italian => "Italiano",
        AppLanguage.Romanian => "Română",
        AppLanguage.English => "English",
        _ => Get("settings.language.automatic"),
    };

    private static AppLanguage Resolve(AppLanguage language)
    {
        if (language != AppLanguage.Automatic) return language;
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName switch
        {
            "it" => AppLanguage.Italian,
            "ro" => AppLanguage.Romanian,
            _ => AppLanguage.English,
        };
    }

    private static Dictionary<string, string> TableOf(AppLanguage language) => language switch
    {
        AppLanguage.Italian => Italian.Table,
        AppLanguage.Romanian => Romanian.Table,
        _ => English.Table,
    };
}
