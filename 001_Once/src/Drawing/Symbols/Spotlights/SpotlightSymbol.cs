/*
 * Draws a still spotlight: a trapezoid cone running down from the source point by Length times the
 * canvas height. The cone is shaded from faint at the top to brighter at the bottom, and a
 * half-opacity oval marks its lit bottom edge.
 */
using Once.Drawing.Animation;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// A plain spotlight: a trapezoid cone widening downward from the source
/// point, filled with a vertical gradient, plus a lit oval at its bottom
/// edge. Uses the <see cref="SpotlightBaseSymbol"/>'s Color, Width and
/// Length; no animation of its own.
/// </summary>
[DrawingSymbolType("Spotlight")]
public sealed class SpotlightSymbol : SpotlightBaseSymbol
{
    public override void DrawMain(RenderContext ctx)
    {
        float w = ctx.CanvasSize.Width;
        float h = ctx.CanvasSize.Height;
        // Color, width and length are read through the Effective* lookups keyed by their
        // edit-property ids, so drawing uses those results rather than the fields directly.
        var color = EffectiveColor("color", ctx, Color);
        float width = EffectiveFloat("width", ctx, Width);
        float length = EffectiveFloat("length", ctx, Length);
        var source = SourceAbs(ctx);
        float bottomY = source.Y + length * h;
        // The top edge is a fifth as wide as the bottom. With Width 0.22 on a 1000 px canvas, the
        // top half-width is 22 px and the bottom half-width 110 px, so the bottom spans the full
        // Width.
        float targetHalfWidth = width * w * 0.1f;
        float sourceHalfWidth = width * w * 0.5f;
        float bottomCenterY = source.Y + length * h;

        using var tri = new SKPath();
        tri.MoveTo(source.X - targetHalfWidth, source.Y);
        tri.LineTo(source.X + targetHalfWidth, source.Y);
        tri.LineTo(source.X + sourceHalfWidth, bottomY);
        tri.LineTo(source.X - sourceHalfWidth, bottomY);
        tri.Close();

        byte alpha = color.Alpha;
        // The vertical gradient runs from 5% of the color's alpha at the source to 55% at the
        // bottom edge and is clamped past both ends; alpha 255 gives 12 and 140.
        using var fillShader = SKShader.CreateLinearGradient(
            new SKPoint(source.X, source.Y),
            new SKPoint(source.X, bottomY),
            new[] { color.WithAlpha((byte)(alpha * 0.05f)), color.WithAlpha((byte)(alpha * 0.55f)) },
            new[] { 0f, 1f },
            SKShaderTileMode.Clamp);
        using var fillPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Shader = fillShader,
        };
        ctx.Canvas.DrawPath(tri, fillPaint);

        // Bottom-edge projection/base disc
        using var projectionPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = color.WithAlpha((byte)(alpha * 0.5f)),
        };
        // The oval is as wide as the cone's bottom edge and 0.2 × width × canvas width tall,
        // centered on that edge so half of it lies below the cone.
        ctx.Canvas.DrawOval(
            new SKRect(source.X - sourceHalfWidth, bottomCenterY - width * w * 0.1f,
                       source.X + sourceHalfWidth, bottomCenterY + width * w * 0.1f),
            projectionPaint);
    }

    public override DrawingSymbol Clone()
    {
        // Only the shared spotlight state is copied, since this type keeps no fields of its own.
        var copy = new SpotlightSymbol();
        CopySpotlightStateTo(copy);
        return copy;
    }
}
