/*
 * Draws the NFHS court markings onto a SkiaSharp canvas over the same base basketball terrain
 * class, which provides DrawLine, DrawCurve, MetersToPreviewPixels and SnapPoints. Compared with
 * the NCAA variant it allows a wider width range, uses one radius for the three-point arc and
 * draws four lane markers per key edge. AddKeyLines and Add3PointLine each draw in preview pixels
 * shifted by offsetx and offsety. Each then writes four field-relative snap points from
 * startPtIndex and returns 4, so the caller can advance its index by the returned count.
 */
using SkiaSharp;
using Avalonia;
using Once.CoachBoard;


namespace Once.VideoAnalyser.UI.Controls
{
    public class NFHS_Basketball_FieldMappingTerrainImplementation : Basketball_FieldMappingTerrainImplementation
    {
        /// <summary>
        /// Width may range from 22 to 29 with a default of 25.6; height may range from 14 to 16
        /// with a default of 15.24.
        /// </summary>
        public override double FieldMinWidth { get => 22.0; }
        public override double FieldMaxWidth { get => 29.0; }
        public override double FieldDefaultWidth { get => 25.6; }
        public override double FieldMinHeight { get => 14.0; }
        public override double FieldMaxHeight { get => 16.0; }
        public override double FieldDefaultHeight { get => 15.24; }
        
        internal override float CenterCircleRadius { get => 1.8288f; }//6 ft

        internal override float RestrictedAreaWidth { get => 5.8f; } //19 ft
        internal override float RestrictedAreaHeight { get => 3.6576f; }//12 ft
        /// <summary>
        /// The horizontal and vertical radii are equal, so the semicircle drawn in Add3PointLine
        /// ends exactly on the corner lines with no trimming.
        /// </summary>
        internal override float LargeRadiusH { get => 6.0198f;  }
        internal override float LargeRadiusV { get => 6.0198f;} 
        internal override float SmallRadius { get => 1.2192f; } // 4 ft 

        /// <summary>
        /// Distance from the baseline to the arc's center; Add3PointLine also uses 1.6 m as the
        /// corner-line length, so the two meet.
        /// </summary>
        internal override float HoopCircleOffset { get => 1.6f; } 
        internal override float HoopCircleAddedLine { get => 0.381f; } 

        /// <summary>
        /// Draws four lane markers on each long edge of both keys, then writes four snap points and
        /// returns 4. The markers sit 0.9144 m apart starting 2.3876 m from the baseline (2.3876,
        /// 3.302, 4.2164, 5.1308 m). Each marker is 0.25 m long and points away from the key. The
        /// centerY, restrictedAreaHeight, fieldWidth and fieldHeight arguments must already be in
        /// preview pixels.
        /// </summary>
        internal override int AddKeyLines(SKCanvas canvas, float offsetx, float offsety, float centerY, float restrictedAreaHeight,
                float fieldWidth, float fieldHeight, int startPtIndex)
        {
            //The distance between consecutive lane markers is 36 inches (0.9144 m)
            float lineDistFromLeftRight = 2.3876f * MetersToPreviewPixels;
            float keyLenBetweenTwo = 0.9144f * MetersToPreviewPixels;
            float keyMarkLength = 0.25f * MetersToPreviewPixels;
            {
                float lineStartY;
                float lineEndY;
                float xPos;
                // Left key, top edge: the markers extend upward, toward smaller y.
                lineStartY = offsety + centerY - restrictedAreaHeight / 2;
                lineEndY = offsety + centerY - restrictedAreaHeight / 2 - keyMarkLength;
                xPos = offsetx + lineDistFromLeftRight;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos += keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos += keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos += keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));

