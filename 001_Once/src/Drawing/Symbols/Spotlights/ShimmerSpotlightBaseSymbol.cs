using System;
using System.Collections.Generic;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// Semi-transparent animated shimmer cone effect shared by the two
/// "spotlight" designs: a ground pool of light, a softly blurred beam
/// with a base gradient, and an animated shimmer gradient drawn over it.
/// </summary>
/// <remarks>
/// Two symbols derive from this class:
/// <see cref="SpotlightBeamSymbol"/> and <see cref="SpotlightHaloSymbol"/>.
/// Each supplies its own beam shape and gradients.
/// </remarks>
public abstract class ShimmerSpotlightBaseSymbol : Spotlight3DBaseSymbol, IRandomSeeded
{
    private SKColor _fillColor = new(255, 255, 255, 255);   // the shimmer color ("Fill" property)

    /// <summary>
    /// Seed for the procedurally generated shimmer palettes. Defaults to a
    /// value drawn from <see cref="System.Random.Shared"/> at construction,
    /// so newly placed instances get distinct looks.
    /// </summary>
    public int Seed { get; set; } = Random.Shared.Next(99999999);

    public SKColor FillColor
    {
        get => _fillColor;
        set => SetField(ref _fillColor, value);
    }

    // Procedurally generated shimmer palettes, derived from FillColor (see
    // EnsureShimmerTables). The three shade tables crossfade over the same
    // gradient stops to produce the animated color shift; recomputed only
    // when Seed or FillColor actually changes.
    private float[] _gradientStops = Array.Empty<float>();
    private SKColor[] _shadesA = Array.Empty<SKColor>();
    private SKColor[] _shadesB = Array.Empty<SKColor>();
    private SKColor[] _shadesC = Array.Empty<SKColor>();
    private (int Seed, SKColor FillColor)? _shimmerKey;

    /// <summary>
    /// The base gradient drawn under the shimmer of the beam.
    /// Supplied by each concrete subclass.
    /// </summary>
    protected abstract SKShader CreateBaseBeamBubble(
        SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx,
        SKColor beamColor);

    /// <summary>
    /// The gradient composed with the shimmer gradient to shape where the
    /// shimmer shows. Supplied by each concrete subclass, which knows its
    /// own beam geometry.
    /// </summary>
    protected abstract SKShader CreateShimmerMask(
        SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx);

    /// <summary>
    /// The beam's own shape, appended to <paramref name="path"/>.
    /// Supplied by each concrete subclass.
    /// </summary>
    protected abstract void AddBeam(SKPath path, RenderContext ctx,
        SKPoint groundCenter, SKPoint bubbleTopCenter, float radiusPx);

    /// <summary>
    /// Regenerates the procedural shade tables only when
    /// <see cref="Seed"/> or <see cref="FillColor"/> actually changed
    /// since the last call.
    /// </summary>
    private void EnsureShimmerTables(SKColor fillColor)
    {
        // The cache key holds the fill color actually passed in, so an animated or overridden fill
        // also triggers a rebuild; equal Seed and color leave the existing tables untouched.
        if (_shimmerKey is { } key && key.Seed == Seed && key.FillColor == fillColor) return;
        _shimmerKey = (Seed, fillColor);

        // One Random from Seed makes the stop spacing repeatable: the same Seed always yields the
        // same number and placement of stops.
        var rnd = new Random(Seed);
        var stops = new List<float>();
        // Each step adds 0.02 to 0.09, so there are roughly 12 to 50 stops; the loop ends once pos
        // reaches 1.
        for (float pos = 0; pos < 1f; pos += (float)(0.02 + rnd.NextDouble() * 0.07))
            stops.Add(pos);
        // The final stop is forced to exactly 1 so the gradient spans the full range, even when
        // the last random step stops short of it.
        stops.Add(1f);
        _gradientStops = stops.ToArray();
        _shadesA = new SKColor[_gradientStops.Length];
        _shadesB = new SKColor[_gradientStops.Length];
        _shadesC = new SKColor[_gradientStops.Length];

        for (int i = 0; i < _gradientStops.Length; i++)
        {
            // The offsets 1000 and 2000 give each table its own seeds, so the three tables differ
            // at every stop and stay repeatable for a given Seed.
            _shadesA[i] = RandomColorShade(fillColor, Seed + i);
            _shadesB[i] = RandomColorShade(fillColor, Seed + i + 1000);
            _shadesC[i] = RandomColorShade(fillColor, Seed + i + 2000);
        }
    }

