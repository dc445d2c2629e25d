/*
 * Draws a flag-football field onto a Skia canvas and records its key points as snap points for
 * field mapping. DrawTerrain converts the meter dimensions to pixels, optionally fills the
 * background, draws the outer border and both end-zone lines, writes the first eight snap points,
 * then hands the running snap index to the layout-specific DrawAllFieldMarkingsLine and finally
 * passes the resulting count to DrawSnapPoints. The line helpers share that index: each writes
 * into the next free slots and returns the advanced index, so every caller must feed the returned
 * value into the next call. Snap points are stored in field-local pixels without the margin
 * offset, while drawn geometry adds offsetx and offsety.
 */
using AvaloniaColor = Avalonia.Media.Color;
using SkiaSharp;


namespace Once.VideoAnalyser.UI.Controls
{
    /// <summary>
    /// Subclasses supply the end-zone depth, the size limits and the interior markings; the border,
    /// end-zone lines, corner points and snap-point drawing are shared here.
    /// </summary>
    internal abstract class FlagFootball_FieldMappingTerrainImplementation : FieldMappingTerrainImplementation
    {
        public override bool IsFieldSizeDynamic => false;

        /// <summary>
        /// Base scale of 5 pixels per meter; subclasses that override it use 6 or 7, and those that
        /// do not keep 5.
        /// </summary>
        public override float MetersToPreviewPixels => 5;

        internal virtual double HashMarkOffset => 13.716;

        /// <summary>
        /// Depth of each end zone in meters; DrawTerrain scales it by m2pix and uses the same value
        /// for the left and right end-zone lines.
        /// </summary>
        internal abstract double EndZone { get; }

        #region Draw Lines
        /// <summary>
        /// Draws one full-height vertical line lineDistance pixels from the field's left edge, with
        /// an optional number label and optional hash ticks. lineDistance, fieldHeight and
        /// hashMarkOffset must already be in pixels. The return value is the index advanced by 2
        /// (line ends only) or by 4 (line ends plus hash ticks).
        /// </summary>
        internal int DrawFieldMarkingsLine(
            SKCanvas canvas,
            float lineDistance,
            int number,
            float fieldHeight,
            float hashMarkOffset,
            float offsetx,
            float offsety,
            float m2pix,
            int snapPointArrayIndex)
        {
            var snapPointsIndex = snapPointArrayIndex;

            // Width 6, the same as the end-zone lines drawn in DrawTerrain.
            DrawLine(
                canvas,
                (offsetx + lineDistance, offsety + 0),
                (offsetx + lineDistance, offsety + fieldHeight),
                2 * 3);
            // -1 is the no-label value; any other number, 0 included, is drawn as text.
            if (number != -1)
            {
                // Label height scales with the map: 5 m in pixels, e.g. 30 px at m2pix 6.
                var txtSize = 5 * m2pix;
                DrawText(
                    canvas,
                    number.ToString(),
                    txtSize,
                    offsetx + lineDistance,
                    fieldHeight + offsety / 2,
                    5,
                    SKTextAlign.Center,
                    SKTextAlign.Left);
            }
            // Top and bottom ends of the line, stored without the margin offset.
            SnapPoints[snapPointsIndex++] = new(lineDistance, 0);
            SnapPoints[snapPointsIndex++] = new(lineDistance, fieldHeight);

            // Only a positive offset draws ticks, which is why the unnumbered layouts pass -1.
            if (hashMarkOffset > 0)
            {
                // Each tick reaches 0.5 m either side of the line, 1 m in total; at m2pix 5 that
                // is 2.5 px each way.
                var markLineLength = 0.5f * m2pix;
                DrawLine(
                    canvas,
                    (offsetx + lineDistance - markLineLength, offsety + hashMarkOffset),
                    (offsetx + lineDistance + markLineLength, offsety + hashMarkOffset),
                    1);

                // The second tick mirrors the first from the bottom edge, so the pair is symmetric
                // about the field's horizontal centre.
                DrawLine(
                    canvas,
                    (offsetx + lineDistance - markLineLength, offsety + fieldHeight - hashMarkOffset),
                    (offsetx + lineDistance + markLineLength, offsety + fieldHeight - hashMarkOffset),
                    1);
                // The centres of both ticks become snap points, after the line's two ends.
                SnapPoints[snapPointsIndex++] = new(lineDistance, hashMarkOffset);
                SnapPoints[snapPointsIndex++] = new(lineDistance, fieldHeight - hashMarkOffset);
            }
            return snapPointsIndex;
        }

