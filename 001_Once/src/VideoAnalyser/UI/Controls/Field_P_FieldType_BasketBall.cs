/*
 * Draws a basketball court diagram onto a SkiaSharp canvas and records the points a user can snap
 * to on it. The abstract class converts every court dimension from meters to pixels and draws the
 * outline, the midcourt line, both restricted areas and their semicircles. It then calls two
 * abstract hooks in a fixed order, the three-point line first and the key marks second. Each hook
 * draws its lines, writes snap points into the inherited SnapPoints array from a given index, and
 * returns how many it wrote. DrawTerrain then appends the fixed points and passes the total to
 * DrawSnapPoints, so each point's index lines up with an entry of SnapPointNames.
 */
using ReactiveUI;
using SkiaSharp;
using System;
using System.Buffers;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// For both subclasses below, DrawTerrain leaves this SnapPoints layout: 0-3 are the four sideline
/// marks, 4-7 the four key marks and 8-28 the 21 fixed points, 29 in all.
/// </summary>
public abstract class Basketball_FieldMappingTerrainImplementation : FieldMappingTerrainImplementation
{
    /// <summary>
    /// Lookup by snap point index. The order must follow the order DrawTerrain writes SnapPoints,
    /// so reordering either one changes which name each point gets.
    /// </summary>
    private static readonly string[] SnapPointNames =
    [
        // 29 Named Snap Points (index 0-28)
        "left_side_hash_mark_farther",
        "left_side_hash_mark_closer",
        "right_side_hash_mark_farther",
        "right_side_hash_mark_closer",
        "left_key_farther_rebound_line",
        "left_key_closer_rebound_line",
        "right_key_farther_rebound_line",
        "right_key_closer_rebound_line",
        "farther_left_corner",
        "farther_right_corner",
        "closer_left_corner",
        "closer_right_corner",
        "center_spot",
        "left_three_point_farther_corner",
        "left_three_point_closer_corner",
        "right_three_point_farther_corner",
        "right_three_point_closer_corner",
        "left_top_of_the_key",
        "left_key_farther_baseline_corner",
        "left_key_farther_free_throw_corner",
        "left_key_closer_baseline_corner",
        "left_key_closer_free_throw_corner",
        "right_top_of_the_key",
        "right_key_farther_baseline_corner",
        "right_key_farther_free_throw_corner",
        "right_key_closer_baseline_corner",
        "right_key_closer_free_throw_corner",
        "farther_center",
        "closer_center"
    ];

    /// <summary>
    /// Margin in meters on every side of the court. DrawTerrain multiplies it by
    /// MetersToPreviewPixels, so at 17 px per meter the court lines start 17 px in from the canvas
    /// edge.
    /// </summary>
    public override double Offset { get; } = 1;

    abstract internal float CenterCircleRadius { get; } // in METERS
    abstract internal float RestrictedAreaWidth { get; } // in METERS
    abstract internal float RestrictedAreaHeight { get; } // in METERS
    /// <summary>
    /// LargeRadiusH is the three-point arc radius around the hoop. LargeRadiusV is how far the
    /// straight three-point segments sit from the court's middle, and DrawTerrain also uses it for
    /// the y of snap points 13-16.
    /// </summary>
    abstract internal float LargeRadiusH { get; } // in METERS
    abstract internal float LargeRadiusV { get; } // in METERS

    abstract internal float SmallRadius { get; } // in METERS
    /// <summary>
    /// HoopCircleOffset is the distance from a baseline to the center of its three-point arc.
    /// </summary>
    abstract internal float HoopCircleOffset { get; } // in METERS
    abstract internal float HoopCircleAddedLine { get; } // in METERS

    /// <summary>
    /// Implementations draw with offsetx and offsety added. They store snap points relative to the
    /// court's top-left corner without that offset, starting at startPtIndex, and return the number
    /// they wrote.
    /// </summary>
    abstract internal int AddKeyLines(SKCanvas canvas, float offsetx, float offsety, float centerY, float restrictedAreaHeight, float fieldWidth, float fieldHeight, int startPtIndex);
    abstract internal int Add3PointLine(SKCanvas canvas, float offsetx, float offsety, float width, float height, int startPtIndex);

