using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>
/// Applies terrain-state relative data through the active field mapping, and premaps new screen
/// gestures back into terrain-state space.
/// <para>
/// <see cref="MapPoint"/> converts terrain points to the current screen;
/// <see cref="PremapPoint"/> converts a newly drawn screen point to terrain coordinates before it is
/// stored, so the field can later reproject it to the then-current view.
/// </para>
/// </summary>
public static class TerrainMapping
{
    /// <summary>
    /// Transforms a single absolute screen point from terrain state into the current view, in place.
    /// Returns true if it now points to a valid pixel.
    /// </summary>
    public static bool MapPoint(RenderContext ctx, IFieldProjection map, ref SKPoint absPoint)
    {
        var extents = map.GetTerrainExtents();
        var (eW, eH, _, _) = extents;
        // Without positive terrain extents there is no scale to convert with, so the point is
        // reported unusable and left unchanged.
        if (eW <= 0 || eH <= 0) return false;

        var w = ctx.CanvasSize.Width;
        var h = ctx.CanvasSize.Height;

        // Screen pixels are scaled into terrain units by extent over canvas size; the projection
        // takes terrain points and returns relative screen points.
        var terrainPoint = new SKPoint((absPoint.X / w) * (float)eW, (absPoint.Y / h) * (float)eH);
        if (!map.TerrainToScreen(terrainPoint, ctx.VideoTime, out var r))
        {
            return false;
        }

        // The projection returns relative coordinates, so they are scaled back to pixels here.
        absPoint = new SKPoint(r.X * w, r.Y * h);
        return true;
    }

    /// <summary>
    /// Converts a newly drawn absolute <b>screen</b> point back into terrain-state space so it can be
    /// stored unchanged later and then projected through the then-current camera view.
    /// </summary>
    public static SKPoint PremapPoint(RenderContext ctx, IFieldProjection map, SKPoint absPoint)
    {
        // The field map's screen space is the relative coordinate space.
        if (map.ScreenToTerrain(ctx.ToRelative(absPoint), ctx.VideoTime, out var r))
        {
            var extents = map.GetTerrainExtents();
            var (eW, eH, _, _) = extents;
            // Invalid extents fall through and the screen point is returned unchanged, so a stroke
            // is stored rather than dropped.
            if (eW > 0 && eH > 0)
            {
                // The reverse of MapPoint's scaling: terrain units become canvas-sized units so
                // the point is stored in the same space as terrain-state data.
                return new SKPoint((float)(r.X / eW) * ctx.CanvasSize.Width, (float)(r.Y / eH) * ctx.CanvasSize.Height);
            }
        }
        return absPoint;
    }

    /// <summary>
    /// Re-samples and maps a complex curve (such as a design stroke) through the field mapping,
    /// ensuring the curved path bends consistently with the field.
    /// </summary>
    public static SKPath MapCurve(RenderContext ctx, IFieldProjection map, SKPath path, int resolution)
    {
        var extents = map.GetTerrainExtents();
        var (eW, eH, _, _) = extents;
        // The source path is returned as is, not a new path, so callers must not dispose the
        // result unless it differs from the input.
        if (eW <= 0 || eH <= 0) return path;

        var w = ctx.CanvasSize.Width;
        var h = ctx.CanvasSize.Height;

        using var measure = new SKPathMeasure(path, false, 1f);
        var newPath = new SKPath();

        do
        {
            // The step is per contour, so every contour gets resolution + 1 samples whatever its
            // length; resolution must be positive.
            var step = measure.Length / resolution;
            // Despite its name, this flag is true once the current run has a starting point, and
            // false when the next mapped sample must start a new run with MoveTo.
            var isFirst = false;

            for (var i = 0; i <= resolution; i++)
            {
                var pt = measure.GetPosition(step * i);

                var terrainPt = new SKPoint((pt.X / w) * (float)eW, (pt.Y / h) * (float)eH);

                if (!map.TerrainToScreen(terrainPt, ctx.VideoTime, out var r))
                {
                    // An unmappable sample breaks the contour.
                    isFirst = false;
                    continue;
                }

                var screenPt = new SKPoint(r.X * w, r.Y * h);
                if (!isFirst)
                {
                    newPath.MoveTo(screenPt);
                    isFirst = true;
                }
                else
                {
                    newPath.LineTo(screenPt);
                }
            }

            // A contour is closed only if some sample mapped; if samples dropped out, the close
            // joins the last run back to its start.
            if (measure.IsClosed && isFirst)
            {
                newPath.Close();
            }
        } while (measure.NextContour());

        return newPath;
    }
}
