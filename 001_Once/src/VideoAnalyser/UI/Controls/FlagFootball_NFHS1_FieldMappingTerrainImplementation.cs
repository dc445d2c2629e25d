/*
 * Draws a numbered flag-football field at the base 5 preview pixels per meter. Three labelled
 * full-height lines with hash ticks read 20, 40, 20, the middle one on the field centre. Along the
 * horizontal centre, each side gets three ticks and an X past the end-zone line, and the end-zone
 * lines get hash-height points. Starting at index 8 the method adds 12 from the lines, 14 from the
 * small markings and 4 end-zone points, leaving 38. The right-side markings reuse the left-side
 * distances, measured back from the right end-zone line.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls
{
    internal class FlagFootball_NFHS1_FieldMappingTerrainImplementation : FlagFootball_FieldMappingTerrainImplementation
    {
        /// <summary>
        /// No scale override, so the base 5 px/m applies: a width of 91.44 m becomes 457.2 px.
        /// </summary>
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
            // Places the 20 lines; with width 91.44 m they fall at 27.432 and 64.008 m, with the
            // centre at 45.72 m.
            var yardLineOffset = 18.288f * m2pix;
            var smallMarking = 2.7432f * m2pix;
            var medMarking = 9.144f * m2pix;
            var larMarking = 12.8016f * m2pix;
            // Fourth marking, 27.432 m past each end-zone line; with width 91.44 m it falls at
            // 36.576 and 54.864 m, 9.144 m either side of the centre line.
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

            // The centre line is both the 40 line and the halfway line here.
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
            // The X adds one snap point; the ticks on either side add two each.
            snapPointsIndex = DrawYardLine(
                canvas,
                endZone + larMarking,
                fieldHeightCenter,
                true,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            // A plain tick between the X and the centre line.
            snapPointsIndex = DrawYardLine(
                canvas,
                endZone + thirdLarMarking,
                fieldHeightCenter,
                false,
                offsetx,
                offsety,
                m2pix,
                snapPointsIndex);
            
            // The right side mirrors the left in the same order: two ticks, the X, then the fourth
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

            // 8 + 12 + 14 + 4 = 38 snap points.
            return snapPointsIndex;
        }
    }
}
