using System;
using System.Collections.Generic;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

/// <summary>
/// The "Text and Number" symbol: a green number badge on a black skewed block, with a single-row
/// text to the right of the badge. Two independent texts (main text, number) share one form, fill,
/// outline and shine.
/// </summary>
[DrawingSymbolType("SimpleText2DAndNumber")]
public sealed class TextAndNumberSymbol : TextBaseSymbol
{
    /// <summary>
    /// Shear angle in radians, used for both the badge rectangle and the text lozenge so that their
    /// sides stay parallel.
    /// </summary>
    private const float ShearAngle = 0.5f;

    /// <summary>
    /// Defaults to "1". The setter turns null into "" so that the flatten and length checks in
    /// DrawMain never see null.
    /// </summary>
    private string _numberAsText = "1";
    private SKColor _numberColor = SKColors.White;
    private SKColor _numberBackground = new(0x00, 0xB0, 0x50, 255);

    /// <summary>
    /// These defaults are set here, but CopyTextStateTo may overwrite them on a clone.
    /// </summary>
    public TextAndNumberSymbol()
    {
        // Black fill at 75%, centred text.
        FillColor = new SKColor(0x00, 0x00, 0x00, 191);
        TextAlignment = nameof(TextAlignmentKind.Center);
        Text = "Text";
    }

    /// <summary>The number shown in the badge.</summary>
    public string NumberAsText
    {
        get => _numberAsText;
        // Null is stored as an empty string. An empty number skips the badge text but still draws
        // the badge shape.
        set => SetField(ref _numberAsText, value ?? "");
    }

    /// <summary>Number badge text colour.</summary>
    public SKColor NumberColor
    {
        get => _numberColor;
        set => SetField(ref _numberColor, value);
    }

    /// <summary>Number badge background colour.</summary>
    public SKColor NumberBackground
    {
        get => _numberBackground;
        set => SetField(ref _numberBackground, value);
    }

    /// <summary>
    /// Both texts are drawn as a single row. CRLF is replaced before LF so that a Windows line
    /// break becomes one space, not two.
    /// </summary>
    private static string Flatten(string text) =>
        string.IsNullOrEmpty(text) ? "" : text.Replace("\r\n", " ").Replace("\n", " ");

    /// <summary>Shear a point by <see cref="ShearAngle"/> radians about an origin.</summary>
    private static SKPoint Shear(SKPoint point, SKPoint origin)
    {
        // Cos and sin are recomputed on every call. With a 0.5 rad angle they are about 0.878 and
        // 0.479.
        var cos = (float)Math.Cos(ShearAngle);
        var sin = (float)Math.Sin(ShearAngle);
        float x = point.X - origin.X, y = point.Y - origin.Y;
        // The X term mixes x and y, while the Y term uses only y: (y*sin)+(y*cos). A point on the
        // origin's row (y = 0) therefore keeps its Y and only has its X scaled by cos.
        return new SKPoint((x * cos) - (y * sin) + origin.X, (y * sin) + (y * cos) + origin.Y);
    }

    /// <summary>Intersection of the infinite lines through (p1,p2) and (p3,p4); Empty when parallel.</summary>
    private static SKPoint Intersect(SKPoint p1, SKPoint p2, SKPoint p3, SKPoint p4)
    {
        // A vertical line (p2.X == p1.X) makes the slope infinite, and the result becomes NaN or
        // infinity rather than Empty.
        float m1 = (p2.Y - p1.Y) / (p2.X - p1.X);
        float q1 = p1.Y - (m1 * p1.X);
        float m2 = (p4.Y - p3.Y) / (p4.X - p3.X);
        float q2 = p3.Y - (m2 * p3.X);
        // Empty is returned only when the slopes are equal within float.Epsilon, so near-parallel
        // lines can give far-off points.
        if (Math.Abs(m1 - m2) < float.Epsilon) return SKPoint.Empty;
        float x = (q2 - q1) / (m1 - m2);
        return new SKPoint(x, (m1 * x) + q1);
    }

    /// <summary>Darken a colour by <paramref name="factor"/> (same idiom as <see cref="TextSymbol"/>).</summary>
    private static SKColor Dim(SKColor color, float factor) => new(
        (byte)Math.Clamp(color.Red * (1 + factor), 0, 255),
        (byte)Math.Clamp(color.Green * (1 + factor), 0, 255),
        (byte)Math.Clamp(color.Blue * (1 + factor), 0, 255));

