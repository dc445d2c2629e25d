using System;
using System.Collections.Generic;

namespace Once.Drawing.Timeline;

/// <summary>
/// Where playback holds (pauses) and the effective rate at which the
/// video plays between them (<see cref="Segments"/>), mapped onto a
/// presentation timeline.
///
/// The authored timeline — pauses and segments — is one immutable pair
/// of lists. Every query snapshots the pair once and then works on the
/// snapshot, and every structural edit builds the next pair, so one
/// query never mixes two versions.
/// </summary>
public sealed class PauseTimeline
{
    /// <summary>
    /// The shortest hold or duration a pause may take; edits below it are raised to it.
    /// </summary>
    public const double MinDuration = 0.2;
    public const double DefaultDuration = 5.0;
    /// <summary>
    /// Breakpoint kinds double as the sort order at one position: an ending segment, then a hold,
    /// then a starting segment, so a pause at a boundary holds at the rate in force after the
    /// earlier segment ends and before the next begins.
    /// </summary>
    const int EndBreak = 0;   // a segment stops applying
    const int HoldBreak = 1;  // a pause holds
    const int StartBreak = 2; // a segment starts applying

    /// <summary>
    /// A stored duration read back as a usable length: a missing or non-finite value falls to the
    /// fallback's magnitude, or to DefaultDuration when that is not finite either, and the result
    /// never drops below the minimum. For example a stored -3 gives 3, and a stored 0.05 gives 0.2.
    /// </summary>
    public static double StoredDuration(double? stored, double fallback, double minimum = MinDuration)
    {
        if (stored is not { } value || !double.IsFinite(value))
            return Math.Max(minimum, double.IsFinite(fallback) ? Math.Abs(fallback) : DefaultDuration);
        return Math.Max(minimum, Math.Abs(value));
    }
    public double FrameSeconds { get; set; } = 1.0 / 30.0;
    /// <summary>
    /// Half a frame, so two times on the same frame compare equal: at 30 fps this is about 0.0167
    /// s.
    /// </summary>
    public double AtTolerance => FrameSeconds / 2;

    /// <summary>
    /// Whether two instants are the same, their video and pause times
    /// each within half a frame.
    /// </summary>
    public bool SameMoment(TimelineTime a, TimelineTime b) =>
        Math.Abs(a.Video - b.Video) <= AtTolerance && Math.Abs(a.Pause - b.Pause) <= AtTolerance;

    /// <summary>A third of a frame.</summary>
    public double PlacementLead => FrameSeconds / 3;
    /// <summary>The authored presentation: every pause and every speed segment, one snapshot.</summary>
    sealed record Authored(List<PauseInterval> Pauses, List<SpeedSegment> Segments);
    /// <summary>
    /// Replaced whole on every structural edit rather than changed in place, so a query that copied
    /// this reference keeps a consistent pair.
    /// </summary>
    Authored _authored = new(new(), new());
    /// <summary>The authored pauses — one snapshot.</summary>
    public IReadOnlyList<PauseInterval> Pauses => _authored.Pauses;
    /// <summary>The authored speed segments — one snapshot.</summary>
    public IReadOnlyList<SpeedSegment> Segments => _authored.Segments;

    /// <summary>
    /// Reads the pair once so both counts come from the same snapshot.
    /// </summary>
    public bool IsEmpty { get { var s = _authored; return s.Pauses.Count == 0 && s.Segments.Count == 0; } }

    public PauseInterval At(double video) => At(_authored.Pauses, video, AtTolerance);

    /// <summary>
    /// The pause authored at a video time, found on a snapshot.
    /// </summary>
    static PauseInterval At(List<PauseInterval> pauses, double video, double tolerance)
    {
        // The first match wins, so with two pauses within half a frame the earlier in the list is
        // returned.
        for (var i = 0; i < pauses.Count; i++)
            if (Math.Abs(pauses[i].Video - video) <= tolerance) return pauses[i];
        return null;
    }

    /// <summary>
    /// The pause a symbol sits inside: the one its window's pause frame
    /// points at, or null when it has a data extent or rides the video.
    /// </summary>
    public PauseInterval HostOf(DrawingSymbol symbol) =>
        symbol.DataExtent(FrameSeconds) is not null ? null : HostOf(symbol.Window);

    /// <summary>
    /// A window with no pause frame rides the video and has no host.
    /// </summary>
    public PauseInterval HostOf(TimelineWindow window) =>
        window.PauseFrame is { } frame ? At(frame) : null;

    /// <summary>
    /// Null when no pause on the current snapshot carries this id.
    /// </summary>
    public PauseInterval Find(Guid id) => Find(_authored.Pauses, id);

