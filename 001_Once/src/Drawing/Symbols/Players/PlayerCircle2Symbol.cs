/*
 * Draws an animated player marker on the ground at the symbol's position plus its animation delta
 * and offset: a ring body with four dots orbiting at 0.9 of the radius, a stamped shadow and, in
 * 3D, a stack of layers. DrawMain hands the render context to Draw, which derives intro time,
 * ambient loop time and the effective colors. Draw then runs the helpers in a fixed order: shadow,
 * stacked body, looping rising rays, and the entrance drop-and-mist effect while the intro lasts.
 * DrawPreview takes a flat path through DrawFlatBody with the stored colors.
 */
using Once.Drawing.Serialization;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Players;

/// <summary>A player body — red ring with white dots circling on it — that follows the linked tracking point and
/// carries its scripted animation.</summary>
[DrawingSymbolType("PlayerCircle2")]
public sealed class PlayerCircle2Symbol : TrackedDiscSymbol, IPerspectiveAware
{
    private SKColor _innerColor = new(192, 0, 0);
    private SKColor _outerColor = SKColors.White;
    private SKColor _dotColor = SKColors.White;

    public IPerspective Perspective { get; set; } = CameraPerspective.Default;

    /// <summary>
    /// The widest parts are the dots, reaching 0.9 + 0.17 = 1.07 radii, and the outer stroke,
    /// reaching 1.05 radii; both fit inside 1.1.
    /// </summary>
    protected override float BodyReach => 1.1f;
    /// <summary>
    /// Passes 6, the same layer base that Draw multiplies by the canvas scale for its depth stack.
    /// </summary>
    protected override float StackPx(float canvasHeight) => StackStepsPx(StackLayers(canvasHeight, 6) - 1);

    public PlayerCircle2Symbol()
    {
        // Radius is a fraction of canvas width because Draw multiplies it by ctx.CanvasSize.Width,
        // so 0.055 on a 1920-px-wide canvas is about 106 px.
        Radius = 0.055f;
    }

    public SKColor InnerColor { get => _innerColor; set => SetField(ref _innerColor, value); }
    public SKColor OuterColor { get => _outerColor; set => SetField(ref _outerColor, value); }
    public SKColor DotColor { get => _dotColor; set => SetField(ref _dotColor, value); }

