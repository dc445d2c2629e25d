using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using SkiaSharp;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;

namespace Once.Drawing.Symbols;

/// <summary>
/// A static symbol whose drawn position can be tracked: a manual
/// <see cref="Offset"/> sits on top of the position and whatever the
/// animation does, and the symbol can follow a <see cref="TrackedRegion"/>.
/// </summary>
public abstract class TrackableStaticSymbol : StaticSymbol, ITrackable, IMotionSubjects
{
    SKPoint _offset;
    SKRect? _trackedRegion;

    /// <summary>
    /// One subject per symbol (<see cref="IMotionSubjects"/>).
    /// </summary>
    public int SubjectCount => 1;

    /// <summary>
    /// The effective position plus the effective offset at
    /// <paramref name="videoTime"/>.
    /// </summary>
    public SKPoint SubjectPosition(int index, double videoTime)
    {
        // The effective position already carries the animation, so only the offset is added;
        // unlike the render path, Position is not added again.
        var animation = GetEffectivePosition(videoTime);
        var offset = EffectiveOffset(videoTime);
        return new SKPoint(animation.X + offset.X, animation.Y + offset.Y);
    }

    /// <inheritdoc />
    public SKPoint SubjectPosition(int index, RenderContext ctx)
        => AnimatedAnchor(ctx);

    /// <inheritdoc />
    public bool SubjectActive(int index, double videoTime, double frameSeconds)
        => SubjectActive(index, new TimelineTime(videoTime), frameSeconds);

    /// <inheritdoc />
    public bool SubjectActive(int index, TimelineTime at, double frameSeconds)
    {
        // A null window means the symbol never shows, so it is inactive at every time.
        if (ResolvedWindow(frameSeconds) is { } window
            && window.Contains(at))
            // A finite data extent bounds the motion too.
            return Animation.DataExtent(0)?.Contains(new TimelineTime(at.Video)) ?? true;

        // Outside the resolved window the subject is inactive even when the animation would still
        // have data there.
        return false;
    }

    /// <inheritdoc />
    public bool SubjectHasMotion(int index) => Animation.Moves();

    /// <inheritdoc />
    public bool SubjectTerrainPosition(int index, double clock, double videoTime,
        IFieldProjection map, out SKPoint terrain)
        => Animation.TerrainPoint(videoTime, out terrain)
           || map.ScreenToTerrain(SubjectPosition(index, clock), videoTime, out terrain);

    /// <inheritdoc />
    public bool SubjectTerrainPosition(int index, RenderContext ctx,
        IFieldProjection map, out SKPoint terrain)
        => Animation.TerrainPoint(ctx.VideoTime, out terrain)
           || map.ScreenToTerrain(SubjectPosition(index, ctx), ctx.VideoTime, out terrain);

    /// <inheritdoc />
    public bool SubjectMotionPoint(int index, double clock, double videoTime,
        IFieldProjection map, out SKPoint terrain)
        => Animation.TerrainPoint(videoTime, out terrain)
           || map.ScreenToTerrain(GetEffectivePosition(clock), videoTime, out terrain);

    /// <summary>Half the bounding box's width, at least a sliver.</summary>
    public virtual float SubjectRadius(int index)
        => Math.Max(0.01f, GetBoundingBox().Width / 2);

    /// <summary>
    /// The manual offset from the animated anchor.
    /// </summary>
    public SKPoint Offset
    {
        // Setting this raises the change notification through SetField; MoveBySilent writes the
        // backing field directly to skip it.
        get => _offset;
        set => SetField(ref _offset, value);
    }

    /// <summary>
    /// The region the symbol follows while it is being tracked, or
    /// <see langword="null"/> when there is no track.
    /// </summary>
    public SKRect? TrackedRegion
    {
        get => _trackedRegion;
        set => SetField(ref _trackedRegion, value);
    }

    /// <summary>
    /// The point of the tracked region the symbol's position follows, as
    /// fractions of the region: its centre by default.
    /// </summary>
    public virtual SKPoint TrackBoxAnchor => new(0.5f, 0.5f);

    /// <summary>
    /// The centre of the symbol's tether: the bounding-box centre.
    /// Serialization skips it.
    /// </summary>
    [JsonIgnore]
    [IgnoreDataMember]
    public virtual SKPoint TetherPoint
    {
        get
        {
            // For a box symbol this follows the drawn size, so the tether can lag the stored size
            // by one frame.
            var bbox = GetBoundingBox();
            return new SKPoint(bbox.MidX, bbox.MidY);
        }
    }

    /// <summary>
    /// The tracked region's size, or <see langword="null"/> for the
    /// tracker's default.
    /// </summary>
    public virtual SKSize? TrackRegionSize(float canvasAspect) => null;

    /// <summary>
    /// The point the tracker probes from for a region of
    /// <paramref name="regionHeight"/>: the position by default.
    /// </summary>
    public virtual SKPoint TrackProbeAnchor(float regionHeight) => Position;

    /// <summary>
    /// The offset to store once the first track lands: the measured one
    /// by default.
    /// </summary>
    public virtual SKPoint OffsetAfterFirstTrack(SKRect stored, SKPoint measured)
        => measured;

    /// <inheritdoc />
    [JsonIgnore]
    [IgnoreDataMember]
    public IReadOnlyList<TrackedTarget> TrackedTargets =>
    [
        new TrackedTarget(
            Animation,
            Position, _offset,
            "offset",
            _trackedRegion,
            region => TrackedRegion = region,
            offset => Offset = offset,
            null,
            animation => Animation = animation),
    ];

    /// <summary>
    /// The offset at <paramref name="clock"/>, read through the timeline
    /// exactly like an animation offset.
    /// </summary>
    public SKPoint EffectiveOffset(double clock)
        => EffectivePoint("offset", clock, _offset);

