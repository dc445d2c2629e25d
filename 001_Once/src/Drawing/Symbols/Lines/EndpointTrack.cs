/*
 * Holds the tracking state for one line endpoint: an animation that can move it, a user offset
 * added on top, and an optional region. When the animation is a `StaticAnimation`, the endpoint
 * counts as untracked, and every method falls back to the authored point plus the symbol's delta.
 * Otherwise the position comes from `Animation.GetPosition`, and edits change `Offset` instead of
 * the authored point. `Hold` bakes the current tracked position into a plain point and resets the
 * track to untracked.
 */
using System;
using Once.Drawing.Editing;
using Once.Drawing.Animation;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;

public sealed class EndpointTrack
{
    public IAnimation Animation { get; set; } = new StaticAnimation();

    public SKPoint Offset { get; set; }

    public SKRect? Region { get; set; }

    /// <summary>
    /// False only for `StaticAnimation`, which is the value after construction and after `Hold`.
    /// </summary>
    public bool IsTracked => Animation is not StaticAnimation;

    /// <summary>
    /// `Offset` and `Region` are structs, so assignment copies them; the animation is copied
    /// through its own `Clone`.
    /// </summary>
    public EndpointTrack Clone() => new()
    {
        Animation = Animation.Clone(),
        Offset = Offset,
        Region = Region
    };

    /// <summary>
    /// Only a terrain animation takes the projection; any other animation is left as it is.
    /// </summary>
    public void WireProjection(IFieldProjection map)
    {
        if (Animation is TerrainAnimation terrain)
            terrain.Projection = map;
    }

    /// <summary>
    /// Any animation that is not terrain-based counts as placed at every clock value.
    /// </summary>
    public bool IsPlaced(IFieldProjection map, double clock) =>
        Animation is not TerrainAnimation terrain || terrain.IsPlaced(map, clock);

    public TimelineWindow? DataExtent(double frameSeconds) =>
        IsTracked ? Animation.DataExtent(frameSeconds) : null;

    public static TimelineWindow? TrackedExtent(EndpointTrack start, EndpointTrack end, double frameSeconds) =>
        TimelineWindow.Union(start.DataExtent(frameSeconds), end.DataExtent(frameSeconds));

    /// <summary>
    /// With no extent (untracked, or the animation reports none), `?? true` makes the endpoint
    /// count as keyed at every time.
    /// </summary>
    public bool KeyedAt(double videoTime) =>
        DataExtent(0)?.Contains(new TimelineTime(videoTime, 0)) ?? true;

    /// <summary>
    /// Display position: untracked gives authored + symbolDelta, e.g. (10,10) + (5,0) = (15,10);
    /// tracked gives the animated point plus the `offset` argument, not the `Offset` property.
    /// </summary>
    public SKPoint Effective(SKPoint authored, SKPoint symbolDelta, double clock, SKPoint offset)
    {
        if (!IsTracked)
            return new SKPoint(authored.X + symbolDelta.X, authored.Y + symbolDelta.Y);
        var position = Animation.GetPosition(clock, authored);
        return new SKPoint(position.X + offset.X, position.Y + offset.Y);
    }

    /// <summary>
    /// Same tracked point as `Effective` but with symbolDelta taken off, so adding the delta back
    /// matches it: animated (40,20), offset (2,2), delta (5,0) gives (37,22), and (37,22) + (5,0) =
    /// (42,22).
    /// </summary>
    public SKPoint Authored(SKPoint authored, double clock, SKPoint offset, SKPoint symbolDelta)
    {
        if (!IsTracked)
            return authored;
        var position = Animation.GetPosition(clock, authored);
        return new SKPoint(position.X + offset.X - symbolDelta.X, position.Y + offset.Y - symbolDelta.Y);
    }

    /// <summary>
    /// A tracked endpoint keeps its authored point, because the animation sets the base position;
    /// the move is added to `Offset` instead.
    /// </summary>
    public SKPoint MoveBy(SKPoint authored, SKPoint delta)
    {
        if (!IsTracked)
            return new SKPoint(authored.X + delta.X, authored.Y + delta.Y);
        Offset = new SKPoint(Offset.X + delta.X, Offset.Y + delta.Y);
        return authored;
    }

    /// <summary>
    /// The result uses the animation's data point when `hasData` is set and one exists at `clock`,
    /// else the authored point. It is computed before the animation is reset, because the reset
    /// discards that data.
    /// </summary>
    public SKPoint Hold(SKPoint authored, SKPoint symbolDelta, double clock, bool hasData, SKPoint offset)
    {
        if (!IsTracked)
            return new SKPoint(authored.X + symbolDelta.X, authored.Y + symbolDelta.Y);
        var point = hasData && AnimationBase.DataPoint(Animation, clock, out var data) ? data : authored;
        var result = new SKPoint(point.X + offset.X, point.Y + offset.Y);
        if (Region is { } region)
        {
            // `SKRect` is a struct, so `Offset` changes only the local copy; the next line writes
            // it back.
            region.Offset(-offset.X, -offset.Y);
            Region = region;
        }
        Animation = new StaticAnimation();
        Offset = default;
        return result;
    }

    /// <summary>
    /// Each setter writes into this track and then calls `invalidate`. A hit is a delta no longer
    /// than `grab`: with grab 6, delta (3,4) has length 5 and hits.
    /// </summary>
    public TrackedTarget Target(SKPoint authored, int index, float grab, Action invalidate) => new(
        Animation,
        authored,
        Offset,
        TrackedTarget.IndexedOffsetKey(index),
        Region,
        region => { Region = region; invalidate(); },
        offset => { Offset = offset; invalidate(); },
        delta => MathF.Sqrt(delta.X * delta.X + delta.Y * delta.Y) <= grab,
        animation => { Animation = animation; invalidate(); });

    /// <summary>
    /// Untracked handles edit the authored point through `setAuthored`. Tracked handles show the
    /// same point as `Authored` and solve for `Offset` on drag, using the animated position sampled
    /// once at `clock`.
    /// </summary>
    public EditHandle Handle(SKPoint authored, Action<SKPoint> setAuthored, string key, double clock, SKPoint offset, SKPoint symbolDelta, Action invalidate)
    {
        if (!IsTracked)
            return new EditHandle(HandleKind.Point, authored, setAuthored, key, false, EditHandle.AtPointer);
        var animated = Animation.GetPosition(clock, authored);
        var displayed = new SKPoint(animated.X + offset.X - symbolDelta.X, animated.Y + offset.Y - symbolDelta.Y);
        return new EditHandle(
            HandleKind.Point,
            displayed,
            dragged =>
            {
                // Makes the displayed point equal the dragged one: animated (40,20), delta (5,0),
                // dragged (37,25) give Offset (2,5), and 40+2−5 = 37, 20+5 = 25.
                Offset = new SKPoint(dragged.X + symbolDelta.X - animated.X, dragged.Y + symbolDelta.Y - animated.Y);
                invalidate();
            },
            key,
            false,
            EditHandle.AtPointer);
    }
}
