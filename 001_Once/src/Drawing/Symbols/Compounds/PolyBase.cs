using System.Text.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using SkiaSharp;

namespace Once.Drawing.Symbols.Compounds;

/// <summary>
/// The shared body of ordered-polyline symbols: a chain of animatable
/// <see cref="PolyNode"/> points drawn as one stroke. The stroke grows edge by edge
/// during the intro and, once fully drawn, carries a travelling shine. Nodes can be
/// appended, inserted into an edge, removed (down to <see cref="MinNodeCount"/>),
/// dragged one by one or all together, and tracked individually with their own offset.
/// </summary>
public abstract class PolyBase : StaticSymbol, ITrackable, IEdgePointIterator, IMotionSubjects, IPerspectiveAware
{
    /// <summary>The camera perspective this symbol is drawn with.</summary>
    public IPerspective Perspective { get; set; } = CameraPerspective.Default;

    private readonly List<PolyNode> _nodes = [];
    private volatile PolyNode[] _nodeSnap = [];

    private SkiaSharp.SKColor _lineColor = new SkiaSharp.SKColor(192, 0, 0, 255);
    private SkiaSharp.SKColor _shineColor = SkiaSharp.SKColors.White;
    private float _thickness = 0.005f;
    private ILineFill _lineFill = new SolidFill();
    private bool _line3D = true;
    private float _lastAspect = 16f / 9f;

    protected static readonly SkiaSharp.SKColor ShadowColor = new SkiaSharp.SKColor(0, 0, 0, 80);
    private static readonly ILineCap NoCapInstance = new NoCap();

    protected abstract bool ClosedChain { get; }

    /// <summary>
    /// A node closer than this (isotropic distance) to its neighbour is refused, both
    /// as an append and as a split point.
    /// </summary>
    public const float MinNodeDistanceRel = 0.015f;

    /// <summary>
    /// How long one edge takes to grow during the intro.
    /// </summary>
    public const float EdgeGrowSeconds = 0.5f;

    /// <summary>The shortest loop of the shine.</summary>
    protected const double ShineLoopSeconds = 2.0;

    /// <summary>The shine's speed along the line, as a fraction of the canvas width
    /// per second.</summary>
    protected const float ShineSpeedRelPerSecond = 0.15f;

    /// <summary>
    /// The line length (fraction of the canvas width) per shine; the shine count is
    /// clamp(round(length / spacing), 1, <see cref="MaxShines"/>).
    /// </summary>
    protected const float ShineSpacingRel = 0.6f;

    private const int MaxShines = 3;

    private sealed record DrawnFrame(SkiaSharp.SKPoint[] Points, SkiaSharp.SKPoint[] Offsets);
    private DrawnFrame? _drawnFrame;

    /// <summary>The edge progress (0..1 per edge) of the last drawn frame.</summary>
    public IReadOnlyList<float> LastEdgeProgress { get; private set; } = [];
    
    /// <summary>
    /// The nodes, in chain order. Assigning the sequence is the loading path.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public IReadOnlyList<PolyNode> Nodes
    {
        // Readers get the published array, never the live list; each mutation copies the list into
        // a fresh array, so a render thread that read the old array keeps a stable sequence while
        // the editor changes nodes.
        get => _nodeSnap;
        set => SetNodes(value);
    }

    /// <summary>
    /// A new array each time, never an in-place write: the volatile reference swap is what lets
    /// readers take one consistent snapshot without a lock.
    /// </summary>
    private void PublishNodes() => _nodeSnap = [.. _nodes];

    /// <summary>
    /// Replaces the nodes wholesale and raises <c>Nodes</c>.
    /// </summary>
    public void SetNodes(IEnumerable<PolyNode> nodes)
    {
        _nodes.Clear();
        _nodes.AddRange(nodes);
        // The cached frame matches positions to indices; after a wholesale swap its points would
        // belong to other nodes, so it is dropped until the next draw.
        _drawnFrame = null;
        PublishNodes();
        OnNodesChanged();
        OnPropertyChanged(nameof(Nodes));
    }

    /// <summary>
    /// Wraps bare centres in plain nodes and sets them as the chain.
    /// </summary>
    public void SetCenters(params IEnumerable<SkiaSharp.SKPoint> centers)
    {
        var nodes = new List<PolyNode>();
        foreach (var c in centers)
            nodes.Add(new PolyNode { Center = c });
        SetNodes(nodes);
    }

    /// <summary>Raised when a new node sequence is loaded. Default no-op.</summary>
    protected virtual void OnNodesChanged() { }

    /// <summary>Raised after a node was inserted (an append lands here too, with the new
    /// node at the last index).</summary>
    protected virtual void OnNodeInserted(int index) { }

    /// <summary>Raised after a node was removed.</summary>
    protected virtual void OnNodeRemoved(int index) { }

    /// <summary>Appends a node at the end - false (nothing changed) when the center is
    /// closer to the current last node than <see cref="MinNodeDistanceRel"/>.</summary>
    public bool AppendNode(SkiaSharp.SKPoint center)
    {
        // The distance is measured to where the last node was drawn (track and offset included),
        // not to its authored centre, so the refusal matches what the user sees.
        if (_nodes.Count > 0 && IsoDistance(center, DrawnCenter(_nodes.Count - 1)) < MinNodeDistanceRel)
            return false;
        _nodes.Add(new PolyNode { Center = center });
        _drawnFrame = null;
        OnNodeInserted(_nodes.Count - 1);
        // Subclass and effect bookkeeping run before the array is published, so they see the
        // inserted node in the list while readers still hold the old snapshot.
        NotifyEffectsNodeInserted(_nodes.Count - 1);
        PublishNodes();
        OnPropertyChanged(nameof(Nodes));
        return true;
    }

    /// <summary>Splits edge <paramref name="edge"/> by a new node at
    /// <paramref name="center"/> - every node keeps its place. False (nothing changed)
    /// when the edge index is off, or the center is closer than
    /// <see cref="MinNodeDistanceRel"/> to either end of that edge.</summary>
    public bool InsertNode(int edge, SkiaSharp.SKPoint center)
    {
        int edgeCount = EdgeCount;
        if (edge < 0 || edge >= edgeCount) return false;
        // The modulo only matters for the closing edge of a closed chain: with 4 nodes, edge 3
        // joins node 3 back to node 0.
        int a = edge, b = (edge + 1) % _nodes.Count;
        if (IsoDistance(center, DrawnCenter(a)) < MinNodeDistanceRel ||
            IsoDistance(center, DrawnCenter(b)) < MinNodeDistanceRel)
            return false;
        // The new node goes right after the edge's first node; for the closing edge of a closed
        // chain that is the end of the list, which still lies between the last and first node.
        int at = edge + 1;
        _nodes.Insert(at, new PolyNode { Center = center });
        _drawnFrame = null;
        OnNodeInserted(at);
        NotifyEffectsNodeInserted(at);
        // Tracks are keyed by node index, so every index at or past the insert point shifts up by
        // one; with nodes 0..3 and at = 2, tracks for 2 and 3 become 3 and 4.
        RemapTargetTracks(i => i >= at ? i + 1 : i);
        PublishNodes();
        OnPropertyChanged(nameof(Nodes));
        return true;
    }

