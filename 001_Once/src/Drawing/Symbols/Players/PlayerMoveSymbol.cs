using System;
using System.Collections.Generic;
using SkiaSharp;
using Once.Drawing.Capabilities;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols.Lines;

namespace Once.Drawing.Symbols.Players;

/// <summary>
/// A ghost twin of a player, moved from its original place to a second one. The move — angle
/// and distance from start to end — is a polar offset recorded after the symbol's (rectangular)
/// <see cref="DrawingSymbol.Position"/>, so the box drags and animates exactly like any other
/// symbol, and the arrow simply spans between the two, reading the start live. The whole thing
/// grows in from the origin towards the destination.
/// </summary>
[DrawingSymbolType("PlayerGhost")]
public sealed partial class PlayerMoveSymbol : TrackedBoxSymbol , IAlphaAware, IBackgroundAware
{
    public const float DefaultAspect = 1.7777778f;              // the default canvas aspect (16:9)
    public const float ArrowGapRel = 0.0078f;                   // the connector's gap outside each box, as a fraction of the width
    public const float MinArrowRel = 0.0156f;                   // the shortest connector still drawn, as a fraction of the width
    public const float DefaultThickness = 0.006f;
    private const float MaxBend = 3f;                           // the bend's hard cap either way
    private const double ShineLoopSeconds = 2;                  // the shine's loop length

    private const string StartOffsetKey = "startoffset", EndOffsetKey = "endoffset";
    private const string RootPart = "root";
    private const string DestPart = "dest";

    public PlayerMoveSymbol()
    {
        Size = new SKSize(0.0390625f, 0.1388889f);
        _destSize = Size;
    }

	private float _dAngle;
    /// <summary>Angle, in degrees, of the destination from the box's position; <c>0</c> is straight right (counter-clockwise).</summary>
    public float DAngle { get => _dAngle; set => SetField(ref _dAngle, value); }

	private float _dDist;
    /// <summary>Distance of the destination from the box's position, &gt;= 0.</summary>
    public float DDist { get => _dDist; set => SetField(ref _dDist, Math.Max(0, value)); }

	private SKSize _destSize;
    /// <summary>
    /// The destination's width and height, as fractions of the scene.
    /// </summary>
    public SKSize DestSize { get => _destSize; set => SetField(ref _destSize, ClampToMin(value)); }

    private bool _subjectOnly = true;
    /// <summary>
    /// Keep everything but what moved pixel-for-pixel as it was: an alpha mask says which pixels belong
    /// to the player, and those move.
    /// </summary>
    public bool SubjectOnly { get => _subjectOnly; set => SetField(ref _subjectOnly, value); }

    private ILineFill _fill = new SolidFill();
    /// <summary>
    /// How the line itself is drawn.
    /// </summary>
    public ILineFill Fill { get => _fill; set => SetField(ref _fill, value ?? new SolidFill()); }

    private ILineCap _startCap = new NoCap();
    /// <summary>The decoration at the start of the line — by default nothing, so it reads as a path run by the symbol.</summary>
    public ILineCap StartCap { get => _startCap; set => SetField(ref _startCap, value ?? new NoCap()); }

    private ILineCap _endCap = new ArrowCap();
    /// <summary>The decoration at the end of the line — by default an arrowhead, pointing at where the symbol is heading.</summary>
    public ILineCap EndCap { get => _endCap; set => SetField(ref _endCap, value ?? new NoCap()); }

    private SKColor _lineColor = new(200, 0, 0, 255);
    /// <summary>The line's base colour. Must be non-transparent.</summary>
    public SKColor LineColor
    {
        get => _lineColor;
        set => SetField(ref _lineColor, value);
    }

    private SKColor _shineColor = SKColors.White;
    /// <summary>The colour of the animated shine running along the line.</summary>
    public SKColor ShineColor { get => _shineColor; set => SetField(ref _shineColor, value); }

    private bool _line3D;
    /// <summary>Whether the line gets a 3D-look body shade; otherwise it's drawn flat.</summary>
    public bool Line3D { get => _line3D; set => SetField(ref _line3D, value); }

    private float _thickness = DefaultThickness;
    /// <summary>The line's thickness as a fraction of the scene width.</summary>
    public float Thickness { get => _thickness; set => SetField(ref _thickness, Math.Clamp(value, 0.001f, 0.05f)); }

    private float _bend;
    public float Bend { get => _bend; set => SetField(ref _bend, Math.Clamp(value, -3, 3)); }

    public override IEnumerable<DragValue> DragValues()
    {
        foreach (DragValue v in base.DragValues()) yield return v;
        yield return new DragValue("dangle", () => PropertyValue.Of(DAngle), x => DAngle = x.Float);
        yield return new DragValue("ddist", () => PropertyValue.Of(DDist), x => DDist = x.Float);
        yield return new DragValue("bend", () => PropertyValue.Of(Bend), x => Bend = x.Float);
        yield return new DragValue("dsize", () => PropertyValue.Of(DestSize), x => DestSize = x.Size);
        if (_startOffset.HasValue)
            yield return new DragValue(StartOffsetKey, () => PropertyValue.Of(_startOffset.GetValueOrDefault()), x => StartOffset = x.Point);
        if (_endOffset.HasValue)
            yield return new DragValue(EndOffsetKey, () => PropertyValue.Of(_endOffset.GetValueOrDefault()), x => EndOffset = x.Point);
    }

    public override IEnumerable<EditProperty> GetGeometryProperties()
    {
        foreach (EditProperty p in base.GetGeometryProperties()) yield return p;
        if (_startOffset.HasValue)
            yield return new EditProperty<SKPoint>(EditPropertyKind.Geometry, StartOffsetKey, "Start offset",
                () => _startOffset.GetValueOrDefault(), v => StartOffset = v);
        if (_endOffset.HasValue)
            yield return new EditProperty<SKPoint>(EditPropertyKind.Geometry, EndOffsetKey, "End offset",
                () => _endOffset.GetValueOrDefault(), v => EndOffset = v);
    }