    public override void DrawMain(RenderContext ctx)
    {
        // Called before any effective values are read. It is presumably needed so that animated
        // properties resolve against this frame's time.
        ClockFor(ctx);
        float scale = CanvasScale(ctx);
        float intro = IntroScale(ctx);

        // Each Effective* call takes the animated value for its key and falls back to the stored
        // property. The keys match the EditProperty ids below.
        float effSize = EffectiveFloat("fontSize", ctx, FontSize);
        var effForm = EffectiveColor("color", ctx, Color);
        var effFill = EffectiveColor("fill", ctx, FillColor);
        var effNumberColor = EffectiveColor("numberColor", ctx, NumberColor);
        var effNumberFill = EffectiveColor("numberFill", ctx, NumberBackground);
        var effShine = EffectiveColor("shine", ctx, ShineColor);

        float pxSize = effSize * scale;
        using var textFont = MakeFont(ctx, pxSize);
        // The badge number is drawn 1.3 times larger than the main text, and bold.
        using var numberFont = MakeFont(ctx, pxSize * 1.3f);
        numberFont.Embolden = true;

        // Resolve the expressions and collapse newlines: both texts are a single row.
        string text = Flatten(DisplayText(ctx));
        string number = Flatten(EffectiveText("number", ctx, NumberAsText));

        // One line advance at this size. For example, 18 px at spacing 1 gives 23.4 px.
        float lineAdvance = pxSize * 1.3f * (float)LineSpacing;
        float padding = 16 * scale;
        float scaleSep = pxSize / 2;
        float topShift = pxSize / 3;

        // Measure the texts, give the main text at least three sizes of width, and space for the
        // number beside it.
        var textSize = MeasureRow(text, textFont, pxSize * 3, padding + 10);
        var numberSize = MeasureRow(number, numberFont, 0, padding);
        // This adds one number-font size of width after the padding, so the badge never hugs the
        // lozenge text.
        numberSize.X += numberFont.Size;          // extra breathing room between the badge and the text

        var anchor = AnchorAbs(ctx);
        // The save count is restored at the end. This undoes the intro scale and any other canvas
        // changes as a unit.
        int save = ctx.Canvas.Save();
        // Intro scaling happens around the anchor, so the symbol grows out of its placement point.
        if (intro < 1f)
            ctx.Canvas.Scale(intro, intro, anchor.X, anchor.Y);

        using var paint = new SKPaint { IsAntialias = true };
        using var outline = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Stroke, StrokeWidth = 0 };

        // --- The skewed "stamp": a rectangle for the number, a lozenge for the text ---
        float numberHalf = numberSize.Y / 1.3f;
        var numberRect = new[]
        {
            new SKPoint(anchor.X + scaleSep, anchor.Y - topShift),
            new SKPoint(anchor.X + scaleSep, anchor.Y + (numberHalf - (lineAdvance / 2)) + topShift),
            new SKPoint(anchor.X + numberSize.X + scaleSep, anchor.Y + (numberHalf - (lineAdvance / 2)) + topShift),
            new SKPoint(anchor.X + numberSize.X + scaleSep, anchor.Y - topShift),
        };
        // The corners are overwritten in place. All later geometry reads the sheared corners.
        for (int i = 0; i < 4; i++)
            numberRect[i] = Shear(numberRect[i], anchor);      // in place: read corners back via numberRect
        using (var path = new SKPath())
        {
            path.AddPoly(numberRect, close: true);
            paint.Style = SKPaintStyle.Fill;
            paint.Color = effNumberFill;

            // Badge background: a vertical fade from the chosen colour to a darker shade of it.
            using var fade = SKShader.CreateLinearGradient(numberRect[0], numberRect[2],
                new[] { paint.Color, Dim(paint.Color, -0.4f).WithAlpha(paint.Color.Alpha) },
                null, SKShaderTileMode.Clamp);
            paint.Shader = fade;
            ctx.Canvas.DrawPath(path, paint);
            // The shader is cleared before stroking, and every later fill uses a plain colour.
            paint.Shader = null;
            ctx.Canvas.DrawPath(path, outline);
        }