    /// <summary>Two nodes for an open chain, three for a closed one - removing below it
    /// is refused.</summary>
    public int MinNodeCount => ClosedChain ? 3 : 2;

    /// <summary>Removes a node (false at the minimum or a bad index). The removed
    /// node's track is dropped, the tracks of the nodes after it shift down by one.</summary>
    public bool RemoveNode(int index)
    {
        // At the minimum count the chain would drop below a drawable shape (a single point, or a
        // two-point "ring"), so the removal is refused.
        if (_nodes.Count <= MinNodeCount || index < 0 || index >= _nodes.Count)
            return false;
        _nodes.RemoveAt(index);
        _drawnFrame = null;
        // Here the array is published before the callbacks, unlike the insert paths, so the
        // removal hooks see the shortened snapshot.
        PublishNodes();
        OnNodeRemoved(index);
        NotifyEffectsNodeRemoved(index);
        // The removed node's track maps to null (dropped); later ones shift down, e.g. removing
        // index 1 turns tracks 2 and 3 into 1 and 2.
        RemapTargetTracks(target => target == index ? null : target > index ? target - 1 : target);
        OnPropertyChanged(nameof(Nodes));
        return true;
    }

    /// <summary>The current edge count - number of nodes for a closed chain, one fewer
    /// for an open one.</summary>
    public int EdgeCount => EdgeCountFor(_nodeSnap.Length);

    /// <summary>Edge count from a node count (open: n - 1, closed: n); zero below two
    /// points.</summary>
    protected int EdgeCountFor(int pointCount) => pointCount >= 2 ? ClosedChain ? pointCount : pointCount - 1 : 0;

    /// <summary>Interior fill, drawn before the edges. Default none.</summary>
    protected virtual void DrawInterior(RenderContext ctx, SkiaSharp.SKPoint[] groundPoints,
                                        float thicknessPx, float canvasScale,
                                        double introNatural, double ambient) { }

    /// <summary>The caps of the two ends - no cap by default.</summary>
    protected virtual (ILineCap Tail, ILineCap Tip) ResolveCaps(RenderContext ctx)
        => (NoCapInstance, NoCapInstance);

    /// <summary>Handles of the end caps, listed after the node handles. Default none.</summary>
    protected virtual IEnumerable<EditHandle> CapHandles() => [];

    /// <summary>Lets a subclass cut holes into the outline before it is drawn.</summary>
    protected virtual void TrimHoles(SkiaSharp.SKPath outline, RenderContext ctx, SkiaSharp.SKPoint[] groundPoints) { }

    /// <summary>The intro time at which edge <paramref name="edge"/> starts growing.</summary>
    protected virtual double EdgeStart(int edge) => 0;

    /// <summary>How long edge <paramref name="edge"/> takes to grow.</summary>
    protected virtual double EdgeGrowDuration(int edge) => EdgeGrowSeconds;

    /// <summary>The easing applied to an edge's growth progress.</summary>
    protected virtual float EdgeGrowEase(float progress) => Easing.InOutCubic(progress);

    /// <summary>One-time frame setup, before any drawing.</summary>
    protected virtual void BeginFrame(RenderContext ctx, SkiaSharp.SKPoint[] effectiveRel,
                                      SkiaSharp.SKPoint[] groundPoints, double introNatural) { }

    /// <summary>Draws the node decorations (default none).</summary>
    protected virtual void DrawNodes(RenderContext ctx, SkiaSharp.SKPoint[] effectiveRel,
                                     double introNatural, double ambient) { }

    /// <summary>Whether node <paramref name="index"/> drags on its own body rather than
    /// only through its handle.</summary>
    protected virtual bool NodeHasBody(int index) => false;

    /// <summary>Whether node <paramref name="index"/> meets <paramref name="deltaBox"/>,
    /// given relative to the node.</summary>
    protected virtual bool NodeMeets(int index, SkiaSharp.SKRect deltaBox)
        => GizmoMath.ChainMeetsRect([SkiaSharp.SKPoint.Empty],
                                     false, Math.Max(0.012f, 1.5f * _thickness * _lastAspect), ToIso(deltaBox));

    /// <summary>Extra handles of node <paramref name="index"/> (default none), listed
    /// right after the node's own handle.</summary>
    protected virtual IEnumerable<EditHandle> NodeExtraHandles(int index) => [];

    /// <summary>The half extent reserved around node <paramref name="index"/> (default
    /// empty); the node box is at least the line thickness.</summary>
    protected virtual SkiaSharp.SKSize NodeExtent(int index) => SkiaSharp.SKSize.Empty;

    /// <summary>Additional design properties and per-node editings (nothing by
    /// default).</summary>
    protected virtual IEnumerable<EditProperty> DesignEditProperties() => [];

    protected virtual IEnumerable<EditProperty> NodeEditProperties() => [];

    // ---- DrawingSymbol -----------------------------------------------------

    /// <summary>The stroke colour (default red).</summary>
    public SkiaSharp.SKColor LineColor
    {
        get => _lineColor;
        set => SetField(ref _lineColor, value);
    }

    /// <summary>The shine's colour (default white).</summary>
    public SkiaSharp.SKColor ShineColor
    {
        get => _shineColor;
        set => SetField(ref _shineColor, value);
    }

    /// <summary>The line width as a fraction of the canvas width (clamped to
    /// 0.0005 - 0.05, default 0.005).</summary>
    public float Thickness
    {
        get => _thickness;
        set => SetField(ref _thickness, Math.Clamp(value, 0.0005f, 0.05f));
    }

    /// <summary>The fill pattern of the stroke (solid by default).</summary>
    public ILineFill LineFill
    {
        get => _lineFill;
        set => SetField(ref _lineFill, value ?? new SolidFill());
    }

    /// <summary>Whether the stroke is drawn in 3D (default) or flat.</summary>
    public bool Line3D
    {
        get => _line3D;
        set => SetField(ref _line3D, value);
    }

    /// <summary>Scales the authored sizes by <paramref name="factor"/>.</summary>
    public virtual void ScaleMeasures(float factor)
    {
        Thickness *= factor;
    }

    /// <summary>The most recent layout aspect (width / height).</summary>
    protected float LastAspect => _lastAspect;

    // ---- Visible points ----------------------------------------------------

    private static SkiaSharp.SKPoint DrawnOffset(DrawnFrame? frame, int index, PolyNode node)
        => frame is not null && index < frame.Offsets.Length
            ? frame.Offsets[index]
            : node.Offset;

