using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Animation;

/// <summary>
/// The behaviours that describe how a <see cref="Symbols.Symbol"/> moves across the timeline,
/// a fixed point, a sequence of key frames, a follow along the ground.
/// </summary>
/// <remarks>
/// The base type is a plain class rather than a record: key frames are mutated in place by
/// editor handles, and a record's value equality would collide two unrelated instances that
/// happen to hold the same frames.
/// </remarks>
public abstract class AnimationBase : IAnimation
{
    /// <summary>
    /// Whose clock <see cref="GetPosition"/> reads.
    /// </summary>
    /// <remarks>
    /// Abstract rather than defaulted: each animation states its own.
    /// </remarks>
    public abstract TimeReference TimeReference { get; }

    /// <summary>
    /// The key frames, null for animations that carry none.
    /// </summary>
    /// <remarks>
    /// A new list after every change rather than one edited in place: ReactiveUI compares a bound
    /// property's old value to its new one, and the same instance on both sides reads as equal and
    /// suppresses the notification.
    /// </remarks>
    public abstract IReadOnlyList<KeyFrame> Frames { get; }

    /// <summary>A copy sharing no mutable state with this animation.</summary>
    public abstract IAnimation Clone();

    /// <summary>
    /// Where the symbol stands at <paramref name="clock"/>, given the position it is placed at.
    /// </summary>
    public abstract SKPoint GetPosition(double clock, SKPoint basePosition);

    /// <summary>
    /// Whether an animation moves its symbol: a terrain animation when it slides, any other one
    /// unless it is static or missing.
    /// </summary>
    public static bool Moves(IAnimation animation)
    {
        // Checked before the general rule, since a terrain animation moves only when it slides.
        if (animation is TerrainAnimation ground)
        {
            return ground.Slides;
        }

        // A null animation is treated as not moving rather than throwing.
        return animation is not null && animation is not StaticAnimation;
    }

    /// <summary>
    /// The terrain point a terrain animation holds at <paramref name="clock"/>; false for any other
    /// animation or where it holds none.
    /// </summary>
    public static bool TerrainPoint(IAnimation animation, double clock, out SKPoint terrain)
    {
        if (animation is TerrainAnimation moving && moving.TerrainPointAt(clock) is { } point)
        {
            terrain = point;
            return true;
        }

        terrain = default;
        return false;
    }

    /// <summary>
    /// Where an animation places its symbol at <paramref name="clock"/> from data of its own, or
    /// false where it carries none.
    /// </summary>
    /// <remarks>
    /// A terrain animation answers through its projection, and gives false without a projection or
    /// a terrain point; any other one answers with its position from a zero base.
    /// </remarks>
    public static bool DataPoint(IAnimation animation, double clock, out SKPoint point)
    {
        point = default;
        // An animation with no data extent, a static one or keyframes with no frames, has no point
        // of its own; the pad passed is irrelevant to that test.
        if (animation.DataExtent(0) is null)
        {
            return false;
        }

        if (animation is TerrainAnimation terrain)
        {
            // Any missing link, the projection, the terrain point or the projection's own answer,
            // makes the result false, with point left as set by the projection call or default.
            return terrain.Projection is { } projection
                && terrain.TerrainPointAt(clock) is { } onTerrain
                && projection.TerrainToScreen(onTerrain, clock, out point);
        }

        // A zero base, so for key frames this is just the frame position, not one offset by where
        // the symbol was placed.
        point = animation.GetPosition(clock, SKPoint.Empty);
        return true;
    }

    /// <summary>
    /// The span where this animation carries data of its own; null for animations that carry none.
    /// </summary>
    public virtual TimelineWindow? DataExtent(double frameSeconds)
    {
        return null;
    }
}
