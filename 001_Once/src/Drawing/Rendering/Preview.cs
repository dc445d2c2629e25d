using System;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Effects;
using Once.Drawing.Symbols;
using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>
/// Paints a drawing symbol the way the video does, with timing pinned to a steady
/// value and no stopwatch attached, so a preview render cannot be woken by a relayout.
/// </summary>
public static class Preview
{
    /// <summary>
    /// The tile size a preview lays out its marks at, regardless of the canvas size it is
    /// drawn into. <see cref="Px"/> scales a size given against this reference to the canvas.
    /// </summary>
    public const float ReferenceTile = 40f;

    /// <summary>
    /// The fixed clock every preview renders at. The ambient flow is a pure function of time,
    /// so pinning it makes every library symbol's preview, and its result image, identical on
    /// every machine.
    /// </summary>
    public const double AmbientSeconds = 3.3333333333333335;

    /// <summary>
    /// The square canvas a symbol is recorded into before it is fitted to a preview.
    /// </summary>
    private const float FittedCanvasSide = 828f;

    /// <summary>
    /// The height a preview is recorded at before it is scaled down to a smaller canvas, so
    /// fine strokes keep their resolution in a small preview.
    /// </summary>
    private const float AuthoringHeight = 200f;

    /// <summary>
    /// The size, in pixels, a <see cref="ReferenceTile"/>-based size comes to at the canvas size.
    /// </summary>
    public static float Px(SKSize size, float referencePx) => referencePx * size.Height / ReferenceTile;

    /// <summary>
    /// A render context for previewing, pinned so a static image does not depend on when it was
    /// painted. The ambient flow is a pure function of time, so pinning it makes a symbol's
    /// preview and its result image identical on every machine; the intro is pinned at its end,
    /// so a symbol with no timeline of its own still draws in full. Nothing attached, it asks
    /// for no redraws, so it can paint into a bitmap.
    /// </summary>
    public static RenderContext Context(SKCanvas canvas, SKSize size) =>
        new(canvas, size)
        {
            AmbientClockOverride = AmbientSeconds,
            IntroClockOverride = 3600,
            PlayheadLive = false
        };

    /// <summary>
    /// Draws a symbol's main part. A canvas lower than <see cref="AuthoringHeight"/> gets the
    /// symbol recorded at that height and scaled down to fit, so its strokes keep their
    /// resolution.
    /// </summary>
    public static void DrawSelf(SKCanvas canvas, SKSize size, DrawingSymbol symbol)
    {
        // Scale is at least 1, so a canvas 200 high or taller is recorded at its own size; a
        // 50-high canvas gives scale 4, records at 200 and draws back at 0.25. A zero height is
        // treated as 1 to avoid a division by zero.
        var scale = Math.Max(1f, AuthoringHeight / Math.Max(1f, size.Height));
        var big = new SKSize(size.Width * scale, size.Height * scale);
        using var picture = Record(symbol, big);
        using var paint = new SKPaint();
        canvas.DrawPicture(picture, SKMatrix.CreateScale(1 / scale, 1 / scale), paint);
    }

    /// <summary>
    /// Draws a symbol enlarged until its bounds fill the canvas, less the margin on each side,
    /// for a preview that has to read at a small size. A symbol with empty bounds is not drawn.
    /// </summary>
    public static void DrawSelfFitted(SKCanvas canvas, SKSize size, DrawingSymbol symbol, float margin = 0.06f)
    {
        // Recorded on a large square and scaled to the canvas, so the strokes look the same
        // at any preview size.
        var drawn = new SKSize(FittedCanvasSide, FittedCanvasSide);
        using var picture = Record(symbol, drawn);
        // The picture is recorded before this check, so an empty symbol still costs one recording.
        var bounds = symbol.GetBoundingBox();
        var rect = new SKRect(bounds.Left * drawn.Width, bounds.Top * drawn.Height,
            bounds.Right * drawn.Width, bounds.Bottom * drawn.Height);
        // Bounds are fractions of the canvas, so a symbol with no extent gives a zero-sized rect
        // and is skipped here before the scale would divide by zero.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        var inner = 1f - margin * 2;
        // The smaller of the two ratios keeps the whole symbol inside the canvas; unlike FitPath
        // this scale is not capped, so a small symbol is enlarged. With the default margin, 88% of
        // each side is used.
        var scale = Math.Min(size.Width * inner / rect.Width, size.Height * inner / rect.Height);
        // Scaling about the origin moves the centre of the bounds to rect.Mid * scale; the
        // translation then puts that point at the canvas centre.
        var offset = SKMatrix.CreateScaleTranslation(scale, scale,
            size.Width / 2 - rect.MidX * scale, size.Height / 2 - rect.MidY * scale);
        canvas.DrawPicture(picture, offset);
    }

