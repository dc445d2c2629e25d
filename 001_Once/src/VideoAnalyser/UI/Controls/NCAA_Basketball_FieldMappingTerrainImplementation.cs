/*
 * Draws the NCAA-specific court markings onto a SkiaSharp canvas and records snap points. It
 * builds on a base basketball terrain class that supplies DrawLine, DrawCurve,
 * MetersToPreviewPixels and the SnapPoints array. The property overrides give the allowed court
 * size and the court geometry, with the geometry in meters. The two drawing overrides scale meters
 * to preview pixels and shift every drawn line by offsetx and offsety. Snap points are stored in
 * field-relative pixels, without those offsets, starting at the index the caller passes. Each
 * method returns how many snap points it wrote, so the caller can advance its index.
 */
using System.Linq;
using SkiaSharp;
using Avalonia;
using Once.CoachBoard;



namespace Once.VideoAnalyser.UI.Controls
{
    public class NCAA_Basketball_FieldMappingTerrainImplementation : Basketball_FieldMappingTerrainImplementation
    {
        /// <summary>
        /// Allowed and default court width and height; each default lies inside its range (28.6512
        /// within 27–29, 15.24 within 14–16).
        /// </summary>
        public override double FieldMinWidth { get => 27.0; }
        public override double FieldMaxWidth { get => 29.0; }
        public override double FieldDefaultWidth { get => 28.6512; }
        public override double FieldMinHeight { get => 14.0; }
        public override double FieldMaxHeight { get => 16.0; }
        public override double FieldDefaultHeight { get => 15.24; }

        internal override float CenterCircleRadius { get => 1.8288f; }//6 ft

        internal override float RestrictedAreaWidth { get => 5.8f; } //19 ft
        internal override float RestrictedAreaHeight { get => 3.6576f; }//12 ft

        /// <summary>
        /// Radius of the three-point arc. LargeRadiusV is the slightly smaller distance of the
        /// straight corner lines from the court's middle, so Add3PointLine trims the arc to end
        /// where those lines do.
        /// </summary>
        internal override float LargeRadiusH { get => 6.75f; }  // 22'1.75"
        internal override float LargeRadiusV { get => 6.6f; }  

        internal override float SmallRadius { get => 1.2192f; }  // 4 ft

        /// <summary>
        /// Distance from the baseline to the arc's center, as Add3PointLine uses it.
        /// </summary>
        internal override float HoopCircleOffset { get => 1.6f; }  //5 ft 3 in
        internal override float HoopCircleAddedLine { get => 0.381f; }

        /// <summary>
        /// Draws the sideline ticks and the lane markers at both ends, then writes eight snap
        /// points from startPtIndex on and returns 8, so SnapPoints needs room for startPtIndex + 8
        /// entries. centerY, restrictedAreaHeight, fieldWidth and fieldHeight must already be in
        /// preview pixels, because they are added directly to pixel offsets.
        /// </summary>
        internal override int AddKeyLines(SKCanvas canvas, float offsetx, float offsety, float centerY, float restrictedAreaHeight,
                float fieldWidth, float fieldHeight, int startPtIndex)
        {
            //the line 28 ft from the baseline
            float lineDistFromLeftRight = 8.5344f * MetersToPreviewPixels;
            // Four ticks, each 1.2 m long, run inward from the top and bottom sidelines at the
            // same distance from the left and right baselines.
            float lineSize = 1.2f * MetersToPreviewPixels;
            DrawLine(canvas, (offsetx + lineDistFromLeftRight, offsety + 0), (offsetx + lineDistFromLeftRight, offsety + lineSize));
            DrawLine(canvas, (offsetx + lineDistFromLeftRight, offsety + fieldHeight), (offsetx + lineDistFromLeftRight, offsety + fieldHeight - lineSize));
            DrawLine(canvas, (offsetx + fieldWidth - lineDistFromLeftRight, offsety + 0), (offsetx + fieldWidth - lineDistFromLeftRight, offsety + lineSize));
            DrawLine(canvas, (offsetx + fieldWidth - lineDistFromLeftRight, offsety + fieldHeight), (offsetx + fieldWidth - lineDistFromLeftRight, offsety + fieldHeight - lineSize));

            //lane markers, the first one 7 ft from the baseline
            float laneStripsFirstOffset = 2.1336f * MetersToPreviewPixels;
            float laneStripsFirstSpace = 0.3048f * MetersToPreviewPixels; //1 ft
            float laneStripsSpace = 0.9144f * MetersToPreviewPixels; //3 ft
            float laneStripsLength = 0.25f * MetersToPreviewPixels;
            // Markers start on the key's top edge and extend 0.25 m outward, which is upward
            // because y grows downward; the lower sets flip the sign.
            float laneStripsStartY = offsety + centerY - restrictedAreaHeight / 2;
            float laneStripsEndY = offsety + centerY - restrictedAreaHeight / 2 - laneStripsLength;
            float xPos;
            // Five markers per edge, traced from the baseline: 2.1336, then 2.4384 (+1 ft), then
            // 3.3528, 4.2672 and 5.1816 m (+3 ft each).
            xPos = offsetx + laneStripsFirstOffset; //the first one
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsFirstSpace; //next one is 1 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsSpace; // rest are 3 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));


            // The same five markers along the bottom edge of the left key, extending downward.
            laneStripsStartY = offsety + centerY + restrictedAreaHeight / 2;
            laneStripsEndY = offsety + centerY + restrictedAreaHeight / 2 + laneStripsLength;
            xPos = offsetx + laneStripsFirstOffset; //the first one
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsFirstSpace; //next one is 1 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsSpace; // rest are 3 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos += laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));


            // For the right key x is measured back from the right baseline, so each step
            // subtracts.
            laneStripsStartY = offsety + centerY - restrictedAreaHeight / 2;
            laneStripsEndY = offsety + centerY - restrictedAreaHeight / 2 - laneStripsLength;
            xPos = offsetx + fieldWidth - laneStripsFirstOffset; //the first one
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsFirstSpace; //next one is 1 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsSpace; // rest are 3 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));


            laneStripsStartY = offsety + centerY + restrictedAreaHeight / 2;
            laneStripsEndY = offsety + centerY + restrictedAreaHeight / 2 + laneStripsLength;
            xPos = offsetx + fieldWidth - laneStripsFirstOffset; //the first one
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsFirstSpace; //next one is 1 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsSpace; // rest are 3 ft apart
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));
            xPos -= laneStripsSpace;
            DrawLine(canvas, (xPos, laneStripsStartY), (xPos, laneStripsEndY));

