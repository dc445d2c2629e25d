using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Lines;
using SkiaSharp;
using System.Text.Json.Serialization;

namespace Once.Drawing.Symbols.Compounds;

/// <summary>
/// Polyline with a start and/or end cap (the "polyline with arrows" symbol). Two independent
/// caps give every combination of start, end and both-way arrows, and leave room for other
/// cap components later.
/// </summary>
[DrawingSymbolType("PolylineSymbol")]
public sealed class PolylineArrowSymbol : PolyBase
{
    /// <summary>
    /// Duration a chain takes to draw every segment in sequence.
    /// </summary>
    const double ChainGrowSeconds = 1.0;

    // Drawn-form caps: where a cap offers a reduced live form, the drawn geometry and the
    // handles share it. Set in ResolveCaps.
    ILineCap _drawnStartCap, _drawnEndCap;

    // Ends with an arrowhead and starts with nothing.
    ILineCap _startCap = new NoCap();
    ILineCap _endCap = new ArrowCap();

    public PolylineArrowSymbol()
    {
        SetCenters(new SKPoint(0.35f, 0.55f), new SKPoint(0.5f, 0.45f), new SKPoint(0.65f, 0.55f));
    }

    protected override bool ClosedChain => false;

    // The chain grows segment by segment over ChainGrowSeconds.
    public override double NaturalIntroSeconds => ChainGrowSeconds;

    /// <summary>
    /// An edge starts once the chain's length before it has drawn, so with edges of iso length 1
    /// and 3 the second starts at 0.25 s.
    /// </summary>
    protected override double EdgeStart(int edge) => ChainGrowSeconds * CumulativeLengthFraction(edge);

    /// <summary>
    /// The floor keeps a zero-length edge from getting a zero duration; it grows in 0.001 s
    /// instead.
    /// </summary>
    protected override double EdgeGrowDuration(int edge) =>
        Math.Max(0.001, ChainGrowSeconds * (CumulativeLengthFraction(edge + 1) - CumulativeLengthFraction(edge)));

    /// <summary>
    /// Linear, so the drawing speed stays the same across segment joins.
    /// </summary>
    protected override float EdgeGrowEase(float progress) => progress;

    /// <summary>
    /// Cumulative length up to the given start of an edge, as a fraction of the whole iso
    /// chain's length. Keyed on length so every segment draws at the same speed, not in the
    /// same duration.
    /// </summary>
    float CumulativeLengthFraction(int edge)
    {
        var p = DrawnPoints();
        int edgeCount = EdgeCountFor(p.Length);
        if (edgeCount == 0)
            return 0f;

        float total = 0f, upTo = 0f;
        for (int i = 0; i < edgeCount; i++)
        {
            float len = IsoDistance(p[i], p[i + 1]);
            if (i < edge)
                upTo += len;
            total += len;
        }

        // A chain with no measurable length falls back to equal shares per edge, e.g. 4 edges
        // start at 0, 0.25, 0.5 and 0.75; an edge index at or past the end maps to 1.
        if (total <= 1e-6f)
            return edge < edgeCount ? edge / (float)edgeCount : 1f;
        // The clamp holds the fraction in 0..1 when the edge index is past the last edge or
        // negative.
        return Math.Clamp(upTo / total, 0f, 1f);
    }

    /// <summary>Cap at the polyline's start (nothing, a tail, or an arrowhead).</summary>
    public ILineCap StartCap
    {
        get => _startCap;
        // A null cap is stored as NoCap, so the cap fields are never null.
        set => SetField(ref _startCap, value ?? new NoCap());
    }

    /// <summary>Cap at the polyline's end (nothing, a tail, or an arrowhead).</summary>
    public ILineCap EndCap
    {
        get => _endCap;
        set => SetField(ref _endCap, value ?? new NoCap());
    }

    protected override (ILineCap Tail, ILineCap Tip) ResolveCaps(RenderContext ctx)
    {
        // These drawn caps must be resolved before CapHandles runs, because the handles use the
        // same reduced forms as the geometry.
        _drawnStartCap = LineComponentCatalog.DrawnCap(this, "startcap", ctx, _startCap);
        _drawnEndCap = LineComponentCatalog.DrawnCap(this, "endcap", ctx, _endCap);
        return (_drawnStartCap, _drawnEndCap);
    }

    /// <summary>
    /// The caps' handles, built in iso space at the ends of the drawn path.
    /// </summary>
    protected override IEnumerable<EditHandle> CapHandles()
    {
        int count = Nodes.Count;
        // A cap needs an end segment to aim along, so fewer than two nodes gives no handles.
        if (count < 2)
            yield break;

        float aspect = LastAspect;
        var head = ToIso(DrawnCenter(0));
        var firstEdge = ToIso(DrawnCenter(1));
        var penult = ToIso(DrawnCenter(count - 2));
        var tail = ToIso(DrawnCenter(count - 1));

        // Each cap's direction comes from its own end segment alone.
        var startDirection = LineMath.UnitDirection(firstEdge, head);
        var endDirection = LineMath.UnitDirection(penult, tail);

        foreach (var handle in DrawnCapHandles(_startCap, _drawnStartCap, head, startDirection, Thickness * aspect, "startcap"))
        {
            // The cap works in iso space; its position is converted back out and each drag is
            // converted back in before it reaches the cap.
            yield return new EditHandle(handle.Kind, FromIso(handle.Position), dragged => handle.OnDrag(ToIso(dragged)), handle.Id);
        }

        foreach (var handle in DrawnCapHandles(_endCap, _drawnEndCap, tail, endDirection, Thickness * aspect, "endcap"))
        {
            yield return new EditHandle(handle.Kind, FromIso(handle.Position), dragged => handle.OnDrag(ToIso(dragged)), handle.Id);
        }
    }