	private SKPoint? _startOffset;
    /// <summary>
    /// Where on the source box the connector starts, as a fraction of its half-width and
    /// half-height from the middle — <c>±1</c> on each axis is the very edge. Left <c>null</c>,
    /// the connector starts a small gap outside the side of the source box facing the destination.
    /// </summary>
    public SKPoint? StartOffset
    {
        get => _startOffset;
        set
        {
            SetField(ref _startOffset, value is { } p ? ClampOffset(p) : null);
            _drawnEnds = null;
        }
    }

    private static SKPoint ClampOffset(SKPoint p) => new(Math.Clamp(p.X, -1, 1), Math.Clamp(p.Y, -1, 1));

	private SKPoint? _endOffset;
    /// <summary>
    /// Like <see cref="StartOffset"/>, for the destination's end of the connector.
    /// </summary>
    public SKPoint? EndOffset
    {
        get => _endOffset;
        set
        {
            SetField(ref _endOffset, value is { } p ? ClampOffset(p) : null);
            _drawnEnds = null;
        }
    }

    /// <summary>The offsets as last drawn, or the stored ones while none were drawn.</summary>
    private DrawnEndOffsets DrawnEnds => _drawnEnds ?? new DrawnEndOffsets(_startOffset, _endOffset);

	public void SetAlphaMask(SKBitmap alphaMask) => _alpha = alphaMask;
	public void SetBackground(SKBitmap background) => _frame = background;
	public SKRect? MaskRegion(RenderContext ctx) => _subjectOnly ? RectAround(ctx.ToAbsolute(AnimatedAnchor(ctx)), HalfSizePx(ctx)) : null;

	public override double NaturalIntroSeconds => 1.5;

    /// <inheritdoc />
    public override bool SupportsChromaKey => true;

    // The shine runs on ambient time, so every frame may differ.
    public override bool RequestsRepaint(double clock) => true;

    /// <summary>The copy rectangle of the last render, as fractions of the canvas (left, top, right, bottom).</summary>
    public SKRect LastCopyRect { get; private set; }

	private DrawnDestination DrawnDest => _drawnDest ?? new(_dAngle, _dDist, _destSize, _bend);

    /// <summary>
    /// The connector's two ends as the last draw settled them, as fractions of the canvas it was
    /// drawn into — <c>null</c> while the symbol is too small for an arrow, exactly when nothing
    /// was drawn.
    /// </summary>
    public (SKPoint Start, SKPoint End)? LastConnector =>
        _drawnLine is { } line ? (line.Start, line.End) : null;

    /// <summary>
    /// The destination's own centre in project coordinates — where its box is drawn, as opposed
    /// to <see cref="Position"/>, which is the root's.
    /// </summary>
    public SKPoint DestCenter() => DestCenter(DrawnDest);

    /// <summary>
    /// The symbol's own box together with the destination's box.
    /// </summary>
    public override SKRect GetDrawnBox()
    {
        DrawnDestination d = DrawnDest;
        SKPoint center = DestCenter(d);
        var box = new SKRect(
            center.X - d.Size.Width / 2, center.Y - d.Size.Height / 2,
            center.X + d.Size.Width / 2, center.Y + d.Size.Height / 2);
        return SKRect.Union(GetBoundingBox(), box);
    }

    private SKPoint DestCenter(DrawnDestination drawn)
    {
        SKPoint rel = Polar.FromPolar(drawn.Angle, drawn.Dist, _lastAspect);
        return new SKPoint(Position.X + rel.X, Position.Y + rel.Y);
    }

	public override void DrawChroma(RenderContext ctx) { if (EffectiveChroma(ctx)) Render(ctx, true, false); }

    // The symbol's own pixels, drawn once the frame behind it is this render's: the connector
    // goes underneath wherever the pixels overlap it, so the player reads as in front of the line.
	public override void DrawMain(RenderContext ctx) => Render(ctx, drawConnector: !EffectiveChroma(ctx), drawPixels: true);

    private void Render(RenderContext ctx, bool drawConnector, bool drawPixels)
    {
        float w = ctx.CanvasSize.Width, h = ctx.CanvasSize.Height;
        // An empty canvas would divide by zero in the aspect and the rectangle fractions, so
        // nothing is drawn.
        if (w <= 0 || h <= 0) return;
        // keeps the drag handles' "what the current aspect looks like"
        // maths right across drags, which land outside any render.
        _lastAspect = w / h;

        SKPoint rootCenter = CenterAbs(ctx);
        SKPoint rootHalf = HalfSizePx(ctx);
        float dAngle = EffectiveFloat("dangle", ctx, _dAngle), dDist = EffectiveFloat("ddist", ctx, _dDist);
        SKSize dSize = EffectiveSize("dsize", ctx, _destSize);
        float bend = EffectiveFloat("bend", ctx, _bend);
        // This records the animated destination as drawn, so handles, hit tests and the drawn box
        // follow what is on screen rather than the stored fields.
        _drawnDest = new DrawnDestination(dAngle, dDist, dSize, bend);
        SKPoint polar = Polar.FromPolar(dAngle, dDist, _lastAspect);
        // Polar.FromPolar gives fractions of the canvas, so X scales by the width and Y by the
        // height to land in pixels.
        var destCenter = new SKPoint(rootCenter.X + polar.X * w, rootCenter.Y + polar.Y * h);
        SKPoint destHalf = new(dSize.Width * w / 2, dSize.Height * h / 2);

        float f = Easing.Linear((float)IntroProgress(ctx));
        // Before the intro starts the copy sits on the root, once it ends on the destination, and
        // in between it rides the bent path, so a bent move never cuts the chord.
        SKPoint connectorStart = f >= 1 ? destCenter : f <= 0 ? rootCenter : PointAlong(rootCenter, destCenter, bend, f);
        // The copy's size blends from the root box to the destination box at the same pace, so at
        // f = 0.5 a 40 px half-width root and an 80 px half-width destination give a 60 px
        // half-width copy.
        SKPoint copyHalf = Lerp(rootHalf, destHalf, f);
        SKRect rootRect = RectAround(rootCenter, rootHalf);
        SKRect destRect = RectAround(destCenter, destHalf);
        SKRect copyRect = RectAround(connectorStart, copyHalf);
        LastCopyRect = new SKRect(copyRect.Left / w, copyRect.Top / h, copyRect.Right / w, copyRect.Bottom / h);

        // Effect sizes such as the shadow blur and the shine scale with canvas height, so a 1656
        // px tall canvas gets twice the blur of an 828 px one.
        float canvasScale = h / 828f;
        if (drawConnector) DrawConnector(ctx, rootCenter, rootHalf, destCenter, destHalf, bend, canvasScale, f);
        if (drawPixels) DrawPixels(ctx.Canvas, rootRect, copyRect, w, h, canvasScale);
    }

