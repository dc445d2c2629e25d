/*
 * Geometry helpers for line drawing. They compute how far a line has grown during its birth, give
 * a unit direction with a fallback for degenerate segments, dash a path by measuring each contour,
 * and measure the distance from a point to a segment.
 */
using System;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;

internal static class LineMath
{
    // During the birth the line first protrudes by the cap length and then the rest grows
    // out behind it, so the head is present from the very first frame.
    public static float GrownLength(float full, float grow, float caps)
    {
        // With full 100, caps 12 and grow 0.5 the result is 12 + 88 × 0.5 = 56, and grow 0 gives
        // 12. If the caps are longer than the line, the result is the full length for any grow
        // value.
        var protrude = Math.Min(caps, full);
        return protrude + (full - protrude) * grow;
    }

    public static SKPoint UnitDirection(SKPoint from, SKPoint to)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var normalizer = MathF.Sqrt(dx * dx + dy * dy);
        // Near-zero segments return (1,0), so callers always get a unit vector and never divide by
        // zero.
        return normalizer <= 1e-6f
            ? new SKPoint(1f, 0f)
            : new SKPoint(dx / normalizer, dy / normalizer);
    }

    /// <summary>Uniform on/off dashes cut from each contour of the source path. An optional
    /// phase scrolls the pattern.</summary>
    public static SKPath DashPath(SKPath source, float on, float off, float phase = 0f)
    {
        var dashed = new SKPath();
        var period = on + off;
        // A period near zero would stop `start` from advancing, so the source is copied without
        // dashes instead.
        if (period <= 0.001f)
        {
            dashed.AddPath(source);
            return dashed;
        }

        using var measure = new SKPathMeasure(source);
        do
        {
            var length = measure.Length;
            // The sign of `%` follows the dividend, so a negative phase gives a positive start.
            // With on 6, off 4 and phase 13, the period is 10 and start is −3, so the first dash
            // is clipped to [0,3] and the next is [7,13]. Every contour restarts from the same
            // offset.
            var start = -(phase % period);
            while (start < length)
            {
                var segmentStart = Math.Max(0f, start);
                var segmentEnd = Math.Min(length, start + on);
                if (segmentEnd > segmentStart)
                {
                    // Passing true starts each dash with its own move, so the dashes stay separate
                    // subpaths.
                    using var dash = measure.GetSegment(segmentStart, segmentEnd, true);
                    if (dash is not null)
                        dashed.AddPath(dash);
                }
                start += period;
            }
        }
        while (measure.NextContour());
        return dashed;
    }

    public static float DistanceToSegment(SKPoint point, SKPoint segmentStart, SKPoint segmentEnd)
    {
        var dx = segmentEnd.X - segmentStart.X;
        var dy = segmentEnd.Y - segmentStart.Y;
        var lengthSquared = dx * dx + dy * dy;
        if (lengthSquared <= 0.000001f)
            return MathF.Sqrt((point.X - segmentStart.X) * (point.X - segmentStart.X) + (point.Y - segmentStart.Y) * (point.Y - segmentStart.Y));

        // `t` is the point's projection as a fraction along the segment. Clamping it to [0,1]
        // measures to the nearest endpoint when the projection falls beyond either end.
        var t = ((point.X - segmentStart.X) * dx + (point.Y - segmentStart.Y) * dy) / lengthSquared;
        t = Math.Clamp(t, 0f, 1f);
        var nearestX = segmentStart.X + t * dx;
        var nearestY = segmentStart.Y + t * dy;
        return MathF.Sqrt((point.X - nearestX) * (point.X - nearestX) + (point.Y - nearestY) * (point.Y - nearestY));
    }
}