    /// <summary>The pause with this identity on a snapshot.</summary>
    static PauseInterval Find(List<PauseInterval> pauses, Guid id)
    {
        for (var i = 0; i < pauses.Count; i++)
            if (pauses[i].Id == id) return pauses[i];
        return null;
    }
    public SpeedSegment FindSegment(Guid id) => FindSegment(_authored.Segments, id);

    /// <summary>The segment with this identity on a snapshot.</summary>
    static SpeedSegment FindSegment(List<SpeedSegment> segments, Guid id)
    {
        for (var i = 0; i < segments.Count; i++)
            if (segments[i].Id == id) return segments[i];
        return null;
    }

    /// <summary>
    /// Every pause a playhead moving from one video time to another
    /// passes, in order.
    /// </summary>
    public List<PauseInterval> Crossed(double from, double to)
    {
        // Lower bound is exclusive by half a frame so the pause the playhead already sits on is
        // not crossed again; upper bound is inclusive so a pause reached exactly on the target
        // frame counts.
        var pauses = _authored.Pauses;
        var tolerance = AtTolerance;
        var crossed = new List<PauseInterval>();
        for (var i = 0; i < pauses.Count; i++)
        {
            var video = pauses[i].Video;
            // The result keeps list order, which is video order while the pauses stay sorted, so
            // the first entry is the nearest pause ahead.
            if (video > from + tolerance && video <= to + tolerance) crossed.Add(pauses[i]);
        }
        return crossed;
    }
    /// <summary>
    /// Where a segment stops applying: its own end, or the next
    /// segment's start when that comes first.
    /// </summary>
    static double EffectiveEnd(List<SpeedSegment> segments, int index) =>
        index + 1 < segments.Count ? Math.Min(segments[index].End, segments[index + 1].Video) : segments[index].End;

    /// <summary>
    /// The video end of a segment — where it stops applying, which is
    /// its own end unless a later segment takes over first. NaN if the
    /// id matches no segment.
    /// </summary>
    public double SegmentEnd(Guid id)
    {
        var segments = _authored.Segments;
        for (var i = 0; i < segments.Count; i++)
            if (segments[i].Id == id) return EffectiveEnd(segments, i);
        return double.NaN;
    }

    /// <summary>The segment covering a video time, if any.</summary>
    public SpeedSegment SegmentAt(double video)
    {
        var segments = _authored.Segments;
        var tolerance = AtTolerance;
        for (var i = 0; i < segments.Count; i++)
            if (segments[i].Video - tolerance <= video && video < EffectiveEnd(segments, i) - tolerance) return segments[i];
        return null;
    }

    /// <summary>The rate of playback at a video time — 1 outside every segment.</summary>
    public double RateAt(double video) => SegmentAt(video)?.Rate ?? 1d;

    /// <summary>
    /// How long the span between two video times takes on the
    /// presentation timeline, given the segments over it.
    /// </summary>
    public double Stretched(double from, double to) => Stretched(_authored.Segments, from, to);

    /// <summary>
    /// How long a span between two video times takes on a snapshot's
    /// segments, each effective to where it stops applying.
    /// </summary>
    static double Stretched(List<SpeedSegment> segments, double from, double to)
    {
        // Starts from the plain 1× span and adds, for each overlapping segment, the extra time its
        // rate costs. For example 2 s at rate 0.5 adds 2 × (2 − 1) = 2 s, taking 4 s in all; at
        // rate 2 it adds 2 × (0.5 − 1) = −1 s, taking 1 s.
        var total = to - from;
        for (var i = 0; i < segments.Count; i++)
        {
            var overlap = Math.Min(to, EffectiveEnd(segments, i)) - Math.Max(from, segments[i].Video);
            // A segment that does not overlap gives a zero or negative overlap and is skipped.
            if (overlap > 0) total += overlap * (1d / segments[i].Rate - 1d);
        }
        return total;
    }

    /// <summary>
    /// Where an instant lands on the mapped timeline: the stretch of
    /// every segment behind it plus the holds of every pause it has
    /// passed. An instant inside a pause's hold maps onto it.
    /// </summary>
    public double ToPresentation(TimelineTime time) => ToPresentation(_authored, time, AtTolerance);