    /// <summary>
    /// The point a fraction along from <paramref name="from"/> to <paramref name="to"/>, measured
    /// along the actual drawn curve — so a move that's bowed off the straight chord
    /// (<see cref="Bend"/>) still has its copy ride the curve.
    /// </summary>
    private static SKPoint PointAlong(SKPoint from, SKPoint to, float bend, float fraction)
    {
        using var path = new SKPath();
        path.MoveTo(from);
        // A zero bend gives a straight line; any other value bows the path through ControlPoint.
        if (bend != 0) path.QuadTo(ControlPoint(from, to, bend), to);
        else path.LineTo(to);
        using var measure = new SKPathMeasure(path, false, 1);
        float len = measure.Length;
        // A path shorter than 0.001 has nothing to measure, so a straight blend stands in and the
        // copy still moves.
        return len < 0.001f ? Lerp(from, to, fraction) : measure.GetPosition(fraction * len);
    }

    /// <summary>
    /// The symbol's own pixels, copied out of the root rectangle of the alpha mask (or of the
    /// background frame) into the moving copy rectangle. With a mask, a blurred grey shadow of it
    /// is first drawn over the root rectangle.
    /// </summary>
    private void DrawPixels(SKCanvas canvas, SKRect rootRect, SKRect copyRect, float canvasWidth, float canvasHeight, float canvasScale)
    {
        bool masked = _subjectOnly && _alpha != null;
        // With a mask the mask is the source; otherwise the background frame is used, falling back
        // to the mask, and with neither nothing is drawn.
        SKBitmap? picture = masked ? _alpha : _frame ?? _alpha;
        if (picture is null) return;
        // The bitmap may differ in size from the canvas, so the root rectangle is scaled by each
        // axis to find the source pixels.
        float sx = (float)picture.Width / canvasWidth, sy = (float)picture.Height / canvasHeight;
        var source = new SKRect(rootRect.Left * sx, rootRect.Top * sy, rootRect.Right * sx, rootRect.Bottom * sy);
        if (masked)
        {
            // SrcIn keeps only the mask's coverage and paints it in this grey, so the shadow takes
            // the player's outline and none of its colours.
            using var shadow = SKColorFilter.CreateBlendMode(new SKColor(64, 64, 64, 220), SKBlendMode.SrcIn);
            using var blur = SKImageFilter.CreateBlur(10f * canvasScale, 10f * canvasScale);
            using var smear = new SKPaint { IsAntialias = true, ColorFilter = shadow, ImageFilter = blur };
            // The shadow goes over the root first, so the copy drawn after it stays on top
            // wherever the two meet.
            canvas.DrawBitmap(picture, source, rootRect, smear);
        }
        using var paint = new SKPaint { IsAntialias = true };
        canvas.DrawBitmap(picture, source, copyRect, paint);
    }

