using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SkiaSharp;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Areas;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;

namespace Once.Drawing.Effects;

/// <summary>
/// An extruded 3D wall rising vertically from the symbol outline.
/// </summary>
[DrawingEffectType("wall", "Wall")]
public sealed class WallEffect : DrawingEffectBase, IPreDrawEffect
{
    public const float DefaultPointHeight = 0.12f;
    public const float MinHeightScale = 0.2f;
    public const float MaxHeightScale = 3f;
    public const float MinPointHeight = 0.01f;
    public const float MaxPointHeight = 1f;

    // The geometry of the most recent draw, served to hit testing and handles.
    private volatile DrawnWalls _drawn;

    protected override void OnDrawSkipped(RenderContext ctx, DrawingSymbol owner)
    {
        // A skipped draw leaves no geometry, so hit testing and handles stop reporting stale
        // walls.
        _drawn = null;
    }

    /// <summary>The height scale multiplied onto the per-point heights.</summary>
    public float HeightScale
    {
        get => _heightScale;
        set => SetField(ref _heightScale, value);
    }

    private float _heightScale = 1f;

    /// <summary>The effect-local animated ground color.</summary>
    public SKColor BottomColor
    {
        get => _bottomColor;
        set => SetField(ref _bottomColor, value);
    }

    private SKColor _bottomColor = new(255, 69, 0, 100);

    /// <summary>The effect-local animated wall-top color.</summary>
    public SKColor TopColor
    {
        get => _topColor;
        set => SetField(ref _topColor, value);
    }

    private SKColor _topColor = new(255, 255, 0, 100);

    /// <summary>The wall fill style.</summary>
    public IAreaFill Fill
    {
        get => _fill;
        set
        {
            // Null falls back to a gradient so drawing and cloning always have a fill.
            _fill = value ?? new GradientAreaFill();
            RaiseChanged();
        }
    }

    private IAreaFill _fill = new GradientAreaFill();

    /// <summary>
    /// Per-node reference heights, one per edge point of the owner. Zero or missing entries
    /// fall back to the node's own extent, or the default height.
    /// </summary>
    public List<float> PointHeights
    {
        get => _pointHeights;
        set => _pointHeights = value ?? new List<float>();
    }

    private List<float> _pointHeights = new();

    public override void ClearPlacement() => _pointHeights = new List<float>();

    /// <summary>
    /// Sets one handle's reference height, clamped to the point-height range.
    /// </summary>
    public void SetPointHeight(int index, float refHeight) =>
        SetPointHeightsCore((index, refHeight));

    /// <summary>
    /// Sets several handles' heights as ONE list edit whose undo is a single entry — used by
    /// the edge-midpoint handles, where the edge's two nodes must move (and be undone) together.
    /// </summary>
    public void SetPointHeights(params (int index, float refHeight)[] edits) =>
        SetPointHeightsCore(edits);

    private void SetPointHeightsCore(params (int index, float refHeight)[] edits)
    {
        // Edits go to a fresh copy that replaces the list in one assignment, so readers holding
        // the old list never see it half changed.
        var heights = new List<float>(_pointHeights);
        var drawn = _drawn;
        foreach (var (index, refHeight) in edits)
        {
            if (index < 0)
                continue;
            // Gaps up to the edited index are filled with the last drawn reference, or zero
            // (meaning "fall back") when nothing was drawn, so untouched points keep their size.
            for (var i = heights.Count; i <= index; i++)
                // Past the stored list, inherit the drawn height of the node.
                heights.Add(drawn != null && i < drawn.Refs.Length ? drawn.Refs[i] : 0f);
            heights[index] = Math.Clamp(refHeight, MinPointHeight, MaxPointHeight);
        }
        _pointHeights = heights;
        RaiseChanged();
    }

    /// <summary>
    /// Makes the per-point list concrete, sizing EVERY handle to its node's own extent so an
    /// unadjusted point keeps its current size when a height edit remaps the list (inserting
    /// the first explicit entry must not flatten the shape to the minimum).
    /// </summary>
    public void SeedHeights(DrawingSymbol owner)
    {
        if (owner is not IEdgePointIterator iterator)
            return;
        var pointCount = iterator.GetEdgePoints().Count;
        if (pointCount == 0)
            return;
        var heights = _pointHeights;
        // Returns only when every one of the first pointCount entries is positive; entries past
        // pointCount are kept, never trimmed.
        if (heights.Count >= pointCount && !heights.Take(pointCount).Any(height => height <= 0))
            return;  // Already fully seeded (never shrink an existing list).

        var targets = TargetsPerPoint(owner, pointCount);
        var seeded = new List<float>(heights);
        for (var i = 0; i < pointCount; i++)
        {
            while (seeded.Count <= i)
                seeded.Add(0f);
            if (seeded[i] > 0)
                continue;
            seeded[i] = targets is not null && i < targets.Count && targets[i].Region is { } region
                ? region.Height
                : DefaultPointHeight;
        }
        _pointHeights = seeded;
        RaiseChanged();
    }

