using System.Text.Json.Serialization;
using Once.Drawing.Animation;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Compounds;

/// <summary>
/// A waypoint of a composite polyline: a position and the animation that drives it over the clock.
/// A <see cref="StaticAnimation"/> leaves it where it was placed, a <see cref="TerrainAnimation"/>
/// reveals as its samples appear.
/// </summary>
public sealed class PolyNode
{
    /// <summary>
    /// Where the vertex sits.
    /// </summary>
    public SKPoint Center { get; set; }

    /// <summary>What drives this vertex over the clock.</summary>
    public IAnimation Animation { get; set; } = new StaticAnimation();

    /// <summary>Grab-point offset from an animated <see cref="Center"/>, in render space.</summary>
    public SKPoint Offset { get; set; }

    /// <summary>
    /// For a tracked vertex, the board-space region its track is bound to, if any.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SKRect? Region { get; set; }

    /// <summary>
    /// True when the vertex tracks something rather than holding a fixed point.
    /// </summary>
    [JsonIgnore]
    public bool IsTracked => Animation is not StaticAnimation;

    public PolyNode Clone() => new()
    {
        Center = Center,
        Animation = Animation.Clone(),
        Offset = Offset,
        Region = Region,
    };

    /// <summary>
    /// A static vertex is shifted by the whole-symbol nudge. A tracked vertex is held where it is
    /// at the clock (plus its grab offset) and frozen to a <see cref="StaticAnimation"/>.
    /// </summary>
    public void Hold(SKPoint symbolDelta, double clock, bool hasData)
    {
        if (!IsTracked)
        {
            // A static vertex only moves with the whole symbol; its grab offset is not used.
            Center = new SKPoint(Center.X + symbolDelta.X, Center.Y + symbolDelta.Y);
            return;
        }

        // Without data, or when the animation yields no point at this clock, the stored centre is
        // used as the held point.
        var point = hasData && AnimationBase.DataPoint(Animation, clock, out var dataPoint) ? dataPoint : Center;
        Center = new SKPoint(point.X + Offset.X, point.Y + Offset.Y);
        if (Region is SKRect rect)
        {
            // The region is shifted by the negated grab offset after the offset has been folded
            // into Center, and that offset is then cleared.
            rect.Offset(-Offset.X, -Offset.Y);
            Region = rect;
        }
        // Freezing to static makes IsTracked false, so calling Hold again only applies the nudge.
        Animation = new StaticAnimation();
        Offset = new SKPoint();
    }

    /// <summary>Hands the field projection to a terrain vertex. Harmless to re-set every frame.</summary>
    public void WireProjection(IFieldProjection map)
    {
        if (Animation is TerrainAnimation terrain)
            terrain.Projection = map;
    }

    /// <summary>
    /// False while a terrain-tracking vertex has no sample yet, so its segments must wait rather
    /// than render at the raw ground position. Always true for a non-terrain vertex.
    /// </summary>
    public bool IsPlaced(IFieldProjection? map, double clock) =>
        Animation is not TerrainAnimation terrain || terrain.IsPlaced(map, clock);
}
