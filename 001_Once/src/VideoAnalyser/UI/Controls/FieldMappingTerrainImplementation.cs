/*
 * Base class for sport field drawings on a Skia canvas. Subclasses supply field size limits and a
 * pixels-per-metre scale, and implement DrawTerrain using the shared helpers here. Every line,
 * rectangle, curve and text outline is broken into short straight pieces that all pass through
 * DrawLine. There the optional ptMap transform is applied to each end, and pieces whose mapped
 * ends are not finite or lie off the clip area are dropped. Curves are sampled from their Bézier
 * or conic formulas, text is first turned into an outline path, and DrawSnapPoints shifts the
 * SnapPoints array and marks it with green dots.
 */
using SkiaSharp;
using System;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls;

public abstract class FieldMappingTerrainImplementation
{
    /// <summary>
    /// Multiplied by MetersToPreviewPixelsUIScale in DrawSnapPoints, so with the defaults a dot has
    /// radius 1.2 × 4 = 4.8.
    /// </summary>
    public readonly float pointCircleRadius = 1.2f;
    public readonly float selectedPointCircleRadius = 1.5f;
    public bool RenderSnapPoints { get; set; } = true;
    /// <summary>
    /// Fixed capacity of 100. DrawSnapPoints reads the first pointCount entries, so a pointCount
    /// above 100 throws IndexOutOfRangeException.
    /// </summary>
    public (float x, float y)[] SnapPoints = new (float x, float y)[100];
    /// <summary>
    /// Margin around the field. The preview control adds it on both sides of each dimension when
    /// sizing itself, and OffsetY returns it unless overridden.
    /// </summary>
    public virtual double Offset { get; } = 3;
    /// <summary>
    /// Multiplier for the on-screen size of strokes and dots, separate from the field's
    /// pixels-per-metre; the default is 4.
    /// </summary>
    public virtual float MetersToPreviewPixelsUIScale { get; } = 4;
    public abstract double FieldMinWidth { get; }
    public abstract double FieldMaxWidth { get; }
    public abstract double FieldDefaultWidth { get; }
    public abstract double FieldMinHeight { get; }
    public abstract double FieldMaxHeight { get; }
    public abstract double FieldDefaultHeight { get; }
    public abstract bool IsFieldSizeDynamic { get; }
    public abstract float MetersToPreviewPixels { get; }
    /// <summary>
    /// One paint shared by every drawing helper here. DrawText changes its TextSize, and that value
    /// stays set for later drawing.
    /// </summary>
    internal readonly SKPaint linePaint;