    public override bool IsFieldSizeDynamic => false;

    /// <summary>
    /// Pixels per meter. With the 28 × 15 m default of one subclass, the court itself measures 476
    /// × 255 px.
    /// </summary>
    public override float MetersToPreviewPixels => 17;

    /// <summary>
    /// Indices 0-28 resolve from the local table. Any other index, negatives included, falls back
    /// to the base implementation.
    /// </summary>
    public override string GetSnapPointName(int index)
    {
        if (index < 0 || index >= SnapPointNames.Length)
        {
            return base.GetSnapPointName(index);
        }

        return SnapPointNames[index];
    }

    /// <summary>
    /// width and height are the court size in meters, and DrawTerrain converts them to pixels
    /// before drawing.
    /// </summary>
    override public void DrawTerrain(SKCanvas canvas, float width, float height, Func<(float, float), (float, float)> ptMapInput = null)
    {
        float offsetx = (float)(Offset);
        float offsety = (float)(Offset);
        float metersToPx = MetersToPreviewPixels;
        // Stored in the inherited field before any drawing call below.
        ptMap = ptMapInput;

        // The dark background is filled only when no point mapping is supplied. It covers the
        // court plus the margin: 28 × 15 m gives (28+2)·17 = 510 by (15+2)·17 = 289 px.
        if (ptMap == null)
        {
            using (SKPaint fieldColor = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse("#333334"),
                StrokeWidth = 1f,
                IsAntialias = true,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            })
            {
                canvas.DrawRect(0, 0, (width + 2 * offsetx) * metersToPx, (height + 2 * offsety) * metersToPx, fieldColor);
            }
        }

