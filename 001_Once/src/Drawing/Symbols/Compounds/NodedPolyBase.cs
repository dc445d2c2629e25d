using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Lines;
using SkiaSharp;
using EditProperty = Once.Drawing.Editing.EditProperty;
using StaticAnimation = Once.Drawing.Animation.StaticAnimation;
using TimelineWindow = Once.Drawing.Timeline.TimelineWindow;

namespace Once.Drawing.Symbols.Compounds;

/// <summary>
/// Spine plus per-stop node bodies — represents finger bodies (Finger Snap), limb segments (Sword
/// Arc), and any other compound where each stop has its own nested symbol. Stops map to entries in
/// <see cref="Bodies"/> parallel to the stop array. Each body carries its own size; blank slots pad
/// edge-extended and stops past the shorter array add the last size. Subclasses layer semantic
/// knobs (individual ring sizes, arc geometry readouts) on top.
///
/// One template, many bodies. One shared <see cref="NodeTemplate"/>
/// is cloned lazily per stop; while every body is blank, all stops inherit it — one symbol across
/// the whole chain, which is what "add another body" means, not N copies. There is no mode: a single
/// <c>Add body</c> tool action
/// (<see cref="SetNodeSymbol"/>) swaps the template for one stop's symbol and opens a per-stop gap;
/// a body that becomes identical to the template auto-collapses; all-blank again reverts to the one
/// shared body. <see cref="ToTemplate"/> stamps a single template back onto every stop.
///
/// Each live body is a clone parameterised like the primary — same animation, timeline, window, and
/// effects — so styling one usually takes effect on them all. <c>node-</c> overrides move a setting
/// off the shared template for only some stops; per-body menu edits on a derived body fork it just
/// as any clone fork. The flag is recomputed from the composition after every edit rather than
/// tracked incrementally.
/// </summary>
public abstract class NodedPolyBase : PolyBase
{
    /// <summary>Shared body symbol; while every stop is blank, they all share it (live clones,
    /// never rendered directly).</summary>
    private DrawingSymbol _template;

    /// <summary>Bumped whenever the template instance is replaced or any brush source changes, so a
    /// per-stop clone made from the template is rebuilt before its next render.</summary>
    private volatile int _templateVersion;
    private readonly List<NodeBodyState> _bodies = new();
    private volatile NodeBodyState[] _bodySnap = System.Array.Empty<NodeBodyState>();

    private static readonly SKPoint[] PreviewPoints =
    {
        new(0.5f, 0.22f), new(0.22f, 0.78f), new(0.78f, 0.78f)
    };

    /// <summary>Per-stop cached body: the parameterised clone plus the source/version it was built
    /// from, so a stop keeps its animation state while its own brush is unchanged and only rebuilds
    /// when the shared template changes (or is replaced).</summary>
    private sealed class LiveBrush
    {
        public DrawingSymbol Source;
        public DrawingSymbol Live;
        public int Version;
        public HashSet<string> SkipKeys;
    }

    private readonly List<LiveBrush> _clones = new();
    private double[] _nodeIntro = System.Array.Empty<double>();
    private bool _nodesAnimate;
    private double _nodeIntroMax;
    private NodeView _drawnView;

    public IReadOnlyList<NodeBodyState> Bodies
    {
        get => _bodySnap;
        set => SetBodies(value);
    }

    private void PublishBodies() => _bodySnap = _bodies.ToArray();

    public override void ScaleMeasures(float factor)
    {
        base.ScaleMeasures(factor);
        SetBodies(Bodies.Select(body =>
        {
            var scaled = body.Clone();
            scaled.Size = body.Size * factor;
            return scaled;
        }).ToList());
    }

    public void SetBodies(IEnumerable<NodeBodyState> bodies)
    {
        // Old bodies are unsubscribed before the list is replaced so no stale symbol keeps raising
        // brush changes here.
        foreach (var body in _bodies) Unsubscribe(body.Symbol);
        _bodies.Clear();
        _bodies.AddRange(bodies);
        // Loading pads but never truncates, so stored bodies beyond the current stop count are
        // kept.
        PadBodies(false);
        foreach (var body in _bodies) Subscribe(body.Symbol);
        PublishBodies();
        StructureChanged();
        OnPropertyChanged(nameof(Bodies));
    }

    public DrawingSymbol NodeTemplate
    {
        get => _template;
        set => SetTemplate(value);
    }

