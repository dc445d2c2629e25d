namespace Once.VideoAnalyser.Localization;

/// <summary>
/// Texts of the user interface by key, in the chosen language. No texts ship with the program, so
/// every key shows as itself.
/// </summary>
public static class Labels
{
    private const string DefaultLanguageCode = "en-GB";

    private static volatile string languageCode = DefaultLanguageCode;

    /// <summary>
    /// The text of <paramref name="key"/> in the current language; a key without a text is shown
    /// as it is.
    /// </summary>
    public static string GetLabel(string key)
    {
        return key ?? string.Empty;
    }

    public static string GetLanguageCode()
    {
        return languageCode;
    }

    /// <summary>
    /// Switches the language; an empty code falls back to en-GB.
    /// </summary>
    public static void SetLanguageCode(string code)
    {
        languageCode = string.IsNullOrWhiteSpace(code) ? DefaultLanguageCode : code.Trim();
    }

    /// <summary>
    /// Applies the language stored in the settings.
    /// </summary>
    public static void Init()
    {
        SetLanguageCode(Infrastructure.AppSettings.Get(Infrastructure.AppSettings.Key.CurrentLanguageCode));
    }
}
