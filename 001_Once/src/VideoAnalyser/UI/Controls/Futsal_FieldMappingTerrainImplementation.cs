/*
 * Defines a futsal court for the field-mapping preview: size limits in meters, a 2.5 m margin and
 * a scale of 11.5 pixels per meter. DrawTerrain converts the court to pixels, fills a dark
 * background when no point-mapping function is given, and draws the boundary, halfway line, goals
 * behind each goal line, the centre circle and the two penalty areas made of quarter arcs joined
 * by a straight line. It then writes 23 court-relative snap points to the inherited SnapPoints and
 * passes that count with the pixel margin to DrawSnapPoints. No snap point names are defined here,
 * so naming comes from the base implementation.
 */
using SkiaSharp;
using System;
using System.Numerics;

namespace Once.VideoAnalyser.UI.Controls
{
    public class Futsal_FieldMappingTerrainImplementation : FieldMappingTerrainImplementation
    {
        /// <summary>
        /// Width is the goal-to-goal length along x, and height is the goal-line length along y,
        /// both in meters.
        /// </summary>
        public override double FieldMinWidth => 25;

        public override double FieldMaxWidth => 42;

        public override double FieldDefaultWidth => 40;

        public override double FieldMinHeight => 16;

        public override double FieldMaxHeight => 25;

        public override double FieldDefaultHeight => 20;

        public override bool IsFieldSizeDynamic => true;
        /// <summary>
        /// The margin is in meters and is scaled with the court. A 2.5 m margin is wider than the 2
        /// m goal depth, so the goals drawn outside the goal lines stay inside the filled area.
        /// </summary>
        public override double Offset => 2.5;

        /// <summary>
        /// The default 40 × 20 m court becomes 460 × 230 px, plus 28.75 px of margin on each side.
        /// </summary>
        public override float MetersToPreviewPixels => 11.5f;

        /// <summary>
        /// Coordinates passed to the Draw helpers include the pixel margin, while the stored snap
        /// points are relative to the court's far-left corner.
        /// </summary>
        public override void DrawTerrain(SKCanvas canvas, float width, float height, Func<(float x, float y), (float x, float y)> ptMapInput = null)
        {
            var whollyOffset = (float)Offset;
            var offX = (float)whollyOffset;
            var offY = (float)whollyOffset;

            //scale MetersToPreviewPixels width and height
            var whollyScale = MetersToPreviewPixels;

            // The mapping function is set on the inherited ptMap before any drawing, and a null
            // value selects the background fill.
            ptMap = ptMapInput;

            //no picture background, draw default field coloration
            if (ptMap == null)
            {
                // The margin is still in meters here. At default size the fill spans (40 + 5)·11.5
                // = 517.5 by (20 + 5)·11.5 = 287.5 px.
                using (var paint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = SKColor.Parse("#333334"),
                    StrokeWidth = 1,
                    IsAntialias = true,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round
                })
                    canvas.DrawRect(0, 0, (width + 2 * offX) * whollyScale, (height + 2 * offY) * whollyScale, paint);
            }

