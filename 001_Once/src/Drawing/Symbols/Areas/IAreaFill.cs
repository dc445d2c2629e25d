using Once.Drawing.Editing;
using SkiaSharp;

namespace Once.Drawing.Symbols.Areas;

/// <summary>
/// The pattern painted inside an area's closed path. Add a new fill by adding a class here —
/// not by growing an enum and a switch in some distant renderer.
///
/// Each fill draws itself; colorA and colorB are the area's two colours — most fills use both,
/// a solid one uses only the first.
/// </summary>
public interface IAreaFill
{
    string Key { get; }
    void Draw(SKCanvas canvas, SKPath region, SKColor colorA, SKColor colorB, float canvasScale);

    /// <summary>
    /// Same as the five-argument overload, plus a degree count to add to the fill's own angle.
    /// Defaults to ignoring the extra angle, so a fill with no angle of its own (solid) stays
    /// unchanged.
    /// </summary>
    void Draw(SKCanvas canvas, SKPath region, SKColor colorA, SKColor colorB, float canvasScale,
              float patternAngleDegrees) => Draw(canvas, region, colorA, colorB, canvasScale);

    IAreaFill Clone();

    /// <summary>
    /// The fill's own user-editable parameters, keyed under <paramref name="keyPrefix"/> with
    /// a display name built from <paramref name="namePrefix"/>. Empty by default, for a
    /// fill with nothing to configure.
    /// </summary>
    IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix) =>
        Array.Empty<EditProperty>();
}

/// <summary>
/// Lets a pattern be laid out in device pixels, so its size and heading stay screen-constant
/// whatever the canvas's current total transform is.
/// </summary>
public static class ScreenPattern
{
    /// <summary>
    /// The canvas's device-pixel bounds of a ground-space rect, plus the local-space transform
    /// that maps a pattern defined over those same device pixels back into ground coordinates.
    /// False only for a degenerate case (the canvas's transform not being invertible).
    /// </summary>
    public static bool Of(SKCanvas canvas, SKRect groundBounds, out SKRect deviceBounds, out SKMatrix localMatrix)
    {
        var total = canvas.TotalMatrix;
        deviceBounds = total.MapRect(groundBounds);
        // The device bounds are filled in even when this returns false, but callers stop drawing
        // in that case.
        return total.TryInvert(out localMatrix);
    }
}

public sealed class SolidAreaFill : IAreaFill
{
    public string Key => "solid";

    public void Draw(SKCanvas canvas, SKPath region, SKColor colorA, SKColor colorB, float canvasScale)
    {
        // A fill that is almost fully transparent is skipped rather than drawn.
        if (colorA.Alpha <= 1)
            return;

        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = colorA };
        canvas.DrawPath(region, paint);
    }

    public IAreaFill Clone() => new SolidAreaFill();
}

/// <summary>
/// An inclined stripe pattern: colorA and colorB in long parallel bands along
/// <see cref="AngleDegrees"/> (plus the caller's pattern angle), with a soft blend between them
/// instead of a hard edge. Laid out in device space — see <see cref="ScreenPattern"/>.
/// </summary>
public sealed class StripeAreaFill : IAreaFill
{
    public string Key => "stripes";

    // The width and angle are per-instance properties, not fixed for the fill as a whole, so two
    // areas can differ.
    public float StripeWidthPx { get; set; } = 22f;
    public float AngleDegrees { get; set; } = 20f;
    public float BlendWidth { get; set; } = 0.06f;

    public void Draw(SKCanvas canvas, SKPath region, SKColor colorA, SKColor colorB, float canvasScale) =>
        Draw(canvas, region, colorA, colorB, canvasScale, 0f);

