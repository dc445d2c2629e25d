using System.Collections.Generic;
using Once.Drawing;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

/// <summary>
/// A measure tag: a line of metric text over a filled box, meant to sit on a measure line
/// (distance, direction, speed, …). The tag's own text starts empty and a placeholder is rendered
/// until the user types one, so a freshly dropped label is visibly waiting for input rather than a
/// blank box. The two placement families are separate types: this boxed label, and the indicator
/// triangle below.
/// </summary>
public class MeasureLabelSymbol : TextSymbol
{
    public MeasureLabelSymbol()
    {
        // An empty text lets PreviewText show the placeholder until something is typed.
        Text = "";

        // A metric tag reads as text, not a placard: a small size, centred on its anchor.
        TextAlignment = nameof(TextAlignmentKind.Center);
        FontSize = 18;
        Color = SKColors.White;
        // Opaque black, unlike the 75% fill of the text-and-number symbol.
        FillColor = new SKColor(0, 0, 0, 255);
        ShineColor = SKColors.White;
        LineSpacing = 1;
    }

    /// <summary>
    /// This centres the box on the anchor. For example, a 100x30 box at (200, 50) starts at (150,
    /// 35).
    /// </summary>
    protected override SKPoint PlaceBox(SKPoint anchorAbs, SKSize boxPx) =>
        new(anchorAbs.X - (boxPx.Width / 2), anchorAbs.Y - (boxPx.Height / 2));

    /// <summary>The text to render: the typed metric, or a placeholder while the tag is empty.</summary>
    protected override string PreviewText => string.IsNullOrWhiteSpace(Text) ? "17 m" : Text;

    /// <summary>
    /// No own fields are added, so the base text state is all that a clone needs.
    /// </summary>
    public override DrawingSymbol Clone()
    {
        var clone = new MeasureLabelSymbol();
        CopyTextStateTo(clone);
        return clone;
    }
}

/// <summary>
/// A measure tag drawn with a triangle accent, centred on its anchor. The two placement families
/// are separate types: this triangle, and the boxed <see cref="MeasureLabelSymbol"/>.
/// </summary>
public class TriangleMeasureLabelSymbol : TextLeftTriangleSymbol
{
    public TriangleMeasureLabelSymbol()
    {
        // Empty so the placeholder shows, as in the boxed tag.
        Text = "";
        FontSize = 18;
    }

    protected override SKPoint PlaceBox(SKPoint anchorAbs, SKSize boxPx) =>
        new(anchorAbs.X - (boxPx.Width / 2), anchorAbs.Y - (boxPx.Height / 2));

    /// <summary>The text to render: the typed metric, or a placeholder while the tag is empty.</summary>
    protected override string PreviewText => string.IsNullOrWhiteSpace(Text) ? "17 m" : Text;

    public override DrawingSymbol Clone()
    {
        // DecorationColor is copied explicitly here. It is presumably not part of CopyTextStateTo.
        var clone = new TriangleMeasureLabelSymbol { DecorationColor = DecorationColor };
        CopyTextStateTo(clone);
        return clone;
    }
}

/// <summary>Creates a measure tag by its catalog key.</summary>
public static class MeasureLabelStyleCatalog
{
    /// <summary>The shape keys, in order.</summary>
    public static IReadOnlyList<string> Keys { get; } = ["box", "triangle"];

    /// <summary>A fresh tag of the shape named by <paramref name="key"/>.</summary>
    public static TextBaseSymbol Create(string key) => key == "triangle"
        ? new TriangleMeasureLabelSymbol()
        : new MeasureLabelSymbol();

    /// <summary>The catalog key of a tag instance.</summary>
    public static string KeyFor(TextBaseSymbol label) => label is TriangleMeasureLabelSymbol
        ? "triangle"
        : "box";
}
