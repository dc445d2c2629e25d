using SkiaSharp;
using Once.Drawing.Timeline;

namespace Once.Drawing.Animation;

/// <summary>
/// An ordered sequence of timed key frames interpolated between, like keyframes in
/// image tools. Before its first and after its last key frame it holds that frame's position,
/// and with no key frames it stays at the base position.
/// </summary>
public sealed class KeyframeAnimation : AnimationBase
{
    private List<KeyFrame> _frames = [];

    /// <summary>
    /// The clock these key frames are taken on.
    /// </summary>
    public TimeReference Reference { get; set; }

    /// <inheritdoc />
    public override TimeReference TimeReference => Reference;

    /// <summary>
    /// What every segment between two key frames eases by.
    /// </summary>
    public EasingKind SegmentEasing { get; set; }

    /// <inheritdoc />
    public override IReadOnlyList<KeyFrame> Frames => _frames;

    /// <summary>
    /// The frames to build the animation from, a copy sorted by time so that a timeline
    /// can be built in any order.
    /// </summary>
    public void Set(IEnumerable<KeyFrame> frames)
    {
        // Copied into a new list so a caller's later change to its own sequence cannot reach these
        // frames, and so Frames gets a new instance.
        var ordered = new List<KeyFrame>(frames);
        // List.Sort is not stable, so frames at the same time may come out in either order.
        ordered.Sort((left, right) => left.Time.CompareTo(right.Time));
        _frames = ordered;
    }

    /// <summary>Adds a frame, keeping the time order.</summary>
    public void Add(KeyFrame frame)
    {
        // A new list rather than an in-place insert, so bound views see a changed instance.
        var ordered = new List<KeyFrame>(_frames) { frame };
        ordered.Sort((left, right) => left.Time.CompareTo(right.Time));
        _frames = ordered;
    }

    /// <summary>
    /// Sets the position held at <paramref name="clock"/>: frames within <paramref name="within"/>
    /// of it take the position, or a new frame is added there.
    /// </summary>
    /// <remarks>
    /// Frames between the clock and the earliest frame less than <paramref name="clearBefore"/>
    /// before it are dropped, that earliest one kept; likewise after it, up to the latest frame
    /// less than <paramref name="clearAfter"/> after it.
    /// </remarks>
    public void SetAt(double clock, double within, SKPoint position, double clearBefore, double clearAfter)
    {
        // Infinity sentinels mean nothing is cleared on a side that has no qualifying frame.
        var nearestBefore = double.PositiveInfinity;
        var nearestAfter = double.NegativeInfinity;
        foreach (var frame in _frames)
        {
            var offset = frame.Time - clock;
            // Among frames outside the snap window but within clearBefore, the earliest is kept as
            // the bound; e.g. clock 10, frames at 8 and 9, clearBefore 3, gives 8 and drops 9.
            if (offset < -within && -offset < clearBefore && frame.Time < nearestBefore)
            {
                nearestBefore = frame.Time;
            }

            if (offset > within && offset < clearAfter && frame.Time > nearestAfter)
            {
                nearestAfter = frame.Time;
            }
        }

        var updated = new List<KeyFrame>(_frames.Count + 1);
        var written = false;
        foreach (var frame in _frames)
        {
            // Every frame inside the window takes the position, so several near frames all become
            // equal rather than merging into one.
            if (Math.Abs(frame.Time - clock) <= within)
            {
                updated.Add(new(frame.Time, position));
                written = true;
            }
            else
            {
                // Strict comparisons keep the bounding frame itself and anything beyond it.
                if (frame.Time > nearestBefore && frame.Time < clock)
                {
                    continue;
                }

                if (frame.Time > clock && frame.Time < nearestAfter)
                {
                    continue;
                }

                updated.Add(frame);
            }
        }

        if (!written)
        {
            // With no frame near the clock, a new one is taken exactly at the clock.
            updated.Add(new(clock, position));
        }

        // The replaced frames keep their times, so only the added frame can be out of place.
        updated.Sort((left, right) => left.Time.CompareTo(right.Time));
        _frames = updated;
    }

    /// <inheritdoc />
    public override IAnimation Clone()
    {
        var clone = new KeyframeAnimation { Reference = Reference, SegmentEasing = SegmentEasing };
        // Set copies the list, so the clone's frames are independent; KeyFrame is a value type.
        clone.Set(_frames);
        return clone;
    }

    /// <inheritdoc />
    public override TimelineWindow? DataExtent(double frameSeconds)
    {
        var frames = _frames;
        if (frames.Count == 0)
        {
            return null;
        }

        // Half a video frame either side, so a clock rounded to the nearest frame still lands
        // inside the extent.
        var pad = frameSeconds / 2;
        return new(new(frames[0].Time - pad), new(frames[^1].Time + pad));
    }

    /// <inheritdoc />
    public override SKPoint GetPosition(double clock, SKPoint basePosition)
    {
        var frames = _frames;
        if (frames.Count == 0)
        {
            return basePosition;
        }

        // A single frame is held for the whole timeline, the base position ignored.
        if (frames.Count == 1)
        {
            return frames[0].Position;
        }

        if (clock <= frames[0].Time)
        {
            return frames[0].Position;
        }

        if (clock >= frames[^1].Time)
        {
            return frames[^1].Position;
        }

        for (var i = 0; i < frames.Count - 1; i++)
        {
            var previous = frames[i];
            var next = frames[i + 1];
            // Inclusive ends, so a clock on a shared frame time uses the earlier segment, which
            // gives t of 1 and lands on that frame either way.
            if (clock < previous.Time || clock > next.Time)
            {
                continue;
            }

            var span = next.Time - previous.Time;
            // Two frames at the same time leave a zero span; t of 0 avoids dividing by it.
            var t = span <= 0 ? 0f : (float)((clock - previous.Time) / span);
            t = SegmentEasing.Apply(t);
            return new(
                previous.Position.X + ((next.Position.X - previous.Position.X) * t),
                previous.Position.Y + ((next.Position.Y - previous.Position.Y) * t));
        }

        // Reached only when a NaN clock fails every comparison above.
        return frames[^1].Position;
    }
}
