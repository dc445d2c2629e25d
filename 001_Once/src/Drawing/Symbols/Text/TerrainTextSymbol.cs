using Once.Drawing.Capabilities;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

/// <see cref="TextSymbol"/> laid on the video field: the text curves
/// around the active terrain's iso line instead of floating upright on
/// the screen.
[DrawingSymbolType("SimpleText2D:Terrain")]
public class TerrainTextSymbol : TextSymbol, INeedsTerrain
{
    /// <summary>
    /// Forces terrain layout; it still only applies when the frame has a field mapping.
    /// </summary>
    protected override bool LayOnTerrain => true;

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // The stroke below is drawn over the base preview, tilted slightly upward to the right.
        base.DrawPreview(canvas, size);
        // Flat on the field's iso line — a terrain marker on the text.
        using var line = new SKPaint
        {
            IsAntialias = true,
            Color = Color,
            StrokeWidth = Preview.Px(size, 2),
            Style = SKPaintStyle.Stroke
        };
        canvas.DrawLine(
            size.Width * 0.2f, size.Height * 0.88f,
            size.Width * 0.8f, size.Height * 0.8f,
            line);
    }

    public override DrawingSymbol Clone()
    {
        // A TerrainTextSymbol is built here so the clone keeps its terrain serialization type.
        var clone = new TerrainTextSymbol();
        CopyTextStateTo(clone);
        return clone;
    }
}
