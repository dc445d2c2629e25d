/*
 * Defines a handball court for the field-mapping preview: 40 × 20 m by default, a fixed-size flag,
 * and a scale of 11.5 pixels per meter. DrawTerrain converts the court to pixels, fills a dark
 * background when no point-mapping function is given, and draws the boundary, halfway line, goals
 * outside each goal line, the short 4 m and 7 m marks, and the 6 m and 9 m lines built from arcs
 * around the goal posts. The 9 m arcs are cut short so that on the default court they end on the
 * touchlines. It then writes 24 court-relative snap points and hands that count, with the pixel
 * margin, to DrawSnapPoints.
 */
using SkiaSharp;
using System;
using System.Numerics;

namespace Once.VideoAnalyser.UI.Controls
{
    class Handball_FieldMappingTerrainImplementation : FieldMappingTerrainImplementation
    {
        /// <summary>
        /// Only ±1 m around the default is allowed in each direction. Width runs goal to goal along
        /// x, and height runs along the goal lines.
        /// </summary>
        public override double FieldMinWidth => 39;

        public override double FieldMaxWidth => 41;

        public override double FieldDefaultWidth => 40;

        public override double FieldMinHeight => 19;

        public override double FieldMaxHeight => 21;

        public override double FieldDefaultHeight => 20;

        /// <summary>
        /// Unlike the football and futsal terrains, this one reports a fixed field size.
        /// </summary>
        public override bool IsFieldSizeDynamic => false;

        /// <summary>
        /// The default court becomes 460 × 230 px at this scale.
        /// </summary>
        public override float MetersToPreviewPixels => 11.5f;