        using (SKPaint paintLine = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = 0.75f * MetersToPreviewPixelsUIScale,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round
        })
        {
            // Offsets become pixels only here. The background rect above still needs them in
            // meters, so this conversion must stay after it.
            offsetx *= metersToPx;
            offsety *= metersToPx;

            float fieldWidth = width * metersToPx;
            float fieldHeight = height * metersToPx;
            // centerX and centerY are relative to the court and exclude the offset; the snap
            // points below use them in that form.
            float centerX = fieldWidth / 2;
            float centerY = fieldHeight / 2;

            float centerRadius = CenterCircleRadius * metersToPx;
            float restrictedAreaWidth = RestrictedAreaWidth * metersToPx;
            float restrictedAreaHeight = RestrictedAreaHeight * metersToPx;

            DrawRect(canvas, offsetx, offsety, fieldWidth, fieldHeight);

            DrawLine(canvas, (offsetx + centerX, offsety + 0), (offsetx + centerX, offsety + fieldHeight));

            // Restricted Area
            DrawRect(canvas, offsetx, offsety + centerY - restrictedAreaHeight / 2, restrictedAreaWidth, restrictedAreaHeight);
            // Each restricted area is a rectangle set against its own baseline,
            // RestrictedAreaWidth deep along x and centered on centerY.
            DrawRect(canvas, offsetx + fieldWidth - restrictedAreaWidth, offsety + centerY - restrictedAreaHeight / 2, restrictedAreaWidth, restrictedAreaHeight);

            // Center court circle
            {
                var path = new SKPath();
                // The square has side 2·centerRadius and is moved so its center sits on the inner
                // edge of the restricted area at centerY. Skia angles run clockwise from +x.
                // Starting at -90 with a +180 sweep goes top, right, bottom, so the left
                // semicircle bulges toward midcourt; the -180 sweep below makes the right one
                // bulge left.
                var rect = new SKRect(-centerRadius, -centerRadius, centerRadius, centerRadius);
                rect.Location = new SKPoint(offsetx + restrictedAreaWidth - centerRadius, offsety + centerY - centerRadius);

                path = new SKPath();
                path.AddArc(rect, -90, 180);
                DrawCurve(canvas, path, 20);

                rect.Location = new SKPoint(offsetx + fieldWidth - restrictedAreaWidth - centerRadius, offsety + centerY - centerRadius);

                path = new SKPath();
                path.AddArc(rect, -90, -180);
                DrawCurve(canvas, path, 20);
            }

            // Hook order matters: the three-point points are written first, starting at index 0,
            // and the key points follow them.
            int snapPointsInsertCount = 0;

            int ptCount = Add3PointLine(canvas, offsetx, offsety, fieldWidth, fieldHeight, snapPointsInsertCount);
            snapPointsInsertCount += ptCount;

            // Records where the key points begin, for the reordering step below.
            int snapPointsInsert_TooZoomed = snapPointsInsertCount;

            int ptCount2 = AddKeyLines(canvas, offsetx, offsety, centerY, restrictedAreaHeight, fieldWidth, fieldHeight, snapPointsInsertCount);
            snapPointsInsertCount += ptCount2;

            // If the three-point hook writes more than four points, its extras after index 3 move
            // behind the key points so the key points start at index 4. Example with ptCount 6 and
            // ptCount2 4: entries 4-5 go to a temp array, key points 6-9 move to 4-7, and the temp
            // entries land at 8-9. With ptCount 0 or 4 nothing moves.
            if (ptCount > 4 && ptCount2 > 0)
            {
                int num1 = ptCount - 4;
                var tempArray1 = new (float, float)[num1];
                var tempArray2 = new (float, float)[ptCount2];

                // Both ranges are copied out to temporaries first because their source and
                // destination ranges in SnapPoints overlap.
                Array.Copy(SnapPoints, 4, tempArray1, 0, num1);
                Array.Copy(SnapPoints, snapPointsInsert_TooZoomed, tempArray2, 0, ptCount2);

                Array.Copy(tempArray2, 0, SnapPoints, 4, ptCount2);
                Array.Copy(tempArray1, 0, SnapPoints, 4 + ptCount2, num1);
            }

            // Fixed points start here. These four are the court corners, at indices 8-11 in both
            // subclasses.
            SnapPoints[snapPointsInsertCount++] = (0, 0);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth, 0);
            SnapPoints[snapPointsInsertCount++] = (0, fieldHeight);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth, fieldHeight);

            SnapPoints[snapPointsInsertCount++] = (centerX, centerY);
            // Uses MetersToPreviewPixels directly, which is the same value as metersToPx.
            float largeRadiusV = (LargeRadiusV * MetersToPreviewPixels);
            // Points where the straight three-point segments meet the baselines, indices 13-16.
            SnapPoints[snapPointsInsertCount++] = (0, centerY - largeRadiusV);
            SnapPoints[snapPointsInsertCount++] = (0, centerY + largeRadiusV);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth, centerY - largeRadiusV);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth, centerY + largeRadiusV);
            // Point on the center line one circle radius beyond the restricted area's inner edge,
            // at index 17, followed by the left restricted area's four corners at 18-21.
            SnapPoints[snapPointsInsertCount++] = (restrictedAreaWidth + centerRadius, centerY);
            SnapPoints[snapPointsInsertCount++] = (0, centerY - restrictedAreaHeight / 2);
            SnapPoints[snapPointsInsertCount++] = (restrictedAreaWidth, centerY - restrictedAreaHeight / 2);
            SnapPoints[snapPointsInsertCount++] = (0, centerY + restrictedAreaHeight / 2);
            SnapPoints[snapPointsInsertCount++] = (restrictedAreaWidth, centerY + restrictedAreaHeight / 2);
            // Mirrored point for the right side at 22, then the right restricted area's corners at
            // 23-26.
            SnapPoints[snapPointsInsertCount++] = (fieldWidth - (restrictedAreaWidth + centerRadius), centerY);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth, centerY - restrictedAreaHeight / 2);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth - restrictedAreaWidth, centerY - restrictedAreaHeight / 2);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth, centerY + restrictedAreaHeight / 2);
            SnapPoints[snapPointsInsertCount++] = (fieldWidth - restrictedAreaWidth, centerY + restrictedAreaHeight / 2);
            // Ends of the midcourt line on the two sidelines, indices 27 and 28.
            SnapPoints[snapPointsInsertCount++] = (centerX, 0);
            SnapPoints[snapPointsInsertCount++] = (centerX, fieldHeight);

            // The count is 29 for both subclasses. The offsets are passed separately because the
            // stored points exclude them.
            DrawSnapPoints(canvas, snapPointsInsertCount, offsetx, offsety);
        }
    }
}


