using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;
using System.Collections.Generic;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// The plain 3D spotlight: the falling curtain from the shared base, rising rings, a beam body from the ground
/// to the top of the frame with the ground disc cut out, rays along the beam, the ground rings and the intro
/// mist. Two extra colors: Rays and Fill (curtain and beam body).
/// </summary>
[DrawingSymbolType("Spotlight3D")]
public sealed class Spotlight3DSymbol : Spotlight3DBaseSymbol
{
    /// <summary>Ray color.</summary>
    private SKColor _raysColor = SKColors.Red;
    public SKColor RaysColor
    {
        get => _raysColor;
        set => SetField(ref _raysColor, value);
    }

    /// <summary>Curtain and beam body color.</summary>
    private SKColor _fillColor = SKColors.White;
    public SKColor FillColor
    {
        get => _fillColor;
        set => SetField(ref _fillColor, value);
    }

    public override void DrawMain(RenderContext ctx)
    {
        var poolColor = EffectiveColor("fill", ctx, FillColor);
        var beamColor = EffectiveColor("rays", ctx, RaysColor);
        var lightColor = EffectiveColor("color", ctx, Color);
        float baseRadius = ResolveDrawnRadius(ctx);
        float introFrame = IntroFrame(ctx);
        // The light fades in only after the curtain's bottom edge has landed, over frames 15 to
        // 30.
        float lightOpacity = FadeInAlpha(introFrame - CurtainLandFrame);
        float radiusPx = baseRadius * ctx.CanvasSize.Width;
        var groundCenter = GroundCenter(ctx);
        float top = OffscreenAbovePx(ctx, radiusPx * 2f);
        var beamTop = GroundPointUp(ctx, top);

        // Each mode paints only what it owns; the rays are drawn only when Rays is visible.
        using var gateAndFilter = beamColor.Alpha > 1 ? SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5) : null;
        // The paint is built without the intro fade for the curtain, and its colour is set again
        // with the fade before the beam rays.
        SKPaint? fallingRays = beamColor.Alpha > 1
            ? new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = beamColor.WithAlpha((byte)(75 / 255f * beamColor.Alpha)),
                StrokeWidth = radiusPx / 20,
                MaskFilter = gateAndFilter,
            }
            : null;
        // The curtain runs if either the fill or the rays are visible; a hidden fill still lends
        // its colour to the faint curtain.
        if (poolColor.Alpha > 1 || fallingRays is not null)
            DrawFallingCurtain(ctx, radiusPx, poolColor, fallingRays, introFrame);
        if (lightColor.Alpha > 1)
            DrawRisingRings(ctx, radiusPx, top, lightOpacity, lightColor);

        if (poolColor.Alpha > 1)
        {
            // Beam body: a quad from the ground to the top of the frame, with the lit ground disc clipped out.
            using var beamShape = new SKPath();
            beamShape.MoveTo(groundCenter.X - radiusPx, groundCenter.Y);
            beamShape.LineTo(groundCenter.X + radiusPx, groundCenter.Y);
            beamShape.LineTo(beamTop.X + radiusPx, beamTop.Y);
            beamShape.LineTo(beamTop.X - radiusPx, beamTop.Y);
            beamShape.Close();
            using var beamClipPath = new SKPath();
            beamClipPath.AddCircle(groundCenter.X, groundCenter.Y, radiusPx, SKPathDirection.Clockwise);
            using var poolGlow = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 5);
            using var poolPaint = new SKPaint
            {
                Style = SKPaintStyle.StrokeAndFill,
                Color = poolColor.WithAlpha((byte)(75 / 255f * poolColor.Alpha * lightOpacity)),
                StrokeWidth = radiusPx / 20,
                MaskFilter = poolGlow,
            };
            var poolBounds = beamShape.Bounds;
            poolBounds.Inflate(radiusPx / 40 + 15f, radiusPx / 40 + 15f);
            int saved = ctx.Canvas.Save();
            // The clip is a Difference, so the beam fill never covers the lit ground disc.
            ctx.Canvas.ClipPath(beamClipPath, SKClipOperation.Difference, false);
            SoftBlur.Draw(ctx.Canvas, poolBounds, 5f, c => c.DrawPath(beamShape, poolPaint));
            // Restores the clip before the rays and the ground rings are drawn.
            ctx.Canvas.RestoreToCount(saved);
        }

        // Rays along the beam, only when Rays is on.
        if (fallingRays is not null)
        {
            fallingRays.Color = beamColor.WithAlpha((byte)(75 / 255f * beamColor.Alpha * lightOpacity));
            SoftBlur.Draw(ctx.Canvas, CageReach(groundCenter, beamTop, radiusPx), 5f, c => DrawRays(c, groundCenter, beamTop, radiusPx, fallingRays));
            // Disposed by hand, because the paint is built conditionally rather than under a
            // using.
            fallingRays.Dispose();
        }

        if (lightColor.Alpha > 1)
            DrawGroundRings(ctx, groundCenter, radiusPx, lightOpacity, lightColor);

        // Drawn for every colour state and given the raw intro frame.
        SpotlightIntroMist.Draw(ctx, groundCenter, radiusPx, poolColor, introFrame);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach (var p in base.OwnEditProperties())
            yield return p;

        yield return new ColorEditProperty("fill", "Beam", () => FillColor, c => FillColor = c)
        { LabelKey = "DrawSidebar_Beam", Group = EditGroup.Appearance };

        yield return new ColorEditProperty("rays", "Rays", () => RaysColor, c => RaysColor = c)
        { LabelKey = "Toolbar_Label_RaysColor", Group = EditGroup.Appearance };
    }

    public override DrawingSymbol Clone()
    {
        // The two colours go through their setters; the shared state is copied next.
        var clone = new Spotlight3DSymbol
        {
            RaysColor = RaysColor,
            FillColor = FillColor,
        };
        CopySpotlight3DStateTo(clone);
        return clone;
    }
}