        float number2w = textSize.Y - (lineAdvance / 2);       // lozenge height
        float number3w = textSize.X + scaleSep + numberSize.X; // full width: row one plus the badge
        var numberLozenge = new[]
        {
            anchor,
            new SKPoint(anchor.X, anchor.Y + number2w),
            new SKPoint(anchor.X + number3w, anchor.Y + number2w),
            new SKPoint(anchor.X + number3w, anchor.Y),
        };

        // Shearing narrows the lozenge; widen its right side back to the unsheared width.
        float diff = numberLozenge[3].X - numberLozenge[0].X;
        for (int i = 0; i < 4; i++)
            numberLozenge[i] = Shear(numberLozenge[i], anchor);
        float diffSkewed = numberLozenge[3].X - numberLozenge[0].X;
        if (diff > diffSkewed)
        {
            numberLozenge[3].X += diff - diffSkewed;
            numberLozenge[2].X += diff - diffSkewed;
        }

        // Where the lozenge's top and bottom edges cross the badge's sides.
        var v1 = Intersect(numberLozenge[0], numberLozenge[3], numberRect[0], numberRect[1]);
        var v2 = Intersect(numberLozenge[1], numberLozenge[2], numberRect[0], numberRect[1]);
        var v3 = Intersect(numberLozenge[1], numberLozenge[2], numberRect[2], numberRect[3]);
        var v4 = Intersect(numberLozenge[0], numberLozenge[3], numberRect[2], numberRect[3]);

        // A fill that is not visible gets alpha 0, so only the outline shows.
        byte textAlpha = Visible(effFill) ? effFill.Alpha : (byte)0;
        using (var leftMain = new SKPath())
        using (var rightMain = new SKPath())
        {
            leftMain.MoveTo(numberLozenge[0]);
            leftMain.LineTo(numberLozenge[1]);
            leftMain.LineTo(v2);
            leftMain.LineTo(v1);
            leftMain.Close();
            rightMain.MoveTo(v4);
            rightMain.LineTo(v3);
            rightMain.LineTo(numberLozenge[2]);
            rightMain.LineTo(numberLozenge[3]);
            rightMain.Close();

            paint.Style = SKPaintStyle.Fill;
            paint.Color = effFill.WithAlpha(textAlpha);
            ctx.Canvas.DrawPath(leftMain, paint);
            ctx.Canvas.DrawPath(rightMain, paint);
            ctx.Canvas.DrawPath(leftMain, outline);
            ctx.Canvas.DrawPath(rightMain, outline);
        }

        // The seam pieces are filled and stroked in black at the background's alpha.
        byte formAlpha = effFill.Alpha;
        paint.Style = SKPaintStyle.StrokeAndFill;
        paint.Color = SKColors.Black.WithAlpha(formAlpha);

        // Bridge the seam between the badge and the lower edge of the text lozenge.
        using (var bridge = new SKPath())
        {
            bridge.MoveTo(numberLozenge[1]);
            bridge.LineTo(numberRect[1]);
            var bridgeMeet = Intersect(numberLozenge[1], numberLozenge[2], numberRect[0], numberRect[1]);
            // The bridge falls back to a two-point path (a line) when the edges are parallel.
            if (bridgeMeet != SKPoint.Empty) bridge.LineTo(bridgeMeet);
            bridge.Close();
            ctx.Canvas.DrawPath(bridge, paint);
        }

        using (var notch = new SKPath())
        {
            notch.MoveTo(numberRect[3]);
            // The 10 is a fixed pixel offset and does not scale with the canvas.
            notch.LineTo(numberRect[3].X + 10, numberLozenge[0].Y);
            var notchMeet = Intersect(numberLozenge[0], numberLozenge[3], numberRect[2], numberRect[3]);
            if (notchMeet != SKPoint.Empty) notch.LineTo(notchMeet);
            notch.Close();
            ctx.Canvas.DrawPath(notch, paint);
        }

