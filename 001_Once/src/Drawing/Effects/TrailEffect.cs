using System;
using System.Collections.Generic;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Effects;

/// <summary>A ribbon showing where each motion subject of the owning symbol has been, or is going.
/// It is drawn in screen space, one ribbon per subject, from samples taken at
/// <see cref="SamplesPerSecond"/> along the subject's terrain trajectory. Each ribbon is the
/// stroked path of those samples used as a clip, filled with a per-vertex coloured triangle strip
/// (<see cref="SKVertices"/> + <see cref="SKBlendMode.Modulate"/>), so its opacity follows
/// <see cref="AlphaAt(double, double, bool)"/> along its length.
/// <list type="bullet">
/// <item><b>Future zero.</b> The ribbon reaches <see cref="HistorySeconds"/> back from now, with the
/// head fade-in.</item>
/// <item><b>Future positive.</b> The ribbon also reaches that many seconds ahead of now; the future
/// part fades out over <see cref="FutureSeconds"/>.</item>
/// <item><b>Future negative.</b> The ribbon lags: it starts that many seconds before now and reaches
/// <see cref="HistorySeconds"/> further back.</item>
/// </list>
/// Ribbon width is a fraction of the canvas height (<see cref="MinWidth"/> .. <see cref="MaxWidth"/>,
/// default <see cref="DefaultWidth"/>). The last drawn ribbons are kept for <see cref="HitTest"/>.
/// </summary>
[DrawingEffectType("trail", "Trail")]
public sealed class TrailEffect : DrawingEffectBase, IPreDrawEffect, IDrawingEffect, INeedsTerrain
{
    /// <summary>Samples taken along each trajectory per second of motion.</summary>
    public const int SamplesPerSecond = 15;

    /// <summary>Smallest allowed <see cref="HistorySeconds"/>.</summary>
    public const double MinHistorySeconds = 1.0;

    /// <summary>Largest allowed <see cref="HistorySeconds"/>.</summary>
    public const double MaxHistorySeconds = 8.0;

    /// <summary>Largest allowed <see cref="FutureSeconds"/> (a negative
    /// <see cref="FutureSeconds"/> is the lag magnitude, bounded the same way).</summary>
    public const double MaxFutureSeconds = 8.0;

    /// <summary>Largest number of cross-sections a ribbon can hold.</summary>
    public const int MaxCrossSections = 15 * (8 + 8) + 1;

    /// <summary>Smallest allowed <see cref="Width"/> (fraction of canvas height).</summary>
    public const float MinWidth = 0.001f;

    /// <summary>Largest allowed <see cref="Width"/> (fraction of canvas height).</summary>
    public const float MaxWidth = 0.03f;

    /// <summary>Default <see cref="Width"/> (fraction of canvas height).</summary>
    public const float DefaultWidth = 0.0054347827f;

    private SKColor _color = new(255, 165, 0, 255);
    private double _historySeconds = 3.0;
    private double _futureSeconds;
    private float _width = DefaultWidth;
    /// <summary>
    /// Drawing replaces this record whole and never mutates it. Hit tests copy the reference once,
    /// so they always see one consistent set of lines, width and canvas size.
    /// </summary>
    private volatile DrawnTrail? _drawn;

    /// <summary>
    /// Hit tests must not use ribbons left from an earlier canvas.
    /// </summary>
    protected override void OnDrawSkipped(RenderContext ctx, DrawingSymbol owner)
    {
        // The last drawn ribbons no longer match the canvas; hit tests must not use them.
        _drawn = null;
    }

