namespace Once.Drawing.Animation;

/// <summary>
/// The customisable intro, a movable's entrance: how it comes in, whether with its movement, by
/// fading or by expanding, and how long that lasts.
/// </summary>
public sealed class IntroSetting
{
    /// <summary>What happens when the movable enters: natural, fade, expand or none.</summary>
    public string Style { get; set; } = "natural";

    /// <summary>
    /// A chosen length, which <see cref="IntroOutroStyles"/> clamps into the range allowed for the
    /// style; null for that range's default.
    /// </summary>
    public double? Seconds { get; set; }

    /// <summary>A copy sharing no mutable state with this one.</summary>
    public IntroSetting Clone()
    {
        // The string and nullable double are values, so a field copy shares nothing.
        return new() { Style = Style, Seconds = Seconds };
    }
}

/// <summary>
/// The outro counterpart to <see cref="IntroSetting"/>, a movable's exit. The default
/// <see cref="Style"/> is none, the movable simply disappearing; fade or shrink are opted into,
/// and natural is accepted as well.
/// </summary>
public sealed class OutroSetting
{
    /// <summary>What happens when the movable exits: natural, fade, shrink or none.</summary>
    public string Style { get; set; } = "none";

    /// <summary>
    /// A chosen length, which <see cref="IntroOutroStyles"/> clamps into the range allowed for the
    /// style; null for that range's default.
    /// </summary>
    public double? Seconds { get; set; }

    /// <summary>A copy sharing no mutable state with this one.</summary>
    public OutroSetting Clone()
    {
        return new() { Style = Style, Seconds = Seconds };
    }
}

/// <summary>
/// The recognised entrance and exit treatments and the length each actually runs for.
/// </summary>
public static class IntroOutroStyles
{
    /// <summary>The movement itself brings the movable in or takes it out.</summary>
    public const string Natural = "natural";

    /// <summary>The movable fades in or out.</summary>
    public const string Fade = "fade";

    /// <summary>The movable grows in from a point.</summary>
    public const string Expand = "expand";

    /// <summary>The movable shrinks away to a point.</summary>
    public const string Shrink = "shrink";

    /// <summary>No treatment: the movable is simply there, or gone, at once.</summary>
    public const string None = "none";

    /// <summary>The default length, in seconds, of a treatment with no natural pace to lean on.</summary>
    public const double GenericDefault = 1;

    /// <summary>The shortest such a treatment may be made, in seconds.</summary>
    public const double GenericMin = 0.2;

    /// <summary>The longest such a treatment may be made, in seconds.</summary>
    public const double GenericMax = 5;

    /// <summary>The shortest a natural treatment may be made, as a fraction of its natural pace.</summary>
    public const double NaturalMinFactor = 0.5;

    /// <summary>The longest a natural treatment may be made, as a multiple of its natural pace.</summary>
    public const double NaturalMaxFactor = 2;

    /// <summary>The treatments an intro may be (unknown ones fall back to <see cref="Natural"/>).</summary>
    public static readonly string[] IntroKeys = { "natural", "fade", "expand", "none" };

    /// <summary>The treatments an outro may be (unknown ones fall back to <see cref="None"/>).</summary>
    public static readonly string[] OutroKeys = { "none", "fade", "shrink" };

    /// <summary>
    /// The intro key itself where recognised, else <see cref="Natural"/>.
    /// </summary>
    public static string CanonicalIntro(string key)
    {
        // Plain string comparison: keys are case-sensitive, so "Fade" falls back to natural.
        return key == Natural || key == Fade || key == Expand || key == None ? key : Natural;
    }

    /// <summary>
    /// The outro key itself where recognised, else <see cref="None"/>.
    /// </summary>
    public static string CanonicalOutro(string key)
    {
        // Natural is accepted here though it is absent from OutroKeys, which lists what the editor
        // offers.
        return key == None || key == Fade || key == Shrink || key == Natural ? key : None;
    }

    private static (double Default, double Min, double Max) Range(string canonicalKey, double naturalBase)
    {
        switch (canonicalKey)
        {
            // None allows no length at all; Effective then gives zero whatever is stored.
            case None:
                return (0, 0, 0);
            case Natural:
                // A natural range scales with the pace: a base of 0.8 gives default 0.8, min 0.4,
                // max 1.6.
                if (naturalBase > 0)
                {
                    return (naturalBase, naturalBase * NaturalMinFactor, naturalBase * NaturalMaxFactor);
                }
                return (0, 0, 0);
        }

        // Fade, expand and shrink all share the generic 1 second default within 0.2 to 5.
        return (GenericDefault, GenericMin, GenericMax);
    }

    private static double Effective((double Default, double Min, double Max) range, double? stored)
    {
        // A zero ceiling short-circuits to zero so a stored length is ignored; otherwise a stored
        // 10 with the generic range becomes 5.
        return range.Max <= 0 ? 0 : Math.Clamp(stored ?? range.Default, range.Min, range.Max);
    }

    /// <summary>
    /// The allowed range (default, floor, ceiling) of an intro's length for a given treatment.
    /// </summary>
    /// <remarks>
    /// <paramref name="naturalBase"/> is only consulted for <see cref="Natural"/>, where a zero or
    /// negative pace leaves nothing to lean on and the whole range comes back zero, as it does for
    /// <see cref="None"/>.
    /// </remarks>
    public static (double Default, double Min, double Max) IntroRange(string style, double naturalBase)
    {
        return Range(CanonicalIntro(style), naturalBase);
    }

    /// <summary>
    /// The same range for an outro.
    /// </summary>
    public static (double Default, double Min, double Max) OutroRange(string style, double naturalBase)
    {
        return Range(CanonicalOutro(style), naturalBase);
    }

    /// <summary>
    /// The intro length a setting asks for, without a natural pace to lean on: zero for none,
    /// the chosen length (or zero) for natural, else the chosen length clamped into the generic
    /// range, its default where nothing is chosen.
    /// </summary>
    public static double IntroSeconds(IntroSetting setting) => Chosen(CanonicalIntro(setting.Style), setting.Seconds);

    /// <summary>The outro counterpart to <see cref="IntroSeconds"/>.</summary>
    public static double OutroSeconds(OutroSetting setting) => Chosen(CanonicalOutro(setting.Style), setting.Seconds);

    private static double Chosen(string canonicalKey, double? stored) =>
        canonicalKey == Natural ? stored ?? 0 : Effective(Range(canonicalKey, 0), stored);

    /// <summary>
    /// The intro length actually run, the chosen one clamped into its allowed range, the range's default
    /// where nothing is chosen; zero where the range itself is zero.
    /// </summary>
    public static double EffectiveIntroSeconds(IntroSetting setting, double naturalBase)
    {
        return Effective(IntroRange(setting.Style, naturalBase), setting.Seconds);
    }

    /// <summary>
    /// The outro counterpart to <see cref="EffectiveIntroSeconds"/>.
    /// </summary>
    public static double EffectiveOutroSeconds(OutroSetting setting, double naturalBase)
    {
        return Effective(OutroRange(setting.Style, naturalBase), setting.Seconds);
    }
}