    private static SKPicture Record(DrawingSymbol symbol, SKSize big)
    {
        // A symbol without perspective, or whose perspective is null, records with no transform.
        var perspective = (symbol as IPerspectiveAware)?.Perspective?.GetMatrix() ?? SKMatrix.Identity;
        var recorder = new SKPictureRecorder();
        try
        {
            var recordingCanvas = recorder.BeginRecording(new SKRect(0, 0, big.Width, big.Height));
            // The perspective is set before drawing so it applies to everything the symbol
            // records.
            recordingCanvas.SetMatrix(perspective);
            // The preview context pins the clocks, so the recording does not depend on when it is
            // made.
            symbol.DrawMain(Context(recordingCanvas, big));
            // The picture outlives the recorder and is owned by the caller, who must dispose it.
            return recorder.EndRecording();
        }
        finally
        {
            recorder.Dispose();
        }
    }

    /// <summary>
    /// A still-image copy of a symbol: one finished frame, animation off, timeline, effects,
    /// chroma key and tracking cleared, so nothing is in motion where the symbol is only looked
    /// at. The object itself is not touched.
    /// </summary>
    public static DrawingSymbol StillCopy(DrawingSymbol symbol)
    {
        var copy = symbol.Clone();
        // Scene-local static animation means the copy draws the same at any time, whatever the
        // original's time reference was.
        copy.Animation = new StaticAnimation { Reference = TimeReference.SceneLocal };
        copy.Window = Timeline.TimelineWindow.Whole;
        // A tracked symbol is moved by its offset and tracked region; resetting both puts the copy
        // at its own position with nothing following a target.
        if (copy is TrackableStaticSymbol trackable)
        {
            trackable.Offset = new SKPoint();
            trackable.TrackedRegion = null;
        }
        copy.Timeline = null;
        copy.EffectsData = null;
        copy.IsChromaKeyOn = false;
        // Fresh intro and outro settings replace the original's, so the copy neither fades in nor
        // out.
        copy.Intro = new IntroSetting();
        copy.Outro = new OutroSetting();
        return copy;
    }

    /// <summary>
    /// The transform that scales and centers a path into a canvas with the given margin; the
    /// path itself is transformed too. The scale is capped at 1, so a path is never enlarged.
    /// </summary>
    public static SKMatrix FitPath(SKPath path, SKSize size, float margin = 0.08f)
    {
        var bounds = path.Bounds;
        // A path with no width or height cannot be scaled to fit; it is left untouched and the
        // identity is returned.
        if (bounds.Width <= 0 || bounds.Height <= 0) return SKMatrix.Identity;
        var inner = 1f - margin * 2;
        // Capped at 1, so a small path keeps its size and is only centred; for a 100×50 path on a
        // 40×40 canvas with margin 0.08 the scale is min(1, 0.336, 0.672) = 0.336.
        var scale = Math.Min(1f, Math.Min(size.Width * inner / bounds.Width, size.Height * inner / bounds.Height));
        var matrix = SKMatrix.CreateScaleTranslation(scale, scale,
            size.Width / 2 - bounds.MidX * scale, size.Height / 2 - bounds.MidY * scale);
        // The path is changed in place; the returned matrix lets a caller map other points the
        // same way.
        path.Transform(matrix);
        return matrix;
    }