    /// <summary>
    /// The mapped time of an instant over one snapshot's pauses and
    /// segments; of the pause at the instant's video only the hold
    /// already spent counts.
    /// </summary>
    static double ToPresentation(Authored authored, TimelineTime time, double tolerance)
    {
        var pauses = authored.Pauses;
        var held = 0d;
        var found = false;
        for (var i = 0; i < pauses.Count; i++)
        {
            var pause = pauses[i];
            // Pauses strictly before the instant count in full; pauses after it count nothing.
            if (pause.Video < time.Video - tolerance) held += pause.Duration;
            else if (!found && Math.Abs(pause.Video - time.Video) <= tolerance)
            {
                // Only the first pause within tolerance contributes the hold already spent; the
                // spent part is clamped so a value outside the hold never counts more than the
                // pause or less than zero.
                held += Math.Clamp(time.Pause, 0, pause.Duration);
                found = true;
            }
        }
        return Stretched(authored.Segments, 0, time.Video) + held;
    }

    /// <summary>
    /// The video instant a presentation time lands on: the inverse of
    /// <see cref="ToPresentation"/>. A presentation time inside a
    /// pause's hold is video at the pause, deep into its hold.
    /// </summary>
    public TimelineTime FromPresentation(double presentation) =>
        FromPresentation(presentation, Guid.Empty);

    /// <summary>
    /// The video instant a presentation time lands on with one
    /// segment's rate left out, so an edit that moves or rescales that
    /// segment inverts against the mapping it is replacing.
    /// </summary>
    public TimelineTime FromPresentation(double presentation, Guid excluded)
    {
        var authored = _authored;
        var segments = authored.Segments;
        // The excluded segment is removed from a copy so the snapshot's list stays untouched.
        if (FindSegment(segments, excluded) is not null)
        {
            segments = new List<SpeedSegment>(segments);
            segments.RemoveAll(segment => segment.Id == excluded);
        }
        var rate = 1d;
        var video = 0d;
        var pres = 0d;
        var held = 0d;
        foreach (var (position, kind, duration) in Breakpoints(authored.Pauses, segments, excluded))
        {
            // The presentation time of each breakpoint is recomputed from the start with the
            // remaining segments, then the holds passed so far are added.
            var stretched = Stretched(segments, 0, position);
            var at = stretched + held;
            // The target falls before this breakpoint, so it lies in the run since the previous
            // one, at that run's rate. For example a target 1 s past the previous breakpoint at
            // rate 0.5 gives 0.5 s of video.
            if (presentation < at) return new(video + (presentation - pres) * rate, 0);

            video = position;
            pres = at;

            switch (kind)
            {
                // A segment stops applying: playback runs at 1× from there on.
                case EndBreak: rate = 1; break;
                // A pause holds still, the rest of its hold still ahead.
                case HoldBreak:
                {
                    var end = stretched + (held + duration);
                    if (presentation <= end)
                        return new(video, presentation == end ? duration : Math.Min(presentation - pres, duration));
                    held += duration;
                    pres += duration;
                    break;
                }
                // A segment starts applying: every span until its end runs at its rate.
                case StartBreak: rate = duration; break;
            }
        }
        // Past every breakpoint the remainder runs at whatever rate the last breakpoint left,
        // normally 1 after a segment's end.
        return new(video + (presentation - pres) * rate, 0);
    }

    /// <summary>
    /// The video positions where behaviour changes — a pause's start
    /// or a segment's boundaries — in video order.
    /// </summary>
    static List<(double Position, int Kind, double Duration)> Breakpoints(
        List<PauseInterval> pauses, List<SpeedSegment> segments, Guid excluded)
    {
        var points = new List<(double Position, int Kind, double Duration)>();
        foreach (var pause in pauses)
            if (pause.Id != excluded) points.Add((pause.Video, HoldBreak, pause.Duration));
        for (var i = 0; i < segments.Count; i++)
        {
            // Segments are clamped to non-negative video, and one with nothing left after clamping
            // or cut short to nothing gives no breakpoints.
            var from = Math.Max(0, segments[i].Video);
            var end = Math.Max(0, EffectiveEnd(segments, i));
            if (end <= from) continue;
            points.Add((from, StartBreak, segments[i].Rate));
            points.Add((end, EndBreak, 0));
        }
        // Equal positions order by kind, as laid out where the kinds are declared.
        points.Sort((left, right) => left.Position != right.Position
            ? left.Position.CompareTo(right.Position) : left.Kind.CompareTo(right.Kind));
        return points;
    }

