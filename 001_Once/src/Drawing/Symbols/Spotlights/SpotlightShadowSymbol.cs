using SkiaSharp;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// Shadow: rising rings up to the cage top, blurred rays from the ground to the cage top, and the ground rings,
/// all in the <c>color</c> channel and faded in over the intro.
/// </summary>
[DrawingSymbolType("SpotlightShadow")]
public sealed class SpotlightShadowSymbol : Spotlight3DBaseSymbol
{
    public override void DrawMain(RenderContext ctx)
    {
        // A colour alpha of 0 or 1 counts as hidden and nothing is drawn.
        var color = EffectiveColor("color", ctx, Color);
        float baseRadius = ResolveDrawnRadius(ctx);
        if (color.Alpha <= 1) return;
        float lightOpacity = FadeInAlpha(IntroFrame(ctx));
        float radiusPx = baseRadius * ctx.CanvasSize.Width;
        var groundCenter = GroundCenter(ctx);

        // Rings climb three radii in canvas heights, the same height CageTop uses for the rays.
        float cageTop = baseRadius * 3f * ctx.CanvasSize.Height;
        DrawRisingRings(ctx, radiusPx, cageTop, lightOpacity, color);

        var topCenter = CageTop(ctx, baseRadius);
        using var rayGlows = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5);
        using var rayPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = color.WithAlpha((byte)(75 / 255f * color.Alpha * lightOpacity)),
            StrokeWidth = radiusPx / 20,
            MaskFilter = rayGlows
        };
        // The rays run from the ground to the cage top; CageReach gives the layer bounds so the
        // blur is not cut.
        SoftBlur.Draw(ctx.Canvas, CageReach(groundCenter, topCenter, radiusPx), 5f, c => DrawRays(c, groundCenter, topCenter, radiusPx, rayPaint));
        // Ground rings come last so they sit above the rays.
        DrawGroundRings(ctx, groundCenter, radiusPx, lightOpacity, color);
    }

    public override DrawingSymbol Clone()
    {
        var clone = new SpotlightShadowSymbol();
        // Only the shared state is copied; this symbol has no fields of its own.
        CopySpotlight3DStateTo(clone);
        return clone;
    }
}