    /// <summary>
    /// Draws a symbol together with the cues that belong to it in a row preview: a checker badge
    /// when the symbol is translucent overall, and a dimension callout when it carries one.
    /// Both are sized and placed relative to the tile, so they move with the tile size.
    /// </summary>
    public static void DrawWithBadges(SKCanvas canvas, SKSize size, DrawingSymbol symbol)
    {
        symbol.DrawPreview(canvas, size);

        // Only the first measurement label is drawn, since the loop breaks after it.
        foreach (var effect in symbol.Effects)
        {
            if (effect is not MeasureLabelEffectBase) continue;
            // The badge is 55% of the tile width and is centred at 70% across and 79% down, so it
            // sits toward the lower right.
            var badge = size.Width * 0.55f;
            var state = canvas.Save();
            // Clipped to the tile itself, so a callout drawn larger than the tile is cut at
            // its edge.
            canvas.ClipRect(new SKRect(0, 0, size.Width, size.Height));
            canvas.Translate(size.Width * 0.7f - badge / 2, size.Height * 0.79f - badge / 2);
            effect.DrawPreview(canvas, new SKSize(badge, badge));
            // Restoring to the saved count undoes both the clip and the translation, even if the
            // effect saves without restoring.
            canvas.RestoreToCount(state);
            break;
        }

        // Drawn last so the checker sits above the symbol and the callout.
        if (symbol.GlobalOpacity < 1) DrawOpacityBadge(canvas, size);
    }

    // A fixed checker, so transparency reads as see-through rather than as more of the
    // symbol's own colour.
    private static readonly SKColor OpacityBadgeLight = SKColor.Parse("#FFFFFF");
    private static readonly SKColor OpacityBadgeDark = SKColor.Parse("#2f2f2f");

