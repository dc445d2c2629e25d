/*
 * Draws multi-line text inside a parallelogram whose top edge is shifted right, with a coloured
 * slanted band down its left side and a line along its top. Colours, sizes and rotation are first
 * resolved through the render context, and the measured text block then sizes and places the box.
 * Fill, shine, band and text are drawn under a saved canvas state that carries rotation and intro
 * scaling. After restoring, it caches the rotated box and the gizmo anchors. The decoration colour
 * is editable and cloned alongside the shared text state.
 */
using System.Text.Json.Serialization;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

[DrawingSymbolType("SimpleText2DWithTriangle")]
public class TextLeftTriangleSymbol : TextBaseSymbol
{
    private SKColor _decorationColor = new(0, 176, 80, 191);

    public TextLeftTriangleSymbol()
    {
        // The default fill is black at alpha 191, so the box stays partly see-through.
        FillColor = new SKColor(0, 0, 0, 191);
    }

    public SKColor DecorationColor
    {
        get => _decorationColor;
        set => SetField(ref _decorationColor, value);
    }

    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        float scaleBase = CanvasScale(ctx);
        float intro = IntroScale(ctx);
        float fontSize = EffectiveFloat("fontSize", ctx, FontSize);
        SKColor color = EffectiveColor("color", ctx, Color);
        SKColor fillColor = EffectiveColor("fill", ctx, FillColor);
        SKColor shineColor = EffectiveColor("shine", ctx, ShineColor);
        SKColor decorationColor = EffectiveColor("decoration", ctx, DecorationColor);
        float lineSpacing = EffectiveFloat("lineSpacing", ctx, (float)LineSpacing);
        float rotation = EffectiveFloat("rotation", ctx, Rotation);
        float innerFontSize = fontSize * scaleBase;

        using SKFont font = MakeFont(ctx, innerFontSize);
        string[] lines = SplitLines(DisplayText(ctx));
        // decorationWidth is how far the sides slant and decorationOffset is the band's width. For
        // example, fontSize 24 at scale 1 gives a slant of 6, a band of 8 and a lateral gap of 6 +
        // 6 + 8 = 20.
        float decorationWidth = fontSize / 4f * scaleBase;
        float decorationOffset = fontSize / 3f * scaleBase;
        float lateralGap = 6f * scaleBase + decorationWidth + decorationOffset;
        float lineHeight = LineHeightPx(innerFontSize, lineSpacing);
        SKPoint measure = MeasureBlock(lines, font, innerFontSize, lineHeight, lateralGap);
        measure.X += 10f * scaleBase;
        // The box height is the measured block height less half a line height.
        float yOffset = measure.Y - lineHeight / 2f;
        // The width includes the slant so that PlaceBox positions the whole parallelogram, not
        // just its lower edge.
        SKSize dims = new(measure.X + decorationWidth, yOffset);
        SKPoint origin = PlaceBox(AnchorAbs(ctx), dims);

        using SKPath outer = new();
        // The top edge starts decorationWidth to the right of the bottom edge, so both sides lean
        // the same way.
        outer.MoveTo(origin.X + decorationWidth, origin.Y);
        outer.LineTo(origin.X, origin.Y + yOffset);
        outer.LineTo(origin.X + measure.X, origin.Y + yOffset);
        outer.LineTo(origin.X + measure.X + decorationWidth, origin.Y);
        outer.Close();
        // These bounds are the rotation pivot, are passed to shine and text drawing, and are the
        // source of the cached box and anchors.
        SKRect bounds = outer.Bounds;

        // Rotation and intro scaling are undone at RestoreToCount, so the cached box is built from
        // unrotated bounds and rotated separately.
        int saved = ctx.Canvas.Save();
        if (rotation != 0)
            ctx.Canvas.RotateDegrees(rotation, bounds.MidX, bounds.MidY);
        // The intro grows the box out from its top-left origin.
        if (intro < 1f)
            ctx.Canvas.Scale(intro, intro, origin.X, origin.Y);

        using SKPaint paint = new() { IsAntialias = true };
        if (Visible(fillColor))
        {
            paint.Style = SKPaintStyle.Fill;
            paint.Color = fillColor;
            ctx.Canvas.DrawPath(outer, paint);
        }

        DrawShine(ctx, origin, intro, bounds, outer, shineColor);

        if (Visible(decorationColor))
        {
            byte alpha = decorationColor.Alpha;
            using SKPath stripe = new();
            stripe.MoveTo(origin.X + decorationWidth, origin.Y);
            stripe.LineTo(origin.X, origin.Y + yOffset);
            stripe.LineTo(origin.X + decorationOffset, origin.Y + yOffset);
            stripe.LineTo(origin.X + decorationOffset + decorationWidth, origin.Y);
            stripe.Close();

            paint.Style = SKPaintStyle.StrokeAndFill;
            paint.StrokeWidth = 0.041666668f * scaleBase;
            paint.Color = decorationColor.WithAlpha(alpha);
            ctx.Canvas.DrawPath(stripe, paint);

            // The top line reuses the band's paint with a thicker stroke.
            paint.StrokeWidth = 2f * scaleBase;
            ctx.Canvas.DrawLine(
                new SKPoint(origin.X + decorationWidth, origin.Y),
                new SKPoint(origin.X + measure.X + decorationWidth, origin.Y),
                paint);
            // The stroke width is reset so the text paint does not inherit the 2px stroke.
            paint.StrokeWidth = 0;
        }

        if (Visible(color))
        {
            paint.Style = SKPaintStyle.Fill;
            paint.Color = color;
            // The text starts after the band, at decorationOffset from the left.
            SKPoint textOrigin = new(origin.X + decorationOffset, origin.Y);
            for (int index = 0; index < lines.Length; index++)
            {
                // Line i has its baseline (i + 1) line heights below the top, so with a 30px line
                // height the baselines fall at 30, 60 and so on.
                float baseline = origin.Y + lineHeight * (index + 1);
                using SKPath textPath = BuildTextLinePath(ctx, lines[index], font, baseline, textOrigin, lateralGap / 2f, bounds);
                ctx.Canvas.DrawPath(textPath, paint);
            }
        }

        ctx.Canvas.RestoreToCount(saved);
        CacheRenderedBox(ctx, RotatedAabb(bounds, rotation));

        SKPoint center = new(bounds.MidX, bounds.MidY);
        SKPoint left = new(bounds.Left, bounds.Top);
        // The top anchor sits 3% of the canvas height above the box.
        SKPoint top = new(bounds.MidX, bounds.Top - 0.03f * ctx.CanvasSize.Height);
        SKPoint right = new(bounds.Right, bounds.Bottom);
        // The anchors are turned about the box centre so they match the rotated drawing.
        if (rotation != 0)
        {
            left = RotateAround(left, center, rotation);
            top = RotateAround(top, center, rotation);
            right = RotateAround(right, center, rotation);
        }
        CacheGizmoAnchors(ctx, left, center, top, right);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        // The base properties come first, then the decoration colour in the text group.
        foreach (EditProperty item in base.OwnEditProperties()) yield return item;
        yield return new ColorEditProperty("decoration", "Decoration",
            () => DecorationColor, color => DecorationColor = color)
        { LabelKey = "Toolbar_Label_DecorationColor", Group = EditGroup.Text };
    }

    public override DrawingSymbol Clone()
    {
        // DecorationColor is set here because CopyTextStateTo copies only the shared text state.
        TextLeftTriangleSymbol clone = new()
        {
            DecorationColor = DecorationColor
        };
        CopyTextStateTo(clone);
        return clone;
    }
}