    /// <summary>
    /// A shade of <paramref name="baseColor"/>: hue shifted by up to ±15°,
    /// somewhat less saturated, lightness within ±8 points, alpha scaled
    /// down to 10–100%.
    /// </summary>
    private static SKColor RandomColorShade(SKColor baseColor, int seed)
    {
        var rnd = new Random(seed);
        baseColor.ToHsl(out float hue, out float saturation, out float lightness);
        // Clamped instead of wrapped, so hues close to 0 or 360 shift in one direction only.
        hue = Math.Clamp(hue + (float)rnd.NextDouble() * 30f - 15f, 0f, 360f);
        saturation *= (float)rnd.NextDouble() * 0.4f + 0.6f;
        // ToHsl reports lightness as 0 to 100, so the ±0.08 offset is scaled by 100 to give ±8
        // points.
        lightness = Math.Clamp(lightness + ((float)rnd.NextDouble() * 0.16f - 0.08f) * 100f, 0f, 100f);
        // Example: base alpha 200 with a factor of 0.5 gives 100; the factor is 0.1 to 1, so alpha
        // is never above the base alpha.
        byte alpha = (byte)(baseColor.Alpha * (rnd.NextDouble() * 0.9 + 0.1));
        return SKColor.FromHsl(hue, saturation, lightness, 255).WithAlpha(alpha);
    }

    /// <summary>
    /// Mixes each channel linearly; ratio 0 returns colorA and 1 returns colorB. Example: red 200
    /// and 100 at 0.25 gives 175.
    /// </summary>
    private static SKColor MixColor(SKColor colorA, SKColor colorB, float ratio) => new(
        (byte)(colorA.Red * (1 - ratio) + colorB.Red * ratio),
        (byte)(colorA.Green * (1 - ratio) + colorB.Green * ratio),
        (byte)(colorA.Blue * (1 - ratio) + colorB.Blue * ratio),
        (byte)(colorA.Alpha * (1 - ratio) + colorB.Alpha * ratio));