    private void DrawConnector(RenderContext ctx, SKPoint rootCenter, SKPoint rootHalf, SKPoint destCenter, SKPoint destHalf, float bend, float canvasScale, float slide)
    {
        float w = ctx.CanvasSize.Width, h = ctx.CanvasSize.Height;
        float thickness = EffectiveFloat("thickness", ctx, _thickness) * w;
        SKPoint? startPoint = _startOffset is { } s ? ClampOffset(EffectivePoint("startoffset", ctx, s)) : null;
        SKPoint? endPoint = _endOffset is { } e2 ? ClampOffset(EffectivePoint("endoffset", ctx, e2)) : null;
        // The offsets are recorded before the span check, so handles read the animated offsets
        // even when no connector is drawn.
        _drawnEnds = new DrawnEndOffsets(startPoint, endPoint);
        var ends = ConnectorEndpoints(rootCenter, rootHalf, destCenter, destHalf, w, thickness, startPoint, endPoint);
        // Too short a span draws no connector and clears the cached line, so LastConnector and
        // ConnectorIso return null too.
        if (ends is not (var start, var end)) { _drawnLine = null; return; }

        SKPoint? tether = bend == 0 ? null : ControlPoint(start, end, bend);
        // The cached ends are kept relative to the symbol's render displacement, so a symbol being
        // dragged does not cache a shifted line.
        SKPoint displacement = LastRenderDisplacement;
        _drawnLine = new DrawnConnector(
            new SKPoint(start.X / w - displacement.X, start.Y / h - displacement.Y),
            tether is { } drawnControl ? new SKPoint(drawnControl.X / w - displacement.X, drawnControl.Y / h - displacement.Y) : null,
            new SKPoint(end.X / w - displacement.X, end.Y / h - displacement.Y));

        SKColor line = EffectiveColor("lineColor", ctx, _lineColor);
        SKColor shine = EffectiveColor("shine", ctx, _shineColor);
        ILineCap startCap = LineComponentCatalog.DrawnCap(this, "startcap", ctx, _startCap);
        ILineCap endCap = LineComponentCatalog.DrawnCap(this, "endcap", ctx, _endCap);
        // The caps as drawn are kept so the cap handles match the animated caps rather than the
        // stored ones.
        _drawnStartCap = startCap; _drawnEndCap = endCap;
        ILineFill fill = LineComponentCatalog.DrawnFill(this, "fill", ctx, _fill);
        using var arrow = new SKPath();
        arrow.MoveTo(start);
        if (tether is { } bendControl) arrow.QuadTo(bendControl, end);
        else arrow.LineTo(end);

        using var measure = new SKPathMeasure(arrow);
        float length = measure.Length;
        SKPath shaped = arrow;
        SKPath? partial = null;
        // The wavy fill always draws the whole line.
        if (slide < 1 && length > 0.001f && fill is not WavyFill)
        {
            // The line grows with the intro; the floor of 0.002 keeps a segment as soon as the
            // intro starts, when slide is still near zero.
            partial = measure.GetSegment(0, Math.Max(0.002f, length * slide), true);
            // With no segment nothing is drawn for this frame.
            if (partial is null) return;
            shaped = partial;
        }

        using SKPath outline = LineRenderer.BuildOutline(shaped, thickness, fill, startCap, endCap, SKStrokeJoin.Miter, closed: false);
        // The outline is built by now, so the partial path can be disposed early; when the whole
        // arrow is used, partial stays null.
        partial?.Dispose();
        if (_line3D) LineRenderer.Draw3D(ctx.Canvas, outline, line, ShadowColor, canvasScale);
        else LineRenderer.DrawFlat(ctx.Canvas, outline, line, ShadowColor, thickness / 4f);

        // The shine runs only over the finished connector — a partially grown one has nothing "joined
        // up" to travel, and shining a half-drawn line reads as a loading spinner.
        if (slide < 1 || line.Alpha <= 1 || shine.Alpha <= 1) return;
        // Its own loop runs on ambient animation time, after the loop delay.
        double t = AmbientAnimationTime(ctx);
        if (length < 0.001f) return;

        float shineSize = 20f * canvasScale;
        float veilAlpha = line.Alpha / 255f;
        // The loop waits LoopDelaySeconds of ambient time before the shine first appears.
        if (t < LoopDelaySeconds) return;
        float unit = LoopPhase(t, ShineLoopSeconds);
        float eased = Easing.InOutCubic(unit);
        // The shine's opacity rises to full at mid-loop and falls back, never below 0.3, and is
        // scaled by the line's own alpha.
        float progress = unit < 0.5f ? 2 * unit : 1 - 2 * (unit - 0.5f);
        float shineAlpha = Math.Max(0.3f, progress);

        float startOffset = shineSize + thickness;
        // The shine runs from startOffset before the start to startOffset past the end, so it
        // enters and leaves fully off the line; with length 100 and startOffset 30 it covers -30
        // to 130.
        float offset = -startOffset + (length + 2 * startOffset) * eased;
        SKPoint point;
        // Off the front, the point is pushed back along the first stretch of line, since
        // SKPathMeasure only answers for 0 to length.
        if (offset < 0)
        {
            SKPoint rearMin = measure.GetPosition(0);
            SKPoint doorOrient = LineMath.UnitDirection(rearMin, measure.GetPosition(Math.Min(length, thickness)));
            point = new SKPoint(rearMin.X + doorOrient.X * offset, rearMin.Y + doorOrient.Y * offset);
        }
        else if (offset > length)
        {
            SKPoint frontMax = measure.GetPosition(length);
            SKPoint doorOrient = LineMath.UnitDirection(measure.GetPosition(Math.Max(0, length - thickness)), frontMax);
            point = new SKPoint(frontMax.X + doorOrient.X * (offset - length), frontMax.Y + doorOrient.Y * (offset - length));
        }
        else point = measure.GetPosition(offset);
        LineRenderer.DrawShine(ctx.Canvas, outline, point, shineSize, shine, shineAlpha * veilAlpha);
    }

    /// <summary>
    /// The control point a bent connector is drawn with: off the chord's midpoint, at right angles
    /// to it, by <paramref name="bend"/> times the chord's length.
    /// </summary>
    public static SKPoint ControlPoint(SKPoint start, SKPoint end, float bend)
    {
        float dx = end.X - start.X, dy = end.Y - start.Y;
        var mid = new SKPoint(start.X + dx / 2, start.Y + dy / 2);
        // The chord turned a quarter turn, times bend, so bend 1 sets the control point one chord
        // length off the midpoint, and a negative bend bows the other way.
        return new SKPoint(mid.X - dy * bend, mid.Y + dx * bend);
    }

    /// <summary>
    /// The midpoint of the quadratic <c>start</c> → <see cref="ControlPoint"/> → <c>end</c>.
    /// </summary>
    public static SKPoint ApexPoint(SKPoint start, SKPoint end, float bend)
    {
        float dx = end.X - start.X, dy = end.Y - start.Y;
        // A quadratic's midpoint sits halfway between the chord midpoint and the control point,
        // hence the halved bend term.
        return new SKPoint(start.X + dx / 2 - dy * bend / 2, start.Y + dy / 2 + dx * bend / 2);
    }

