using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Symbols;

/// <summary>
/// The round symbols — a disc that tracking can move. <see cref="Radius"/> is its only size; the body is drawn,
/// boxed and hit-tested through the projection it was last drawn under.
/// </summary>
public abstract partial class TrackedDiscSymbol : TrackableStaticSymbol, INodeBody, ISubjectSized
{
    /// <summary>Stops the radius reaching 0.</summary>
    private const float MinRadius = 0.001f;

    /// <summary>The share of the subject's height that sets the disc's width.</summary>
    public const float SubjectHeightShare = 0.46f;

    /// <summary>Stops a subject with no measured height fitting the radius to 0.</summary>
    public const float SubjectRadiusFloor = 0.008f;

    /// <summary>The radius a disc is reset to when it has no subject to size it.</summary>
    public const float NoSubjectRadius = 0.021f;

    /// <summary>The gap between the circle's edge and the resize grip.</summary>
    private const float ResizeHandleGap = 0.012f;

    private DrawnDisc? _drawn;

    protected TrackedDiscSymbol()
    {
        Position = new SKPoint(0.5f, 0.5f);
    }

    /// <inheritdoc />
    public override SKPoint TrackBoxAnchor => new SKPoint(0.5f, 1f);

    private float _radius = 0.05f;
    public float Radius
    {
        get => _radius;
        // Every write is clamped here, so scaling, dragging and growing can never drive the radius
        // to zero or below.
        set => SetField(ref _radius, Math.Max(MinRadius, value));
    }

    public virtual void ScaleMeasures(float factor) => Radius *= factor;

    /// <summary>
    /// The region is one radius wide and two radii tall times the aspect, so it stays round in
    /// pixels on a non-square canvas.
    /// </summary>
    public override SKSize? TrackRegionSize(float canvasAspect) => new(Radius, 2f * Radius * canvasAspect);

    public override IEnumerable<DragValue> DragValues()
    {
        foreach (DragValue value in base.DragValues()) yield return value;
        yield return new DragValue("radius", () => PropertyValue.Of(Radius), value => Radius = value.Float);
    }

    /// <inheritdoc />
    public override float SubjectRadius(int index) => _radius;

    /// <summary>The radius that fits a subject of the given relative height on a canvas of the given aspect.</summary>
    public static float RadiusFromSubjectHeight(float heightRel, float canvasAspect)
    {
        // A zero or negative aspect falls back to 16:9, so the division below never uses zero.
        float aspect = canvasAspect > 0f ? canvasAspect : 16f / 9f;
        float width = SubjectHeightShare * heightRel / aspect;
        // The floor is added in quadrature, not as a minimum. A zero height gives exactly the
        // floor, and a tall subject tends to the plain width. For example, a height of 0.5 at 16:9
        // gives a width of about 0.129, and a radius of about 0.130.
        return MathF.Sqrt(SubjectRadiusFloor * SubjectRadiusFloor + width * width);
    }

    public void SizeToSubject(SKSize? subjectRel, float canvasAspect)
    {
        // A null subject leaves the radius as it is. Only a measured size refits it.
        if (subjectRel is { } size) Radius = RadiusFromSubjectHeight(size.Height, canvasAspect);
    }

    /// <summary>How far the hit-tested body reaches, in radii.</summary>
    protected virtual float BodyReach => 1f;

    /// <summary>How far the bounding box reaches, in radii.</summary>
    protected virtual float BoxReach => BodyReach;

    /// <summary>The scale the body's projection is drawn at.</summary>
    protected virtual float DrawnRadiusScale => 1f;

    /// <summary>The pixels the drawing stacks around the circle; zero unless it draws more than the disc.</summary>
    protected virtual float StackPx(float canvasHeight) => 0f;

    /// <summary>The pixels taken by <paramref name="steps"/> stacked layers, three pixels each.</summary>
    protected static float StackStepsPx(int steps) => 3f * Math.Max(0, steps);

    /// <summary>The number of layers to draw at the canvas's height, at least one.</summary>
    protected static int StackLayers(float canvasHeight, int perReference) =>
        Math.Max(1, (int)(perReference * canvasHeight / 828f));