    /// <summary>
    /// A tracked node's authored place is centre plus offset, matching how it is drawn; an
    /// untracked node's offset plays no part.
    /// </summary>
    private static SkiaSharp.SKPoint AuthoredCenter(PolyNode node)
        => !node.IsTracked
            ? node.Center
            : new SkiaSharp.SKPoint(node.Center.X + node.Offset.X, node.Center.Y + node.Offset.Y);

    /// <summary>
    /// The node's point as last drawn, or its authored point when no matching frame
    /// was drawn yet.
    /// </summary>
    protected SkiaSharp.SKPoint DrawnCenter(int index)
    {
        var nodes = _nodeSnap;
        var drawn = _drawnFrame?.Points;
        // A frame drawn for a different node count cannot be matched by index, so it is only
        // trusted when the lengths agree.
        if (drawn is not null && drawn.Length == nodes.Length && index < drawn.Length)
            return drawn[index];
        // An out-of-range index is clamped to the last node, and an empty chain falls back to the
        // symbol's position, so this never throws on a stale index.
        return nodes.Length == 0 ? Position : AuthoredCenter(nodes[Math.Min(index, nodes.Length - 1)]);
    }

    protected SkiaSharp.SKPoint[] DrawnPoints()
    {
        var nodes = _nodeSnap;
        // The cached array is returned as is when counts match, so callers must not write into it.
        if (_drawnFrame?.Points is { Length: var frameCount } drawn && frameCount == nodes.Length)
            return drawn;
        var numbers = new SkiaSharp.SKPoint[nodes.Length];
        for (int i = 0; i < numbers.Length; i++)
            numbers[i] = AuthoredCenter(nodes[i]);
        return numbers;
    }

    // ---- Iso geometry (the chain) ------------------------------------------

    /// <summary>Isotropic = the fraction times the aspect, so a drag's <c>dy</c> = its
    /// <c>dx</c> in pixels; hit-tests measure here.</summary>
    protected SkiaSharp.SKPoint ToIso(SkiaSharp.SKPoint rel) => new(rel.X * _lastAspect, rel.Y);

    protected SkiaSharp.SKRect ToIso(SkiaSharp.SKRect rel)
        => new(rel.Left * _lastAspect, rel.Top, rel.Right * _lastAspect, rel.Bottom);

    protected float IsoLength(SkiaSharp.SKPoint delta)
        => MathF.Sqrt(delta.X * delta.X * _lastAspect * _lastAspect + delta.Y * delta.Y);

    protected float IsoDistance(SkiaSharp.SKPoint a, SkiaSharp.SKPoint b) => IsoLength(new(a.X - b.X, a.Y - b.Y));

    /// <summary>
    /// The node's point at this instant: a tracked node follows its own animation plus
    /// its offset, any other node moves with the symbol's own animation delta.
    /// </summary>
    protected SkiaSharp.SKPoint EffectiveNode(PolyNode node, int index, RenderContext ctx)
        => EffectiveNode(node, index, ctx, out _);

    private SkiaSharp.SKPoint EffectiveNode(PolyNode node, int index, RenderContext ctx,
                                           out SkiaSharp.SKPoint offset)
    {
        offset = default;
        if (node.IsTracked)
        {
            // the track runs on its own time reference
            double t = node.Animation.TimeReference == TimeReference.SceneLocal
                ? ctx.SceneTime
                : ctx.VideoTime;
            var anchor = node.Animation.GetPosition(t, node.Center);
            offset = TargetOffset(index, ctx, node.Offset);
            return new SkiaSharp.SKPoint(anchor.X + offset.X, anchor.Y + offset.Y);
        }
        // An untracked node rides on the symbol's animation delta, so moving the whole symbol also
        // moves these nodes.
        var delta = GetAnimationDelta(ctx);
        return new SkiaSharp.SKPoint(node.Center.X + delta.X, node.Center.Y + delta.Y);
    }

    /// <summary>While the shine can show, this symbol asks for repaints.</summary>
    protected bool ShineVisible => _shineColor.Alpha > 1 && _lineColor.Alpha > 1;

    public override bool RequestsRepaint(double clock)
        => ShineVisible || base.RequestsRepaint(clock);

    public override double NaturalIntroSeconds => EdgeGrowSeconds;

    public override void DrawMain(RenderContext ctx)
    {
        float width = ctx.CanvasSize.Width;
        float height = ctx.CanvasSize.Height;
        if (width <= 0 || height <= 0) return;
        // Stored so hit tests and iso geometry outside drawing use the aspect of the most recent
        // frame.
        _lastAspect = width / height;

        // One nodes-array read for this frame - composed nodes, edge points and lengths
        // must all see the same sequence even if a drag's swap lands mid-frame.
        var nodes = _nodeSnap;
        int n = nodes.Length;
        if (n == 0) return;

        double introNatural = NaturalIntroTime(ctx);
        double ambient = AmbientAnimationTime(ctx);
        // Effects are sized against a canvas height of 828 px; at 1080 px high they scale by about
        // 1.30.
        float canvasScale = height / 828f;
        var groundDelta = GetAnimationDelta(ctx);

        // effective nodes = node + its track (if any) or the symbol's own delta; the
        // drawn frame keeps them without that delta, the ground points are projected
        var rel = new SkiaSharp.SKPoint[n];
        var groundPoints = new SkiaSharp.SKPoint[n];
        var drawnPoints = new SkiaSharp.SKPoint[n];
        var offsets = new SkiaSharp.SKPoint[n];
        for (int i = 0; i < n; i++)
        {
            rel[i] = EffectiveNode(nodes[i], i, ctx, out offsets[i]);
            // The cached frame stores points without the symbol's own delta, so handles and hit
            // tests stay in the same frame as the authored centres.
            drawnPoints[i] = new SkiaSharp.SKPoint(rel[i].X - groundDelta.X, rel[i].Y - groundDelta.Y);
            groundPoints[i] = ToGroundPoint(ctx, rel[i]);
        }
        // Built from fresh arrays and assigned in one step, so readers never see points and
        // offsets from different frames.
        _drawnFrame = new DrawnFrame(drawnPoints, offsets);

        BeginFrame(ctx, rel, groundPoints, introNatural);

        // The thickness may be overridden by an effect keyed "thickness"; it is a fraction of the
        // canvas width, so 0.005 on a 1920-wide canvas is 9.6 px.
        float thicknessPx = EffectiveFloat("thickness", ctx, _thickness) * width;
        DrawInterior(ctx, groundPoints, thicknessPx, canvasScale, introNatural, ambient);
        DrawEdges(ctx, groundPoints, thicknessPx, canvasScale, introNatural, ambient);
        DrawNodes(ctx, rel, introNatural, ambient);
    }