    // The tracked targets of the owner, one per point, whose regions give each node's own
    // extent; null when the owner is not tracked or the counts differ.
    private static IReadOnlyList<TrackedTarget> TargetsPerPoint(DrawingSymbol owner, int pointCount) =>
        owner is ITrackable { TrackedTargets: { Count: var count } targets } && count == pointCount ? targets : null;

    protected internal override void OwnerNodeInserted(DrawingSymbol owner, int index)
    {
        var cur = _pointHeights;
        // With no stored heights there is nothing to insert into, but animated per-point keys
        // still shift up so they stay on their nodes.
        if (cur.Count == 0)
        {
            owner.RemapEffectPointTracks(owner.EffectIndexOf(this), PointHeightName,
                point => point >= index ? point + 1 : point);
            return;
        }

        // The inserted node sits BETWEEN its neighbours on the curve, so its size goes
        // between theirs — not one flat unit that would flatten the middle of the shape.
        var drawn = _drawn;
        // Without an edge-point owner, the list length stands in for the point count.
        var pointCount = (owner as IEdgePointIterator)?.GetEdgePoints().Count ?? cur.Count;
        var appended = index >= pointCount;
        var closed = owner is IEdgePointIterator { EdgesClosed: true };

        float Size(int i)
        {
            if (i >= 0 && i < cur.Count && cur[i] > 0)
                return cur[i];
            return drawn is not null && i >= 0 && i < drawn.Refs.Length ? drawn.Refs[i] : 0f;
        }

        var before = Size(appended ? pointCount - 1 : index - 1);
        // An appended node sits between the last point and, on a closed outline, point 0; on an
        // open one index -1 gives size 0, so only the last point counts.
        var after = Size(appended ? closed ? 0 : -1 : index);
        // For example, neighbours of 0.1 and 0.3 give 0.2; if one side is 0 the other is used as
        // is.
        var size = before > 0f && after > 0f
            ? (before + after) / 2f
            : Math.Max(before, after);  // open ends: repeat the single neighbour
        var heights = new List<float>(cur);
        // Pads a short list up to the insert position with resolved sizes, so the new entry lands
        // at its real node index rather than at the list end.
        while (heights.Count < Math.Min(index, pointCount))
            heights.Add(Size(heights.Count));
        var at = Math.Min(index, heights.Count);
        heights.Insert(at, size);

        _pointHeights = heights;
        owner.RemapEffectPointTracks(owner.EffectIndexOf(this), PointHeightName,
            point => point >= at ? point + 1 : point);
        RaiseChanged();
    }

    protected internal override void OwnerNodeRemoved(DrawingSymbol owner, int index)
    {
        if (index < 0)
            return;
        // Keys of the removed node are dropped and later ones shift down; this runs even when the
        // stored list is shorter than the index.
        owner.RemapEffectPointTracks(owner.EffectIndexOf(this), PointHeightName,
            point => point == index ? null : (point > index ? point - 1 : point));
        var heights = _pointHeights;
        if (index >= heights.Count)
            return;
        var shortened = new List<float>(heights);
        shortened.RemoveAt(index);
        _pointHeights = shortened;
        RaiseChanged();
    }

    public override bool CanAttach(DrawingSymbol owner) =>
        owner is IEdgePointIterator iterator && iterator is not ParabolicBaseSymbol;

    public override IDrawingEffect Clone()
    {
        var copy = new WallEffect
        {
            _heightScale = _heightScale,
            _bottomColor = _bottomColor,
            _topColor = _topColor,
            _fill = _fill.Clone(),
            _pointHeights = new List<float>(_pointHeights),
        };
        CopyBaseTo(copy);
        return copy;
    }

    private static float ClampHeightScale(float value) =>
        Math.Clamp(value, MinHeightScale, MaxHeightScale);

