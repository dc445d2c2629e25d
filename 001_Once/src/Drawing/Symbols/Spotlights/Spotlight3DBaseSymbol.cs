using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Once.Drawing.Symbols.Spotlights;

/// <summary>
/// Shared base of the 3D spotlight family: the ground position and radius, the <c>color</c> channel, the
/// perspective, the intro fade on a fixed 30 fps time base, and the shared ring, curtain and ray drawing.
/// </summary>
public abstract class Spotlight3DBaseSymbol : TrackedDiscSymbol, IPerspectiveAware
{
    /// <summary>Timeline ticks per second. The base is fixed at 30 fps.</summary>
    protected const float FramesPerSecond = 30f;

    /// <summary>Frames per loop.</summary>
    protected const float LoopFrames = 120f;

    /// <summary>Blur sigma of the rays.</summary>
    protected const float RaySigma = 5f;

    /// <summary>Frames the curtain takes to land.</summary>
    internal const float CurtainLandFrame = 15f;

    private const float PreviewRadius = 0.19f;

    private const int PreviewSeed = 1701;

    public IPerspective Perspective { get; set; } = CameraPerspective.Default;

    protected Spotlight3DBaseSymbol()
    {
        Position = new SKPoint(0.5f, 0.6f);
        Radius = 0.05f;
    }

    /// <summary>
    /// Spotlights sit on the ground and their body climbs above it.
    /// </summary>
    protected override float BodyReach => 1.18f;

    private static readonly SKPoint PreviewGround = new(0.5f, 0.72f);

    /// <summary>
    /// Ground light color.
    /// </summary>
    private SKColor _color = SKColors.White;
    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    /// <summary>
    /// The spotlight animates continuously, so it always asks for a repaint.
    /// </summary>
    public override bool RequestsRepaint(double clock) => true;

    /// <summary>
    /// The ambient clock in timeline frames at <see cref="FramesPerSecond"/>, whatever the project's FPS.
    /// </summary>
    protected float AmbientFrame(RenderContext ctx)
        => (float)(AmbientAnimationTime(ctx) * FramesPerSecond);

    /// <summary>The spotlight fades in over its first second.</summary>
    public override double NaturalIntroSeconds => 1d;

    /// <summary>
    /// Frames since the layer entered, at the same fixed 30 fps base.
    /// </summary>
    protected float IntroFrame(RenderContext ctx)
        => (float)(NaturalIntroTime(ctx) * FramesPerSecond);

    /// <summary>The intro ease-in, reaching full strength at <see cref="CurtainLandFrame"/>.</summary>
    protected static float FadeInAlpha(float introFrame)
        => Easing.InCubic(Math.Clamp(introFrame / CurtainLandFrame, 0f, 1f));

    /// <summary>
    /// The curtain falls from above the frame onto the ground: its bottom edge comes down over the first
    /// <see cref="CurtainLandFrame"/> frames, then its top edge follows over the next ones. Once the top edge has
    /// landed nothing is drawn. <paramref name="fallingRayPaint"/>, when given, draws the rays along the curtain.
    /// </summary>
    protected void DrawFallingCurtain(RenderContext ctx, float radiusPx, SKColor curtainColor, SKPaint? fallingRayPaint, float introFrame)
    {
        // Eases the bottom edge in over frames 0 to 15; at frame 7.5 it stands at 0.125 of its
        // fall.
        float fallIn = Easing.InCubic(Math.Clamp(introFrame / CurtainLandFrame, 0f, 1f));
        // The top edge waits for the bottom edge to land, then eases out over frames 15 to 30, so
        // the curtain is gone from frame 30 on.
        float topFall = Easing.OutCubic(Math.Clamp((introFrame - CurtainLandFrame) / CurtainLandFrame, 0f, 1f));
        if (topFall >= 1f) return;

        // Both edges start this far above the ground, a full radius pair beyond the frame edge, so
        // neither edge is seen before it starts to fall.
        float top = OffscreenAbovePx(ctx, radiusPx * 2f);
        var bottomEdge = GroundPointUp(ctx, top * (1f - fallIn));
        var topEdge    = GroundPointUp(ctx, top * (1f - topFall));

        using var curtain = new SKPath();
        curtain.MoveTo(bottomEdge.X - radiusPx, bottomEdge.Y);
        curtain.LineTo(bottomEdge.X + radiusPx, bottomEdge.Y);
        curtain.LineTo(topEdge.X   + radiusPx, topEdge.Y);
        curtain.LineTo(topEdge.X   - radiusPx, topEdge.Y);
        curtain.Close();

        using var curtainGlowEdge = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 25f);
        using var curtainPaint = new SKPaint
        {
            Style = SKPaintStyle.StrokeAndFill,
            Color = curtainColor.WithAlpha((byte)(75 / 255f * curtainColor.Alpha)),
            StrokeWidth = radiusPx / 20,
            MaskFilter = curtainGlowEdge
        };
        var curtainBounds = curtain.Bounds;
        // The layer is padded by the stroke half width plus 75 px so the blur with sigma 25 is not
        // cut at the path bounds.
        curtainBounds.Inflate(radiusPx / 20 + 75f, radiusPx / 20 + 75f);
        SoftBlur.Draw(ctx.Canvas, curtainBounds, 25f, c => c.DrawPath(curtain, curtainPaint));