    /// <summary>
    /// Edges next to each other share an endpoint and are never compared (j starts at i + 2); on a
    /// closed ring edges 0 and the last also meet, so that pair is skipped too.
    /// </summary>
    protected bool ChainSelfIntersects(SKPoint[] points)
    {
        int count = points.Length;
        int edgeCount = EdgeCountFor(count);
        for (int i = 0; i < edgeCount; i++)
            for (int j = i + 2; j < edgeCount; j++)
            {
                bool adjacentOnClosedRing = ClosedChain && i == 0 && j == edgeCount - 1;
                if (!adjacentOnClosedRing && SegmentsCross(points[i], points[(i + 1) % count], points[j], points[(j + 1) % count]))
                    return true;
            }
        return false;
    }

    private static bool SegmentsCross(SKPoint a, SKPoint b, SKPoint c, SKPoint d)
    {
        // The cross product sign shows on which side of line pq the point r lies; the segments
        // cross when each one's ends lie on opposite sides of the other.
        float Orient(SKPoint p, SKPoint q, SKPoint r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        float d1 = Orient(a, b, c), d2 = Orient(a, b, d);
        float d3 = Orient(c, d, a), d4 = Orient(c, d, b);
        return d1 * d2 < 0 && d3 * d4 < 0; // strict - touching endpoints don't count
    }

    /// <summary>The polyline through the points, closed for a closed chain.</summary>
    protected SKPath Centerline(SKPoint[] points)
    {
        var path = new SKPath();
        // Callers must pass at least one point; points[0] is read without a length check.
        path.MoveTo(points[0]);
        for (int i = 1; i < points.Length; i++)
            path.LineTo(points[i]);
        if (ClosedChain)
            path.Close();
        return path;
    }

    // ---- Drawing -----------------------------------------------------------

    private void DrawEdges(RenderContext ctx, SkiaSharp.SKPoint[] points,
                           float thicknessPx, float canvasScale,
                           double introNatural, double ambient)
    {
        int count = points.Length;
        int edgeCount = EdgeCountFor(count);
        if (edgeCount == 0 || thicknessPx <= 0) return;

        var color = EffectiveColor("line", ctx, _lineColor);
        var shineColor = EffectiveColor("shine", ctx, _shineColor);
        var fill = LineComponentCatalog.DrawnFill(this, "linefill", ctx, _lineFill);
        var (tail, tip) = ResolveCaps(ctx);
        bool solid3D = EffectiveBool("line3d", ctx, _line3D);

        // drawn-ness per edge: its own start, stretched over its own grow duration
        var progress = new float[edgeCount];
        bool allDrawn = true;
        for (int i = 0; i < edgeCount; i++)
        {
            // Each edge's progress is clamped to 0..1; the 1e-6 floor keeps a zero grow duration
            // from dividing by zero and makes such an edge jump straight to fully drawn.
            progress[i] = (float)Math.Clamp((introNatural - EdgeStart(i)) / Math.Max(1e-6, EdgeGrowDuration(i)),
                0, 1);
            if (progress[i] < 1) allDrawn = false;
        }
        LastEdgeProgress = progress;

        using var centre = Centerline(points);
        SkiaSharp.SKPath outline;
        // Once every edge is complete, the whole chain is stroked as one path so joins get miters,
        // which the united parts of the growing state do not have.
        if (allDrawn)
        {
            outline = LineRenderer.BuildOutline(centre, thicknessPx, fill, tail, tip,
                SkiaSharp.SKStrokeJoin.Miter, ClosedChain, 1f);
        }
        else
        {
            // every started edge grows towards its end; the parts are united
            outline = new SkiaSharp.SKPath();
            for (int i = 0; i < edgeCount; i++)
            {
                if (progress[i] <= 0) continue;
                var edgeStart = points[i];
                var edgeEnd = points[(i + 1) % count];
                float eased = EdgeGrowEase(progress[i]);
                var growing = new SkiaSharp.SKPoint(edgeStart.X + (edgeEnd.X - edgeStart.X) * eased,
                                                edgeStart.Y + (edgeEnd.Y - edgeStart.Y) * eased);
                using var part = new SkiaSharp.SKPath();
                part.MoveTo(edgeStart);
                part.LineTo(growing);
                var growingTail = i == 0 ? tail : NoCapInstance; // only the stroke's real ends may carry caps
                var growingTip = !ClosedChain && i == edgeCount - 1 ? tip : NoCapInstance;
                using var edgeOutline = LineRenderer.BuildOutline(part, thicknessPx, fill,
                    growingTail, growingTip, SkiaSharp.SKStrokeJoin.Miter, false, 1f);
                // The first part is appended directly, since uniting with an empty path would gain
                // nothing; later parts are merged with a union so overlaps are not drawn twice.
                if (outline.IsEmpty)
                    outline.AddPath(edgeOutline, SkiaSharp.SKPathAddMode.Append);
                else
                    outline.Op(edgeOutline, SkiaSharp.SKPathOp.Union, outline);
            }
        }

        TrimHoles(outline, ctx, points);
        // Converting to non-zero winding keeps self-overlapping regions filled; a null result
        // keeps the original outline.
        var winding = outline.ToWinding();
        if (winding is not null) { outline.Dispose(); outline = winding; }
        if (solid3D)
            LineRenderer.Draw3D(ctx.Canvas, outline, color, ShadowColor, canvasScale,
                ChainSelfIntersects(points));
        else
            LineRenderer.DrawFlat(ctx.Canvas, outline, color, ShadowColor, thicknessPx / 4f);

        // the shine travels along the centreline once the whole line is drawn
        if (allDrawn && color.Alpha > 1 && shineColor.Alpha > 1
                     && ambient >= LoopDelaySeconds)
        {
            using var measure = new SkiaSharp.SKPathMeasure(centre, false, 1f);
            float length = measure.Length;
            if (length > 0.001f)
            {
                float lengthRel = length / ctx.CanvasSize.Width;
                // The loop lasts at least 2 s, or longer for lines longer than 0.3 canvas widths:
                // a line 0.6 wide at 0.15 per second gives a 4 s loop.
                double loopSeconds = Math.Max(ShineLoopSeconds, lengthRel / ShineSpeedRelPerSecond);
                // A line 0.6 wide gives round(1.0) = 1 shine; 1.5 wide rounds 2.5 to 2 (banker's
                // rounding); anything short still gets 1, and never more than 3.
                int shines = Math.Clamp((int)Math.Round(lengthRel / ShineSpacingRel), 1, MaxShines);
                for (int i = 0; i < shines; i++)
                {
                    // Several shines are spread evenly over one loop; with 3 shines in a 4 s loop
                    // they are 1.33 s apart.
                    float phase = LoopPhase(ambient + i * loopSeconds / shines, loopSeconds);
                    // a single shine eases its travel; several shines move linearly
                    float movement = shines == 1 ? Easing.InOutCubic(phase) : phase;
                    // the size swells up to the middle of the pass and back down
                    float swell = phase < 0.5f ? 2 * phase : 1 - 2 * (phase - 0.5f);
                    float sizeRel = Math.Max(0.3f, swell);
                    var onShine = measure.GetPosition(movement * length);
                    LineRenderer.DrawShine(ctx.Canvas, outline, onShine, 20f * canvasScale,
                        shineColor, sizeRel * (color.Alpha / 255f));
                }
            }
        }

        outline.Dispose();
    }

    public SkiaSharp.SKPoint TrackBoxAnchor => new(0.5f, 1f);

    [JsonIgnore, IgnoreDataMember]
    public SkiaSharp.SKPoint TetherPoint
    {
        get
        {
            var box = GetBoundingBox();
            return new SkiaSharp.SKPoint(box.MidX, box.MidY);
        }
    }

    public SkiaSharp.SKSize? TrackRegionSize(float canvasAspect) => null;

    public SkiaSharp.SKPoint TrackProbeAnchor(float regionHeight) => Position;

    public SkiaSharp.SKPoint OffsetAfterFirstTrack(SkiaSharp.SKRect stored, SkiaSharp.SKPoint measured)
        => measured;

    [JsonIgnore, IgnoreDataMember]
    public IReadOnlyList<TrackedTarget> TrackedTargets
    {
        get
        {
            // Each callback captures its own node object, so a later insert or removal does not
            // redirect it to another node.
            var nodes = _nodeSnap; // one read: every target shares the same sequence
            var targets = new List<TrackedTarget>(nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = nodes[i];
                int index = i;
                targets.Add(new TrackedTarget(node.Animation, node.Center, node.Offset,
                    TrackedTarget.IndexedOffsetKey(i), node.Region,
                    region =>
                    {
                        node.Region = region;
                        Invalidate();
                    },
                    offset =>
                    {
                        node.Offset = offset;
                        Invalidate();
                    },
                    delta => NodeMeets(index, AsPoint(delta)),
                    animation =>
                    {
                        node.Animation = animation;
                        Invalidate();
                    }));
            }
            return targets;
        }
    }

    public override void WireProjection(IFieldProjection? map)
    {
        base.WireProjection(map);
        foreach (var node in _nodeSnap)
            node.WireProjection(map);
    }

    /// <summary>The symbol is placed when it and every node are placed.</summary>
    public override bool IsPlaced(RenderContext ctx)
    {
        if (!base.IsPlaced(ctx)) return false;
        foreach (var node in _nodeSnap)
            if (!node.IsPlaced(ctx.FieldMapping,
                    node.Animation.TimeReference == TimeReference.SceneLocal
                        ? ctx.SceneTime : ctx.VideoTime))
                return false;
        return true;
    }

    public override TimelineWindow? DataExtent(double frameSeconds)
    {
        TimelineWindow? extent = null;
        // Only tracked nodes add data; a chain with no tracked node has no extent, giving null.
        foreach (var node in _nodeSnap)
            if (node.IsTracked)
                extent = TimelineWindow.Union(extent, node.Animation.DataExtent(frameSeconds));
        return extent;
    }

    /// <summary>The centroid of the effective nodes, in absolute coordinates.</summary>
    public override SkiaSharp.SKPoint VisualRoot(RenderContext ctx)
    {
        var nodes = _nodeSnap;
        if (nodes.Length == 0) return base.VisualRoot(ctx);
        float sumX = 0, sumY = 0;
        for (int i = 0; i < nodes.Length; i++)
        {
            var eff = EffectiveNode(nodes[i], i, ctx);
            sumX += eff.X;
            sumY += eff.Y;
        }
        // A plain average of the effective nodes in relative space, converted to absolute
        // coordinates at the end.
        return ctx.ToAbsolute(new SkiaSharp.SKPoint(sumX / nodes.Length, sumY / nodes.Length));
    }

    // ---- IEdgePointIterator (the gizmo) ------------------------------------

    /// <summary>The drawn edge points - the same <see cref="DrawnPoints"/> the handles
    /// use.</summary>
    public IReadOnlyList<SkiaSharp.SKPoint> GetEdgePoints() => DrawnPoints();

    public IReadOnlyList<SkiaSharp.SKPoint> GetEdgePoints(RenderContext ctx)
    {
        var nodes = _nodeSnap;
        var numbers = new SkiaSharp.SKPoint[nodes.Length];
        for (int i = 0; i < numbers.Length; i++)
            numbers[i] = EffectiveNode(nodes[i], i, ctx);
        return numbers;
    }

    public bool EdgesClosed => ClosedChain;

    // ---- IMotionSubjects ----------------------------------------------------

    public int SubjectCount => _nodeSnap.Length;

    public SkiaSharp.SKPoint SubjectPosition(int index, double videoTime)
    {
        var nodes = _nodeSnap;
        if (nodes.Length == 0) return Position;
        // Out-of-range indices are clamped rather than refused, so a stale subject index still
        // resolves to the nearest end node.
        index = Math.Clamp(index, 0, nodes.Length - 1);
        return NodePosition(nodes[index], index, videoTime);
    }

    public SkiaSharp.SKPoint SubjectPosition(int index, RenderContext ctx)
    {
        var nodes = _nodeSnap;
        if (nodes.Length == 0) return Position;
        index = Math.Clamp(index, 0, nodes.Length - 1);
        return EffectiveNode(nodes[index], index, ctx);
    }

    /// <summary>An untracked node takes the symbol's own placement motion; a tracked
    /// node takes its own animation with its own offset.</summary>
    private SkiaSharp.SKPoint NodePosition(PolyNode node, int index, double videoTime)
    {
        if (node.IsTracked)
        {
            var anchor = node.Animation.GetPosition(videoTime, node.Center);
            var offset = TargetOffset(index, videoTime, node.Offset);
            return new SkiaSharp.SKPoint(anchor.X + offset.X, anchor.Y + offset.Y);
        }
        // The symbol's placement at that time, minus its resting position, is the motion an
        // untracked node follows.
        var place = GetEffectivePosition(videoTime); // absolute
        return new SkiaSharp.SKPoint(node.Center.X + place.X - Position.X,
                                     node.Center.Y + place.Y - Position.Y);
    }

    public bool SubjectActive(int index, double videoTime, double frameSeconds)
        => SubjectActive(index, new TimelineTime(videoTime, 0), frameSeconds);

    public bool SubjectActive(int index, TimelineTime at, double frameSeconds)
    {
        var nodes = _nodeSnap;
        if (nodes.Length == 0) return false;
        var node = nodes[Math.Clamp(index, 0, nodes.Length - 1)];
        // A subject is active only inside the symbol's whole window; a tracked node must also lie
        // inside its own data extent, checked on video time alone. A tracked node with no extent
        // counts as active.
        if (!(ResolvedWindow(frameSeconds) is { } whole && whole.Contains(at))) return false;
        return !node.IsTracked
               || node.Animation.DataExtent(0) is not { } extent
               || extent.Contains(new TimelineTime(at.Video, 0));
    }

    public bool SubjectHasMotion(int index)
    {
        var nodes = _nodeSnap;
        return nodes.Length > 0
               && (AnimationBase.Moves(nodes[Math.Clamp(index, 0, nodes.Length - 1)].Animation)
                   || AnimationBase.Moves(Animation));
    }

    public bool SubjectTerrainPosition(int index, double clock, double videoTime,
                                       IFieldProjection map, out SkiaSharp.SKPoint terrain)
    {
        var nodes = _nodeSnap;
        if (nodes.Length == 0) return map.ScreenToTerrain(Position, videoTime, out terrain);
        index = Math.Clamp(index, 0, nodes.Length - 1);
        var node = nodes[index];
        // A terrain point stored by the node's track wins; otherwise the screen position is
        // projected onto the terrain.
        if (AnimationBase.TerrainPoint(node.IsTracked ? node.Animation : null, videoTime, out terrain))
            return true;
        return map
            .ScreenToTerrain(NodePosition(node, index, clock), videoTime, out terrain);
    }

    public bool SubjectTerrainPosition(int index, RenderContext ctx, IFieldProjection map, out SkiaSharp.SKPoint terrain)
    {
        var nodes = _nodeSnap;
        if (nodes.Length == 0) return map.ScreenToTerrain(Position, ctx.VideoTime, out terrain);
        index = Math.Clamp(index, 0, nodes.Length - 1);
        var node = nodes[index];
        if (AnimationBase.TerrainPoint(node.IsTracked ? node.Animation : null, ctx.VideoTime, out terrain))
            return true;
        return map.ScreenToTerrain(EffectiveNode(node, index, ctx), ctx.VideoTime, out terrain);
    }

    public bool SubjectMotionPoint(int index, double clock, double videoTime,
                                   IFieldProjection map, out SkiaSharp.SKPoint terrain)
    {
        var nodes = _nodeSnap;
        if (nodes.Length == 0) return map.ScreenToTerrain(Position, videoTime, out terrain);
        index = Math.Clamp(index, 0, nodes.Length - 1);
        var node = nodes[index];
        if (!node.IsTracked) // no own motion: follows the symbol
            return map.ScreenToTerrain(NodePosition(node, index, clock), videoTime, out terrain);
        if (AnimationBase.TerrainPoint(node.Animation, videoTime, out terrain)) return true;
        // A tracked node without a stored terrain point falls back to its animated screen position
        // at the given clock.
        var screen = node.Animation.GetPosition(clock, node.Center);
        return map.ScreenToTerrain(screen, videoTime, out terrain);
    }

    /// <summary>The motion radius of a subject (default 0.02).</summary>
    public virtual float SubjectRadius(int index) => 0.02f;

    /// <summary>Half the width of hit-testing on the line: 1.5 times the thickness,
    /// at least 0.01 (isotropic).</summary>
    public float EdgeHitTolerance => Math.Max(1.5f * _thickness * _lastAspect, 0.01f);

    /// <summary>The node under a point, tested relative to each drawn node.</summary>
    public int? NodeAt(SkiaSharp.SKPoint rel)
    {
        int count = _nodeSnap.Length;
        for (int i = 0; i < count; i++)
        {
            var center = DrawnCenter(i);
            var delta = new SkiaSharp.SKPoint(rel.X - center.X, rel.Y - center.Y);
            if (NodeMeets(i, AsPoint(delta))) return i;
        }
        return null;
    }

    /// <summary>The edge under a point and the nearest point on it, in relative
    /// fractions. A node under the point is not an edge hit.</summary>
    public (int Edge, float Fraction, SkiaSharp.SKPoint Point)? EdgeAt(SkiaSharp.SKPoint rel, float tolerance)
    {
        // Nodes take priority over edges, so clicking a node never splits the edge next to it.
        if (NodeAt(rel).HasValue) return null;
        int count = _nodeSnap.Length;
        int edgeCount = EdgeCountFor(count);
        var p = ToIso(rel);
        (int Edge, float Fraction, SkiaSharp.SKPoint Point)? best = null;
        // The tolerance acts as the starting best distance, so only edges within it are accepted
        // and the nearest one wins.
        float bestDistance = tolerance;
        for (int e = 0; e < edgeCount; e++)
        {
            var a = ToIso(DrawnCenter(e));
            var b = ToIso(DrawnCenter((e + 1) % count));
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float lengthSquared = dx * dx + dy * dy;
            // A degenerate edge, two nodes at one place, projects to its start instead of dividing
            // by nearly zero.
            float fraction = lengthSquared <= 1e-9f
                ? 0f
                : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0f, 1f);
            var closest = new SkiaSharp.SKPoint(a.X + dx * fraction, a.Y + dy * fraction);
            float distance = MathF.Sqrt((p.X - closest.X) * (p.X - closest.X)
                                        + (p.Y - closest.Y) * (p.Y - closest.Y));
            if (distance > bestDistance) continue;
            bestDistance = distance;
            // The hit point is converted back from iso to relative by dividing x by the aspect.
            best = (e, fraction, new SkiaSharp.SKPoint(closest.X / _lastAspect, closest.Y));
        }
        return best;
    }