/// <summary>
/// Court with a 28.6512 × 15.24 m default size, a circular three-point arc trimmed to meet straight
/// baseline segments, and four marks on each side of each key. Its three-point hook writes no snap
/// points, so its key hook fills indices 0-7.
/// </summary>
public class NBA_Basketball_FieldMappingTerrainImplementation : Basketball_FieldMappingTerrainImplementation
{

    public override double FieldMinWidth => 27;
    public override double FieldMaxWidth => 29;
    public override double FieldDefaultWidth => 28.6512;

    public override double FieldMinHeight => 14;
    public override double FieldMaxHeight => 16;
    public override double FieldDefaultHeight => 15.24;

    internal override float CenterCircleRadius => 1.8288f;
    internal override float RestrictedAreaWidth => 5.8f;
    internal override float RestrictedAreaHeight => 4.8768f;

    internal override float LargeRadiusH => 7.239f;
    internal override float LargeRadiusV => 6.7056f;

    internal override float SmallRadius => 1.2192f;
    internal override float HoopCircleOffset => 1.6002f;

    internal override float HoopCircleAddedLine => 0.381f;

    internal override int AddKeyLines(SKCanvas canvas, float offsetx, float offsety, float centerY, float restrictedAreaHeight, float fieldWidth, float fieldHeight, int startPtIndex)
    {
        // Short marks on both sidelines 8.5344 m from each baseline, reaching 1.2 m into the
        // court. At 17 px/m that is about 145.1 px from the baseline and 20.4 px long.
        float threePointLineCoord = 8.5344f * MetersToPreviewPixels;
        float threePointLineLength = 1.2f * MetersToPreviewPixels;
        
        // Three pts line
        DrawLine(canvas, (offsetx + threePointLineCoord, offsety + 0), (offsetx + threePointLineCoord, offsety + threePointLineLength));
        DrawLine(canvas, (offsetx + threePointLineCoord, offsety + fieldHeight), (offsetx + threePointLineCoord, offsety + fieldHeight - threePointLineLength));
        DrawLine(canvas, (offsetx + fieldWidth - threePointLineCoord, offsety + 0), (offsetx + fieldWidth - threePointLineCoord, offsety + threePointLineLength));
        DrawLine(canvas, (offsetx + fieldWidth - threePointLineCoord, offsety + fieldHeight), (offsetx + fieldWidth - threePointLineCoord, offsety + fieldHeight - threePointLineLength));

        float keyCoord = 2.1336f * MetersToPreviewPixels;
        float lineCoordDist = 0.3048f * MetersToPreviewPixels;
        float lineCoordDist2 = 0.9144f * MetersToPreviewPixels;
        // Four ticks on each key edge, at 2.1336, 2.4384, 3.3528 and 4.2672 m from the baseline,
        // each 0.25 m long and pointing away from the key.
        float threeSmall = 0.25f * MetersToPreviewPixels;

        // Keys, farther side
        float y1 = offsety + centerY - restrictedAreaHeight / 2;
        // Upper key edge: y2 is smaller than y1, so the ticks point toward y = 0.
        float y2 = offsety + centerY - restrictedAreaHeight / 2 - threeSmall;
        float x = offsetx + keyCoord;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineCoordDist;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));

        // Keys, closer side
        y1 = offsety + centerY + restrictedAreaHeight / 2;
        y2 = offsety + centerY + restrictedAreaHeight / 2 + threeSmall;
        x = offsetx + keyCoord;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineCoordDist;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));

        // Keys, farther side
        y1 = offsety + centerY - restrictedAreaHeight / 2;
        y2 = offsety + centerY - restrictedAreaHeight / 2 - threeSmall;
        // The right key mirrors the left one: x starts at the right baseline and decreases.
        x = offsetx + fieldWidth - keyCoord;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineCoordDist;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));

        // Keys, closer side
        y1 = offsety + centerY + restrictedAreaHeight / 2;
        y2 = offsety + centerY + restrictedAreaHeight / 2 + threeSmall;
        x = offsetx + fieldWidth - keyCoord;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineCoordDist;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineCoordDist2;
        DrawLine(canvas, (x, y1), (x, y2));

        // Writes eight points: the sideline marks at 0-3, then the third tick on each key edge,
        // 3.3528 m from its baseline, at 4-7. startPtIndex is 0 here because the three-point hook
        // returned 0.
        int resultPts = startPtIndex;

        SnapPoints[resultPts++] = (threePointLineCoord, 0);
        SnapPoints[resultPts++] = (threePointLineCoord, fieldHeight);
        SnapPoints[resultPts++] = (fieldWidth - threePointLineCoord, 0);
        SnapPoints[resultPts++] = (fieldWidth - threePointLineCoord, fieldHeight);

        SnapPoints[resultPts++] = (keyCoord + lineCoordDist + lineCoordDist2, centerY - restrictedAreaHeight / 2);
        SnapPoints[resultPts++] = (keyCoord + lineCoordDist + lineCoordDist2, centerY + restrictedAreaHeight / 2);
        SnapPoints[resultPts++] = (fieldWidth - (keyCoord + lineCoordDist + lineCoordDist2), centerY - restrictedAreaHeight / 2);
        SnapPoints[resultPts++] = (fieldWidth - (keyCoord + lineCoordDist + lineCoordDist2), centerY + restrictedAreaHeight / 2);

        return resultPts - startPtIndex;
    }

    /// <summary>
    /// The arc is a circle of radius LargeRadiusH centered HoopCircleOffset from the baseline at
    /// half height. width and height arrive already in pixels.
    /// </summary>
    internal override int Add3PointLine(SKCanvas canvas, float offsetx, float offsety, float width, float height, int startPtIndex)
    {
        float largeRadiusH = LargeRadiusH * MetersToPreviewPixels;
        float largeRadiusV = LargeRadiusV * MetersToPreviewPixels;
        float hoopCircleOffset = HoopCircleOffset * MetersToPreviewPixels;
        float mHeight = height / 2;
        float keyCoord = 2.1336f * MetersToPreviewPixels;
        float lineCoordDist = 0.3048f * MetersToPreviewPixels;
        float lineCoordDist2 = 0.9144f * MetersToPreviewPixels;
        float keyWidth = 0.05f * MetersToPreviewPixels;
        // 2.1336 + 0.3048 + 2·0.9144 + 0.05 = 4.3172 m, the distance the straight segments run
        // from the baseline.
        float downLength = keyCoord + lineCoordDist + lineCoordDist2 * 2 + keyWidth;
        // Each arc end is trimmed by 22.132° from vertical, so the sweep is 180 − 2·22.132 =
        // 135.736°. The end point lands at x ≈ 1.6002 + 7.239·cos 67.868° ≈ 4.33 m, y ≈ 7.239·sin
        // 67.868° ≈ 6.71 m, close to downLength and LargeRadiusV, so the arc meets the straight
        // segments.
        float angelDesired = 22.132f;

        var rect = new SKRect(-largeRadiusH, -largeRadiusH, largeRadiusH, largeRadiusH);
        // Only the Location of the square is changed, so it keeps its 2·LargeRadiusH size.
        rect.Location = new SKPoint(offsetx + hoopCircleOffset - largeRadiusH, offsety + mHeight - largeRadiusH);

        var path = new SKPath();
        path.AddArc(rect, -90 + angelDesired, 180 - angelDesired * 2);
        DrawCurve(canvas, path, 40);

        DrawLine(canvas, (offsetx + 0, offsety + mHeight - largeRadiusV), (offsetx + downLength, offsety + mHeight - largeRadiusV));
        DrawLine(canvas, (offsetx + 0, offsety + mHeight + largeRadiusV), (offsetx + downLength, offsety + mHeight + largeRadiusV));

        rect.Location = new SKPoint(offsetx + width - hoopCircleOffset - largeRadiusH, offsety + mHeight - largeRadiusH);

        path = new SKPath();
        // The right arc starts at 112.132°, below its center, and sweeps clockwise through 180° to
        // mirror the left arc.
        path.AddArc(rect, 90 + angelDesired, 180 - angelDesired * 2);
        DrawCurve(canvas, path, 40);

        DrawLine(canvas, (offsetx + width, offsety + mHeight - largeRadiusV), (offsetx + width - downLength, offsety + mHeight - largeRadiusV));
        DrawLine(canvas, (offsetx + width, offsety + mHeight + largeRadiusV), (offsetx + width - downLength, offsety + mHeight + largeRadiusV));

        // Returning 0 makes DrawTerrain start the key hook at index 0 and skip its reordering
        // step.
        return 0; // no snap points for >=3pt
    }
}

