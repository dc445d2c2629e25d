/*
 * Draws a long, wide numbered flag-football field at the base 5 preview pixels per meter. Four
 * labelled full-height lines with hash ticks read 20, 40, 40, 20, at one and two steps of 18.288 m
 * from each end-zone line, leaving the exact centre unmarked. Along the horizontal centre each
 * side gets three ticks and an X past its end-zone line, and both end-zone lines get hash-height
 * points. From index 8 the method adds 16 + 14 + 4 = 34 snap points, for 42. It differs from the
 * shorter-height layout only in its height limits.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_NFHS3_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        public override double FieldMinWidth => 108;
        public override double FieldMaxWidth => 111;
        public override double FieldDefaultWidth => 109.728;
        /// <summary>
        /// Height range 47–50 m; at 5 px/m a height of 48.768 m is 243.84 px.
        /// </summary>
        public override double FieldMinHeight => 47;
        public override double FieldMaxHeight => 50;
        public override double FieldDefaultHeight => 48.768;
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
            // The small markings are centred here; with height 48.768 m that is 24.384 m from the
            // top.
            var fieldHeightCenter = fieldHeight / 2;
            // With width 109.728 m and 9.144 m end zones the four lines sit at 27.432, 45.72,
            // 64.008 and 82.296 m.
            var yardLineOffset = 18.288f * m2pix;
            var smallMarking = 2.7432f * m2pix;
            var medMarking = 9.144f * m2pix;
            var larMarking = 12.8016f * m2pix;
            // Fourth tick, 27.432 m past each end-zone line; with width 109.728 m it falls at
            // 36.576 and 73.152 m.
            var thirdLarMarking = 27.432f * m2pix;
            // Still 13.716 m from each edge, so on a 48.768 m field the ticks are at 13.716 and
            // 35.052 m, 21.336 m apart.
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

            // Second labelled line from the left, one step past the first.
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                endZone + yardLineOffset * 2,
                40,
                fieldHeight,
                hashMarkOffset,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // Measured back from the right edge, so the two 40 lines stay symmetric about the
            // centre for any width.
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                fieldWidth - endZone - yardLineOffset * 2,
                40,
                fieldHeight,
                hashMarkOffset,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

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
            // The X records only its centre, so it adds one snap point where the ticks add two.
            snapPointsIndex = DrawYardLine(
                canvas,
                endZone + larMarking,
                fieldHeightCenter,
                true,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            snapPointsIndex = DrawYardLine(
                canvas,
                endZone + thirdLarMarking,
                fieldHeightCenter,
                false,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // The right side mirrors the left in the same order: two ticks, the X, the fourth
            // tick.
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
            snapPointsIndex = DrawYardLine(
                canvas,
                fieldWidth - endZone - thirdLarMarking,
                fieldHeightCenter,
                false,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // Points on both end-zone lines at hash height, with no mark drawn.
            SnapPoints[snapPointsIndex++] = new(endZone, hashMarkOffset);
            SnapPoints[snapPointsIndex++] = new(endZone, fieldHeight - hashMarkOffset);
            SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone, hashMarkOffset);
            SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone, fieldHeight - hashMarkOffset);

            // 8 + 16 + 14 + 4 = 42 snap points.
            return snapPointsIndex;
        }
    }
}
