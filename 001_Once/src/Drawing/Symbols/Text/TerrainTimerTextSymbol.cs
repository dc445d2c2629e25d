using System.Linq;
using Once.Drawing.Capabilities;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

/// <see cref="TimerTextSymbol"/> laid on the video field: curves around
/// the active terrain's iso line instead of floating upright on the
/// screen.
[DrawingSymbolType("SimpleText2D:Timer:Terrain")]
public class TerrainTimerTextSymbol : TimerTextSymbol, INeedsTerrain
{
    /// <summary>
    /// Forces terrain layout when a field mapping exists.
    /// </summary>
    protected override bool LayOnTerrain => true;

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        base.DrawPreview(canvas, size);
        using var line = new SKPaint
        {
            IsAntialias = true,
            Color = Color,
            StrokeWidth = Preview.Px(size, 2),
            Style = SKPaintStyle.Stroke
        };
        // Drawn a little lower than the terrain text marker so it clears the rounded box.
        canvas.DrawLine(
            size.Width * 0.2f, size.Height * 0.9f,
            size.Width * 0.8f, size.Height * 0.82f,
            line);
    }

    public override DrawingSymbol Clone()
    {
        // The decoration colour must be copied by hand in every timer subclass's Clone.
        var clone = new TerrainTimerTextSymbol { LineDecorationColor = LineDecorationColor };
        CopyTextStateTo(clone);
        return clone;
    }
}

/// <see cref="TerrainTimerTextSymbol"/> extruded into 3D (its wall drawn
/// from the text path).
[DrawingSymbolType("SimpleText2D:Timer:3D")]
public sealed class Timer3DTextSymbol : TerrainTimerTextSymbol
{
    /// <summary>
    /// Extruded like Text3DSymbol, but the fill and shine defaults are left untouched.
    /// </summary>
    protected override bool Extrude => true;

    public override DrawingSymbol Clone()
    {
        var clone = new Timer3DTextSymbol { LineDecorationColor = LineDecorationColor };
        CopyTextStateTo(clone);
        return clone;
    }
}