    public override bool MeetsBox(SkiaSharp.SKRect box)
    {
        var points = DrawnPoints();
        int count = points.Length;
        for (int i = 0; i < count; i++)
        {
            var relative = box;
            relative.Offset(-points[i].X, -points[i].Y);
            if (NodeMeets(i, relative)) return true;
        }
        if (count >= 2)
        {
            // Up to 64 points sit on the stack; longer chains use the heap.
            Span<SkiaSharp.SKPoint> iso = count <= 64 ? stackalloc SkiaSharp.SKPoint[count] : new SkiaSharp.SKPoint[count];
            for (int i = 0; i < count; i++) iso[i] = ToIso(points[i]);
            if (GizmoMath.ChainMeetsRect(iso, ClosedChain, EdgeHitTolerance, ToIso(box)))
                return true;
        }
        return InteriorMeetsBox(points, box);
    }

    /// <summary>Whether the point hits the interior only - not a node and not an
    /// edge.</summary>
    public bool HitsInteriorOnly(SkiaSharp.SKPoint relativePoint)
    {
        if (NodeAt(relativePoint) is not null
            || EdgeAt(relativePoint, EdgeHitTolerance) is not null) return false;
        return InteriorMeetsBox(DrawnPoints(), AsPoint(relativePoint));
    }