    public static void DrawOpacityBadge(SKCanvas canvas, SKSize size)
    {
        // At the reference tile of 40 the badge is 15 px with a 2 px edge inset; an 80-high tile
        // doubles both.
        var badge = Px(size, 15);
        var edge = Px(size, 2);
        // Five cells a side, so an 80-high tile gives 30 px for the badge and 6 px cells.
        var cell = badge / 5;
        var rect = new SKRect(size.Width - edge - badge, size.Height - edge - badge, size.Width - edge, size.Height - edge);
        var state = canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, size.Width, size.Height));
        // Antialiasing is off so neighbouring cells meet with hard edges instead of blended seams.
        using var paint = new SKPaint { IsAntialias = false };
        for (int r = 0; r < 5; r++)
            for (int c = 0; c < 5; c++)
            {
                // Cells whose row and column sum is even are light, giving the checker pattern
                // with the top-left cell light.
                paint.Color = (r + c) % 2 == 0 ? OpacityBadgeLight : OpacityBadgeDark;
                canvas.DrawRect(new SKRect(rect.Left + c * cell, rect.Top + r * cell,
                    rect.Left + (c + 1) * cell, rect.Top + (r + 1) * cell), paint);
            }
        canvas.RestoreToCount(state);
    }

    // The move glyph and the running man, embedded as PNG data and decoded once on first use.
    private static readonly Lazy<SKBitmap?> _moveIcon = new(() => Decode(MoveIconBase64));
    private static readonly Lazy<SKBitmap?> _runnerIcon = new(() => Decode(RunnerIconBase64));

    private const string RunnerIconBase64 =
        "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAACXBIWXMAAAHjAAAB4wGoU74kAAAAGXRFWHRTb2Z0d2FyZQB3d3cuaW5rc2NhcGUub3Jnm+48GgAACCtJREFUeJztm39slVcZxz/Pe29/AeVHhWxgNiOYkKCbkW06BsNOBq4T6f3Rl/ZeBImGMmbCjHM6FzLEZYmZC8kSN7PGYAdtb+HtvbeUmo5km/1nQZ1scWy4qUzjHCNCwVKgLb33ffzDjrT396/e64rf/+45zznne77vc573Oee8V1SV6xlGqQmUGv8XoNQESgAJWOG1Bw92LwFwlppNsdDa2lpZPmvORlEeQficbega4NS0F6AjFFps2NJcMWvONqAGmVw/bQUIWOFVIuwUxKPgSGY3rQSIdfNMXvDTQoB0bp4KH2sBMnXzVCipAJZl1YxSUVPB6BnTNC9l0iYXN0+FkgjQYXV/UUSfRpyrHEQlgjMSsEK96uBhv8fzXsI2ebh5KhRdgIAVXivCEaBiEg8Rl9jc3Wb1rPyGueHdCfZ5u3kqFFWA3t7eGQitTJ78RHzCIZF9wMpAoHc+zrEgwuqp3K4VNRW+ODJ2H7AotZXc1W4dXubzrT83d1blOoWNovx2qjgV1QMEWQrpn6eD6FLgZF1d3ShgAVaH1X0bBg+JahNQVihORd4M2RlFetvBUGyZ33Qd93tdW5wauVnRPcDZQjAqqgC2Ol4mrQvo5bJoNKnLm6Z5xt/g+fHcmZU3FWJ5FFWATWb9SaA9tZXxZCY5QV1d3ai/wW01me4VqnK7ihwAxrLllFMMaLN6PuMksizqYMBQHYgYxvnKSGTANM1ourbVlWXbh4avzkLEFVOlIM/4Glw/zZaP33QdB7a0hUI/NGy2C/IgsCCTtpLNmWBHKHQPtjwqsBYSpiKDCOdQBhQGBM4rfIjKe4L+tbqq7NX169dfAejs6l5joxsQucFQ/bsYeqjR43k9YzIp0NfXV3Hh8sgGQ/meCncmNFLW+Ez3KxkJELDC9yE8DqzIk9sw0K2G7kqW8RUaSd8emQgQsMKrEJ4AagvM64KIva7J6/1DgftNirZQaOGk5ZFKgI5g8Kuixm7yf+KpMCBir23yet+YwjHi0NraWllZPcev2L/zeb1vxwogga7wAWBTkvYXRXS/CL+KQLkjymJbWGIIi9WWxQiLgU+SOD4kwnlVWTcexFLiYDj8eduWTw8N/OvXzc3NWUf7ZJgkQLt1eJkh9tvxVvxJ4NkrZY7939qwIS5J+QiBQM8NlEX/BlRlweHfqnJvMhE6O3sWqTP6NOAbL3rR1+Cuy6L/lJgkQEtLS1l1zYLjwC0AqBwV4WdNDa5XyCCH7ewKP6nwWA48BgwHtY1u91uTuczfCbIbqJ5gO+rUyGzTNK/mME4c4mKAZVk1Y5S5gRN+0/X7TDva19NTXXU1+g9gbo5czqjYq/1e7186u7prFf058NkYm2FEmn1eV1uOY8QhqzwgFQJW+BGEpzI0P02iXaHwPsqrQCPxceQdW42Nm8z6E/kxnYyCpMJ9fX0VCN/N0Hzf6KXBJcD+uBrlJqCJ+Mm3OTVyR6EnDwXaDg9eGdlC2n0+AP1Ojezwbd16Ffhmh9X9uojuJfmDGFGVR/2m65lC8EyEvD1gz549hioPZ2B6wh6trJ8YvPym6xlRdUP89hd4F7G/NJWThwIIsHTZLXXA0jRmpyVifG3TprqLsRVNpqfHcHAXcO31qyIdw+WOO3xe75v58kuHvINgR1f4JYE1yeoVrhhir0qX8fX39zvPnBtcoWpHfKb7WF6kskBeAgSCwVtR449pzA75GtyNOQ8yxchrCQiyMwOz+zuDoecDVngVmafIRUPOHmBZ1pyIOD4AmZn5aLwvSodE2dfY6P5zTgMXGDkL0GF17xDR5/IY+5iqHJhd5Xzho0OSUiDnJSDCtjzHXiGizw2Njr1pWdaNefaVM3ISIBAM3gr6hYIwUJZEpWx7QfrKATllgqpSnzya6VMKlwSpB5aTQeBT0dm58CgEclsCKl9PUvPO0Plzu/wNnid8De7bbUNvVpUHUTkKjCbrTmzNeNdZaGQdBC3LujEiztMkeLKqst1vuloStQsEw3tQHo+rUA36TI9JJndmU4CsPSBilN1DkiPx6MiMhJce7dbhZSg/iKsQTjmJfpsSTR5yEEBVVycshxc2b153Oba8v7/fKdgHgMqYqhHBNk3THMyWQyGRtQAifDlBsYrYv0hk/+HZC4+JsDyugcpDxT4RToSsYkBbKLTQYcsHxCwBhZf9De57Y+3H9wqvAeWxXfka3JtzIVxoZOUBDjvhURVAXEbY0tJShjpaiZ/8ycjwzAeyGXcqkbEAHcHg/SCJLi7/uWj+vJ7Ywup5C34UnyzpZVsNM1GsKBUyEmD8pihIgm97RNhbW1sbmWRvdd+GsCuuIzEeGL8i/59BWgECVnitqBEmPoqjymsOO/LsxLL29r7ZYmiY+M9Yni/kcXahkFKAgBX+CsJhEt/0HIs4qYu9oDAqRr8zfro7AfLG6KXBTE+Ni4qke4HOru5aFY5IosmrHqmuKm9KvI3VT8UUDBpRzK1bt47kS3YqkNADOrsO363YvQIzElT/cuGCGk/SPbxyCLCv/RLZ0djoOlUYuoVHXB7QHgqtNGx5EZgVb81PfF737nSddloht8IWFenyN7jTfBNUWky+HQ6F7jRsOQrEbk8V5fs+0723qOyKgGsCHAyFltu2vATMi7GJitDc5HXvKzq7IkBUlfb2vtlGxcgpYH5M/YioNjaZnrhEZ7rgv2+BquGl2BI7+SE1tN7n8fym+LSKBwOgPBp9C2FipD5rG7rGP80nDxNiQGdnzyKc9jbFHhxzyIEtbvdAibkVBQX7QOLjiuvxr7OTcN0L8B8iCi9yFDNkgAAAAABJRU5ErkJggg==";

    private const string MoveIconBase64 =
        "iVBORw0KGgoAAAANSUhEUgAAADoAAABACAYAAABLAmSPAAAABHNCSVQICAgIfAhkiAAAAAlwSFlzAAACDQAAAg0Bd06+cAAAABl0RVh0U29mdHdhcmUAd3d3Lmlua3NjYXBlLm9yZ5vuPBoAAAmySURBVGiB1Vt9cBTlGf897+0lATJIRuiHMEWtxgoS2lJbSrFCO1WLIGQvt+QukiKlMnWcaaftlM/qjVVs67TTzqj1+uVX7i7s5faCQCpqjXUsFukHRGlHxkHUWstHDWLSXLjd9+kfHHpedpfduwvG30wmc+/z+bt93913n/c5SqYNhj2GmeTStpaWnaWCVDp7K4NjDnYjQTgwaXxd06JFi4aLh3VdrzFJ6QNwiQ9ft0Vb1FtLhxNdXVcTi60Aau3MlMJ/BnC8RGYKDph2RgycBNDvOTmmwYGBgRFfaH9/P9c3TBkk8uFL4qTdsOCAyeATeJfTaUwCQFS4orloWB3nOdgHCMm0MQSgrpT9mMDD+taLAkJeDnANsTgY4JO7NE2zKvE5poh2dhqXygDuBawFKEx0hoRJyuuJtLG2LawmyvUtqpVkpUjo2TkygGcBLLARTyWgI5XObirXvwCQK/y9b+jp6akVJNMAznHTY/BtiUzmiz7d5wDkFDCu4wDb3l3PFvoHc8sJdIEHVYKkdQCe9uqbBatkkULlp1c9JNPGgwDaParnDuzvmxCLxaSfGGNijTIwxYd63fTZsyf6jTEmiBJwxId67pV9+074jTEmiILoCc+qwBN+py0wRogqMq8T+CUPqtIS/KNyYlR8M0qlu6+QsK4SoBkMugDEDeD3PCaGAH6NSRwQ4F2WFH966R9795delYSe/SQRPwmgwSkWA+vawuqPy8mTEunMBmLKRzX1Lq9Guq6PMymwGkTfBOPSMuK+xcAugJ8h4u3RlpY+AEh0dV0MFncTcFWxMoNeBfh7bWE17TdQUje+A6CGkmnDYiDXFlYnnMmop6entn9g+BtEvB7AeX6DuuAgwFuQV34RjS49nEplz+cg5pCU4yECB158Ye+ectYlACTSxiAVNvWCzrBWY7GYaLxsdrR/cPgOIv5YWVTccSFA6xG0vp3sMn724gv7bonFYoeq4bjATZzxZpTUjc83zmx6BswPE0aFZDHGgbGxccaszLZt28ZX07Hj20ssFhONM5seBHC9i70Jxi4QXibiYWYaD/DFADUBKP/9lmjZiVw+29PTc11pVcINnZ3Zj0vB02EG+6LRJceKZY5EL5kxazE7k2QA91uCN60Ihd4oFcbj8eDEhslLmegHAJq8JloMAq56azC3JR6Ph9esWZN3003qxpUg3izB8wAAwfxwqsu4KdKi/u60juPUlRBO03QvQcyPhtWv25EEgDVr1uQjWqhrqCYwH8AxOx0vYGBp/bkfeiAWi9nmqev6RxJd2QQITwE0r0hUy4zWYl1HosLCdgAH342J54i59cD+vjmR8LJdXhK9cOLEIcC+xuMVxBxtnNkU7+3tfWf2xePxYDKduckk5Z/EHLWzY6au4s+OUzcSaT4Ui8UuvmjWrPPEcE2udM57wRv/Pd6K6jyGVr9xrP8TSd3YAeIGgJYDmO6gawG8tk1Tf1U86FpKKTy7/lVOZsxMqXR2beV7r3cwH4T5Z9jMHRag9taw+lipYNT2uqlMtwrCZT5Mhoj4AQD3A3i7nJAKmzNaw80jSAKjRJSZiSVv8GFyULL4XKQldEM0rK5S2LwUwOMebQ8TczgaVqOapr3ppDQqRLd0dV9DhE97VD9Iplhwvbbs+dMDmqa9fmB/3zVgbALgVuZJ5AOYGdFCXS46AE6t0Xzhr2qQzOs8rs1hItkSiaivlQoK94c7UunuXoa8D8CsIvFzYKyPauqTHmKYAPIKAzcIrl5xLJXunseQ3ip1hHsiLS1/d1OJhJftisfjcyY2TF7MhLlM/GQ0FHqMiJzOjEpi0I0kZfWLY6m00c3AUk85MLdHtNDD1c7BDlVdo6nU1vMYuNZH9PnVjO8eqorggNUOH8cczLSyI5OZW80cnFBdokDYp0mNkNSbSGd+2NHR47uE6QdVW6Mdmcw0IenVCnweA+NOBebdmqZVtD+2Q9WuKFliCSr74iaD8FMTyl87DcPPjsoTKKVnVrAQZrSlOVWJo6Se3QHiRVXK67gIYEGrqu6r1FFKzyyXRIrCRL8F8zCAsok+9NDOCaDBL1WaVBEmSQt3AFhcqSMm+jUBdQJAEBUeCAfrBhYDqHNR+TcIK1nwlUS4GcCzZ0wQWFhJTsXpAQhW5cSbiVa4iI+QSV+IRJoPFT4/DeCeznT2qxL8Gzi8r5L7F+cbFd+MksmtHwZwtZOcmFcVkXwHreHm3zPJVY6OGc87yspA5XfdoBmB89T/Y0QL7XAyJQTcKoVl9yvYoQqPF+F4gMtMrvtYYnaa8gcVmL+sKK0SVET01POOP+UgHg4in3WyTXZ1L2FAtRFZYHxN07SBSnIrRUVEpXQ9jt/i9MbfaRiXgaXD1eafRDX1mUryskPZRHVdrwdjpZOcSNxrN96RyUyTFh6FfQfKXoWtWLk5uaFsoqZQ1sGx94B3R1qW7S4d1XV9nJDiEQBTbYxyIoAVo7HPBcokmtCznwXj+85OxS124yYp9zmtaSJsaFXVF8rJxwt8E+3IZKYRcRandhx2eMqu5JjQszfCqcWGaWdrqPnnfnPxAwFAMuDpkFXX9frC1HOqvjMYI8qcuq5PJWKnE/UjCvIrPdeAfKLATSpgbCQP5yO6rp9jQdnh8jgBA/E2TR2xjzVJ2QzA7sWaiXmVpmn/8ZW9DxAjxsRBT++PDxrGuUGLHgX4My4u/2IOjV/Q3n71YPFood/hKEAjWgcI2BwJqxv9Jl8Ozrip13V9imnhCYAdzzmZsSeI/LXREpIAMBwITArIESQZjA0RTS2rlaYcuN6M7s9mJ5lQHofLYS4B263chIWaph21k9da1hFm/K1o6BUBujZ6FkkCLqWPU1NO2QngChf7+EcnN9y8cOFC1wK4ruvj8qQsJiKpyHyPpmlD5SZcLmyJxmIx0ThjVgZEyxzsmMGb2sKhzaOYW1Vhu0YbZzRtAsGJZI6B1W3hUFVfo0YblNSNr3CAzbZQqBcAOg1jtrSwB/YbgmMsONQWCnluDH6/kchkFpJFigLCIyQph0IPHlu4HbYkebfClqaFtFfPbqqVgSQZoFPFsToU1WcYuPy9qjzI4NvffvPYFZr2wSJZQB3sfvciBS8Rkr4FYDzAvWaAtrSrqp/G4TGJEUSvD4X2wL1b7AOJMdGYfDZw+orWJtNGadnDJFAkEm7+Q6lRUjc2gvBdr0GY8fJA/9G5pa1up35tGPwzwOd7T5nuioab7ywdTaWzX2ZwCiNnaS2KBgkjO5+HJVn2e2GBGrBzp/SI1AhHGhoaRmxO6uvr6fj/chN8+QJq7MYlWQqxmAiHn1X+H4ERnL1hjo7IAAAAAElFTkSuQmCC";

    /// <summary>
    /// Any failure, whether bad base64 or undecodable image data, yields null instead of throwing,
    /// so a broken icon never stops a preview from drawing.
    /// </summary>
    private static SKBitmap? Decode(string base64)
    {
        try
        {
            var bitmap = SKBitmap.Decode(Convert.FromBase64String(base64));
            // Marking the bitmap immutable lets it be shared by every draw without being altered.
            bitmap?.SetImmutable();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The player's move icon, drawn into <paramref name="rect"/>. An icon that could not be
    /// decoded is left undrawn rather than substituted.
    /// </summary>
    public static void DrawPlayerIcon(SKCanvas canvas, SKRect rect)
    {
        DrawIcon(canvas, rect, _moveIcon, MoveIconBase64);
    }

    /// <summary>
    /// The running-man icon, drawn into <paramref name="rect"/>.
    /// </summary>
    public static void DrawRunnerIcon(SKCanvas canvas, SKRect rect)
    {
        DrawIcon(canvas, rect, _runnerIcon, RunnerIconBase64);
    }

    private static void DrawIcon(SKCanvas canvas, SKRect rect, Lazy<SKBitmap?> icon, string base64)
    {
        var bitmap = icon.Value;
        // A failed decode leaves the icon blank rather than drawing a substitute.
        if (bitmap == null) return;
        using var image = SKImage.FromBitmap(bitmap);
        using var paint = new SKPaint { IsAntialias = true };
        // Linear filtering with linear mipmaps keeps the icon smooth when it is drawn much smaller
        // than its source size.
        canvas.DrawImage(image, rect, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
    }
}
