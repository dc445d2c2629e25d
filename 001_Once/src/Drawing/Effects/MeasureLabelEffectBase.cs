using System.Globalization;
using System.Text.Json.Serialization;
using Avalonia.Media;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Text;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Effects;

/// <summary>
/// <see cref="DrawingEffectBase"/> for a measuring effect that shows a text label along every measuring
/// element, drawn as a post-draw effect on top of the owner's graphic.
///
/// <para>One <see cref="Label"/> (a <see cref="MeasureLabelSymbol"/> by default) is rendered at every concrete
/// effect's <see cref="Anchors"/> point. The drawn position can be offset independently per node
/// (<see cref="LabelOffsets"/>), authored with a move handle, and reads as a leader line back to the node the label measures.</para>
/// </summary>
public abstract class MeasureLabelEffectBase : DrawingEffectBase, IPostDrawEffect, IDrawingEffect, INeedsTerrain
{
    /// <summary>The displayed label, edited through the generalized Text section.</summary>
    private TextBaseSymbol label = new MeasureLabelSymbol();

    /// <summary>Per-node leader-line offsets, parallel to the <see cref="Anchors"/> order.</summary>
    private List<SKPoint> labelOffsets = [];

    /// <summary>
    /// Increments whenever the label symbol or the Label setter is updated, so the cached
    /// <see cref="_live"/> clone can be rebuilt without constructing a new clone every draw frame.
    /// </summary>
    private volatile int _labelVersion;

    /// <summary>
    /// <see cref="_labelVersion"/> value for which <see cref="_live"/> was built. -1 means never
    /// built; any mismatch triggers a rebuild.
    /// </summary>
    private int _liveVersion = -1;

    /// <summary>Display clone used by every draw call; only re-cloned when <see cref="_labelVersion"/> changes.</summary>
    private TextBaseSymbol? _live;

    /// <summary>
    /// Set when keyed label properties were overlaid onto the display clone. Cleared once the overlay no longer
    /// applies, after which the next <see cref="EnsureLive"/> call forces a clean rebuild from the saved <see cref="label"/>.
    /// </summary>
    private bool _labelOverlayDirty;

    /// <summary>
    /// The geometry <see cref="DrawCore"/> actually drew last, label boxes included, stored together so concurrent renders
    /// never leave a hit test resolving against another draw's boxes. Immutable, published whole.
    /// </summary>
    private volatile DrawnLabels? _drawn;

    /// <summary>
    /// The <see cref="EffectPointTracks"/> track keying a node's <see cref="LabelOffsets"/> entry,
    /// node <c>N</c> keyed as <c>labeloffset:N</c>, so a moved label stays put on the timeline.
    /// </summary>
    private const string LabelOffsetName = "labeloffset";

    protected MeasureLabelEffectBase()
    {
        label.Changed += this.OnLabelChanged;
    }

    /// <summary>The measured points and the value text to show at each.</summary>
    protected abstract IReadOnlyList<(SKPoint, string)> Anchors(DrawingSymbol owner, RenderContext ctx);

    /// <summary>The sample value shown in the palette preview.</summary>
    protected abstract string PreviewSample { get; }

    /// <inheritdoc />
    protected override void OnDrawSkipped(RenderContext ctx, DrawingSymbol owner)
    {
        // A skipped draw leaves nothing on screen, so old geometry must not answer hit tests.
        _drawn = null;
    }

    private void OnLabelChanged(object? sender, EventArgs e)
    {
        // Bumping the version invalidates the cached display clone on the next draw.
        _labelVersion++;
        RaiseChanged();
    }
    /// <summary>
    /// The label's intro length the keyframe retime counts against the effect occurrence,
    /// the label being the effect's content.
    /// </summary>
    public override double NaturalIntroSeconds => label.NaturalIntroSeconds;

    /// <summary>The displayed label: editing it replaces the whole symbol.</summary>
    public TextBaseSymbol Label
    {
        get => label;
        set
        {
            // A null label is ignored, so the label is never null.
            if (value is null)
            {
                return;
            }

            // The old symbol is unsubscribed first, so edits to a replaced label no longer
            // invalidate this effect.
            label.Changed -= this.OnLabelChanged;
            label = value;
            label.Changed += this.OnLabelChanged;
            _labelVersion++;
            RaiseChanged();
        }
    }