    /// <summary>Ribbon colour.</summary>
    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value);
    }

    /// <summary>Seconds behind "now" the ribbon reaches, clamped 1 .. <see cref="MaxHistorySeconds"/>.</summary>
    public double HistorySeconds
    {
        get => _historySeconds;
        set => SetField(ref _historySeconds, value);
    }

    /// <summary>Seconds ahead of "now" the ribbon reaches; a negative value lags the ribbon that many
    /// seconds behind now.</summary>
    public double FutureSeconds
    {
        get => _futureSeconds;
        set => SetField(ref _futureSeconds, value);
    }

    /// <summary>Ribbon width as a fraction of the canvas height.</summary>
    public float Width
    {
        get => _width;
        set => SetField(ref _width, value);
    }

    /// <inheritdoc />
    public override bool CanAttach(DrawingSymbol owner) => owner is IMotionSubjects;

    /// <inheritdoc />
    public override IDrawingEffect Clone()
    {
        // Fields are copied directly rather than through the property setters.
        var clone = new TrailEffect
        {
            _color = _color,
            _historySeconds = _historySeconds,
            _futureSeconds = _futureSeconds,
            _width = _width,
        };
        CopyBaseTo(clone);
        return clone;
    }

    /// <inheritdoc />
    public override IEnumerable<EditProperty> GetEditProperties()
    {
        yield return new ColorEditProperty("color", "Trail color",
                () => Color, v => Color = v)
            { LabelKey = "Toolbar_Label_TrailColor" };
        // The getter clamps too, so a stored value outside the range displays as the nearest
        // bound.
        yield return new NumberEditProperty("history", "History (s)",
                () => (float) Math.Clamp(HistorySeconds, MinHistorySeconds, MaxHistorySeconds),
                v => HistorySeconds = Math.Clamp(v, MinHistorySeconds, MaxHistorySeconds),
                (float) MinHistorySeconds, (float) MaxHistorySeconds)
            { LabelKey = "DrawSidebar_History" };
        // Signed future / lag: a positive Future stretches the ribbon that many seconds past now;
        // a negative Future lags the ribbon back that many seconds from now.
        yield return new NumberEditProperty("future", "Future / lag (s)",
                () => (float) Math.Clamp(FutureSeconds, -MaxFutureSeconds, MaxFutureSeconds),
                v => FutureSeconds = Math.Clamp(v, -MaxFutureSeconds, MaxFutureSeconds),
                (float) -MaxFutureSeconds, (float) MaxFutureSeconds)
            { LabelKey = "DrawSidebar_Future" };
        yield return new NumberEditProperty("width", "Width",
                () => Math.Clamp(Width, MinWidth, MaxWidth),
                v => Width = Math.Clamp(v, MinWidth, MaxWidth),
                MinWidth, MaxWidth)
            { LabelKey = "DrawSidebar_Width" };
        yield return ChromaProperty();
    }

    /// <summary>
    /// Opacity of a trail vertex <c>age</c> seconds into the history, with the head fade-in.
    /// </summary>
    public static float AlphaAt(double age, double history)
        => AlphaAt(age, history, headBand: true);

    /// <summary>
    /// Opacity of a trail vertex <c>age</c> seconds into a ribbon part <paramref name="history"/>
    /// seconds long. With <paramref name="headBand"/>, ages below 0.2 s rise as <c>age / 0.3</c>.
    /// After that the vertex is fully opaque until the last <c>0.3 x history</c> seconds, over which
    /// it falls linearly from 0.9 to 0 at <c>age = history</c>. Returns <c>0</c> outside
    /// <c>[0, history]</c>.
    /// </summary>
    public static float AlphaAt(double age, double history, bool headBand)
    {
        if (history <= 0 || age < 0 || age > history) return 0f;
        // The head band rises to about 0.67 at 0.2 s and then jumps to fully opaque.
        if (headBand && age < 0.2)
            return (float) (age / 0.3);
        // The tail fade lasts 0.3 x history. With history 3, the fade is 0.9 s: a vertex is opaque
        // below age 2.1, then steps to 0.9 and falls to 0 at age 3.
        var fade = 0.9 * history / 3.0;
        if (age < history - fade)
            return 1f;
        return (float) (0.9 * (history - age) / fade);
    }

    /// <summary>
    /// Mini-card preview — a short ribbon segment in the trail's own colour with a head dot.
    /// </summary>
    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var w = size.Width;
        var h = size.Height;
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = h * 0.16f,
            StrokeCap = SKStrokeCap.Round,
        };
        var pts = new[]
        {
            new SKPoint(w * 0.12f, h * 0.8f),
            new SKPoint(w * 0.4f, h * 0.35f),
            new SKPoint(w * 0.65f, h * 0.55f),
        };
        for (var i = 0; i < pts.Length - 1; i++)
        {
            // Segment alpha rises from 40% to 100% of the colour's alpha. With three points the
            // two segments get 0.4 and 0.7.
            paint.Color = _color.WithAlpha((byte) (_color.Alpha * (0.4f + 0.6f * i / (pts.Length - 1))));
            canvas.DrawLine(pts[i], pts[i + 1], paint);
        }
        using var head = new SKPaint { IsAntialias = true, Color = new SKColor(255, 255, 255, 192) };
        canvas.DrawCircle(w * 0.8f, h * 0.45f, h * 0.12f, head);
    }

    /// <inheritdoc />
    /// <remarks>
    /// Hit-test the last drawn ribbons: returns the index of the first subject whose ribbon passes
    /// within half the ribbon width (at least 5 px) of <paramref name="relativePoint"/> (in 0..1
    /// canvas coordinates), or <c>-1</c>.
    /// </remarks>
    public override int HitTest(DrawingSymbol owner, SKPoint relativePoint)
    {
        var drawn = _drawn;
        if (drawn is null)
            return -1;

        var point = new SKPoint(relativePoint.X * drawn.Canvas.Width, relativePoint.Y * drawn.Canvas.Height);
        // The 5 px floor keeps thin ribbons clickable.
        var halfWidth = Math.Max(drawn.WidthPx / 2f, 5f);
        for (var line = 0; line < drawn.Lines.Length; line++)
        {
            var pts = drawn.Lines[line];
            for (var i = 1; i < pts.Length; i++)
            {
                if (DistanceToSegment(point, pts[i - 1], pts[i]) <= halfWidth)
                    return line;
            }
        }
        return -1;
    }

    private static float DistanceToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var px = p.X - a.X;
        var py = p.Y - a.Y;
        var lengthSquared = dx * dx + dy * dy;
        // A degenerate segment is measured as the distance to its start point, which avoids
        // dividing by zero.
        var t = lengthSquared <= 1e-6f ? 0f : Math.Clamp((px * dx + py * dy) / lengthSquared, 0f, 1f);
        var ex = a.X + dx * t - p.X;
        var ey = a.Y + dy * t - p.Y;
        return MathF.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>
    /// Draws one ribbon per motion subject of the owner in screen space, covering
    /// <c>[now − lag − HistorySeconds, now + future]</c>, and keeps the drawn centre lines for hit tests.
    /// </summary>
    protected override void DrawCore(RenderContext ctx, DrawingSymbol owner)
    {
        if (owner is not IMotionSubjects subjects)
            return;

        var map = ctx.FieldMapping;
        if (map is null)
        {
            // Without a field mapping, terrain positions cannot be projected to the screen, so no
            // ribbon exists to hit.
            _drawn = null;
            return;
        }

        var effectIndex = owner.EffectIndexOf(this);
        var color = ResolveColor(ctx, owner, effectIndex, "color", _color);
        // Resolved values pass through float and are clamped again here, because they may bypass
        // the clamping edit setters.
        var history = Math.Clamp((double) ResolveFloat(ctx, owner, effectIndex, "history", (float) _historySeconds),
            MinHistorySeconds, MaxHistorySeconds);
        var future = Math.Clamp((double) ResolveFloat(ctx, owner, effectIndex, "future", (float) _futureSeconds),
            -MaxFutureSeconds, MaxFutureSeconds);
        var width = Math.Clamp(ResolveFloat(ctx, owner, effectIndex, "width", _width), MinWidth, MaxWidth);

        // At alpha 0 or 1 the ribbon would be invisible, so nothing is drawn and hit tests are
        // disabled.
        if (color.Alpha <= 1)
        {
            _drawn = null;
            return;
        }

        var now = owner.MotionClockFor(ctx);
        var lag = Math.Max(0.0, -future);
        var ahead = Math.Max(0.0, future);
        // Offsets count samples back from nowSample; positive offsets are past samples, negative
        // ones future samples. With history 3 and future 0, oldest is 45 and newest 0, giving 46
        // samples. With future 2, newest is -30. With future -1, the lag is 1, so oldest is 60 and
        // newest 15.
        var oldest = (int) Math.Ceiling((history + lag) * SamplesPerSecond);
        var newest = ahead > 0
            ? -(int) Math.Ceiling(ahead * SamplesPerSecond)
            : (int) Math.Floor(lag * SamplesPerSecond);
        var headBand = future == 0;
        // Sample times are whole multiples of 1/15 s, so the same instants are sampled from frame
        // to frame while now moves between them.
        var nowSample = (long) Math.Floor(now * SamplesPerSecond);
        var widthPx = width * ctx.CanvasSize.Height;
        // The strip is built 1/0.9 (about 11%) wider than the stroked clip, so the triangle edges
        // fall outside the clip and the antialiased stroke outline forms the visible border. At
        // width 0.01 on a 1000 px canvas, widthPx is 10, the clip is 5 px each side and the strip
        // 5.56 px each side.
        var halfRibbon = widthPx / 2f * 1.1111112f;

        var count = subjects.SubjectCount;
        var lines = new SKPoint[count][];
        var saved = BeginScreenSpace(ctx);
        try
        {
            for (var subject = 0; subject < count; subject++)
            {
                lines[subject] = DrawSubject(ctx, subjects, subject, map, color, history, now, nowSample,
                    oldest, newest, lag, ahead, headBand, widthPx, halfRibbon);
            }
        }
        finally
        {
            // Restoring here ensures the screen-space transform is undone even if a subject
            // throws.
            ctx.Canvas.RestoreToCount(saved);
        }

        // The canvas size is stored so that 0..1 hit-test points scale against the size the lines
        // were drawn at.
        _drawn = new DrawnTrail(lines, widthPx, ctx.CanvasSize);
    }

    private SKPoint[] DrawSubject(RenderContext ctx, IMotionSubjects subjects, int subject, IFieldProjection map,
        SKColor trailColor, double history, double now, long nowSample, int oldest, int newest,
        double lag, double ahead, bool headBand, float widthPx, float halfRibbon)
    {
        var sampleCount = oldest - newest + 1;
        // An empty line keeps lines indexed by subject even when nothing is drawn.
        if (sampleCount <= 0)
            return Array.Empty<SKPoint>();

        var positions = new List<SKPoint>(sampleCount * 2);
        var colors = new List<SKColor>(sampleCount * 2);
        var indices = new List<ushort>(sampleCount * 6);
        var centerLine = new List<SKPoint>(sampleCount);

        using var path = new SKPath();
        var started = false;
        var previous = default(SKPoint);
        var pairs = 0;

        for (var offset = oldest; offset >= newest; offset--)
        {
            var sampleTime = (nowSample - offset) / (double) SamplesPerSecond;
            // Age is measured from now minus lag, so the lagged head has age 0. Future samples get
            // a negative age.
            var age = now - sampleTime - lag;
            if (!subjects.SubjectActive(subject, sampleTime, ctx.FrameSeconds)
                || !subjects.SubjectTerrainPosition(subject, sampleTime, sampleTime, map, out var terrain)
                || !map.TerrainToScreen(terrain, now, out var screen))
                continue;

            var point = ctx.ToAbsolute(screen);
            // The first point only starts the path and the centre line. Its cross-section needs a
            // direction, so the strip begins at the second point.
            if (!started)
            {
                path.MoveTo(point);
                centerLine.Add(point);
                previous = point;
                started = true;
                continue;
            }

            var dx = point.X - previous.X;
            var dy = point.Y - previous.Y;
            var length = MathF.Sqrt(dx * dx + dy * dy);
            // A zero-length or NaN step has no normal, because dividing by the length would fail.
            // The point is skipped, but previous still moves to it.
            if (float.IsNaN(length) || length < 1e-5f)
            {
                previous = point;
                continue;
            }

            var normalX = -dy / length;
            var normalY = dx / length;
            // Past samples fade over history with the optional head band. Future samples fade over
            // the ahead span and never get the head band.
            var alpha = age >= 0 ? AlphaAt(age, history, headBand) : AlphaAt(-age, ahead, false);
            var vertexColor = trailColor.WithAlpha((byte) (trailColor.Alpha * alpha));
            positions.Add(new SKPoint(point.X + normalX * halfRibbon, point.Y + normalY * halfRibbon));
            positions.Add(new SKPoint(point.X - normalX * halfRibbon, point.Y - normalY * halfRibbon));
            colors.Add(vertexColor);
            colors.Add(vertexColor);
            if (pairs > 0)
            {
                // Cross-section k owns vertices 2k and 2k+1. Each new section adds two triangles
                // joining it to the one before. Indices are ushort, and at most 241 sections (482
                // vertices) fit well within range.
                var first = pairs * 2;
                indices.Add((ushort) (first - 2));
                indices.Add((ushort) (first - 1));
                indices.Add((ushort) first);
                indices.Add((ushort) (first - 1));
                indices.Add((ushort) (first + 1));
                indices.Add((ushort) first);
            }
            previous = point;
            path.LineTo(point);
            centerLine.Add(point);
            pairs++;
        }

        // With fewer than two cross-sections there are no triangles, so nothing is drawn and hit
        // tests see no line for this subject.
        if (pairs < 2)
            return Array.Empty<SKPoint>();

        using var strokePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = widthPx };
        // If no fill path is produced, the empty path clips everything away and the ribbon is not
        // drawn.
        using var clip = strokePaint.GetFillPath(path) ?? new SKPath();
        var canvas = ctx.Canvas;
        var saved = canvas.Save();
        canvas.ClipPath(clip, SKClipOperation.Intersect, true);
        using var fill = new SKPaint { IsAntialias = true, Color = SKColors.White };
        using var vertices = SKVertices.CreateCopy(SKVertexMode.Triangles, positions.ToArray(), null,
            colors.ToArray(), indices.ToArray());
        // Modulate multiplies the vertex colours by the white paint, so each vertex colour and its
        // alpha show unchanged.
        canvas.DrawVertices(vertices, SKBlendMode.Modulate, fill);
        canvas.RestoreToCount(saved);
        return centerLine.ToArray();
    }

    private sealed record DrawnTrail(SKPoint[][] Lines, float WidthPx, SKSize Canvas);
}
