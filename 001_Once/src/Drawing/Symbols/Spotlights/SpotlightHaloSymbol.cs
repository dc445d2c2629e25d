using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// A close relative of <see cref="SpotlightBeamSymbol"/> whose beam is a
/// rectangle as wide as the ground circle (see
/// <see cref="ShimmerSpotlightBaseSymbol"/>).
/// </summary>
[DrawingSymbolType("SpotlightHalo")]
public sealed class SpotlightHaloSymbol : ShimmerSpotlightBaseSymbol
{
    /// <summary>
    /// Runs up to bubbleTopCenter, ten radii above the ground, not off the canvas the way the beam
    /// design does.
    /// </summary>
    protected override void AddBeam(SKPath path, RenderContext ctx,
        SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx) =>
        // Axis-aligned rectangle spanning the circle's horizontal diameter,
        // from the ground up to the bubble's height.
        path.AddRect(new SKRect(
            groundCenter.X - radiusPx, bubbleTopCenter.Y,
            groundCenter.X + radiusPx, groundCenter.Y));

    /// <summary>
    /// Full at the ground and clear toward the bubble, the reverse of the beam design's gradient.
    /// </summary>
    protected override SKShader CreateBaseBeamBubble(SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx, SKColor beamColor) =>
        SKShader.CreateTwoPointConicalGradient(
            groundCenter, radiusPx, bubbleTopCenter, radiusPx * 1.05f,
            new[] { beamColor.WithAlpha(255), beamColor.WithAlpha(0) },
            null, SKShaderTileMode.Clamp);

    /// <summary>
    /// The reverse of the beam mask: with DstOut the shimmer shows near the ground.
    /// </summary>
    protected override SKShader CreateShimmerMask(SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx) =>
        SKShader.CreateTwoPointConicalGradient(
            groundCenter, radiusPx * 1.05f, bubbleTopCenter, radiusPx * 1.05f,
            new[] { SKColors.White.WithAlpha(0), SKColors.White },
            null, SKShaderTileMode.Clamp);

    public override DrawingSymbol Clone()
    {
        var copy = new SpotlightHaloSymbol();
        CopyShimmerStateTo(copy);
        return copy;
    }
}
