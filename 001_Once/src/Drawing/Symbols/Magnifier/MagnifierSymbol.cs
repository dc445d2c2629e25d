using System;
using System.Collections.Generic;
using SkiaSharp;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;

namespace Once.Drawing.Symbols.Magnifier;

/// <summary>
/// The Magnifier drawing tool — a ring that shows the underlying image
/// magnified about its own position, letting audiences see details.
/// </summary>
[DrawingSymbolType("Magnifier")]
public class MagnifierSymbol : TrackedBoxSymbol, IBackgroundAware, ISubjectSized
{
    private SKBitmap _background; // explicitly supplied background; falls back to the render context's base image
    private SKColor _color = new SKColor(255, 255, 0, 255);
    private float _zoomSize = 2f;

    /// <summary>
    /// Factor by which the shape extends beyond the zoomed subject's span.
    /// </summary>
    public const float SubjectMargin = 1.1f;

    /// <summary>
    /// Largest fraction of the frame a subject-sized shape may occupy.
    /// </summary>
    public const float MaxSubjectSide = 0.6f;

    /// <summary>
    /// Canvas height at which the pixel measures below apply unscaled.
    /// </summary>
    private const float ReferenceHeight = 828f;

    /// <summary>
    /// Distance between the outer and inner ring outlines, at
    /// <see cref="ReferenceHeight"/>.
    /// </summary>
    private const float RingInsetPx = 4f;

    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    public float ZoomSize
    {
        get => _zoomSize;
        // Zoom below 1 would shrink the image, so values are clamped to at least 1.
        set => SetField(ref _zoomSize, Math.Max(1f, value));
    }

    public void SetBackground(SKBitmap background) => _background = background;

    public void SizeToSubject(SKSize? subjectRel, float canvasAspect)
    {
        // A zero or negative aspect falls back to 16:9.
        float aspect = canvasAspect > 0 ? canvasAspect : UnsizedAspect;
        float side = UnsizedSide;
        if (subjectRel is { } subject)
        {
            // How the subject spans the square differs per shape.
            float span = SubjectSpan(subject.Width,
                                     Math.Max(1e-6f, subject.Height / aspect));
            // 1.1 × the zoomed span plus the ring's inset and the shape's
            // corner padding, capped at 60 % of the frame.
            float inset = 2f * (RingInsetPx + InnerCornerCutPx)
                        / ReferenceHeight / aspect;
            // Example at aspect 16/9 for the round ring: a 0.1 × 0.1 subject spans about 0.1033,
            // and at zoom 2 that gives 0.227 plus the inset, below the cap of 0.6 × 0.5625 =
            // 0.3375.
            side = MathF.Min(SubjectMargin * span * ZoomSize + inset,
                             MaxSubjectSide * MathF.Min(1f, 1f / aspect));
        }
        // Height is side × aspect, so the shape is square in pixels.
        Size = new SKSize(side, side * aspect);
    }

    /// <summary>
    /// The largest span of the subject the shape must cover within its own
    /// square (diagonal for the round ring).
    /// </summary>
    protected virtual float SubjectSpan(float width, float height)
        => MathF.Sqrt(width * width + height * height);

    /// <summary>
    /// Padding the shape needs beyond the subject's span, at
    /// <see cref="ReferenceHeight"/>.
    /// </summary>
    protected virtual float InnerCornerCutPx => 0f;

    public SKPath VisibleOutline(SKSize canvasSize)
    {
        // Returns the inner outline in coordinates relative to the centre, the same area the
        // magnified image is clipped to.
        float canvasScale = canvasSize.Height / ReferenceHeight;
        float halfWidth = Size.Width * canvasSize.Width / 2;
        float halfHeight = Size.Height * canvasSize.Height / 2;
        float ringInset = RingInsetPx * canvasScale;
        return BuildShape(halfWidth - ringInset, halfHeight - ringInset, canvasScale);
    }

    public override bool SupportsChromaKey => false;

    /// <summary>
    /// Position of the shine along the shape's outline, as a fraction of its length.
    /// </summary>
    protected virtual float ShinePathFraction => 7f / 8f;

    /// <param name="halfWidth">Half the shape's width in pixels.</param>
    /// <param name="halfHeight">Half the shape's height in pixels.</param>
    /// <param name="canvasScale">Canvas scale (canvasHeight / 828), for
    /// measures scaling with the window.</param>
    protected virtual SKPath BuildShape(float halfWidth, float halfHeight, float canvasScale)
    {
        var path = new SKPath();
        path.AddOval(new SKRect(-halfWidth, -halfHeight, halfWidth, halfHeight));
        return path;
    }

    /// <summary>
    /// The magnifier animates continuously.
    /// </summary>
    public override bool RequestsRepaint(double clock) => true;