                // Left key, bottom edge: the markers extend downward.
                lineStartY = offsety + centerY + restrictedAreaHeight / 2;
                lineEndY = offsety + centerY + restrictedAreaHeight / 2 + keyMarkLength;
                xPos = offsetx + lineDistFromLeftRight;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos += keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos += keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos += keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));

                lineStartY = offsety + centerY - restrictedAreaHeight / 2;
                lineEndY = offsety + centerY - restrictedAreaHeight / 2 - keyMarkLength;
                // Right key: positions are measured back from the right baseline, so each step
                // subtracts.
                xPos = offsetx + fieldWidth - lineDistFromLeftRight;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos -= keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos -= keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos -= keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));

                lineStartY = offsety + centerY + restrictedAreaHeight / 2;
                lineEndY = offsety + centerY + restrictedAreaHeight / 2 + keyMarkLength;
                xPos = offsetx + fieldWidth - lineDistFromLeftRight;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos -= keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos -= keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
                xPos -= keyLenBetweenTwo;
                DrawLine(canvas, (xPos, lineStartY), (xPos, lineEndY));
            }
            int index = startPtIndex;
            // Snap points sit on the lane edges at the second marker, 2.3876 + 0.9144 = 3.302 m
            // from each baseline, in field-relative pixels without the offsets.
            SnapPoints[index++] = (lineDistFromLeftRight + keyLenBetweenTwo, centerY - restrictedAreaHeight / 2);
            SnapPoints[index++] = (lineDistFromLeftRight + keyLenBetweenTwo, centerY + restrictedAreaHeight / 2);
            SnapPoints[index++] = (fieldWidth - (lineDistFromLeftRight + keyLenBetweenTwo), centerY - restrictedAreaHeight / 2);
            SnapPoints[index++] = (fieldWidth - (lineDistFromLeftRight + keyLenBetweenTwo), centerY + restrictedAreaHeight / 2);
            return index - startPtIndex;
        }

        
        /// <summary>
        /// Draws both arcs and their corner lines, then records four snap points from startPtIndex
        /// and returns 4. width and height are in preview pixels.
        /// </summary>
        internal override int Add3PointLine(SKCanvas canvas, float offsetx, float offsety, float width, float height, int startPtIndex)
        {
            //space between corner line and 3 point distance for NFHS does not have such requirement.
            float radius_h = (float)(LargeRadiusH * MetersToPreviewPixels);
            float radius_v = (float)(LargeRadiusV * MetersToPreviewPixels); ;
            float circleOffsetx = (float)(HoopCircleOffset * MetersToPreviewPixels);
            float fieldMiddleHeight = height / 2;
            // With angleOffset 0 the arc is a full semicircle whose ends lie level with the hoop
            // center, 1.6 m from the baseline. Corner lines of the same 1.6 m length therefore
            // reach exactly to those ends.
            float restrictedWidth = (float)(1.6 * MetersToPreviewPixels);
            float angleOffset = 0;

            SKRect sH = new(-radius_h, -radius_h, radius_h, radius_h); // initial assume near board
            sH.Location = new SKPoint(offsetx + circleOffsetx - radius_h, offsety + fieldMiddleHeight - radius_h);
            SKPath pathH = new SKPath();
            // Starting at -90° and sweeping 180° gives the half facing the court's middle, because
            // Skia measures degrees clockwise from +x with y pointing down. The right arc starts
            // at 90° instead.
            pathH.AddArc(sH, -90 + angleOffset, 180 - angleOffset * 2);
            DrawCurve(canvas, pathH);

            //restricted range for 3 pt far left line 叉线,
            DrawLine(canvas, (offsetx, offsety + fieldMiddleHeight - radius_v), (offsetx + restrictedWidth, offsety + fieldMiddleHeight - radius_v));
            DrawLine(canvas, (offsetx, offsety + fieldMiddleHeight + radius_v), (offsetx + restrictedWidth, offsety + fieldMiddleHeight + radius_v));

            //far right
            sH.Location = new SKPoint(offsetx + width - circleOffsetx - radius_h, offsety + fieldMiddleHeight - radius_h);
            pathH = new SKPath();
            pathH.AddArc(sH, 90 + angleOffset, 180 - angleOffset * 2);
            DrawCurve(canvas, pathH);

            //restricted range for 3 pt far right line
            DrawLine(canvas, (offsetx + width, offsety + fieldMiddleHeight - radius_v), (offsetx + width - restrictedWidth, offsety + fieldMiddleHeight - radius_v));
            DrawLine(canvas, (offsetx + width, offsety + fieldMiddleHeight + radius_v), (offsetx + width - restrictedWidth, offsety + fieldMiddleHeight + radius_v));

            int index = startPtIndex;
            // These are points on the top and bottom sidelines at the arc's farthest reach,
            // circleOffsetx + radius_h. For example, 1.6 + 6.0198 = 7.6198 m from each baseline.
            SnapPoints[index++] = (circleOffsetx + radius_h, 0);
            SnapPoints[index++] = (circleOffsetx + radius_h, height);
            SnapPoints[index++] = (width - (circleOffsetx + radius_h), 0);
            SnapPoints[index++] = (width - (circleOffsetx + radius_h), height);

            return index - startPtIndex;
        }
    }
}
