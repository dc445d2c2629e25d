/*
 * Draws a longer numbered flag-football field at the base 5 preview pixels per meter. Four
 * labelled full-height lines with hash ticks read 20, 40, 40, 20, placed at one and two steps of
 * 18.288 m from each end-zone line, so nothing is drawn on the exact centre. Along the horizontal
 * centre each side gets three ticks and an X past its end-zone line, and the end-zone lines get
 * hash-height points. From index 8 the method adds 16 + 14 + 4 = 34 snap points, for 42.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_NFHS2_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        /// <summary>
        /// Width range 108–111 m; at 5 px/m a width of 109.728 m is 548.64 px.
        /// </summary>
        public override double FieldMinWidth => 108;
        public override double FieldMaxWidth => 111;
        public override double FieldDefaultWidth => 109.728;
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
            // With width 109.728 m and 9.144 m end zones, one and two steps put the lines at
            // 27.432, 45.72, 64.008 and 82.296 m.
            var yardLineOffset = 18.288f * m2pix;
            var smallMarking = 2.7432f * m2pix;
            var medMarking = 9.144f * m2pix;
            // Ticks go at 2.7432 and 9.144 m past each end-zone line and an X at 12.8016 m.
            var larMarking = 12.8016f * m2pix;
            // Fourth tick at 27.432 m; with width 109.728 m it falls at 36.576 and 73.152 m,
            // midway between a 20 line and a 40 line.
            var thirdLarMarking = 27.432f * m2pix;
            // With height 36.576 m the hash ticks are at 13.716 and 22.86 m from the top.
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

            // The two 40 lines flank the field centre; with width 109.728 m they are each 9.144 m
            // from 54.864 m.
            snapPointsIndex = DrawFieldMarkingsLine(
                canvas,
                endZone + yardLineOffset*2,
                40,
                fieldHeight,
                hashMarkOffset,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);

            // Measured back from the right edge, so both 40 lines stay symmetric for any width.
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
            // The X adds one snap point, the ticks two each, so each side adds 7.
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

            // The right side repeats the left in the same order, measured back from the right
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
