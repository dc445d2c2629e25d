/*
 * Lays out a narrow 5v5 flag-football field at 7 preview pixels per meter and draws its interior
 * on top of the shared border and end-zone lines. One unnumbered full-height line is drawn 4.572 m
 * inside each end-zone line, the halfway line is drawn, and two undrawn mid-height points are
 * recorded. Unlike the four-line layouts there is no double line around the centre. Starting at
 * index 8, the marking method adds 8 snap points, for 16 in total.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_IFAF5v5Standard_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        public override float MetersToPreviewPixels => 7;
        public override double FieldMinWidth => 63;

        public override double FieldMaxWidth => 65;

        public override double FieldDefaultWidth => 64.008;

        /// <summary>
        /// Height range 21–23 m; at 7 px/m a field 22.86 m tall is 160.02 px.
        /// </summary>
        public override double FieldMinHeight => 21;

        public override double FieldMaxHeight => 23;

        public override double FieldDefaultHeight => 22.86;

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
            // field center line
            var fieldWidthCenter = fieldWidth / 2;
            var fieldHeightCenter = fieldHeight / 2;
            // 32.004 px at 7 px/m; here it places only the two lines next to the end zones.
            var DistanceBetweenDoubleLine = 4.572f * m2pix;
            // Positions two mid-height snap points 76.8096 px past each end-zone line; no mark is
            // drawn there.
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
            // Mirrors the first line from the right edge, so both sit the same distance inside
            // their end zones.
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
            // Halfway line ends, after the 4 line ends and 2 mid-height points.
            SnapPoints[snapPointsIndex++] = new(fieldWidthCenter, 0);
            SnapPoints[snapPointsIndex++] = new(fieldWidthCenter, fieldHeight);
            // 8 + 4 + 2 + 2 = 16 snap points in total.
            return snapPointsIndex;
        }
    }
}