        // A dark wedge tucked under the badge, its point at the level of the badge's bottom corner.
        float half = pxSize * 1.2f;
        var meet = Intersect(numberLozenge[1], numberLozenge[2], numberRect[2], numberRect[3]);
        // Half the horizontal distance from the badge's right edge to the lozenge's bottom-right
        // corner. It shifts the wedge toward the middle of that gap.
        float wedgeCentre = (numberLozenge[2].X - meet.X) / 2;
        SKRect wedgeBounds;
        using (var path = new SKPath())
        {
            // The wedge is opaque black, regardless of the fill alpha set above.
            paint.Color = SKColors.Black;
            path.MoveTo(meet.X - half + wedgeCentre, meet.Y);
            path.LineTo(meet.X + wedgeCentre, numberRect[2].Y);
            path.LineTo(meet.X + half + wedgeCentre, meet.Y);
            path.Close();
            ctx.Canvas.DrawPath(path, paint);
            wedgeBounds = path.Bounds;
        }

        // A black triangle along the main text's right edge.
        SKRect joinBounds;
        using (var path = new SKPath())
        {
            path.MoveTo(numberLozenge[3]);
            path.LineTo(numberLozenge[2]);
            path.LineTo(numberLozenge[2].X - 5, numberLozenge[2].Y);
            path.Close();
            ctx.Canvas.DrawPath(path, paint);
            joinBounds = path.Bounds;
        }

        // --- Drop shine over the combined shape, then cache the gizmo box ---
        using (var combined = new SKPath())
        {
            combined.AddPoly(numberRect, close: true);
            combined.AddPoly(numberLozenge, close: true);
            // The shine covers only the badge and the lozenge, not the wedge or the triangle.
            DrawShine(ctx, anchor, intro, combined.Bounds, combined, effShine, false);

            // The box also covers the wedge and the triangle drawn outside the two stamps
            var box = combined.Bounds;
            // The cached box is used for hit-testing and gizmos. It must include the wedge and the
            // triangle drawn outside the stamps.
            box.Union(wedgeBounds);
            box.Union(joinBounds);

            CacheRenderedBox(ctx, box);
            // The rotation gizmo sits 3% of the canvas height above the box.
            CacheGizmoAnchors(ctx, new SKPoint(box.Left, box.Top), new SKPoint(box.MidX, box.MidY),
                new SKPoint(box.MidX, box.Top - 0.03f * ctx.CanvasSize.Height), new SKPoint(box.Right, box.Bottom), false);
        }

        // --- Texts: the badge number first, then the main text ---
        if (Visible(effNumberColor) && number.Length > 0)
        {
            // The diagonals of the sheared badge cross at its centre, which is where the number is
            // centred.
            var centerPos = Intersect(numberRect[0], numberRect[2], numberRect[1], numberRect[3]);
            var numberRow = MeasureRow(number, numberFont, 0, 0);
            paint.Style = SKPaintStyle.Fill;
            paint.Color = effNumberColor;
            // Raising the baseline by an eighth of the row height roughly centres the glyphs
            // vertically.
            ctx.Canvas.DrawText(number, centerPos.X - (numberRow.X / 2), centerPos.Y + (numberRow.Y / 8), numberFont, paint);
        }

        if (Visible(effForm) && text.Length > 0)
        {
            // The text is centred in the lozenge part to the right of the badge. Its centre is
            // where the diagonals of that part cross.
            var start = Intersect(numberLozenge[0], numberLozenge[3], numberRect[2], numberRect[3]);
            var end = Intersect(numberLozenge[1], numberLozenge[2], numberRect[2], numberRect[3]);
            var center = Intersect(start, numberLozenge[2], end, numberLozenge[3]);
            // This uses the same minimum width as the layout, so a short text is centred within
            // the 3*pxSize floor.
            var totalSize = MeasureRow(text, textFont, pxSize * 3, 0);

            float startX = center.X - (totalSize.X / 2);
            // Alignment only nudges the centred text by one padding. The comparison ignores case,
            // and any other value leaves the text centred.
            switch (EffectiveText("align", ctx, TextAlignment).ToLowerInvariant())
            {
                case "left": startX -= padding; break;
                case "right": startX += padding; break;
            }

            paint.Style = SKPaintStyle.Fill;
            paint.Color = effForm;
            ctx.Canvas.DrawText(text, startX, center.Y + (totalSize.Y / 8), textFont, paint);
        }