/// <summary>
/// Court with a 28 × 15 m default size and a half-ellipse three-point line with radii LargeRadiusH
/// by LargeRadiusV. Straight segments run from the baseline to the hoop center, and the key marks
/// include a small block. Each of its two hooks writes four snap points.
/// </summary>
public class FIBA_Basketball_FieldMappingTerrainImplementation : Basketball_FieldMappingTerrainImplementation
{

    public override double FieldMinWidth => 27;
    public override double FieldMaxWidth => 29;
    public override double FieldDefaultWidth => 28;

    public override double FieldMinHeight => 14;
    public override double FieldMaxHeight => 16;
    public override double FieldDefaultHeight => 15;

    internal override float CenterCircleRadius => 1.8f;
    internal override float RestrictedAreaWidth => 5.8f;
    internal override float RestrictedAreaHeight => 4.9f;

    internal override float LargeRadiusH => 6.75f;
    internal override float LargeRadiusV => 6.6f;

    internal override float SmallRadius => 1.25f;
    internal override float HoopCircleOffset => 1.575f;

    internal override float HoopCircleAddedLine => 0.3f;

    internal override int Add3PointLine(SKCanvas canvas, float offsetx, float offsety, float width, float height, int startPtIndex)
    {
        {
            float largeRadiusH = LargeRadiusH * MetersToPreviewPixels;
            float largeRadiusV = LargeRadiusV * MetersToPreviewPixels;
            float hoopCircleOffset = HoopCircleOffset * MetersToPreviewPixels;
            float mHeight = height / 2;

            // The bounds are 2H by 2V, so the arc is elliptical. Its top and bottom at
            // ±LargeRadiusV meet the straight lines, which end at x = hoopCircleOffset, the
            // ellipse's center.
            var rect = new SKRect(-largeRadiusH, -largeRadiusV, largeRadiusH, largeRadiusV);
            rect.Location = new SKPoint(offsetx + hoopCircleOffset - largeRadiusH, offsety + mHeight - largeRadiusV);

            var path = new SKPath();
            // The sweep runs from the top through the apex at hoopCircleOffset + LargeRadiusH down
            // to the bottom.
            path.AddArc(rect, -90, 180);
            DrawCurve(canvas, path, 40);

            DrawLine(canvas, (offsetx + 0, offsety + mHeight - largeRadiusV), (offsetx + hoopCircleOffset, offsety + mHeight - largeRadiusV));
            DrawLine(canvas, (offsetx + 0, offsety + mHeight + largeRadiusV), (offsetx + hoopCircleOffset, offsety + mHeight + largeRadiusV));

            rect.Location = new SKPoint(offsetx + width - hoopCircleOffset - largeRadiusH, offsety + mHeight - largeRadiusV);
            
            path = new SKPath();
            path.AddArc(rect, 90, 180);
            DrawCurve(canvas, path, 40);
            
            DrawLine(canvas, (offsetx + width, offsety + mHeight - largeRadiusV), (offsetx + width - hoopCircleOffset, offsety + mHeight - largeRadiusV));
            DrawLine(canvas, (offsetx + width, offsety + mHeight + largeRadiusV), (offsetx + width - hoopCircleOffset, offsety + mHeight + largeRadiusV));

            int resultPts = startPtIndex;
            // Sideline points level with the arc apex, 1.575 + 6.75 = 8.325 m from each baseline,
            // about 141.5 px at 17 px/m. They fill indices 0-3.
            SnapPoints[resultPts++] = (hoopCircleOffset + largeRadiusH, 0);
            SnapPoints[resultPts++] = (hoopCircleOffset + largeRadiusH, height);
            SnapPoints[resultPts++] = (width - (hoopCircleOffset + largeRadiusH), 0);
            SnapPoints[resultPts++] = (width - (hoopCircleOffset + largeRadiusH), height);
            return resultPts - startPtIndex;
        }
    }

