/*
 * Holds the endpoints, look and animation shared by the quadratic-curve arrows, leaving the middle
 * point to the subclass through ApexPoint. Setting Start or End, moving, copying, resetting and
 * construction each recompute Position as the chord midpoint via SyncAnchor. DerivedControl turns
 * the apex into the Bézier control that MeetsBox and the subclass drawing use, while
 * GetBoundingBox uses the apex itself. Subclasses choose preview caps and ground shadow through
 * virtual members, and ToShape passes the whole state to LineSymbol.LayShape.
 */
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;
/// <summary>
/// Shared geometry and animation for the two quadratic-Bézier flights:
/// a known <c>Start</c> and <c>End</c>, plus a middle the subclass owns
/// — an apex (<see cref="ParabolicArrowSymbol"/>) or a control point
/// (<see cref="ParabolicFlightArrowSymbol"/>).
/// </summary>
public abstract class ParabolicBaseSymbol : StaticSymbol, IPerspectiveAware, IEdgePointIterator, ILineEndpoints
{
    // Editor-plane endpoints.
    private SKPoint _start = new(0.35f, 0.6f);
    private SKPoint _end = new(0.65f, 0.6f);
    private SKColor _color = new(255, 0, 0, 255);
    private SKColor _shine = SKColors.White;
    public SKColor ShadowColor { get; set; } = new(0, 0, 0, 80);
    /// <summary>
    /// A fraction of canvas width, since DrawMain multiplies it by the width.
    /// </summary>
    private float _thickness = 2f / 150f;
    private bool _dashed;
    private bool _line3D = true;

    public SKPoint Start
    {
        get => _start;
        set
        {
            // SetField comes first so SyncAnchor recentres Position on the new endpoint.
            SetField(ref _start, value);
            SyncAnchor();
        }
    }

    public SKPoint End
    {
        get => _end;
        set
        {
            SetField(ref _end, value);
            SyncAnchor();
        }
    }

    /// <summary>
    /// Only the two endpoints count as edge points; the apex is left out.
    /// </summary>
    public IReadOnlyList<SKPoint> GetEdgePoints() =>
        [_start, _end];

    public override IReadOnlyList<SKPoint> QuickEditPoints(RenderContext ctx) =>
        GetEdgePoints(ctx);

    /// <summary>
    /// Adds the same animation offset DrawMain applies, but no perspective projection.
    /// </summary>
    public virtual IReadOnlyList<SKPoint> GetEdgePoints(RenderContext ctx)
    {
        var off = GetAnimationDelta(ctx);
        return
        [
            new SKPoint(_start.X + off.X, _start.Y + off.Y),
            new SKPoint(_end.X + off.X, _end.Y + off.Y)
        ];
    }

    // A flight opens into an arc.
    public bool EdgesClosed => false;
    public IPerspective Perspective { get; set; } = CameraPerspective.Default;
    public SKColor Color { get => _color; set => SetField(ref _color, value); }
    public SKColor ShineColor { get => _shine; set => SetField(ref _shine, value); }

    public float Thickness
    {
        get => _thickness;
        // The clamp means zero or negative input, including ScaleMeasures with factor 0, leaves a
        // 0.0005 hairline.
        set => SetField(ref _thickness, Math.Max(0.0005f, value));
    }

    public bool IsDashed { get => _dashed; set => SetField(ref _dashed, value); }
    public bool Line3D { get => _line3D; set => SetField(ref _line3D, value); }
    /// <summary>
    /// The point the curve passes through at t = 0.5.
    /// </summary>
    protected abstract SKPoint ApexPoint { get; }
    protected const double ShineLoopSeconds = 2.0;

    /// <summary>
    /// A repaint is requested at every clock value.
    /// </summary>
    public override bool RequestsRepaint(double clock) => true;

    public override double NaturalIntroSeconds => 1.0;

    public virtual void EndsDrawn()
    {
    }

    public void ScaleMeasures(float factor)
    {
        Thickness *= factor;
    }

