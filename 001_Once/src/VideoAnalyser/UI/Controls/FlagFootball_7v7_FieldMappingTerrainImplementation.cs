/*
 * Sets a fixed small-sided flag-football layout at 7 preview pixels per meter and draws its
 * interior markings on top of what the base DrawTerrain has already drawn. Four unnumbered
 * full-height lines are drawn, each 4.572 m from a reference: inside each end-zone line, and on
 * either side of the field centre, where the centre pair and the halfway line form a double line.
 * The marking method starts at the snap index DrawTerrain hands it (8) and adds 12 points, so the
 * field ends with 20 snap points.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_7v7_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        /// <summary>
        /// Overrides the base scale of 5, so a field 64.008 m wide is drawn 448.056 px wide.
        /// </summary>
        public override float MetersToPreviewPixels => 7;
        public override double FieldMinWidth => 63;

        public override double FieldMaxWidth => 65;

        public override double FieldDefaultWidth => 64.008;

        public override double FieldMinHeight => 26;

        public override double FieldMaxHeight => 28;

        public override double FieldDefaultHeight => 27.432;

        /// <summary>
        /// Both end zones use this depth; at 7 px/m each is 64.008 px deep.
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
            // field center line
            var fieldWidthCenter = fieldWidth / 2;
            var fieldHeightCenter = fieldHeight / 2;
            // 4.572 m is 32.004 px at 7 px/m; with width 64.008 m (448.056 px, centre 224.028) the
            // centre pair sits at 192.024 and 256.032 px.
            var DistanceBetweenDoubleLine = 4.572f * m2pix;
            // 10.9728 m past each end-zone line; it positions only two mid-height snap points, and
            // nothing is drawn there.
            var DistanceBetweenDoubleLineOuter = 10.9728f * m2pix;
            // number -1 and hashMarkOffset -1 mean no label and no hash ticks, so each of these
            // four calls adds exactly 2 snap points.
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
            // These two points have no drawn mark; with a 64.008 px end zone the first is at
            // 64.008 + 76.8096 = 140.8176 px.
            SnapPoints[snapPointsIndex++] = new(endZone + DistanceBetweenDoubleLineOuter, fieldHeightCenter);
            SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone - DistanceBetweenDoubleLineOuter, fieldHeightCenter);

            // mid field line
            DrawLine(
                canvas,
                (offsetx + fieldWidthCenter, offsety + 0),
                (offsetx + fieldWidthCenter, offsety + fieldHeight),
                3);
            // The halfway line above is drawn at width 3, half the width of the marking lines; its
            // two ends become snap points.
            SnapPoints[snapPointsIndex++] = new(fieldWidthCenter, 0);
            SnapPoints[snapPointsIndex++] = new(fieldWidthCenter, fieldHeight);
            // 8 from DrawTerrain plus 8 line ends, 2 mid-height points and 2 halfway ends gives
            // 20.
            return snapPointsIndex;
        }
    }
}
