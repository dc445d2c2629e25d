using SkiaSharp;

namespace Once.Drawing.Editing;

/// <summary>
/// Pure math shared by the on-canvas gizmos.
/// </summary>
public static class GizmoMath
{
    /// <summary>Rotates a point degrees about a pivot in proportional space.</summary>
    /// <remarks>
    /// Angles are clockwise on screen. Proportional space is a square box that the canvas stretches to its aspect,
    /// so a clockwise angle maps back into that box by scaling the horizontal offset by the aspect factor.
    /// </remarks>
    public static SKPoint RotateRel(SKPoint point, SKPoint pivot, float degrees, float aspect)
    {
        // A zero angle returns the point untouched, skipping the trig and any rounding it would
        // add.
        if (degrees == 0)
        {
            return point;
        }

        // The aspect scaling below makes the turn happen in pixel-shaped space: with aspect 2, an
        // offset of (0.1, 0) becomes (0.2, 0), is turned, and has its X divided by 2 again.
        float rad = degrees * MathF.PI / 180f;
        float cos = MathF.Cos(rad);
        float sin = MathF.Sin(rad);

        // Scaling X before turning and unscaling after keeps a right angle looking like a right
        // angle on a non-square canvas.
        float dx = (point.X - pivot.X) * aspect;
        float dy = point.Y - pivot.Y;
        return new SKPoint(
            pivot.X + (dx * cos - dy * sin) / aspect,
            pivot.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Angle, in degrees, of <paramref name="point"/> as seen from <paramref name="pivot"/> in proportional space.
    /// </summary>
    public static float AngleDegRel(SKPoint pivot, SKPoint point, float aspect)
    {
        // Atan2 takes Y first; with Y growing downward a positive result is a clockwise angle,
        // matching RotateRel.
        return MathF.Atan2(point.Y - pivot.Y, (point.X - pivot.X) * aspect) * 180f / MathF.PI;
    }

    /// <summary>
    /// <paramref name="point"/> turned clockwise by <paramref name="degrees"/> about
    /// <paramref name="pivot"/>, in any plane where an angle is measured clockwise from the
    /// horizontal (<see cref="RotateRel"/> is the proportional one).
    /// </summary>
    public static SKPoint RotatePx(SKPoint point, SKPoint pivot, float degrees)
    {
        if (degrees == 0)
        {
            return point;
        }

        float rad = degrees * MathF.PI / 180f;
        float cos = MathF.Cos(rad);
        float sin = MathF.Sin(rad);

        float dx = point.X - pivot.X;
        float dy = point.Y - pivot.Y;
        return new SKPoint(
            pivot.X + dx * cos - dy * sin,
            pivot.Y + dx * sin + dy * cos);
    }

    /// <summary>
    /// Even-odd fill test for a set of contours, so a glyph's hole counts as outside.
    /// </summary>
    public static bool PointInPolygon(SKPoint[][] contours, SKPoint point)
    {
        // Each contour that holds the point flips the answer, so a point inside an outline and
        // inside its hole comes out false.
        bool inside = false;
        foreach (SKPoint[] contour in contours)
        {
            if (PointInPolygon(contour, point))
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// A path's contours as point lists, each segment reduced to its end point; contours of
    /// fewer than three points are dropped.
    /// </summary>
    public static SKPoint[][] Contours(SKPath path)
    {
        List<SKPoint[]> contours = [];
        List<SKPoint> current = [];
        using SKPath.RawIterator iterator = path.CreateRawIterator();
        SKPoint[] points = new SKPoint[4];
        // The raw iterator fills up to four points per verb; the segment's end point is always the
        // last one the verb uses.
        for (SKPathVerb verb; (verb = iterator.Next(points)) != SKPathVerb.Done;)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    // Closing the previous contour on a new Move; runs of two points or fewer
                    // enclose no area and would only add noise to the even-odd test.
                    if (current.Count > 2)
                    {
                        contours.Add(current.ToArray());
                    }
                    current.Clear();
                    current.Add(points[0]);
                    break;
                case SKPathVerb.Line:
                    current.Add(points[1]);
                    break;
                case SKPathVerb.Quad:
                // Conics share the quad's layout, their end at index 2; curves are reduced to
                // chords, so hit tests on curved edges are approximate.
                case SKPathVerb.Conic:
                    current.Add(points[2]);
                    break;
                case SKPathVerb.Cubic:
                    current.Add(points[3]);
                    break;
            }
        }

        // The last contour has no following Move to close it, so it is flushed here.
        if (current.Count > 2)
        {
            contours.Add(current.ToArray());
        }

        return contours.ToArray();
    }

    /// <summary>
    /// Even-odd fill test for a closed outline.
    /// </summary>
    public static bool PointInPolygon(ReadOnlySpan<SKPoint> polygon, SKPoint point)
    {
        bool inside = false;
        // j trails i by one and starts at the last vertex, so the closing edge from last to first
        // is tested too.
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            SKPoint a = polygon[i];
            SKPoint b = polygon[j];
            // The strict comparisons on both ends count a vertex lying exactly on the ray's height
            // once, not twice, and exclude horizontal edges, which keeps the division below from
            // meeting a zero denominator.
            if ((a.Y > point.Y) != (b.Y > point.Y)
                && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>Whether two rectangles overlap.</summary>
    public static bool RectsMeet(SKRect a, SKRect b)
    {
        // Inclusive comparisons, so rectangles that only share an edge or a corner count as
        // meeting.
        return a.Left <= b.Right && a.Right >= b.Left && a.Top <= b.Bottom && a.Bottom >= b.Top;
    }

    /// <summary>
    /// Whether a segment touches a rectangle at all, its ends or a stretch along a side.
    /// </summary>
    /// <remarks>
    /// Liang-Barsky clipping.
    /// </remarks>
    public static bool SegmentMeetsRect(SKPoint a, SKPoint b, SKRect rect)
    {
        float dx = b.X - a.X;
        float dy = b.Y - a.Y;
        // Pairs of p and q describe the left, right, top and bottom sides in that order; t runs 0
        // at a to 1 at b.
        Span<float> p = [-dx, dx, -dy, dy];
        Span<float> q = [a.X - rect.Left, rect.Right - a.X, a.Y - rect.Top, rect.Bottom - a.Y];

        float t0 = 0;
        float t1 = 1;
        for (int edge = 0; edge < 4; edge++)
        {
            // A zero p means the segment runs parallel to that side, so only which side of it the
            // segment lies on matters.
            if (p[edge] == 0)
            {
                if (q[edge] < 0)
                {
                    return false; // Parallel to this side and beyond it.
                }
                continue;
            }

            float t = q[edge] / p[edge];
            // Negative p marks where the segment enters across that side, raising the start;
            // positive marks where it leaves, lowering the end.
            if (p[edge] < 0)
            {
                t0 = Math.Max(t0, t);
            }
            else
            {
                t1 = Math.Min(t1, t);
            }
        }

        // An equal t0 and t1 still counts, so a segment touching only a corner meets the
        // rectangle.
        return t0 <= t1;
    }

    /// <summary>
    /// Whether a closed polygon crosses a rectangle, looking from the polygon's side.
    /// </summary>
    /// <remarks>
    /// Either one edge crosses the rectangle, or the rectangle is wholly inside the polygon, which
    /// its top-left corner being inside tells.
    /// </remarks>
    public static bool PolygonMeetsRect(ReadOnlySpan<SKPoint> polygon, SKRect rect)
    {
        // Fewer than three points enclose nothing, and the edge loop would test a degenerate edge.
        if (polygon.Length < 3)
        {
            return false;
        }

        for (int i = 0, last = polygon.Length - 1; i < polygon.Length; last = i++)
        {
            if (SegmentMeetsRect(polygon[last], polygon[i], rect))
            {
                return true;
            }
        }

        // No edge crossed, so the rectangle is either wholly inside or wholly outside; one corner
        // settles which.
        return PointInPolygon(polygon, new SKPoint(rect.Left, rect.Top));
    }

    /// <summary>
    /// Whether a capsule of <paramref name="radius"/> over a path's sampled chain crosses a
    /// rectangle.
    /// </summary>
    public static bool ChainMeetsRect(ReadOnlySpan<SKPoint> points, bool closed, float radius, SKRect rect)
    {
        if (points.Length == 0)
        {
            return false;
        }

        Span<SKPoint> rectangle = [
            new SKPoint(rect.Left, rect.Top),
            new SKPoint(rect.Right, rect.Top),
            new SKPoint(rect.Right, rect.Bottom),
            new SKPoint(rect.Left, rect.Bottom),
        ];
        // A single point is tested as a zero-length segment, a disc of the radius.
        if (points.Length == 1)
        {
            return ThickSegmentMeetsPolygon(points[0], points[0], radius, rectangle);
        }

        // An open chain has one segment fewer than points; a closed one adds the segment from last
        // back to first through the modulo.
        int segments = closed ? points.Length : points.Length - 1;
        for (int i = 0; i < segments; i++)
        {
            if (ThickSegmentMeetsPolygon(points[i], points[(i + 1) % points.Length], radius, rectangle))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Whether any of a set of contours crosses a rectangle.
    /// </summary>
    /// <remarks>
    /// An edge crossing the rectangle, or the rectangle wholly inside the contours' even-odd fill.
    /// </remarks>
    public static bool ContoursMeetRect(SKPoint[][] contours, SKRect rect)
    {
        foreach (SKPoint[] contour in contours)
        {
            for (int i = 0, last = contour.Length - 1; i < contour.Length; last = i++)
            {
                if (SegmentMeetsRect(contour[last], contour[i], rect))
                {
                    return true;
                }
            }
        }

        // Tested against all contours together so a rectangle lying inside a hole counts as
        // outside.
        return PointInPolygon(contours, new SKPoint(rect.Left, rect.Top));
    }

    /// <summary>
    /// Whether a round-capped segment ever comes within <paramref name="radius"/> of a polygon.
    /// </summary>
    public static bool ThickSegmentMeetsPolygon(SKPoint a, SKPoint b, float radius, ReadOnlySpan<SKPoint> polygon)
    {
        // A polygon corner within the radius of the segment, which catches the segment passing
        // near a corner.
        for (int i = 0; i < polygon.Length; i++)
        {
            if (Symbols.Lines.LineMath.DistanceToSegment(polygon[i], a, b) <= radius)
            {
                return true;
            }
        }

        // Either end inside covers a segment lying wholly within the polygon, where no distance
        // check would fire.
        if (PointInPolygon(polygon, a) || PointInPolygon(polygon, b))
        {
            return true;
        }

        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            SKPoint c = polygon[j];
            SKPoint d = polygon[i];
            // Each end near an edge covers the rounded caps; the crossing test covers the segment
            // cutting through an edge between those.
            if (Symbols.Lines.LineMath.DistanceToSegment(a, c, d) <= radius
                || Symbols.Lines.LineMath.DistanceToSegment(b, c, d) <= radius)
            {
                return true;
            }

            if (SegmentsCross(a, b, c, d))
            {
                return true;
            }
        }

        return false;
    }

    private static bool SegmentsCross(SKPoint a, SKPoint b, SKPoint c, SKPoint d)
    {
        float Side(SKPoint from, SKPoint to, SKPoint point) =>
            (to.X - from.X) * (point.Y - from.Y) - (to.Y - from.Y) * (point.X - from.X);

        // Strict signs only: each segment's ends must lie on opposite sides of the other, so
        // touching or collinear cases are left to the distance checks above.
        return Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
    }
}