    /// <summary>
    /// Position is the chord midpoint, not the apex, so moving only the apex leaves the anchor in
    /// place.
    /// </summary>
    protected void SyncAnchor() =>
        Position = new SKPoint((_start.X + _end.X) / 2f, (_start.Y + _end.Y) / 2f);

    protected ParabolicBaseSymbol()
    {
        SyncAnchor();
    }

    /// <summary>
    /// The shared shine-loop phase for a fully drawn symbol: once the
    /// intro is done and the post-intro delay has passed, the shine
    /// travels from <c>Start</c> to <c>End</c> over <see
    /// cref="ShineLoopSeconds"/>, sweeping a triangular alpha envelope.
    /// </summary>
    protected (float Position, float Alpha) ShinePhase(double introK, double ambient)
    {
        // Nothing shines during the intro or before LoopDelaySeconds of ambient time.
        if (introK < 1.0 || ambient < LoopDelaySeconds)
        {
            return (0f, 0f);
        }
        float t = LoopPhase(ambient, ShineLoopSeconds);
        // Alpha rises with an ease-out over the first half of the loop and falls linearly over the
        // second: t 0.75 gives 0.5.
        float alpha = t < 0.5f ? Easing.OutCubic(t * 2f) : 1f - (t - 0.5f) * 2f;
        return (Easing.InOutCubic(t), alpha);
    }

    public override void MoveBy(SKPoint delta)
    {
        // Both fields change before any notification, so listeners never see one endpoint moved
        // without the other.
        _start = new SKPoint(_start.X + delta.X, _start.Y + delta.Y);
        _end = new SKPoint(_end.X + delta.X, _end.Y + delta.Y);
        SyncAnchor();
        OnPropertyChanged(nameof(Start));
        OnPropertyChanged(nameof(End));
    }

    public override SKRect GetBoundingBox()
    {
        var apex = ApexPoint;
        // Uses the apex, not the control point, padded on every side by the thickness.
        float left = Math.Min(_start.X, Math.Min(_end.X, apex.X)) - _thickness;
        float top = Math.Min(_start.Y, Math.Min(_end.Y, apex.Y)) - _thickness;
        float right = Math.Max(_start.X, Math.Max(_end.X, apex.X)) + _thickness;
        float bottom = Math.Max(_start.Y, Math.Max(_end.Y, apex.Y)) + _thickness;
        return new SKRect(left, top, right, bottom);
    }

    /// <summary>
    /// The Bézier control point that makes the curve pass through the apex.
    /// </summary>
    protected SKPoint DerivedControl
    {
        get
        {
            var apex = ApexPoint;
            var mid = new SKPoint((_start.X + _end.X) / 2, (_start.Y + _end.Y) / 2);
            // A quadratic's point at t = 0.5 is half the chord midpoint plus half the control, so
            // control = 2·apex − mid. Example: Start (0,0), End (1,0), apex (0.5,−0.36) give
            // control (0.5,−0.72).
            return new SKPoint(2 * apex.X - mid.X, 2 * apex.Y - mid.Y);
        }
    }

    public override bool MeetsBox(SKRect box)
    {
        // Tests the editor-plane curve, without animation offset or perspective.
        return CurveMeets(_start, DerivedControl, _end, box);
    }

