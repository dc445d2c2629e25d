/*
 * Draws a larger numbered flag-football field at 6 preview pixels per meter. Three labelled
 * full-height lines with hash ticks read 20, 40, 20 from left to right, the middle one on the
 * field centre. Along the horizontal centre, two ticks and an X are placed just past each end-zone
 * line, and four hash-height points are recorded on the end-zone lines. Starting at index 8, the
 * method adds 12 + 10 + 4 = 26 snap points, for 34. Every offset is a meter constant scaled by
 * m2pix, so moving a marking means changing its meter value.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_NAIA_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        /// <summary>
        /// 6 px/m: a width of 91.44 m becomes 548.64 px.
        /// </summary>
        public override float MetersToPreviewPixels => 6;
        public override double FieldMinWidth => 90;
        public override double FieldMaxWidth => 92;
        public override double FieldDefaultWidth => 91.44;
        public override double FieldMinHeight => 35;
        public override double FieldMaxHeight => 37;
        public override double FieldDefaultHeight => 36.576;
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
            // 18.288 m from each end-zone line; with width 91.44 m and 9.144 m end zones the three
            // lines sit at 27.432, 45.72 (centre) and 64.008 m.
            var yardLineOffset = 18.288f * m2pix;
            // Distances past each end-zone line: 2.7432 and 9.144 m get ticks, 12.8016 m gets an
            // X.
            var smallMarking = 2.7432f * m2pix;
            var medMarking = 9.144f * m2pix;
            var larMarking = 12.8016f * m2pix;
            // Hash ticks sit 13.716 m in from top and bottom; with height 36.576 m that is 13.716
            // and 22.86 m, 9.144 m apart.
            var hashMarkOffset = 13.716f * m2pix;

            // midfield
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                endZone + yardLineOffset,
                20,
                fieldHeight,
                hashMarkOffset,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // The centre line carries the 40 label and hash ticks; no separate halfway line is
            // drawn in this layout.
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                fieldWidthCenter,
                40,
                fieldHeight,
                hashMarkOffset,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // Mirror of the first 20 line, measured back from the right edge.
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                fieldWidth - endZone - yardLineOffset,
                20,
                fieldHeight,
                hashMarkOffset,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // endzone sideline
            snapPointsIndex = DrawYardLine(
                canvas,
                endZone + smallMarking,
                fieldHeightCenter,
                false,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            snapPointsIndex = DrawYardLine(
                canvas,
                endZone + medMarking,
                fieldHeightCenter,
                false,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            // isX true draws an X, which adds one snap point instead of two.
            snapPointsIndex = DrawYardLine(
                canvas,
                endZone + larMarking,
                fieldHeightCenter,
                true,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // The right side repeats the same three markings, measured back from the right
            // end-zone line.
            snapPointsIndex = DrawYardLine(
                canvas,
                fieldWidth - endZone - smallMarking,
                fieldHeightCenter,
                false,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            snapPointsIndex = DrawYardLine(
                canvas,
                fieldWidth - endZone - medMarking,
                fieldHeightCenter,
                false,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            snapPointsIndex = DrawYardLine(
                canvas,
                fieldWidth - endZone - larMarking,
                fieldHeightCenter,
                true,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // Points on the end-zone lines at hash height; no ticks are drawn there.
            SnapPoints[snapPointsIndex++] = new(endZone, hashMarkOffset);
            SnapPoints[snapPointsIndex++] = new(endZone, fieldHeight - hashMarkOffset);
            SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone, hashMarkOffset);
            SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone, fieldHeight - hashMarkOffset);

            // 34 snap points for the whole field.
            return snapPointsIndex;
        }
    }
}