        /// <summary>
        /// Draws a small marking centred on (yardLineX, fieldCenterHeight): an X when isX is true,
        /// otherwise a short vertical tick. An X adds one snap point at its centre and a tick adds
        /// its two ends, so the returned index grows by 1 or 2.
        /// </summary>
        internal int DrawYardLine(
            SKCanvas canvas,
            float yardLineX,
            float fieldCenterHeight,
            bool isX,
            float offsetx,
            float offsety,
            float m2pix,
            int snapPointArrayIndex)
        {
            var snapPointsIndex = snapPointArrayIndex;

            if(isX)
            {
                // Half-size of the X: 0.4572 m halved, so each diagonal spans 0.4572 m across and
                // down; at m2pix 6 the half-size is 1.3716 px.
                var markLength = 0.4572f * m2pix / 2;

                DrawLine(
                    canvas,
                    (offsetx + yardLineX - markLength, offsety + fieldCenterHeight + markLength),
                    (offsetx + yardLineX + markLength, offsety + fieldCenterHeight - markLength),
                    1);
                // The second diagonal swaps the x ends of the first, so the two cross at the
                // centre.
                DrawLine(
                    canvas,
                    (offsetx + yardLineX + markLength, offsety + fieldCenterHeight + markLength),
                    (offsetx + yardLineX - markLength, offsety + fieldCenterHeight - markLength),
                    1);

                // Only the crossing point is recorded, not the diagonal ends.
                SnapPoints[snapPointsIndex++] = new(yardLineX, fieldCenterHeight);
            }
            else
            {
                // The tick spans 0.9144 m in total, half above and half below the centre; at m2pix
                // 5 each end is 2.286 px from it.
                var markLength = 0.9144f * m2pix / 2;

                DrawLine(
                    canvas,
                    (offsetx + yardLineX, offsety + fieldCenterHeight + markLength),
                    (offsetx + yardLineX, offsety + fieldCenterHeight - markLength),
                    1);

                // The lower and upper tick ends, in that order.
                SnapPoints[snapPointsIndex++] = new(yardLineX, fieldCenterHeight + markLength);
                SnapPoints[snapPointsIndex++] = new(yardLineX, fieldCenterHeight - markLength);
            }
            return snapPointsIndex;
        }
        /// <summary>
        /// Each layout draws its interior lines starting at the index DrawTerrain has already
        /// reached (8) and must return the new count, because DrawTerrain passes that value
        /// straight to DrawSnapPoints.
        /// </summary>
        internal abstract int DrawAllFieldMarkingsLine(
            SKCanvas canvas,
            float fieldWidth,
            float fieldHeight,
            float endZone,
            float offsetx,
            float offsety,
            float m2pix,
            int snapPointArrayIndex);
        #endregion
        /// <summary>
        /// width and height are the field size in meters; all markings are placed from these
        /// values, not from the default size properties.
        /// </summary>
        public override void DrawTerrain(
            SKCanvas canvas,
            float width,
            float height,
            System.Func<(float x, float y), (float x, float y)>? ptMapInput = null)
        {
            // Offset is read in meters here and converted to pixels only after the background has
            // been sized.
            var offsetx = (float)Offset;
            var offsety = (float)Offset;
            var m2pix = MetersToPreviewPixels;

            // ptMap is overwritten on every call, with null too, so a mapping from an earlier call
            // never carries over.
            ptMap = ptMapInput;

            // The dark background is filled only when no point mapping is given.
            if (ptMap == null)
            {
                using var outerPaint = new SKPaint
                {
                    Style = SKPaintStyle.Fill,
                    Color = SKColor.Parse("#333334"),
                    StrokeWidth = 1,
                    IsAntialias = true,
                    StrokeCap = SKStrokeCap.Round,
                    StrokeJoin = SKStrokeJoin.Round
                };
                // Covers the field plus a margin on each side; e.g. width 64.008 m, Offset 2 and
                // m2pix 7 give (64.008 + 4) * 7 = 476.056 px.
                canvas.DrawRect(
                    0,
                    0,
                    (width + 2 * offsetx) * m2pix,
                    (height + 2 * offsety) * m2pix,
                    outerPaint);
            }

            // Field
            using var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = SKColors.White,
                StrokeWidth = 0.75f * MetersToPreviewPixelsUIScale,
                IsAntialias = true,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            };

            // From here on the offsets are pixels; scaling them earlier would scale the background
            // margin twice.
            offsetx *= m2pix;
            offsety *= m2pix;
            var fieldWidth = (float)width * m2pix;
            var fieldHeight = (float)height * m2pix;
            // End-zone depth in pixels, e.g. 9.144 m * 7 = 64.008 px.
            var endZone = (float)EndZone * m2pix;
            var fieldWidthCenter = fieldWidth / 2;
            var fieldHeightCenter = fieldHeight / 2;

            // outer border
            DrawRect(
                canvas,
                offsetx,
                offsety,
                fieldWidth,
                fieldHeight,
                12);

            // endzone end lines
            DrawLine(
                canvas,
                pt1: (offsetx + endZone, offsety + 0),
                pt2: (offsetx + endZone, offsety + fieldHeight),
                2 * 3);
            // Mirrors the left end-zone line, measured back from the right edge.
            DrawLine(
                canvas,
                pt1: (offsetx + fieldWidth - endZone, offsety + 0),
                pt2: (offsetx + fieldWidth - endZone, offsety + fieldHeight),
                2 * 3);

            // draw lines
            {
                // field corners
                var snapPointsIndex = 0;
                // Slots 0–3 hold the corners and 4–7 the end-zone line ends, so layout markings
                // always start at index 8.
                SnapPoints[snapPointsIndex++] = new(0, 0);
                SnapPoints[snapPointsIndex++] = new(fieldWidth, 0);
                SnapPoints[snapPointsIndex++] = new(0, fieldHeight);
                SnapPoints[snapPointsIndex++] = new(fieldWidth, fieldHeight);

                // endzone intersections
                SnapPoints[snapPointsIndex++] = new(endZone, 0);
                SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone, 0);
                SnapPoints[snapPointsIndex++] = new(endZone, fieldHeight);
                SnapPoints[snapPointsIndex++] = new(fieldWidth - endZone, fieldHeight);

                // The layout returns the index after its last point, which is the total count of
                // snap points for this pass.
                snapPointsIndex = DrawAllFieldMarkingsLine(
                    canvas,
                    fieldWidth,
                    fieldHeight,
                    endZone,
                    offsetx,
                    offsety,
                    m2pix,
                    snapPointsIndex);

                // Only the first snapPointsIndex entries were written in this pass, which is why
                // every helper must return its advanced index.
                DrawSnapPoints(canvas, snapPointsIndex, offsetx, offsety);
            }
        }
    }
}
