namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// One shared set of the timeline's geometry, handed to every draw operation that needs it, so
/// each part can never drift out of step by being handed its own value of the same number.
/// </summary>
internal sealed record TimelineLayout
{
    public double RailWidthPx { get; init; } = 150;
    public double TickStripHeightPx { get; init; } = 26;
    public double PauseLaneHeightPx { get; init; } = 30;

    /// <summary>
    /// This is derived, not stored, so the ruler can never disagree with the sum of its two strips.
    /// With the defaults, 26 + 30 = 56.
    /// </summary>
    public double RulerHeightPx => TickStripHeightPx + PauseLaneHeightPx;
    public double RowHeightPx { get; init; } = 34;

    /// <summary>The height of a low row.</summary>
    public double LowRowHeightPx { get; init; } = 15;

    /// <summary>The bar's own height, or <c>null</c> for none given.</summary>
    public double? BarHeightPx { get; init; }

    /// <summary>The low row's own bar height, or <c>null</c> for none given.</summary>
    public double? LowBarHeightPx { get; init; }

    /// <summary>
    /// Null means no value was given. Readers decide their own fallback, unlike LowRailPicturePx,
    /// which defaults to 1.
    /// </summary>
    public System.Nullable<double> RailPicturePx { get; init; }

    public double LowRailPicturePx { get; init; } = 1;
}