    /// <summary>The render-coordinate twin: the render displacement is subtracted
    /// first.</summary>
    public bool HitsInteriorOnly(RenderContext ctx, SkiaSharp.SKPoint relativePoint)
    {
        var render = GetRenderDisplacement(ctx);
        return HitsInteriorOnly(new SkiaSharp.SKPoint(relativePoint.X - render.X, relativePoint.Y - render.Y));
    }

    /// <summary>Interior-fill test only (default: no interior).</summary>
    protected virtual bool InteriorMeetsBox(ReadOnlySpan<SkiaSharp.SKPoint> points, SkiaSharp.SKRect box) => false;

    public override SkiaSharp.SKRect GetBoundingBox()
    {
        var points = DrawnPoints();
        // An empty chain gives a zero-size box at the symbol's position.
        if (points.Length == 0) return new SkiaSharp.SKRect(Position.X, Position.Y, Position.X, Position.Y);
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        for (int i = 0; i < points.Length; i++)
        {
            var b = NodeBox(points[i], i);
            left = Math.Min(left, b.Left);
            top = Math.Min(top, b.Top);
            right = Math.Max(right, b.Right);
            bottom = Math.Max(bottom, b.Bottom);
        }
        return new SkiaSharp.SKRect(left, top, right, bottom);
    }

