using SkiaSharp;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// The geometry of a tracker's box, in [0;1] of the frame. The anchor is the point of the box a
/// symbol follows, as fractions of the box (e.g. (0.5, 1) the middle of its bottom edge). A box is
/// stored relative to its anchored point, so it can be placed again at a later position.
/// </summary>
public static class TrackBox
{
    /// <summary>A width x height box whose anchored point is at.</summary>
    public static SKRect Around(SKPoint at, float width, float height, SKPoint anchor)
        => SKRect.Create(at.X - width * anchor.X, at.Y - height * anchor.Y, width, height);

    public static SKPoint AnchoredPoint(SKRect box, SKPoint anchor)
        => new(box.Left + box.Width * anchor.X, box.Top + box.Height * anchor.Y);

    /// <summary>The box relative to its anchored point, as it is stored.</summary>
    public static SKRect StoredRegion(SKRect box, SKPoint anchor)
    {
        var at = AnchoredPoint(box, anchor);
        return SKRect.Create(box.Left - at.X, box.Top - at.Y, box.Width, box.Height);
    }

    /// <summary>A stored box placed with its anchored point at position, and its anchor.</summary>
    public static (SKRect Box, SKPoint Anchor) FromStored(SKPoint position, SKRect stored)
        => (SKRect.Create(position.X + stored.Left, position.Y + stored.Top, stored.Width, stored.Height),
            new SKPoint(-stored.Left / stored.Width, -stored.Top / stored.Height));

    /// <summary>How far a point lies from the box's anchored point.</summary>
    public static SKPoint Displacement(SKRect box, SKPoint anchor, SKPoint point)
    {
        var at = AnchoredPoint(box, anchor);
        return new SKPoint(point.X - at.X, point.Y - at.Y);
    }

    /// <summary>The part of the box inside the frame, with the anchor that names the same point in
    /// it; null when the box lies outside the frame.</summary>
    public static (SKRect, SKPoint)? ClipToFrame(SKRect box, SKPoint anchor)
    {
        var clip = SKRect.Intersect(box, new SKRect(0, 0, 1, 1));
        if (clip.Width <= 0 || clip.Height <= 0)
            return null;
        var at = AnchoredPoint(box, anchor);
        return (clip, new SKPoint((at.X - clip.Left) / clip.Width, (at.Y - clip.Top) / clip.Height));
    }
}
