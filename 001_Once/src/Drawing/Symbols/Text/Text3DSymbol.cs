using System;
using System.Linq;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

/// <see cref="TerrainTextSymbol"/> extruded into a 3D letter block (its
/// wall drawn from the text path). Fill and shine off by default so the
/// face stays clean for practical use — add a fill in Toolbox if wanted.
[DrawingSymbolType("SimpleText2D:3D")]
public sealed class Text3DSymbol : TerrainTextSymbol
{
    /// <summary>
    /// Turns the shared DrawMain path toward DrawTextWall instead of a flat fill.
    /// </summary>
    protected override bool Extrude => true;

    public Text3DSymbol()
    {
        // These defaults are only the starting values; CopyTextStateTo on a clone may overwrite
        // them.
        FillColor = SKColors.Transparent;
        ShineColor = SKColors.Transparent;
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // The extrusion depth is at least 1 px even on tiny previews.
        var edge = Math.Max(1, (int)MathF.Round(Preview.Px(size, 4)));
        using var font = new SKFont(
            Typefaces.Get(ResolveFontFamily(FontFamily), Bold, Italic),
            size.Height * 0.5f,
            1, 0)
        { Embolden = !Bold };
        var maxWidth = size.Width * 0.84f - edge;
        var width = font.MeasureText("3D");
        // Shrinks the font proportionally when "3D" is too wide, then measures again so the
        // centring uses the true width.
        if (width > maxWidth)
        {
            font.Size *= maxWidth / width;
            width = font.MeasureText("3D");
        }

        // The centring leaves room for the extrusion edge, which extends past the glyphs.
        var x = (size.Width - width - edge) / 2;
        // About 0.36 of the font size below the middle puts the baseline so the caps sit
        // vertically centred.
        var y = size.Height / 2 + font.Size * 0.36f - edge / 2f;
        ThreeD.DrawExtrudedText(canvas, "3D", font, x, y, Color, 255, edge, 1, 1);
    }

    public override DrawingSymbol Clone()
    {
        var clone = new Text3DSymbol();
        CopyTextStateTo(clone);
        return clone;
    }
}