    /// <summary>Where the connector starts and ends, in the same space the boxes are given — <c>null</c> while the span is too short for an arrow to meaningfully start (the degenerate zero-length case, or a destination set right on top of the source).</summary>
    /// <remarks>
    /// By default each end sits a gap of <see cref="ArrowGapRel"/> of the width outside its box's
    /// edge, on the line between the two centres (see <see cref="PointOnRect"/>). A pinned offset
    /// anchors that end inside its box instead, <c>±1</c> on each axis being the edge (see
    /// <see cref="StartOffset"/>). While none is pinned, the span check is the centre-to-centre
    /// distance less both edge distances and gaps; otherwise it is the distance between the ends.
    /// </remarks>
    /// <param name="widthUnits">The canvas's aspect — see <see cref="Polar.FromPolar"/> — that the boxes' own
    /// <c>SKSize</c>s live in.</param>
    /// <param name="thickness">The line's own width, in project scene units.</param>
    public static (SKPoint Start, SKPoint End)? ConnectorEndpoints(
        SKPoint rootCenter, SKPoint rootHalf, SKPoint destCenter, SKPoint destHalf,
        float widthUnits, float thickness,
        SKPoint? startOffset, SKPoint? endOffset)
    {
        float gap = ArrowGapRel * widthUnits;
        // The end gap is cut by half the line's width, which pulls the end toward the destination
        // box to leave room for the end cap.
        float endOffsetAmount = gap - thickness / 2;
        float keepClear = MinArrowRel * widthUnits;
        SKPoint start = startOffset is { } s
            ? new SKPoint(rootCenter.X + s.X * rootHalf.X, rootCenter.Y + s.Y * rootHalf.Y)
            : PointOnRect(rootCenter, destCenter, rootHalf, gap);
        SKPoint end = endOffset is { } e
            ? new SKPoint(destCenter.X + e.X * destHalf.X, destCenter.Y + e.Y * destHalf.Y)
            : PointOnRect(destCenter, rootCenter, destHalf, endOffsetAmount);
        // With no pinned offset the check runs on the centres and box edges rather than the ends,
        // so a destination overlapping the root, which can flip the ends' order, still counts as
        // too short.
        if (startOffset is null && endOffset is null)
        {
            float unitLength = Dist(rootCenter, destCenter);
            float edgeOffset = Dist(rootCenter, PointOnRect(rootCenter, destCenter, rootHalf, 0));
            float destEdgeOffset = Dist(destCenter, PointOnRect(destCenter, rootCenter, destHalf, 0));
            // The clear span is the distance between centres less both centre-to-edge lengths and
            // both gaps; under MinArrowRel of the width no connector is drawn.
            if (unitLength - edgeOffset - destEdgeOffset - gap - endOffsetAmount < keepClear)
                return null;
        }
        else if (Dist(start, end) < keepClear)
            return null;
        return (start, end);
    }

    /// <summary>
    /// Where the line along <paramref name="center"/> → <paramref name="target"/> crosses the
    /// rectangle with half-extents <paramref name="half"/>, pushed <paramref name="offset"/> further
    /// along that line.
    /// </summary>
    public static SKPoint PointOnRect(SKPoint center, SKPoint target, SKPoint half, float offset)
    {
        double dx = target.X - center.X, dy = target.Y - center.Y;
        double length = Math.Sqrt(dx * dx + dy * dy);
        // Empty boxes or matching centres have no direction, so the centre itself is returned and
        // the offset is ignored.
        if (half.X <= 0 || half.Y <= 0 || length == 0) return center;
        // t is the fraction of the way to the target at which the line leaves the box on each
        // axis; a zero delta on an axis never meets that side.
        double tx = dx == 0 ? double.PositiveInfinity : half.X / Math.Abs(dx);
        double ty = dy == 0 ? double.PositiveInfinity : half.Y / Math.Abs(dy);
        // Capping t at 1 keeps the point from passing the target when the target lies inside the
        // box.
        double t = Math.Min(Math.Min(tx, ty), 1);
        double ux = dx / length, uy = dy / length;
        return new SKPoint((float)(center.X + dx * t + ux * offset), (float)(center.Y + dy * t + uy * offset));
    }

    private static float Dist(SKPoint a, SKPoint b) => MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    private static SKPoint Lerp(SKPoint a, SKPoint b, float t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    private static SKRect RectAround(SKPoint center, SKPoint half) => new(center.X - half.X, center.Y - half.Y, center.X + half.X, center.Y + half.Y);

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // The symbol's own glyph at its start, with the arrow running on to where it's heading.
        float patch = size.Width / 2;
        Preview.DrawPlayerIcon(canvas, new SKRect(size.Width / 20f, size.Height / 2 - patch / 2, size.Width / 20f + patch, size.Height / 2 + patch / 2));

        using var moveLine = new SKPath(); moveLine.MoveTo(size.Width * 0.55f, size.Height * 0.5f); moveLine.LineTo(size.Width * 0.97f, size.Height * 0.5f);
        float thickness = size.Height * 0.09f;
        using var outline = LineRenderer.BuildOutline(moveLine, thickness, _fill, new NoCap(), new ArrowCap());
        LineRenderer.DrawFlat(canvas, outline, _lineColor, new SKColor(255, 255, 255, 60), thickness / 4f);
        LineRenderer.DrawShine(canvas, outline, new SKPoint(size.Width * 0.7f, size.Height * 0.5f), Preview.Px(size, 20), _shineColor, 0.8f);
    }

    /// <summary>The destination box in project coordinates — what the gizmo panel reads its box
    /// handles off, and what dragging it writes back through (the move stays polar).</summary>
    public SKRect DestBox() => DestBox(DrawnDest);

    private SKRect DestBox(DrawnDestination drawn)
    {
        SKPoint c = DestCenter(drawn);
        SKSize s = drawn.Size;
        return new SKRect(c.X - s.Width / 2, c.Y - s.Height / 2, c.X + s.Width / 2, c.Y + s.Height / 2);
    }

    // The connector lives in isotropic space (see ConnectorEndpoints): handle positions must be
    // too, or a grab lands beside the line on a width-to-height canvas.
    private SKPoint ToIso(SKPoint rel) => new(rel.X * _lastAspect, rel.Y);
    private SKPoint FromIso(SKPoint iso) => new(iso.X / _lastAspect, iso.Y);