        if (fallingRayPaint is not null)
        {
            SoftBlur.Draw(ctx.Canvas, CageReach(bottomEdge, topEdge, radiusPx), RaySigma, c =>
                DrawRays(c, bottomEdge, topEdge, radiusPx, fallingRayPaint));
        }
    }

    /// <summary>Ground center, animated in 2D: the animated anchor mapped onto the ground.</summary>
    protected SKPoint GroundCenter(RenderContext ctx)
        => ToGroundPoint(ctx, AnimatedAnchor(ctx));

    /// <summary>The top of the cage, three radii (in canvas heights) above the ground center.</summary>
    protected SKPoint CageTop(RenderContext ctx, float radiusNow)
        => GroundPointUp(ctx, 3f * radiusNow * ctx.CanvasSize.Height);

    /// <summary>
    /// Device pixels per canvas unit straight up, and the device direction of "up". A degenerate matrix
    /// falls back to one pixel per unit pointing up.
    /// </summary>
    private static (float Length, SKPoint Direction) GroundUp(RenderContext ctx)
    {
        // With no canvas the identity matrix is used, so one device pixel equals one canvas unit.
        var m = ctx.Canvas?.TotalMatrix ?? SKMatrix.Identity;
        var origin = m.MapPoint(SKPoint.Empty);
        var up = m.MapPoint(new SKPoint(0f, -1f));
        float dx = up.X - origin.X;
        float dy = up.Y - origin.Y;
        float length = MathF.Sqrt(dx * dx + dy * dy);
        // A collapsed matrix would divide by zero below and in GroundPointUp.
        if (length < 1e-6f)
            return (1f, new SKPoint(0f, -1f));
        return (length, new SKPoint(dx / length, dy / length));
    }

    /// <summary>
    /// The point a vertical climb of <paramref name="devicePx"/> device pixels reaches, straight up from
    /// <see cref="GroundCenter"/>.
    /// </summary>
    public SKPoint GroundPointUp(RenderContext ctx, float devicePx)
    {
        var ground = GroundCenter(ctx);
        // Device pixels are turned into canvas units along the ground centre's vertical; at 2 px
        // per unit, 100 device px climbs 50 units.
        return new SKPoint(ground.X, ground.Y - devicePx / GroundUp(ctx).Length);
    }

    /// <summary>
    /// The pixels a falling streak must travel from the ground center before its endpoint is outside the
    /// frame, measured from the live matrix, plus <paramref name="marginPx"/>. Never below the margin.
    /// </summary>
    public float OffscreenAbovePx(RenderContext ctx, float marginPx)
    {
        var dir = GroundUp(ctx).Direction;
        var m = ctx.Canvas?.TotalMatrix ?? SKMatrix.Identity;
        var center = m.MapPoint(GroundCenter(ctx));
        // Distance along "up" until the mapped centre reaches device y = 0; if "up" never moves
        // toward the top, the canvas height is used instead.
        float toCross = dir.Y < 0f ? -center.Y / dir.Y : ctx.CanvasSize.Height;
        // A negative distance means the centre is already above the frame, so only the margin is
        // left.
        return Math.Max(0f, toCross) + marginPx;
    }

    /// <summary>
    /// Rings rising from the ground up to <paramref name="maxRisePx"/>: a new ring every 250 px, climbing at
    /// 150 px per second and blurring more as it rises.
    /// </summary>
    protected void DrawRisingRings(RenderContext ctx, float radiusPx, float maxRisePx, float alphaScale, SKColor color)
    {
        if (maxRisePx <= 0f) return;

        // Rings start 250 px apart and drift up at 150 px per second; after 2 s the lowest ring
        // sits at 300 % 250 = 50 px.
        for (float rise = (float)(AmbientAnimationTime(ctx) * 150d % 250d); rise <= maxRisePx; rise += 250f)
            DrawShadowRing(ctx, radiusPx, rise, Math.Min(100f, rise / 2f), alphaScale, color);
    }

    /// <summary>One rising ring set: thin / thick / thin outlines and a faint fill, drawn as a blurred glow.</summary>
    private void DrawShadowRing(RenderContext ctx, float radiusPx, float risePx, float blurSigma, float alphaScale, SKColor color)
    {
        var ringCenter = GroundPointUp(ctx, risePx);
        var alpha = (byte)(color.Alpha * alphaScale);

        using var glow = SKImageFilter.CreateDropShadowOnly(0f, 0f, 0f, blurSigma, color.WithAlpha(alpha));
        using var mainRing = new SKPaint
        {
            IsAntialias = true,
            Color = color.WithAlpha(alpha),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = radiusPx / 6f,
            StrokeMiter = 5f,
            ImageFilter = glow,
        };
        using var thinRing = new SKPaint
        {
            IsAntialias = true,
            Color = color.WithAlpha(alpha),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = radiusPx / 22f,
            ImageFilter = glow,
        };
        using var discFill = new SKPaint
        {
            IsAntialias = true,
            Color = color.WithAlpha((byte)(40 / 255f * color.Alpha * alphaScale)),
            Style = SKPaintStyle.Fill,
            ImageFilter = glow,
        };

        var bounds = new SKRect(
            ringCenter.X - radiusPx * 1.15f,
            ringCenter.Y - radiusPx * 1.15f,
            ringCenter.X + radiusPx * 1.15f,
            ringCenter.Y + radiusPx * 1.15f);
        // Vertical padding covers three blur sigmas, the usual reach of a Gaussian glow.
        bounds.Inflate(radiusPx / 12f, radiusPx / 12f + 3f * blurSigma);
        // The layer blur is capped at a sixth of the radius so small rings keep their shape.
        SoftBlur.Draw(ctx.Canvas, bounds, Math.Min(blurSigma, radiusPx / 6f), c =>
        {
            c.DrawCircle(ringCenter, radiusPx * 0.85f, thinRing);
            c.DrawCircle(ringCenter, radiusPx, mainRing);
            c.DrawCircle(ringCenter, radiusPx * 1.15f, thinRing);
            // The fill is drawn last, inside the inner thin ring, at a sixteenth of the ring
            // alpha.
            c.DrawCircle(ringCenter, radiusPx * 0.85f, discFill);
        });
    }

    /// <summary>Ground rings in three widths: thin / thick / thin outlines, and a soft inner disc.</summary>
    protected void DrawGroundRings(RenderContext ctx, SKPoint groundCenter, float radiusPx, float alphaScale, SKColor color)
    {
        var alpha = (byte)(color.Alpha * alphaScale);

        using var disc = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 4);
        using var strokePaint = new SKPaint
        {
            IsAntialias = true,
            Color = color.WithAlpha(alpha),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = radiusPx / 6f,
            StrokeMiter = 5f,
        };
        using var traceStroke = new SKPaint
        {
            IsAntialias = true,
            Color = color.WithAlpha(alpha),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = radiusPx / 22f,
        };
        using var discFill = new SKPaint
        {
            IsAntialias = true,
            Color = color.WithAlpha((byte)(40 / 255f * color.Alpha * alphaScale)),
            Style = SKPaintStyle.Fill,
            MaskFilter = disc,
        };

        // Thin ring inside, thick ring at the radius, thin ring outside: the same 0.85 / 1 / 1.15
        // layout as the rising rings.
        ctx.Canvas.DrawCircle(groundCenter, radiusPx * 0.85f, traceStroke);
        ctx.Canvas.DrawCircle(groundCenter, radiusPx, strokePaint);
        ctx.Canvas.DrawCircle(groundCenter, radiusPx * 1.15f, traceStroke);

        var discBounds = new SKRect(
            groundCenter.X - radiusPx * 0.85f,
            groundCenter.Y - radiusPx * 0.85f,
            groundCenter.X + radiusPx * 0.85f,
            groundCenter.Y + radiusPx * 0.85f);
        // A 12 px pad covers three times the blur sigma of 4.
        discBounds.Inflate(12f, 12f);
        SoftBlur.Draw(ctx.Canvas, discBounds, 4f, c => c.DrawCircle(groundCenter, radiusPx * 0.85f, discFill));
    }

    /// <summary>
    /// Draws a still copy of the spotlight placed on the preview ground, with a fixed radius and, for shimmering
    /// spotlights, a fixed seed.
    /// </summary>
    public sealed override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // Draws on a still copy so the preview's position, radius and seed never change the live
        // symbol.
        if (Preview.StillCopy(this) is not Spotlight3DBaseSymbol poster)
            return;

        poster.Position = PreviewGround;
        poster.Radius = PreviewRadius;

        if (poster is ShimmerSpotlightBaseSymbol shimmering)
            shimmering.Seed = PreviewSeed;

        Preview.DrawSelf(canvas, size, poster);
    }

    /// <summary>The preview draws around the lit ground dot.</summary>
    public sealed override SKPoint PreviewAnchor => PreviewGround;

    protected static SKRect CageReach(SKPoint bottomCenter, SKPoint topCenter, float radiusPx)
    {
        // The column's bounding box, plus the rays' outward reach (they run 1.15 radii out) and a fixed pad.
        var r = new SKRect(
            Math.Min(bottomCenter.X, topCenter.X),
            Math.Min(bottomCenter.Y, topCenter.Y),
            Math.Max(bottomCenter.X, topCenter.X),
            Math.Max(bottomCenter.Y, topCenter.Y));
        // The pad reuses CurtainLandFrame, that is 15 px, as a fixed margin beyond the ray offset
        // and stroke half width.
        float w = radiusPx * 1.15f + radiusPx / 40 + CurtainLandFrame;
        r.Inflate(w, w);
        return r;
    }

    protected static void DrawRays(SKCanvas canvas, SKPoint bottomCenter, SKPoint topCenter, float radiusPx, SKPaint rayPaint)
    {
        foreach (var deg in new[] { -180f, -127f, -100f, -75f, -50f, 0f })
        {
            // Converts degrees to radians; every angle lies in -180 to 0, so with y down each ray
            // sits on the upper half of the ring.
            double rad = 0.017453292519943295 * deg;
            float dx = (float)(radiusPx * 1.15 * Math.Cos(rad));
            float dy = (float)(radiusPx * 1.15 * Math.Sin(rad));
            canvas.DrawLine(bottomCenter.X + dx, bottomCenter.Y + dy, topCenter.X + dx, topCenter.Y + dy, rayPaint);
        }
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach (var p in CameraPerspective.EditProperties(this))
            yield return p;

        // The "color" key must match the channel name read through EffectiveColor in DrawMain.
        yield return new ColorEditProperty("color", "Color", () => Color, c => Color = c)
        { LabelKey = "Toolbar_Label_Color", Group = EditGroup.Appearance };

        yield return new EditProperty<float>(
            EditPropertyKind.Number, "radius", "Radius", () => Radius, v => Radius = v)
        { LabelKey = "DrawSidebar_Radius", Group = EditGroup.Appearance };
    }

    /// <summary>Copies the shared 3D-spotlight state (color + perspective) onto a freshly cloned subclass.</summary>
    protected void CopySpotlight3DStateTo(Spotlight3DBaseSymbol target)
    {
        CopyDiscStateTo(target); // Position + Radius
        // Writes the field directly, so no change notification goes out while the clone is set up.
        target._color = _color;
        target.Perspective = Perspective;
    }
}
