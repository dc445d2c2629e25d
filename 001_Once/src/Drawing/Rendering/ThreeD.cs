using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>
/// Shared primitives for paints that want depth rather than a dropped shadow: stamped walls,
/// stacked layers, shaded wall faces and extruded text.
/// </summary>
public static class ThreeD
{
    /// <summary>
    /// Default wall height.
    /// </summary>
    public const float WallHeight = 15;

    /// <summary>Default distance between consecutive stampings.</summary>
    public const float WallAdvance = 3;

    /// <summary>
    /// Stamps <paramref name="outline"/> along the line from <paramref name="from"/> to
    /// <paramref name="to"/> every <paramref name="advance"/>, then draws the resulting coverage
    /// solid in <paramref name="color"/>.
    /// </summary>
    public static void DrawStampedWall(SKCanvas canvas, SKPath outline, SKColor color, SKPoint from, SKPoint to, float advance)
    {
        // Translate style copies the outline unrotated every advance along the centre line, which
        // suits walls seen from a fixed viewpoint.
        using var stamp = SKPathEffect.Create1DPath(outline, advance, 0f, SKPath1DPathEffectStyle.Translate);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = color,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0f,
            PathEffect = stamp,
        };

        using var centreLine = new SKPath();
        centreLine.MoveTo(from);
        centreLine.LineTo(to);
        DrawStamped(canvas, centreLine, paint);
    }

    /// <summary>
    /// Resolves the stamping paint's coverage of <paramref name="path"/> to one silhouette and draws
    /// it filled, with the paint's colour and antialiasing.
    /// </summary>
    public static void DrawStamped(SKCanvas canvas, SKPath path, SKPaint stamped)
    {
        // GetFillPath applies the path effect and gives the union of all stamps, so overlaps are
        // filled once and do not build up alpha.
        using var silhouette = stamped.GetFillPath(path);
        if (silhouette == null || silhouette.IsEmpty)
        {
            return;
        }

        using var draw = new SKPaint
        {
            IsAntialias = stamped.IsAntialias,
            Color = stamped.Color,
            Style = SKPaintStyle.Fill,
        };
        canvas.DrawPath(silhouette, draw);
    }

    /// <summary>
    /// Colours a wall face one step away in lightness from its roof — lighter where it is dark,
    /// darker where it is light. Keeps hue and saturation, and the face's alpha.
    /// </summary>
    public static SKColor WallShade(SKColor face)
    {
        face.ToHsl(out var h, out var s, out var l);

        var lightness = l / 100f;
        // Below 20% lightness the face lightens by 0.2, above 30% it darkens by 0.1, and in
        // between it lightens by 0.1; for example 50% becomes 40%.
        var direction = lightness < 0.2f ? 0.2f : lightness > 0.3f ? -0.1f : 0.1f;
        var shaded = Math.Clamp((lightness + direction) * 100f, 0f, 100f);
        // Alpha is set to opaque for the conversion, then the face's alpha is put back.
        return SKColor.FromHsl(h, s, shaded, 255).WithAlpha(face.Alpha);
    }

    /// <summary>
    /// Draws <paramref name="outline"/> once per step of at most <paramref name="advance"/> from
    /// <paramref name="from"/> to <paramref name="to"/>. A translucent colour is applied to the whole
    /// stack through one layer, so overlapping stamps don't darken each other.
    /// </summary>
    public static void DrawStampedWallSeparately(SKCanvas canvas, SKPath outline, SKColor color, SKPoint from, SKPoint to, float advance)
    {
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        // One stamp per whole advance plus one at the start; for example length 10 with advance 3
        // gives 4 stamps at 0, 3, 6 and 9, so the last one can fall short of `to`.
        var steps = length <= 0f || advance <= 0f ? 1 : (int)(length / advance) + 1;
        // A zero-length wall has no direction, so every stamp stays at `from`.
        var ux = length <= 0f ? 0f : dx / length;
        var uy = length <= 0f ? 0f : dy / length;

        // Whole-stack translucency: the layer bounds cover the first stamp and its slide to `to`.
        var translucent = color.Alpha < 255;
        var checkpoint = canvas.Save();
        if (translucent)
        {
            var layerBounds = outline.Bounds;
            layerBounds.Offset(from.X, from.Y);
            layerBounds.Union(new SKRect(layerBounds.Left + dx, layerBounds.Top + dy, layerBounds.Right + dx, layerBounds.Bottom + dy));
            // Two pixels of padding keep antialiased edges from being clipped by the layer bounds.
            layerBounds.Inflate(2f, 2f);
            // The layer applies the colour's alpha once to the composited stack, while the stamps
            // themselves are drawn opaque.
            using var layerAlpha = new SKPaint { Color = new SKColor(255, 255, 255, color.Alpha) };
            canvas.SaveLayer(layerBounds, layerAlpha);
        }

        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = translucent ? color.WithAlpha(255) : color,
        };

        for (var i = 0; i < steps; i++)
        {
            // Clamped at the length so no stamp is placed beyond `to`.
            var offset = Math.Min(length, i * advance);
            var instance = canvas.Save();
            canvas.Translate(from.X + ux * offset, from.Y + uy * offset);
            canvas.DrawPath(outline, paint);
            canvas.RestoreToCount(instance);
        }

        // Restoring to the checkpoint also closes the layer if one was opened, which composites it
        // with its alpha.
        canvas.RestoreToCount(checkpoint);
    }

    /// <summary>
    /// Calls <paramref name="drawLayer"/> for each layer, lifting the canvas by
    /// <paramref name="stepY"/> between them, and restores the canvas afterwards.
    /// </summary>
    public static void DrawStacked(SKCanvas canvas, int layers, float stepY, Action<int> drawLayer)
    {
        var checkpoint = canvas.Save();
        try
        {
            for (var layer = 0; layer < layers; layer++)
            {
                drawLayer(layer);
                // Positive stepY lifts each later layer up the screen; the callback sees the
                // translation already applied.
                canvas.Translate(0f, -stepY);
            }
        }
        finally
        {
            // The finally block restores the canvas even if a layer callback throws.
            canvas.RestoreToCount(checkpoint);
        }
    }

    /// <summary>
    /// Draws <paramref name="text"/> with a solid offset shadow stamped behind it along
    /// (<paramref name="dirX"/>, <paramref name="dirY"/>), one copy per pixel of
    /// <paramref name="depthPx"/>, farthest first, then the text itself in <paramref name="face"/>.
    /// </summary>
    public static void DrawExtrudedText(
        SKCanvas canvas, string text, SKFont font, float x, float y,
        SKColor face, byte alpha, int depthPx = 6, float dirX = 1f, float dirY = 1f)
    {
        using var shadow = new SKPaint
        {
            IsAntialias = true,
            Color = new SKColor(0, 0, 0, (byte)(alpha * 0.5f)),
        };

        // Farthest copy first, so nearer copies paint over it; each copy is one unit further along
        // the direction.
        for (var step = depthPx; step >= 1; step--)
        {
            canvas.DrawText(text, x + dirX * step, y + dirY * step, font, shadow);
        }

        using var glyph = new SKPaint { IsAntialias = true, Color = face.WithAlpha(alpha) };
        canvas.DrawText(text, x, y, font, glyph);
    }
}
