/*
 * Sets up a 5v5 flag-football layout at 7 preview pixels per meter with four unnumbered
 * full-height lines, the halfway line and two undrawn mid-height points. The lines sit 4.572 m
 * inside each end-zone line and 4.572 m either side of the centre, giving a double line around the
 * halfway line. It draws the same markings as the 7v7 layout and differs only in its allowed
 * height. Starting at index 8, it adds 12 snap points, for 20.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_USalternativni5v5A_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        /// <summary>
        /// 7 px/m: a width of 64.008 m becomes 448.056 px and a height of 22.86 m becomes 160.02
        /// px.
        /// </summary>
        public override float MetersToPreviewPixels => 7;
        public override double FieldMinWidth => 63;

        public override double FieldMaxWidth => 65;

        public override double FieldDefaultWidth => 64.008;

        public override double FieldMinHeight => 21;

        /// <summary>
        /// Height may range from 21 to 24 m.
        /// </summary>
        public override double FieldMaxHeight => 24;

        public override double FieldDefaultHeight =>22.86;

        /// <summary>
        /// 9.144 m end zones are 64.008 px deep at 7 px/m.
        /// </summary>
        internal override double EndZone => 9.144;

        internal override int DrawAllFieldMarkingsLine(
            SKCanvas canvas,
            float fieldWidth,
            float fieldHeight,
            float endZone,
            float offsetx,
            float offsety,
            float m2pix,
            int snapPointArrayIndex)
        {
            var snapPointsIndex = snapPointArrayIndex;
            var fieldWidthCenter = fieldWidth / 2;
            var fieldHeightCenter = fieldHeight / 2;
            // 32.004 px at 7 px/m; with the centre at 224.028 px the centre pair sits at 192.024
            // and 256.032 px.
            var DistanceBetweenDoubleLine = 4.572f * m2pix;
            // Used only to place the two mid-height snap points; nothing is drawn at that
            // distance.
            var DistanceBetweenDoubleLineOuter = 10.9728f * m2pix;
            // -1 for number and hashMarkOffset: no label and no hash ticks, so each call adds 2
            // snap points.
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                endZone + DistanceBetweenDoubleLine,
                -1,
                fieldHeight,
                -1,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                fieldWidthCenter - DistanceBetweenDoubleLine,
                -1,
                fieldHeight,
                -1,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                fieldWidthCenter + DistanceBetweenDoubleLine,
                -1,
                fieldHeight,
                -1,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                fieldWidth - endZone - DistanceBetweenDoubleLine,
                -1,
                fieldHeight,
                -1,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            // With a 64.008 px end zone these points are at 140.8176 px and width minus 140.8176
            // px.
            SnapPoints[snapPointsIndex++] = new(endZone + DistanceBetweenDoubleLineOuter, fieldHeightCenter);
            SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone - DistanceBetweenDoubleLineOuter, fieldHeightCenter);

            // mid field line
            DrawLine(
                canvas,
                (offsetx + fieldWidthCenter, offsety + 0),
                (offsetx + fieldWidthCenter, offsety + fieldHeight),
                3);
            // Ends of the width-3 halfway line drawn above.
            SnapPoints[snapPointsIndex++] = new(fieldWidthCenter, 0);
            SnapPoints[snapPointsIndex++] = new(fieldWidthCenter, fieldHeight);
            // 8 + 8 + 2 + 2 = 20 snap points.
            return snapPointsIndex;
        }
    }
}