    /// <summary>
    /// The radius the body draws at, and as a side effect the projection it draws under. The drawn pair is cached,
    /// so the bounding box, the hit test and the handles read the same values.
    /// </summary>
    protected float ResolveDrawnRadius(RenderContext ctx)
    {
        float radius = EffectiveFloat("radius", ctx, Radius);
        // With no canvas, the identity matrix stands in, so the shape is still measured against
        // the canvas size alone.
        DiscShape shape = DiscShape.Under(ctx.Canvas?.TotalMatrix ?? SKMatrix.Identity, ctx.CanvasSize,
            Position, DrawnRadiusScale, StackPx(ctx.CanvasSize.Height));
        DrawnDisc? drawn = _drawn;
        // A new pair is made only when the radius or shape changed. Readers that hold the old pair
        // keep a consistent radius and shape.
        if (drawn is null || drawn.Radius != radius || drawn.Shape != shape) _drawn = new DrawnDisc(radius, shape);
        return radius;
    }

    /// <inheritdoc />
    /// <remarks>
    /// The two projected diameters, as half-extents, around the centre — the values the body was drawn at, so a tilted
    /// disc's box hugs the ellipse it drew rather than a circle of the same area.
    /// </remarks>
    public override SKRect GetBoundingBox()
    {
        // This falls back to the authored values when nothing has been drawn yet.
        DrawnDisc d = DrawnOrAuthored;
        SKSize half = d.Shape.HalfExtent(d.Radius * BoxReach);
        return new SKRect(Position.X - half.Width, Position.Y - half.Height,
                          Position.X + half.Width, Position.Y + half.Height);
    }

    /// <inheritdoc />
    /// <remarks>The box is moved to be relative to <see cref="Position"/> and tested against the projected body.</remarks>
    public override bool MeetsBox(SKRect box)
    {
        DrawnDisc d = DrawnOrAuthored;
        // The box is a copy, so moving it into the disc's local frame leaves the caller's
        // rectangle untouched.
        box.Offset(-Position.X, -Position.Y);
        return d.Shape.Meets(box, d.Radius * BodyReach);
    }

    /// <inheritdoc />
    /// <remarks>A single resize grip, just outside the circle at its right-hand extreme.</remarks>
    public override IEnumerable<EditHandle> GetHandles()
    {
        DrawnDisc d = DrawnOrAuthored;
        yield return DiscSizeHandle(Position, d.Radius, d.Shape, BodyReach, BoxReach, value => Radius = value, id: "radius");
    }

    public override bool Grows => true;

    public override void GrowBy(SKSize delta)
    {
        // This is the screen width of one radius unit at box reach. A degenerate projection with
        // near-zero width leaves the radius unchanged instead of dividing by it.
        float width = DrawnOrAuthored.Shape.HalfExtent(BoxReach).Width * 2f;
        if (width > 1e-6f) Radius += delta.Width / width;
    }

    private static EditHandle DiscSizeHandle(SKPoint center, float radius, DiscShape shape,
        float bodyReach, float boxReach, Action<float> apply, string id)
    {
        // The screen width of one unit of radius, used to turn the grip's horizontal offset back into a radius.
        float widthPerRadius = shape.HalfExtent(bodyReach).Width;

        // The grip sits one drawn radius plus the gap to the right of the centre. The drag below
        // subtracts the same gap, so grabbing the grip in place returns the same radius.
        return new EditHandle(HandleKind.Resize, new SKPoint(center.X + radius * widthPerRadius + ResizeHandleGap, center.Y),
            draggedTo =>
            {
                // The absolute offset lets the grip be dragged to either side. A degenerate
                // projection ignores the drag.
                if (widthPerRadius > 1e-6f)
                    apply((MathF.Abs(draggedTo.X - center.X) - ResizeHandleGap) / widthPerRadius);
            }, id, false,
            // The box of the circle the drag would give.
            widthPerRadius > 1e-6f
                ? draggedTo =>
                {
                    // The preview is clamped to the same minimum the Radius setter applies, so the
                    // previewed box matches the result.
                    SKSize half = shape.HalfExtent(Math.Max(MinRadius,
                        (MathF.Abs(draggedTo.X - center.X) - ResizeHandleGap) / widthPerRadius) * boxReach);
                    return new SKRect(center.X - half.Width, center.Y - half.Height, center.X + half.Width, center.Y + half.Height);
                }
                : null);
    }