    public override void DrawMain(RenderContext ctx)
    {
        var color = EffectiveColor("color", ctx, _color);
        float zoom = EffectiveFloat("zoom", ctx, _zoomSize);
        float canvasScale = ctx.CanvasSize.Height / ReferenceHeight;
        var center = CenterAbs(ctx);
        var half = HalfSizePx(ctx);

        var canvas = ctx.Canvas;
        canvas.Save();
        canvas.Translate(center.X, center.Y);

        // The outer outline and the inner one inset by the ring width; the
        // magnified image is clipped to the inner one.
        using var outerPath = BuildShape(half.X, half.Y, canvasScale);
        using var innerPath = BuildShape(
            half.X - RingInsetPx * canvasScale,
            half.Y - RingInsetPx * canvasScale, canvasScale);
        var background = _background ?? ctx.BaseImage;
        // With no background, or a zoom of zero, only the rings, glass and pointer are drawn.
        if (background != null && zoom > 0)
        {
            canvas.Save();
            canvas.ClipPath(innerPath, SKClipOperation.Intersect);
            // The zoomed source rect is centred on the ring's position in
            // the image.
            float sx = background.Width / ctx.CanvasSize.Width;
            float sy = background.Height / ctx.CanvasSize.Height;
            // Zoom 2 with half size 40 px takes a source of ±20 px around the centre and stretches
            // it to ±40 px.
            var src = new SKRect(
                (center.X - half.X / zoom) * sx, (center.Y - half.Y / zoom) * sy,
                (center.X + half.X / zoom) * sx, (center.Y + half.Y / zoom) * sy);
            var dest = new SKRect(-half.X, -half.Y, half.X, half.Y);
            // A light solid blur softens the scaled-up pixels at the clip edge.
            using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Solid, 2f);
            using var paint = new SKPaint { IsAntialias = true, MaskFilter = blur };
            canvas.DrawBitmap(background, src, dest, paint);
            canvas.Restore();
        }
        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Color = color,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f * canvasScale,
        };
        canvas.DrawPath(outerPath, stroke);
        stroke.StrokeWidth = 1.5f * canvasScale;
        canvas.DrawPath(innerPath, stroke);

        // The glass, clipped to the inner shape.
        canvas.Save();
        canvas.ClipPath(innerPath, SKClipOperation.Intersect);
        DrawGlassEffect(canvas, half, innerPath, canvasScale);
        canvas.Restore();

        // The orbiting pointer rides the inner shape, one round every four
        // seconds.
        float repeatPercentage = (float)(AmbientAnimationTime(ctx) % 4 / 4);
        DrawOrbitingPointer(canvas, color, innerPath, repeatPercentage, canvasScale);

        canvas.Restore();
    }

    /// <summary>
    /// The glass: a radial gradient from transparent in the centre to a
    /// faint white at the edge, under a blurred shine — a stroked band
    /// along the shape's outline, lit by a second radial gradient centred
    /// at <see cref="ShinePathFraction"/> of the outline.
    /// </summary>
    private void DrawGlassEffect(SKCanvas canvas, SKPoint half, SKPath innerPath, float canvasScale)
    {
        float maxRadius = Math.Max(half.X, half.Y);
        using var glassPaint = new SKPaint { IsAntialias = true };
        using var glassShader = SKShader.CreateRadialGradient(
            new SKPoint(0, 0), maxRadius,
            new[] { SKColors.White.WithAlpha(0), SKColors.White.WithAlpha(0), SKColors.White.WithAlpha(60) },
            new[] { 0f, 0.75f, 1f }, SKShaderTileMode.Clamp);
        glassPaint.Shader = glassShader;
        canvas.DrawPath(innerPath, glassPaint);

        // The shine is an 18-px stroke around an inset outline.
        using var shineStroke = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 18f * canvasScale,
        };
        // The shine outline is inset a fixed 10 px, not scaled with the canvas.
        using var shinePath = BuildShape(half.X - 10f, half.Y - 10f, canvasScale);
        using var pathMeasure = new SKPathMeasure(shinePath, false, 1f);
        // The shine gradient centres at the chosen fraction of the outline; 7/8 for the oval, 0.5
        // for the rounded square.
        var shinePoint = pathMeasure.GetPosition(pathMeasure.Length * ShinePathFraction);
        using var shineFilter = SKImageFilter.CreateBlur(4f * canvasScale, 4f * canvasScale);
        glassPaint.ImageFilter = shineFilter;
        using var shineShader = SKShader.CreateRadialGradient(
            shinePoint, maxRadius,
            new[] { SKColors.White.WithAlpha(85), SKColors.White.WithAlpha(85), SKColors.White.WithAlpha(0) },
            new[] { 0f, 0.5f, 1f }, SKShaderTileMode.Clamp);
        glassPaint.Shader = shineShader;
        using var shinePolygon = shineStroke.GetFillPath(shinePath) ?? new SKPath();
        // Room for the blur around the shine.
        var maskBounds = shinePolygon.Bounds;
        // Inflated by three times the 4-px blur radius so the blur is not cut off at the edge of
        // the band.
        maskBounds.Inflate(12f * canvasScale, 12f * canvasScale);
        SoftBlur.Draw(canvas, maskBounds, 4f * canvasScale,
            c => c.DrawPath(shinePolygon, glassPaint));
    }

    /// <summary>
    /// A small triangular pointer riding the shape's outline at the given
    /// progress, rotated along its tangent.
    /// </summary>
    private void DrawOrbitingPointer(SKCanvas canvas, SKColor color, SKPath ring, float progress, float canvasScale)
    {
        using var pathMeasure = new SKPathMeasure(ring, false, 1f);
        float distance = pathMeasure.Length * progress;
        // An empty or zero-length outline gives no position, and no pointer is drawn.
        if (!pathMeasure.GetPositionAndTangent(distance, out var position, out var tangent))
            return;
        using var arrow = new SKPath();
        arrow.MoveTo(0, 3f * canvasScale);
        arrow.LineTo(-5f * canvasScale, 3f * canvasScale);
        arrow.LineTo(0, 9f * canvasScale);
        arrow.LineTo(5f * canvasScale, 3f * canvasScale);
        arrow.Close();
        // Rotate first and then translate, so the pointer turns about its own origin before being
        // placed on the outline.
        arrow.Transform(SKMatrix.CreateRotation(MathF.Atan2(tangent.Y, tangent.X)));
        arrow.Transform(SKMatrix.CreateTranslation(position.X, position.Y));
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = color };
        canvas.DrawPath(arrow, paint);
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // The shape's outline with the zoom ratio as a caption inside it.
        var color = _color.Alpha > 1 ? _color : new SKColor(255, 255, 0, 255);
        float halfWidth = size.Width * 0.36f;
        float halfHeight = size.Height * 0.36f;
        float canvasScale = size.Height / ReferenceHeight;
        canvas.Save();
        canvas.Translate(size.Width / 2, size.Height / 2);
        using var ring = BuildShape(halfWidth, halfHeight, canvasScale);
        using var stroke = new SKPaint
        {
            IsAntialias = true,
            Color = color,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Preview.Px(size, 2f),
        };
        canvas.DrawPath(ring, stroke);
        // The zoom ratio, shrunk to fit inside the shape.
        string label = (ZoomSize % 1 == 0 ? ((int)ZoomSize).ToString() : ZoomSize.ToString("0.#")) + "x";
        using var font = new SKFont(Typefaces.Get("Arial", false, false), size.Height / 2f);
        using var textPaint = new SKPaint { IsAntialias = true, Color = color };
        float labelWidth = font.MeasureText(label, textPaint);
        float maxWidth = 1.5f * halfWidth;
        // The font shrinks in proportion so the label fits within 1.5 × the half width.
        if (labelWidth > maxWidth) font.Size *= maxWidth / labelWidth;
        // An offset of a third of the font size roughly centres the glyphs vertically.
        canvas.DrawText(label, 0, font.Size / 3f, SKTextAlign.Center, font, textPaint);
        canvas.Restore();
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new ColorEditProperty("color", "Color",
            () => Color, c => Color = c)
        { LabelKey = "Toolbar_Label_Color", Group = EditGroup.Appearance };
        yield return new NumberEditProperty("zoom", "Zoom",
            () => ZoomSize, v => ZoomSize = v, 1.25f, 5f,
            new[] { 1.5f, 2f, 3f })
        { LabelKey = "DrawSidebar_Zoom", Group = EditGroup.Appearance };
    }

    // Fallback aspect and side used when no subject is given.
    private const float UnsizedAspect = 16f / 9f;
    private const float UnsizedSide = 0.1f;

    protected virtual MagnifierSymbol CreateSibling() => new();

    /// <summary>
    /// Copies the common state onto another magnifier variant.
    /// </summary>
    public MagnifierSymbol ToShape(MagnifierSymbol blank)
    {
        blank.Color = Color;
        blank.ZoomSize = ZoomSize;
        CopyBoxStateTo(blank);
        return blank;
    }

    public override DrawingSymbol Clone()
    {
        // CreateSibling keeps the clone the same variant as the original.
        var clone = CreateSibling();
        clone.Color = Color;
        clone.ZoomSize = ZoomSize;
        CopyBoxStateTo(clone);
        return clone;
    }
}