    /// <summary>
    /// The video time a presentation time lands on when walking
    /// forward from a segment's start at that segment's rate, held by
    /// every pause passed on the way. The presentation time itself if
    /// the id matches no segment.
    /// </summary>
    public double SegmentEndAt(Guid id, double presentation)
    {
        var authored = _authored;
        var tolerance = AtTolerance;
        var segment = FindSegment(authored.Segments, id);
        if (segment is null) return presentation;
        var video = segment.Video;
        // Walks from the segment's own mapped start; pauses at or before it are skipped below.
        var pres = ToPresentation(authored, new(video, 0), tolerance);
        foreach (var pause in authored.Pauses)
        {
            if (pause.Video <= video - tolerance) continue;
            // Unlike the general mapping, every span after the start is scaled by this segment's
            // rate, even past its current end, so a drag that lengthens the segment sees the rate
            // it will have.
            var arrives = pres + (pause.Video - video) / segment.Rate;
            if (presentation <= arrives) break;
            video = pause.Video;
            pres = arrives + pause.Duration;
            // A presentation time inside a hold lands on that pause's video.
            if (presentation <= pres) return video;
        }
        return video + (presentation - pres) * segment.Rate;
    }

    /// <summary>
    /// The pause at a video time, creating one of the given default
    /// duration when none is there yet.
    /// </summary>
    public PauseInterval EnsureAt(double video, double defaultDuration)
    {
        // An existing pause within half a frame is returned unchanged and keeps its own duration.
        var existing = At(video);
        if (existing is not null) return existing;
        PauseInterval created = new()
        {
            Video = video,
            Duration = Math.Max(MinDuration, defaultDuration),
            AutoDelete = true,
            LengthBeforeSymbols = MinDuration,
        };
        Insert(created);
        return created;
    }

    public bool Insert(PauseInterval pause)
    {
        var authored = _authored;
        // Refused when another pause already sits within half a frame, so two pauses never share a
        // frame.
        if (At(authored.Pauses, pause.Video, AtTolerance) is not null) return false;
        _authored = authored with { Pauses = SortedWith(authored.Pauses, pause) };
        return true;
    }

    /// <summary>
    /// A new pauses list with one pause added at its video position —
    /// the stored list is immutable, so an edit builds the next one.
    /// </summary>
    static List<PauseInterval> SortedWith(List<PauseInterval> pauses, PauseInterval pause)
    {
        var result = new List<PauseInterval>(pauses);
        // Drops this same object first, so a moved pause is repositioned and not listed twice.
        result.Remove(pause);
        // Inserts before the first later pause, so a pause at an equal video goes after the ones
        // already there.
        var at = result.FindIndex(other => other.Video > pause.Video);
        if (at < 0) result.Add(pause);
        else result.Insert(at, pause);
        return result;
    }

    public bool Remove(Guid id)
    {
        var authored = _authored;
        var pauses = new List<PauseInterval>(authored.Pauses);
        var at = pauses.FindIndex(pause => pause.Id == id);
        if (at < 0) return false;
        pauses.RemoveAt(at);
        _authored = authored with { Pauses = pauses };
        return true;
    }

    public void SetDuration(Guid id, double duration)
    {
        var pause = Find(id);
        // The pause object is changed in place, so every snapshot holding it sees the new duration
        // at once; an unknown id does nothing.
        if (pause is not null) pause.Duration = Math.Max(MinDuration, duration);
    }

    /// <summary>
    /// Replaces the whole presentation at once, pauses and segments
    /// each sorted by video position.
    /// </summary>
    public void ReplaceAll(IEnumerable<PauseInterval> pauses, IEnumerable<SpeedSegment> segments)
    {
        var sorted = new List<PauseInterval>(pauses);
        // List.Sort is not stable, so the order of pauses at equal video is not kept.
        sorted.Sort((left, right) => left.Video.CompareTo(right.Video));
        var overlay = new List<SpeedSegment>(segments);
        overlay.Sort((left, right) => left.Video.CompareTo(right.Video));
        _authored = new(sorted, overlay);
    }

    /// <summary>
    /// Moves the pause to a video time of its own, refusing a position
    /// another pause already takes.
    /// </summary>
    public bool SetVideo(Guid id, double video)
    {
        var authored = _authored;
        var pause = Find(authored.Pauses, id);
        if (pause is null) return false;
        var target = Math.Max(0, video);
        var occupant = At(authored.Pauses, target, AtTolerance);
        if (occupant is not null && occupant.Id != id) return false;
        // The pause is changed in place before the new list is built, so older snapshots holding
        // this object see the new video too.
        pause.Video = target;
        _authored = authored with { Pauses = SortedWith(authored.Pauses, pause) };
        return true;
    }

    /// <summary>
    /// Whether a span would overlap any segment other than the excepted
    /// one.
    /// </summary>
    static bool Overlaps(List<SpeedSegment> segments, double video, double duration, Guid except, double tolerance)
    {
        var end = video + duration;
        for (var i = 0; i < segments.Count; i++)
        {
            var other = segments[i];
            // Checks against each other segment's own recorded end, not where the mapping stops
            // applying it. Spans meeting within half a frame do not count as overlapping.
            if (other.Id != except && other.Video < end - tolerance && video < other.End - tolerance) return true;
        }
        return false;
    }