    public void Draw(SKCanvas canvas, SKPath region, SKColor colorA, SKColor colorB, float canvasScale,
                    float patternAngleDegrees)
    {
        if (colorA.Alpha <= 1 && colorB.Alpha <= 1)
            return;

        // Work in the area's DEVICE bounds, not the ground bounds it's defined in, so a band's
        // screen width and direction don't vary with the canvas transform.
        if (!ScreenPattern.Of(canvas, region.Bounds, out var bounds, out var localMatrix))
            return;

        // The gradient runs from the bounds' center along the heading for one stripe width
        // (scaled with the view) and mirrors from there, alternating the two colours.
        var c = new SKPoint(bounds.MidX, bounds.MidY);
        // The floors keep the stripe at least 2 px and the scale at least 0.1, so the gradient
        // never collapses to zero length.
        float bandHalfLength = Math.Max(2f, StripeWidthPx) * Math.Max(0.1f, canvasScale);
        double rad = (AngleDegrees + patternAngleDegrees) * Math.PI / 180.0;
        var unitDirection = new SKPoint((float)Math.Cos(rad), (float)Math.Sin(rad));
        var e1 = new SKPoint(c.X + unitDirection.X * bandHalfLength, c.Y + unitDirection.Y * bandHalfLength);

        // colorA holds up to the blend band, colorB after it. BlendWidth is the blend band's
        // total width as a fraction of the stripe, centered midway.
        float halfBlend = Math.Clamp(BlendWidth, 0f, 0.5f) / 2f;
        // With BlendWidth 0.06, colorA holds to 0.47 and colorB starts at 0.53 along each stripe.
        float firstThirdEnd = 0.5f - halfBlend;
        float secondThirdStart = 0.5f + halfBlend;
        var colors = new[] { colorA, colorA, colorB, colorB };
        var positions = new[] { 0f, firstThirdEnd, secondThirdStart, 1f };

        // Mirror tiling repeats the stripe in both directions out from the centre, so bands cover
        // the whole region.
        using var shader = SKShader.CreateLinearGradient(c, e1, colors, positions, SKShaderTileMode.Mirror, localMatrix);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = shader };
        canvas.DrawPath(region, paint);
    }

    public IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix)
    {
        yield return new NumberEditProperty(keyPrefix + "-stripe-width", namePrefix + " stripe width",
            () => StripeWidthPx,
            v => StripeWidthPx = Math.Max(2f, v),
            4f, 120f)
        { Unit = NumberUnit.Pixels, LabelKey = "DrawSidebar_Width", Group = EditGroup.Fill };

        yield return new NumberEditProperty(keyPrefix + "-angle", namePrefix + " angle",
            () => AngleDegrees,
            v => AngleDegrees = v,
            -90f, 90f)
        { Unit = NumberUnit.Degrees, LabelKey = "DrawSidebar_Angle", Group = EditGroup.Fill };

        yield return new NumberEditProperty(keyPrefix + "-blend", namePrefix + " blend",
            () => BlendWidth,
            v => BlendWidth = Math.Clamp(v, 0f, 0.5f),
            0f, 0.5f)
        { Unit = NumberUnit.Fraction, LabelKey = "DrawSidebar_Blend", Group = EditGroup.Fill };
    }

    public IAreaFill Clone() => new StripeAreaFill
    {
        StripeWidthPx = StripeWidthPx,
        AngleDegrees = AngleDegrees,
        BlendWidth = BlendWidth,
    };
}

/// <summary>
/// A two-colour linear gradient: colorA at one end, colorB at the other, running along
/// <see cref="AngleDegrees"/> (plus the caller's pattern angle) across the region's device
/// bounds.
/// </summary>
public sealed class GradientAreaFill : IAreaFill
{
    public string Key => "gradient";

    public float AngleDegrees { get; set; } = -90f;

    public void Draw(SKCanvas canvas, SKPath region, SKColor colorA, SKColor colorB, float canvasScale) =>
        Draw(canvas, region, colorA, colorB, canvasScale, 0f);

    public void Draw(SKCanvas canvas, SKPath region, SKColor colorA, SKColor colorB, float canvasScale,
                    float patternAngleDegrees)
    {
        if (colorA.Alpha <= 1 && colorB.Alpha <= 1)
            return;

        if (!ScreenPattern.Of(canvas, region.Bounds, out var bounds, out var localMatrix) || bounds.IsEmpty)
            return;

        double rad = (AngleDegrees + patternAngleDegrees) * Math.PI / 180.0;
        var unit = new SKPoint((float)Math.Cos(rad), (float)Math.Sin(rad));
        var c = new SKPoint(bounds.MidX, bounds.MidY);

        // Half the bounds' extent projected onto the heading, so the gradient spans the
        // whole bounds.
        float halfSpan = Math.Abs(unit.X) * bounds.Width / 2f + Math.Abs(unit.Y) * bounds.Height / 2f;
        // This also drops bounds whose extent along the heading is zero.
        if (halfSpan <= 0f)
            return;

        var e0 = new SKPoint(c.X - unit.X * halfSpan, c.Y - unit.Y * halfSpan);
        var e1 = new SKPoint(c.X + unit.X * halfSpan, c.Y + unit.Y * halfSpan);

        using var shader = SKShader.CreateLinearGradient(e0, e1, new[] { colorA, colorB }, null, SKShaderTileMode.Clamp, localMatrix);
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = shader };
        canvas.DrawPath(region, paint);
    }

    public IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix)
    {
        yield return new NumberEditProperty(keyPrefix + "-angle", namePrefix + " angle",
            () => AngleDegrees,
            v => AngleDegrees = v,
            -180f, 180f)
        { Unit = NumberUnit.Degrees, LabelKey = "DrawSidebar_Angle", Group = EditGroup.Fill };
    }

    public IAreaFill Clone() => new GradientAreaFill { AngleDegrees = AngleDegrees };
}

public static class AreaFillCatalog
{
    /// <summary>
    /// Unknown keys fall back to the solid fill in Create.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
        new[] { "solid", "stripes", "gradient" };

    public static readonly IReadOnlyCollection<string> KeysAcrossKinds = new[] { "angle" };

    public static IAreaFill Create(string key) => key switch
    {
        "stripes" => new StripeAreaFill(),
        "gradient" => new GradientAreaFill(),
        _ => new SolidAreaFill(),
    };
}
