using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// A cone of colored light widening downward from a source point, like a
/// spotlight shining down from above.
/// <see cref="StaticSymbol.Position"/> is the cone's top-middle point; the
/// cone extends <see cref="Length"/> (a fraction of the canvas's height) below it.
/// </summary>
public abstract class SpotlightBaseSymbol : StaticSymbol
{
    private SKColor _color = new(255, 240, 180, 255);       // warm light yellow
    /// <summary>
    /// Widths and lengths are fractions of the canvas, so a symbol keeps its proportions at any
    /// resolution.
    /// </summary>
    private float _width = 0.22f;          // Visible width of the lit area, as a fraction of the canvas's own width (measured at the lit bottom edge, not the unlit cone base above it)
    private float _length = 0.32f;          // Cone length downward from the top-middle point, as a fraction of the canvas's own height

    protected SpotlightBaseSymbol()
    {
        Position = new SKPoint(0.5f, 0.35f);
    }

    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    /// <summary>Visible width of the lit area, as a fraction of the canvas's own width (measured at the lit bottom edge, not the unlit cone base above it).</summary>
    public float Width
    {
        get => _width;
        // The 0.02 floor matches the editor's minimum and keeps the cone from collapsing to zero
        // width.
        set => SetField(ref _width, Math.Max(0.02f, value));
    }

    /// <summary>Cone length downward from the top-middle point, as a fraction of the canvas's own height.</summary>
    public float Length
    {
        get => _length;
        // Same floor as Width, applied here as well as in the resize handle.
        set => SetField(ref _length, Math.Max(0.02f, value));
    }

    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        // Only another spotlight supplies width and length; any other blank resets the base
        // placement alone.
        if (blank is not SpotlightBaseSymbol b) return;
        _width = b._width;
        _length = b._length;
    }

    protected SKPoint SourceAbs(RenderContext ctx)
    {
        var delta = GetAnimationDelta(ctx);
        // The animation delta is in canvas fractions and is added before converting to pixels.
        return ctx.ToAbsolute(new SKPoint(Position.X + delta.X, Position.Y + delta.Y));
    }

    /// <summary>
    /// The box is the unanimated cone in canvas fractions: Position is the top-middle and the cone
    /// hangs Length below it.
    /// </summary>
    public override SKRect GetBoundingBox() => new(
        Position.X - Width * 0.5f, Position.Y,
        Position.X + Width * 0.5f, Position.Y + Length);

    public override IEnumerable<EditHandle> GetHandles()
    {
        yield return new EditHandle(HandleKind.Move, Position,
            p => Position = p,
            id: "source");
        var lengthPoint = new SKPoint(Position.X, Position.Y + Length);
        yield return new EditHandle(HandleKind.Resize, lengthPoint,
            p => Length = Math.Max(0.02f, p.Y - Position.Y),
            id: "length");
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new ColorEditProperty("color", "Color",
            () => Color, color => Color = color)
        {
            LabelKey = "Toolbar_Label_Color",
            Group = EditGroup.Appearance,
        };
        yield return new NumberEditProperty("width", "Width",
            () => Width, value => Width = value, 0.02f, float.PositiveInfinity)
        {
            LabelKey = "DrawSidebar_Width",
            Group = EditGroup.Advanced,
        };
        yield return new NumberEditProperty("length", "Length",
            () => Length, value => Length = value, 0.02f, float.PositiveInfinity)
        {
            LabelKey = "DrawSidebar_Length",
            Group = EditGroup.Advanced,
        };
    }

    protected void CopySpotlightStateTo(SpotlightBaseSymbol target)
    {
        CopyBaseTo(target);
        target.Color = Color;
        target.Width = Width;
        target.Length = Length;
    }

    /// <summary>
    /// Converts this symbol to a sibling spotlight design, reusing the
    /// shared state (placement, color, width, length).
    /// </summary>
    public T ConvertTo<T>() where T : SpotlightBaseSymbol, new()
    {
        T target = new();
        CopySpotlightStateTo(target);
        return target;
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        using var fill = new SKPaint { Color = _color, IsAntialias = true, Style = SKPaintStyle.Fill };
        using var tri = new SKPath();
        tri.MoveTo(size.Width * 0.5f, size.Height * 0.15f);
        tri.LineTo(size.Width * 0.8f, size.Height * 0.85f);
        tri.LineTo(size.Width * 0.2f, size.Height * 0.85f);
        tri.Close();
        canvas.DrawPath(tri, fill);
    }
}
