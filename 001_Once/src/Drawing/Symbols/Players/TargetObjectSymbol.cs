/*
 * Draws an animated target marker: a dashed ring with four arrow marks that point at its centre,
 * placed on the ground at the symbol's animated anchor. DrawMain turns the board's ambient clock
 * into a frame number within a 120-frame loop and passes it, with the intro progress as an opacity
 * factor, to DrawTarget. The preview calls the same routine at a fixed frame and full opacity.
 * Because RequestsRepaint returns true for every clock, the loop keeps moving even when nothing
 * else changes.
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
/// Target-object preset: a dashed ring, turned half around its centre, with four arrow marks at the cardinal points.
/// The animation loops over 120 frames at 30 fps; the arrow marks bob in and out in each quarter of the loop and
/// their opacity rises over the first 60 frames and fades over the rest.
/// </summary>
[DrawingSymbolType("TargetObject")]
public sealed class TargetObjectSymbol : TrackedDiscSymbol, IPerspectiveAware
{
    private const float LoopFrames = 120f;
    private const float RefFps = 30f;
    private SKColor _color = new SKColor(255, 0, 0, 255);

    public IPerspective Perspective { get; set; } = new CameraPerspective(0f, 0f);

    /// <summary>
    /// Multiplies the drawn size in DrawMain. It is not offered as an edit property, but Clone
    /// carries it over.
    /// </summary>
    public float Scale { get; set; } = 1.2f;

    public TargetObjectSymbol() => Radius = 0.05f;

    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    public override bool OwnCamera => true;

    protected override float DrawnRadiusScale => Scale;
    protected override float BodyReach => 1.33f; // the ring plus the arrow marks
    public override bool RequestsRepaint(double clock) => true;
    public override SKPoint TrackBoxAnchor => new(0.5f, 0.5f); // centre of the box

    public override double NaturalIntroSeconds => 0.5;

    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        // The loop follows the board's ambient animation clock.
        var t = AmbientAnimationTime(ctx);

        var intro = (float)IntroProgress(ctx);
        // Wraps ambient time into the loop. For example, t = 5.5 s gives 165 % 120 = 45.
        float loopFrame = (float)(t * RefFps % LoopFrames);
        // Also catches a negative remainder if t is ever below zero.
        if (loopFrame < 1f) loopFrame = 1f; // frames are 1-indexed
        var color = EffectiveColor("color", ctx, Color);
        var radius = ResolveDrawnRadius(ctx);
        var pos = ToGroundPoint(ctx, AnimatedAnchor(ctx));
        // Despite its name, this is the ring's radius in pixels, and DrawTarget uses it as
        // radiusPx.
        var widthPx = radius * ctx.CanvasSize.Width * Scale;
        if (widthPx <= 0f) return;

        DrawTarget(ctx.Canvas, pos, widthPx, loopFrame, intro, color);
    }

    /// <summary>
    /// Frame 20 gives a mid-rise mark opacity of 99 + 52 = 151 and a fixed bob.
    /// </summary>
    public override void DrawPreview(SKCanvas canvas, SKSize size) =>
        DrawTarget(canvas, new SKPoint(size.Width / 2f, size.Height / 2f), MathF.Min(size.Width, size.Height) * 0.32f, 20f, 1f, Color);

    private void DrawTarget(SKCanvas canvas, SKPoint pos, float radiusPx, float frame, float alpha, SKColor color)
    {
        if (color.Alpha <= 1) return;

        byte a = (byte)(color.Alpha * alpha);
        // Arrow-mark opacity: rises over the first 60 frames, then fades over the rest of the loop.
        float markLevel = frame <= 60f ? 99f + 2.6f * frame : 255f - (frame - 61f) * 156f / 59f;
        byte markAlpha = (byte)(Math.Clamp(markLevel, 0f, 255f) / 255f * a);

        var outer = new SKColor((byte)(color.Red * 0.5f), (byte)(color.Green * 0.5f), (byte)(color.Blue * 0.5f), markAlpha);
        // The dashes are radiusPx long with gaps of radiusPx / 1.75, and the phase is shifted by
        // 1.3 radii.
        using var dash = SKPathEffect.CreateDash([radiusPx, radiusPx / 1.75f], radiusPx * 1.3f);

        using var ringColor = new SKPaint { IsAntialias = true, Color = color.WithAlpha(a), Style = SKPaintStyle.Stroke, StrokeWidth = radiusPx / 15f, StrokeCap = SKStrokeCap.Round, PathEffect = dash };
        // This ring is wider than ringColor and is drawn first, so it shows as a dark border
        // around each coloured dash.
        using var ringDark = new SKPaint { IsAntialias = true, Color = outer, Style = SKPaintStyle.Stroke, StrokeWidth = radiusPx / 8f, StrokeCap = SKStrokeCap.Round, PathEffect = dash };

        int restore = canvas.Save();
        canvas.RotateDegrees(-180f, pos.X, pos.Y);        // the whole thing turns together around its centre

        canvas.DrawCircle(pos, radiusPx, ringDark);
        canvas.DrawCircle(pos, radiusPx, ringColor);

        // Bob of the arrow marks, restarting in each 30-frame quarter of the loop.
        float phase = frame <= RefFps ? 3f * frame - RefFps
            : frame <= 60f ? 3f * frame - 150f
            : frame <= 90f ? 3f * frame - 210f
            : 3f * frame - 330f;
        // The sign flips in the second and fourth quarters. At frame 30, phase 60 gives bob =
        // -0.216 radii, and at frame 31, phase -57 gives -0.205 radii, so there is almost no jump
        // at the boundary.
        float bob = (frame > RefFps && frame <= 60f || frame > 90f ? 1f : -1f) * 0.0036f * phase * radiusPx;
        float mark = radiusPx / 8f;

        using var markFill = new SKPaint { IsAntialias = true, Color = color.WithAlpha(markAlpha), Style = SKPaintStyle.Fill };
        using var markEdge = new SKPaint { IsAntialias = true, Color = outer, Style = SKPaintStyle.Stroke, StrokeWidth = radiusPx / 20f };

        for (int i = 0; i < 4; i++)
        {
            double angle = i * Math.PI / 2d;
            float x = pos.X + radiusPx * (float)Math.Cos(angle);
            float y = pos.Y + radiusPx * (float)Math.Sin(angle);
            using var arrow = new SKPath();
            arrow.MoveTo(x, y - 2f * mark);
            arrow.LineTo(x + mark, y + mark);
            arrow.LineTo(x - mark, y + mark);
            arrow.Close();

            // Every offset lands the triangle at (pos.X, pos.Y + 1.06 radii + bob), just below the
            // centre with its apex pointing at it. For i = 0, x is pos.X + r and dx is -r. A
            // positive bob pushes the mark outward.
            var (dx, dy) = i switch
            {
                0 => (x - pos.X - 2f * radiusPx, y - pos.Y + 1.06f * radiusPx + bob),
                1 => (x - pos.X, y - pos.Y - 0.94f * radiusPx + bob),
                2 => (x - pos.X + 2f * radiusPx, y - pos.Y + 1.06f * radiusPx + bob),
                _ => (x - pos.X, y - pos.Y + 3.06f * radiusPx + bob),
            };
            var matrix = SKMatrix.CreateIdentity();
            matrix = matrix.PreConcat(SKMatrix.CreateRotationDegrees(i * 90f - 90f, pos.X, pos.Y));
            // Because PreConcat is used, this translation is applied before the rotation, which
            // then swings the mark by -90, 0, 90 or 180 degrees to its own side.
            matrix = matrix.PreConcat(SKMatrix.CreateTranslation(dx, dy));
            arrow.Transform(matrix);

            canvas.DrawPath(arrow, markFill);
            canvas.DrawPath(arrow, markEdge);
        }

        canvas.RestoreToCount(restore);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        // The camera properties are listed first, then colour and size.
        foreach (var p in CameraPerspective.EditProperties(this)) yield return p;
        yield return new ColorEditProperty("color", "Color",
            () => Color, v => Color = v, null) { LabelKey = "Toolbar_Label_Color", Group = EditGroup.Appearance };
        yield return new EditProperty<float>(EditPropertyKind.Number, "radius", "Size",
            () => Radius, v => Radius = v) { LabelKey = "DrawSidebar_Size", Group = EditGroup.Appearance };
    }

    public override DrawingSymbol Clone()
    {
        var copy = new TargetObjectSymbol { Color = Color, Scale = Scale, Perspective = Perspective };
        // Copies the base disc state, which the initializer above does not set.
        CopyDiscStateTo(copy);
        return copy;
    }
}
