/*
 * Sets up a 5v5 flag-football layout at 7 preview pixels per meter with shallow 6.4008 m end zones
 * and four unnumbered full-height lines. Two lines sit 4.572 m inside the end-zone lines and two
 * sit 4.572 m either side of the centre, around the halfway line, and two undrawn mid-height
 * points are recorded. Every marking near the ends is measured from the shallower end-zone line,
 * so all of them shift toward the field edges. Starting at index 8, it adds 12 snap points, for
 * 20.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_USalternativni5v5B_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        public override float MetersToPreviewPixels => 7;
        public override double FieldMinWidth => 63;

        public override double FieldMaxWidth => 65;

        public override double FieldDefaultWidth => 64.008;

        public override double FieldMinHeight => 21;

        public override double FieldMaxHeight => 24;

        public override double FieldDefaultHeight => 22.86;

        /// <summary>
        /// At 7 px/m the end zone is 44.8056 px deep, against 64.008 px for the 9.144 m layouts.
        /// </summary>
        internal override double EndZone => 6.4008;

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
            // With this end zone the first line lands at (6.4008 + 4.572) * 7 = 76.8096 px from
            // the left edge.
            var DistanceBetweenDoubleLine = 4.572f * m2pix;
            // Mid-height points land at (6.4008 + 10.9728) * 7 = 121.6152 px from each edge; no
            // mark is drawn there.
            var DistanceBetweenDoubleLineOuter = 10.9728f * m2pix;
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
            // The centre pair does not depend on the end-zone depth, so it matches the deeper
            // layouts.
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
            // Mirror of the first line, measured back from the right edge.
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