    /// <summary>
    /// The label style as a catalog key (<see cref="MeasureLabelStyleCatalog"/>): cycles the
    /// concrete archetype while keeping what is shared between them.
    /// </summary>
    [JsonIgnore]
    public string LabelStyle
    {
        get => MeasureLabelStyleCatalog.KeyFor(label);
        set
        {
            // Choosing the current style again does nothing, avoiding a needless replacement and
            // change event.
            if (string.IsNullOrEmpty(value) || value == MeasureLabelStyleCatalog.KeyFor(label))
            {
                return;
            }

            var next = MeasureLabelStyleCatalog.Create(value);
            // Only the text and shared style values carry over; settings specific to the old
            // archetype are lost.
            next.Text = label.Text;
            next.Color = label.Color;
            next.FillColor = label.FillColor;
            next.ShineColor = label.ShineColor;
            next.FontSize = label.FontSize;
            next.FontFamily = label.FontFamily;
            next.Bold = label.Bold;
            next.Italic = label.Italic;
            next.LineSpacing = label.LineSpacing;
            Label = next;
        }
    }

    /// <summary>
    /// Composes the value this effect draws with the label's prefix.
    /// </summary>
    public string ComposeText(string value) => Compose(label.Text, value);

    private static string Compose(string prefix, string value)
        => string.IsNullOrEmpty(prefix) ? value : prefix + " " + value;

    /// <summary>Per-node leader-line offsets (the define-phase state).</summary>
    public List<SKPoint> LabelOffsets
    {
        get => labelOffsets;
        set => labelOffsets = value ?? [];
    }

    /// <inheritdoc />
    public override bool HasPlacement => labelOffsets.Count > 0;

    /// <inheritdoc />
    public override void ClearPlacement() => labelOffsets = [];

    /// <summary>A node's label-offset track key.</summary>
    private static string LabelOffsetKey(int index) => $"{LabelOffsetName}:{index.ToString(CultureInfo.InvariantCulture)}";

    /// <inheritdoc />
    protected internal override void OwnerNodeInserted(DrawingSymbol owner, int index)
    {
        if (index < 0)
        {
            return;
        }

        var current = labelOffsets;
        // Offsets are only inserted when the new node falls inside the recorded list; past its end
        // the node keeps getting the default offset at draw time.
        if (index < current.Count)
        {
            var updated = new List<SKPoint>(current);
            updated.Insert(index, DefaultOffset(index));
            labelOffsets = updated;
        }
        // Cached geometry is indexed by the old node order, so it is dropped until the next draw.
        _drawn = null;
        // The timeline keys move with their labels: every key at or after the inserted index
        // shifts up by one, keeping each keyframe on its own node.
        owner.RemapEffectPointTracks(owner.EffectIndexOf(this), LabelOffsetName, label => label >= index ? label + 1 : label);
        RaiseChanged();
    }

    /// <inheritdoc />
    protected internal override void OwnerNodeRemoved(DrawingSymbol owner, int index)
    {
        // The slot can differ from the node index in effects whose labels follow anchors; a
        // negative slot means no label is affected.
        var removed = RemovedLabel(owner, index);
        if (removed < 0)
        {
            return;
        }

        var current = labelOffsets;
        if (removed < current.Count)
        {
            var updated = new List<SKPoint>(current);
            updated.RemoveAt(removed);
            labelOffsets = updated;
        }
        _drawn = null;
        // The removed slot's keys are dropped by returning null, and later keys shift down by one
        // to stay on their nodes.
        owner.RemapEffectPointTracks(owner.EffectIndexOf(this), LabelOffsetName, label =>
        {
            if (label == removed)
            {
                return null;
            }

            return label > removed ? label - 1 : label;
        });
        RaiseChanged();
    }

    /// <summary>
    /// The <see cref="LabelOffsets"/> slot a deleted node's offset is dropped from: the node index by default; effects whose
    /// labels are keyed by anchors rather than nodes override it.
    /// </summary>
    /// <param name="owner">The rendering element.</param>
    /// <param name="nodeIndex">The deleted node's index.</param>
    protected virtual int RemovedLabel(DrawingSymbol owner, int nodeIndex) => nodeIndex;