    // Key of the height scale, shared by the edit property and its drag value.
    private const string PointHeightName = "height";

    public override IEnumerable<EditProperty> GetEditProperties()
    {
        yield return new NumberEditProperty(PointHeightName, "Height scale",
                () => ClampHeightScale(HeightScale),
                v => HeightScale = ClampHeightScale(v), MinHeightScale, MaxHeightScale)
            { LabelKey = "DrawSidebar_HeightScale" };
        yield return new ColorEditProperty("bottom", "Bottom color",
                () => BottomColor, v => BottomColor = v)
            { LabelKey = "DrawSidebar_BottomColor" };
        yield return new ColorEditProperty("top", "Top color",
                () => TopColor, v => TopColor = v)
            { LabelKey = "DrawSidebar_TopColor" };
        yield return new ActionEditProperty("swap", "⇄ Swap colors", () =>
        {
            var bottom = TopColor;
            var top = BottomColor;
            BottomColor = bottom;
            TopColor = top;
        }) { AffectedKeys = new[] { "bottom", "top" },
             LabelKey = "DrawSidebar_SwapColors" };
        yield return new EnumEditProperty("fill", "Texture", () => Fill.Key,
                key => { if (key != Fill.Key) Fill = AreaFillCatalog.Create(key); },
                AreaFillCatalog.Keys, true, true)
            { LabelKey = "DrawSidebar_Texture", KeysAcrossKinds = AreaFillCatalog.KeysAcrossKinds };
        foreach (var p in _fill.GetEditProperties("fill", "Texture"))
            yield return p;
        yield return ChromaProperty();
    }

    private static string PointHeightKey(int point) =>
        "height:" + point.ToString(CultureInfo.InvariantCulture);

    // The animatable values are POSITIONAL (one per node, by GetEdgePoints index): besides the
    // height scale, each point whose entry exists in the list gets its own index-keyed value.
    public override IEnumerable<DragValue> DragValues()
    {
        yield return new DragValue(PointHeightName,
            () => Once.Drawing.Timeline.PropertyValue.Of(ClampHeightScale(HeightScale)),
            value => HeightScale = ClampHeightScale(value.Float));

        var heights = _pointHeights;
        for (var i = 0; i < heights.Count; i++)
        {
            // Only explicit entries get their own animated value; zero entries follow the fallback
            // height.
            if (heights[i] <= 0)
                continue;
            var point = i;
            yield return new DragValue(PointHeightKey(i),
                () => Once.Drawing.Timeline.PropertyValue.Of(
                    point < _pointHeights.Count ? _pointHeights[point] : 0f),
                value => SetPointHeight(point, value.Float));
        }
    }