    /// <summary>
    /// The connector's isotropic endpoint triple in symbol-relative space, or <c>null</c> when
    /// the span is too short for an arrow to exist — the last drawn connector if there is one,
    /// else worked out from the drawn destination. Its middle point is <c>null</c> while there's
    /// no bend.
    /// </summary>
    private (SKPoint Start, SKPoint? Control, SKPoint End)? ConnectorIso()
    {
        // The last drawn connector wins, so handles match what was drawn, animation included.
        if (_drawnLine is { } cached)
            return (ToIso(cached.Start), cached.Control is { } control ? ToIso(control) : null, ToIso(cached.End));

        float aspect = _lastAspect;
        DrawnDestination drawn = DrawnDest;
        SKSize boxSize = DrawnSize;
        // The half-widths are multiplied by the aspect to bring them into the same isotropic space
        // as ToIso.
        var rootHalf = new SKPoint(boxSize.Width / 2 * aspect, boxSize.Height / 2);
        var destHalf = new SKPoint(drawn.Size.Width / 2 * aspect, drawn.Size.Height / 2);
        DrawnEndOffsets drawnEnds = DrawnEnds;
        if (ConnectorEndpoints(
                ToIso(Position), rootHalf, ToIso(DestCenter(drawn)), destHalf, aspect,
                _thickness * aspect, drawnEnds.Start, drawnEnds.End) is not (var start, var end))
        {
            return null;
        }
        return (start, drawn.Bend == 0 ? null : ControlPoint(start, end, drawn.Bend), end);
    }

    // Whether the box touches the connector's stroke, tested in the connector's isotropic space
    // along its line or, when bent, along its quadratic curve.
    private bool ConnectorMeets(SKRect box)
    {
        if (ConnectorIso() is not var (start, control, end)) return false;
        var isoBox = new SKRect(box.Left * _lastAspect, box.Top, box.Right * _lastAspect, box.Bottom);
        SKPoint[] chain;
        if (control is { } c)
        {
            chain = new SKPoint[17];
            for (int i = 0; i < chain.Length; i++)
            {
                float t = i / 16f, u = 1 - t;
                chain[i] = new SKPoint(u * u * start.X + 2 * u * t * c.X + t * t * end.X,
                                       u * u * start.Y + 2 * u * t * c.Y + t * t * end.Y);
            }
        }
        else chain = [start, end];
        return GizmoMath.ChainMeetsRect(chain, false, _thickness * _lastAspect / 2, isoBox);
    }
	/// <summary>
	/// A box selection picks the symbol up if it touches the root, the destination or the
	/// connector.
	/// </summary>
	public override bool MeetsBox(SKRect box) => GizmoMath.RectsMeet(GetBoundingBox(), box) || GizmoMath.RectsMeet(DestBox(), box) || ConnectorMeets(box);

    public override PartDrag? BeginPartDrag(SKPoint grabRel)
    {
        SKRect destBox = DestBox(DrawnDest);
        SKRect rootBox = GetBoundingBox();
        // Where the boxes overlap, the destination is grabbed first.
        if (!destBox.Contains(grabRel))
        {
            if (!rootBox.Contains(grabRel)) return null;
            return BeginPartDrag(RootPart);
        }
        return BeginPartDrag(DestPart);
    }

    // Two parts: dragging the destination re-aims the move's polar offset; dragging the root
    // moves the symbol while the polar offset is re-solved so the destination stays put. The
    // connector moves nothing at all: it spans between the two.
    public override PartDrag? BeginPartDrag(string partId)
    {
        float aspect = _lastAspect;
        DrawnDestination drawn0 = DrawnDest;
        // The drag is measured from the offset at grab time, in canvas fractions, so each callback
        // gets the whole move so far, not the step since the last one.
        var polar0 = Polar.FromPolar(drawn0.Angle, drawn0.Dist, aspect);
        SKRect destBox0 = DestBox(drawn0);
        SKRect rootBox0 = GetBoundingBox();

        if (partId == DestPart)
        {
            return new PartDrag(total =>
            {
                (float Angle, float Dist) next = Polar.ToPolar(
                    new SKPoint(polar0.X + total.X, polar0.Y + total.Y), aspect);
                // The fields are written directly with one change notice, rather than one per
                // setter.
                _dAngle = next.Angle;
                _dDist = next.Dist;
                _drawnDest = new DrawnDestination(_dAngle, _dDist, _destSize, _bend);
                OnPropertyChanged(nameof(DAngle));
            }, destBox0, new[] { rootBox0 }, DestPart);
        }
        if (partId == RootPart)
        {
            SKPoint applied = default;
            return new PartDrag(total =>
            {
                // MoveBySilent takes steps, so only the part of the drag not yet applied is passed
                // on.
                SKPoint delta = new(total.X - applied.X, total.Y - applied.Y);
                if (delta.X != 0 || delta.Y != 0)
                {
                    MoveBySilent(delta);
                    applied = total;
                }
                // Keep the destination where it was: its polar offset takes up the root's move.
                (float Angle, float Dist) next = Polar.ToPolar(
                    new SKPoint(polar0.X - total.X, polar0.Y - total.Y), aspect);
                _dAngle = next.Angle;
                _dDist = next.Dist;
                _drawnDest = new DrawnDestination(_dAngle, _dDist, _destSize, _bend);
                OnPropertyChanged(nameof(DAngle));
            }, rootBox0, new[] { destBox0 }, RootPart);
        }
        return null;
    }

    public override EditHandle? FollowingHandle(EditHandle leader) =>
        // A resize handle has no follower here.
        leader.Kind == HandleKind.Resize ? null : base.FollowingHandle(leader);

    /// <inheritdoc />
	public override bool Grows => false;

    /// <inheritdoc />
	public override bool LeadsGroup(EditHandle handle) => handle.Kind != HandleKind.Resize;

    /// <summary>
    /// While a destination handle is dragged the root box stays put, and while a box handle is
    /// dragged the destination box does.
    /// </summary>
    public override IReadOnlyList<SKRect> PartStaying(EditHandle handle) => handle.Id switch
    {
        { } id when id.StartsWith("dest-", StringComparison.Ordinal) => new[] { GetBoundingBox() },
        { } id when id.StartsWith("box-", StringComparison.Ordinal) => new[] { DestBox() },
        _ => Array.Empty<SKRect>()
    };