    /// <inheritdoc />
    public override IEnumerable<DragValue> DragValues()
    {
        foreach (var dragValue in base.DragValues())
        {
            yield return dragValue;
        }

        for (int count = labelOffsets.Count, i = 0; i < count; i++)
        {
            var index = i;
            yield return new DragValue(LabelOffsetKey(i), () =>
            {
                var offsets = labelOffsets;
                return PropertyValue.Of(index < offsets.Count ? offsets[index] : default(SKPoint));
            }, v => SetLabelOffset(index, v.Point));
        }
    }

    /// <summary>
    /// Applies one node's label offset, growing <see cref="LabelOffsets"/> to reach it. Nodes between are seeded with the
    /// offsets last drawn for them, or <see cref="DefaultOffset"/> when none were drawn.
    /// </summary>
    public void SetLabelOffset(int index, SKPoint offset)
    {
        if (index < 0)
        {
            return;
        }

        // A fresh list is built and swapped in whole, so a draw that already read the old list
        // keeps a consistent copy.
        var offsets = new List<SKPoint>(labelOffsets);
        var drawn = _drawn; // the positions the user actually saw
        for (var i = offsets.Count; i <= index; i++)
        {
            // Filling gaps from the last drawn offsets keeps labels the user already saw from
            // jumping when a later node is dragged first; past the drawn range the default offset
            // is used.
            offsets.Add(drawn is not null && i < drawn.Positions.Length
                ? new SKPoint(drawn.Positions[i].X - drawn.Anchors[i].X, drawn.Positions[i].Y - drawn.Anchors[i].Y)
                : DefaultOffset(i));
        }

        offsets[index] = offset;
        labelOffsets = offsets;
        RaiseChanged();
    }

    /// <summary>
    /// The label offset a node gets when it has none recorded.
    /// </summary>
    protected virtual SKPoint DefaultOffset(int index) => default;

    /// <summary>
    /// Copies the label state this base owns into another instance of the same concrete effect: the label symbol and the per-node offsets.
    /// </summary>
    protected void CopyLabelStateTo(MeasureLabelEffectBase target)
    {
        CopyBaseTo(target);
        target.Label = (TextBaseSymbol)label.Clone();
        target.labelOffsets = new List<SKPoint>(labelOffsets);
    }

    /// <summary>
    /// The label to draw, a clone of <see cref="label"/> with its own time settings reset so it does not bring its own
    /// timeline window into play: <see cref="DrawLabels"/> draws it at the effect's time instead.
    /// </summary>
    private TextBaseSymbol EnsureLive()
    {
        // The version is read once, so a change during the rebuild leaves a mismatch and triggers
        // another rebuild next time.
        var version = _labelVersion;
        if (_live is not null && _liveVersion == version)
        {
            return _live;
        }

        // The clone, not the saved label, gets its timing reset, so the user's label keeps its own
        // settings for editing and saving.
        var live = (TextBaseSymbol)label.Clone();
        // One clone serves every anchor, so nothing per-frame is rebuilt.
        live.Animation = new StaticAnimation { Reference = TimeReference.SceneLocal };
        live.Window = TimelineWindow.Whole;
        live.Offset = default;
        live.TrackedRegion = null;
        live.Timeline = null;
        live.EffectsData = null;
        live.IsChromaKeyOn = false;
        live.Intro = new IntroSetting();
        live.Outro = new OutroSetting();
        _live = live;
        _liveVersion = version;

        return live;
    }

    protected sealed override void DrawCore(RenderContext ctx, DrawingSymbol owner)
        => this.DrawLabels(ctx, owner, 1f, 1f);

    protected sealed override void DrawEdged(RenderContext ctx, DrawingSymbol owner, float alpha, float scale)
        => this.DrawLabels(ctx, owner, alpha, scale);