    public sealed override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var pts = Array.ConvertAll(
            PreviewPoints,
            point => new SKPoint(point.X * size.Width, point.Y * size.Height));
        using var path = new SKPath();
        path.MoveTo(pts[0]);
        for (int i = 1; i < pts.Length; i++) path.LineTo(pts[i]);
        // Only a closed chain gets an interior; the outline then draws over it.
        if (ClosedChain) { path.Close(); DrawPreviewInterior(canvas, path, size); }
        float inset = Preview.Px(size, 1.6f);
        using var outline = LineRenderer.BuildOutline(path, inset, LineFill, new NoCap(), new NoCap(),
            SKStrokeJoin.Round, ClosedChain);
        LineRenderer.DrawFlat(canvas, outline, LineColor);
        var primary = NodeTemplate;
        if (primary == null) return;
        float nodeSize = size.Height * 0.36f;
        var preferred = primary.PreviewAnchor;
        foreach (var pt in pts)
        {
            int save = canvas.Save();
            // Each preview body is shifted by its own preview anchor so that anchor point, not its
            // corner, lands on the chain point.
            canvas.Translate(pt.X - nodeSize * preferred.X, pt.Y - nodeSize * preferred.Y);
            primary.DrawPreview(canvas, new SKSize(nodeSize, nodeSize));
            canvas.RestoreToCount(save);
        }
    }

    /// <summary>Passthrough hook: subclasses composing a fill/artwork into the closed blob fill it here,
    /// so a blank palette preview still shows what the compound does (e.g. legwork swing segments).</summary>
    protected virtual void DrawPreviewInterior(SKCanvas canvas, SKPath region, SKSize size)
    {
    }

    // MARK: Setup

    private void SetTemplate(DrawingSymbol value)
    {
        if (value != null) ValidateBody(value);
        // Validation runs before the identity check, so passing an invalid symbol always throws
        // even if it is already the template.
        if (ReferenceEquals(_template, value)) return;
        Unsubscribe(_template);
        _template = value;
        NormaliseBody(_template);
        Subscribe(_template);
        StructureChanged();
        OnPropertyChanged(nameof(NodeTemplate));
    }

    /// <summary>A node template is a plain body symbol: a nested compound would drag in its own spine,
    /// blob chain, and edges, and only the foundation supports that depth. Wrap the compound in a group
    /// instead if it needs to act as one body.</summary>
    private static void ValidateBody(DrawingSymbol symbol)
    {
        if (symbol is PolyBase)
            throw new ArgumentException("A compound cannot be a node symbol.");
        if (symbol is not INodeBody)
            throw new ArgumentException(
                symbol.GetType().Name + " is not a node body (INodeBody).");
    }

    /// <summary>The primary body is node-relative: anchored at its own point, with no
    /// User Offset/tracking. This applies whether the setter receives a stored symbol or is already
    /// the live parameterisation of the anchor's symbol.</summary>
    private static void NormaliseBody(DrawingSymbol symbol)
    {
        if (symbol is not TrackableStaticSymbol body) return;
        body.Offset = new SKPoint();
        body.TrackedRegion = null;
    }

    /// <summary>
    /// True when any stop carries its own symbol, so the brushes differ.
    /// </summary>
    [JsonIgnore]
    public bool IndividualNodes
    {
        get
        {
            foreach (var body in _bodySnap)
                if (body.Symbol != null) return true;
            return false;
        }
    }

    /// <summary>Assign a symbol to one stop; a drop on a stop that holds an override swaps that one
    /// stop (each slot accepts a single symbol).</summary>
    public void SetNodeSymbol(int index, DrawingSymbol symbol)
    {
        // Out-of-range indices are ignored rather than thrown.
        if (index < 0 || index >= _bodies.Count) return;
        if (symbol != null) ValidateBody(symbol);
        Unsubscribe(_bodies[index].Symbol);
        _bodies[index].Symbol = symbol;
        NormaliseBody(symbol);
        Subscribe(symbol);
        PublishBodies();
        StructureChanged();
        OnPropertyChanged(nameof(Bodies));
    }

    /// <summary>Per-stop mode: every stop gets its own clone of brush 1, prerequisite for styling
    /// them a-select-all-apart (fade-in timing per ring, different colours, ...). Forks the edged
    /// Body path.</summary>
    public void ToIndividual()
    {
        for (int i = 0; i < _bodies.Count; i++)
            if (_bodies[i].Symbol == null && _template != null)
            {
                // Only blank slots are filled; stops that already carry their own symbol keep it.
                _bodies[i].Symbol = _template.Clone();
                Subscribe(_bodies[i].Symbol);
            }
        PublishBodies();
        StructureChanged();
        OnPropertyChanged(nameof(Bodies));
    }

    /// <summary>Collapse every stop onto one template: prefer the selected stop's symbol, then the
    /// first overridden one.</summary>
    public void ToTemplate(int? selectedIndex = null)
    {
        DrawingSymbol keeper = null;
        if (selectedIndex is { } index && index >= 0 && index < _bodies.Count)
            keeper = _bodies[index].Symbol;
        if (keeper == null)
            foreach (var body in _bodies)
                if (body.Symbol != null) { keeper = body.Symbol; break; }
        // The keeper is cloned before the slots are cleared, so the new template does not share an
        // instance with the discarded per-stop symbols.
        if (keeper != null)
            SetTemplate(keeper.Clone());
        foreach (var body in _bodies)
        {
            Unsubscribe(body.Symbol);
            body.Symbol = null;
        }
        PublishBodies();
        StructureChanged();
        OnPropertyChanged(nameof(Bodies));
    }

    public static IEnumerable<string> NodeBodyKeys()
    {
        foreach (var entry in DrawingSymbolRegistry.Default.All)
            if (!entry.Value.IsAbstract && typeof(INodeBody).IsAssignableFrom(entry.Value) &&
                !typeof(PolyBase).IsAssignableFrom(entry.Value))
                yield return entry.Key;
    }

    public float NodeSize(int index)
    {
        var bodies = _bodySnap;
        return (index < 0 || index >= bodies.Length) ? 0f : bodies[index].Size;
    }

    /// <summary>A node's grab area tracks its drawn size; count stops extend it to the last size.</summary>
    public override float SubjectRadius(int index)
    {
        float size = NodeSize(index);
        return size > 0f ? size : base.SubjectRadius(index);
    }

    /// <summary>A stop's actual symbol — its own body or the shared template — so the node inspector
    /// edits what is drawn rather than the template alone. Null when off the chain. Never persisted.</summary>
    public DrawingSymbol LiveNodeSymbol(int index) =>
        index < 0 || index >= _clones.Count ? null : _clones[index]?.Live;

    public void SetNodeSize(int index, float size) => SetNodeSize(index, size, 0.005f);

    /// <summary>Sizes as-is; <paramref name="floor"/> guards against collapse-to-nothing during
    /// gestures.</summary>
    public void SetNodeSize(int index, float size, float floor)
    {
        var bodies = _bodySnap;
        if (index < 0 || index >= bodies.Length) return;
        // The floor keeps a gesture from shrinking a body to zero; the public two-argument
        // overload uses 0.005.
        bodies[index].Size = Math.Max(floor, size);
        Invalidate();
    }

    /// <summary>Static rendering: the shared template draws a clone per stop. Individual mode: stop i uses its own symbol.</summary>
    private DrawingSymbol BrushSource(NodeBodyState[] bodies, int index) =>
        index >= bodies.Length ? null : bodies[index].Symbol ?? _template;

    /// <summary>Source body for a stop, or null when it has none (blank in a padded array).</summary>
    private DrawingSymbol BrushSource(int index) => BrushSource(_bodySnap, index);

    // MARK: Bodies parallel Nodes

    protected override void OnNodesChanged()
    {
        PadBodies(true);
        PublishBodies();
        StructureChanged();
    }

    protected override void OnNodeInserted(int index)
    {
        // A new stop copies the size of the stop before it, or of the first stop when inserted at
        // 0; an empty list starts at 0.04.
        float size = _bodies.Count > 0 ? _bodies[Math.Clamp(index - 1, 0, _bodies.Count - 1)].Size : 0.04f;
        _bodies.Insert(Math.Min(index, _bodies.Count), new NodeBodyState { Size = size });
        PublishBodies();
        StructureChanged();
    }

    protected override void OnNodeRemoved(int index)
    {
        if (index < _bodies.Count)
        {
            Unsubscribe(_bodies[index].Symbol);
            _bodies.RemoveAt(index);
        }
        PublishBodies();
        StructureChanged();
    }

    /// <summary>Stops past the shorter array add a body at the last size; truncate trims bodies back
    /// to the stop length on the authoring path.</summary>
    private void PadBodies(bool truncate)
    {
        int count = Nodes.Count;
        while (_bodies.Count < count)
            _bodies.Add(new NodeBodyState { Size = _bodies.Count > 0 ? _bodies[^1].Size : 0.04f });
        if (!truncate) return;
        while (_bodies.Count > count)
        {
            Unsubscribe(_bodies[^1].Symbol);
            _bodies.RemoveAt(_bodies.Count - 1);
        }
    }

    // MARK: Brush tracking

    private void Subscribe(DrawingSymbol symbol)
    {
        if (symbol != null) symbol.Changed += OnBrushChanged;
    }

    private void Unsubscribe(DrawingSymbol symbol)
    {
        if (symbol != null) symbol.Changed -= OnBrushChanged;
    }

    /// <summary>Any brush edit (the whole set styles together, template or per-stop fork) re-renders every live clone.</summary>
    private void OnBrushChanged(object sender, EventArgs e)
    {
        StructureChanged();
        Invalidate();
    }

    /// <summary>Composition-derived estimates rebuilt whenever the brush or its cached live
    /// bodies change: any repainting brush counts as repaint, and the latest brush intro is kept.
    /// Incremental trackers desynced against padding/override/template paths.</summary>
    private void StructureChanged()
    {
        // Any structural change invalidates every per-stop clone through the version counter.
        _templateVersion++;
        bool repaint = false;
        double intro = 0;
        bool any = false;
        foreach (var body in _bodies)
        {
            // A blank slot falls back to the template, mirroring BrushSource, so estimates match
            // what is drawn.
            var brush = body.Symbol ?? _template;
            if (brush == null) continue;
            any = true;
            repaint |= brush.RequestsRepaint(0);
            intro = Math.Max(intro, brush.NaturalIntroSeconds);
        }
        // With no bodies at all, the template alone sets the repaint flag and intro estimate.
        if (!any && _template != null)
        {
            repaint = _template.RequestsRepaint(0);
            intro = _template.NaturalIntroSeconds;
        }
        _nodesAnimate = repaint;
        _nodeIntroMax = intro;
    }

    /// <summary>True when a brush or a live body declares perpetual motion: the clocked catch-all
    /// forwards it so playback repaints while an idle body ticks. The live bodies live mostly outside
    /// the map path, so the body list is walked directly.</summary>
    public bool NodesAnimate => _nodesAnimate;

    public override bool RequestsRepaint(double clock) => _nodesAnimate || base.RequestsRepaint(clock);

    /// <summary>The shared parameterisation covers every live body, and stops are as late as the map;
    /// so the latest brush intro, snap room included, is how long a staggered entrance should be.</summary>
    public override double NaturalIntroSeconds => _nodeIntroMax + 0.5;

    private DrawingSymbol EnsureClone(int index, DrawingSymbol source)
    {
        while (_clones.Count <= index) _clones.Add(null);
        int version = _templateVersion;
        var cached = _clones[index];
        // Keep the cached clone (and its pending intro/outro/gating/effects state) while its
        // source is unchanged; rebuild when the source changed or the template was replaced.
        if (cached != null && ReferenceEquals(cached.Source, source) && cached.Version == version)
            return cached.Live;

        var clone = source.Clone();
        // The clone is reset to scene-local static animation, the whole window, no offset or
        // tracking, no timeline, effects, chroma key, intro or outro, so every body is placed and
        // timed only by the chain, not by the settings stored on its source.
        clone.Animation = new StaticAnimation { Reference = TimeReference.SceneLocal };
        clone.Window = TimelineWindow.Whole;
        if (clone is TrackableStaticSymbol body)
        {
            body.Offset = new SKPoint();
            body.TrackedRegion = null;
        }
        clone.Timeline = null;
        clone.EffectsData = null;
        clone.IsChromaKeyOn = false;
        clone.Intro = new IntroSetting();
        clone.Outro = new OutroSetting();
        _clones[index] = new LiveBrush
        {
            Source = source, Live = clone, Version = version,
            SkipKeys = clone is INodeBody lb ? new HashSet<string>(lb.BodyPropertyKeys, StringComparer.Ordinal) : null,
        };
        return clone;
    }

    /// <summary>Bodies track the stops: clones for new stops, trimmed for removed. Blank slots
    /// contribute 0; a node's intro end is its own intro.</summary>
    protected override void BeginFrame(RenderContext ctx, SKPoint[] effectiveRel, SKPoint[] groundPoints,
        double introNatural)
    {
        int n = effectiveRel.Length;
        // The intro array is reallocated only when the stop count changes; clones past the count
        // are dropped so removed stops release their cached bodies.
        if (_nodeIntro.Length != n) _nodeIntro = new double[n];
        while (_clones.Count > n) _clones.RemoveAt(_clones.Count - 1);
        var bodies = _bodySnap;
        for (int i = 0; i < n; i++)
        {
            var source = BrushSource(bodies, i);
            _nodeIntro[i] = source == null ? 0d : EnsureClone(i, source).EffectiveIntroSeconds;
        }
    }

    /// <summary>An edge is swept once both of its bodies have arrived.</summary>
    protected override double EdgeStart(int edge)
    {
        var intro = _nodeIntro;
        int n = intro.Length;
        // An edge runs from stop edge to stop edge+1; the modulo wraps the last edge back to stop
        // 0 for a closed chain. It starts at the later of the two arrivals, e.g. intros 0.4 and
        // 1.1 give a start of 1.1.
        return n == 0 || edge >= n ? 0d : Math.Max(intro[edge], intro[(edge + 1) % n]);
    }

    /// <summary>How long the first placed body takes to arrive: the chain gathers toward it rather
    /// than inflating, so it stops growing once the first one settles and holds until the rest have
    /// arrived in place.</summary>
    protected double FirstNodeDone()
    {
        double done = double.PositiveInfinity;
        // The earliest stop intro wins; an empty chain leaves infinity, which maps to 0.
        foreach (var t in _nodeIntro) done = Math.Min(done, t);
        return double.IsInfinity(done) ? 0d : done;
    }

    /// <summary>Knock each placed body out of the merged fill as it arrives: the chain gathers into the
    /// first one and grows outward, and until a stop's body has landed the selection fill shows THROUGH
    /// it where it sits and where the outline runs toward it. Subclasses whose fill carries detail keep
    /// that detail outside the disc and call this for the disc itself.</summary>
    protected override void TrimHoles(SKPath outline, RenderContext ctx, SKPoint[] groundPoints)
        => SubtractNodeDiscs(outline, ctx, groundPoints);

    /// <summary>Cut one disc out per stop that will draw a body, sized to that stop's node, so no
    /// selection fill shows through a body no matter how opaque it is or how finely the body itself
    /// softens its own edge.</summary>
    protected void SubtractNodeDiscs(SKPath target, RenderContext ctx, SKPoint[] groundPoints)
    {
        float width = ctx.CanvasSize.Width;
        var bodies = _bodySnap;
        for (int i = 0; i < groundPoints.Length; i++)
        {
            if (BrushSource(bodies, i) == null) continue;
            float radius = bodies[i].Size * width;
            if (radius <= 0f) continue;
            using var disc = new SKPath();
            disc.AddCircle(groundPoints[i].X, groundPoints[i].Y, radius);
            // Each disc is subtracted in place; stops with no brush or a non-positive radius cut
            // nothing. Radius is size times canvas width, so size is a fraction of width.
            target.Op(disc, SKPathOp.Difference, target);
        }
    }

    /// <summary>Every live body renders each frame exactly as from the map: same animation, timeline,
    /// window, and effects, scene-local, over its own frame-start intro clock. Bodies sit at the
    /// DRAWN map positions (merge in flight included), ungated, and are NEVER outlined — the merged
    /// line draws on top, so bodies over-cover it as a group and the swept line stays visible just
    /// beyond them. Each body parameter having a
    /// <c>node-</c> override that wins over the shared template's.</summary>
    /// <param name="introNatural">The polyline's intro clock, so a stop strictly after it is still on the move.</param>
    protected override void DrawNodes(RenderContext ctx, SKPoint[] effectiveRel, double introNatural, double ambient)
    {
        var nested = ctx.WithNested(introNatural, ambient);
        var canvas = ctx.Canvas;
        var camera = canvas?.TotalMatrix ?? SKMatrix.Identity;
        var view = _drawnView;
        // The drawn camera and canvas size are cached so hit-testing and handles measure bodies
        // through the same view as the last render; a new view is built only when either changes.
        if (view == null || !view.Camera.Equals(camera) || view.Canvas != ctx.CanvasSize)
            _drawnView = new NodeView(camera, ctx.CanvasSize);
        var bodies = _bodySnap;
        for (int i = 0; i < effectiveRel.Length; i++)
        {
            var primary = BrushSource(bodies, i);
            if (primary == null) continue;
            var source = EnsureClone(i, primary);
            if (source is not INodeBody node) continue;
            // Node-prefixed values set on the compound are laid over this clone before it draws,
            // so a shared override reaches every stop that does not skip that key.
            OverlayKeyedProps(primary.GetEditProperties(), source.GetEditProperties(), ctx, "node", _clones[i].SkipKeys);
            node.PlaceAsNode(effectiveRel[i], bodies[i].Size);
            if (source is IRandomSeeded seeded)
                seeded.Seed = bodies[i].Seed ?? 50 + i * 77;
            source.DrawMain(nested);
        }
    }

    // MARK: Chain hooks

    protected override bool NodeHasBody(int index) => BrushSource(index) != null;

    protected override bool NodeMeets(int index, SKRect deltaBox)
    {
        var bodies = _bodySnap;
        return BrushSource(bodies, index) is INodeBody node
            ? node.NodeMeets(deltaBox, bodies[index].Size, DrawnCenter(index), BodyView)
            : base.NodeMeets(index, deltaBox);
    }

    /// <summary>The camera the bodies are measured through: the one drawn, so a body dragged while
    /// flying swings with it. Before the first draw there is none, and the render pass every body is
    /// sized against never rotates.</summary>
    private NodeView BodyView => _drawnView ?? new NodeView(Perspective?.GetMatrix() ?? SKMatrix.Identity, new SKSize(1920, 1080));

    protected override SKSize NodeExtent(int index)
    {
        var bodies = _bodySnap;
        return index >= bodies.Length || BrushSource(bodies, index) is not INodeBody node
            ? SKSize.Empty
            : node.NodeHalfExtent(bodies[index].Size, DrawnCenter(index), BodyView);
    }

    protected override IEnumerable<EditHandle> NodeExtraHandles(int index)
    {
        var bodies = _bodySnap;
        if (index >= bodies.Length || BrushSource(bodies, index) is not INodeBody) yield break;
        float[] starts = null;
        yield return ((INodeBody)BrushSource(bodies, index)).NodeSizeHandle(DrawnCenter(index), bodies[index].Size, BodyView, value =>
        {
            // The sizes at the start of the drag are captured once; the dragged stop changes by the
            // handle's delta, and with symmetric resize on, every other stop changes by the same amount.
            starts ??= bodies.Select(state => state.Size).ToArray();
            // Delta is taken against the captured start sizes, not the live ones, so repeated
            // callbacks during one drag do not compound: a handle reading 0.07 from a start of
            // 0.05 adds 0.02 once, whatever fired before.
            float delta = value - starts[index];
            for (int i = 0; i < bodies.Length; i++)
                SetNodeSize(i, starts[i] + (i == index || EditGestures.SymmetricResize ? delta : 0f));
        }, $"n{index}-size");
    }

    public override bool Grows => _template is INodeBody || _bodySnap.Any(state => state.Symbol is INodeBody);

    public override void GrowBy(SKSize delta)
    {
        var bodies = _bodySnap;
        for (int i = 0; i < bodies.Length; i++)
            if (BrushSource(bodies, i) is INodeBody node)
            {
                // Bodies keep the compound's own proportions: grow each by its own share of the width.
                float perUnit = node.NodeHalfExtent(1f, DrawnCenter(i), BodyView).Width * 2f;
                if (perUnit > 1e-6f) SetNodeSize(i, bodies[i].Size + delta.Width / perUnit);
            }
    }

    protected override IEnumerable<EditProperty> NodeEditProperties()
    {
        // Node-prefixed settings are offered only while every stop shares the template, and never
        // for body keys, camera or opacity.
        if (IndividualNodes || _template is not INodeBody node) yield break;
        var skip = new HashSet<string>(node.BodyPropertyKeys, StringComparer.Ordinal);
        foreach (var prop in _template.GetEditProperties())
            if (!skip.Contains(prop.Key) && prop.Group != EditGroup.Camera && prop.Group != EditGroup.Opacity)
                yield return EditProperties.Prefixed(prop, "node-", "Node ", EditGroup.Node);
    }

    /// <summary>
    /// Copies the chain, bodies, and template onto a fresh clone.
    /// </summary>
    protected internal void CopyNodedStateTo(NodedPolyBase target)
    {
        CopyPolyStateTo(target);
        target.SetBodies(Array.ConvertAll(_bodySnap, body => body.Clone()));
        // Bodies are set before the template, and StructureChanged runs last so the target's
        // estimates reflect both.
        target.NodeTemplate = _template?.Clone();
        target.StructureChanged();
    }

    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        SetBodies(System.Array.Empty<NodeBodyState>());
        StructureChanged();
    }
}