        ctx.Canvas.RestoreToCount(save);
    }

    /// <summary>Measure one text row: width (floored at <paramref name="minWidth"/>, plus padding) and height.</summary>
    private SKPoint MeasureRow(string text, SKFont font, float minWidth, float rightPad)
    {
        // This matches the line-advance formula used in DrawMain for the given font.
        var metrics = font.Size * 1.3f * (float)LineSpacing;
        float text2w = (string.IsNullOrEmpty(text) ? 0 : font.MeasureText(text)) + rightPad;
        // The minimum includes rightPad, so the padding is never absorbed by the floor. A zero
        // minWidth disables the floor.
        if (minWidth > 0) text2w = Math.Max(minWidth + rightPad, text2w);
        // For example, 18 px at spacing 1 gives 1.5 * 23.4 = 35.1 px.
        return new SKPoint(text2w, 1.5f * metrics); // y is one and a half line advances
    }

    /// <summary>Scaled by distance, like a text: the shape is drawn from its top-left anchor.</summary>
    protected override bool RotationAffectsDrawing => false;

    public override IEnumerable<EditHandle> GetHandles()
    {
        // Only scaling is offered, consistent with rotation having no effect on drawing.
        yield return ScaleHandle();
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new EditProperty<string>(EditPropertyKind.Text, "text", "Text",
            () => Text, v => Text = v)
        { LabelKey = "DrawSidebar_Text", Group = EditGroup.Text };

        yield return new EditProperty<string>(EditPropertyKind.Text, "number", "Number",
            () => NumberAsText, v => NumberAsText = v)
        { LabelKey = "DrawSidebar_Number", Group = EditGroup.Number };

        yield return new ColorEditProperty("color", "Text color",
            () => Color, c => Color = c)
        { LabelKey = "Toolbar_Label_TextColor", Group = EditGroup.Text };

        yield return new ColorEditProperty("fill", "Background",
            () => FillColor, c => FillColor = c)
        { LabelKey = "Toolbar_Label_TextBackground", Group = EditGroup.Text };

        yield return new ColorEditProperty("numberColor", "Number color",
            () => NumberColor, c => NumberColor = c)
        { LabelKey = "Toolbar_Label_NumberColor", Group = EditGroup.Number };

        yield return new ColorEditProperty("numberFill", "Number background",
            () => NumberBackground, c => NumberBackground = c)
        { LabelKey = "Toolbar_Label_NumberBackground", Group = EditGroup.Number };

        yield return new ColorEditProperty("shine", "Shine",
            () => ShineColor, c => ShineColor = c)
        { LabelKey = "Toolbar_Label_ShineColor", Group = EditGroup.Text };

        yield return new NumberEditProperty("fontSize", "Font size",
            () => FontSize, v => FontSize = (float)v, 6, 120, FontSizePresets)
        { LabelKey = "DrawSidebar_Size", Group = EditGroup.Text };

        yield return new EnumEditProperty("font", "Font",
            () => FontFamily, v => FontFamily = v, FontOptions, valuesAreFonts: true)
        { Display = ResolveFontFamily, LabelKey = "DrawSidebar_Font", Group = EditGroup.Text };

        yield return new EditProperty<bool>(EditPropertyKind.Toggle, "bold", "Bold",
            () => Bold, v => Bold = v)
        { LabelKey = "DrawSidebar_Bold", Group = EditGroup.Text };

        yield return new EditProperty<bool>(EditPropertyKind.Toggle, "italic", "Italic",
            () => Italic, v => Italic = v)
        { LabelKey = "DrawSidebar_Italic", Group = EditGroup.Text };

        yield return new EnumEditProperty("align", "Alignment",
            () => TextAlignment, v => TextAlignment = v, AlignmentOptions, false, true)
        { LabelKey = "DrawSidebar_Alignment", Group = EditGroup.Text };
    }

    /// <summary>Keep the number a reset restores to the default, not to wherever the drag started.</summary>
    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        // The copy happens only when the blank is the same type. Otherwise the current number is
        // kept.
        if (blank is TextAndNumberSymbol fresh)
            NumberAsText = fresh.NumberAsText;
    }

    public override DrawingSymbol Clone()
    {
        var clone = new TextAndNumberSymbol
        {
            NumberAsText = NumberAsText,
            NumberColor = NumberColor,
            NumberBackground = NumberBackground,
        };
        // This runs after the initializer, so the shared text, colour and font state comes from
        // the base copy.
        CopyTextStateTo(clone);
        return clone;
    }
}