    internal override int AddKeyLines(SKCanvas canvas, float offsetx, float offsety, float centerY, float restrictedAreaHeight, float fieldWidth, float fieldHeight, int startPtIndex)
    {
        // Key marks measured from the baseline: a tick at 1.75 m, a 0.4 × 0.25 m block spanning
        // 2.6 to 3.0 m, then ticks at 3.85 and 4.7 m.
        float linePad = 1.75f * MetersToPreviewPixels;
        float lineWidth = 0.85f * MetersToPreviewPixels;
        float threeSmall = 0.4f * MetersToPreviewPixels;
        float threeSmallY = 0.25f * MetersToPreviewPixels;

        // Keys, north side
        float y1 = offsety + centerY - restrictedAreaHeight / 2;
        float y2 = offsety + centerY - restrictedAreaHeight / 2 - threeSmallY;
        float x = offsetx + linePad;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineWidth;
        // The block starts at the outer tick end y2 with a positive height, so it reaches back to
        // the key edge. In the other three quadrants the width or height sign is flipped so the
        // span measured from x and y2 mirrors this one.
        DrawRect(canvas, x, y2, threeSmall, threeSmallY);
        x += lineWidth + threeSmall;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineWidth;
        DrawLine(canvas, (x, y1), (x, y2));

        // Keys, south side
        y1 = offsety + centerY + restrictedAreaHeight / 2;
        y2 = offsety + centerY + restrictedAreaHeight / 2 + threeSmallY;
        x = offsetx + linePad;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineWidth;
        DrawRect(canvas, x, y2, threeSmall, -threeSmallY);
        x += lineWidth + threeSmall;
        DrawLine(canvas, (x, y1), (x, y2));
        x += lineWidth;
        DrawLine(canvas, (x, y1), (x, y2));

        // Keys, north side
        y1 = offsety + centerY - restrictedAreaHeight / 2;
        y2 = offsety + centerY - restrictedAreaHeight / 2 - threeSmallY;
        x = offsetx + fieldWidth - linePad;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineWidth;
        DrawRect(canvas, x, y2, -threeSmall, threeSmallY);
        x -= lineWidth + threeSmall;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineWidth;
        DrawLine(canvas, (x, y1), (x, y2));

        // Keys, south side
        y1 = offsety + centerY + restrictedAreaHeight / 2;
        y2 = offsety + centerY + restrictedAreaHeight / 2 + threeSmallY;
        x = offsetx + fieldWidth - linePad;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineWidth;
        DrawRect(canvas, x, y2, -threeSmall, -threeSmallY);
        x -= lineWidth + threeSmall;
        DrawLine(canvas, (x, y1), (x, y2));
        x -= lineWidth;
        DrawLine(canvas, (x, y1), (x, y2));


        // Points at the 3.85 m tick on each key edge, stored at 4-7 after the four three-point
        // points.
        int resultPts = startPtIndex;
        SnapPoints[resultPts++] = (linePad + lineWidth * 2 + threeSmall, centerY - restrictedAreaHeight / 2);
        SnapPoints[resultPts++] = (linePad + lineWidth * 2 + threeSmall, centerY + restrictedAreaHeight / 2);
        SnapPoints[resultPts++] = (fieldWidth - (linePad + lineWidth * 2 + threeSmall), centerY - restrictedAreaHeight / 2);
        SnapPoints[resultPts++] = (fieldWidth - (linePad + lineWidth * 2 + threeSmall), centerY + restrictedAreaHeight / 2);

        return resultPts - startPtIndex;
    }

}