    /// <summary>A node's box: at least the line thickness around it, widened by its
    /// <see cref="NodeExtent"/>.</summary>
    public SkiaSharp.SKRect NodeBox(int index) => NodeBox(DrawnCenter(index), index);

    private SkiaSharp.SKRect NodeBox(SkiaSharp.SKPoint point, int index)
    {
        var extent = NodeExtent(index);
        // Each half side is at least the line thickness, so a node with no extent still has a box.
        float halfWidth = Math.Max(_thickness, extent.Width);
        float halfHeight = Math.Max(_thickness, extent.Height);
        return new SkiaSharp.SKRect(point.X - halfWidth, point.Y - halfHeight,
                                    point.X + halfWidth, point.Y + halfHeight);
    }

    public override void MoveBy(SkiaSharp.SKPoint delta)
    {
        // Nodes move before the base position; tracked nodes shift their offset, since their
        // centre comes from the track.
        ShiftAll(delta);
        base.MoveBy(delta);
    }

    public override void MoveBySilent(SkiaSharp.SKPoint delta)
    {
        ShiftAll(delta);
        base.MoveBySilent(delta);
    }

    /// <summary>Freezes every node at its current place and ends the symbol's own
    /// motion on the spot; the node tracks are dropped.</summary>
    public override void HoldAt(TimelineTime now, PauseTimeline pauses)
    {
        // The delta and data state are read before the animation is replaced, because both depend
        // on the old animation.
        var delta = HeldDelta(now, pauses);
        bool hadData = HasDataAt(now, pauses);
        Animation = new StaticAnimation();
        var nodes = _nodeSnap;
        for (int i = 0; i < nodes.Length; i++)
        {
            if (nodes[i].IsTracked)
                nodes[i].Offset = DrawnOffsetAt(TrackedTarget.IndexedOffsetKey(i), now, pauses,
                    nodes[i].Offset);
            nodes[i].Hold(delta, now.Video, hadData);
        }
        // Every node track is dropped; each node has been frozen by Hold.
        RemapTargetTracks(_ => null);
        // Silent so the hold does not send its own move notification.
        base.MoveBySilent(delta);
        _drawnFrame = null;
        Invalidate();
    }

    private void ShiftAll(SkiaSharp.SKPoint delta)
    {
        var nodes = _nodeSnap;
        foreach (var node in nodes)
        {
            if (node.IsTracked)
                node.Offset = new SkiaSharp.SKPoint(node.Offset.X + delta.X, node.Offset.Y + delta.Y);
            else
                node.Center = new SkiaSharp.SKPoint(node.Center.X + delta.X, node.Center.Y + delta.Y);
        }
        // The cached frame would still hold the old positions after the shift.
        _drawnFrame = null;
    }

    /// <summary>A node grabbed: drag just that node.</summary>
    public override PartDrag? BeginPartDrag(SkiaSharp.SKPoint grabRel)
    {
        if (NodeAt(grabRel) is not { } index) return null;
        return NodePartDrag(index);
    }

    /// <summary>A node drag addressed by its handle id (<c>n{i}</c> / <c>n{i}-size</c>).</summary>
    public override PartDrag? BeginPartDrag(string partId)
    {
        // A handle id for a node that no longer exists gives no drag.
        if (NodeOfHandle(partId) is not { } index || index >= _nodeSnap.Length) return null;
        return NodePartDrag(index);
    }

    private PartDrag NodePartDrag(int index)
    {
        var nodes = _nodeSnap;
        var node = nodes[index];
        string handleId = "n" + index;
        var points = DrawnPoints();
        // Snap data comes from the current drawn points; without them the node has no snap box.
        SkiaSharp.SKRect? dragged = index < points.Length ? NodeLine(points[index], index) : null;
        SkiaSharp.SKRect[] staying = index < points.Length ? OtherNodeLines(points, index) : [];
        if (node.IsTracked)
        {
            // The drag is captured at its start and applied as a total from there, so repeated
            // updates do not add up.
            var offset0 = node.Offset;
            return new PartDrag(total =>
            {
                node.Offset = new SkiaSharp.SKPoint(offset0.X + total.X, offset0.Y + total.Y);
                _drawnFrame = null;
                Invalidate();
            },
            dragged, staying, handleId);
        }
        var center0 = node.Center;
        return new PartDrag(total =>
        {
            node.Center = new SkiaSharp.SKPoint(center0.X + total.X, center0.Y + total.Y);
            _drawnFrame = null;
            Invalidate();
        },
            dragged, staying, handleId);
    }

    // ---- Unified part editing ------------------------------------------

    /// <summary>Every node's own snap line.</summary>
    public override IEnumerable<SkiaSharp.SKRect> SnapLines()
    {
        var points = DrawnPoints();
        // An empty chain still yields one snap line, the drawn box.
        if (points.Length == 0) { yield return GetDrawnBox(); yield break; }
        for (int i = 0; i < points.Length; i++)
            yield return NodeLine(points[i], i);
    }

    /// <summary>
    /// The node a handle id addresses - <c>n{i}</c> and <c>n{i}-size</c>.
    /// </summary>
    public static int? NodeOfHandle(string id)
    {
        if (id.Length < 2 || id[0] != 'n') return null;
        // "n3-size" cuts to "3" and "n3" to "3"; NumberStyles.None refuses signs and spaces, so
        // "n-1" and "n 3" give null.
        string number = id.EndsWith("-size", StringComparison.Ordinal)
            ? id[1..^5] : id[1..];
        return int.TryParse(number, NumberStyles.None, null, out int index) ? index : null;
    }

    /// <summary>A node's size handle resizes that node's box; anything else the drawn
    /// box.</summary>
    public override SkiaSharp.SKRect ResizedBox(EditHandle handle)
        => handle.Kind == HandleKind.Resize && handle.Id is { } id
            && NodeOfHandle(id) is { } index && index < _nodeSnap.Length
            ? NodeBox(index) : GetDrawnBox();

    /// <summary>The other nodes' lines.</summary>
    public override IReadOnlyList<SkiaSharp.SKRect> PartStaying(EditHandle handle)
    {
        if (handle.Id is not { } id || NodeOfHandle(id) is not { } index) return [];
        var points = DrawnPoints();
        return index >= points.Length ? [] : OtherNodeLines(points, index);
    }