	public override IEnumerable<EditHandle> GetHandles()
    {
        float canvasAspect = _lastAspect;
        SKPoint rootCenter = Position;
        SKSize rootSize = DrawnSize;
        (float dAngle, float dDist, SKSize dSize, float bend) = DrawnDest;
        SKPoint destCenter = DestCenter(new DrawnDestination(dAngle, dDist, dSize, bend));
        var rootHalf = new SKPoint(rootSize.Width / 2 * canvasAspect, rootSize.Height / 2);
        var destHalf = new SKPoint(dSize.Width / 2 * canvasAspect, dSize.Height / 2);
        DrawnEndOffsets drawnEnds = DrawnEnds;
        var ends = ConnectorEndpoints(
            ToIso(rootCenter), rootHalf, ToIso(destCenter), destHalf, canvasAspect,
            _thickness * canvasAspect, drawnEnds.Start, drawnEnds.End);

        if (EditGestures.AdvancedGizmos && ends is { } endsIso)
        {
            (SKPoint start, SKPoint connectorEnd) = endsIso;

            yield return new EditHandle(HandleKind.Point, FromIso(start),
                dragged => StartOffset = BoxLocal(dragged, rootCenter, rootSize), "start-offset", false, null);
            yield return new EditHandle(HandleKind.Point, FromIso(connectorEnd),
                dragged => EndOffset = BoxLocal(dragged, destCenter, dSize), "end-offset", false, null);
        }

        if (ends is { } chordIso)
        {
            (SKPoint startIso, SKPoint endIso) = chordIso;
            float chordX = endIso.X - startIso.X, chordY = endIso.Y - startIso.Y;
            float chordLen = MathF.Sqrt(chordX * chordX + chordY * chordY);
            var mid = new SKPoint(startIso.X + chordX / 2, startIso.Y + chordY / 2);
            // Dragging the apex sets the bend from the drag's distance off the chord.
            if (EditGestures.AdvancedGizmos)
                yield return new EditHandle(HandleKind.Point, FromIso(ApexPoint(startIso, endIso, bend)), dragged =>
                {
                    // The drag is read against the chord captured when these handles were made,
                    // not the live chord.
                    if (chordLen < 1e-5f) return; // a zero-length chord has no direction to measure against
                    SKPoint offset = ToIso(dragged);
                    // The signed distance of the drag from the chord's midpoint, along its normal.
                    float h2 = ((offset.X - mid.X) * -chordY + (offset.Y - mid.Y) * chordX) / chordLen;
                    // The apex sits bend / 2 chord lengths off the chord (see ApexPoint), so bend
                    // is twice the height over the chord; a height of 10 on a chord of 50 gives
                    // bend 0.4, clamped to ±3 by the setter.
                    Bend = 2 * h2 / chordLen;
                    _drawnDest = new DrawnDestination(dAngle, dDist, dSize, _bend);
                }, "apex", false, null);

            SKPoint startDirection, endDirection;
            if (bend != 0)
            {
                SKPoint control = ControlPoint(startIso, endIso, bend);
                startDirection = LineMath.UnitDirection(startIso, control);
                endDirection = LineMath.UnitDirection(control, endIso);
            }
            else startDirection = endDirection = LineMath.UnitDirection(startIso, endIso);

            // The start cap's handles point backward, away from the line, so the direction is
            // flipped.
            foreach (EditHandle handle in DrawnCapHandles(_startCap, _drawnStartCap, startIso, new SKPoint(-startDirection.X, -startDirection.Y), _thickness * canvasAspect, "startcap"))
                yield return new EditHandle(handle.Kind, FromIso(handle.Position),
                    dragged => handle.OnDrag.Invoke(ToIso(dragged)), handle.Id, false, null);
            foreach (EditHandle handle in DrawnCapHandles(_endCap, _drawnEndCap, endIso, endDirection, _thickness * canvasAspect, "endcap"))
                yield return new EditHandle(handle.Kind, FromIso(handle.Position),
                    dragged => handle.OnDrag.Invoke(ToIso(dragged)), handle.Id, false, null);
        }

        SKRect rotatedBox = new SKRect(destCenter.X - dSize.Width / 2, destCenter.Y - dSize.Height / 2, destCenter.X + dSize.Width / 2, destCenter.Y + dSize.Height / 2);
        SKSize rootSize0 = rootSize, destSize0 = dSize;
        Action<SKRect> boxDrag = box =>
        {
            // The destination's new centre is written back as a polar offset from the root, so its
            // place survives later root moves.
            _destSize = ClampToMin(new SKSize(box.Width, box.Height));
            if (EditGestures.SymmetricResize)
                SetSizeDrawn(new SKSize(rootSize0.Width + _destSize.Width - destSize0.Width, rootSize0.Height + _destSize.Height - destSize0.Height));
            (float Angle, float Dist) polar = Polar.ToPolar(new SKPoint(box.MidX - rootCenter.X, box.MidY - rootCenter.Y), canvasAspect);
            _dAngle = polar.Angle;
            _dDist = polar.Dist;
            _drawnDest = new DrawnDestination(_dAngle, _dDist, _destSize, _bend);
            OnPropertyChanged(nameof(DestSize));
        };
        foreach (EditHandle h in BoxHandles.For(rotatedBox, MinSize, false, boxDrag, null))
            yield return new EditHandle(h.Kind, h.Position, h.OnDrag, "dest-" + (h.Id?.StartsWith("box-") == true ? h.Id[4..] : h.Id), false, h.Preview);
        foreach (EditHandle handle in base.GetHandles())
            yield return new EditHandle(handle.Kind, handle.Position,
                dragged =>
                {
                    handle.OnDrag.Invoke(dragged);
                    // A symmetric resize grows the destination by as much as the root.
                    if (!EditGestures.SymmetricResize) return;
                    var now = DrawnSize;
                    // The destination takes the root's size change, measured from the sizes when
                    // the handles were made, so repeated drag calls never add up.
                    _destSize = ClampToMin(new SKSize(destSize0.Width + now.Width - rootSize0.Width, destSize0.Height + now.Height - rootSize0.Height));
                    _drawnDest = new DrawnDestination(_dAngle, _dDist, _destSize, _bend);
                    OnPropertyChanged(nameof(DestSize));
                }, handle.Id, false, handle.Preview);
    }