        /// <summary>
        /// Drawn coordinates include the pixel margin, while snap points are stored relative to the
        /// far-left corner of the court.
        /// </summary>
        public override void DrawTerrain(SKCanvas canvas, float width, float height, Func<(float x, float y), (float x, float y)> ptMapInput = null)
        {
            var offX = (float)Offset;
            var offY = (float)Offset;

            //scale MetersToPreviewPixels width and height
            var whollyScale = MetersToPreviewPixels;

            // The mapping function is stored on the inherited ptMap before drawing, and a null
            // value selects the background fill.
            ptMap = ptMapInput;

            //no picture background, draw default field coloration
            if (ptMap == null)
            {
                // The fill covers the court plus the Offset margin on both sides. offX/offY are
                // still in meters at this point.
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
                // The margin is converted to pixels here, after the background fill has used it in
                // meters.
                offX *= whollyScale;
                offY *= whollyScale;

                // 1. Calculate total pixel dimensions
                var w = width * whollyScale;
                // For 40 × 20 m this gives w = 460 and h = 230.
                var h = height * whollyScale;

                // 2. Define Center Coordinates (Relative to bounds)
                float midX = w / 2;
                // The centre is at (230, 115) for the default court, and the goal posts lie 1.5 m
                // either side of midY.
                float midY = h / 2;

                // --- Handball Measurements converted to Pixels ---
                float scaledGoalWidth = 3f * whollyScale;             // 3 m wide

                // This 2 m value is used as the depth of each goal rectangle behind the goal line.
                var scaledPenaltyCircleRadius = 2 * whollyScale;
                float scaledPenaltyAreaDepth = 6f * whollyScale;
                // These are the radii and distances of the 9 m, 4 m and 7 m markings. Each is
                // measured from the goal line (x = 0 or x = w).
                float scaledPenaltyAreaDepth9 = 9f * whollyScale;
                float scaledPenaltyAreaDepth4 = 4f * whollyScale;
                float scaledMark4Length = 0.5f * whollyScale;
                float scaledPenaltyAreaDepth7 = 7f * whollyScale;
                // The 7 m mark is drawn 1.5 m long and the 4 m mark 0.5 m, each centred on midY.
                float scaledMark7Length = 1.5f * whollyScale;
                // wDistance is an angle in degrees, and is not scaled. It shortens each 9 m arc
                // from 90° to 70.81° of sweep.
                float wDistance = 19.19f;

                // 3. Draw Field Dividing Lines
                // Outer Boundary
                DrawRect(canvas, offX, offY, w, h, 3);

                // Center Line
                DrawLine(canvas, (offX + midX, offY + 0), (offX + midX, offY + h), 3);

                // Goal (left)
                DrawRect(canvas, offX - scaledPenaltyCircleRadius, offY + midY - scaledGoalWidth / 2, scaledPenaltyCircleRadius, scaledGoalWidth, 3);
                // Goal (right)
                DrawRect(canvas, offX + w, offY + midY - scaledGoalWidth / 2, scaledPenaltyCircleRadius, scaledGoalWidth, 3);
                // 4m and 7m marks (left)
                DrawLine(canvas, (offX + scaledPenaltyAreaDepth4, offY + midY + scaledMark4Length / 2), (offX + scaledPenaltyAreaDepth4, offY + midY - scaledMark4Length / 2), 3);
                // Each mark is a short vertical segment centred on the long axis.
                DrawLine(canvas, (offX + scaledPenaltyAreaDepth7, offY + midY + scaledMark7Length / 2), (offX + scaledPenaltyAreaDepth7, offY + midY - scaledMark7Length / 2), 3);
                // 4m and 7m marks (right)
                DrawLine(canvas, (offX + w - scaledPenaltyAreaDepth4, offY + midY + scaledMark4Length / 2), (offX + w - scaledPenaltyAreaDepth4, offY + midY - scaledMark4Length / 2), 3);
                // The right marks mirror the left ones, measured back from w.
                DrawLine(canvas, (offX + w - scaledPenaltyAreaDepth7, offY + midY + scaledMark7Length / 2), (offX + w - scaledPenaltyAreaDepth7, offY + midY - scaledMark7Length / 2), 3);

                // 5. Draw Goal Area Lines
                // Left 6M Line - Left goal
                var leftUpperRect = new SKRect(offX - scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                // Each square is centred on a goal post with a half-size of 6 m, so its arc is a 6
                // m quarter circle around that post.
                var leftLowerRect = new SKRect(offX - scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                var arcPath = new SKPath();
                arcPath.AddArc(leftUpperRect, 0, -90);
                DrawCurve(canvas, arcPath, 20);
                arcPath = new SKPath();
                // Sweeping +90° from 0° runs from 6 m in front of the lower post down to the goal
                // line.
                arcPath.AddArc(leftLowerRect, 0, 90);
                DrawCurve(canvas, arcPath, 20);
                // This straight segment at 6 m joins the two quarter arcs across the 3 m goal
                // width.
                DrawLine(canvas, (offX + scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2), (offX + scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2), 3);

                // Right 6M Line - Right goal
                var rightUpperRect = new SKRect(offX + w - scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + w + scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                var rightLowerRect = new SKRect(offX + w - scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 - scaledPenaltyAreaDepth, offX + w + scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2 + scaledPenaltyAreaDepth);
                arcPath = new SKPath();
                // Starting at 180° faces midfield. Sweeping +90° runs upward and −90° runs
                // downward, mirroring the left side.
                arcPath.AddArc(rightUpperRect, 180, 90);
                DrawCurve(canvas, arcPath, 20);
                arcPath = new SKPath();
                // This is the lower quarter of the right 6 m line, ending on the right goal line.
                arcPath.AddArc(rightLowerRect, 180, -90);
                DrawCurve(canvas, arcPath, 20);
                DrawLine(canvas, (offX + w - scaledPenaltyAreaDepth, offY + midY - scaledGoalWidth / 2), (offX + w - scaledPenaltyAreaDepth, offY + midY + scaledGoalWidth / 2), 3);

                // Left 9M Line
                leftUpperRect = new SKRect(offX - scaledPenaltyAreaDepth9, offY + midY - scaledGoalWidth / 2 - scaledPenaltyAreaDepth9, offX + scaledPenaltyAreaDepth9, offY + midY - scaledGoalWidth / 2 + scaledPenaltyAreaDepth9);
                leftLowerRect = new SKRect(offX - scaledPenaltyAreaDepth9, offY + midY + scaledGoalWidth / 2 - scaledPenaltyAreaDepth9, offX + scaledPenaltyAreaDepth9, offY + midY + scaledGoalWidth / 2 + scaledPenaltyAreaDepth9);
                arcPath = new SKPath();
                // The sweep is −70.81°. On the default 20 m court the end point is 9·cos 70.81° ≈
                // 2.958 m from the goal line and 9·sin 70.81° ≈ 8.5 m above the upper post. That
                // post is at 8.5 m, so the arc stops exactly on the far touchline.
                arcPath.AddArc(leftUpperRect, 0, -90 + wDistance);
                DrawCurve(canvas, arcPath, 20);
                arcPath = new SKPath();
                // This lower arc mirrors the upper one and reaches the closer touchline at x ≈
                // 2.958 m on the default court.
                arcPath.AddArc(leftLowerRect, 0, 90 - wDistance);
                DrawCurve(canvas, arcPath, 20);
                // This straight segment at 9 m joins the two 9 m arcs between the post heights.
                DrawLine(canvas, (offX + scaledPenaltyAreaDepth9, offY + midY - scaledGoalWidth / 2), (offX + scaledPenaltyAreaDepth9, offY + midY + scaledGoalWidth / 2), 3);

                // Right 9M Line
                rightUpperRect = new SKRect(offX + w - scaledPenaltyAreaDepth9, offY + midY - scaledGoalWidth / 2 - scaledPenaltyAreaDepth9, offX + w + scaledPenaltyAreaDepth9, offY + midY - scaledGoalWidth / 2 + scaledPenaltyAreaDepth9);
                rightLowerRect = new SKRect(offX + w - scaledPenaltyAreaDepth9, offY + midY + scaledGoalWidth / 2 - scaledPenaltyAreaDepth9, offX + w + scaledPenaltyAreaDepth9, offY + midY + scaledGoalWidth / 2 + scaledPenaltyAreaDepth9);
                arcPath = new SKPath();
                // On the right, 180° + 70.81° ends at 250.81°, which is w − 2.958 m on the far
                // touchline for the default court.
                arcPath.AddArc(rightUpperRect, 180, 90 - wDistance);
                DrawCurve(canvas, arcPath, 20);
                arcPath = new SKPath();
                // This is the lower right 9 m arc, ending at w − 2.958 m on the closer touchline.
                arcPath.AddArc(rightLowerRect, 180, -90 + wDistance);
                DrawCurve(canvas, arcPath, 20);
                DrawLine(canvas, (offX + w - scaledPenaltyAreaDepth9, offY + midY - scaledGoalWidth / 2), (offX + w - scaledPenaltyAreaDepth9, offY + midY + scaledGoalWidth / 2), 3);

                // 4. Snap Points (Relative Coordinates 0,0 to w,h)
                // Corners
                var snaIx = 0;
                // The points are relative to the court, with (0,0) at the far-left corner, and are
                // shifted by the margin only in DrawSnapPoints.
                SnapPoints[snaIx++] = ((0, 0));
                SnapPoints[snaIx++] = ((w, 0));
                SnapPoints[snaIx++] = ((0, h));
                SnapPoints[snaIx++] = ((w, h));

                // These are the two ends of the halfway line on the touchlines.
                SnapPoints[snaIx++] = ((midX, 0));
                SnapPoints[snaIx++] = ((midX, h));

                // These are the four goal posts, 1.5 m either side of midY.
                SnapPoints[snaIx++] = ((0, midY - scaledGoalWidth / 2));
                SnapPoints[snaIx++] = ((0, midY + scaledGoalWidth / 2));
                SnapPoints[snaIx++] = ((w, midY - scaledGoalWidth / 2));
                SnapPoints[snaIx++] = ((w, midY + scaledGoalWidth / 2));

                // These points are where the 4 m mark, the 6 m line and the 9 m line cross the
                // long axis in the left half.
                SnapPoints[snaIx++] = (scaledPenaltyAreaDepth4, midY);
                SnapPoints[snaIx++] = (scaledPenaltyAreaDepth, midY);
                SnapPoints[snaIx++] = (scaledPenaltyAreaDepth9, midY);

                // These are the same three crossings for the right half, measured back from w.
                SnapPoints[snaIx++] = (w - scaledPenaltyAreaDepth4, midY);
                SnapPoints[snaIx++] = (w - scaledPenaltyAreaDepth, midY);
                SnapPoints[snaIx++] = (w - scaledPenaltyAreaDepth9, midY);

                // These are the points where the 6 m arcs meet the goal lines, 1.5 + 6 = 7.5 m
                // from midY. On a 20 m court that is y = 2.5 m and 17.5 m.
                SnapPoints[snaIx++] = (0, midY - (scaledGoalWidth / 2 + scaledPenaltyAreaDepth));
                SnapPoints[snaIx++] = (0, midY + (scaledGoalWidth / 2 + scaledPenaltyAreaDepth));
                SnapPoints[snaIx++] = (w, midY - (scaledGoalWidth / 2 + scaledPenaltyAreaDepth));
                SnapPoints[snaIx++] = (w, midY + (scaledGoalWidth / 2 + scaledPenaltyAreaDepth));

                // 2.958 m is where the 9 m arcs end on the touchlines for the default court size.
                // At other heights the arcs and these points no longer coincide.
                var touchlineMarkX = 2.958f * whollyScale;
                SnapPoints[snaIx++] = (touchlineMarkX, 0);
                SnapPoints[snaIx++] = (touchlineMarkX, h);
                SnapPoints[snaIx++] = (w - touchlineMarkX, 0);
                SnapPoints[snaIx++] = (w - touchlineMarkX, h);

                // snaIx is 24 here, the number of points written, and is passed with the pixel
                // margin so only those points are drawn.
                DrawSnapPoints(canvas, snaIx, offX, offY);
            }
        }
    }
}