    // Preview: a single wall face in the effect's fill and colours.
    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        var w = size.Width;
        var h = size.Height;
        using var path = new SKPath();
        path.MoveTo(w * 0.1f, h * 0.85f);
        path.LineTo(w * 0.9f, h * 0.7f);
        path.LineTo(w * 0.9f, h * MinHeightScale);
        path.LineTo(w * 0.1f, h * 0.45f);
        path.Close();
        _fill.Draw(canvas, path, _bottomColor.WithAlpha(220), _topColor.WithAlpha(220), 1f, 0f);
    }

    // Same keyed resolution DrawCore uses, so the fill read elsewhere is the one that was drawn.
    public IAreaFill FillAt(RenderContext ctx, DrawingSymbol owner) =>
        ResolveFill(ctx, owner, owner.EffectIndexOf(this));

    private IAreaFill ResolveFill(RenderContext ctx, DrawingSymbol owner, int fxIndex)
    {
        var fill = _fill;
        // With no timeline or no place in the owner's effect list there is nothing keyed to
        // resolve, so the stored fill is used.
        if (fxIndex < 0 || owner.Timeline is null)
            return fill;
        var prefix = $"fx:{fxIndex}:fill";
        var key = ResolveText(ctx, owner, fxIndex, "fill", fill.Key);
        var kind = key == fill.Key ? fill : AreaFillCatalog.Create(key);
        // Without keyed component properties the resolved kind is returned directly; otherwise a
        // fresh instance takes the overlaid values so the stored fill is left untouched.
        if (!owner.HasKeyedComponentProps(prefix))
            return kind;
        var clone = AreaFillCatalog.Create(kind.Key);
        owner.OverlayComponentProps(kind.GetEditProperties(prefix, "Texture"),
            clone.GetEditProperties(prefix, "Texture"), ctx, prefix,
            AreaFillCatalog.KeysAcrossKinds);
        return clone;
    }

    /// <summary>
    /// The drawn wall faces: canvas quads (ground A→B, top TopA→TopB) in draw order, and the
    /// edge index each came from.
    /// </summary>
    public (IReadOnlyList<Quad> Quads, IReadOnlyList<int> Edges) BuildQuads(RenderContext ctx, DrawingSymbol owner)
    {
        // Effect-local geometry: each shape receives its OWN animated values, never the owner's.
        var (quads, edges, _, _, _, _) = BuildGeometry(ctx, owner, owner.EffectIndexOf(this));
        return (quads, edges);
    }

    private (Quad[] Quads, int[] Edges, SKPoint[] Points, float[] HeightsPx, float[] Refs,
        float HeightScale) BuildGeometry(RenderContext ctx, DrawingSymbol owner, int fxIndex)
    {
        var empty = (Array.Empty<Quad>(), Array.Empty<int>(), Array.Empty<SKPoint>(),
            Array.Empty<float>(), Array.Empty<float>(), _heightScale);
        if (owner is not IEdgePointIterator iterator)
            return empty;
        var points = iterator.GetEdgePoints(ctx);
        var pointCount = points.Count;
        var edgeCount = DistanceEffect.EdgeCount(pointCount, iterator.EdgesClosed);
        if (edgeCount == 0)
            return empty;

        var heights = _pointHeights;
        // Unset points fall back to their node's own extent, or the default height.
        var anyUnset = false;
        // Stops at the first unset point; the tracked targets are fetched only when some fallback
        // needs them.
        for (var i = 0; i < pointCount && !anyUnset; i++)
            anyUnset = i >= heights.Count || heights[i] <= 0;
        var targets = anyUnset ? TargetsPerPoint(owner, pointCount) : null;
        var heightScale = ctx.CanvasSize.Height;
        var scale = ClampHeightScale(ResolveFloat(ctx, owner, fxIndex, PointHeightName, _heightScale));
        var refs = new float[pointCount];
        var heightsPx = new float[pointCount];
        var abs = new SKPoint[pointCount];
        for (var i = 0; i < pointCount; i++)
        {
            var entry = i < heights.Count ? heights[i] : 0f;
            // A point's height is a standalone animated level, not a multiple of the effect
            // height. Its own stopwatch binding (`fx:<n>:height:<i>`) replaces the stored
            // reference before the component height multiplies it.
            if (entry > 0 && fxIndex >= 0 && owner.Timeline is not null)
                entry = Math.Clamp(ResolveFloat(ctx, owner, fxIndex,
                    PointHeightKey(i), entry), MinPointHeight, MaxPointHeight);
            if (entry <= 0)
                entry = targets is not null && i < targets.Count && targets[i].Region is { } region
                    ? region.Height
                    : DefaultPointHeight;
            refs[i] = entry;
            // Pixel height is reference × scale × canvas height, so a reference of 0.12 at scale 1
            // on a 1080-pixel canvas rises about 130 pixels.
            heightsPx[i] = entry * scale * heightScale;
            abs[i] = ctx.ToAbsolute(points[i]);
        }

        var unsorted = new Quad[edgeCount];
        var edges = new int[edgeCount];
        for (var edge = 0; edge < edgeCount; edge++)
        {
            // The quad for edge i joins point i to point i+1; on a closed outline the last edge
            // wraps to point 0, and on an open one the edge count stops before the wrap.
            var next = (edge + 1) % pointCount;
            var a = abs[edge];
            var b = abs[next];
            unsorted[edge] = new Quad(a, b, new SKPoint(b.X, b.Y - heightsPx[next]),
                new SKPoint(a.X, a.Y - heightsPx[edge]), Math.Max(a.Y, b.Y));
            edges[edge] = edge;
        }

        // Draw order is a depth sort, not edge order: whichever edge reaches lowest on screen
        // is nearest the viewer and must draw last.
        Array.Sort(edges, (left, right) => unsorted[left].Depth.CompareTo(unsorted[right].Depth));
        var quads = new Quad[edgeCount];
        for (var i = 0; i < edgeCount; i++)
            quads[i] = unsorted[edges[i]];
        return (quads, edges, abs, heightsPx, refs, scale);
    }

    protected override void DrawCore(RenderContext ctx, DrawingSymbol owner)
    {
        var fxIndex = owner.EffectIndexOf(this);
        var (quads, edges, points, heightsPx, refs, listScale) = BuildGeometry(ctx, owner, fxIndex);
        if (quads.Length == 0)
        {
            // Nothing to draw, so nothing for hit testing/gizmos to serve either.
            _drawn = null;
            return;
        }
        var fillColor = ResolveColor(ctx, owner, fxIndex, "bottom", _bottomColor);
        var topColor = ResolveColor(ctx, owner, fxIndex, "top", _topColor);
        var wallColor = ThreeD.WallShade(fillColor);
        var fill = ResolveFill(ctx, owner, fxIndex);

        // Drawn in canvas pixels.
        var wallScale = CanvasScale(ctx);
        var saved = BeginScreenSpace(ctx);
        try
        {
            using var outline = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, wallScale),
                Color = wallColor,
            };
            using var path = new SKPath();
            foreach (var quad in quads)
            {
                path.Rewind();
                path.MoveTo(quad.A);
                path.LineTo(quad.B);
                path.LineTo(quad.TopB);
                path.LineTo(quad.TopA);
                path.Close();
                // The texture runs along the wall's own ground edge, not in screen space.
                var pattern = float.Atan2(quad.B.Y - quad.A.Y, quad.B.X - quad.A.X) * 180f / MathF.PI;
                fill.Draw(ctx.Canvas, path, fillColor,
                    topColor, wallScale, pattern);
                // Same colour as the wall's own side faces, so the outline reads as a
                // single object instead of stripes.
                ctx.Canvas.DrawPath(path, outline);
            }
        }
        finally
        {
            ctx.Canvas.RestoreToCount(saved);
        }

        // Published only after a full draw, and as a single reference, so hit testing and handles
        // always read one consistent snapshot.
        _drawn = new DrawnWalls(quads, edges, points, heightsPx, refs, listScale,
            ctx.CanvasSize, owner.GetRenderDisplacement(ctx));
    }

    public override int HitTest(DrawingSymbol owner, SKPoint relativePoint)
    {
        var drawn = _drawn;
        if (drawn is null)
            return -1;
        var absolute = new SKPoint(relativePoint.X * drawn.Canvas.Width,
                                   relativePoint.Y * drawn.Canvas.Height);
        // The TOP edges win over the faces, nearest quad first.
        var tolerance = Math.Max(6f, drawn.Canvas.Height * 0.012f);
        // Quads are in depth order, so walking backwards tests the nearest wall first.
        for (var i = drawn.Quads.Length - 1; i >= 0; i--)
        {
            if (DistanceToSegment(absolute, drawn.Quads[i].TopA, drawn.Quads[i].TopB) <= tolerance)
                return drawn.Edges[i];
        }
        // Then the faces, offset past every line part, nearest first — a nearer face
        // overlaps a farther one.
        var facesAt = 2 * drawn.Edges.Length + drawn.Points.Length;
        for (var i = drawn.Quads.Length - 1; i >= 0; i--)
        {
            if (InsideQuad(absolute, drawn.Quads[i]))
                return facesAt + drawn.Edges[i];
        }
        return -1;
    }

    public override IEnumerable<EditHandle> GetHandles(DrawingSymbol owner)
    {
        var drawn = _drawn;
        if (drawn is null)
            yield break;
        // The handles change the wall heights only; the owner's line geometry never changes.
        var pointCount = drawn.Points.Length;
        // Hidden edge-midpoint handles set BOTH end nodes' heights together, each relative
        // to its own size.
        for (var edge = 0; edge < drawn.Edges.Length; edge++)
        {
            if (EdgeHandle(drawn, pointCount, edge, hidden: true) is { } side)
                yield return side;
        }
        for (var index = 0; index < pointCount; index++)
        {
            var pointIndex = index;
            var ground = drawn.Points[index];
            // Handle positions go from canvas pixels back to owner-relative units by dividing by
            // canvas size and removing the render displacement.
            var groundYRel = ground.Y / drawn.Canvas.Height - drawn.Displacement.Y;
            // A floor of 0.0001 keeps the ratio in the drag below from dividing by zero on a flat
            // wall.
            var riseRel = Math.Max(0.0001f, drawn.HeightsPx[index] / drawn.Canvas.Height);
            var handleAt = new SKPoint(ground.X / drawn.Canvas.Width - drawn.Displacement.X,
                                       groundYRel - riseRel);
            // Captured at the grab, so a drag never re-reads the drawn geometry.
            var grabScale = drawn.HeightScale;
            var grabRef = drawn.Refs[index];
            var height = new EditHandle(HandleKind.Resize, handleAt,
                dragged =>
                {
                    // Scale by the ratio of the dragged height to the height at the grab.
                    var factor = Math.Max(MinPointHeight, (groundYRel - dragged.Y) / riseRel);
                    if (EditGestures.SymmetricResize)
                        HeightScale = ClampHeightScale(grabScale * factor);
                    else
                        SetPointHeight(pointIndex, grabRef * factor);
                }, "top" + index);
            yield return height;
        }

        // Advanced gizmos only: the visible edge-midpoint handles.
        if (!EditGestures.AdvancedGizmos)
            yield break;
        for (var edge = 0; edge < drawn.Edges.Length; edge++)
        {
            if (EdgeHandle(drawn, pointCount, edge, hidden: false) is { } face)
                yield return face;
        }
    }

    /// <summary>
    /// The gizmo on one drawn edge's top midpoint — both endpoint heights scale by the same
    /// factor, so the side rises or falls with its shape instead of tilting it.
    /// <paramref name="hidden"/> selects the hidden "edge" key over the visible "mid" key.
    /// </summary>
    private EditHandle EdgeHandle(DrawnWalls drawn, int pointCount, int edge, bool hidden)
    {
        // Edges are stored in depth order, so the quad for an edge is looked up by value.
        var quadsIdx = Array.IndexOf(drawn.Edges, edge);
        if (quadsIdx < 0)
            return null;
        var quad = drawn.Quads[quadsIdx];
        var y = (quad.TopA.Y + quad.TopB.Y) / 2f / drawn.Canvas.Height - drawn.Displacement.Y;
        var groundMidYRel = (quad.A.Y + quad.B.Y) / 2f / drawn.Canvas.Height - drawn.Displacement.Y;
        var handleAt = new SKPoint((quad.TopA.X + quad.TopB.X) / 2f / drawn.Canvas.Width - drawn.Displacement.X, y);
        var startIndex = edge;
        var endIndex = (edge + 1) % pointCount;
        var grabScale = drawn.HeightScale;
        var startRef = drawn.Refs[startIndex];
        var endRef = drawn.Refs[endIndex];
        var rise = Math.Max(0.0001f, groundMidYRel - y);
        return new EditHandle(HandleKind.Resize, handleAt,
            dragged =>
            {
                // Scale by the ratio of the dragged side height to the height at the grab.
                var factor = Math.Max(MinPointHeight, (groundMidYRel - dragged.Y) / rise);
                if (EditGestures.SymmetricResize)
                    HeightScale = ClampHeightScale(grabScale * factor);
                else
                    SetPointHeights((startIndex, startRef * factor), (endIndex, endRef * factor));
            }, (hidden ? "edge" : "mid") + edge, hidden);
    }

    private sealed record DrawnWalls(
        Quad[] Quads, int[] Edges, SKPoint[] Points, float[] HeightsPx, float[] Refs,
        float HeightScale,
        SKSize Canvas, SKPoint Displacement);

    // ----- hit testing -----

    public readonly record struct Quad(SKPoint A, SKPoint B, SKPoint TopB, SKPoint TopA, float Depth);

    private static bool InsideQuad(SKPoint point, Quad quad)
    {
        var d1 = Cross(quad.A, quad.B, point);
        var d2 = Cross(quad.B, quad.TopB, point);
        var d3 = Cross(quad.TopB, quad.TopA, point);
        var d4 = Cross(quad.TopA, quad.A, point);
        var hasNegative = d1 < 0 || d2 < 0 || d3 < 0 || d4 < 0;
        var hasPositive = d1 > 0 || d2 > 0 || d3 > 0 || d4 > 0;
        // Inside when all four cross products share a sign or are zero; this holds for either
        // winding of the quad, and a point on an edge counts as inside.
        return !(hasNegative && hasPositive);
    }

    private static float Cross(SKPoint a, SKPoint b, SKPoint p) =>
        (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);

    private static float DistanceToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var lenSq = dx * dx + dy * dy;
        // A near-zero-length segment is treated as its start point, avoiding a division by zero.
        var t = lenSq <= 1e-6f ? 0f : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lenSq, 0f, 1f);
        var px = a.X + dx * t - p.X;
        var py = a.Y + dy * t - p.Y;
        return MathF.Sqrt(px * px + py * py);
    }
}