    public override void DrawMain(RenderContext ctx)
    {
        var blackColor = EffectiveColor("color", ctx, Color);
        var fillColor = EffectiveColor("fill", ctx, FillColor);
        float coneRadiusFraction = ResolveDrawnRadius(ctx);

        float ambientFrame = AmbientFrame(ctx);
        float introFrame = IntroFrame(ctx);
        // The shimmer color cycle repeats every 120 ambient frames: three 40-frame crossfades A→B,
        // B→C, C→A.
        float f = ambientFrame % 120;
        // Pool and beam fade in 15 frames after the intro starts, the same delay the intro mist
        // uses.
        float fadeInAlpha = FadeInAlpha(introFrame - 15);

        var radiusPx = coneRadiusFraction * ctx.CanvasSize.Width;
        var groundCenter = GroundCenter(ctx);
        // The bubble center sits ten radii above the ground; the conical gradients run between
        // these two circles.
        var bubbleTopCenter = new SKPoint(groundCenter.X, groundCenter.Y - radiusPx * 10);

        // The curtain, like the beam, is skipped when the fill is almost fully transparent; the
        // pool follows only Color.
        if (fillColor.Alpha > 1)
            DrawFallingCurtain(ctx, radiusPx, fillColor, null, introFrame);

        if (blackColor.Alpha > 1)
        {
            float poolRadius = radiusPx * 2f;
            // The factors match alphas 150, 90 and 60 out of 255. Example: full alpha with
            // fadeInAlpha 1 gives 150, 90, 60, then 0 at the rim.
            var poolColor1 = blackColor.WithAlpha((byte)(.5882353f * blackColor.Alpha * fadeInAlpha));
            var poolColor2 = blackColor.WithAlpha((byte)(.3529412f * blackColor.Alpha * fadeInAlpha));
            var poolColor3 = blackColor.WithAlpha((byte)(.23529412f * blackColor.Alpha * fadeInAlpha));
            var poolColors = new[] { poolColor1, poolColor2, poolColor3, blackColor.WithAlpha(0) };
            var poolRadii = new[] { 0.1f, 0.55f, 0.65f, 1 };
            using (var poolShader = SKShader.CreateRadialGradient(
                groundCenter, poolRadius, poolColors, poolRadii, SKShaderTileMode.Clamp))
            using (var poolFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10))
            using (var poolPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Shader = poolShader,
                MaskFilter = poolFilter,
            })
            {
                var poolRect = new SKRect(
                    groundCenter.X - poolRadius, groundCenter.Y - poolRadius,
                    groundCenter.X + poolRadius, groundCenter.Y + poolRadius);
                // Leaves room for the blur of 10 so the soft edge is not cut off at the circle's
                // bounds.
                poolRect.Inflate(30, 30);

                SoftBlur.Draw(ctx.Canvas, poolRect, 10,
                    c => c.DrawCircle(groundCenter, poolRadius, poolPaint));
            }
        }

        // With no visible fill there is no beam, shimmer or mist; the pool above has already been
        // drawn.
        if (fillColor.Alpha <= 1) return;

        using var beamPath = new SKPath();
        AddBeam(beamPath, ctx, groundCenter, bubbleTopCenter, radiusPx);
        using var circleClip = new SKPath();
        circleClip.AddCircle(groundCenter.X, groundCenter.Y, radiusPx);
        // Union with the ground circle gives the beam a round foot, whatever shape the subclass
        // adds.
        beamPath.Op(circleClip, SKPathOp.Union, beamPath);

        var beamBounds = beamPath.Bounds;
        // The margin covers half the stroke width (radius/40) plus the blur spread; a narrower
        // rectangle would clip the blurred edge.
        beamBounds.Inflate((radiusPx / 40f) + 15, (radiusPx / 40f) + 15);

        using var beamFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5);
        using var beamPaint = new SKPaint
        {
            Style = SKPaintStyle.StrokeAndFill,
            Color = fillColor.WithAlpha((byte)(50 / 255f * fillColor.Alpha * fadeInAlpha)),
            StrokeWidth = radiusPx / 20f,
            MaskFilter = beamFilter,
        };
        // The base pass uses the 50/255 alpha color; its shader shapes that color along the cone.
        using (var baseShader = CreateBaseBeamBubble(groundCenter, bubbleTopCenter, radiusPx, beamPaint.Color))
        {
            beamPaint.Shader = baseShader;
            SoftBlur.Draw(ctx.Canvas, beamBounds, 5, c => c.DrawPath(beamPath, beamPaint));
        }

        // Must run before the shade tables are read below; on the first draw they are still empty
        // arrays.
        EnsureShimmerTables(fillColor);

        // Crossfade between two shade tables over every 40 frames.
        float t;
        SKColor[] shadesA, shadesB;
        // Each branch maps its 40 frames to t from 0 to 1, and the third blends back into A, so
        // the cycle loops without a jump.
        if (f < 40) { t = f / 40; shadesA = _shadesA; shadesB = _shadesB; }
        else if (f < 80) { t = (f - 40) / (80f - 40); shadesA = _shadesB; shadesB = _shadesC; }
        else { t = (f - 80) / (120 - 80); shadesA = _shadesC; shadesB = _shadesA; }
        var animatedShades = new SKColor[_gradientStops.Length];
        for (int i = 0; i < animatedShades.Length; i++)
            animatedShades[i] = MixColor(shadesA[i], shadesB[i], t);

        // The gradient drifts sideways by radius/300 per frame; Mirror tiling keeps colors
        // continuous past both ends.
        float gradientShift = radiusPx / 300f * ambientFrame;
        using var animatedShimmerGradient = SKShader.CreateLinearGradient(
            new SKPoint(groundCenter.X - radiusPx * 2 + gradientShift, 0),
            new SKPoint(groundCenter.X + radiusPx * 2 + gradientShift, 0),
            animatedShades, _gradientStops, SKShaderTileMode.Mirror);
        using var shimmerMask = CreateShimmerMask(groundCenter, bubbleTopCenter, radiusPx);
        beamPaint.Color = fillColor.WithAlpha((byte)(140 / 255f * fillColor.Alpha * fadeInAlpha));
        // DstOut keeps the shimmer only where the mask is transparent, so each design's mask
        // decides which end shows the shimmer.
        using var maskedShimmerShader = SKShader.CreateCompose(animatedShimmerGradient, shimmerMask, SKBlendMode.DstOut);
        beamPaint.Shader = maskedShimmerShader;
        SoftBlur.Draw(ctx.Canvas, beamBounds, 5, c => c.DrawPath(beamPath, beamPaint));

        SpotlightIntroMist.Draw(ctx, groundCenter, radiusPx, fillColor, introFrame);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach (var p in base.OwnEditProperties()) yield return p;
        yield return new ColorEditProperty("fill", "Beam",
            () => FillColor, c => FillColor = c)
        {
            LabelKey = "DrawSidebar_Beam",
            Group = EditGroup.Appearance,
        };
    }

    protected void CopyShimmerStateTo(ShimmerSpotlightBaseSymbol target)
    {
        CopySpotlight3DStateTo(target);
        target.FillColor = FillColor;
        target.Seed = Seed;
    }

    /// <summary>
    /// Converts between the two designs
    /// (<see cref="SpotlightBeamSymbol"/> ↔
    /// <see cref="SpotlightHaloSymbol"/>), keeping the shared state.
    /// </summary>
    public ShimmerSpotlightBaseSymbol ConvertToSiblingDesign()
    {
        // Any subclass other than the beam design turns into a beam.
        ShimmerSpotlightBaseSymbol target = this is SpotlightBeamSymbol
            ? new SpotlightHaloSymbol()
            : new SpotlightBeamSymbol();
        CopyShimmerStateTo(target);
        return target;
    }
}