    /// <summary>
    /// The dots rotate with ambient time, so a repaint is requested for every clock value.
    /// </summary>
    public override bool RequestsRepaint(double clock) => true;
    /// <summary>
    /// Draw samples the intro at 30 frames per second, so this one second spans intro frames 0 to
    /// 30.
    /// </summary>
    public override double NaturalIntroSeconds => 1.0;

    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        Draw(ctx, is3D: true);
    }

    /// <param name="is3D">Whether to render the depth stack (`false` collapses to a single flat ring stack).</param>
    void Draw(RenderContext ctx, bool is3D)
    {
        double ambient = AmbientAnimationTime(ctx);
        double t = NaturalIntroTime(ctx);
        // Scale relative to an 828-px-tall canvas; the shadow offset and the layer counts below
        // grow with it.
        float s = ctx.CanvasSize.Height / 828f;
        const float RefFps = 30f;
        float introFrame = (float)(t * RefFps);

        // These keys are the same ones OwnEditProperties gives the three color properties.
        SKColor innerColor = EffectiveColor("inner", ctx, InnerColor);
        SKColor outerColor = EffectiveColor("outer", ctx, OuterColor);
        SKColor dotColor = EffectiveColor("dots", ctx, DotColor);

        float radius = ResolveDrawnRadius(ctx);
        SKPoint animDelta = GetAnimationDelta(ctx);
        SKPoint offsetD = EffectiveOffset(ctx);
        SKPoint pos = ToGroundPoint(ctx, new SKPoint(
            Position.X + animDelta.X + offsetD.X,
            Position.Y + animDelta.Y + offsetD.Y));

        // Intro envelope: scale and alpha growth during the entrance animation.
        // While the intro runs, draw even at 0 alpha because the effects (like drop pulses and mist) live outside the body.
        float introAlpha = 1f;
        bool isIntro = t < NaturalIntroSeconds;
        if (isIntro)
        {
            // The body grows on a cubic curve from intro frame 6 to frame 28. At t = 0.5 s, frame
            // 15 gives phase 9/22 ≈ 0.41 and introAlpha ≈ 0.07.
            float phase = Math.Clamp((introFrame - 7f + 1f) / 22f, 0f, 1f);
            introAlpha = phase * phase * phase;
        }

        // Full-size pixel radius; the intro effects use this unscaled value while the body uses
        // the scaled one.
        float radiusPx = radius * ctx.CanvasSize.Width;
        float effectiveRadiusPx = radiusPx * introAlpha;
        // Outside the intro a zero radius draws nothing; during the intro execution continues so
        // DrawIntroFx still runs.
        if (effectiveRadiusPx <= 0f && !isIntro) return;

        SKCanvas canvas = ctx.Canvas;

        // Only draw body parts if they have some scale
        if (effectiveRadiusPx > 0f)
        {
            // The dots path and the outer stroke paint are shared by the shadow, the stacked
            // layers and the flat branch.
            using var dots = BuildDotsPath(pos, effectiveRadiusPx, ambient);
            using var outerStroke = new SKPaint { IsAntialias = true, Color = outerColor, Style = SKPaintStyle.Stroke, StrokeWidth = 0.1f * effectiveRadiusPx, StrokeMiter = 5 };

            SKPath? body3DShadow = null;
            // The shadow outline comes from the outer stroke if the outer color is visible, else
            // from the dot circles, else there is no shadow. An alpha of 0 or 1 counts as
            // invisible throughout.
            if (outerColor.Alpha > 1)
            {
                using var circle = new SKPath();
                circle.AddCircle(pos.X, pos.Y, effectiveRadiusPx);
                body3DShadow = outerStroke.GetFillPath(circle);
            }
            else if (dotColor.Alpha > 1)
            {
                // Copied so that disposing the shadow leaves the dots path intact, since it is
                // still drawn below.
                body3DShadow = new SKPath(dots);
            }

            if (is3D && body3DShadow is not null) ThreeD.DrawStampedWall(canvas, body3DShadow, new SKColor(0, 0, 0, 60), new SKPoint(0f, 0f), new SKPoint(7.5f * s, 10f * s), 1.5f);
            body3DShadow?.Dispose();

            if (is3D)
            {
                // At an 828-px-tall canvas, s = 1 gives 6 layers with the ring stack on layer 3;
                // at 414 px it gives 3 layers with the ring stack on layer 1.
                int layers = Math.Max(1, (int)(6 * s));
                int midLayer = Math.Max(0, (int)(3 * s));
                ThreeD.DrawStacked(canvas, layers, 3, i =>
                {
                    // Dots are drawn on each call, the outer stroke only for indices below
                    // midLayer, and the full ring stack once, at midLayer.
                    DrawDots(canvas, dots, dotColor);
                    if (i < midLayer && outerColor.Alpha > 1) canvas.DrawCircle(pos, effectiveRadiusPx, outerStroke);
                    if (i == midLayer) DrawRingStack(canvas, pos, effectiveRadiusPx, innerColor, outerColor);
                });
            }
            else
            {
                // Flat order: ring stack, then the outer stroke over it, then the dots on top.
                DrawRingStack(canvas, pos, effectiveRadiusPx, innerColor, outerColor);
                if (outerColor.Alpha > 1) canvas.DrawCircle(pos, effectiveRadiusPx, outerStroke);
                DrawDots(canvas, dots, dotColor);
            }

            // Rays start only after the intro and once ambient time reaches the loop delay.
            if (is3D && !isIntro && ambient >= LoopDelaySeconds)
            {
                // LoopPhase with period 2 is scaled by 60 to give the frame that DrawRays uses to
                // time its rise and fade.
                float frame = (float)(LoopPhase(ambient, 2) * 60f);
                DrawRays(canvas, pos, effectiveRadiusPx, frame, innerColor, outerColor);
            }
        }

        if (is3D && isIntro) DrawIntroFx(canvas, pos, radiusPx, introFrame, innerColor);
    }

    /// <summary>The four dots as one path (rotating around the ring), ready to stroke in 2D and path-stamp in 3D.</summary>
    SKPath BuildDotsPath(SKPoint pos, float radiusPx, double ambientSeconds)
    {
        // A triangle wave over 2 s: phases 0.5 and 1.5 both give 0.5, so the dots swell and shrink
        // once per 2 s.
        double phase = ambientSeconds % 2;
        float dotSpread = Easing.InOutSine(
            (float)(phase < 1 ? phase : 2 - phase));
        // Dot radius as a fraction of the ring radius: it stays 0.1 while dotSpread ≤ 1/1.7 ≈ 0.59
        // and rises to 0.17 at dotSpread 1.
        float dotRadius = Math.Max(1f, 0.17f * 10 * dotSpread) / 10;

        // Turns 180 degrees per second about the center, one full orbit every 2 s; rotating the
        // finished path keeps the four dots 90 degrees apart.
        var matrix = SKMatrix.CreateRotationDegrees((float)(180 * ambientSeconds), pos.X, pos.Y);

        var path = new SKPath();
        for (int i = 0; i < 4; i++)
        {
            double angle = i * Math.PI / 2;
            // Dots sit at 0.9 radius, at 0, 90, 180 and 270 degrees before the rotation is
            // applied.
            float x = pos.X + 0.9f * radiusPx * (float)Math.Cos(angle);
            float y = pos.Y + 0.9f * radiusPx * (float)Math.Sin(angle);
            path.AddCircle(x, y, radiusPx * dotRadius);
        }
        path.Transform(ref matrix);
        return path;
    }

    void DrawDots(SKCanvas canvas, SKPath dots, SKColor dotColor)
    {
        if (dotColor.Alpha <= 1) return;
        // A solid blur with sigma 1 keeps the dot fill opaque and adds a soft halo around it.
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Solid, .1f * 10);
        using var fill = new SKPaint
        {
            IsAntialias = true,
            Color = dotColor,
            Style = SKPaintStyle.Fill,
            MaskFilter = blur,
        };
        canvas.DrawPath(dots, fill);
    }

    /// <summary>The ring body — a darker rim stroke, a soft blurred inner fill and two inner strokes — at `pos` with
    /// `radiusPx`.</summary>
    private void DrawRingStack(SKCanvas canvas, SKPoint pos, float radiusPx, SKColor innerColor, SKColor outerColor)
    {
        // The rim stroke sits on the full radius, half as wide as the outer stroke, in a darker
        // shade of the outer color with the same alpha.
        using var rimPaint = new SKPaint
        {
            IsAntialias = true,
            Color = DarkerRim(outerColor).WithAlpha(outerColor.Alpha),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.05f * radiusPx,
        };
        canvas.DrawCircle(pos, radiusPx, rimPaint);

        // A sigma 1 blur softens the half-alpha inner disc; for example, an inner alpha of 200
        // becomes 100.
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 100 * 0.01f);
        using var innerField = new SKPaint
        {
            IsAntialias = true,
            Color = innerColor.WithAlpha((byte)(innerColor.Alpha * 0.5f)),
            Style = SKPaintStyle.Fill,
            MaskFilter = blur,
        };
        canvas.DrawCircle(pos, radiusPx * 0.8f, innerField);
        using var innerEdge = new SKPaint
        {
            IsAntialias = true,
            Color = innerColor,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.05f * radiusPx,
        };
        // Two inner strokes, at 0.7 and 0.8 radius, frame the soft fill.
        canvas.DrawCircle(pos, radiusPx * 0.7f, innerEdge);
        canvas.DrawCircle(pos, radiusPx * 0.8f, innerEdge);
    }

    static SKColor DarkerRim(SKColor color)
    {
        // Only lightness changes, divided by 1.3 so that 65 becomes 50; hue and saturation stay,
        // and the alpha is restored.
        color.ToHsl(out float h, out float sat, out float l);
        return SKColor.FromHsl(h, sat, l / 1.3f).WithAlpha(color.Alpha);
    }

    /// <summary>A blurred copy of the ring that rises from the body and fades out over the loop.</summary>
    void DrawRays(SKCanvas canvas, SKPoint pos, float radiusPx,
        float frame, SKColor innerColor, SKColor outerColor)
    {
        // The envelope ramps up over frames 0–14, holds over 15–29, falls to 0 between 30 and 54
        // and stays 0 from 55. For example, frame 42 gives 1 − 12/24 = 0.5.
        float intensity = Math.Clamp(
            (frame < 15 ? frame / 14f
                : frame < 30 ? 1f
                : frame < 55 ? 1f - (frame - 30) / 24f
                : 0f),
            0f, 1f);
        if (intensity <= 0f) return;

        // At frame 42 alpha is 127 and blurSigma is 105 + 20 = 125; the sigma caps at 150 from
        // frame 52.
        byte alpha = (byte)(255f * intensity);
        float blurSigma = Math.Min(130f, frame * 2.5f) + 20f;

        // Blur runs only along y, so the rising copy smears vertically.
        using var softBlur = SKImageFilter.CreateBlur(0f, blurSigma);
        // The copy rises 8 px per frame above the body, which is 336 px at frame 42.
        float y = pos.Y - frame * 8f;

        // The loop alpha is multiplied by each color's own alpha, so translucent colors stay
        // translucent in the rays.
        using var outerGlow = new SKPaint
        {
            IsAntialias = true,
            Color = outerColor.WithAlpha((byte)(alpha * (outerColor.Alpha / 255f))),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.1f * radiusPx,
            ImageFilter = softBlur,
        };
        using var rim = new SKPaint
        {
            IsAntialias = true,
            Color = DarkerRim(outerColor).WithAlpha((byte)(alpha * (outerColor.Alpha / 255f))),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.05f * radiusPx,
            ImageFilter = softBlur,
        };
        using var innerFill = new SKPaint
        {
            IsAntialias = true,
            Color = innerColor.WithAlpha((byte)(alpha * 0.5f * (innerColor.Alpha / 255f))),
            Style = SKPaintStyle.Fill,
            ImageFilter = softBlur,
        };

        var bounds = new SKRect(pos.X - radiusPx, y - radiusPx, pos.X + radiusPx, y + radiusPx);
        // The vertical inflation of 3 sigma leaves room for the blur tail; the horizontal
        // inflation only covers the stroke.
        bounds.Inflate(0.05f * radiusPx, 0.05f * radiusPx + 3f * blurSigma);
        SoftBlur.Draw(canvas, bounds, Math.Min(blurSigma, 0.1f * radiusPx), c =>
        {
            c.DrawCircle(pos.X, y, radiusPx, outerGlow);
            c.DrawCircle(pos.X, y, radiusPx, rim);
            c.DrawCircle(pos.X, y, radiusPx * 0.8f, innerFill);
        });
    }

    /// <summary>The entrance effect — a blurred ring drops in from above and an expanding mist ring fades out around
    /// the landing point.</summary>
    void DrawIntroFx(SKCanvas canvas, SKPoint pos, float shadowRadius,
        float frame, SKColor innerColor)
    {
        // Three timelines in intro frames: the drop runs over frames 0–22, the mist fade over
        // 11–33 and the mist blur growth over 22–44.
        float drop = Math.Clamp(Math.Min(22, frame) / 22f, 0, 1);
        float mistProgress = Math.Clamp(Math.Max(0, frame - 22) / 22f, 0, 1);
        float shadow = Math.Clamp(Math.Min(22, Math.Max(0, frame - 11)) / 22, 0, 1);

        float easedDrop = Easing.InOutCubic(drop);
        float easedMist = Easing.OutCubic(mistProgress);
        float easedShadow = Easing.InOutCubic(shadow);

        if (easedDrop > 0.99f && easedMist > 0.99f && easedShadow > 0.99f) return;

        // The drop starts 400 px above the landing point and eases down onto it.
        float dy2 = -400f + easedDrop * (400f + 0f);
        float blurMin2 = 2f + easedMist * 40f;
        // Vertical blur is largest while the ring falls: at drop 0 it would be 122, capped at 100,
        // and it shrinks to 2 on landing before the mist term adds to it.
        float blurMax2 = Math.Min(100, 2f + (1f - easedDrop) * 120 + easedMist * 40f);

        // The drop fades as it lands and is scaled by the inner color's alpha.
        byte dropAlpha = (byte)((1f - easedDrop) * 255f * (innerColor.Alpha / 255f));
        if (dropAlpha > 0)
        {
            using var dropBlur = SKImageFilter.CreateBlur(blurMin2, blurMax2);
            using var dropPaint = new SKPaint
            {
                Color = innerColor.WithAlpha(dropAlpha),
                Style = SKPaintStyle.Stroke,
                StrokeWidth = 0.2f * shadowRadius,
                ImageFilter = dropBlur,
            };
            var bounds = new SKRect(
                pos.X - shadowRadius, pos.Y + dy2 - shadowRadius,
                pos.X + shadowRadius, pos.Y + dy2 + shadowRadius);
            // The bounds grow by 3 sigma along each axis to hold the blurred stroke.
            bounds.Inflate(0.1f * shadowRadius + 3f * blurMin2, 0.1f * shadowRadius + 3f * blurMax2);
            SoftBlur.Draw(canvas, bounds, Math.Min(blurMin2, blurMax2), c => c.DrawCircle(pos.X, pos.Y + dy2, shadowRadius, dropPaint));
        }

        // The mist ends once its timeline finishes.
        if (easedShadow > 0.99f) return;

        byte mistAlpha = (byte)Math.Max(0f, 255f * (1f - easedShadow));
        using var mistBlur = SKImageFilter.CreateBlur(50f, 50f);
        using var mist = new SKPaint
        {
            Color = innerColor.WithAlpha(mistAlpha),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.5f * shadowRadius,
            ImageFilter = mistBlur,
        };
        // The mist ring expands from 0 to twice the full radius while its alpha falls from 255 to
        // 0.
        float mistRadius = shadowRadius * easedShadow * 2f;
        var mistBounds = new SKRect(pos.X - mistRadius, pos.Y - mistRadius, pos.X + mistRadius, pos.Y + mistRadius);
        // The 150 px margin equals 3 times the fixed 50 sigma; the quarter radius covers half the
        // wide stroke.
        mistBounds.Inflate(0.25f * shadowRadius + 150, 0.25f * shadowRadius + 150);
        SoftBlur.Draw(canvas, mistBounds, 50f, c => c.DrawCircle(pos.X, pos.Y, mistRadius, mist));
    }

    /// <summary>The body drawn flat — ring stack, outer stroke and dots, without depth or effects.</summary>
    private void DrawFlatBody(SKCanvas canvas, SKPoint pos, float radiusPx, double ambientSeconds)
    {
        // Uses the stored colors rather than EffectiveColor, since there is no render context
        // here.
        DrawRingStack(canvas, pos, radiusPx, InnerColor, OuterColor);

        using var strokePaint = new SKPaint
        {
            IsAntialias = true,
            Color = OuterColor,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.1f * radiusPx,
        };
        canvas.DrawCircle(pos, radiusPx, strokePaint);

        using var dots = BuildDotsPath(pos, radiusPx, ambientSeconds);
        DrawDots(canvas, dots, DotColor);
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var pos = new SKPoint(size.Width / 2f, size.Height / 2f);
        float radiusPx = Math.Min(size.Width, size.Height) * 0.4f;
        // A time of 200/30 ≈ 6.67 s fixes the dots at a rotation of 1200°, which is 120°, with a
        // spread input of 0.67.
        DrawFlatBody(canvas, pos, radiusPx, ambientSeconds: 200.0 / 30.0);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        // Perspective properties come first, followed by the three colors and then the radius.
        foreach (var p in CameraPerspective.EditProperties(this)) yield return p;
        yield return new ColorEditProperty("inner", "Inner",
            get: () => InnerColor,
            set: c => InnerColor = c)
        { LabelKey = "Toolbar_Label_InnerColor", Group = EditGroup.Appearance };
        yield return new ColorEditProperty("outer", "Outer",
            get: () => OuterColor,
            set: c => OuterColor = c)
        { LabelKey = "Toolbar_Label_OuterColor", Group = EditGroup.Appearance };
        yield return new ColorEditProperty("dots", "Dots",
            get: () => DotColor,
            set: c => DotColor = c)
        { LabelKey = "Toolbar_Label_DotColor", Group = EditGroup.Appearance };
        yield return new EditProperty<float>(EditPropertyKind.Number, "radius", "Radius", () => Radius, v => Radius = v)
        { LabelKey = "DrawSidebar_Radius", Group = EditGroup.Appearance };
    }

    public override DrawingSymbol Clone()
    {
        // Colors and perspective are copied here; CopyDiscStateTo copies the base disc state
        // afterwards.
        var clone = new PlayerCircle2Symbol
        {
            InnerColor = InnerColor,
            OuterColor = OuterColor,
            DotColor = DotColor,
            Perspective = Perspective,
        };
        CopyDiscStateTo(clone);
        return clone;
    }
}
