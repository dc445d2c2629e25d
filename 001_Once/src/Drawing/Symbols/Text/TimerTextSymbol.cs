/*
 * Draws an elapsed-time label made of an optional Text prefix and a seconds value, a stopwatch
 * icon, a thin decoration bar and a trailing "s". It sits inside a rounded box that can be warped
 * onto the terrain like the plain text symbol. Elapsed measures video time from the resolved
 * window's From point and snaps it down to a display frame, and DisplayText formats that value.
 * DrawMain keeps the text symbol's order: effective values, sizing, optional premap and local
 * rotation, fill, decoration, shine, the text paths, then caching of outline, bounds and gizmo
 * anchors. It requests a repaint for every clock value and adds a decoration color to the editor
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

/// <summary>
/// Countdown/stopwatch label: an elapsed clock counted up from the
/// start of the span (its From-point), animated with the text-symbol
/// processing — the clock and the intro/outro fades run live.
/// </summary>
[DrawingSymbolType("SimpleText2D:Timer")]
public class TimerTextSymbol : TextBaseSymbol
{
    // Elapsed (from span start) + decoration color: like a text symbol,
    // but the elapsed clock stands in for the text.
    private SKColor _lineDecorationColor = SKColors.White;

    public SKColor LineDecorationColor
    {
        get => _lineDecorationColor;
        set => SetField(ref _lineDecorationColor, value);
    }

    /// Repaint each frame: the elapsed clock ticks at display frame rate
    /// even when the paused video's timestamps no longer advance.
    public override bool RequestsRepaint(double clock) => true;

    public override bool PrefersOverlayPlacement => true;

    /// <summary>
    /// With an empty Text, DisplayText shows only the elapsed number.
    /// </summary>
    public TimerTextSymbol() => Text = "";

    private double Elapsed(RenderContext ctx)
    {
        var window = ResolvedWindow(ctx.FrameSeconds);
        // The window's From point counts only when a window resolves and its From is not pinned. A
        // null window or a pinned From counts from 0.
        var spanStart = window is { IsFromPinned: false }
            ? window.Value.From.Video
            : 0;
        // Display-aligned: the viewer shows frame i at time i / fps (to
        // within a frame), so the clock lands on display frames.
        var timeline = Math.Max(0, ctx.VideoTime - spanStart);
        // A frame rate that is unknown or not positive falls back to 30.
        var fps = ctx.FrameRate > 0 ? ctx.FrameRate : 30;
        // Truncates to whole frames: 1.2345 s at 30 fps gives 37.035, which becomes 37 frames and
        // then 1.2333 s.
        return Math.Round(timeline * fps, MidpointRounding.ToZero) / fps;
    }

    protected override string DisplayText(RenderContext ctx)
    {
        // Two decimals: 1.2333 shows as 1.23.
        var elapsed = Elapsed(ctx).ToString("0.00");
        // A Text of "Lap" gives "Lap 1.23".
        return string.IsNullOrEmpty(Text) ? elapsed : Text + " " + elapsed;
    }

    /// <summary>Stopwatch icon path data.</summary>
    public const string StopwatchSvg = "M9,4 C8.44771525,4 8,3.55228475 8,3 C8,2.44771525 8.44771525,2 9,2 L15,2 C15.5522847,2 16,2.44771525 16,3 C16,3.55228475 15.5522847,4 15,4 L13,4 L13.0000759,5.05821203 C17.2232094,5.55317407 20.5,9.14391931 20.5,13.5 C20.5,18.1944204 16.6944204,22 12,22 C7.30557963,22 3.5,18.1944204 3.5,13.5 C3.5,9.14357789 6.77730429,5.55261122 11.0009171,5.05809571 L11,4 L9,4 Z M12,6.7 C8.2444637,6.7 5.2,9.7444637 5.2,13.5 C5.2,17.2555363 8.2444637,20.3 12,20.3 C15.7555363,20.3 18.8,17.2555363 18.8,13.5 C18.8,9.7444637 15.7555363,6.7 12,6.7 Z M15.7057097,10.1147172 C15.9911246,10.4317027 15.9916097,10.9128849 15.7068343,11.230445 L12.5088385,14.7966104 C12.0118482,15.3508167 11.159685,15.3971995 10.6054786,14.9002092 L10.5036959,14.7986315 C10.0055894,14.2454282 10.0502542,13.3931731 10.6034575,12.8950666 C10.6391037,12.8629706 10.6764378,12.8328003 10.7153004,12.8046845 L14.5962115,9.99697348 C14.9417992,9.74695222 15.4202947,9.79773182 15.7057097,10.1147172 Z";

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach (var prop in base.OwnEditProperties())
        {
            // Every base property passes through; the "text" one only gets the Label name and
            // label key.
            if (prop.Key == "text")
            {
                prop.Name = "Label";
                prop.LabelKey = "DrawSidebar_Label";
            }
            yield return prop;
        }
        // The decoration line color.
        yield return new ColorEditProperty(
            "decoration",
            "Decoration",
            () => LineDecorationColor,
            color => LineDecorationColor = color,
            null)
        {
            LabelKey = "Toolbar_Label_DecorationColor",
            Group = EditGroup.Text
        };
    }

    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        var canvasScale = TextBaseSymbol.CanvasScale(ctx);
        var introScale = IntroScale(ctx);
        var rawFontSize = EffectiveFloat("fontSize", ctx, FontSize);
        var fontSize = rawFontSize * canvasScale;
        var color = EffectiveColor("color", ctx, Color);
        var fill = EffectiveColor("fill", ctx, FillColor);
        var shine = EffectiveColor("shine", ctx, ShineColor);
        var decoration = EffectiveColor("decoration", ctx, LineDecorationColor);
        var lineSpacing = EffectiveFloat("lineSpacing", ctx, (float)LineSpacing);
        // tabSize equals the font size and sets the padding: 12 px at size 22.
        var tabSize = fontSize;

        using var font = MakeFont(ctx, fontSize);
        var display = DisplayText(ctx);
        // Falls back to an empty path when parsing returns null, so the transforms and bounds
        // below still work.
        using var stopwatch = SKPath.ParseSvgPathData(StopwatchSvg) ?? new SKPath();
        // Shifts the icon up by half its height plus 2 before scaling, so this offset is scaled
        // along with the icon.
        stopwatch.Transform(SKMatrix.CreateTranslation(0, -stopwatch.Bounds.Height / 2 - 2));
        // The icon keeps its native size at font 22 and scale 1, and grows in proportion to both.
        var stopwatchScale = (float)rawFontSize / 22 * canvasScale;
        stopwatch.Transform(SKMatrix.CreateScale(stopwatchScale, stopwatchScale));

        var padding = tabSize * 12 / 22f;
        var lineHeight = TextBaseSymbol.LineHeightPx(fontSize, lineSpacing);

        // widthSize measures the label with " s" appended and sets the box width. imageSize
        // measures the label alone, with padding 2 at font 22, and places the "s" after it.
        var widthSize = TextBaseSymbol.MeasureBlock(TextBaseSymbol.SplitLines(display + " s"), font, fontSize, lineHeight, padding);
        var imageSize = TextBaseSymbol.MeasureBlock(TextBaseSymbol.SplitLines(display), font, fontSize, lineHeight, rawFontSize / 22f * 2f);

        var anchorAbs = AnchorAbs(ctx);
        var animated = AnimatedAnchor(ctx);
        // Terrain mapping premaps the anchor and warps the rounded box
        // and each line's path (whose glyphs follow the curve).
        var layOnTerrain = LayOnTerrain && FieldMapped(ctx);
        var mapping = layOnTerrain ? ctx.FieldMapping : null;
        if (layOnTerrain)
        {
            // Unlike the text symbol, the anchor here is the point itself, and the box is built
            // from it below.
            anchorAbs = PremapAnchor(ctx, mapping!, anchorAbs);
        }
        // The width covers text, icon and four paddings. The height takes widthSize.Y, removes
        // half a line and adds 0.7 of a line: with lineHeight 30 that is -15 + 21, so 6 px more
        // than widthSize.Y.
        var box = new SKRect(
            anchorAbs.X,
            anchorAbs.Y,
            anchorAbs.X + widthSize.X + stopwatch.Bounds.Width + padding * 4,
            anchorAbs.Y + widthSize.Y - lineHeight / 2 + lineHeight / 5 * 3.5f);
        var ang = EffectiveFloat("rotation", ctx, Rotation);
        var boxCenter = new SKPoint(box.MidX, box.MidY);
        // Rotation in the terrain's local frame, before the
        // glyph-following warp (lines fade along the local axis).
        var localRot = layOnTerrain && ang != 0
            ? SKMatrix.CreateRotationDegrees(ang, boxCenter.X, boxCenter.Y)
            : SKMatrix.CreateIdentity();
        using var boxPath = new SKPath();
        boxPath.AddRoundRect(box, 7 * canvasScale, 7 * canvasScale);
        if (layOnTerrain && ang != 0) boxPath.Transform(localRot);
        var warpedBox = layOnTerrain
            ? TerrainMapping.MapCurve(ctx, mapping!, boxPath, 100)
            : boxPath;
        // Disposes the warped outline only when MapCurve returned a new path.
        using var ownedBox = warpedBox != boxPath ? warpedBox : null;

        var spanRect = layOnTerrain ? warpedBox.Bounds : box;
        // The box's top-left corner turned about the box center; it is mapped to device space when
        // the label lies on the terrain.
        var anchorLocal = ang != 0 ? TextBaseSymbol.RotateAround(anchorAbs, boxCenter, ang) : anchorAbs;
        var anchorDev = anchorLocal;
        if (layOnTerrain)
        {
            TerrainMapping.MapPoint(ctx, mapping!, ref anchorDev);
        }

        var save = ctx.Canvas.Save();
        // Non-terrain rotation stays continuous with the outline
        // edits' path rotation; the terrain-following pieces carry
        // orientation through each point's warp instead.
        if (!layOnTerrain && ang != 0)
            ctx.Canvas.RotateDegrees(ang, boxCenter.X, boxCenter.Y);
        if (introScale < 1f)
            ctx.Canvas.Scale(introScale, introScale, anchorDev.X, anchorDev.Y);

        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        var fillAlpha = (byte)Math.Clamp(fill.Alpha * introScale, 0, 255);
        if (fillAlpha > 0)
        {
            paint.Color = fill.WithAlpha(fillAlpha);
            ctx.Canvas.DrawPath(warpedBox, paint);
        }

        // The decorative icon line: stopwatch icon followed by a short bar.
        stopwatch.Transform(SKMatrix.CreateTranslation(anchorAbs.X + padding, anchorAbs.Y + box.Height / 2));
        var decorationAlpha = (byte)Math.Clamp(decoration.Alpha * introScale, 0, 255);
        if (decorationAlpha > 0)
        {
            paint.Color = decoration.WithAlpha(decorationAlpha);
            // The bar starts one padding right of the icon and is padding / 6 wide: 2 px at
            // padding 12.
            var decorationX = stopwatch.Bounds.Right + padding;
            // A thin bar right of the icon, spanning the box height.
            using var decorationRect = new SKPath();
            decorationRect.AddRect(new SKRect(
                decorationX, box.Top,
                decorationX + padding / 6, box.Bottom));
            if (layOnTerrain)
            {
                // Rotate the stroke in its own frame before the warp,
                // so the terrain direction doesn't fight the rotation.
                if (ang != 0) decorationRect.Transform(localRot);
                // Sampled with 40 where the box and text use 100; only a newly returned path is
                // disposed.
                var decPath = TerrainMapping.MapCurve(ctx, mapping!, decorationRect, 40);
                using (decPath != decorationRect ? decPath : null)
                {
                    ctx.Canvas.DrawPath(decPath, paint);
                }
            }
            else
            {
                ctx.Canvas.DrawPath(decorationRect, paint);
            }
        }

        DrawShine(ctx, anchorAbs, introScale, box, warpedBox, shine, layOnTerrain);

        if (TextBaseSymbol.Visible(color))
        {
            // A point 0.7 line heights above the vertical middle; both text lines use it plus one
            // line height as their baseline, which ends 0.3 line heights below the middle. With a
            // middle at 100 and lineHeight 30, the point is 79 and the baseline 109.
            var disappear = anchorAbs.Y + box.Height / 2 - lineHeight / 5f * 3.5f;
            // Elapsed time left-aligned, left edge following the decoration bar.
            var imageAnchor = new SKPoint(stopwatch.Bounds.Right + padding * 1.5f, disappear);
            var widthAnchor = new SKPoint(imageAnchor.X + imageSize.X, disappear);
            var textAlpha = (byte)Math.Clamp(color.Alpha * introScale, 0, 255);
            paint.Style = TextBaseSymbol.Visible(fill) ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
            var textColor = color.WithAlpha(textAlpha);
            // The unit and the icon share this shade, derived by applying WallShade twice to the
            // text color. They keep the text's intro-faded alpha.
            var wallColor = ThreeD.WallShade(ThreeD.WallShade(color)).WithAlpha(textAlpha);
            using var time = new SKPath();
            using (var line = BuildTextLinePath(ctx, display, font, disappear + lineHeight, imageAnchor, padding, box))
            {
                if (layOnTerrain && ang != 0) line.Transform(localRot);
                TextBaseSymbol.AddMapped(time, ctx, mapping, line, layOnTerrain, 100);
            }

            // Trailing unit after the gap.
            using var width = new SKPath();
            using (var line = BuildTextLinePath(ctx, "s", font, disappear + lineHeight, widthAnchor, padding, box))
            {
                if (layOnTerrain && ang != 0) line.Transform(localRot);
                TextBaseSymbol.AddMapped(width, ctx, mapping, line, layOnTerrain, 100);
            }

            // The icon also rides the curve (box-shaped, like the rest).
            if (layOnTerrain && ang != 0) stopwatch.Transform(localRot);
            TextBaseSymbol.AddMapped(width, ctx, mapping, stopwatch, layOnTerrain, 100);

            // When extruded, each path gets its own wall color; otherwise both are drawn with the
            // same paint style.
            if (Extrude)
            {
                TextBaseSymbol.DrawTextWall(ctx.Canvas, time, textColor, canvasScale);
                TextBaseSymbol.DrawTextWall(ctx.Canvas, width, wallColor, canvasScale);
            }
            else
            {
                paint.Color = textColor;
                ctx.Canvas.DrawPath(time, paint);
                paint.Color = wallColor;
                ctx.Canvas.DrawPath(width, paint);
            }
        }

        ctx.Canvas.RestoreToCount(save);

        CacheRenderedOutline(ctx, layOnTerrain ? warpedBox : null);
        CacheRenderedBox(ctx, layOnTerrain ? spanRect : TextBaseSymbol.RotatedAabb(spanRect, ang));
        var topCenter = new SKPoint(box.MidX, box.Top - 0.03f * ctx.CanvasSize.Height);
        var bottomRight = new SKPoint(box.Right, box.Bottom);
        if (ang != 0)
        {
            topCenter = TextBaseSymbol.RotateAround(topCenter, boxCenter, ang);
            bottomRight = TextBaseSymbol.RotateAround(bottomRight, boxCenter, ang);
        }
        var gizmoCorner = bottomRight;
        var gizmoPivot = boxCenter;
        if (layOnTerrain)
        {
            TerrainMapping.MapPoint(ctx, mapping!, ref topCenter);
            TerrainMapping.MapPoint(ctx, mapping!, ref bottomRight);
            TerrainMapping.MapPoint(ctx, mapping!, ref gizmoPivot);
        }
        CacheGizmoAnchors(ctx, anchorDev, gizmoPivot, topCenter, bottomRight, layOnTerrain);
        // Passes the anchor point where the text symbol passes the box corner, since here the box
        // was built from that point.
        CacheScaleFlatSpace(ctx, layOnTerrain ? mapping : null, anchorLocal, gizmoCorner, anchorAbs, animated);
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // The preview box is inset 18% on each side; in a 100x100 preview it runs from 18 to 82.
        var box = new SKRect(
            size.Width * 0.18f, size.Height * 0.18f,
            size.Width * 0.82f, size.Height * 0.82f);
        using var paint = new SKPaint { IsAntialias = true, Color = FillColor };
        var corner = box.Height * 0.22f;
        canvas.DrawRoundRect(box, corner, corner, paint);
        // Only the stopwatch dial — the icon, not the icon + decoration bar.
        using var icon = SKPath.ParseSvgPathData(StopwatchSvg) ?? new SKPath();
        // The icon is sized to 70% of the box height (44.8 px in a 100x100 preview) and centered
        // by its bounds midpoints.
        var scale = box.Height * 0.7f / icon.Bounds.Height;
        icon.Transform(SKMatrix.CreateScale(scale, scale));
        icon.Transform(SKMatrix.CreateTranslation(
            box.MidX - icon.Bounds.MidX,
            box.MidY - icon.Bounds.MidY));
        paint.Color = Color;
        canvas.DrawPath(icon, paint);
    }

    public override DrawingSymbol Clone()
    {
        // LineDecorationColor is set in the initializer, and CopyTextStateTo then copies the
        // shared text state.
        var clone = new TimerTextSymbol { LineDecorationColor = LineDecorationColor };
        CopyTextStateTo(clone);
        return clone;
    }
}
