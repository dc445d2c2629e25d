using SkiaSharp;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;

namespace Once.Drawing.Symbols;

/// <summary>
/// A trackable symbol drawn as a box of <see cref="Size"/> around its
/// position, resized through <see cref="BoxHandles.For"/> with the
/// symbol's minimum size. A drag moves the box by its drawn centre (see
/// <see cref="MoveBy"/>).
/// </summary>
public abstract class TrackedBoxSymbol : TrackableStaticSymbol
{
    DrawnBox? _drawnBox;
    /// <summary>
    /// Stored sizes are fractions of the canvas; the default box covers a tenth of each axis.
    /// </summary>
    SKSize _size = new(0.1f, 0.1f);

    protected TrackedBoxSymbol()
    {
        // The box starts centred on the canvas.
        Position = new SKPoint(0.5f, 0.5f);
    }

    /// <summary>Width and height, never below <see cref="MinSize"/>.</summary>
    public SKSize Size
    {
        get => _size;
        // Every stored size goes through the clamp, so Size never reads below MinSize.
        set => SetField(ref _size, ClampToMin(value));
    }

    /// <summary>The base's drag values, then the size.</summary>
    public override IEnumerable<DragValue> DragValues()
    {
        foreach (var value in base.DragValues()) yield return value;

        yield return new DragValue("size",
            () => PropertyValue.Of(Size),
            value => Size = value.Size);
    }

    /// <summary>Half the stored width.</summary>
    public override float SubjectRadius(int index) => _size.Width / 2;

    /// <summary>The smallest size the box can take.</summary>
    protected virtual SKSize MinSize => new(0.02f, 0.035f);

    /// <summary>The tracked region is the symbol's own box.</summary>
    public override SKSize? TrackRegionSize(float canvasAspect)
    {
        // The drawn size is used, so the tracker region matches what is on screen rather than the
        // stored size.
        var bbox = GetBoundingBox();
        return new SKSize(bbox.Width, bbox.Height);
    }

    /// <summary><paramref name="size"/>, grown to at least <see cref="MinSize"/> per axis.</summary>
    protected SKSize ClampToMin(SKSize size)
        => new(Math.Max(MinSize.Width, size.Width), Math.Max(MinSize.Height, size.Height));

    /// <summary>
    /// Holds a drawn centre where the symbol allows it; unconstrained by
    /// default.
    /// </summary>
    protected virtual SKPoint ConstrainCenter(SKPoint drawnCenter) => drawnCenter;

    /// <summary>
    /// The drawn width and height: the size last drawn, or the stored
    /// size before any drawing.
    /// </summary>
    protected SKSize DrawnSize
        => _drawnBox?.Size ?? _size;

    /// <summary>
    /// Half the drawn box's width and height, in pixels, at
    /// <paramref name="ctx"/>'s canvas size. Records the size being drawn
    /// for <see cref="DrawnSize"/>.
    /// </summary>
    protected SKPoint HalfSizePx(RenderContext ctx)
    {
        var size = EffectiveSize("size", ctx, _size);
        // A new record is made only when the drawn size changes, so repeated frames at one size
        // allocate nothing.
        if (_drawnBox?.Size != size)
            _drawnBox = new DrawnBox(size);

        // Fractions scale to pixels: width 0.1 on a 1920 px canvas gives a half width of 96 px.
        return new SKPoint(
            size.Width * ctx.CanvasSize.Width / 2,
            size.Height * ctx.CanvasSize.Height / 2);
    }

    /// <inheritdoc />
    public override SKRect GetBoundingBox()
    {
        // Before the first draw this is the stored size; afterwards it is the size last drawn,
        // which can differ when the size is animated.
        var size = DrawnSize;
        return new SKRect(
            Position.X - size.Width / 2,
            Position.Y - size.Height / 2,
            Position.X + size.Width / 2,
            Position.Y + size.Height / 2);
    }

    /// <summary>
    /// The box drag handles, limited to <see cref="MinSize"/>.
    /// </summary>
    public override IEnumerable<EditHandle> GetHandles()
        => BoxHandles.For(GetBoundingBox(), MinSize, edgeHandles: false,
                          BeginBoxEdit());

    /// <summary>
    /// Sets the stored and the drawn size straight away, so the drawn
    /// shape never waits a frame (<see cref="DrawnSize"/>).
    /// </summary>
    protected void SetSizeDrawn(SKSize size)
    {
        // The same clamp as the Size setter keeps handle edits and growth above MinSize.
        _size = ClampToMin(size);
        _drawnBox = new DrawnBox(_size);
    }

    /// <summary>The box can be grown.</summary>
    public override bool Grows => true;

    /// <inheritdoc />
    public override void GrowBy(SKSize delta)
    {
        // Grows from the drawn size rather than the stored one, the same
        // basis a box drag resizes from.
        var size = DrawnSize;
        SetSizeDrawn(new SKSize(size.Width + delta.Width, size.Height + delta.Height));
        // SetSizeDrawn bypasses the setter, so the notification is raised here by hand.
        OnPropertyChanged(nameof(Size));
    }