    // --- node body (INodeBody) ---
    public void PlaceAsNode(SKPoint centerRel, float sizeRel)
    {
        Position = centerRel;
        Radius = sizeRel;
        // The offset is cleared so the node sits exactly at the given centre.
        Offset = default;
    }

    public bool NodeMeets(SKRect deltaBox, float sizeRel, SKPoint centerRel, NodeView view) =>
        DiscShape.Under(view.Camera, view.Canvas, centerRel, DrawnRadiusScale, StackPx(view.Canvas.Height)).Meets(deltaBox, sizeRel * BodyReach);

    public SKSize NodeHalfExtent(float sizeRel, SKPoint centerRel, NodeView view) =>
        DiscShape.Under(view.Camera, view.Canvas, centerRel, DrawnRadiusScale, StackPx(view.Canvas.Height)).HalfExtent(sizeRel * BoxReach);

    public EditHandle NodeSizeHandle(SKPoint centerRel, float sizeRel, NodeView view, Action<float> apply, string id) =>
        DiscSizeHandle(centerRel, sizeRel, DiscShape.Under(view.Camera, view.Canvas, centerRel, DrawnRadiusScale, StackPx(view.Canvas.Height)), BodyReach, BoxReach, apply, id);

    [JsonIgnore, IgnoreDataMember]
    public IReadOnlyCollection<string> BodyPropertyKeys => DiscBodyKeys;

    /// <summary>Copies the shared disc and tracking state onto <paramref name="target"/>.</summary>
    protected void CopyDiscStateTo(TrackedDiscSymbol target)
    {
        CopyBaseTo(target);
        CopyTrackingTo(target);
        target.Radius = Radius;
    }