    /// <summary>
    /// One label per anchor from <see cref="Anchors"/> (`<label> <fx value>`), drawn through
    /// the shared <see cref="EnsureLive"/> copy.
    /// </summary>
    private void DrawLabels(RenderContext ctx, DrawingSymbol owner, float alpha, float scale)
    {
        var anchors = Anchors(owner, ctx);
        var count = anchors.Count;
        if (count <= 0)
        {
            // With no anchors, stale geometry is cleared so handles and leaders from an earlier
            // frame disappear.
            _drawn = null;
            return;
        }

        var offsets = labelOffsets;
        var live = EnsureLive();
        var text = label.Text;
        var index = owner.EffectIndexOf(this);

        if (index >= 0)
        {
            var prefix = "fx:" + index + ":label";

            if (owner.HasKeyedComponentProps(prefix))
            {
                // Overlay the keyed values onto the display clone before drawing.
                var savedSymbolProps = label.GetEditProperties();
                // Keyed values are written into the clone's properties, never the saved label, so
                // the user's base settings survive animation.
                owner.OverlayKeyedProps(savedSymbolProps, live.GetEditProperties(), ctx, prefix);
                // The prefix is taken from the clone after the overlay, so a keyed prefix animates
                // too; otherwise the saved label's text is used.
                text = live.Text;
                // The flag outlives this draw so that the first draw without keyed values knows
                // the clone still carries overlaid values.
                _labelOverlayDirty = true;
            }
            else if (_labelOverlayDirty)
            {
                // Overlay is no longer active: force a clean rebuild so values from a previous keyed draw cannot bleed through.
                _labelOverlayDirty = false;
                // Clearing the cache alone forces the rebuild even though the version is
                // unchanged, since the overlay changed the clone without bumping the version.
                _live = null;
                live = EnsureLive();
            }
        }

        var ambient = NaturalIntroTime(ctx, owner);
        var ambientPlayback = owner.AmbientAnimationTime(ctx);
        var nested = ctx.WithNested(ambient, ambientPlayback);

        var positions = new SKPoint[count];
        var anchorsDrawn = new SKPoint[count];
        var boxes = new SKRect[count];

        var saved = DrawingEffectBase.BeginScreenSpace(ctx);
        try
        {
            for (var i = 0; i < count; i++)
            {
                var (anchor, value) = anchors[i];
                SKPoint offset;
                // Nodes without a recorded offset use the default and are never looked up on the
                // timeline.
                if (i >= offsets.Count)
                {
                    offset = DefaultOffset(i);
                }
                else if (index >= 0 && owner.Timeline is not null)
                {
                    // The recorded offset acts as the fallback when the node's offset track has no
                    // keyframes.
                    offset = DrawingEffectBase.ResolvePoint(ctx, owner, index, LabelOffsetKey(i), offsets[i]);
                }
                else
                {
                    offset = offsets[i];
                }

                var position = new SKPoint(anchor.X + offset.X, anchor.Y + offset.Y);
                anchorsDrawn[i] = anchor;
                positions[i] = position;

                // An empty value draws nothing and gets an empty box, which also hides its leader
                // line and keeps it out of hit testing.
                if (string.IsNullOrEmpty(value))
                {
                    boxes[i] = SKRect.Empty;
                    continue;
                }

                lock (live)
                {
                    live.Position = position;
                    live.Text = Compose(text, value);


                    // The direct path is only taken when fully opaque and unscaled; any fade or scale
                    // goes through the wrapped layer around the label's absolute position.
                    if (alpha >= 1f && scale >= 1f)
                    {
                        live.DrawMain(nested);
                    }
                    else
                    {
                        LayeredRenderer.DrawWrapped(nested, nested.Canvas.TotalMatrix, alpha, scale, nested.ToAbsolute(position), wrapped => live.DrawMain(wrapped));
                    }

                    // The box is read after the draw, so it reflects this label's composed text and
                    // position; hit testing and leader lines rely on these boxes of the same frame.
                    boxes[i] = live.GetBoundingBox();
                }
            }
        }
        finally
        {
            // Restoring to the saved count undoes the screen-space setup even when a label draw
            // throws.
            ctx.Canvas.RestoreToCount(saved);
        }

        // Published as one new record only after every label is drawn, so a concurrent hit test or
        // handle query sees either the whole previous draw or the whole new one, never a mix.
        _drawn = new DrawnLabels(anchorsDrawn, positions, boxes, owner.GetRenderDisplacement(ctx));
    }

