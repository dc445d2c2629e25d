using System;
using Avalonia.Platform;
using SkiaSharp;

namespace Once.CoachBoard.UI.Helper;

/// <summary>Typefaces for text drawn with Skia.</summary>
public static class FontHelper
{
    /// <summary>The program's language code (e.g. "ja-JP"), set by the program at start.</summary>
    public static Func<string> GetLanguageCode { get; set; } = () => "en";

    /// <summary>
    /// The bundled Inter for "Inter", otherwise the installed family. For a language whose script
    /// the family lacks, a typeface of the system that covers it.
    /// </summary>
    public static SKTypeface LoadSKTypeface(string family)
    {
        SKTypeface? typeface = null;
        if (family == "Inter")
        {
            try
            {
                using var stream = AssetLoader.Open(new Uri("avares://Avalonia.Fonts.Inter/Assets/Inter-Regular.ttf"));
                typeface = SKTypeface.FromStream(stream);
            }
            catch (Exception)
            {
                // No Avalonia platform (or no asset): fall back to the installed fonts.
            }
        }
        typeface ??= SKTypeface.FromFamilyName(family) ?? SKTypeface.Default;

        string language = GetLanguageCode?.Invoke() ?? "";
        int sample = language.Split('-')[0] switch { "ja" => 'あ', "zh" => '中', "ko" => '한', "ru" or "uk" or "bg" => 'Ж', _ => 0 };
        if (sample != 0 && !typeface.ContainsGlyph(sample))
            typeface = SKFontManager.Default.MatchCharacter(family, new[] { language }, sample) ?? typeface;
        return typeface;
    }
}
