// TextBaseSymbol — a text annotation drawn on the screen overlay. When field-mapped, its
// paths are mapped onto the playing surface through the IFieldProjection, and it can be
// drawn with a stamped wall so the lettering looks raised.
//
// The gizmo (anchor, centre, rotation handle, resize corner) reads from the last rendered
// frame, so the handles start where the text was last drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

public abstract class TextBaseSymbol : TrackableStaticSymbol, IOverlayable, IRotatable
{
    /// <summary>Horizontal alignments the inspector offers.</summary>
    public static readonly string[] AlignmentOptions = { "Left", "Center", "Right" };

    /// <summary>Text sizes (px) the inspector offers when scrubbing a Text symbol's font size.</summary>
    public static readonly float[] FontSizePresets =
        { 10f, 12f, 14f, 16f, 18f, 20f, 22f, 26f, 30f, 36f, 44f, 54f, 72f };

    /// <summary>Line spacings (multiplier) offered when scrubbing a Text symbol's line spacing.</summary>
    public static readonly float[] LineSpacingPresets =
        { 0.8f, 1f, 1.15f, 1.25f, 1.5f, 1.75f, 2f, 2.5f, 3f };

    private bool _bold;
    private bool _italic;
    private float _rotation;
    private RenderedBox? _renderedBoxRel;   // where the glyphs actually drew, field-relative 0..1
    private SKPoint[][]? _renderedOutlineRel; // the drawn glyph outline, field-relative
    private GizmoFrame? _gizmoFrame;        // the overlay frame last rendered — the gizmo's source
    private ScaleFlat? _scaleFlat;          // flat space cached with _gizmoFrame, where mapped

    private string _text = "Text";
    private SKColor _color = SKColors.White;
    private SKColor _fillColor = new SKColor(0, 0, 0, 255);
    private SKColor _shineColor = SKColors.White;
    private float _fontSize = 22f;
    private string _fontFamily = "Arial";
    private double _lineSpacing = 1;
    private string _textAlignment = "Left";

    /// <summary>
    /// Where the glyphs last drew, field-relative (0..1 of the canvas), with the render-time
    /// displacement taken out.
    /// </summary>
    private sealed record RenderedBox(SKRect Rect);

    /// <summary>The overlay frame one render painted: every gizmo anchor, field-relative, with
    /// the aspect, rotation, font size and mapping it was drawn with.</summary>
    private sealed record GizmoFrame(
        SKPoint Anchor, SKPoint Center, SKPoint RotHandle, SKPoint Corner,
        float Aspect, float Rotation, float FontSize, bool Mapped);

    /// <summary>
    /// Flat (unprojected) space of a field-mapped text, with the projection and the video time
    /// it was sampled at: the scale handle unprojects the finger through it and projects the
    /// resulting anchor back, so scaling stays proportional on the terrain. Null when the
    /// rendered frame wasn't mapped.
    /// </summary>
    private sealed record ScaleFlat(
        IFieldProjection Map, double Time,
        SKPoint FlatAnchor, SKPoint FlatCorner, SKPoint FlatTopLeft,   // field-relative 0..1
        SKPoint AnchorRel, SKPoint Disp);                              // cached frame-relative 0..1

    protected const float ShineSeconds = 2;
    private const float PreviewFontSize = 22f;

    protected TextBaseSymbol()
    {
        Position = new SKPoint(0.4f, 0.45f);
    }

    public override double NaturalIntroSeconds => 0.5;

    /// <summary>
    /// The point just past the text's bottom edge, so the tracked anchor lands beneath the
    /// text rather than on top of it.
    /// </summary>
    public override SKPoint TrackProbeAnchor(float regionHeight)
    {
        SKRect b = GetBoundingBox();
        // Half the region height below the bottom edge places the probe clear of the text.
        return new SKPoint(b.MidX, b.Bottom + regionHeight * 0.5f);
    }

    /// <summary>
    /// Place the text centred above the stored region, less a gap of at least its own height.
    /// </summary>
    public override SKPoint OffsetAfterFirstTrack(SKRect stored, SKPoint measured)
    {
        SKRect box = GetBoundingBox();
        float w = box.Width;
        // The gap is at least 0.03 of the field so a tiny text still clears the region, plus
        // another 0.01.
        float gap = System.MathF.Max(0.03f, box.Height);
        return new SKPoint(-w / 2, stored.Top - gap - 0.01f);
    }
    public string Text
    {
        get => _text;
        set => SetField(ref _text, value ?? "");
    }

    /// <summary>Text shown in the gallery preview.</summary>
    protected virtual string PreviewText => "Text";

