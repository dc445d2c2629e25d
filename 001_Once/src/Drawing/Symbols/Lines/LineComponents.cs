/*
 * Defines interchangeable line fills, which stroke the body between start and end, and line caps,
 * which draw at a tip facing a direction and are sized in multiples of the line thickness. Each
 * component has a string key and a `Clone`. Components can also expose editable properties and
 * drag handles; the interface defaults return none. `CapGeometry` unions the arrow and bar shapes
 * into an outline path, using the same geometry their `DrawCap` draws. `LineComponentCatalog`
 * turns keys into instances and resolves the component actually drawn from a symbol's effective
 * per-context key, with any keyed property overrides applied to a copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Once.Drawing.Editing;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;

public interface ILineFill
{
    string Key { get; }

    void DrawFill(SKCanvas canvas, SKPoint start, SKPoint end, float thickness, SKColor color);

    ILineFill Clone();

    /// <summary>
    /// The empty defaults let fills with nothing to tune skip these members; `SolidFill` and
    /// `DashedFill` rely on them.
    /// </summary>
    IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix)
        => Array.Empty<EditProperty>();

    IEnumerable<EditHandle> GetHandles(SKPoint start, SKPoint end, float thickness)
        => Array.Empty<EditHandle>();
}

public interface ILineCap
{
    string Key { get; }

    /// <summary>
    /// Pixel length the cap claims at the tip for a given thickness: none for `NoCap`,
    /// `LengthFactor` × thickness for arrows, half the thickness for bars.
    /// </summary>
    float Inset(float thickness);

    void DrawCap(SKCanvas canvas, SKPoint tip, SKPoint direction, float thickness, SKColor color);

    ILineCap Clone();

    IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix)
        => Array.Empty<EditProperty>();

    IEnumerable<EditHandle> GetHandles(SKPoint tip, SKPoint direction, float thickness)
        => Array.Empty<EditHandle>();
}

public sealed class SolidFill : ILineFill
{
    public string Key => "solid";

    public void DrawFill(SKCanvas canvas, SKPoint start, SKPoint end, float thickness, SKColor color)
    {
        // A round stroke cap extends the line by half the thickness past each endpoint.
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = color,
            StrokeWidth = thickness,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Round
        };
        canvas.DrawLine(start, end, paint);
    }

    public ILineFill Clone() => new SolidFill();
}

public sealed class DashedFill : ILineFill
{
    public float OnLength { get; set; } = 12f;
    public float OffLength { get; set; } = 8f;

    public string Key => "dashed";

    public void DrawFill(SKCanvas canvas, SKPoint start, SKPoint end, float thickness, SKColor color)
    {
        // The dash pattern is `OnLength` on and `OffLength` off, starting at phase 0. Butt caps
        // keep each dash exactly `OnLength` long instead of growing by the thickness.
        using var effect = SKPathEffect.CreateDash(new[] { OnLength, OffLength }, 0);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = color,
            StrokeWidth = thickness,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Butt,
            PathEffect = effect
        };
        canvas.DrawLine(start, end, paint);
    }

    public ILineFill Clone() => new DashedFill { OnLength = OnLength, OffLength = OffLength };
}

public sealed class WavyFill : ILineFill
{
    public string Key => "wavy";

    /// <summary>
    /// Builds one wave per 32 units of distance, truncated, with a minimum of one. For a distance
    /// of 100 there are 3 waves, arcing to points 1/3, 2/3 and all the way along the span. The
    /// sweep direction alternates with `i`. The first iteration targets the start point itself.
    /// Under SVG arc rules, the fixed radii of 5 and 7 are scaled up when a chord is too long for
    /// them.
    /// </summary>
    public static SKPath BuildWavePath(SKPoint start, SKPoint end)
    {
        var path = new SKPath();
        path.MoveTo(start);
        var distance = (end - start).Length;
        var waves = Math.Max(1, (int)(distance / 32f));
        var dx = (end.X - start.X) / waves;
        var dy = (end.Y - start.Y) / waves;
        for (var i = 0; i < waves + 1; i++)
        {
            path.ArcTo(
                5f,
                7f,
                0f,
                SKPathArcSize.Small,
                i % 2 == 0 ? SKPathDirection.CounterClockwise : SKPathDirection.Clockwise,
                start.X + i * dx,
                start.Y + i * dy);
        }

        return path;
    }

    public void DrawFill(SKCanvas canvas, SKPoint start, SKPoint end, float thickness, SKColor color)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Color = color,
            StrokeWidth = thickness,
            Style = SKPaintStyle.Stroke,
            StrokeCap = SKStrokeCap.Square
        };
        using var path = BuildWavePath(start, end);
        canvas.DrawPath(path, paint);
    }

    public ILineFill Clone() => new WavyFill();
}

public sealed class NoCap : ILineCap
{
    public string Key => "none";

    public float Inset(float thickness) => 0f;

    /// <summary>
    /// Draws nothing, matching its zero inset.
    /// </summary>
    public void DrawCap(SKCanvas canvas, SKPoint tip, SKPoint direction, float thickness, SKColor color)
    {
    }

    public ILineCap Clone() => new NoCap();
}

public sealed class ArrowCap : ILineCap
{
    /// <summary>
    /// Both factors are multiples of the thickness. `WidthFactor` is used as the half-width of the
    /// head, so the full base is twice that.
    /// </summary>
    public float LengthFactor { get; set; } = 2.0f;
    public float WidthFactor { get; set; } = 1.0f;

    public ArrowCap()
    {
    }

    public ArrowCap(float lengthFactor, float widthFactor)
    {
        LengthFactor = lengthFactor;
        WidthFactor = widthFactor;
    }

    public string Key => "arrow";

    public float Inset(float thickness) => LengthFactor * thickness;

    /// <summary>
    /// The setters clamp length to at least 0.5 and width to at least 0.25, and the keys add "-len"
    /// or "-wid" to the caller's prefix.
    /// </summary>
    public IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix)
    {
        yield return new NumberEditProperty(keyPrefix + "-len", namePrefix + " length", () => LengthFactor,
            v => LengthFactor = Math.Max(0.5f, v), 0.5f, float.PositiveInfinity) { LabelKey = "DrawSidebar_Length", Group = EditGroup.Line };
        yield return new NumberEditProperty(keyPrefix + "-wid", namePrefix + " width", () => WidthFactor,
            v => WidthFactor = Math.Max(0.25f, v), 0.25f, float.PositiveInfinity) { LabelKey = "DrawSidebar_Width", Group = EditGroup.Line };
    }

    public IEnumerable<EditHandle> GetHandles(SKPoint tip, SKPoint direction, float thickness)
    {
        // Front-corner handle: drives both factors together.
        var perpendicular = new SKPoint(-direction.Y, direction.X);
        // Corner of the arrow base: `LengthFactor` × thickness back from the tip, then
        // `WidthFactor` × thickness out along the perpendicular.
        var corner = new SKPoint(
            tip.X - direction.X * LengthFactor * thickness + perpendicular.X * WidthFactor * thickness,
            tip.Y - direction.Y * LengthFactor * thickness + perpendicular.Y * WidthFactor * thickness);
        yield return new EditHandle(HandleKind.Resize, corner, dragged =>
        {
            // `forward` projects the tip-to-pointer vector onto the direction, and `side` is the
            // absolute perpendicular distance. With tip (100,0), direction (1,0), thickness 2 and
            // dragged (90,6): forward 10 and side 6 give factors 5 and 3. Dragging past the tip
            // makes `forward` negative, so the length clamps to 0.5.
            var forward = (tip.X - dragged.X) * direction.X + (tip.Y - dragged.Y) * direction.Y;
            var side = Math.Abs((dragged.X - tip.X) * perpendicular.X + (dragged.Y - tip.Y) * perpendicular.Y);
            LengthFactor = Math.Max(0.5f, forward / thickness);
            WidthFactor = Math.Max(0.25f, side / thickness);
        }, "cap-size");
    }

    public void DrawCap(SKCanvas canvas, SKPoint tip, SKPoint direction, float thickness, SKColor color)
    {
        using var path = Geometry(tip, direction, LengthFactor * thickness, WidthFactor * thickness);
        using var paint = new SKPaint { IsAntialias = true, Color = color, Style = SKPaintStyle.Fill };
        canvas.DrawPath(path, paint);
    }

    /// <summary>Triangular arrowhead: apex at <paramref name="tip"/>, its mouth centred
    /// <paramref name="length"/> behind it.</summary>
    public static SKPath Geometry(SKPoint tip, SKPoint direction, float length, float halfWidth)
    {
        var perpendicular = new SKPoint(-direction.Y, direction.X);
        var back = new SKPoint(tip.X - direction.X * length, tip.Y - direction.Y * length);
        var path = new SKPath();
        path.MoveTo(tip);
        path.LineTo(back.X + perpendicular.X * halfWidth, back.Y + perpendicular.Y * halfWidth);
        path.LineTo(back.X - perpendicular.X * halfWidth, back.Y - perpendicular.Y * halfWidth);
        path.Close();
        return path;
    }

    public ILineCap Clone() => new ArrowCap { LengthFactor = LengthFactor, WidthFactor = WidthFactor };

    /// <summary>
    /// Larger preset than the parameterless constructor (3.6 and 3.4 against 2 and 1); `PickCap`
    /// uses it.
    /// </summary>
    public static ArrowCap NewArrowHead() => new() { LengthFactor = 3.6f, WidthFactor = 3.4f };
}

public sealed class BarCap : ILineCap
{
    /// <summary>
    /// Set only at initialization and carried over by `Clone`.
    /// </summary>
    public bool PrimaryGizmos { get; init; }

    public string Key => "bar";

    public float Inset(float thickness) => thickness * 0.5f;

    // HalfLength scales size along the bar; Angle pivots it off the line axis
    // (90 = at right angles, the default).
    public float HalfLengthFactor { get; set; } = 2.5f;
    public float AngleDegrees { get; set; } = 90f;

    public IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix)
    {
        yield return new NumberEditProperty(keyPrefix + "-len", namePrefix + " length", () => HalfLengthFactor,
            v => HalfLengthFactor = Math.Max(0.5f, v), 0.5f, float.PositiveInfinity) { LabelKey = "DrawSidebar_Length", Group = EditGroup.Line };
        // The angle edit offers a range of −180 to 180 degrees, and its setter applies no clamp of
        // its own.
        yield return new NumberEditProperty(keyPrefix + "-ang", namePrefix + " angle", () => AngleDegrees,
            v => AngleDegrees = v, -180, 180) { Unit = NumberUnit.Degrees, LabelKey = "DrawSidebar_Angle", Group = EditGroup.Line };
    }

    public IEnumerable<EditHandle> GetHandles(SKPoint tip, SKPoint direction, float thickness)
    {
        // One end-cap handle drives both factors together: length is the distance
        // from the line tip to the handle, and the angle follows the pointer.
        var barDirection = BarDirection(direction, AngleDegrees);
        // The handle sits at one end of the bar. With direction (1,0) and angle 90 the bar
        // direction is (0,1), so the handle lies 2.5 × thickness below the tip.
        var endCap = new SKPoint(
            tip.X + barDirection.X * HalfLengthFactor * thickness,
            tip.Y + barDirection.Y * HalfLengthFactor * thickness);
        yield return new EditHandle(HandleKind.Resize, endCap, dragged =>
        {
            var vector = dragged - tip;
            // With vector (3,4) and thickness 2, the half-length becomes 2.5. The cross product is
            // 4 and the dot product is 3, so the angle is atan2(4,3) ≈ 53.13°. A zero vector
            // leaves the angle unchanged, because it has no direction.
            HalfLengthFactor = Math.Max(0.5f, vector.Length / thickness);
            if (vector.X != 0 || vector.Y != 0)
            {
                // Signed angle from the arm to the dragged position, so the bar
                // follows the pointer to either side, not just one.
                var cross = direction.X * vector.Y - direction.Y * vector.X;
                var dot = direction.X * vector.X + direction.Y * vector.Y;
                AngleDegrees = (float)(Math.Atan2(cross, dot) * 180.0 / Math.PI);
            }
        }, "cap-size");
    }

    public void DrawCap(SKCanvas canvas, SKPoint tip, SKPoint direction, float thickness, SKColor color)
    {
        using var path = Geometry(tip, direction, thickness, HalfLengthFactor, AngleDegrees);
        using var paint = new SKPaint { IsAntialias = true, Color = color, Style = SKPaintStyle.Fill };
        canvas.DrawPath(path, paint);
    }

    internal static SKPoint BarDirection(SKPoint direction, float angleDegrees)
    {
        // Unit arm rotated by the angle about the tip: 90 keeps the bar at right
        // angles, 30 or 150 tilts it both ways.
        var radians = angleDegrees * Math.PI / 180.0;
        var cos = (float)Math.Cos(radians);
        var sin = (float)Math.Sin(radians);
        // Standard 2D rotation of the direction: (1,0) at 90° gives cos ≈ 0 and sin 1, so the
        // result is (0,1).
        return new SKPoint(direction.X * cos - direction.Y * sin, direction.X * sin + direction.Y * cos);
    }

    /// <summary>Bar along the rotated bar direction, centred on the tip: <c>halfFactor
    /// × thickness</c> to either side (total length = twice the factor), full
    /// <paramref name="thickness"/> across.</summary>
    internal static SKPath Geometry(SKPoint tip, SKPoint direction, float thickness, float halfFactor, float angleDegrees)
    {
        var barDirection = BarDirection(direction, angleDegrees);
        var side = new SKPoint(-barDirection.Y, barDirection.X);
        var reach = halfFactor * thickness;
        var half = thickness / 2;
        var path = new SKPath();
        path.MoveTo(tip.X + barDirection.X * reach + side.X * half, tip.Y + barDirection.Y * reach + side.Y * half);
        path.LineTo(tip.X + barDirection.X * reach - side.X * half, tip.Y + barDirection.Y * reach - side.Y * half);
        path.LineTo(tip.X - barDirection.X * reach - side.X * half, tip.Y - barDirection.Y * reach - side.Y * half);
        path.LineTo(tip.X - barDirection.X * reach + side.X * half, tip.Y - barDirection.Y * reach + side.Y * half);
        path.Close();
        return path;
    }

    public ILineCap Clone() => new BarCap { HalfLengthFactor = HalfLengthFactor, AngleDegrees = AngleDegrees, PrimaryGizmos = PrimaryGizmos };
}

public static class CapGeometry
{
    /// <summary>
    /// The output path is `outline` itself, so the union happens in place. Caps other than arrow
    /// and bar, including `NoCap`, leave the outline unchanged.
    /// </summary>
    public static void Append(SKPath outline, ILineCap cap, SKPoint tip, SKPoint direction, float thicknessPx)
    {
        switch (cap)
        {
            case ArrowCap arrow:
            {
                using var head = ArrowCap.Geometry(tip, direction, arrow.LengthFactor * thicknessPx, arrow.WidthFactor * thicknessPx);
                outline.Op(head, SKPathOp.Union, outline);
                break;
            }
            case BarCap bar:
            {
                using var head = BarCap.Geometry(tip, direction, thicknessPx, bar.HalfLengthFactor, bar.AngleDegrees);
                outline.Op(head, SKPathOp.Union, outline);
                break;
            }
        }
    }
}

public static class LineComponentCatalog
{
    /// <summary>
    /// These strings match the `Key` of each component, and `CreateFill` and `CreateCap` accept
    /// them.
    /// </summary>
    public static readonly IReadOnlyList<string> FillKeys = ["solid", "dashed", "wavy"];
    public static readonly IReadOnlyList<string> CapKeys = ["none", "arrow", "bar"];

    /// <summary>
    /// Any unknown key falls back to a solid fill, just as `CreateCap` falls back to no cap.
    /// </summary>
    public static ILineFill CreateFill(string key) => key switch
    {
        "dashed" => new DashedFill(),
        "wavy" => new WavyFill(),
        _ => new SolidFill()
    };

    public static ILineCap CreateCap(string key) => key switch
    {
        "arrow" => new ArrowCap(),
        "bar" => new BarCap(),
        _ => new NoCap()
    };

    /// <summary>
    /// Presets for a newly picked cap: a bar with half-length 4 instead of 2.5, and the larger
    /// arrowhead.
    /// </summary>
    public static ILineCap PickCap(string key) => key switch
    {
        "bar" => new BarCap { HalfLengthFactor = 4 },
        "arrow" => ArrowCap.NewArrowHead(),
        _ => CreateCap(key)
    };

    /// <summary>Resolves the drawn head: the effective variant key plus that variant's
    /// keyed component properties.</summary>
    public static ILineCap DrawnCap(DrawingSymbol owner, string key, Rendering.RenderContext ctx, ILineCap authored)
    {
        var effective = owner.EffectiveText(key, ctx, authored.Key);
        var variant = effective == authored.Key ? authored : CreateCap(effective);
        if (!owner.HasKeyedComponentProps(key))
            return variant;
        // Overrides go through a clone: the variant's properties and the clone's properties are
        // both handed to the overlay, and only the clone is returned.
        var clone = variant.Clone();
        owner.OverlayComponentProps(variant.GetEditProperties(key, key), clone.GetEditProperties(key, key), ctx, key);
        return clone;
    }

    /// <summary>
    /// Same resolution as `DrawnCap`, but for the fill variant.
    /// </summary>
    public static ILineFill DrawnFill(DrawingSymbol owner, string key, Rendering.RenderContext ctx, ILineFill authored)
    {
        var effective = owner.EffectiveText(key, ctx, authored.Key);
        var variant = effective == authored.Key ? authored : CreateFill(effective);
        if (!owner.HasKeyedComponentProps(key))
            return variant;
        var clone = variant.Clone();
        owner.OverlayComponentProps(variant.GetEditProperties(key, key), clone.GetEditProperties(key, key), ctx, key);
        return clone;
    }
}
