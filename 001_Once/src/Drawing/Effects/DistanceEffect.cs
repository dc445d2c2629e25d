using Once.Drawing.Capabilities;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols.Lines;
using SkiaSharp;

namespace Once.Drawing.Effects;

/// <summary>
/// Annotates a drawing with the along-ground distance from each edge's start point to its end
/// point.
/// </summary>
[DrawingEffectType("distance", "Distance")]
public sealed class DistanceEffect : MeasureLabelEffectBase
{
    /// <summary>
    /// Terrain lines are excluded from this effect.
    /// </summary>
    public override bool CanAttach(DrawingSymbol owner) => owner is IEdgePointIterator and not TerrainLineSymbol;

    protected override string PreviewSample => "17 m";

    public override IDrawingEffect Clone()
    {
        var copy = new DistanceEffect();
        CopyLabelStateTo(copy);
        return copy;
    }

    /// <summary>
    /// How many edges connect <paramref name="points"/> points: open, a path of points connects
    /// them one to the next; closed, the final point wraps back to the first.
    /// </summary>
    public static int EdgeCount(int points, bool closed) =>
        points >= 2 ? (closed ? points : points - 1) : 0;

    /// <summary>
    /// For an open edge set, a label index at or past the current point count shifts back by one;
    /// any other index stays as it is.
    /// </summary>
    protected override int RemovedLabel(DrawingSymbol owner, int nodeIndex)
    {
        // Closed sets and indices below the point count keep their number; only the trailing label
        // of an open set moves back.
        if (owner is not IEdgePointIterator edges || edges.EdgesClosed || nodeIndex < edges.GetEdgePoints().Count)
        {
            return nodeIndex;
        }

        return nodeIndex - 1;
    }

    protected override IReadOnlyList<(SKPoint, string)> Anchors(
        DrawingSymbol owner, RenderContext ctx)
    {
        if (owner is not IEdgePointIterator edges)
        {
            return Array.Empty<(SKPoint, string)>();
        }

        var points = edges.GetEdgePoints(ctx);
        // Fewer than two points give no edges, so no labels are drawn.
        var edgeCount = EdgeCount(points.Count, edges.EdgesClosed);
        if (edgeCount == 0)
        {
            return Array.Empty<(SKPoint, string)>();
        }

        var result = new (SKPoint, string)[edgeCount];

        var projection = ctx.FieldMapping;
        for (var edge = 0; edge < edgeCount; edge++)
        {
            // The modulo wraps only on the closing edge of a closed set, joining the last point to
            // the first.
            var nextIndex = (edge + 1) % points.Count;
            var from = points[edge];
            var to = points[nextIndex];
            // The label sits at the screen midpoint, which is not the terrain midpoint under
            // perspective.
            var anchor = new SKPoint((from.X + to.X) / 2f, (from.Y + to.Y) / 2f);

            string distance;
            // With no field mapping the distance cannot be measured, so the unit system's
            // placeholder text is shown.
            if (projection == null)
            {
                distance = ctx.Units.NoMapDistance;
            }
            else if (EdgeTerrainPoint(owner, points, edge, ctx, projection, out var terrainFrom)
                && EdgeTerrainPoint(owner, points, nextIndex, ctx, projection, out var terrainTo))
            {
                distance = DistanceOnTerrain(ctx, terrainFrom, terrainTo);
            }
            else
            {
                distance = ctx.Units.UnmappableDistance;
            }

            result[edge] = (anchor, distance);
        }

        return result;
    }

    /// <summary>
    /// The terrain point a drawn point ultimately references: its subject's terrain position when the
    /// owner keeps one subject per point, otherwise the drawn screen point read back through the map.
    /// </summary>
    public static bool EdgeTerrainPoint(
        DrawingSymbol owner, IReadOnlyList<SKPoint> points, int index,
        RenderContext ctx, IFieldProjection map, out SKPoint terrain)
    {
        // Subject positions are used only when there is one subject per drawn point; otherwise the
        // indices would not line up.
        if (owner is IMotionSubjects subjects && subjects.SubjectCount == points.Count)
        {
            return subjects.SubjectTerrainPosition(index, ctx, map, out terrain);
        }

        // Passes the point to the projection in the same form as the drawing gave it, at the
        // current video time.
        return map.ScreenToTerrain(points[index], ctx.VideoTime, out terrain);
    }

    /// <summary>
    /// The straight-line distance between two terrain points, formatted through the context's unit
    /// system.
    /// </summary>
    public static string DistanceOnTerrain(RenderContext ctx, SKPoint terrainFrom, SKPoint terrainTo)
    {
        double dx = terrainFrom.X - terrainTo.X;
        double dy = terrainFrom.Y - terrainTo.Y;
        // Computed in double to keep precision, and given in terrain units for the unit system to
        // format.
        return ctx.Units.FormatDistance(Math.Sqrt(dx * dx + dy * dy));
    }
}