    // Cap geometry is built in iso space, where offsets are multiplied by the current
    // aspect; stored positions are ground, so they un-apply it before re-entering.
    SKPoint FromIso(SKPoint iso) => new(iso.X / LastAspect, iso.Y);

    protected override IEnumerable<EditProperty> DesignEditProperties()
    {
        yield return new EditProperty<string>(EditPropertyKind.ArrowCap, "startcap", "Start cap",
            () => StartCap.Key, key =>
            {
                // Choosing the current cap again returns early, so its edited parameters are not
                // lost to a fresh default cap.
                if (key == StartCap.Key)
                    return;
                StartCap = LineComponentCatalog.CreateCap(key);
                OnPropertyChanged(nameof(StartCap));
            })
        { LabelKey = "DrawSidebar_StartCap", Group = EditGroup.Line };

        // A new cap carries none of its predecessor's parameters, so the panel must pick up
        // the newly active cap's own properties.
        foreach (var p in StartCap.GetEditProperties("startcap", "Start cap"))
            yield return p;

        yield return new EditProperty<string>(EditPropertyKind.ArrowCap, "endcap", "End cap",
            () => EndCap.Key, key =>
            {
                // Choosing the current cap again returns early, so its edited parameters are not
                // lost to a fresh default cap.
                if (key == EndCap.Key)
                    return;
                EndCap = LineComponentCatalog.CreateCap(key);
                OnPropertyChanged(nameof(EndCap));
            })
        { LabelKey = "DrawSidebar_EndCap", Group = EditGroup.Line };

        foreach (var p in EndCap.GetEditProperties("endcap", "End cap"))
            yield return p;
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var start = new SKPoint(size.Width * 0.19f, size.Height * 0.78f);
        var end = new SKPoint(size.Width * 0.36f, size.Height * 0.5f);
        using var path = new SKPath();
        path.MoveTo(start);
        path.LineTo(end);
        path.LineTo(size.Width * 0.53f, size.Height * 0.64f);
        path.LineTo(size.Width * 0.78f, size.Height * 0.22f);

        // The thickness floor keeps a very thin line visible in the small preview.
        float stroke = LineSymbol.PreviewStroke(size, Math.Max(Thickness, 0.0057f));
        // The midpoint of the first preview segment.
        var mid = new SKPoint(start.X + (end.X - start.X) * 0.5f, start.Y + (end.Y - start.Y) * 0.5f);
        LineSymbol.DrawPreviewOutline(canvas, size, path, stroke, LineFill, _startCap, _endCap, LineColor, ShineColor, null, mid, SKStrokeJoin.Round);
    }

    public DrawingSymbol ToShape(DrawingSymbol blank)
    {
        CopyBaseTo(blank);
        // With no nodes last is -1, so the shape falls back to the blank's own endpoints or to
        // Position.
        int last = Nodes.Count - 1;
        var startNode = last >= 0 ? Nodes[0] : null;
        // A single node is not used as an end, so both endpoints fall back together rather than
        // one sitting on the lone node.
        var endNode = last >= 1 ? Nodes[last] : null;
        var endpoints = blank as ILineEndpoints;
        return LineSymbol.LayShape(this, blank,
            endNode != null ? startNode!.Center : endpoints?.Start ?? Position,
            endNode?.Center ?? endpoints?.End ?? Position,
            EndpointTrack(endNode != null ? startNode : null), EndpointTrack(endNode),
            LineColor, ShineColor, Thickness, LineFill, Line3D,
            StartCap, EndCap, Perspective, "line", "linefill",
            // A tracked endpoint ignores the stored centre until it relaxes, and relaxation
            // spans the edges it touches — so even a single-edge chain must project per
            // waypoint.
            Math.Max(last, 1));
    }

    /// <summary>
    /// A node's tracking state as an endpoint track, or null when there is no node.
    /// </summary>
    internal static EndpointTrack? EndpointTrack(PolyNode? node) => node == null
        ? null
        : new EndpointTrack { Animation = node.Animation, Offset = node.Offset, Region = node.Region };

    public override DrawingSymbol Clone()
    {
        var clone = new PolylineArrowSymbol();
        CopyPolyStateTo(clone);
        // Caps are cloned so the copy can be edited without touching this symbol's caps.
        clone._startCap = _startCap.Clone();
        clone._endCap = _endCap.Clone();
        return clone;
    }
}