    /// <summary>
    /// Previews draw a still copy of the symbol with the preview text, unrotated, centred and
    /// fitted to the preview size.
    /// </summary>
    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var t = (TextBaseSymbol)Preview.StillCopy(this);
        t.Text = PreviewText;
        t.Rotation = 0;
        t.FontSize = PreviewFontSize;
        t.LineSpacing = 1;
        t.Position = new SKPoint(0.5f, 0.5f);
        Preview.DrawSelfFitted(canvas, size, t, 0.06f);
    }
    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    /// <summary>Background fill behind the text — transparent (alpha 0) draws nothing.</summary>
    public SKColor FillColor
    {
        get => _fillColor;
        set => SetField(ref _fillColor, value);
    }

    /// <summary>Colour of the shine that sweeps across; transparent draws nothing.</summary>
    public SKColor ShineColor
    {
        get => _shineColor;
        set => SetField(ref _shineColor, value);
    }

    /// <summary>
    /// The font size in pixels, at least 1.
    /// </summary>
    public float FontSize
    {
        get => _fontSize;
        set => SetField(ref _fontSize, System.Math.Max(1, value));
    }

    /// <summary>Font family — an installed font family name. Defaults to Arial.</summary>
    public string FontFamily
    {
        get => _fontFamily;
        set => SetField(ref _fontFamily, string.IsNullOrEmpty(value) ? "Arial" : value);
    }

    public bool Bold
    {
        get => _bold;
        set => SetField(ref _bold, value);
    }

    public bool Italic
    {
        get => _italic;
        set => SetField(ref _italic, value);
    }

    /// <summary>Line spacing — a multiplier on the font's normal line height (1 = 110% of the font size).</summary>
    public double LineSpacing
    {
        get => _lineSpacing;
        set => SetField(ref _lineSpacing, System.Math.Max(0.1, value));
    }

    /// <summary>
    /// Horizontal alignment of the lines within the box: Left, Center or Right.
    /// </summary>
    public string TextAlignment
    {
        get => _textAlignment;
        set => SetField(ref _textAlignment, string.IsNullOrEmpty(value) ? "Left" : value);
    }

    /// <summary>
    /// Text rotation in degrees.
    /// </summary>
    public float Rotation
    {
        get => _rotation;
        set => SetField(
            ref _rotation,
            ((value % 360f) + 540f) % 360f - 180f); // wrapped into [-180, 180)
    }

    public override IEnumerable<DragValue> DragValues()
    {
        foreach (DragValue value in base.DragValues())
        {
            yield return value;
        }

        yield return new DragValue("rotation", () => PropertyValue.Of(Rotation),
            value => Rotation = value.Float);
        yield return new DragValue("fontSize", () => PropertyValue.Of(FontSize),
            value => FontSize = value.Float);
    }

    /// <summary>
    /// Pixel scale for the fixed overlay design (sized against the 828-pixel-high design frame).
    /// </summary>
    protected static float CanvasScale(RenderContext ctx) => ctx.CanvasSize.Height / 828f;

    /// <summary>
    /// Alpha 0 or 1 counts as transparent, so nearly invisible colours skip drawing too.
    /// </summary>
    protected static bool Visible(SKColor color) => color.Alpha > 1;

    /// <summary>
    /// Growth scale derived from IntroProgress.
    /// </summary>
    protected float IntroScale(RenderContext ctx) => (float)IntroProgress(ctx);

    /// <summary>
    /// A text font backed by the family chosen for this symbol.
    /// </summary>
    protected SKFont MakeFont(RenderContext ctx, float pixelSize)
    {
        return new SKFont(
            Typefaces.Get(
                ResolveFontFamily(
                    EffectiveText("font", ctx, _fontFamily)),
                EffectiveBool("bold", ctx, _bold),
                EffectiveBool("italic", ctx, _italic)),
            pixelSize)
        {
            Subpixel = true,
            Hinting = SKFontHinting.None
        };
    }

    /// <summary>Lines of the text — empty text still yields one line to size by.</summary>
    protected static string[] SplitLines(string text)
        => string.IsNullOrEmpty(text)
            ? ["" ]
            : text.Replace("\r\n", "\n").Split('\n')
                  .Select(l => l.TrimEnd()).ToArray();

    /// <summary>
    /// Add a path to a group, mapping it onto the field first (at the given curve resolution)
    /// when the text is field mapped.
    /// </summary>
    protected static void AddMapped(
        SKPath group, RenderContext ctx, IFieldProjection map, SKPath path, bool mapped, int resolution)
    {
        if (!mapped)
        {
            group.AddPath(path);
            return;
        }
        SKPath mapped2 = TerrainMapping.MapCurve(ctx, map, path, resolution);
        try
        {
            group.AddPath(mapped2);
        }
        finally
        {
            // MapCurve may hand back the input path itself; that one belongs to the caller and
            // must not be disposed here.
            if (!ReferenceEquals(mapped2, path))
            {
                mapped2.Dispose();
            }
        }
    }

    /// Line height in pixels at the current LineSpacing multiplier.
    protected float LineHeightPx(float fontPx) => LineHeightPx(fontPx, (float)_lineSpacing);

    /// Line height in pixels of a text whose spacing multiplier is lineSpacing.
    protected static float LineHeightPx(float fontPx, float lineSpacing)
        => fontPx * 1.1f * lineSpacing;

    /// <summary>
    /// Size of a text block: the longest line plus its right pad (and at least the font size
    /// plus right pad, so a blank block stays visible), and one line height per line plus one.
    /// </summary>
    protected static SKPoint MeasureBlock(
        string[] lines, SKFont font, float fontPx, float lineHeight, float rightPad)
    {
        float blank = fontPx + rightPad;
        bool hasText = false;
        float width = 0;
        foreach (string t in lines)
        {
            if (t.Length > 0)
            {
                hasText = true;
            }

            width = System.Math.Max(width, font.MeasureText(t));
        }

        // Empty text, or a single blank line, keeps a blank-sized box two line heights tall so it
        // stays visible and grabbable.
        if (!hasText && lines.Length <= 1)
        {
            return new SKPoint(blank, 2 * lineHeight);
        }

        // "A" measures 2 line heights, "A\n" 3, "A\n\n" 4.
        return new SKPoint(
            System.Math.Max(blank, width + rightPad),
            (lines.Length + 1) * lineHeight);
    }

    /// <summary>
    /// One line's glyph outline positioned by the alignment: Left starts at the pad, Right
    /// ends at the box's right edge less the pad, Center centres on the box.
    /// </summary>
    protected SKPath BuildTextLinePath(
        RenderContext ctx, string line, SKFont font, float baselineY, SKPoint topLeft,
        float pad, SKRect flatBox)
    {
        string align = EffectiveText("align", ctx, _textAlignment).ToLowerInvariant();
        float originX = align switch
        {
            "center" => topLeft.X + flatBox.Width / 2f,
            "right" => flatBox.Right - pad,
            _ => topLeft.X + pad
        };

        // GetTextPath may return null; an empty path keeps callers drawing nothing instead of
        // failing.
        var raw = font.GetTextPath(line, new SKPoint(originX, baselineY)) ?? new SKPath();
        // Centre and right alignment shift by the outline's own width after the path is built, so
        // the origin above marks the centre or right edge rather than the glyph start.
        if (align == "center")
        {
            SKRect b = raw.Bounds;
            raw.Transform(SKMatrix.CreateTranslation(-b.Width / 2f, 0));
        }
        else if (align == "right")
        {
            SKRect b = raw.Bounds;
            raw.Transform(SKMatrix.CreateTranslation(-b.Width, 0));
        }

        return raw;
    }

    /// <summary>
    /// Shine that sweeps across the text once every <see cref="ShineSeconds"/>. Clipped to the paint
    /// outline; nothing when transparent.
    /// </summary>
    protected void DrawShine(
        RenderContext ctx, SKPoint position, float introScale, SKRect flatBox, SKPath paintPath,
        SKColor shine, bool mapToField = false)
    {
        // The shine waits until the intro has fully grown, so it doesn't sweep across text still
        // scaling in.
        if (!Visible(shine) || introScale <= 0.99f)
        {
            return;
        }

        // Phase 0..1 through the current sweep period; at 3 seconds with a 2-second period t is
        // 0.5.
        float t = (float)(AmbientAnimationTime(ctx) % ShineSeconds / ShineSeconds);
        float span = flatBox.Width * 1.5f,
              spanUp = flatBox.Height * 1.5f;
        // The gradient starts 1.5 box widths left of and below the anchor and travels diagonally
        // up-right by 1.5 spans per cycle, so the band crosses the whole box and leaves it.
        var from = new SKPoint(position.X - span + span * 1.5f * t, position.Y + spanUp - spanUp * 1.5f * t);
        var to = new SKPoint(from.X + span, from.Y - spanUp);

        // Map the gradient endpoints onto the field when asked to.
        if (mapToField && ctx.FieldMapping is { } ms
            && (!TerrainMapping.MapPoint(ctx, ms, ref from) || !TerrainMapping.MapPoint(ctx, ms, ref to)))
        {
            return;
        }

        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill
        };

        using var shader = SKShader.CreateLinearGradient(
            from,
            to,
            [
                SKColors.Empty,
                shine.WithAlpha((byte)(shine.Alpha * 0.2)),
                shine.WithAlpha((byte)(shine.Alpha * 0.25)),
                shine.WithAlpha((byte)(shine.Alpha * 0.2)),
                SKColors.Empty
            ],
            [0f, 0.45f, 0.5f, 0.55f, 1f],
            SKShaderTileMode.Clamp);

        paint.Shader = shader;
        ctx.Canvas.DrawPath(paintPath, paint);
    }

    /// <summary>
    /// Whether this frame's field mapping reaches the text's position.
    /// </summary>
    protected bool FieldMapped(RenderContext ctx)
        => ctx.FieldMapping != null && ctx.FieldMapping.ScreenToTerrain(Position, ctx.VideoTime, out _);

    /// <summary>
    /// True on the variants whose presentation lies on the terrain rather than facing the screen.
    /// </summary>
    protected virtual bool LayOnTerrain => false;

    protected virtual bool RotationAffectsDrawing => true;

    /// <summary>
    /// Whether the presentation draws the raised (extruded) lettering.
    /// </summary>
    protected virtual bool Extrude => false;

    /// <summary>
    /// The premapped anchor of a field-mapped text.
    /// </summary>
    protected SKPoint PremapAnchor(
        RenderContext ctx, IFieldProjection map, SKPoint tlAbs)
        => TerrainMapping.PremapPoint(ctx, map, tlAbs);

    /// <summary>
    /// Raised lettering: a translucent shadow wall, a shaded wall in the face colour's shade,
    /// and the face drawn on top, lifted by the wall's height.
    /// </summary>
    protected static void DrawTextWall(
        SKCanvas canvas, SKPath path, SKColor face, float canvasScale)
    {
        ThreeD.DrawStampedWall(canvas, path,
            new SKColor(0, 0, 0, 60), new SKPoint(0, 0),
            new SKPoint(7.5f * canvasScale, 10f * canvasScale), 1.5f);
        // The shaded wall rises a fixed 7 pixels, not scaled by the canvas, matching the face lift
        // below.
        ThreeD.DrawStampedWall(canvas, path,
            ThreeD.WallShade(face), new SKPoint(0, 0), new SKPoint(0, -7f), 0.5f);

        // Save and restore keep the lift translation from leaking into later drawing.
        int save = canvas.Save();
        // The face is lifted by the wall's height so it sits on top of the stamped wall.
        canvas.Translate(0, -7f);
        using var faceFill = new SKPaint
        {
            IsAntialias = true,
            Color = face,
            Style = SKPaintStyle.StrokeAndFill
        };

        canvas.DrawPath(path, faceFill);
        canvas.RestoreToCount(save);
    }

    /// <summary>
    /// Where the text draws, in absolute canvas pixels.
    /// </summary>
    protected SKPoint AnchorAbs(RenderContext ctx) => ctx.ToAbsolute(AnimatedAnchor(ctx));

    /// <summary>
    /// The text a presentation draws: the effective Text.
    /// </summary>
    protected virtual string DisplayText(RenderContext ctx) => EffectiveText("text", ctx, Text);

    /// <summary>
    /// Where the lines' box goes, given its size in pixels: by default the anchor point itself.
    /// </summary>
    protected virtual SKPoint PlaceBox(SKPoint anchorAbs, SKSize boxPx) => anchorAbs;


    /// <summary>
    /// Cache the box where the glyphs last drew, relative to the canvas, less the render
    /// displacement.
    /// </summary>
    protected void CacheRenderedBox(RenderContext ctx, SKRect absRect)
    {
        float cw = ctx.CanvasSize.Width, ch = ctx.CanvasSize.Height;
        if (cw <= 0 || ch <= 0)
        {
            return;
        }

        // The render displacement is taken out, so cached positions stay valid as the symbol's own
        // placement, independent of the animated offset it was drawn with.
        SKPoint disp = GetRenderDisplacement(ctx);
        _renderedBoxRel = new RenderedBox(new SKRect(
            absRect.Left / cw - disp.X, absRect.Top / ch - disp.Y,
            absRect.Right / cw - disp.X, absRect.Bottom / ch - disp.Y));
    }

    /// <summary>
    /// Cache the drawn glyph outline, relative to the canvas, less the render displacement —
    /// what MeetsBox tests against. A missing path clears it.
    /// </summary>
    protected void CacheRenderedOutline(RenderContext ctx, SKPath? absPath)
    {
        float cw = ctx.CanvasSize.Width, ch = ctx.CanvasSize.Height;
        if (absPath == null || cw <= 0 || ch <= 0)
        {
            _renderedOutlineRel = null;
            return;
        }

        SKPoint disp = GetRenderDisplacement(ctx);
        // The contour points are rewritten in place into field-relative coordinates.
        SKPoint[][] contours = GizmoMath.Contours(absPath);
        foreach (SKPoint[] contour in contours)
        {
            for (int i = 0; i < contour.Length; i++)
            {
                contour[i] = new SKPoint(contour[i].X / cw - disp.X, contour[i].Y / ch - disp.Y);
            }
        }

        _renderedOutlineRel = contours;
    }

    public override bool MeetsBox(SKRect box)
    {
        SKPoint[][]? outline = _renderedOutlineRel;
        // Until the first render has cached an outline, hit-testing falls back to the base box.
        if (outline == null || outline.Length == 0)
        {
            return base.MeetsBox(box);
        }

        return GizmoMath.ContoursMeetRect(outline, box);
    }

    /// <summary>
    /// Cache the overlay frame one render painted — every gizmo anchor, relative to the canvas
    /// less the render displacement, with the aspect, rotation, font size and mapping.
    /// </summary>
    protected void CacheGizmoAnchors(
        RenderContext ctx, SKPoint absAnchor, SKPoint absCenter, SKPoint absRotHandle, SKPoint absCorner,
        bool mapped = false)
    {
        float cw = ctx.CanvasSize.Width, ch = ctx.CanvasSize.Height;
        if (cw <= 0 || ch <= 0)
        {
            return;
        }

        SKPoint disp = GetRenderDisplacement(ctx);
        SKPoint Rel(SKPoint abs) => new(abs.X / cw - disp.X, abs.Y / ch - disp.Y);
        _gizmoFrame = new GizmoFrame(
            Rel(absAnchor), Rel(absCenter), Rel(absRotHandle), Rel(absCorner),
            cw / ch, EffectiveFloat("rotation", ctx, Rotation),
            EffectiveFloat("fontSize", ctx, FontSize), mapped);
    }

    /// <summary>
    /// The gizmo's anchors: the last rendered overlay frame, else the last rendered box, else
    /// a fallback around Position for the frame before the first render.
    /// </summary>
    protected (SKPoint Anchor, SKPoint Center, SKPoint RotHandle, SKPoint Corner, float Aspect,
        float Rotation, float FontSize, bool Mapped) GizmoAnchors()
    {
        // The rendered frame wins over the box so handles appear exactly where the text last drew;
        // the fallback offsets before a first render are guesses around Position.
        if (_gizmoFrame is { } f)
        {
            return (f.Anchor, f.Center, f.RotHandle, f.Corner, f.Aspect, f.Rotation, f.FontSize, f.Mapped);
        }

        if (_renderedBoxRel is { } box)
        {
            SKRect r = box.Rect;
            return (
                new SKPoint(r.Left, r.Top),
                new SKPoint(r.MidX, r.MidY),
                new SKPoint(r.MidX, r.Top - 0.03f),
                new SKPoint(r.Right, r.Bottom),
                1f, Rotation, FontSize, false);
        }

        return (Position,
            new SKPoint(Position.X + 0.05f, Position.Y + 0.025f),
            new SKPoint(Position.X + 0.05f, Position.Y - 0.03f),
            new SKPoint(Position.X + 0.1f, Position.Y + 0.05f), 1f, Rotation, FontSize, false);
    }

    /// <summary>
    /// Cache the frame's flat space when mapped: the flat anchor, corner and top-left relative
    /// to the canvas, the screen anchor, the projection and its time, and the displacement.
    /// Cleared when there is no projection.
    /// </summary>
    protected void CacheScaleFlatSpace(
        RenderContext ctx, IFieldProjection? map, SKPoint flatAnchorAbs, SKPoint flatCornerAbs,
        SKPoint flatTopLeftAbs, SKPoint screenAnchorRel)
    {
        float cw = ctx.CanvasSize.Width, ch = ctx.CanvasSize.Height;
        _scaleFlat = map == null || cw <= 0 || ch <= 0
            ? null
            : new ScaleFlat(
                map, ctx.VideoTime,
                new SKPoint(flatAnchorAbs.X / cw, flatAnchorAbs.Y / ch),
                new SKPoint(flatCornerAbs.X / cw, flatCornerAbs.Y / ch),
                new SKPoint(flatTopLeftAbs.X / cw, flatTopLeftAbs.Y / ch),
                screenAnchorRel,
                GetRenderDisplacement(ctx));
    }

    private static float Dist(SKPoint a, SKPoint b)
        => System.MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// A visible shine animates continuously, so it keeps asking for repaints even when nothing
    /// else changes.
    /// </summary>
    public override bool RequestsRepaint(double clock)
        => Visible(_shineColor) || base.RequestsRepaint(clock);

    public override SKRect GetBoundingBox()
    {
        // Before the first render the box is estimated from the font size against the 828-pixel
        // design height, at least 0.03 wide.
        if (_renderedBoxRel is { } box)
        {
            return box.Rect;
        }

        float h = _fontSize / 828f * 2.2f;                      // fallback: ~2.2 font px tall
        float w = System.Math.Max(0.03f, _text.Length * _fontSize / 828f * 0.6f);
        return new SKRect(Position.X, Position.Y, Position.X + w, Position.Y + h);
    }

    public override IEnumerable<EditHandle> GetHandles()
    {
        // The gizmo reads from the last rendered frame; the rotation is measured relative to
        // the angle of the rotation line at the start of the drag.
        var gizmo = GizmoAnchors();
        (SKPoint center, SKPoint rotHandle) = (gizmo.Center, gizmo.RotHandle);
        float aspect = gizmo.Aspect, startRotation = gizmo.Rotation;
        // The drag adds the angle change relative to this rest angle, so grabbing the handle
        // doesn't snap the text to the finger's absolute angle.
        float startAngle = GizmoMath.AngleDegRel(center, rotHandle, aspect); // rest pose: the rotation line
        yield return new EditHandle(
            HandleKind.Rotate, rotHandle,
            dragged => Rotation = startRotation
                + GizmoMath.AngleDegRel(center, dragged, aspect) - startAngle,
            "rotate", false, null,
            // Unmapped frames pivot the handle about the centre.
            pivot: !gizmo.Mapped ? center : null);

        yield return ScaleHandle();
    }

    public override bool Grows => true;

    /// <summary>Scale text from the box: its width fraction grows the font.</summary>
    public override void GrowBy(SKSize delta)
    {
        // Zero-width text can't be grown by width.
        float w = GetBoundingBox().Width;
        // A box narrower than this would blow the growth ratio up, so zero-width text is left
        // unscaled.
        if (w > 0.0001f)
        {
            // Font grows by the same fraction as the box width: a 0.1-wide box widened by 0.05
            // makes 22px become 33px.
            FontSize += FontSize * delta.Width / w;
        }
    }

    /// <summary>
    /// Scale along the anchor-to-corner axis: the font size follows the drag's projection on
    /// that axis. A rotated unmapped text relocates its anchor so it scales about the top-left,
    /// and a mapped text does the same through its flat space. The applied relocation is
    /// accumulated per gesture so each move only applies the difference.
    /// </summary>
    protected EditHandle ScaleHandle()
    {
        SKPoint applied = default;
        (SKPoint anchor, SKPoint center, _, SKPoint corner, float aspect, float rot, float startFont, _)
            = GizmoAnchors();
        // Variants whose drawing ignores rotation scale as if unrotated, so no anchor relocation
        // happens for them.
        float startRotation = RotationAffectsDrawing ? rot : 0f;
        ScaleFlat? flat = _scaleFlat;
        // With rotation, the unrotated top-left is found by turning the drawn anchor back about
        // the centre through the start rotation, in aspect-corrected space.
        SKPoint flatTopLeft = startRotation != 0f
            ? GizmoMath.RotateRel(anchor, center, -startRotation, aspect)
            : anchor;

        return new EditHandle(HandleKind.Resize, corner, dragged =>
        {
            var d = dragged;
            var an = anchor;
            var cn = corner;
            bool mapped = false;
            if (flat != null)
            {
                // Through the flat space: the finger unprojects to the terrain and the axis is
                // the flat anchor-to-corner axis.
                var ts = new SKPoint(d.X + flat.Disp.X, d.Y + flat.Disp.Y);
                // If the finger can't be unprojected or the terrain has no extent, the drag falls
                // back to the screen-space anchor-to-corner axis for this move.
                if (flat.Map.ScreenToTerrain(ts, flat.Time, out var tp) && flat.Map.GetTerrainExtents() is var (tw, th, _, _)
                    && tw > 0 && th > 0)
                {
                    d = new SKPoint((float)(tp.X / tw), (float)(tp.Y / th));
                    an = flat.FlatAnchor;
                    cn = flat.FlatCorner;
                    mapped = true;
                }
            }

            float dx = cn.X - an.X,
                  dy = cn.Y - an.Y;
            float axisLen = System.MathF.Sqrt(dx * dx + dy * dy);
            // A degenerate axis, anchor and corner on the same point, would divide by zero, so the
            // move is ignored.
            if (axisLen < 1e-5f)
            {
                return;
            }

            // Projection of the finger onto the axis, clamped at zero so dragging behind the
            // anchor gives the minimum font rather than a negative one.
            float along = System.MathF.Max(0, ((d.X - an.X) * dx + (d.Y - an.Y) * dy) / axisLen);
            // Font scales by how far along the axis the finger sits: halfway along a 22px text
            // gives 11px, then clamped to the inspector's 6..120 range.
            float newFont = System.Math.Clamp(startFont * along / axisLen, 6f, 120f);
            var dPos = default(SKPoint);
            if (flat == null)
            {
                // A rotated text moves its anchor so the scale happens about the top-left.
                if (startRotation != 0f)
                {
                    // ratio is the fraction the font shrank by: going from 22 to 11 gives 0.5,
                    // moving the anchor halfway toward the unrotated top-left so that corner stays
                    // put on screen.
                    float ratio = (startFont - newFont) / startFont;
                    var shift = new SKPoint(
                        ratio * (anchor.X - flatTopLeft.X),
                        ratio * (anchor.Y - flatTopLeft.Y));
                    // Only the difference from the shift already applied this gesture is moved, so
                    // repeated drag callbacks don't pile up the relocation; applied is captured
                    // per handle, so each new ScaleHandle starts from zero.
                    dPos = new SKPoint(shift.X - applied.X, shift.Y - applied.Y);
                    applied = shift;
                }
            }
            else if (mapped && flat.Map.GetTerrainExtents() is var (ftw, fth, _, _) && ftw > 0 && fth > 0)
            {
                // The scaled top-left in flat space, projected back to the screen, relative to
                // the cached screen anchor.
                float s = newFont / startFont;
                // The flat top-left is pulled toward the flat anchor by the scale factor s, so at
                // s = 1 it sits where it was and at s = 0.5 halfway to the anchor.
                var fTL = new SKPoint(
                    flat.FlatAnchor.X - s * (flat.FlatAnchor.X - flat.FlatTopLeft.X),
                    flat.FlatAnchor.Y - s * (flat.FlatAnchor.Y - flat.FlatTopLeft.Y));
                var tp = new SKPoint((float)(fTL.X * ftw), (float)(fTL.Y * fth));
                if (flat.Map.TerrainToScreen(tp, flat.Time, out var sc))
                {
                    // The shift is measured from the cached screen anchor, so it is in the same
                    // frame-relative units as MoveBySilent.
                    var shift = new SKPoint(sc.X - flat.AnchorRel.X, sc.Y - flat.AnchorRel.Y);
                    dPos = new SKPoint(shift.X - applied.X, shift.Y - applied.Y);
                    applied = shift;
                }
            }

            // The font is written straight to the field rather than through FontSize so the anchor
            // move and the size change land before a single property-change notice; the 6..120
            // clamp above stands in for the setter's minimum of 1.
            _fontSize = newFont;
            if (dPos.X != 0 || dPos.Y != 0)
            {
                MoveBySilent(dPos);
            }

            OnPropertyChanged(nameof(FontSize));
        }, "scale");
    }

    /// <summary>
    /// Rotate a point about a pivot through an angle in degrees, in the renderer's
    /// top-left clockwise convention — RotateAround(pos, pivot, -angle) is the exact inverse.
    /// </summary>
    protected static SKPoint RotateAround(SKPoint point, SKPoint pivot, float degrees)
    {
        float a = degrees * MathF.PI / 180f,
              c = MathF.Cos(a),
              s = MathF.Sin(a);
        float dx = point.X - pivot.X,
              dy = point.Y - pivot.Y;
        return new SKPoint(pivot.X + dx * c - dy * s, pivot.Y + dx * s + dy * c);
    }

    /// <summary>
    /// Axis-aligned bound of a rectangle rotated through a degree angle (clockwise on
    /// screen) about a pivot. Zero rotation is the rectangle itself.
    /// </summary>
    protected static SKRect RotatedAabb(SKRect rect, float degrees, SKPoint pivot)
    {
        if (degrees == 0)
        {
            return rect;
        }

        Span<SKPoint> corners = stackalloc SKPoint[]
        {
            new(rect.Left, rect.Top), new(rect.Right, rect.Top),
            new(rect.Right, rect.Bottom), new(rect.Left, rect.Bottom)
        };
        float minX = float.MaxValue,
              minY = float.MaxValue,
              maxX = float.MinValue,
              maxY = float.MinValue;
        foreach (SKPoint c in corners)
        {
            SKPoint r = RotateAround(c, pivot, degrees);
            minX = System.Math.Min(minX, r.X);
            minY = System.Math.Min(minY, r.Y);
            maxX = System.Math.Max(maxX, r.X);
            maxY = System.Math.Max(maxY, r.Y);
        }

        return new SKRect(minX, minY, maxX, maxY);
    }

    protected static SKRect RotatedAabb(SKRect rect, float degrees)
        => RotatedAabb(rect, degrees, new SKPoint(rect.MidX, rect.MidY));

    /// <summary>
    /// Font families SkiaSharp can draw by name: every family the font manager knows,
    /// alphabetized, deduplicated, with Arial always among them. Loaded lazily on first use.
    /// </summary>
    private static readonly System.Lazy<
        (IReadOnlyList<string> Options, Dictionary<string, string> Map)> _fonts
        = new(() =>
        {
            // Family key → the installed family name; matching is case-insensitive and the
            // first spelling listed wins.
            var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string family in SKFontManager.Default.FontFamilies)
            {
                if (!string.IsNullOrWhiteSpace(family))
                {
                    // TryAdd keeps the first spelling of a family that differs only by case.
                    map.TryAdd(family, family);
                }
            }

            // Arial is added to the options even if not installed; ResolveFontFamily then falls
            // back to an installed Arial or Liberation Sans, else the bare name.
            var options = new List<string>(new SortedSet<string>(map.Values, System.StringComparer.OrdinalIgnoreCase)
            {
                "Arial"
            });
            return (options, map);
        });

    public static IReadOnlyList<string> FontOptions => _fonts.Value.Options;

    public static string ResolveFontFamily(string? family)
    {
        Dictionary<string, string> map = _fonts.Value.Map;
        // Blank or unknown families resolve through the same fallback chain, so a stored font name
        // never reaches the typeface lookup unmatched.
        return !string.IsNullOrWhiteSpace(family) && map.TryGetValue(family, out var resolved)
            ? resolved
            : map.TryGetValue("Arial", out string? arial)
                ? arial
                : map.TryGetValue("Liberation Sans", out string? liberation)
                    ? liberation
                    : "Arial";
    }
    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new EditProperty<string>(
            EditPropertyKind.Text,
            "text",
            "Text",
            () => Text,
            value => Text = value)
        {
            LabelKey = "DrawSidebar_Text", Group = EditGroup.Text
        };
        yield return new ColorEditProperty(
            "color",
            "Text color",
            () => Color,
            color => Color = color)
        {
            LabelKey = "Toolbar_Label_TextColor", Group = EditGroup.Text
        };
        yield return new ColorEditProperty(
            "fill",
            "Background",
            () => FillColor,
            color => FillColor = color)
        {
            LabelKey = "Toolbar_Label_TextBackground", Group = EditGroup.Text
        };
        yield return new ColorEditProperty(
            "shine",
            "Shine",
            () => ShineColor,
            color => ShineColor = color)
        {
            LabelKey = "Toolbar_Label_ShineColor", Group = EditGroup.Text
        };
        yield return new NumberEditProperty(
            "fontSize",
            "Font size",
            () => FontSize,
            value => FontSize = value,
            6f, 120f,
            FontSizePresets)
        {
            LabelKey = "DrawSidebar_Size", Group = EditGroup.Text
        };
        yield return new EnumEditProperty(
            "font",
            "Font",
            () => FontFamily,
            value => FontFamily = value,
            FontOptions, false, true)
        {
            Display = ResolveFontFamily,
            LabelKey = "DrawSidebar_Font",
            Group = EditGroup.Text
        };
        yield return new EditProperty<bool>(
            EditPropertyKind.Toggle,
            "bold",
            "Bold",
            () => Bold,
            value => Bold = value)
        {
            LabelKey = "DrawSidebar_Bold", Group = EditGroup.Text
        };
        yield return new EditProperty<bool>(
            EditPropertyKind.Toggle,
            "italic",
            "Italic",
            () => Italic,
            value => Italic = value)
        {
            LabelKey = "DrawSidebar_Italic", Group = EditGroup.Text
        };
        yield return new NumberEditProperty(
            "lineSpacing",
            "Line spacing",
            () => (float)LineSpacing,
            value => LineSpacing = value,
            0.5f, 3f,
            LineSpacingPresets)
        {
            LabelKey = "DrawSidebar_Spacing",
            Group = EditGroup.Text
        };
        yield return new EnumEditProperty(
            "align",
            "Alignment",
            () => TextAlignment,
            value => TextAlignment = value,
            AlignmentOptions, false, true)
        {
            LabelKey = "DrawSidebar_Alignment", Group = EditGroup.Text
        };
        yield return new NumberEditProperty(
            "rotation",
            "Rotation",
            () => Rotation,
            value => Rotation = value,
            -180f, 180f)
        {
            Unit = NumberUnit.Degrees,
            LabelKey = "DrawSidebar_Rotation",
            Group = EditGroup.Text,
            Placement = true
        };
    }

    /// <summary>
    /// Copies the base state, the tracking and the text appearance (text, colours, font
    /// sizing, style, spacing, alignment, rotation) into a target text symbol.
    /// </summary>
    protected void CopyTextStateTo(TextBaseSymbol target)
    {
        // Base state and tracking are copied before the text fields so the text settings are
        // applied last.
        CopyBaseTo(target);
        CopyTrackingTo(target);
        target.Text = Text;
        target.Color = Color;
        target.FillColor = FillColor;
        target.ShineColor = ShineColor;
        target.FontSize = FontSize;
        target.FontFamily = FontFamily;
        target.Bold = Bold;
        target.Italic = Italic;
        target.LineSpacing = LineSpacing;
        target.TextAlignment = TextAlignment;
        target.Rotation = Rotation;
    }

    /// <summary>
    /// Resets placement from the blank symbol and, when it is a text, adopts its text and
    /// rotation.
    /// </summary>
    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        if (blank is not TextBaseSymbol b)
        {
            return;
        }

        // Only text and rotation are adopted from the blank; colours and font settings stay this
        // symbol's own.
        Text = b.Text;
        Rotation = b.Rotation;
    }

    /// <summary>Copies this text's state onto the given design and returns it.</summary>
    public TextBaseSymbol ToDesign(TextBaseSymbol blank)
    {
        CopyTextStateTo(blank);
        return blank;
    }

    public T ConvertTo<T>() where T : TextBaseSymbol, new()
    {
        T blank = new();
        CopyTextStateTo(blank);
        return blank;
    }
}