    static List<SpeedSegment> SortedWith(List<SpeedSegment> segments, SpeedSegment segment)
    {
        var result = new List<SpeedSegment>(segments);
        // Removed by id, since segments are replaced by a changed copy made with "with" rather
        // than edited in place.
        result.RemoveAll(other => other.Id == segment.Id);
        var at = result.FindIndex(other => other.Video > segment.Video);
        if (at < 0) result.Add(segment);
        else result.Insert(at, segment);
        return result;
    }

    public bool InsertSegment(SpeedSegment segment)
    {
        var authored = _authored;
        if (Overlaps(authored.Segments, segment.Video, segment.Duration, segment.Id, AtTolerance)) return false;
        _authored = authored with { Segments = SortedWith(authored.Segments, segment) };
        return true;
    }

    public bool RemoveSegment(Guid id)
    {
        var authored = _authored;
        var segments = new List<SpeedSegment>(authored.Segments);
        if (segments.RemoveAll(segment => segment.Id == id) == 0) return false;
        _authored = authored with { Segments = segments };
        return true;
    }

    /// <summary>
    /// Moves a segment to a video position of its own, refusing one
    /// another segment already covers.
    /// </summary>
    public bool SetSegmentVideo(Guid id, double video)
    {
        var authored = _authored;
        var segment = FindSegment(authored.Segments, id);
        if (segment is null) return false;
        var target = Math.Max(0, video);
        if (Overlaps(authored.Segments, target, segment.Duration, id, AtTolerance)) return false;
        // Overlap is checked against the recorded duration at the new start.
        _authored = authored with { Segments = SortedWith(authored.Segments, segment with { Video = target }) };
        return true;
    }

    /// <summary>
    /// Moves a segment's start forwards or backwards, its end kept:
    /// the start holds between the end of the segment before and a
    /// 0.4 s span left to run, and a start beyond those bounds is
    /// clamped rather than refused — it moves as far as it can.
    /// </summary>
    public bool SetSegmentStart(Guid id, double video)
    {
        var authored = _authored;
        var segment = FindSegment(authored.Segments, id);
        if (segment is null) return false;
        // The previous segment's end is read from its recorded
        // duration, not from where the mapping stops applying it.
        var previous = 0d;
        foreach (var other in authored.Segments)
            if (other.Id != id && other.Video < segment.Video && other.End > previous)
                previous = other.End;
        // A segment keeps at least 0.4 s: with an end at 10 the start cannot pass 9.6.
        var latest = segment.End - 0.4;
        // Refused when the previous segment's end already lies past that latest start, since no
        // start would then keep both rules.
        if (previous > latest + AtTolerance) return false;
        var start = Math.Min(Math.Max(video, previous), latest);
        _authored = authored with { Segments = SortedWith(authored.Segments, segment with { Video = start, Duration = segment.End - start }) };
        return true;
    }

    /// <summary>
    /// Changes a segment's rate, stored the way
    /// <see cref="SpeedSegment.StoredRate"/> stores it; an unchanged
    /// rate is refused.
    /// </summary>
    public bool SetSegmentRate(Guid id, double rate)
    {
        var authored = _authored;
        var segment = FindSegment(authored.Segments, id);
        if (segment is null) return false;
        var stored = SpeedSegment.StoredRate(rate);
        if (stored == segment.Rate) return false;
        _authored = authored with { Segments = SortedWith(authored.Segments, segment with { Rate = stored }) };
        return true;
    }

    /// <summary>
    /// Resizes a segment from its end, bounded by the start of the next
    /// segment and refused when not even 0.4 s fits before it.
    /// </summary>
    public bool SetSegmentDuration(Guid id, double duration)
    {
        var authored = _authored;
        var segment = FindSegment(authored.Segments, id);
        if (segment is null) return false;
        var room = double.PositiveInfinity;
        foreach (var other in authored.Segments)
            if (other.Id != id && other.Video > segment.Video && other.Video - segment.Video < room) room = other.Video - segment.Video;
        var minimum = 0.4;
        if (minimum > room + AtTolerance) return false;
        // Never below 0.4 s and never past the next segment. For example 3 s asked with 2 s of
        // room gives 2 s.
        var bounded = Math.Max(minimum, Math.Min(duration, room));
        _authored = authored with { Segments = SortedWith(authored.Segments, segment with { Duration = bounded }) };
        return true;
    }

}
