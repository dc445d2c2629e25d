using Once.Drawing.Editing;
using SkiaSharp;

namespace Once.Drawing.Symbols.Areas;

/// <summary>
/// Animated treatment of an area, drawn as an overlay while it's on screen.
/// <see cref="Animates"/> tells whether the effect needs frames over time.
///
/// Like fills, this is an open set: a new ambient effect is its own class, not another arm
/// of an enum switch.
/// </summary>
public interface IAreaAmbient
{
    string Key { get; }
    bool Animates { get; }

    /// <param name="tint">The area effect's shine colour — how bright the sweep reads over
    /// the region.</param>
    void Draw(SKCanvas canvas, SKPath region, float canvasScale, double loopTime, SKColor tint);
    IAreaAmbient Clone();

    /// <summary>
    /// The user-editable parameters, keyed under <paramref name="keyPrefix"/>. Empty by
    /// default.
    /// </summary>
    IEnumerable<EditProperty> GetEditProperties(string keyPrefix, string namePrefix) =>
        Array.Empty<EditProperty>();
}

public sealed class NoAreaAmbient : IAreaAmbient
{
    public string Key => "none";
    public bool Animates => false;

    public void Draw(SKCanvas canvas, SKPath region, float canvasScale, double loopTime, SKColor tint) { }

    public IAreaAmbient Clone() => new NoAreaAmbient();
}

/// <summary>
/// A bright diagonal band that crosses the region, then rests. Screen-space, so it stays visually
/// identical as the field rotates and zooms — only where it crosses changes with the view.
/// Paints a luminous streak over whatever the fill already painted.
/// </summary>
public sealed class ShineSweepAreaAmbient : IAreaAmbient
{
    /// <summary>
    /// One full cycle is 4.333… + 4 = 8.333… s of loop time.
    /// </summary>
    public const double SweepSeconds = 4.333333333333333;
    public const double RestSeconds = 4;
    public const byte SweepAlpha = 40;

    public string Key => "sweep";
    public bool Animates => true;

    // Each sweep is SweepSeconds long then holds still for RestSeconds before the next one
    // — one period is SweepSeconds + RestSeconds. Times off time % period, so the rest needs
    // no state of its own.
    public void Draw(SKCanvas canvas, SKPath region, float canvasScale, double loopTime, SKColor tint)
    {
        double period = SweepSeconds + RestSeconds;
        // The remainder is taken against the whole cycle, so the same loop time always gives the
        // same band position.
        double local = loopTime % period;
        if (local >= SweepSeconds)
            return;

        // Ease-in, so the band starts slowly and speeds up as it crosses.
        float t = Animation.Easing.InCubic((float)(local / SweepSeconds));

        // Work in the area's DEVICE bounds, not the ground bounds it's defined in, so the
        // sweep's direction and size stay fixed on screen whatever the canvas transform is.
        if (!ScreenPattern.Of(canvas, region.Bounds, out var bounds, out var localMatrix))
            return;

        // The band travels from beyond the device bounds' top-left to beyond their
        // bottom-right, overshooting by the band vector so it enters and leaves fully outside.
        const float bandWidth = 370f;
        const float bandHeight = 100f;
        // The band size follows canvasScale, so at scale 2 the band vector is 740 × 200.
        float bandDx = bandWidth * canvasScale;
        float bandDy = bandHeight * canvasScale;

        var topLeft = new SKPoint(bounds.Left - bandDx, bounds.Top - bandDy);
        var bottomRight = new SKPoint(bounds.Right + bandDx, bounds.Bottom + bandDy);
        var p1 = new SKPoint(topLeft.X + (bottomRight.X - topLeft.X) * t, topLeft.Y + (bottomRight.Y - topLeft.Y) * t);
        // p2 lies one band vector past p1, so the gradient stops below fall along that vector.
        var p2 = new SKPoint(p1.X + bandDx, p1.Y + bandDy);

        // Two bright streaks with transparent gaps; both clamped ends are transparent, so
        // nothing shows outside the band.
        // SweepAlpha is the band's brightness at full tint — SweepAlpha/255 of the tint's own alpha.
        byte peak = (byte)(SweepAlpha * tint.Alpha / 255f);
        // With SweepAlpha 40 and a tint alpha of 255 the peak is 40; a tint alpha of 128 gives
        // about 20.
        SKColor e = tint.WithAlpha(peak), o = tint.WithAlpha(0);
        using var shader = SKShader.CreateLinearGradient(p1, p2,
            new[] { o, e, e, o, o, e, e, o },
            new float[] { 0.0f, 0.12f, 0.18f, 0.30f, 0.35f, 0.55f, 0.65f, 0.85f },
            SKShaderTileMode.Clamp, localMatrix);
        using var shine = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = shader };
        canvas.DrawPath(region, shine);
    }

    public IAreaAmbient Clone() => new ShineSweepAreaAmbient();
}

public static class AreaAmbientCatalog
{
    public static readonly IReadOnlyList<string> Keys = new[] { "sweep", "none" };

    /// <summary>
    /// Any key other than "none", unknown ones included, gives the sweep.
    /// </summary>
    public static IAreaAmbient Create(string key) => key switch
    {
        "none" => new NoAreaAmbient(),
        _ => new ShineSweepAreaAmbient(),
    };
}