    /// <summary>Rendering twin of <see cref="EffectiveOffset(double)"/>.</summary>
    public SKPoint EffectiveOffset(RenderContext ctx)
        => EffectivePoint("offset", ctx, _offset);

    /// <summary>
    /// The base's drag values, then the offset.
    /// </summary>
    public override IEnumerable<DragValue> DragValues()
    {
        // The base values come first so that consumers indexing by order keep the base keys in
        // place; the offset key matches the timeline track name.
        foreach (var value in base.DragValues()) yield return value;

        yield return new DragValue("offset",
            () => PropertyValue.Of(Offset),
            value => Offset = value.Point);
    }

    /// <summary>
    /// The anchor the renderer draws on: the position plus the animation
    /// delta and the effective offset.
    /// </summary>
    protected SKPoint AnimatedAnchor(RenderContext ctx)
    {
        // Position, animation delta and offset add up: position (0.4, 0.5), delta (0.1, 0) and
        // offset (0, 0.05) draw at (0.5, 0.55).
        var motion = GetAnimationDelta(ctx);
        var offset = EffectiveOffset(ctx);
        return new SKPoint(
            Position.X + motion.X + offset.X,
            Position.Y + motion.Y + offset.Y);
    }

    /// <summary>How far <see cref="AnimatedAnchor"/> moves the drawn shape.</summary>
    public override SKPoint GetRenderDisplacement(RenderContext ctx)
    {
        var motion = GetAnimationDelta(ctx);
        var offset = EffectiveOffset(ctx);
        // This is AnimatedAnchor minus Position, so both stay in step if either is changed.
        return new SKPoint(motion.X + offset.X, motion.Y + offset.Y);
    }

    /// <summary>Offset and tracked region for clones and move-Undo snapshots.</summary>
    protected void CopyTrackingTo(TrackableStaticSymbol target)
    {
        // The setters are used, so the target raises change notifications for both values.
        target.Offset = Offset;
        target.TrackedRegion = TrackedRegion;
    }

    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        // Tracking state is taken from the fresh symbol, which clears the offset and region back
        // to its defaults.
        if (blank is TrackableStaticSymbol fresh) fresh.CopyTrackingTo(this);
    }

    /// <summary>
    /// The base's geometry properties, then the offset. The offset is
    /// left out on a static symbol with no offset and no offset track.
    /// </summary>
    public override IEnumerable<EditProperty> GetGeometryProperties()
    {
        foreach (var property in base.GetGeometryProperties()) yield return property;

        // All three conditions must hold to hide the row; any offset value or offset track keeps
        // it editable.
        if (Animation is StaticAnimation
            && _offset == default && Timeline?.FindTrack("offset") is null)
            yield break;

        yield return new EditProperty<SKPoint>(EditPropertyKind.Geometry,
            "offset", "Offset",
            () => Offset,
            value => Offset = value);
    }

    /// <summary>
    /// Moving an animated symbol moves its offset; a static one moves its
    /// position.
    /// </summary>
    public override void MoveBy(SKPoint delta)
    {
        // On an animated symbol the position is the animation's base, so a drag goes into the
        // offset and leaves the keyed motion intact.
        if (Animation is not StaticAnimation)
            Offset = new SKPoint(_offset.X + delta.X, _offset.Y + delta.Y);
        else
            base.MoveBy(delta);
    }

    /// <summary>
    /// Freezes the symbol where it is drawn at <paramref name="now"/>: the
    /// animation becomes static, the held offset and animation delta move
    /// into the position, and the tracked region shifts with them.
    /// </summary>
    public override void HoldAt(TimelineTime now, PauseTimeline pauses)
    {
        // No-motion path: the base holds it.
        if (Animation is StaticAnimation)
        {
            // A static symbol has no animation delta or offset track to fold in, so the base hold
            // is enough.
            base.HoldAt(now, pauses);
            return;
        }

        // The offset's spot at the hold, before the conversion moves it.
        var held = DrawnValue("offset", now, pauses, _offset) is SKPoint point ? point : _offset;

        // The animated spot only, taken before the StaticAnimation
        // conversion below.
        var shift = HeldDelta(now, pauses);

        // The symbol now sits where it was drawn at the hold and drops its
        // animation (see DrawingSymbol.HoldAt).
        Animation = new StaticAnimation();
        // Returning an empty name for the offset key drops its timeline track; other keys return
        // null and stay as they are.
        RenameKeys(key => key == "offset" ? string.Empty : null);

        // The tracked region moves back by the held offset.
        if (TrackedRegion is { } region)
        {
            // The region is shifted by minus the held offset, since the offset it followed is
            // folded into the position below.
            region.Offset(-held.X, -held.Y);
            TrackedRegion = region;
        }
        // The offset is cleared before the move so it is not counted twice: held (0.02, 0) plus
        // shift (0.1, 0) moves the position by (0.12, 0) with the offset at zero.
        Offset = default;
        // The base move is called directly because this override's MoveBy would still route into
        // the offset on an animated symbol.
        base.MoveBy(new SKPoint(shift.X + held.X, shift.Y + held.Y));
        Invalidate();
    }

    /// <summary>
    /// Silent move: an animated symbol's offset absorbs the change; a
    /// static one moves through the base.
    /// </summary>
    public override void MoveBySilent(SKPoint delta)
    {
        // The offset field is written without a change notification, for moves made during a live
        // box edit.
        if (Animation is not StaticAnimation)
            _offset = new SKPoint(_offset.X + delta.X, _offset.Y + delta.Y);
        else
            base.MoveBySilent(delta);
    }
}
