using System;
using System.Collections.Generic;
using SkiaSharp;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;

namespace Once.Drawing.Symbols.Players;

/// <summary>
/// Player-cross preset: an X marker drawn as four arms running diagonally out from its centre. On the board it is
/// stamped onto the ground with a drop shadow and stacked layers that lift it off the surface; the preview draws it flat.
/// </summary>
[DrawingSymbolType("PlayerCross")]
public sealed class PlayerCrossSymbol : TrackedDiscSymbol, IPerspectiveAware
{
    private SKColor _color = new SKColor(255, 0, 0, 255);

    public IPerspective Perspective { get; set; } = CameraPerspective.Default;

    public PlayerCrossSymbol() => Radius = 0.05f;

    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    public override double NaturalIntroSeconds => 0.5;
    protected override float BodyReach => 1.23f;
    protected override float BoxReach => 1.0f;
    protected override float StackPx(float canvasHeight) => StackStepsPx(StackLayers(canvasHeight, 5));

    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        // Canvas scale is relative to an 828-pixel-high canvas; at 1656 px high it is 2, doubling
        // the shadow offset and the layer count.
        var scale = ctx.CanvasSize.Height / 828f; // floats stay float: SKPaint widths are float, not double

        var intro = (float)IntroProgress(ctx);
        var color = EffectiveColor("color", ctx, Color);
        var radius = ResolveDrawnRadius(ctx);
        var pos = ToGroundPoint(ctx, AnimatedAnchor(ctx));
        DrawCross(ctx.Canvas, pos, 2 * radius * ctx.CanvasSize.Width, intro, true, scale, color);
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size) =>
        DrawCross(canvas, new SKPoint(size.Width / 2f, size.Height / 2f), MathF.Min(size.Width, size.Height) * 0.8f, 1f, false, 1f, Color);

    private void DrawCross(SKCanvas canvas, SKPoint pos, float widthPx, float alpha, bool is3D, float canvasScale, SKColor color)
    {
        // A zero or negative width or a colour with alpha 0 or 1 draws nothing.
        if (widthPx <= 0f || color.Alpha <= 1) return;
        float stroke = widthPx / 15f;
        // With a 150 px width the stroke is 10 px and each arm reaches 75 - 20 = 55 px along both
        // axes.
        float arm = widthPx / 2f - 2 * stroke / 1f; // reach of each diagonal arm from the centre
        using var p = new SKPath();
        p.MoveTo(pos.X, pos.Y);
        p.LineTo(pos.X - arm, pos.Y - arm);
        p.LineTo(pos.X, pos.Y);
        p.LineTo(pos.X + arm, pos.Y - arm);
        p.LineTo(pos.X, pos.Y);
        p.LineTo(pos.X + arm, pos.Y + arm);
        p.LineTo(pos.X, pos.Y);
        p.LineTo(pos.X - arm, pos.Y + arm);
        p.LineTo(pos.X, pos.Y);
        p.Close();

        // Intro progress scales the colour's alpha, so the cross fades in; at progress 0.5 an
        // opaque colour gives alpha 127.
        byte a = (byte)(color.Alpha * alpha);
        var shadow = new SKColor((byte)(color.Red * 0.4f), (byte)(color.Green * 0.4f), (byte)(color.Blue * 0.4f), a);
        var rim = new SKColor((byte)(color.Red * 0.7f), (byte)(color.Green * 0.7f), (byte)(color.Blue * 0.7f), a);

        using var marker = new SKPaint { IsAntialias = true, Color = color.WithAlpha(a), Style = SKPaintStyle.StrokeAndFill, StrokeWidth = stroke };
        // The stroked outline is reused for the shadow, the stacked layers, the rim and the face,
        // so all four share one shape.
        using var outline = marker.GetFillPath(p) ?? new SKPath();
        using var wide = new SKPaint { IsAntialias = true, Color = shadow, Style = SKPaintStyle.StrokeAndFill, StrokeWidth = stroke * 2f };

        int restore = canvas.Save();

        if (is3D)
        {
            // Stamped on the ground: a drop shadow under the whole cross.
            using var shadowOutline = wide.GetFillPath(outline) ?? new SKPath();
            ThreeD.DrawStampedWall(canvas, shadowOutline, new SKColor(0, 0, 0, (byte)(60f * alpha)),
                new SKPoint(0f, 0f), new SKPoint(7.5f * canvasScale, 10f * canvasScale), 1.5f);

            // Stacked layers lift the cross off the ground.
            int layers = Math.Max(1, (int)(5f * canvasScale));
            ThreeD.DrawStacked(canvas, layers, 3f, _ =>
            {
                canvas.DrawPath(outline, wide);
            });
            // Shifts the rim and face up by the full stack height so they sit on top of the layers
            // rather than on the ground.
            canvas.Translate(0f, -3f * layers);
        }

        // The rim reuses the double-width paint so it shows as a darker border around the face
        // drawn next.
        wide.Color = rim;                              // outline ring behind the arms
        canvas.DrawPath(outline, wide);
        canvas.DrawPath(outline, marker);

        canvas.RestoreToCount(restore);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        // Camera first, then the general ones.
        foreach (var p in CameraPerspective.EditProperties(this)) yield return p;
        yield return new ColorEditProperty("color", "Color",
            () => Color, v => Color = v, null) { LabelKey = "Toolbar_Label_Color", Group = EditGroup.Appearance };
        yield return new EditProperty<float>(EditPropertyKind.Number, "radius", "Size",
            () => Radius, v => Radius = v) { LabelKey = "DrawSidebar_Size", Group = EditGroup.Appearance };
    }

    public override DrawingSymbol Clone()
    {
        // Perspective is assigned, not copied, so the copy refers to the same perspective object.
        var copy = new PlayerCrossSymbol { Color = Color, Perspective = Perspective };
        CopyDiscStateTo(copy);
        return copy;
    }
}