    /// <summary>A point relative to a box's centre, in units of the box's half-extents.</summary>
    private static SKPoint BoxLocal(SKPoint point, SKPoint center, SKSize size) =>
        new(size.Width > 0f ? (point.X - center.X) / (size.Width / 2) : 0f,
            size.Height > 0f ? (point.Y - center.Y) / (size.Height / 2) : 0f);

	protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new EditProperty<bool>(EditPropertyKind.Toggle, "subjectOnly", "Subject only",
            () => SubjectOnly, v => SubjectOnly = v) { LabelKey = "DrawSidebar_SubjectOnly", Group = EditGroup.Behaviour };
        yield return new ColorEditProperty("lineColor", "Line colour", () => LineColor, v => LineColor = v, null) { LabelKey = "Toolbar_Label_LineColor", Group = EditGroup.Line };
        yield return new ColorEditProperty("shine", "Shine", () => ShineColor, v => ShineColor = v, null) { LabelKey = "Toolbar_Label_ShineColor", Group = EditGroup.Line };
        yield return new EditProperty<bool>(EditPropertyKind.Toggle, "line3d", "3D line", () => Line3D, v => Line3D = v) { LabelKey = "DrawSidebar_3DLine", Group = EditGroup.Line };
        yield return new NumberEditProperty("thickness", "Thickness", () => Thickness, v => Thickness = v, 0.002f, 0.02f) { LabelKey = "DrawSidebar_Thickness", Group = EditGroup.Line };

        yield return new EditProperty<string>(EditPropertyKind.LineStyle, "fill", "Line style", () => Fill.Key, key => { Fill = LineComponentCatalog.CreateFill(key); OnPropertyChanged(nameof(Fill)); }) { LabelKey = "DrawSidebar_LineStyle", Group = EditGroup.Line };
        foreach (EditProperty p in Fill.GetEditProperties("fill", "Line style")) yield return p;

        yield return new EditProperty<string>(EditPropertyKind.ArrowCap, "startcap", "Start cap", () => StartCap.Key, key => { if (key != StartCap.Key) { StartCap = LineComponentCatalog.CreateCap(key); OnPropertyChanged(nameof(StartCap)); } }) { LabelKey = "DrawSidebar_StartCap", Group = EditGroup.Line };
        foreach (EditProperty p in StartCap.GetEditProperties("startcap", "Start cap")) yield return p;

        yield return new EditProperty<string>(EditPropertyKind.ArrowCap, "endcap", "End cap", () => EndCap.Key, key => { if (key != EndCap.Key) { EndCap = LineComponentCatalog.CreateCap(key); OnPropertyChanged(nameof(EndCap)); } }) { LabelKey = "DrawSidebar_EndCap", Group = EditGroup.Line };
        foreach (EditProperty p in EndCap.GetEditProperties("endcap", "End cap")) yield return p;

        yield return new NumberEditProperty("bend", "Bend", () => Bend, v => Bend = v, -3, 3) { LabelKey = "DrawSidebar_Bend", Group = EditGroup.Line, Placement = true };
        yield return new NumberEditProperty("dangle", "Direction", () => DAngle, v => DAngle = v, -180, 180) { Unit = NumberUnit.Degrees, LabelKey = "DrawSidebar_Direction", Group = EditGroup.Advanced, Placement = true };
        yield return new NumberEditProperty("ddist", "Distance", () => DDist, v => DDist = v, 0, 1) { LabelKey = "DrawSidebar_Distance", Group = EditGroup.Advanced, Placement = true };
    }

    private void CopyMoveStateTo(PlayerMoveSymbol target)
    {
        CopyBoxStateTo(target);
        target._dAngle = _dAngle;
        target._dDist = _dDist;
        target._destSize = _destSize;
        target._subjectOnly = _subjectOnly;
        // Fill and caps are cloned so the copy never shares editable line parts with the original.
        target._fill = _fill.Clone();
        target._startCap = _startCap.Clone();
        target._endCap = _endCap.Clone();
        target._lineColor = _lineColor;
        target._shineColor = _shineColor;
        target._line3D = _line3D;
        target._thickness = _thickness;
        target._bend = _bend;
        target._startOffset = _startOffset;
        target._endOffset = _endOffset;
    }

    protected override bool HasOffset() => base.HasOffset() || _startOffset.HasValue || _endOffset.HasValue;
    protected override void ResetOffset()
    {
        base.ResetOffset();
        StartOffset = null;
        EndOffset = null;
        // Animation keys for the cleared offsets are mapped to an empty name.
        RenameKeys(key => key is "startoffset" or "endoffset" ? "" : null);
    }
    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        if (blank is not PlayerMoveSymbol b)
            return;

        DestSize = b.DestSize;
        DAngle = b.DAngle;
        DDist = b.DDist;
        StartOffset = b.StartOffset;
        EndOffset = b.EndOffset;
        Bend = b.Bend;
    }
    public override DrawingSymbol Clone()
    {
        PlayerMoveSymbol clone = new PlayerMoveSymbol();
        CopyMoveStateTo(clone);
        return clone;
    }
    private sealed record DrawnEndOffsets(SKPoint? Start, SKPoint? End);
    private static readonly SKColor ShadowColor = new(0, 0, 0, 80);
    private sealed record DrawnDestination(float Angle, float Dist, SKSize Size, float Bend);
    private sealed record DrawnConnector(SKPoint Start, SKPoint? Control, SKPoint End);

	private SKBitmap? _alpha;
    /// <summary>The background frame the symbol's pixels are copied from when there is no mask.</summary>
	private SKBitmap? _frame;
    private DrawnDestination? _drawnDest;
    private DrawnConnector? _drawnLine;
    private ILineCap? _drawnStartCap, _drawnEndCap;
    private DrawnEndOffsets? _drawnEnds;
    private float _lastAspect = DefaultAspect;
}
