using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// A shimmer spotlight whose beam is a trapezoid running from the ground
/// circle up to a point above the canvas (see
/// <see cref="ShimmerSpotlightBaseSymbol"/>).
/// </summary>
[DrawingSymbolType("SpotlightBeam")]
public sealed class SpotlightBeamSymbol : ShimmerSpotlightBaseSymbol
{
    protected override void AddBeam(SKPath path, RenderContext ctx,
        SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx)
    {
        // Trapezoid: the ground circle's diameter at the bottom, a narrower
        // edge at the far end above.
        var spreadBottomPt = GroundPointUp(ctx, OffscreenAbovePx(ctx, radiusPx * 2f));
        const float bottomHalfFraction = 0.625f;   // far-end half-width, as a fraction of the radius
        // Drawn clockwise from the bottom-left; the ground edge spans the full diameter of the
        // circle.
        path.MoveTo(groundCenter.X - radiusPx, groundCenter.Y);
        path.LineTo(groundCenter.X + radiusPx, groundCenter.Y);
        path.LineTo(spreadBottomPt.X + radiusPx * bottomHalfFraction, spreadBottomPt.Y);
        path.LineTo(spreadBottomPt.X - radiusPx * bottomHalfFraction, spreadBottomPt.Y);
        path.Close();
    }

    /// <summary>
    /// Clear at the ground circle, full at the bubble, so the beam gets brighter with height; the
    /// halo design reverses this.
    /// </summary>
    protected override SKShader CreateBaseBeamBubble(SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx, SKColor beamColor) =>
        SKShader.CreateTwoPointConicalGradient(
            groundCenter, radiusPx, bubbleTopCenter, radiusPx * 1.05f,
            new[] { beamColor.WithAlpha(0), beamColor.WithAlpha(255) },
            null, SKShaderTileMode.Clamp);

    /// <summary>
    /// White at the ground turns transparent upward; with DstOut the shimmer therefore shows toward
    /// the top.
    /// </summary>
    protected override SKShader CreateShimmerMask(SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx) =>
        SKShader.CreateTwoPointConicalGradient(
            groundCenter, radiusPx * 1.05f, bubbleTopCenter, radiusPx * 1.05f,
            new[] { SKColors.White, SKColors.White.WithAlpha(0) },
            null, SKShaderTileMode.Clamp);

    public override DrawingSymbol Clone()
    {
        var copy = new SpotlightBeamSymbol();
        CopyShimmerStateTo(copy);
        return copy;
    }
}