    protected bool CurveMeets(SKPoint start, SKPoint control, SKPoint end, SKRect box)
    {
        // Samples at t = 0, 1/24, …, 1 turn the curve into an open 25-point polyline whose last
        // point is exactly End.
        Span<SKPoint> points = stackalloc SKPoint[25];
        points[0] = start;
        for (int i = 1; i <= 24; i++)
        {
            float t = i / 24f, inv = 1f - t;
            points[i] = new SKPoint(
                inv * inv * start.X + 2f * inv * t * control.X + t * t * end.X,
                inv * inv * start.Y + 2f * inv * t * control.Y + t * t * end.Y);
        }
        // A parabolic is drawn fatter than a plain line of the same
        // width; grow the hit tube so a lasso meets the visible curve.
        float hitExtra = Math.Max(0.01f, _thickness * 1.5f);
        // With the default thickness of about 0.0133 the extra is 0.02; thin lines are floored at
        // 0.01.
        return GizmoMath.ChainMeetsRect(points, false, hitExtra, box);
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        // Keys color, shine, thickness, dashed and line3d are the ones DrawMain passes to its
        // Effective lookups.
        foreach (var p in CameraPerspective.EditProperties(this))
        {
            yield return p;
        }
        yield return new ColorEditProperty("color", "Color",
            () => Color, color => Color = color)
        { LabelKey = "Toolbar_Label_Color", Group = EditGroup.Line };
        yield return new ColorEditProperty("shine", "Shine",
            () => ShineColor, color => ShineColor = color)
        { LabelKey = "Toolbar_Label_ShineColor", Group = EditGroup.Line };
        yield return new EditProperty<float>(EditPropertyKind.Thickness,
            "thickness", "Thickness", () => Thickness,
            value => Thickness = value)
        { LabelKey = "DrawSidebar_Thickness", Group = EditGroup.Line };
        yield return new EditProperty<bool>(EditPropertyKind.Toggle,
            "dashed", "Dashed", () => IsDashed,
            value => IsDashed = value)
        { LabelKey = "DrawSidebar_Dashed", Group = EditGroup.Line };
        yield return new EditProperty<bool>(EditPropertyKind.Toggle,
            "line3d", "3D line", () => Line3D,
            value => Line3D = value)
        { LabelKey = "DrawSidebar_3DLine", Group = EditGroup.Line };
    }

    /// <summary>
    /// The caps drawn on the preview; each flight picks its own.
    /// </summary>
    protected virtual (ILineCap Start, ILineCap End) PreviewCaps =>
        (new NoCap(), new ArrowCap());

    /// <summary>
    /// Whether the preview draws a ground shadow along the full chord.
    /// </summary>
    protected virtual bool PreviewGroundShadow => false;

    private static readonly SKPoint PreviewStart = new(0.48f, 0.9f);
    private static readonly SKPoint PreviewControl = new(0.1f, 0.1f);
    private static readonly SKPoint PreviewEnd = new(0.93f, 0.24f);
    private static SKPoint Tile(SKPoint relative, SKSize size) =>
        new(relative.X * size.Width, relative.Y * size.Height);