    /// <summary>
    /// Topmost label box holding <paramref name="relativePoint"/> (the drawn label boxes of the last draw, label-local coordinates).
    /// </summary>
    public sealed override int HitTest(DrawingSymbol owner, SKPoint relativePoint)
    {
        var drawn = _drawn; // one read: a concurrent draw swaps in a whole new value, never index against mixed geometry
        if (drawn is null)
        {
            return -1;
        }

        // Scanning from the end returns the label drawn last, which lies on top where boxes
        // overlap.
        for (var i = drawn.Boxes.Length - 1; i >= 0; i--)
        {
            if (drawn.Boxes[i].Contains(relativePoint))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Leader from each measured anchor to its free label (label-local; the editor translates to its annotation space), so a moved
    /// label keeps visibly measuring its base.
    /// </summary>
    public sealed override IEnumerable<(SKPoint From, SKPoint To)> GetLeaderLines(DrawingSymbol owner)
    {
        var drawn = _drawn; // the positions the user actually saw
        if (drawn is null)
        {
            yield break;
        }

        // Strip this frame's render displacement, so the leaders track the nodes.
        var at = drawn.Displacement;
        for (var i = 0; i < drawn.Positions.Length; i++)
        {
            if (!drawn.Boxes[i].IsEmpty)
            {
                yield return (
                    new SKPoint(drawn.Anchors[i].X - at.X, drawn.Anchors[i].Y - at.Y),
                    new SKPoint(drawn.Positions[i].X - at.X, drawn.Positions[i].Y - at.Y));
            }
        }
    }

    /// <summary>The palette preview: a still copy of the label showing <see cref="PreviewSample"/>.</summary>
    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var sample = (TextBaseSymbol)Preview.StillCopy(label);
        sample.Text = PreviewSample;
        sample.DrawPreview(canvas, size);
    }

    /// <summary>
    /// The label location rendered last draw (its measured position, with the live offset applied): dragging a node's handle authors that node's offset. Move only.
    /// </summary>
    public sealed override IEnumerable<EditHandle> GetHandles(DrawingSymbol owner)
    {
        var drawn = _drawn;
        if (drawn is null)
        {
            yield break;
        }

        for (var i = 0; i < drawn.Positions.Length; i++)
        {
            var index = i;
            var at = drawn.Positions[i];
            // At render, the drawn position includes the render displacement.
            var displacement = drawn.Displacement;
            // The handle sits where the node's label is authored, which is the drawn position
            // minus this frame's render displacement.
            var authored = new SKPoint(at.X - displacement.X, at.Y - displacement.Y);
            // The grab offset is taken from the drawn geometry, so it includes any keyframed
            // offset at the current time.
            var grabOffset = new SKPoint(at.X - drawn.Anchors[i].X, at.Y - drawn.Anchors[i].Y);
            // The new offset is the offset seen at grab time plus the drag delta, measured in the
            // same displacement-free space as the handle position.
            yield return new EditHandle(HandleKind.Move, authored, dragged => SetLabelOffset(index, new SKPoint(grabOffset.X + (dragged.X - authored.X), grabOffset.Y + (dragged.Y - authored.Y))), $"label{i}", false, null, null);
        }
    }

    /// <summary>
    /// The style picker followed by the label's own properties: Style picks the concrete archetype and the raw text is shown
    /// and edited as the Prefix. Alignment, rotation and opacity are left out.
    /// </summary>
    public override IEnumerable<EditProperty> GetEditProperties()
    {
        yield return new EnumEditProperty("style", "Style", () => LabelStyle, value => LabelStyle = value, MeasureLabelStyleCatalog.Keys, true, false) { LabelKey = "DrawSidebar_Style" };

        foreach (var p in this.label.GetEditProperties())
        {
            // These three properties are left out because the effect places the label itself.
            if (p.Key is "align" or "rotation" or "opacity")
            {
                continue;
            }

            // The raw text, prefix free: the one line the user edits for this label.
            if (p.Key is "text")
            {
                p.Name = "Prefix";
                p.LabelKey = "DrawSidebar_Prefix";
            }

            // The prefix keeps these keys apart from the effect's own properties.
            yield return EditProperties.Prefixed(p, "label-");
        }
    }

    /// <summary>The anchors, label positions, label boxes and render displacement of one draw.</summary>
    private sealed record DrawnLabels(SKPoint[] Anchors, SKPoint[] Positions, SKRect[] Boxes, SKPoint Displacement);
}