    /// <summary>A body-bearing node's line is its box, any other node's its point.</summary>
    private SkiaSharp.SKRect NodeLine(SkiaSharp.SKPoint point, int index)
        => NodeHasBody(index) ? NodeBox(point, index) : AsPoint(point);

    private SkiaSharp.SKRect[] OtherNodeLines(SkiaSharp.SKPoint[] points, int except)
    {
        // With one node there are no others to snap to.
        if (points.Length <= 1) return [];
        var lines = new SkiaSharp.SKRect[points.Length - 1];
        for (int i = 0, j = 0; i < points.Length; i++)
            if (i != except) lines[j++] = NodeLine(points[i], i);
        return lines;
    }

    // ---- Editing -----------------------------------------------------------

    /// <summary>
    /// The base drag values plus each tracked node's offset.
    /// </summary>
    public override IEnumerable<DragValue> DragValues()
    {
        foreach (var dragValue in base.DragValues()) yield return dragValue;
        var nodes = _nodeSnap;
        for (int i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            if (!node.IsTracked) continue;
            yield return new DragValue(TrackedTarget.IndexedOffsetKey(i),
                () => PropertyValue.Of(node.Offset),
                value =>
                {
                    node.Offset = value.Point;
                    Invalidate();
                });
        }
    }

    // ---- GetGeometryProperties ------------------------------------------------

    /// <summary>The base geometry properties plus one offset entry per tracked node.</summary>
    public override IEnumerable<EditProperty> GetGeometryProperties()
    {
        foreach (var geometryProperty in base.GetGeometryProperties()) yield return geometryProperty;
        var nodes = _nodeSnap;
        for (int i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            if (!node.IsTracked) continue;
            yield return new EditProperty<SkiaSharp.SKPoint>(
                EditPropertyKind.Geometry, TrackedTarget.IndexedOffsetKey(i),
                "Offset #" + i,
                () => node.Offset,
                value =>
                {
                    node.Offset = value;
                    Invalidate();
                });
        }
    }

    /// <summary>The symbol's handles: per-node handles with each node's extra handles
    /// after it, then the caps' handles.</summary>
    public override IEnumerable<EditHandle> GetHandles()
    {
        var nodes = _nodeSnap;
        var frame = _drawnFrame;
        for (int i = 0; i < nodes.Length; i++)
        {
            var node = nodes[i];
            // A body-bearing node gets no point handle; it is dragged on its body, and the
            // subclass supplies its handles.
            if (!NodeHasBody(i))
            {
                // a tracked node's handle drags its offset, any other node its centre
                if (node.IsTracked)
                {
                    // A tracked node's handle sits where it was drawn, and the drag changes its
                    // offset by how far the handle moved from there.
                    var drawn = frame is not null && i < frame.Points.Length
                        ? frame.Points[i]
                        : AuthoredCenter(node);
                    var offset0 = DrawnOffset(frame, i, node);
                    yield return new EditHandle(HandleKind.Point, drawn, dragged =>
                    {
                        node.Offset = new SkiaSharp.SKPoint(offset0.X + (dragged.X - drawn.X),
                                                        offset0.Y + (dragged.Y - drawn.Y));
                        Invalidate();
                    }, "n" + i, false, EditHandle.AtPointer, null);
                }
                else
                    yield return new EditHandle(HandleKind.Point, node.Center, dragged =>
                    {
                        node.Center = dragged;
                        _drawnFrame = null;
                        Invalidate();
                    }, "n" + i, false, EditHandle.AtPointer, null);
            }
            // Extra handles follow their node even when it has a body, keeping the order node,
            // extras, next node.
            foreach (var extra in NodeExtraHandles(i)) yield return extra;
        }
        foreach (var capHandle in CapHandles())
            yield return capHandle;
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach (var editing in CameraPerspective.EditProperties(this)) yield return editing;
        yield return new ColorEditProperty("line", "Line", () => LineColor, color => LineColor = color)
        {
            LabelKey = "Toolbar_Label_LineColor",
            Group = EditGroup.Line
        };
        yield return new ColorEditProperty("shine", "Shine", () => ShineColor, color => ShineColor = color)
        {
            LabelKey = "Toolbar_Label_ShineColor",
            Group = EditGroup.Line
        };
        yield return new EditProperty<float>(EditPropertyKind.Thickness, "thickness",
            "Thickness", () => Thickness, value => Thickness = value)
        {
            LabelKey = "DrawSidebar_Thickness",
            Group = EditGroup.Line
        };
        yield return new EditProperty<string?>(EditPropertyKind.LineStyle, "linefill",
            "Line style", () => LineFill.Key, key =>
            {
                LineFill = LineComponentCatalog.CreateFill(key);
                // Raised again explicitly here after the setter, since the new fill comes from the
                // catalogue by key.
                OnPropertyChanged(nameof(LineFill));
            })
        {
            LabelKey = "DrawSidebar_LineStyle",
            Group = EditGroup.Line
        };
        foreach (var property in LineFill.GetEditProperties("linefill", "Line style"))
            yield return property;
        yield return new EditProperty<bool>(EditPropertyKind.Toggle, "line3d",
            "3D edges", () => Line3D, value => Line3D = value)
        {
            LabelKey = "DrawSidebar_3DEdges",
            Group = EditGroup.Line
        };
        foreach (var property in DesignEditProperties()) yield return property;
        foreach (var property in NodeEditProperties()) yield return property;
    }

    /// <summary>
    /// A copy of this symbol as another <see cref="PolyBase"/> kind <typeparamref name="T"/>:
    /// noded symbols copy through <c>CopyNodedStateTo</c>, all others through
    /// <see cref="CopyPolyStateTo"/>. Nodes deep-copy.
    /// </summary>
    public T ToSibling<T>() where T : PolyBase, new()
    {
        var target = new T();
        // The noded path is taken only when both source and target are noded; otherwise the shared
        // polyline state is copied.
        if (this is NodedPolyBase nodedSource && target is NodedPolyBase nodedTarget)
            nodedSource.CopyNodedStateTo(nodedTarget);
        else
            CopyPolyStateTo(target);
        return target;
    }

    /// <summary>Copies the polyline's shared authored properties (nodes and line fill
    /// cloned) and the base state.</summary>
    protected void CopyPolyStateTo(PolyBase target)
    {
        // Nodes are cloned so the copy's nodes can be edited or tracked without changing this
        // symbol's.
        target.SetNodes(Array.ConvertAll(_nodeSnap, node => node.Clone()));
        target._lineColor = _lineColor;
        target._shineColor = _shineColor;
        target._thickness = _thickness;
        target._lineFill = _lineFill.Clone();
        target._line3D = _line3D;
        target.Perspective = Perspective;
        CopyBaseTo(target);
    }

    /// <summary>
    /// Resets the base placement and empties the nodes.
    /// </summary>
    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        // Emptying the nodes also drops the cached frame and raises Nodes.
        SetNodes([]);
    }
}
