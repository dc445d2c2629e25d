/*
 * Draws a player marker as a circle whose outline is split into eight dashes that alternate
 * between two colors and turn at 180 degrees per second. Draw resolves the effective colors, the
 * radius and the animated ground anchor. DrawRing then builds the rotated circle path, stamps a
 * black shadow of the visible dashes and strokes the path through a stack of layers. Intro
 * progress scales the colors' alpha, and DrawPreview reuses DrawRing flat with one layer and a
 * fixed angle.
 */
using Once.Drawing.Serialization;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Players;

/// <summary>A rotating dashed white-and-red ring that follows the linked tracking point and carries any scripted
/// animation. In 3D it is drawn as a stack of layers over a stamped shadow.</summary>
[DrawingSymbolType("PlayerCircle")]
public sealed class PlayerCircleSymbol : TrackedDiscSymbol, IPerspectiveAware
{
    private SKColor _color = SKColors.White;
    private SKColor _rimColor = new(255, 0, 0);

    public IPerspective Perspective { get; set; } = CameraPerspective.Default;

    /// <summary>
    /// The stroke is radius/5 wide, so it reaches 1 + 0.1 = 1.1 radii.
    /// </summary>
    protected override float BodyReach => 1.1f;
    /// <summary>
    /// The 5 here matches the layer base that Draw multiplies by the canvas scale.
    /// </summary>
    protected override float StackPx(float canvasHeight) => StackStepsPx(StackLayers(canvasHeight, 5) - 1);

    public PlayerCircleSymbol()
    {
        // Radius is a fraction of canvas width: 0.04 on a 1920-px-wide canvas is about 77 px.
        Radius = 0.04f;
    }

    public SKColor Color { get => _color; set => SetField(ref _color, value); }
    public SKColor RimColor { get => _rimColor; set => SetField(ref _rimColor, value); }