    /// <summary>
    /// A miniature quadratic with the symbol's own look.
    /// </summary>
    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        float thickness = LineSymbol.PreviewStroke(size, _thickness);
        var start = Tile(PreviewStart, size);
        var control = Tile(PreviewControl, size);
        var end = Tile(PreviewEnd, size);
        using var quad = new SKPath();
        quad.MoveTo(start);
        quad.QuadTo(control, end);
        var (previewStartCap, previewEndCap) = PreviewCaps;
        var dashFill = IsDashed ? (ILineFill)new DashedFill() : new SolidFill();
        // A bar end cap takes its own route: the curve is trimmed back by PreviewBarSetBack
        // thicknesses, an arrow-headed outline of the untrimmed curve is built too, and
        // LineSymbol.DrawPreviewOutline draws both.
        if (previewEndCap is BarCap previewEndBar)
        {
            using var trimmed = LineSymbol.TrimmedEnd(quad,
                LineSymbol.PreviewBarSetBack * thickness);
            using var barred = LineRenderer.BuildOutline(quad, thickness,
                new SolidFill(), new NoCap(), ArrowCap.NewArrowHead(),
                SKStrokeJoin.Miter);
            // The curve's midpoint.
            var barAt = new SKPoint(0.25f * start.X + 0.25f * end.X
                + 0.5f * control.X, 0.25f * start.Y + 0.25f * end.Y
                + 0.5f * control.Y);
            LineSymbol.DrawPreviewOutline(canvas, size, trimmed, thickness,
                dashFill, previewStartCap,
                LineSymbol.PreviewBar(previewEndBar),
                Color, ShineColor, barred, barAt);
            return;
        }
        using var outline = LineRenderer.BuildOutline(quad, thickness,
            dashFill, previewStartCap, previewEndCap,
            SKStrokeJoin.Miter);
        // m fits the outline into the tile; the shadow, highlight width and shine position all go
        // through it so they line up.
        var m = Preview.FitPath(outline, size);
        if (PreviewGroundShadow)
        {
            // The shadow spans the full chord.
            using var chord = new SKPath();
            chord.MoveTo(start);
            (chord).LineTo(end);
            // A straight chord outline at 70% thickness with the end cap, drawn in translucent
            // white.
            using var shadow = LineRenderer.BuildOutline(chord, thickness * 0.7f,
                new SolidFill(), new NoCap(), previewEndCap, SKStrokeJoin.Miter);
            shadow.Transform(m);
            LineRenderer.DrawFlat(canvas, shadow, new SKColor(255, 255, 255, 60));
        }
        LineRenderer.DrawFlat(canvas, outline, Color,
            new SKColor(255, 255, 255, 60), thickness * m.ScaleX / 4f);
        // The shine sits at the curve's midpoint.
        var shineAt = new SKPoint(
            0.25f * start.X + 0.25f * end.X + 0.5f * control.X,
            0.25f * start.Y + 0.25f * end.Y + 0.5f * control.Y);
        // With the preview points the midpoint is (0.4025, 0.335) of the tile before mapping
        // through m.
        LineRenderer.DrawShine(canvas, outline, m.MapPoint(shineAt),
            thickness * m.ScaleX, ShineColor, 0.8f);
    }

    protected void CopyParabolicStateTo(ParabolicBaseSymbol target)
    {
        // After CopyBaseTo the fields are written without change notifications, and SyncAnchor
        // restores Position from the copied endpoints; the apex is left to the subclass.
        CopyBaseTo(target);

        target._start = _start;
        target._end = _end;
        target._color = _color;
        target._shine = _shine;
        target.ShadowColor = ShadowColor;
        target._thickness = _thickness;
        target._dashed = _dashed;
        target._line3D = _line3D;
        target.Perspective = Perspective;
        target.SyncAnchor();
    }

    /// <summary>
    /// The plain <see cref="LineSymbol"/> that traces this shape's real
    /// outline (apex or control point included), sharing all drawing
    /// properties and keeping the timeline identity.
    /// </summary>
    public DrawingSymbol ToShape(DrawingSymbol blank)
    {
        // Caps are passed only for ParabolicArrowSymbol and tracks only for
        // ParabolicFlightArrowSymbol; the final argument is 1 for a flight and −1 otherwise.
        CopyBaseTo(blank);
        var arrow = this as ParabolicArrowSymbol;
        var flight = this as ParabolicFlightArrowSymbol;
        return LineSymbol.LayShape(this, blank, _start, _end,
            flight?.StartTrack, flight?.EndTrack, _color, _shine,
            _thickness, _dashed ? new DashedFill() : new SolidFill(), _line3D,
            arrow?.StartCap, arrow?.EndCap, Perspective,
            "color", "dashed", flight != null ? 1 : -1);
    }

    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        if (blank is not ParabolicBaseSymbol b)
        {
            return;
        }
        // Only the endpoints are taken, without notifications; subclasses copy their own middle
        // point.
        _start = b._start;
        _end = b._end;
        SyncAnchor();
    }

    /// <summary>
    /// Unit direction of a sample of the flattened path around <paramref
    /// name="at"/> — a cap there points backwards, toward where the path
    /// came from.
    /// </summary>
    protected static SKPoint DirectionAt(SKPathMeasure measure, float at,
        float back) =>
        LineMath.UnitDirection(measure.GetPosition(Math.Max(0f, at - back)),
            measure.GetPosition(at));
}