    /// <inheritdoc />
    /// <remarks>Also resets the radius to <see cref="NoSubjectRadius"/> when the blank is a disc.</remarks>
    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        // Only a disc blank gets the no-subject radius. Other blanks keep what the base reset
        // gives them.
        if (blank is TrackedDiscSymbol) Radius = NoSubjectRadius;
    }

    /// <summary>Copies this disc's state, its base edit values and its shared camera onto <paramref name="blank"/>.</summary>
    public TrackedDiscSymbol ToDesign(TrackedDiscSymbol blank)
    {
        CopyDiscStateTo(blank);
        foreach (EditProperty source in GetEditProperties())
        {
            // Only values are carried over (actions hold none), and each is matched by key. A key
            // the blank does not have is skipped.
            if (source is ActionEditProperty) continue;
            foreach (EditProperty design in blank.GetEditProperties())
                if (design.Key == source.Key)
                {
                    design.SetBoxed(source.GetBoxed());
                    break;
                }
        }
        // The camera is shared only when neither disc owns its own camera.
        if (!OwnCamera && !blank.OwnCamera
            && (this as IPerspectiveAware)?.Perspective is CameraPerspective camera
            && blank is IPerspectiveAware designCamera)
            designCamera.Perspective = camera;
        return blank;
    }

    /// <summary>The canvas size used when the real one is empty.</summary>
    private static readonly SKSize ReferenceCanvas = new(1920f, 1080f);

    private static readonly string[] DiscBodyKeys = ["radius"];

    /// <summary>
    /// The disc's projection at its centre: the screen steps that one local step along each axis maps to, plus the
    /// lift the stacked layers add.
    /// </summary>
    private readonly record struct DiscShape(float XFromU, float XFromV, float YFromU, float YFromV, float Lift)
    {
        /// <summary>The horizontal screen step of one local step along X.</summary>
        public float XFromU { get; init; } = XFromU;

        /// <summary>The horizontal screen step of one local step along Y.</summary>
        public float XFromV { get; init; } = XFromV;

        /// <summary>The vertical screen step of one local step along X, in canvas-aspect units.</summary>
        public float YFromU { get; init; } = YFromU;

        /// <summary>The vertical screen step of one local step along Y, in canvas-aspect units.</summary>
        public float YFromV { get; init; } = YFromV;

        /// <summary>How far the body is lifted, from <c>stackPx</c> over the canvas width and scale.</summary>
        public float Lift { get; init; } = Lift;

        /// <summary>The shape of a disc centred at <paramref name="centerRel"/> under <paramref name="camera"/>:
        /// the centre is taken back through the camera's inverse when it has one, and the camera's unit steps there
        /// are measured and scaled by <paramref name="scale"/>.</summary>
        public static DiscShape Under(SKMatrix camera, SKSize canvas, SKPoint centerRel, float scale, float stackPx)
        {
            // An empty canvas measures against a 1920×1080 reference, so the aspect and lift below
            // never divide by zero.
            if (canvas.Width <= 0 || canvas.Height <= 0) canvas = ReferenceCanvas;
            SKPoint center = new(centerRel.X * canvas.Width, centerRel.Y * canvas.Height);
            // A singular camera is used as given. Mapping the centre back and forward then lands
            // the origin on the centre itself.
            SKPoint anchor = camera.TryInvert(out SKMatrix inverse) ? inverse.MapPoint(center) : center;
            SKPoint o = camera.MapPoint(anchor);
            SKPoint xAxis = camera.MapPoint(anchor + new SKPoint(1f, 0f));
            SKPoint yAxis = camera.MapPoint(anchor + new SKPoint(0f, 1f));
            // The vertical steps are scaled by width over height, so both axes are in
            // width-relative units like the radius.
            float cellAspect = canvas.Width / canvas.Height;
            return new DiscShape(
                XFromU: (xAxis.X - o.X) * scale,
                XFromV: (yAxis.X - o.X) * scale,
                YFromU: (xAxis.Y - o.Y) * cellAspect * scale,
                YFromV: (yAxis.Y - o.Y) * cellAspect * scale,
                Lift: scale > 0f ? stackPx / canvas.Width / scale : 0f);
        }

        /// <summary>Whether the body meets <paramref name="deltaBox"/>, given relative to the disc's centre: the box's
        /// corners are carried through the projection's inverse and tested against a thick segment of
        /// <paramref name="radius"/>.</summary>
        public bool Meets(SKRect deltaBox, float radius)
        {
            float det = XFromU * YFromV - XFromV * YFromU;
            // A projection collapsed to a line cannot be inverted, so it never meets any box.
            if (MathF.Abs(det) < 1e-12f) return false;
            // Solved by Cramer's rule.
            SKPoint[] corners = [new SKPoint(deltaBox.Left, deltaBox.Top),
                                 new SKPoint(deltaBox.Right, deltaBox.Top),
                                 new SKPoint(deltaBox.Right, deltaBox.Bottom),
                                 new SKPoint(deltaBox.Left, deltaBox.Bottom)];
            Span<SKPoint> carried = corners;
            for (int i = 0; i < 4; i++)
            {
                SKPoint c = carried[i];
                // This applies the inverse 2×2 matrix: each corner is divided by the determinant
                // to get local disc coordinates.
                carried[i] = new SKPoint((YFromV * c.X - XFromV * c.Y) / det, (XFromU * c.Y - YFromU * c.X) / det);
            }
            // The body is a segment from the centre up to the lift, thickened by the radius, so
            // stacked layers are hit-testable too.
            return GizmoMath.ThickSegmentMeetsPolygon(default, new SKPoint(0f, -Lift), radius, carried);
        }

        /// <summary>Half the screen box of a disc of <paramref name="radius"/> under this projection.</summary>
        public SKSize HalfExtent(float radius) =>
            new(radius * MathF.Sqrt(XFromU * XFromU + XFromV * XFromV), radius * MathF.Sqrt(YFromU * YFromU + YFromV * YFromV));
    }

    /// <summary>The radius and shape the body was last drawn at.</summary>
    private sealed record DrawnDisc(float Radius, DiscShape Shape);

    /// <summary>
    /// The radius and projection of the last draw; before any draw, the authored radius under the
    /// symbol's own camera on the reference canvas.
    /// </summary>
    private DrawnDisc DrawnOrAuthored => _drawn ?? new DrawnDisc(Radius,
        DiscShape.Under((this as IPerspectiveAware)?.Perspective?.GetMatrix() ?? SKMatrix.Identity, ReferenceCanvas,
            Position, DrawnRadiusScale, StackPx(ReferenceCanvas.Height)));
}