            //paint with limter lines
            using (var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColors.White,
                StrokeWidth = 0.75f * MetersToPreviewPixelsUIScale,
                IsAntialias = true
            })
            {
                // From this point the margin is in pixels: 2.5 · 11.5 = 28.75.
                offX *= whollyScale;
                offY *= whollyScale;

                // 1. Calculate total pixel dimensions
                var w = width * whollyScale;
                // For 40 × 20 m this gives w = 460 and h = 230.
                var h = height * whollyScale;

                var midX = w / 2f;
                // The centre is at (230, 115) for the default court.
                var midY = h / 2f;

                // Standard Futsal Measurements in Pixels
                var scaledGoalWidth = 3.16f * whollyScale;
                // Despite its name, this 2 m value is used as the depth of each goal rectangle
                // drawn outside the goal line.
                var scaledPenaltyCircleRadius = 2 * whollyScale;
                float scaledPenaltyAreaDepth = 6.00f * whollyScale;
                var whollyRadius = 0.2f * whollyScale;
                // distBetweenMarks places points 10 m from each goal line, and penaltyMarkDist
                // offsets two extra points 5 m to either side of the long axis.
                float distBetweenMarks = 10.0f * whollyScale;
                float penaltyMarkDist = 5 * whollyScale;
                // This 3 m value is the centre-circle radius, 34.5 px at the default scale.
                float scaledPenaltyMarkRadius = 3 * whollyScale;

                var list = new System.Collections.Generic.List<SKPoint>();

                // 3. Draw Field Dividing Lines
                // Outer Boundary
                DrawRect(canvas, offX, offY, w, h, 3);

                // Center Line
                DrawLine(canvas, (offX + midX, offY + 0), (offX + midX, offY + h), 3);

                // Goal (left)
                DrawRect(canvas, offX - scaledPenaltyCircleRadius, offY + midY - scaledGoalWidth / 2, scaledPenaltyCircleRadius, scaledGoalWidth, 3);
                // Goal (right)
                DrawRect(canvas, offX + w, offY + midY - scaledGoalWidth / 2, scaledPenaltyCircleRadius, scaledGoalWidth, 3);

                // 5. Draw Center Circle and Spots
                // Center Circle
                var centerCirclePath = new SKPath();
                // The circle is centred on the court centre, and the same 3 m radius is used for
                // the four centre-circle snap points.
                centerCirclePath.AddCircle(offX + midX, offY + midY, scaledPenaltyMarkRadius, SKPathDirection.Clockwise);
                DrawCurve(canvas, centerCirclePath, 30);

                // Center Spot
                centerCirclePath = new SKPath();
                centerCirclePath.AddCircle(offX + midX, offY + midY, whollyRadius, SKPathDirection.Clockwise);
                DrawCurve(canvas, centerCirclePath, 8);

                //Left penalty area
                var leftUpperPenaltyRect = new SKRect(offX - scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                // Each square has a half-size of 6 m and is centred on a goal post, so the arc
                // inside it is a 6 m quarter circle around that post. At default size the upper
                // post lies at y = 115 − 18.17 ≈ 96.8 px.
                var leftLowerPenaltyRect = new SKRect(offX - scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                var leftPenalityCircle = new SKPath();
                leftPenalityCircle.AddArc(leftUpperPenaltyRect, 0, -90);
                DrawCurve(canvas, leftPenalityCircle, 20);
                leftPenalityCircle = new SKPath();
                // Sweeping +90° from 0° draws the matching quarter from the front of the lower
                // post down to the goal line.
                leftPenalityCircle.AddArc(leftLowerPenaltyRect, 0, 90);
                DrawCurve(canvas, leftPenalityCircle, 20);
                // This straight segment at 6 m joins the two arcs across the goal width, closing
                // the penalty area.
                DrawLine(canvas, (offX + scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2), (offX + scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2), 3);

                //Right penalty area
                var rightUpperPenaltyRect = new SKRect(offX + w - scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + w + scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                var rightLowerPenaltyRect = new SKRect(offX + w - scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + w + scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                var rightPenalityCircle = new SKPath();
                // On the right, starting at 180° faces midfield. Sweeping +90° moves toward the
                // top, the mirror of the left upper arc.
                rightPenalityCircle.AddArc(rightUpperPenaltyRect, 180, 90);
                DrawCurve(canvas, rightPenalityCircle, 20);
                rightPenalityCircle = new SKPath();
                // Sweeping −90° from 180° ends at the bottom, which closes the right lower
                // quarter.
                rightPenalityCircle.AddArc(rightLowerPenaltyRect, 180, -90);
                DrawCurve(canvas, rightPenalityCircle, 20);
                // This is the right-hand straight segment, at w − 6 m.
                DrawLine(canvas, (offX + w - scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2), (offX + w - scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2), 3);

                // 4. Snap Points (Relative Coordinates 0,0 to w,h)
                // Corners
                var snaIx = 0;
                // The points are relative to the court, with (0,0) at the far-left corner and no
                // margin added.
                SnapPoints[snaIx++] = ((0, 0));
                SnapPoints[snaIx++] = ((w, 0));
                SnapPoints[snaIx++] = ((0, h));
                SnapPoints[snaIx++] = ((w, h));

                foreach (var item in list)
                    SnapPoints[snaIx++] = (item.X, item.Y);

                // The centre spot comes first, followed by the top, left, bottom and right points
                // of the 3 m centre circle.
                SnapPoints[snaIx++] = ((midX, midY));
                SnapPoints[snaIx++] = (midX, midY - scaledPenaltyMarkRadius);
                SnapPoints[snaIx++] = (midX - scaledPenaltyMarkRadius, midY);
                SnapPoints[snaIx++] = (midX, midY + scaledPenaltyMarkRadius);
                SnapPoints[snaIx++] = (midX + scaledPenaltyMarkRadius, midY);

                // These are the four goal posts: 1.58 m either side of midY on each goal line.
                SnapPoints[snaIx++] = (0, midY - scaledGoalWidth / 2);
                SnapPoints[snaIx++] = (0, midY + scaledGoalWidth / 2);
                SnapPoints[snaIx++] = (w, midY - scaledGoalWidth / 2);
                SnapPoints[snaIx++] = (w, midY + scaledGoalWidth / 2);

                // This is where the left penalty area's straight edge crosses the long axis, 6 m
                // out.
                SnapPoints[snaIx++] = (scaledPenaltyAreaDepth, midY);

                // These three points lie 10 m from the left goal line: one on the long axis and
                // two 5 m above and below it.
                SnapPoints[snaIx++] = (distBetweenMarks, midY);
                SnapPoints[snaIx++] = (distBetweenMarks, midY - penaltyMarkDist);
                SnapPoints[snaIx++] = (distBetweenMarks, midY + penaltyMarkDist);

                // These mirror the penalty-area and 10 m points for the right half, measured back
                // from w.
                SnapPoints[snaIx++] = (w - scaledPenaltyAreaDepth, midY);

                SnapPoints[snaIx++] = (w - distBetweenMarks, midY);
                SnapPoints[snaIx++] = (w - distBetweenMarks, midY - penaltyMarkDist);
                SnapPoints[snaIx++] = (w - distBetweenMarks, midY + penaltyMarkDist);

                // The halfway line meets the touchlines at these two points. snaIx ends at 23.
                SnapPoints[snaIx++] = (midX, 0);
                SnapPoints[snaIx++] = (midX, h);

                // snaIx is the number of points written, so only those entries are passed on with
                // the pixel margin.
                DrawSnapPoints(canvas, snaIx, offX, offY);
            }
        }
    }
}
