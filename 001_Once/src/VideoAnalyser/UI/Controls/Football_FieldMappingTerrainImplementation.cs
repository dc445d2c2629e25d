/*
 * Defines a full-size football pitch for the field-mapping preview: size limits in meters, a
 * 4-pixels-per-meter preview scale, names for its snap points, and a drawing routine. DrawTerrain
 * turns meter sizes into pixels, paints a dark background only when no point-mapping function is
 * given, and draws the markings through the inherited DrawLine, DrawRect and DrawCurve helpers,
 * shifting every coordinate by the scaled Offset margin. While drawing it fills the inherited
 * SnapPoints with 43 pitch-relative points, in the same order as SnapPointNames, so
 * GetSnapPointName(i) labels SnapPoints[i]. That count is passed to DrawSnapPoints at the end.
 */
using System;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    class Football_FieldMappingTerrainImplementation : FieldMappingTerrainImplementation
    {
        /// <summary>
        /// Limits are in meters, because DrawTerrain multiplies width and height by
        /// MetersToPreviewPixels. Width runs along the x axis between the two goal lines, and
        /// height runs along the y axis between the touchlines.
        /// </summary>
        public override double FieldMinWidth => 80;
        public override double FieldMaxWidth => 130;
        public override double FieldDefaultWidth => 105;
        public override double FieldMinHeight => 60;
        public override double FieldMaxHeight => 80;
        public override double FieldDefaultHeight => 68;
        public override bool IsFieldSizeDynamic => true;

        /// <summary>
        /// With 4 pixels per meter, the default 105 × 68 m pitch draws as 420 × 272 pixels before
        /// the margin is added.
        /// </summary>
        public override float MetersToPreviewPixels => 4;

        /// <summary>
        /// Entry i names the point that DrawTerrain writes to SnapPoints[i], so the two sequences
        /// must be reordered together. "farther" means the y = 0 touchline side and "closer" means
        /// the y = h side.
        /// </summary>
        static readonly string[] SnapPointNames = new[]
        {
            "farther_left_corner",
            "farther_right_corner",
            "closer_left_corner",
            "closer_right_corner",
            "left_penalty_spot",
            "right_penalty_spot",
            "farther_left_penalty_box_outer_corner",
            "farther_left_penalty_box_inner_corner",
            "closer_left_penalty_box_outer_corner",
            "closer_left_penalty_box_inner_corner",
            "farther_right_penalty_box_inner_corner",
            "farther_right_penalty_box_outer_corner",
            "closer_right_penalty_box_inner_corner",
            "closer_right_penalty_box_outer_corner",
            "center_spot",
            "farther_center_circle",
            "left_center_circle",
            "closer_center_circle",
            "right_center_circle",
            "farther_left_penalty_arc",
            "closer_left_penalty_arc",
            "side_left_penalty_arc",
            "closer_right_penalty_arc",
            "farther_right_penalty_arc",
            "side_right_penalty_arc",
            "farther_left_goal_area_outer_corner",
            "farther_left_goal_area_inner_corner",
            "closer_left_goal_area_outer_corner",
            "closer_left_goal_area_inner_corner",
            "farther_right_goal_area_inner_corner",
            "farther_right_goal_area_outer_corner",
            "closer_right_goal_area_inner_corner",
            "closer_right_goal_area_outer_corner",
            "farther_center",
            "closer_center",
            "left_penalty_area_farther_touchline",
            "left_quarter_farther_touchline",
            "left_penalty_area_closer_touchline",
            "left_quarter_closer_touchline",
            "right_penalty_area_farther_touchline",
            "right_quarter_farther_touchline",
            "right_penalty_area_closer_touchline",
            "right_quarter_closer_touchline",
        };

        /// <summary>
        /// Indexes outside the 43 football names, negative ones included, fall back to the base
        /// naming instead of throwing.
        /// </summary>
        public override string GetSnapPointName(int index)
        {
            if (index < 0 || index >= SnapPointNames.Length)
                return base.GetSnapPointName(index);
            return SnapPointNames[index];
        }

        /// <summary>
        /// Draws the markings, then rebuilds the snap points. Width and height are in meters. Every
        /// drawn coordinate adds the pixel margin offX/offY, while the stored snap points leave it
        /// out and are shifted later by DrawSnapPoints.
        /// </summary>
        public override void DrawTerrain(SKCanvas canvas, float width, float height, Func<(float x, float y), (float x, float y)> ptMapInput = null)
        {
            var offX = (float)Offset;
            var offY = (float)Offset;

            //scale MetersToPreviewPixels width and height
            var whollyScale = MetersToPreviewPixels;

            // The mapping function is stored in the inherited ptMap before any Draw call runs. A
            // null value also selects the plain background fill below.
            ptMap = ptMapInput;

            //no picture background, draw default field coloration
            if (ptMap == null)
            {
                // offX/offY are still in meters here, so (width + 2·Offset)·scale covers the pitch
                // plus one margin on each side. Moving this fill after the scaling below would
                // square the margin.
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

            //actual offset
            offX *= whollyScale;
            // From here on offX/offY are in pixels.
            offY *= whollyScale;

            // 1. Calculate total pixel dimensions
            var w = (float)width * whollyScale;
            // For the default 105 × 68 m pitch, w = 420, h = 272, midX = 210 and midY = 136.
            var h = (float)height * whollyScale;
            var midX = w / 2f;
            var midY = h / 2f;

            // Standard Soccer Measurements in Pixels
            float goalAreaDepth = 5.5f * whollyScale;
            // Each real-world distance in meters is multiplied by the same scale, so the markings
            // keep their proportions at any pitch size. Only their positions relative to w and h
            // move.
            float goalAreaWidth = 18.32f * whollyScale;
            float penaltyAreaDepth = 16.5f * whollyScale;
            float penaltyAreaWidth = 40.3f * whollyScale;
            float penaltyMarkDist = 11.0f * whollyScale;
            float centerCircleRadius = 9.15f * whollyScale;
            // A 0.2 m radius is used for the centre dot and both penalty marks.
            float whollyRadius = 0.2f * whollyScale;

            // 2. Draw Field Dividing Lines
            // Center Line
            DrawLine(canvas, (offX + midX, offY + 0f), (offX + midX, offY + midY), 3);
            DrawLine(canvas, (offX + midX, offY + midY), (offX + midX, offY + h), 3);

            // 3. Draw Penalty Areas and Goal Areas
            // Left Penalty Area
            DrawRect(canvas, offX + 0, offY + midY - penaltyAreaWidth / 2, penaltyAreaDepth, penaltyAreaWidth, 3);
            // Right Penalty Area
            DrawRect(canvas, offX + w - penaltyAreaDepth, offY + midY - penaltyAreaWidth / 2, penaltyAreaDepth, penaltyAreaWidth, 3);

            // Left Goal Area
            DrawRect(canvas, offX + 0, offY + midY - goalAreaWidth / 2, goalAreaDepth, goalAreaWidth, 3);
            // Right Goal Area
            DrawRect(canvas, offX + w - goalAreaDepth, offY + midY - goalAreaWidth / 2, goalAreaDepth, goalAreaWidth, 3);

            //Center circle
            var centerCirclePath = new SKPath();
            // The centre circle has a radius of 9.15 m, which is 36.6 px at the default scale.
            centerCirclePath.AddCircle(offX + midX, offY + midY, centerCircleRadius);
            DrawCurve(canvas, centerCirclePath, 30);

            //Center dot
            centerCirclePath = new SKPath();
            centerCirclePath.AddCircle(offX + midX, offY + midY, whollyRadius);
            DrawCurve(canvas, centerCirclePath, 20);

            //Left penalty mark
            var penaltyCirclePath = new SKPath();
            // The penalty marks sit 11 m in from each goal line on the long axis.
            penaltyCirclePath.AddCircle(offX + penaltyMarkDist, offY + midY, whollyRadius);
            DrawCurve(canvas, penaltyCirclePath, 8);

            //Right penalty mark
            penaltyCirclePath = new SKPath();
            penaltyCirclePath.AddCircle(offX + w - penaltyMarkDist, offY + midY, whollyRadius);
            DrawCurve(canvas, penaltyCirclePath, 8);

            //Left penalty box arc
            var leftPenaltyCirclePath = new SKRect(offX + penaltyMarkDist - centerCircleRadius, offY + midY - centerCircleRadius, offX + penaltyMarkDist + centerCircleRadius, offY + midY + centerCircleRadius);
            penaltyCirclePath = new SKPath();
            // Skia measures arc angles clockwise from the +x axis with y pointing down. Sweeping
            // 104° from 308° ends at 52°, so the arc bulges toward midfield. At 52°, x = 11 +
            // 9.15·cos 52° ≈ 16.63 m, just past the 16.5 m box edge, so the drawn arc starts and
            // ends at about the box line.
            penaltyCirclePath.AddArc(leftPenaltyCirclePath, 308.0f, 104.0f);
            DrawCurve(canvas, penaltyCirclePath, 20);

            //Right penalty box arc
            var rightPenaltyCirclePath = new SKRect(offX + w - penaltyMarkDist - centerCircleRadius, offY + midY - centerCircleRadius, offX + w - penaltyMarkDist + centerCircleRadius, offY + midY + centerCircleRadius);
            penaltyCirclePath = new SKPath();
            // This mirrors the left arc: 128° through 232° covers the side facing midfield from
            // the right mark.
            penaltyCirclePath.AddArc(rightPenaltyCirclePath, 128.0f, 104.0f);
            DrawCurve(canvas, penaltyCirclePath, 20);

            // 4. Snap Points (Relative Coordinates 0,0 to w,h)
            var sx = 0;
            // Snap points are in pitch pixels with (0,0) at the far-left corner and no margin
            // added. The write order below must follow SnapPointNames.
            SnapPoints[sx++] = (0, 0);
            SnapPoints[sx++] = (w, 0);
            SnapPoints[sx++] = (0, h);
            SnapPoints[sx++] = (w, h);
            // These are the penalty marks, entries 4 and 5.
            SnapPoints[sx++] = (penaltyMarkDist, midY);
            SnapPoints[sx++] = (w - penaltyMarkDist, midY);

            // Penalty areas (16.5m deep, 40.3m wide)
            var penaltyFarY = midY - penaltyAreaWidth / 2;
            // At the default size, penaltyFarY = 136 − 80.6 = 55.4 px and penaltyCloserY = 216.6
            // px.
            var penaltyCloserY = midY + penaltyAreaWidth / 2;
            // Left penalty area
            SnapPoints[sx++] = (0f, penaltyFarY);
            // The "inner" corners lie on the box's front edge at 16.5 m, and the "outer" ones lie
            // on the goal line.
            SnapPoints[sx++] = (penaltyAreaDepth, penaltyFarY);
            SnapPoints[sx++] = (0f, penaltyCloserY);
            SnapPoints[sx++] = (penaltyAreaDepth, penaltyCloserY);
            // Right penalty area
            var rightPenaltyAreaX = w - penaltyAreaDepth;
            // On the right side the inner corner is written before the outer one, matching the
            // right-hand order in SnapPointNames.
            SnapPoints[sx++] = (rightPenaltyAreaX, penaltyFarY);
            SnapPoints[sx++] = (w, penaltyFarY);
            SnapPoints[sx++] = (rightPenaltyAreaX, penaltyCloserY);
            SnapPoints[sx++] = (w, penaltyCloserY);

            // Center spot
            SnapPoints[sx++] = (midX, midY);

            // Center circle points
            SnapPoints[sx++] = (midX, midY - centerCircleRadius);       // farther (top)
            SnapPoints[sx++] = (midX - centerCircleRadius, midY);       // left
            SnapPoints[sx++] = (midX, midY + centerCircleRadius);       // closer (bottom)
            SnapPoints[sx++] = (midX + centerCircleRadius, midY);       // right

            // Penalty arcs
            SnapPoints[sx++] = (penaltyMarkDist + centerCircleRadius * (float)Math.Cos(308 * Math.PI / 180), midY + centerCircleRadius * (float)Math.Sin(308 * Math.PI / 180));
            // Arc points reuse the angles of the drawn arc. 308° gives a negative sine, so the
            // earlier point is the farther one, and 52° gives the closer one. Both lie about 16.63
            // m from the left goal line.
            SnapPoints[sx++] = (penaltyMarkDist + centerCircleRadius * (float)Math.Cos(52 * Math.PI / 180), midY + centerCircleRadius * (float)Math.Sin(52 * Math.PI / 180));
            // The side point is where the arc crosses the long axis, at 11 + 9.15 = 20.15 m.
            SnapPoints[sx++] = (penaltyMarkDist + centerCircleRadius, midY);
            // For the right arc, 128° comes first because its sine is positive, which makes it the
            // closer point, followed by the farther one at 232°. This is the order SnapPointNames
            // expects.
            SnapPoints[sx++] = (w - penaltyMarkDist + centerCircleRadius * (float)Math.Cos(128 * Math.PI / 180), midY + centerCircleRadius * (float)Math.Sin(128 * Math.PI / 180));
            SnapPoints[sx++] = (w - penaltyMarkDist + centerCircleRadius * (float)Math.Cos(232 * Math.PI / 180), midY + centerCircleRadius * (float)Math.Sin(232 * Math.PI / 180));
            // The right side point lies at w − 20.15 m, on the midfield side of the right mark.
            SnapPoints[sx++] = (w - penaltyMarkDist - centerCircleRadius, midY);

            // Goal Areas (5.5m deep, 18.32m wide)
            {
                // The goal area is 18.32 m wide and centred on midY. On a 68 m pitch its far edge
                // is at 34 − 9.16 = 24.84 m.
                var farY = midY - goalAreaWidth / 2;
                var closerY = midY + goalAreaWidth / 2;
                // Left goal area
                SnapPoints[sx++] = (0f, farY);
                SnapPoints[sx++] = (goalAreaDepth, farY);
                SnapPoints[sx++] = (0f, closerY);
                SnapPoints[sx++] = (goalAreaDepth, closerY);
                // Right goal area
                SnapPoints[sx++] = (w - goalAreaDepth, farY);
                SnapPoints[sx++] = (w, farY);
                SnapPoints[sx++] = (w - goalAreaDepth, closerY);
                SnapPoints[sx++] = (w, closerY);
            }

            // Midfield points (on dividing line)
            SnapPoints[sx++] = (midX, 0f);
            // These two touchline ends of the halfway line are the points named farther_center and
            // closer_center.
            SnapPoints[sx++] = (midX, h);

            // Touchline points at the penalty area depth and at the quarters
            var quarterX = w / 4f;
            // Touchline points sit at the penalty-box depth and at the quarter lengths; at default
            // size these are 66 px and 105 px from each end. The boundary lines below are split at
            // exactly these x values.
            SnapPoints[sx++] = (penaltyAreaDepth, 0f);
            SnapPoints[sx++] = (quarterX, 0f);
            SnapPoints[sx++] = (penaltyAreaDepth, h);
            SnapPoints[sx++] = (quarterX, h);
            SnapPoints[sx++] = (w - penaltyAreaDepth, 0f);
            SnapPoints[sx++] = (w - quarterX, 0f);
            SnapPoints[sx++] = (w - penaltyAreaDepth, h);
            SnapPoints[sx++] = (w - quarterX, h);

            // --- Draw Boundary Lines ---

            // Far side (x varies 0..w)
            DrawLine(canvas, (offX + 0f, offY + 0), (offX + penaltyAreaDepth, offY + 0), 3);
            // Each touchline is drawn as six segments whose ends match the touchline snap points
            // and the halfway line.
            DrawLine(canvas, (offX + penaltyAreaDepth, offY + 0), (offX + quarterX, offY + 0), 3);
            DrawLine(canvas, (offX + quarterX, offY + 0), (offX + midX, offY + 0), 3);

            DrawLine(canvas, (offX + midX, offY + 0), (offX + w - quarterX, offY + 0), 3);
            DrawLine(canvas, (offX + w - quarterX, offY + 0), (offX + w - penaltyAreaDepth, offY + 0), 3);
            DrawLine(canvas, (offX + w - penaltyAreaDepth, offY + 0), (offX + w, offY + 0), 3);

            // Closer side (x varies 0..w)
            DrawLine(canvas, (offX + 0f, offY + h), (offX + penaltyAreaDepth, offY + h), 3);
            DrawLine(canvas, (offX + penaltyAreaDepth, offY + h), (offX + quarterX, offY + h), 3);
            DrawLine(canvas, (offX + quarterX, offY + h), (offX + midX, offY + h), 3);

            DrawLine(canvas, (offX + midX, offY + h), (offX + w - quarterX, offY + h), 3);
            DrawLine(canvas, (offX + w - quarterX, offY + h), (offX + w - penaltyAreaDepth, offY + h), 3);
            DrawLine(canvas, (offX + w - penaltyAreaDepth, offY + h), (offX + w, offY + h), 3);

            // Left end (constant x=0, y varies 0..h)
            DrawLine(canvas, (offX + 0f, offY + 0f), (offX + 0f, offY + penaltyFarY), 3);
            // The goal line is drawn only outside the penalty box. Between penaltyFarY and
            // penaltyCloserY, the penalty-area rectangle drawn earlier starts at x = 0 and covers
            // that span.
            DrawLine(canvas, (offX + 0f, offY + penaltyCloserY), (offX + 0f, offY + h), 3);

            // Right end (constant x=w, y varies 0..h)
            DrawLine(canvas, (offX + w, offY + 0f), (offX + w, offY + penaltyFarY), 3);
            DrawLine(canvas, (offX + w, offY + penaltyCloserY), (offX + w, offY + h), 3);

            // sx is 43 here, the number of points written, and is passed along with the pixel
            // margin to place the relative points on the canvas.
            DrawSnapPoints(canvas, sx, offX, offY);
        }
    }
}
