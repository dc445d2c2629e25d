using System;

namespace Once.Drawing.Timeline;

/// <summary>
/// The span a symbol or effect shows in, from one instant to another. An end at the
/// ±double.MaxValue sentinel is pinned: it follows the data extent, or stays open.
/// </summary>
public readonly record struct TimelineWindow(TimelineTime From, TimelineTime To)
{
    public static TimelineTime PinnedStart => new(double.MinValue, 0);
    public static TimelineTime PinnedEnd => new(double.MaxValue, 0);

    /// <summary>Both ends pinned: the whole timeline.</summary>
    public static TimelineWindow Whole => new(PinnedStart, PinnedEnd);

    /// <summary>Starts at an instant and runs to the pinned end.</summary>
    public static TimelineWindow PinnedTo(TimelineTime from) => new(from, PinnedEnd);

    public bool IsFromPinned => From.Video == double.MinValue;
    public bool IsToPinned => To.Video == double.MaxValue;

    /// <summary>The video time of the pause the window sits inside (both ends on one video frame).</summary>
    public double? PauseFrame =>
        !IsFromPinned && !IsToPinned && From.Video == To.Video ? From.Video : null;

    public bool Contains(TimelineTime time) => From <= time && time <= To;

    /// <summary>
    /// The window against a span: pinned ends take the span's ends, others are kept inside it.
    /// Null when nothing of the window is left. Without a span the window stands as it is.
    /// </summary>
    public TimelineWindow? Resolve(TimelineWindow? within)
    {
        if (within is not { } span) return this;
        var from = IsFromPinned || From < span.From ? span.From : From;
        var to = IsToPinned || To > span.To ? span.To : To;
        return from > to ? null : new TimelineWindow(from, to);
    }

    /// <summary>The window as a presentation span; pinned ends are infinite.</summary>
    public (double Start, double End) Presentation(PauseTimeline pauses) =>
        (IsFromPinned ? double.NegativeInfinity : pauses is null ? From.Video : pauses.ToPresentation(From),
         IsToPinned ? double.PositiveInfinity : pauses is null ? To.Video : pauses.ToPresentation(To));

    /// <summary>The smallest window covering both; null when both are null.</summary>
    public static TimelineWindow? Union(TimelineWindow? a, TimelineWindow? b)
    {
        if (a is not { } left) return b;
        if (b is not { } right) return a;
        return new TimelineWindow(left.From < right.From ? left.From : right.From,
                                  left.To > right.To ? left.To : right.To);
    }
}
