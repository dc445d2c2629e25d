using System;

namespace Once.Drawing.Timeline;

// A pause is a video instant where image time holds for a duration.
public sealed class PauseInterval
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Video { get; set; }
    public double Duration { get; set; }
    public bool AutoDelete { get; set; }
    public double? LengthBeforeSymbols { get; set; }
}

// One piece of timeline speed. The piece ends at Video + Duration.
public sealed record SpeedSegment(Guid Id, double Video, double Duration, double Rate)
{
    public const double MinDuration = 0.4;
    public const double MinRate = 0.1;
    public const double MaxRate = 32;

    /// <summary>
    /// Duration is not checked against MinDuration here, so End can equal Video.
    /// </summary>
    public double End => Video + Duration;

    public static SpeedSegment Create(double video, double duration, double rate) =>
        new(Guid.NewGuid(), video, duration, rate);

    /// <summary>
    /// Null, zero, negative, NaN and infinite values all fall back to normal speed 1. Valid rates
    /// are clamped, e.g. 50 becomes 32 and 0.05 becomes 0.1.
    /// </summary>
    public static double StoredRate(double? stored) =>
        stored is > 0 and var rate && double.IsFinite(rate)
        ? Math.Clamp(rate, MinRate, MaxRate)
        : 1;
}
