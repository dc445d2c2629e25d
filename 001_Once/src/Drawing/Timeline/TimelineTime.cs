using System;

namespace Once.Drawing.Timeline;

/// <summary>
/// An instant on the editor's timeline: a video time and how far into the hold of the pause at
/// that video time. Instants order by video first, then by pause.
/// </summary>
public readonly record struct TimelineTime(double Video, double Pause) : IComparable<TimelineTime>
{
    public TimelineTime(double video) : this(video, 0) { }

    public static TimelineTime Zero => default;

    public int CompareTo(TimelineTime other)
    {
        int byVideo = Video.CompareTo(other.Video);
        return byVideo != 0 ? byVideo : Pause.CompareTo(other.Pause);
    }

    public static bool operator <(TimelineTime left, TimelineTime right) => left.CompareTo(right) < 0;
    public static bool operator >(TimelineTime left, TimelineTime right) => left.CompareTo(right) > 0;
    public static bool operator <=(TimelineTime left, TimelineTime right) => left.CompareTo(right) <= 0;
    public static bool operator >=(TimelineTime left, TimelineTime right) => left.CompareTo(right) >= 0;
}