    /// <summary>
    /// Rotation follows ambient time, so every clock value asks for a repaint.
    /// </summary>
    public override bool RequestsRepaint(double clock) => true;
    public override double NaturalIntroSeconds => 0.5;

    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        Draw(ctx, is3D: true);
    }

    /// <param name="is3D">Whether to render the layered depth stack and its shadow.</param>
    void Draw(RenderContext ctx, bool is3D)
    {
        double ambientSeconds = AmbientAnimationTime(ctx);
        float s = ctx.CanvasSize.Height / 828f;

        SKColor color = EffectiveColor("color", ctx, Color);
        SKColor rimColor = EffectiveColor("rim", ctx, RimColor);

        float r = ResolveDrawnRadius(ctx);
        SKPoint pos = ToGroundPoint(ctx, AnimatedAnchor(ctx));

        float radiusPx = r * ctx.CanvasSize.Width;
        if (radiusPx <= 0f) return;

        // Intro progress multiplies the color alpha in DrawRing, fading the ring in over the
        // intro.
        float alpha = (float)IntroProgress(ctx);
        // Turns 180 degrees per second, one full turn every 2 s.
        float rotationDeg = (float)(ambientSeconds * 180);
        DrawRing(
            ctx.Canvas, pos, radiusPx, alpha, rotationDeg,
            layers: is3D ? Math.Max(1, (int)(5 * s)) : 1,
            shadow: is3D,
            canvasScale: s,
            color, rimColor);
    }

    void DrawRing(
        SKCanvas canvas,
        SKPoint pos,
        float radiusPx,
        float alpha,
        float rotationDeg,
        int layers,
        bool shadow,
        float canvasScale,
        SKColor color,
        SKColor rimColor)
    {
        // Eight equal dashes fit around the circle: a 40 px radius gives a circumference of about
        // 251 px and dashes of about 31 px.
        float circumference = 3.1415f * radiusPx * 2;
        float dashSize = circumference / 8;

        // An alpha of 0 or 1 is left as is and treated as invisible; any other alpha is scaled by
        // the intro, so 200 at progress 0.5 becomes 100.
        SKColor fillColor = color.Alpha > 1 ? color.WithAlpha((byte)(color.Alpha * alpha)) : color;
        SKColor edgeColor = rimColor.Alpha > 1 ? rimColor.WithAlpha((byte)(rimColor.Alpha * alpha)) : rimColor;

        using var path = new SKPath();
        path.AddCircle(pos.X, pos.Y, radiusPx);
        // Rotating the path moves where the dashes start, which makes the ring appear to spin.
        var matrix = SKMatrix.CreateRotationDegrees(rotationDeg, pos.X, pos.Y);
        path.Transform(ref matrix);

        using var dashPaint = new SKPaint
        {
            IsAntialias = true,
            Color = fillColor,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = radiusPx / 5,
        };
        using var rimDashPaint = new SKPaint
        {
            IsAntialias = true,
            Color = edgeColor,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = radiusPx / 5,
        };
        // The second pattern is shifted by one dash, so its dashes fill the first pattern's gaps.
        using (var posEffect = SKPathEffect.CreateDash([dashSize, dashSize], 0))
        using (var negEffect = SKPathEffect.CreateDash([dashSize, dashSize], dashSize))
        {
            if (shadow && (color.Alpha > 1 || rimColor.Alpha > 1))
            {
                using var stampPaint = new SKPaint
                {
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = radiusPx / 5,
                    Color = SKColors.Black,
                };

                // The shadow follows only the dashes that will show: color dashes when the rim is
                // invisible, rim dashes when the color is invisible, otherwise the whole ring.
                if (rimColor.Alpha <= 1) stampPaint.PathEffect = posEffect;
                else if (color.Alpha <= 1) stampPaint.PathEffect = negEffect;

                using SKPath stampPath = stampPaint.GetFillPath(path) ?? new SKPath();
                // An empty path is used when GetFillPath returns null; the shadow alpha of 60
                // fades in with the intro alpha.
                ThreeD.DrawStampedWall(canvas, stampPath, new SKColor(0, 0, 0, (byte)(60 * alpha)), new SKPoint(0f, 0f), new SKPoint(7.5f * canvasScale, 10 * canvasScale), 1.5f);
            }

            dashPaint.PathEffect = posEffect;
            rimDashPaint.PathEffect = negEffect;

            // Each layer strokes the same path twice, once for each dash pattern.
            ThreeD.DrawStacked(canvas, layers, 3, _ =>
            {
                canvas.DrawPath(path, dashPaint);
                canvas.DrawPath(path, rimDashPaint);
            });
        }
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var pos = new SKPoint(size.Width / 2f, size.Height / 2f);
        float radiusPx = Math.Min(size.Width, size.Height) * 0.4f;
        // The preview draws one layer at a fixed 300 degrees, with no shadow and full alpha.
        DrawRing(canvas, pos, radiusPx, alpha: 1.0f, rotationDeg: 300, 1, shadow: false, canvasScale: 1.0f, Color, RimColor);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach (var p in CameraPerspective.EditProperties(this)) yield return p;
        yield return new ColorEditProperty("color", "Color", () => Color, v => Color = v)
        { LabelKey = "Toolbar_Label_Color", Group = EditGroup.Appearance };
        yield return new ColorEditProperty("rim", "Rim", () => RimColor, v => RimColor = v)
        { LabelKey = "Toolbar_Label_RimColor", Group = EditGroup.Appearance };
        yield return new EditProperty<float>(EditPropertyKind.Number, "radius", "Radius", () => Radius, v => Radius = v)
        { LabelKey = "DrawSidebar_Radius", Group = EditGroup.Appearance };
    }

    public override DrawingSymbol Clone()
    {
        // Colors and perspective are copied here, then CopyDiscStateTo copies the base disc state.
        var clone = new PlayerCircleSymbol
        {
            Color = Color,
            RimColor = RimColor,
            Perspective = Perspective,
        };
        CopyDiscStateTo(clone);
        return clone;
    }
}
