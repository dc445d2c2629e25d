using System;
using SkiaSharp;
using Once.Drawing.Serialization;

namespace Once.Drawing.Symbols.Magnifier;

/// <summary>
/// The rectangular magnifier: a rounded square variant of the magnifier.
/// </summary>
[DrawingSymbolType("Magnifier:Rect")]
public sealed class RectangleMagnifierSymbol : MagnifierSymbol
{
    protected override float ShinePathFraction => 0.5f;

    /// <summary>
    /// A rounded square covers the subject with its larger side, not the diagonal.
    /// </summary>
    protected override float SubjectSpan(float width, float height) => MathF.Max(width, height);

    /// <summary>
    /// How far the rounded corner cuts inward from the square's corner.
    /// </summary>
    protected override float InnerCornerCutPx => CornerRadiusPx * (1 - 1 / MathF.Sqrt(2));

    /// <summary>
    /// The corner radius at the reference canvas height.
    /// </summary>
    private const float CornerRadiusPx = 10f;

    protected override MagnifierSymbol CreateSibling() => new RectangleMagnifierSymbol();

    /// <summary>
    /// A rounded rectangle with the corner radius scaled to the canvas.
    /// </summary>
    protected override SKPath BuildShape(float halfWidth, float halfHeight, float canvasScale)
    {
        var path = new SKPath();
        path.AddRoundRect(new SKRect(-halfWidth, -halfHeight, halfWidth, halfHeight),
            CornerRadiusPx * canvasScale, CornerRadiusPx * canvasScale,
            SKPathDirection.Clockwise);
        return path;
    }
}
