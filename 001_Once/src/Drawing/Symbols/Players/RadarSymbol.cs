/*
 * Draws an animated radar disc, a solid face inside a darkened inner ring and a rotating dashed
 * outer ring, with a wedge-shaped sweep spinning over the face. DrawMain resolves the live values:
 * colours (through the "fill", "radar" and "rim" keys), intro fade, drawn radius and ground
 * position. It then hands them to DrawRadar, which DrawPreview also calls with a fixed time, full
 * fade and no 3D. DrawRadar builds the ring and inner-ring paths, optionally stamps a shadow wall
 * and lifts the layers, then finishes with DrawTopFace. The same three colours, the perspective
 * and the radius are exposed for editing and carried over by Clone.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;

namespace Once.Drawing.Symbols.Players;

/// <summary>
/// The Radar agility device — a solid disc inside a dashed ring, with a
/// radar sweep spinning over it, a short intro fade and an
/// animated 3D side wall under the ground disc.
/// </summary>
[DrawingSymbolType("RadarAndDashedCircle")]
public sealed class RadarSymbol : TrackedDiscSymbol, IPerspectiveAware
{
    private SKColor _fillColor = new SKColor(255, 0, 0, 255);
    private SKColor _rimColor = new SKColor(192, 0, 0, 255);
    private SKColor _radarColor = SKColors.White;

    /// <inheritdoc />
    public IPerspective Perspective { get; set; } = CameraPerspective.Default;

    /// <summary>
    /// The dashed ring is stroked on the full radius with a width of radius / 5, so its outer edge
    /// reaches 1 + 0.1 = 1.1 radii.
    /// </summary>
    protected override float BodyReach => 1.1f; // outer dash ring

    protected override float StackPx(float canvasHeight) =>
        StackStepsPx(StackLayers(canvasHeight, 5) - 1);

    public RadarSymbol()
    {
        // Radius is a fraction of canvas width: on a 1920-px-wide canvas this gives 0.045 × 1920 =
        // 86.4 px.
        Radius = 0.045f;
    }

    public SKColor FillColor
    {
        get => _fillColor;
        set => SetField(ref _fillColor, value, "FillColor");
    }

    public SKColor RimColor
    {
        get => _rimColor;
        set => SetField(ref _rimColor, value, "RimColor");
    }

    public SKColor RadarColor
    {
        get => _radarColor;
        set => SetField(ref _radarColor, value, "RadarColor");
    }

    /// <summary>
    /// Both the ring rotation and the sweep depend on the animation time, so every frame differs.
    /// </summary>
    public override bool RequestsRepaint(double clock) => true;

    /// <inheritdoc />
    public override double NaturalIntroSeconds => 0.5;

    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        // Animation time for the ring rotation and the radar sweep.
        double ambient = AmbientAnimationTime(ctx);
        // Scales fixed pixel measures to the 828-px reference height; a 1656-px-tall canvas gives
        // 2, which doubles the wall offset and the number of lift steps.
        float userScale = ctx.CanvasSize.Height / 828.0f;
        // The intro progress multiplies every alpha in DrawRadar, so the symbol fades in over
        // NaturalIntroSeconds.
        float fade = (float)IntroProgress(ctx);
        var fillColor = EffectiveColor("fill", ctx, _fillColor);
        var radarColor = EffectiveColor("radar", ctx, _radarColor);
        var rimColor = EffectiveColor("rim", ctx, _rimColor);
        float radius = ResolveDrawnRadius(ctx);
        var pos = ToGroundPoint(ctx, AnimatedAnchor(ctx));
        float radiusPx = radius * ctx.CanvasSize.Width;
        // A zero or negative radius would give empty paths and a degenerate dash interval, so
        // nothing is drawn.
        if (radiusPx <= 0) return;
        DrawRadar(ctx.Canvas, pos, radiusPx, ambient, fade, is3D: true,
                  userScale, fillColor, radarColor, rimColor);
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // One static frame of the full effect, sized to the fit box.
        DrawRadar(canvas, new SKPoint(size.Width / 2, size.Height / 2),
                  MathF.Min(size.Width, size.Height) * 0.4f,
                  ambientSeconds: 10.0 / 3.0, fade: 1f, is3D: false,
                  canvasScale: 1f, FillColor, RadarColor, RimColor);
    }

    /// <summary>
    /// Draws the dashed outer ring (rotating with the animation time), the
    /// darkened inner ring, optionally a 3D side wall with the stacked lid,
    /// and finally the top face with the radar sweep.
    /// </summary>
    private void DrawRadar(SKCanvas canvas, SKPoint pos, float radiusPx,
                           double ambientSeconds, float fade, bool is3D,
                           float canvasScale,
                           SKColor fillColor, SKColor radarColor, SKColor rimColor)
    {
        // The ring is split into 14 equal dash and gap lengths, i.e. 7 dashes: at radius 50 px the
        // circumference is about 314 px and each dash about 22.4 px.
        float circle = 2f * MathF.PI * radiusPx;
        float dash = circle / 14f;
        float ringWidth = radiusPx / 5f;
        // Alphas are truncated to bytes: an alpha of 255 at fade 0.5 becomes 127.
        byte rimAlpha = (byte)(rimColor.Alpha * fade);
        byte fillAlpha = (byte)(fillColor.Alpha * fade);
        byte radarAlpha = (byte)(radarColor.Alpha * fade);
        // The inner ring colour: the fill colour with halved RGB.
        var wall = new SKColor(
            (byte)(fillColor.Red   * 0.5f),
            (byte)(fillColor.Green * 0.5f),
            (byte)(fillColor.Blue  * 0.5f),
            fillColor.Alpha);

        // The outer dashed ring, rotating anticlockwise over time.
        SKPath ringPath = null;
        // The finally block disposes ringPath, which is built inside the branch below and used by
        // both drawing paths.
        try
        {
            // A ring that is nearly invisible is not built at all, which leaves ringPath null; the
            // wall outline and the lift loop then skip it.
            if (rimAlpha > 1)
            {
                using var dashEffect = SKPathEffect.CreateDash(new[] { dash, dash }, 25f);
                using var ringStroke = new SKPaint
                {
                    IsAntialias = true,
                    Color = rimColor,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = ringWidth,
                    StrokeMiter = 5f,
                    StrokeCap = SKStrokeCap.Round,
                    PathEffect = dashEffect,
                };
                using var ringOutline = new SKPath();
                ringOutline.AddCircle(pos.X, pos.Y, radiusPx, SKPathDirection.Clockwise);
                // Turning the dashed stroke into a fill outline lets the same geometry serve as
                // the wall outline and be filled with ringPaint. Rotating by -90° per second turns
                // it once every 4 seconds.
                ringPath = ringStroke.GetFillPath(ringOutline);
                ringPath?.Transform(SKMatrix.CreateRotationDegrees(-90f * (float)ambientSeconds,
                                                                   pos.X, pos.Y));
            }

            // The darkened inner ring around the face.
            using var filledPaint = new SKPaint
            {
                IsAntialias = true,
                Color = wall,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = radiusPx / 14f,
            };
            // The inner ring sits at 0.8 of the radius, the same radius as the face and the sweep,
            // with a stroke width of radius / 14.
            using var filled = CirclePath(pos, radiusPx * 0.8f);
            // GetFillPath can return null; an empty path keeps the later DrawPath calls valid.
            using var filledDisc = filledPaint.GetFillPath(filled) ?? new SKPath();
            using var ringPaint = new SKPaint
            {
                IsAntialias = true,
                Color = rimColor.WithAlpha(rimAlpha),
                Style = SKPaintStyle.Fill,
            };

            if (is3D)
            {
                // The wall follows the outline of the ring and the face.
                using (var outline = new SKPath())
                {
                    // Only parts that will actually be drawn shape the wall: the ring when it was
                    // built, and the inner circle when the fill is not transparent.
                    if (ringPath != null) outline.AddPath(ringPath);
                    if (fillColor.Alpha > 1) outline.AddPath(filled);
                    if (!outline.IsEmpty)
                        ThreeD.DrawStampedWall(canvas, outline,
                                               new SKColor(0, 0, 0, 60),
                                               new SKPoint(0f, 0f),
                                               new SKPoint(7.5f * canvasScale, 10f * canvasScale),
                                               1.5f);
                }

                // Lift the face (and the ring) step by step so they float
                // above the wall.
                int steps = Math.Max(1, (int)(5 * canvasScale));
                // The save count is restored after the loop and the top face, which undoes every
                // accumulated lift translation.
                int save = canvas.Save();
                // steps is at least 1. At scale 1 there are 5 passes: the first at ground level
                // and each later one 3 px higher, so the top layer ends 12 px up.
                for (int step = 0; step < steps; step++)
                {
                    if (step > 0) canvas.Translate(0f, -3f);
                    canvas.DrawPath(filledDisc, filledPaint);
                    if (ringPath != null) canvas.DrawPath(ringPath, ringPaint);
                }
                // The top face is drawn at the final, highest offset, so it caps the stack.
                DrawTopFace(canvas, pos, radiusPx, ambientSeconds,
                            fillAlpha, radarAlpha, fillColor, radarColor);
                canvas.RestoreToCount(save);
            }
            else
            {
                // The flat variant draws each layer once, in the same order as the 3D stack.
                canvas.DrawPath(filledDisc, filledPaint);
                if (ringPath != null) canvas.DrawPath(ringPath, ringPaint);
                DrawTopFace(canvas, pos, radiusPx, ambientSeconds,
                            fillAlpha, radarAlpha, fillColor, radarColor);
            }
        }
        finally
        {
            ringPath?.Dispose();
        }
    }

    /// <summary>
    /// The fill disc, if opaque enough, then the radar sweep: a slice of the
    /// disc with a vertical gradient from transparent to the radar colour,
    /// rotating 270° per second around the centre.
    /// </summary>
    private void DrawTopFace(SKCanvas canvas, SKPoint pos, float radiusPx,
                             double ambientSeconds, byte fillAlpha, byte radarAlpha,
                             SKColor fillColor, SKColor radarColor)
    {
        // The fill disc uses the faded alpha; at alpha 1 or less it is skipped, but the sweep can
        // still draw over nothing.
        if (fillAlpha > 1)
        {
            using var fillPaint = new SKPaint
            {
                IsAntialias = true,
                Color = fillColor.WithAlpha(fillAlpha),
                Style = SKPaintStyle.Fill,
            };
            canvas.DrawCircle(pos, radiusPx * 0.8f, fillPaint);
        }
        // The gradient and wedge are built only when the sweep will be visible.
        if (radarAlpha <= 1) return;

        float sweepRadius = radiusPx * 0.8f;
        var sweepRect = new SKRect(pos.X - sweepRadius, pos.Y - sweepRadius,
                                   pos.X + sweepRadius, pos.Y + sweepRadius);
        // With the radar colour equal to the fill colour, the gradient fades from transparent
        // white instead of a transparent copy of that colour.
        var clear = radarColor == fillColor
            ? new SKColor(255, 255, 255, 0) // transparent white
            : radarColor.WithAlpha(0);      // transparent radar colour
        // The gradient runs top to bottom of the unrotated sweep square; because the canvas is
        // rotated before drawing, it turns with the wedge.
        using var gradient = SKShader.CreateLinearGradient(
            new SKPoint(pos.X, sweepRect.Top), new SKPoint(pos.X, sweepRect.Bottom),
            new[] { clear, radarColor.WithAlpha(radarAlpha) },
            new[] { 0f, 1f }, SKShaderTileMode.Repeat);

        // The disc with a 288° wedge cut against it.
        using var wedge = new SKPath();
        // The circle runs counter-clockwise and the wedge runs clockwise from 0° over 288°. Under
        // the default nonzero fill rule their windings cancel inside the wedge, leaving a 72°
        // slice filled.
        wedge.AddCircle(pos.X, pos.Y, sweepRadius, SKPathDirection.CounterClockwise);
        wedge.MoveTo(pos);
        wedge.ArcTo(sweepRect, 0f, 288f, forceMoveTo: false);
        wedge.Close();

        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Shader = gradient,
        };
        int save = canvas.Save();
        // 270° per second, taken modulo 360. The preview's fixed time of 10/3 s gives 900 mod 360
        // = 180°.
        canvas.RotateDegrees((float)(270.0 * ambientSeconds % 360.0), pos.X, pos.Y);
        // Doubled for opacity.
        canvas.DrawPath(wedge, paint);
        canvas.DrawPath(wedge, paint);
        canvas.RestoreToCount(save);
    }

    /// <summary>
    /// The caller owns the returned path and must dispose it, as DrawRadar does with a using
    /// declaration.
    /// </summary>
    private static SKPath CirclePath(SKPoint center, float radius)
    {
        var path = new SKPath();
        path.AddCircle(center.X, center.Y, radius, SKPathDirection.Clockwise);
        return path;
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        // The perspective entries come first, ahead of the appearance properties.
        foreach (var property in CameraPerspective.EditProperties(this))
            yield return property;
        yield return new ColorEditProperty("fill", "Fill",
            () => FillColor, v => FillColor = v)
        { LabelKey = "Toolbar_Label_FillColor", Group = EditGroup.Appearance };
        yield return new ColorEditProperty("radar", "Radar",
            () => RadarColor, v => RadarColor = v)
        { LabelKey = "Toolbar_Label_RadarColor", Group = EditGroup.Appearance };
        yield return new ColorEditProperty("rim", "Rim",
            () => RimColor, v => RimColor = v)
        { LabelKey = "Toolbar_Label_RimColor", Group = EditGroup.Appearance };
        yield return new EditProperty<float>(EditPropertyKind.Number, "radius", "Radius",
            () => Radius, v => Radius = v)
        { LabelKey = "DrawSidebar_Radius", Group = EditGroup.Appearance };
    }

    public override DrawingSymbol Clone()
    {
        // Colours and perspective are set through their properties; the disc state (position,
        // radius and related values) is copied by the base class helper.
        var clone = new RadarSymbol
        {
            FillColor = FillColor,
            RimColor = RimColor,
            RadarColor = RadarColor,
            Perspective = Perspective,
        };
        CopyDiscStateTo(clone);
        return clone;
    }
}