            // This is the third marker: 2.1336 + 0.3048 + 0.9144 = 3.3528 m from each baseline.
            // The snap points sit on the lane edge there, not on the marker tip.
            float snapDistFromLeftRight = laneStripsFirstOffset + laneStripsFirstSpace + laneStripsSpace;

            int index = startPtIndex;
            // The four sideline-tick points come first, then the four lane points; this order
            // decides which SnapPoints slot holds which spot.
            SnapPoints[index++] = (lineDistFromLeftRight, 0);
            SnapPoints[index++] = (lineDistFromLeftRight, fieldHeight);
            SnapPoints[index++] = (fieldWidth - lineDistFromLeftRight, 0);
            SnapPoints[index++] = (fieldWidth - lineDistFromLeftRight, fieldHeight);
            SnapPoints[index++] = (snapDistFromLeftRight, centerY - restrictedAreaHeight / 2);
            SnapPoints[index++] = (snapDistFromLeftRight, centerY + restrictedAreaHeight / 2);
            SnapPoints[index++] = (fieldWidth - snapDistFromLeftRight, centerY - restrictedAreaHeight / 2);
            SnapPoints[index++] = (fieldWidth - snapDistFromLeftRight, centerY + restrictedAreaHeight / 2);

            return index - startPtIndex;
        }



        /// <summary>
        /// Draws both three-point arcs and their straight corner lines. It records no snap points
        /// and returns 0, so startPtIndex goes unused and the caller's index does not advance.
        /// width and height are in preview pixels.
        /// </summary>
        internal override int Add3PointLine(SKCanvas canvas, float offsetx, float offsety, float width, float height, int startPtIndex)
        {
            //space between corner line and 3 point distance at leasat 3 feet          
            float radius_h = (float)(LargeRadiusH * MetersToPreviewPixels);
            float radius_v = (float)(LargeRadiusV * MetersToPreviewPixels); ;
            float circleOffsetx = (float)(HoopCircleOffset * MetersToPreviewPixels);
            float fieldMiddleHeight = height / 2;
            float restrictedWidth = (float)(3 * MetersToPreviewPixels);
            // Trims 12 degrees from each end of the semicircle so its ends meet the corner lines.
            // At ±78° the arc lies 6.75·sin78° ≈ 6.60 m from the middle, which matches
            // LargeRadiusV. It also lies 1.6 + 6.75·cos78° ≈ 3.00 m from the baseline, which
            // matches restrictedWidth.
            float angleOffset = (float)(12);

            // The rect only fixes the arc's 2r×2r size. Setting Location moves its top-left corner
            // so the circle is centered on the hoop point while the size is kept.
            SKRect sH = new(-radius_h, -radius_h, radius_h, radius_h); // initial assume near board
            sH.Location = new SKPoint(offsetx + circleOffsetx - radius_h, offsety + fieldMiddleHeight - radius_h);
            SKPath pathH = new SKPath();
            // Skia measures angles in degrees clockwise from +x with y pointing down, so starting
            // at -78° and sweeping 156° covers the side that faces the court's middle.
            pathH.AddArc(sH, -90 + angleOffset, 180 - angleOffset * 2);
            DrawCurve(canvas, pathH);

            //restricted range for 3 pt far left line 叉线,
            DrawLine(canvas, (offsetx, offsety + fieldMiddleHeight - radius_v), (offsetx + restrictedWidth, offsety + fieldMiddleHeight - radius_v));
            DrawLine(canvas, (offsetx, offsety + fieldMiddleHeight + radius_v), (offsetx + restrictedWidth, offsety + fieldMiddleHeight + radius_v));

            //far right
            sH.Location = new SKPoint(offsetx + width - circleOffsetx - radius_h, offsety + fieldMiddleHeight - radius_h);
            pathH = new SKPath();
            // Starts at 102° and sweeps 156° to 258°, which mirrors the arc so it opens toward the
            // left.
            pathH.AddArc(sH, 90 + angleOffset, 180 - angleOffset * 2);
            DrawCurve(canvas, pathH);

            //restricted range for 3 pt far right line
            DrawLine(canvas, (offsetx + width, offsety + fieldMiddleHeight - radius_v), (offsetx + width - restrictedWidth, offsety + fieldMiddleHeight - radius_v));
            DrawLine(canvas, (offsetx + width, offsety + fieldMiddleHeight + radius_v), (offsetx + width - restrictedWidth, offsety + fieldMiddleHeight + radius_v));



            return 0;

        }
    }
}