    /// <summary>
    /// The render displacement as of the last <see cref="CenterAbs"/> call.
    /// </summary>
    protected SKPoint LastRenderDisplacement { get; private set; }

    /// <summary>
    /// The drawn centre in absolute coordinates; records
    /// <see cref="LastRenderDisplacement"/>.
    /// </summary>
    protected SKPoint CenterAbs(RenderContext ctx)
    {
        LastRenderDisplacement = GetRenderDisplacement(ctx);
        return ctx.ToAbsolute(AnimatedAnchor(ctx));
    }

    /// <summary>
    /// Moves the drawn centre by <paramref name="delta"/>, held by
    /// <see cref="ConstrainCenter"/>. A centre the constraint would
    /// already move is moved freely.
    /// </summary>
    public override void MoveBy(SKPoint delta)
    {
        // The drawn centre is the position plus the displacement recorded by the last CenterAbs,
        // so it is only current after a render.
        var shift = LastRenderDisplacement;
        var current = new SKPoint(Position.X + shift.X, Position.Y + shift.Y);

        // An already off-limits centre would snap on the first drag, so it is moved unconstrained.
        if (ConstrainCenter(current) != current)
        {
            base.MoveBy(delta);
            return;
        }

        var constrained = ConstrainCenter(new SKPoint(
            current.X + delta.X, current.Y + delta.Y));
        // Only the part of the step the constraint lets through is passed on: current (0.9, 0.5),
        // delta (0.2, 0) held at (1.0, 0.5) moves by (0.1, 0).
        base.MoveBy(new SKPoint(constrained.X - current.X, constrained.Y - current.Y));
    }

    /// <summary>
    /// Starts a box edit: the returned action resizes the box to each new
    /// rectangle and moves the position along with its centre.
    /// </summary>
    protected System.Action<SKRect> BeginBoxEdit()
    {
        // How far the position has been moved during this edit so far.
        var applied = default(SKPoint);
        // The start position and displacement are captured once; every later rectangle in the edit
        // is measured against them.
        var startCenter = Position;
        var displacement = LastRenderDisplacement;

        // The constraint only applies when the drawn centre already
        // satisfies it at the start of the edit.
        var startCentre = new SKPoint(
            startCenter.X + displacement.X, startCenter.Y + displacement.Y);
        // This decision is fixed for the whole edit, so a centre that starts outside the
        // constraint stays free throughout.
        var constrain = ConstrainCenter(startCentre) == startCentre;

        return newBox =>
        {
            // A box whose drawn centre leaves the constraint is clamped
            // back rather than refused.
            var center = new SKPoint(
                newBox.MidX + displacement.X, newBox.MidY + displacement.Y);
            // newBox is a copy of the struct, so offsetting it does not change the caller's
            // rectangle.
            var held = constrain ? ConstrainCenter(center) : center;
            if (held != center)
                newBox.Offset(held.X - center.X, held.Y - center.Y);

            // The size is set before the move so the bounding box at the new centre already has
            // the new size.
            SetSizeDrawn(new SKSize(newBox.Width, newBox.Height));

            // MoveBySilent, not MoveBy: only the part of the move not yet
            // applied during this edit is added.
            var skipped = new SKPoint(newBox.MidX - startCenter.X - applied.X,
                                      newBox.MidY - startCenter.Y - applied.Y);
            // Zero steps skip the move and keep applied unchanged.
            if (skipped.X != 0 || skipped.Y != 0)
            {
                MoveBySilent(skipped);
                // Applied builds up the total, so the position always ends at the box centre:
                // centres at 0.52 and then 0.55 from a start of 0.5 move it by 0.02 and then by
                // 0.03.
                applied = new SKPoint(applied.X + skipped.X, applied.Y + skipped.Y);
            }

            OnPropertyChanged(nameof(Size));
        };
    }

    /// <summary>
    /// Copies the base state, the tracking state and the size to
    /// <paramref name="target"/>.
    /// </summary>
    protected void CopyBoxStateTo(TrackedBoxSymbol target)
    {
        // Size is set on the field directly, so the target gets it without a clamp, a notification
        // or a drawn-size update.
        CopyBaseTo(target);
        CopyTrackingTo(target);
        target._size = _size;
    }

    /// <summary>Size back to the fresh symbol's, alongside the shared placement.</summary>
    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        if (blank is TrackedBoxSymbol fresh)
            _size = fresh._size;
    }

    /// <summary>The base's geometry properties, then the size.</summary>
    public override IEnumerable<EditProperty> GetGeometryProperties()
    {
        foreach (var property in base.GetGeometryProperties()) yield return property;

        yield return new EditProperty<SKSize>(EditPropertyKind.Geometry,
            "size", "Size",
            () => Size,
            value => Size = value);
    }

    /// <summary>The size the box was last drawn at.</summary>
    private sealed record DrawnBox(SKSize Size);
}