    public FieldMappingTerrainImplementation()
    {
        // StrokeWidth is read from the virtual scale during construction, so with the default it
        // is 0.6 × 4 = 2.4, and a subclass override of MetersToPreviewPixelsUIScale is used here
        // too.
        linePaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = 0.6f * MetersToPreviewPixelsUIScale, // 0.6 m
            StrokeCap = SKStrokeCap.Round,
            IsAntialias = true,
            TextAlign = SKTextAlign.Center,
        };
    }

    /// <summary>
    /// ptMapInput defaults to null, meaning no point transform is passed.
    /// </summary>
    public abstract void DrawTerrain(SKCanvas canvas, float width, float height, Func<(float x, float y), (float x, float y)> ptMapInput = null);

    /// <summary>
    /// The default name is the index with a prefix, e.g. 7 gives snap_point_7.
    /// </summary>
    public virtual string GetSnapPointName(int index)
    {
        return $"snap_point_{index}";
    }

    ///<summary>Offset on Y axis</summary>
    public virtual double OffsetY { get { return Offset; } }

    /// <summary>
    /// Optional transform from terrain coordinates to canvas coordinates. When it is null, DrawLine
    /// draws points as given with no culling.
    /// </summary>
    internal Func<(float x, float y), (float x, float y)> ptMap;

    /// <summary>
    /// Splits pt1→pt2 into resolution equal pieces so that a nonlinear ptMap can bend the line. For
    /// example, (0,0)→(9,3) with resolution 3 steps by (3,1) and draws (0,0)-(3,1), (3,1)-(6,2) and
    /// (6,2)-(9,3). With resolution 0 the loop does not run and nothing is drawn.
    /// </summary>
    internal void DrawLine(SKCanvas canvas, (float x, float y) pt1, (float x, float y) pt2, int resolution = 3)
    {
        (float x, float y) p1, p2;
        float segmentmx = (pt2.x - pt1.x) / resolution;
        float segmentmy = (pt2.y - pt1.y) / resolution;

        for (int segmenti = 0; segmenti < resolution; segmenti++)
        {
            p1 = (pt1.x + segmenti * segmentmx, pt1.y + segmenti * segmentmy);
            p2 = (pt1.x + (segmenti + 1) * segmentmx, pt1.y + (segmenti + 1) * segmentmy);

            // Culling runs only when a transform is set. Only the two ends of each piece are
            // mapped, so the piece between them stays a straight line.
            if (ptMap != null)
            {
                p1 = ptMap(p1);
                p2 = ptMap(p2);

                // Cull segment if it is fully outside canvas
                if (!IsFinitePoint(p1) || !IsFinitePoint(p2))
                    continue;

                // A point counts as visible only when it lies strictly inside 0..Width and
                // 0..Height of the clip bounds. A piece is skipped only when both ends fail, so a
                // piece with one end on screen is still drawn in full.
                bool p1Visible = p1.x > 0f && p1.x < canvas.LocalClipBounds.Width && p1.y > 0f && p1.y < canvas.LocalClipBounds.Height;
                bool p2Visible = p2.x > 0f && p2.x < canvas.LocalClipBounds.Width && p2.y > 0f && p2.y < canvas.LocalClipBounds.Height;
                if (!p1Visible && !p2Visible)
                    continue;
            }

            canvas.DrawLine(p1.x, p1.y, p2.x, p2.y, linePaint);
        }
    }

    /// <summary>
    /// Corners are (x,y), (x+w,y), (x+w,y+h), (x,y+h), joined in that order and back to the start.
    /// Each edge is split by DrawLine, so ptMap applies to every piece.
    /// </summary>
    internal void DrawRect(SKCanvas canvas, float x, float y, float w, float h, int resolution = 3)
    {
        float x1 = x, y1 = y, x2 = x + w, y2 = y + h;
        (float x, float y) A = (x1, y1), B = (x2, y1), C = (x2, y2), D = (x1, y2);
        DrawLine(canvas, A, B, resolution);
        DrawLine(canvas, B, C, resolution);
        DrawLine(canvas, C, D, resolution);
        DrawLine(canvas, D, A, resolution);
    }

    // Converts SKPath into a series of line segments
    internal void DrawCurve(SKCanvas canvas, SKPath path, int resolution = 20)
    {
        using SKPath.Iterator iter = path.CreateIterator(false);
        // Four slots fit the most points any verb returns: a cubic's start, two controls and end.
        SKPoint[] pts = new SKPoint[4];
        SKPathVerb verb;

        // Move and Close verbs match no branch and draw nothing. Each curve verb returns its start
        // point in pts[0].
        while ((verb = iter.Next(pts)) != SKPathVerb.Done)
        {
            // Straight path segments are drawn as one piece and are not split by resolution.
            if (verb == SKPathVerb.Line)
            {
                // pts[0] = start, pts[1] = end
                DrawLine(canvas,
                    (pts[0].X, pts[0].Y),
                    (pts[1].X, pts[1].Y),
                    resolution: 1);
            }
            else if (verb == SKPathVerb.Quad)
            {
                // Flatness check — if control point is nearly on the line, draw straight
                if (IsQuadraticFlat(pts[0], pts[1], pts[2], tolerance: 0.5f))
                {
                    DrawLine(canvas,
                        (pts[0].X, pts[0].Y),
                        (pts[2].X, pts[2].Y),
                        resolution: 1);
                }
                else
                {
                    // Sample the curve in segments
                    SubdivideQuadratic(canvas, pts[0], pts[1], pts[2], resolution);
                }
            }
            else if (verb == SKPathVerb.Cubic)
            {
                // pts[0] = start, pts[1] = ctrl1, pts[2] = ctrl2, pts[3] = end
                if (IsCubicFlat(pts[0], pts[1], pts[2], pts[3], tolerance: 0.5f))
                {
                    DrawLine(canvas,
                        (pts[0].X, pts[0].Y),
                        (pts[3].X, pts[3].Y),
                        resolution: 1);
                }
                else
                {
                    SubdivideCubic(canvas, pts[0], pts[1], pts[2], pts[3], resolution);
                }
            }
            else if (verb == SKPathVerb.Conic)
            {
                // The weight is read from the iterator right after Next returns a conic.
                float w = iter.ConicWeight();
                // pts[0] = start, pts[1] = control, pts[2] = end, w = weight
                if (IsConicFlat(pts[0], pts[1], pts[2], w, tolerance: 0.5f))
                {
                    DrawLine(canvas,
                        (pts[0].X, pts[0].Y),
                        (pts[2].X, pts[2].Y),
                        resolution: 1);
                }
                else
                {
                    SubdivideConic(canvas, pts[0], pts[1], pts[2], w, resolution);
                }
            }
        }
    }

    // --- Flatness helpers: check if a bezier is flat enough to just draw a line ---

    private bool IsQuadraticFlat(SKPoint p0, SKPoint p1, SKPoint p2, float tolerance)
    {
        // Distance of control point from the line p0-p2
        float dx = p2.X - p0.X, dy = p2.Y - p0.Y;
        // The perpendicular distance of p1 from the chord is the cross product divided by the
        // chord length. For example, p0 (0,0), p2 (10,0) and p1 (5,0.4) give |0.4·10 − 5·0| / 10 =
        // 0.4, which is below 0.5, so the curve counts as flat.
        float length = MathF.Sqrt(dx * dx + dy * dy);
        float dist = MathF.Abs((p1.Y - p0.Y) * dx - (p1.X - p0.X) * dy) / length;
        return dist < tolerance;
    }

    private bool IsCubicFlat(SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3, float tolerance)
    {
        // Both control points must be close to the line p0-p3
        float dx = p3.X - p0.X, dy = p3.Y - p0.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // When start and end nearly coincide, the chord length is close to zero and cannot serve
        // as a divisor, so the curve is treated as flat and drawn as a near-zero-length line.
        if (length < 0.001f) return true; // degenerate point, draw anyway
        float d1 = MathF.Abs((p1.Y - p0.Y) * dx - (p1.X - p0.X) * dy) / length;
        float d2 = MathF.Abs((p2.Y - p0.Y) * dx - (p2.X - p0.X) * dy) / length;
        return d1 < tolerance && d2 < tolerance;
    }

    private bool IsConicFlat(SKPoint p0, SKPoint p1, SKPoint p2, float weight, float tolerance)
    {
        // Rational bezier midpoint approximation
        float dx = p2.X - p0.X, dy = p2.Y - p0.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        if (length < 0.001f) return true;
        // Conic midpoint: weighted average
        float midX = (weight * p1.X + p0.X + p2.X) / (weight + 2f);
        float midY = (weight * p1.Y + p0.Y + p2.Y) / (weight + 2f);
        float dist = MathF.Abs((midY - p0.Y) * dx - (midX - p0.X) * dy) / length;
        return dist < tolerance;
    }

    // --- Subdivision: sample the curve if not flat enough ---
    // --- Subdivide quadratic using known control points ---
    private void SubdivideQuadratic(SKCanvas canvas, SKPoint p0, SKPoint p1, SKPoint p2, int resolution)
    {
        // Sample the curve at 'resolution' evenly spaced steps
        SKPoint prev = p0;
        // Starting at i = 1 with prev = p0 makes t run from 1/resolution to 1, and at t = 1 the
        // sample is exactly p2. For example, resolution 4 gives chords ending at t = 0.25, 0.5,
        // 0.75 and 1.
        for (int i = 1; i <= resolution; i++)
        {
            float t = (float)i / resolution;
            float u = 1f - t;
            SKPoint curr = new SKPoint(
                u * u * p0.X + 2f * u * t * p1.X + t * t * p2.X,
                u * u * p0.Y + 2f * u * t * p1.Y + t * t * p2.Y
            );
            // Each chord goes through DrawLine as one piece, so ptMap and culling apply to every
            // chord.
            DrawLine(canvas, (prev.X, prev.Y), (curr.X, curr.Y), resolution: 1);
            prev = curr;
        }
    }

    // --- Subdivide cubic using known control points ---
    private void SubdivideCubic(SKCanvas canvas, SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3, int resolution)
    {
        SKPoint prev = p0;
        for (int i = 1; i <= resolution; i++)
        {
            // Same sampling as the quadratic, using the cubic weights u³, 3u²t, 3ut² and t³, which
            // sum to 1.
            float t = (float)i / resolution;
            float u = 1f - t;
            SKPoint curr = new SKPoint(
                u * u * u * p0.X + 3f * u * u * t * p1.X + 3f * u * t * t * p2.X + t * t * t * p3.X,
                u * u * u * p0.Y + 3f * u * u * t * p1.Y + 3f * u * t * t * p2.Y + t * t * t * p3.Y
            );
            DrawLine(canvas, (prev.X, prev.Y), (curr.X, curr.Y), resolution: 1);
            prev = curr;
        }
    }

    // --- Subdivide conic using known control points ---
    private void SubdivideConic(SKCanvas canvas, SKPoint p0, SKPoint p1, SKPoint p2, float weight, int resolution)
    {
        SKPoint prev = p0;
        for (int i = 1; i <= resolution; i++)
        {
            float t = (float)i / resolution;
            float u = 1f - t;
            // Rational form: the weighted sum is divided by the sum of its weights. With weight 1
            // the denominator is (u + t)² = 1, and the result equals the quadratic formula.
            float denom = u * u + 2f * u * t * weight + t * t;
            SKPoint curr = new SKPoint(
                (u * u * p0.X + 2f * u * t * weight * p1.X + t * t * p2.X) / denom,
                (u * u * p0.Y + 2f * u * t * weight * p1.Y + t * t * p2.Y) / denom
            );
            DrawLine(canvas, (prev.X, prev.Y), (curr.X, curr.Y), resolution: 1);
            prev = curr;
        }
    }


    // Normal text
    internal void DrawText(SKCanvas canvas, string text, float fontSize, float locationX, float locationY, int resolution, SKTextAlign horizontalAlign, SKTextAlign verticalAlign)
    {
        // The font size is set on the shared paint and stays set for later calls.
        linePaint.TextSize = fontSize;

        // Height is taken as the font size rather than measured.
        float textHeight = fontSize; // approximate text height
        float width = linePaint.MeasureText(text);

        float horizontalOffset = horizontalAlign switch
        {
            SKTextAlign.Left => 0,
            SKTextAlign.Center => -width / 2,
            SKTextAlign.Right => -width,
            _ => 0
        };

        // verticalAlign reuses SKTextAlign values: Left adds 0, Center adds half the font size and
        // Right adds the full font size to y. For example, size 10 with Center adds 5.
        float verticalOffset = verticalAlign switch
        {
            SKTextAlign.Left => 0,
            SKTextAlign.Center => textHeight / 2,
            SKTextAlign.Right => textHeight,
            _ => 0
        };

        // Glyphs become an outline path, so they are stroked with linePaint and pass through ptMap
        // like field lines instead of being drawn as filled text.
        SKPath path = linePaint.GetTextPath(text, locationX + horizontalOffset, locationY + verticalOffset);

        DrawCurve(canvas, path, resolution);
    }

    /// <summary>
    /// The offset is added into the stored SnapPoints entries themselves before mapping, so the
    /// array keeps the shifted values after the call.
    /// </summary>
    internal void DrawSnapPoints(SKCanvas canvas, int pointCount, float offsetx, float offsety)
    {
        if (!RenderSnapPoints)
            return;

        // The dot paint is created and disposed on each call.
        using (var pointpaint = new SKPaint() { Style = SKPaintStyle.Fill, Color = SKColor.Parse("#23d186"), IsAntialias = true })
        {
            for (int i = 0; i < pointCount; i++)
            {
                SnapPoints[i].x += offsetx;
                SnapPoints[i].y += offsety;
                var (x, y) = SnapPoints[i];
                if (ptMap != null)
                    (x, y) = ptMap((x, y));

                // Points that the transform maps to NaN or infinity are skipped. Unlike DrawLine,
                // there is no on-canvas check.
                if (!IsFinitePoint((x, y)))
                    continue;

                canvas.DrawCircle(x, y, pointCircleRadius * MetersToPreviewPixelsUIScale, pointpaint);
            }
        }
    }

    private static bool IsFinitePoint((float x, float y) point)
    {
        return !float.IsNaN(point.x) && !float.IsNaN(point.y) &&
            !float.IsInfinity(point.x) && !float.IsInfinity(point.y);
    }
}
