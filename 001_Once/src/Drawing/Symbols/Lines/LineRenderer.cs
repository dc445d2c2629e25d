/*
 * Builds fillable outline paths for line symbols from a centerline, then paints them flat, as a
 * raised 3D shape or with a radial shine. BuildOutline measures the centerline once and may swap
 * in a dashed path or a wave path from BuildWavePath. It strokes that path into a filled shape
 * with square caps. For open lines it also shortens the stroke by each cap's inset and appends cap
 * geometry at both ends. The Draw methods take that outline unchanged, and the caller owns the
 * returned path.
 */
using System;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines
{
    public static class LineRenderer
    {
        public static SKPath BuildOutline(SKPath centerline, float thicknessPx, ILineFill fill,
            ILineCap startCap, ILineCap endCap, SKStrokeJoin join = SKStrokeJoin.Miter,
            bool closed = false, float patternScale = 1f)
        {
            var outline = new SKPath();
            // Zero or negative thickness gives an empty path, and every Draw method returns early
            // on empty outlines.
            if (thicknessPx <= 0f) return outline;

            using var measure = new SKPathMeasure(centerline, false, 1f);
            float total = measure.Length;
            // A near-zero centerline, such as a single point, gives an empty outline.
            if (total < 0.001f) return outline;

            bool isDashed = fill is DashedFill;

            if (closed)
            {
                SKPath source = centerline;
                // Only the dashed or wave replacement is disposed after stroking, never the
                // caller's centerline.
                SKPath? ownedSource = null;
                if (isDashed)
                {
                    ownedSource = LineMath.DashPath(centerline, thicknessPx, thicknessPx * 2, 0f);
                    source = ownedSource;
                }
                else if (fill is WavyFill)
                {
                    ownedSource = BuildWavePath(measure, 0f, total, patternScale);
                    // Closing the wave makes the stroke join its last arc back to the start rather
                    // than leaving square ends.
                    ownedSource.Close();
                    source = ownedSource;
                }
                using var fp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                    StrokeWidth = thicknessPx, StrokeMiter = 5f, StrokeJoin = join, StrokeCap = SKStrokeCap.Square };
                using SKPath filled = fp.GetFillPath(source)!;
                // Closed lines get no caps, so the stroked shape is the whole outline.
                if (filled is not null) outline.AddPath(filled);
                ownedSource?.Dispose();
                return outline;
            }

            // Insets shorten the stroked body so the caps supply its ends. With total 100 and
            // insets 5 and 5, the body runs 5..95. If the insets meet or cross on a short line,
            // only the caps are drawn.
            float leftInset = startCap.Inset(thicknessPx);
            float rightInset = endCap.Inset(thicknessPx);
            float innerStart = leftInset, innerEnd = total - rightInset;

            if (innerEnd > innerStart)
            {
                using SKPath inner = measure.GetSegment(innerStart, innerEnd, true)!;
                if (inner is not null)
                {
                    SKPath working = inner;
                    SKPath? owned = null;
                    if (isDashed)
                    {
                        owned = LineMath.DashPath(inner, thicknessPx, thicknessPx * 2, 0f);
                        working = owned;
                    }
                    else if (fill is WavyFill)
                    {
                        // The wave is sampled from the full measure between the insets, so it
                        // follows the original centerline coordinates.
                        owned = BuildWavePath(measure, innerStart, innerEnd, patternScale);
                        working = owned;
                    }

                    using var fp = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                        StrokeWidth = thicknessPx, StrokeMiter = 5f, StrokeJoin = join, StrokeCap = SKStrokeCap.Square };
                    using var filled = fp.GetFillPath(working);
                    if (filled is not null) outline.AddPath(filled!);
                    owned?.Dispose();
                }
            }

            // The direction sample is a quarter of the thickness, limited by the length. Thickness
            // 8 and total 100 give 2px; total 1 gives 0.25.
            float capLen = Math.Min(thicknessPx, total) * 0.25f;
            SKPoint endTip  = measure.GetPosition(total);
            SKPoint endPrev = measure.GetPosition(Math.Max(0f, total - capLen));
            // The direction runs from just before the end toward the tip, pointing outward.
            CapGeometry.Append(outline, endCap, endTip, LineMath.UnitDirection(endPrev, endTip), thicknessPx);

            SKPoint startTip  = measure.GetPosition(0f);
            SKPoint startNext = measure.GetPosition(Math.Min(total, capLen));
            // This direction also points outward, from just after the start back toward the start
            // tip.
            CapGeometry.Append(outline, startCap, startTip, LineMath.UnitDirection(startNext, startTip), thicknessPx);

            return outline;
        }

        public static SKPath BuildWavePath(SKPathMeasure measure, float from, float to, float patternScale = 1f)
        {
            var path = new SKPath();
            float length = to - from;
            if (length <= 0f) return path;

            // There is one arc per 32*scale px, with at least one. Length 100 at scale 1 gives 3
            // arcs of about 33.3px each.
            int steps = Math.Max(1, (int)(length / (32f * patternScale)));
            path.MoveTo(measure.GetPosition(from));
            float amp = 5f * patternScale;
            for (int i = 1; i <= steps; i++)
            {
                // Math.Min keeps float rounding from stepping past `to`.
                SKPoint target = measure.GetPosition(Math.Min(to, from + length * i / steps));
                // Alternating the sweep direction bends consecutive arcs to opposite sides, which
                // forms the wave.
                path.ArcTo(amp, amp + 2 * patternScale, 0f, SKPathArcSize.Small,
                           (i % 2 == 1) ? SKPathDirection.CounterClockwise : SKPathDirection.Clockwise,
                           target.X, target.Y);
            }
            return path;
        }

        public static void DrawFlat(SKCanvas canvas, SKPath outline, SKColor color,
                                    SKColor shadowColor, float outlinePx)
        {
            // An alpha of 0 or 1 counts as invisible.
            if (color.Alpha <= 1 || outline.IsEmpty) return;

            // The shadow is the outline shifted down-right by outlinePx and painted first, so the
            // fill covers most of it.
            if (shadowColor.Alpha > 1)
            {
                using var shadow = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = shadowColor };
                int save = canvas.Save();
                canvas.Translate(outlinePx, outlinePx);
                canvas.DrawPath(outline, shadow);
                canvas.RestoreToCount(save);
            }

            using (var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.StrokeAndFill, Color = color })
                canvas.DrawPath(outline, fill);

            if (outlinePx <= 0f) return;

            // The border is the fill at half brightness with the same alpha, so (200,100,50)
            // becomes (100,50,25).
            var border = new SKColor((byte)(color.Red * 0.5f), (byte)(color.Green * 0.5f),
                                      (byte)(color.Blue * 0.5f), color.Alpha);
            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                                             StrokeWidth = outlinePx, Color = border };
            canvas.DrawPath(outline, paint);
        }

        public static void DrawFlat(SKCanvas canvas, SKPath outline, SKColor color)
        {
            DrawFlat(canvas, outline, color, SKColors.Transparent, 0f);
        }

        public static void Draw3D(SKCanvas canvas, SKPath outline, SKColor color, SKColor shadowColor, float canvasScale)
        {
            Draw3D(canvas, outline, color, shadowColor, canvasScale, false);
        }

        public static void Draw3D(SKCanvas canvas, SKPath outline, SKColor color, SKColor shadowColor, float canvasScale, bool selfCrossing)
        {
            if (color.Alpha <= 1 || outline.IsEmpty) return;
            // The shadow wall is stamped from (0,15s) to (7.5s,25s) and painted first, so the side
            // wall and face sit on top.
            if (shadowColor.Alpha > 1)
                Wall(canvas, outline, shadowColor, new SKPoint(0f, 15f * canvasScale), new SKPoint(7.5f * canvasScale, 25f * canvasScale), 3f, selfCrossing);
            // The side wall runs from the face position down to 15*scale in a shaded color, and
            // the face is drawn last.
            Wall(canvas, outline, ThreeD.WallShade(color), new SKPoint(0f, 0f), new SKPoint(0f, 15f * canvasScale), 3f, selfCrossing);

            using var face = new SKPaint { IsAntialias = true, Style = SKPaintStyle.StrokeAndFill, Color = color };
            canvas.DrawPath(outline, face);
        }

        private static void Wall(SKCanvas canvas, SKPath outline, SKColor color, SKPoint from, SKPoint to, float advance, bool selfCrossing)
        {
            if (selfCrossing)
                ThreeD.DrawStampedWallSeparately(canvas, outline, color, from, to, advance);
            else
                ThreeD.DrawStampedWall(canvas, outline, color, from, to, advance);
        }

        public static void DrawShine(SKCanvas canvas, SKPath outline, SKPoint center, float radiusPx, SKColor shineColor, float alpha)
        {
            if (shineColor.Alpha <= 1 || alpha <= 0f || outline.IsEmpty) return;

            // Alpha 200 with alpha 0.5 gives 100. The gradient is fully opaque up to 20% of the
            // radius and clear at the radius, and Decal leaves everything beyond transparent.
            // Drawing the outline limits the shine to the shape.
            byte a = (byte)(shineColor.Alpha * Math.Clamp(alpha, 0f, 1f));
            using var shader = SKShader.CreateRadialGradient(
                center, radiusPx,
                new[] { shineColor.WithAlpha(a), shineColor.WithAlpha(0) },
                new[] { 0.2f, 1f },
                SKShaderTileMode.Decal);

            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = shader };
            canvas.DrawPath(outline, paint);
        }
    }
}
