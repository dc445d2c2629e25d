using Avalonia.Media;
using SkiaSharp;
using System;

namespace Once.VideoAnalyser.UI.Controls;

public abstract class AmericanFootballFieldMappingTerrainImplementation : FieldMappingTerrainImplementation
{
    private static readonly string[] CornerNames = [
        "farther_left_corner",
        "farther_right_corner",
        "closer_left_corner",
        "closer_right_corner",
    ];

    private const int CornerCount = 4;
    private const int YardLineCount = 21;
    private const int YardLineSpacing = 5;
    private const int HashLineSteps = 101;
    private const int PointsPerLine = 2;
    private const int YardLineStart = 4; // 4 corners, then yard lines
    private const int HashMarkStart = 46; // 4 corners, 21 * 2 yard lines, then hash marks
    /// <summary>
    /// Layout of the index space: 0..3 corners, 4..45 yard-line ends, 46..87 hash-mark points, two
    /// per line, farther first.
    /// </summary>
    private const int SnapPointCount = 88; // 4 corners, 21 * 2 yard lines, 21 * 2 points along hash marks

    private const int BoundaryColor = 12;
    private const int YardLineColor = 6;
    private const int HashMarkColor = 1;
    private const int TextColor = 5;

    internal abstract float HashMarksY { get; }

    public override double FieldMinWidth => 108;
    public override double FieldMaxWidth => 110;
    public override double FieldDefaultWidth => 109.728_0f;
    public override double FieldMinHeight => 47;
    public override double FieldMaxHeight => 49;
    public override double FieldDefaultHeight => 48.768_0f;
    public override bool IsFieldSizeDynamic => false;
    public override float MetersToPreviewPixels => 5;
    public override double Offset => 5;
    public override double OffsetY => Offset / 2;

    // Projected hash marks are optional in AF.
    public bool RenderProjectedHashMarks { get; set; }

    public override string GetSnapPointName(int index)
    {
        // Indexes outside 0..87 are named by the base class.
        if (index < 0 || index >= SnapPointCount)
            return base.GetSnapPointName(index);
        if (index < CornerCount)
            return CornerNames[index];
        bool isHashMark = index >= HashMarkStart;
        // Example: index 47 is hash point 1, line 0, closer, giving
        // left_goal_line_hash_mark_closer.
        int snapPointIndex = index - (isHashMark ? HashMarkStart : CornerCount);
        int line = snapPointIndex / PointsPerLine;
        string which = snapPointIndex % PointsPerLine == 0
            ? "farther"
            : "closer";
        string lineName = GetLineName(line, isHashMark);
        return lineName + "_" + which;
    }

    private static string GetLineName(int line, bool isHashMark)
    {
        int MidFieldIndex = YardLineCount / 2; // 10
        if (line == MidFieldIndex)
            return isHashMark ? "midfield_hash_mark" : "midfield_line";
        string leftOrRight = line < MidFieldIndex ? "left" : "right";
        // Lines past midfield count back from the right goal line: line 12 gives (21 - 1 - 12) * 5
        // = 40, so right_yard_line_40.
        int yardLineValue = (line < MidFieldIndex ? line : YardLineCount - 1 - line) * YardLineSpacing;
        if (yardLineValue == 0)
            return isHashMark ? leftOrRight + "_goal_line_hash_mark" : leftOrRight + "_goal_line";
        else
            return isHashMark ? $"{leftOrRight}_hash_mark_{yardLineValue}" : $"{leftOrRight}_yard_line_{yardLineValue}";
    }
    public override void DrawTerrain(SKCanvas canvas, float width, float height,
        Func<(float x, float y), (float x, float y)>? ptMapInput = null)
    {
        float offset = (float)Offset;
        float offsetY = (float)OffsetY;
        float metersToPreviewPixels = MetersToPreviewPixels;

        // Set the map function
        ptMap = ptMapInput;

        // Draw the surround of the field area
        if (ptMap == null)
        {
            // No mapping - draw the non-playing area around the outside
            using SKPaint darkRed = new()
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse("#333334"),
                StrokeWidth = 1, // For outlines
                IsAntialias = true,
                StrokeCap = SKStrokeCap.Round, // For line endings
                StrokeJoin = SKStrokeJoin.Round, // For line joins
            };
            // Covers the field plus the offset margin on every side, in preview pixels, before the
            // offsets themselves are converted.
            canvas.DrawRect(0, 0, (width + 2 * offset) * metersToPreviewPixels, (height + 2 * offsetY) * metersToPreviewPixels, darkRed);
        }

        // Convert the offsets to preview pixels
        offset *= metersToPreviewPixels;
        // From here on offset and offsetY are in pixels, not meters.
        offsetY *= metersToPreviewPixels;

        float fontSize = 5 * metersToPreviewPixels;

        // Calculate dimensions in pixels
        float fieldWidth = (float)width * metersToPreviewPixels;      // Width in pixels
        float fieldHeight = (float)height * metersToPreviewPixels;   // Height in pixels

        // Positioning offset for alignment
        float fieldX = 0;
        float fieldY = 0;

        // Constants to define the field layout
        float endLineDistance = 4.572f * metersToPreviewPixels;          // 5 yards from corner to the first and last line
        float hashMarkDistance = HashMarksY * metersToPreviewPixels;        // Distance to hash marks from the edge

        float fineHashMarkDistance = 1 * 0.9144f * metersToPreviewPixels;      // Distance between hash marks along nfl and ncaa yard lines
        float hashMarkWidth = 0.6096f * metersToPreviewPixels;                 // Width of each hash mark in units
        float borderStrokeWidth = 0.2f * metersToPreviewPixels;

        // Filled in the same order GetSnapPointName assumes: corners, yard-line pairs, then
        // hash-mark pairs.
        int snapPointCount = 0;

        SnapPoints[snapPointCount++] = (0, 0);
        SnapPoints[snapPointCount++] = (fieldWidth, 0);
        SnapPoints[snapPointCount++] = (0, fieldHeight);
        SnapPoints[snapPointCount++] = (fieldWidth, fieldHeight);

        // Draw the field boundary
        DrawRect(canvas, offset + fieldX,
            offsetY + fieldY, fieldWidth, fieldHeight,
            BoundaryColor);


        // Draw the yard lines
        for (int i = 0; i <= 20; i++)
        {
            // 21 lines at 5-yard spacing span 100 yards, from goal line to goal line.
            DrawLine(canvas, (offset + fieldX + endLineDistance * 2 + endLineDistance * i, offsetY + fieldY + 0),
                (offset + fieldX + endLineDistance * 2 + endLineDistance * i, offsetY + fieldY + fieldHeight),
                YardLineColor);

            // Snap points are stored without the offset; the offset is passed separately to
            // DrawSnapPoints.
            SnapPoints[snapPointCount++] = (endLineDistance * 2 + endLineDistance * i, 0);
            SnapPoints[snapPointCount++] = (endLineDistance * 2 + endLineDistance * i, fieldHeight);
        }

        // Draw the hash marks
        for (int i = 0; i < HashLineSteps; i++) // nfl and ncaa have ~101 hash marks along each side
        {
            // One step is one yard, so 101 steps cover 0 to 100 yards; every fifth step is on a
            // yard line.
            float x = endLineDistance * 2 + fineHashMarkDistance * i;
            // Ticks on yard lines are not drawn as rects; they only add snap points, giving the 42
            // hash-mark points.
            if (i % 5 != 0)
            {
                // With a mapping, hash marks are only drawn when projected hash marks are requested
                if (ptMap == null || RenderProjectedHashMarks)
                {
                    // Top hash marks
                    DrawRect(canvas,
                             offset + x - borderStrokeWidth / 2,
                             offsetY + hashMarkDistance - hashMarkWidth / 2,
                             borderStrokeWidth,
                             hashMarkWidth,
                             HashMarkColor);

                    // Bottom hash marks
                    DrawRect(canvas,
                             offset + x - borderStrokeWidth / 2,
                             offsetY + fieldHeight - hashMarkDistance - hashMarkWidth / 2,
                             borderStrokeWidth,
                             hashMarkWidth,
                             HashMarkColor);
                }
            }
            else
            {
                // Every 5th step is a standard yard line hash mark
                SnapPoints[snapPointCount++] = (x, hashMarkDistance);
                SnapPoints[snapPointCount++] = (x, fieldHeight - hashMarkDistance);
            }
        }

        // Draw the number as a string first
        for (int i = 1; i <= 5; i++)
        {
            // Labels 10 to 50 on every second yard line, placed 10 yards apart from the 10-yard
            // line on.
            QuickDrawText(canvas, i.ToString()+"0", fontSize, offset + endLineDistance * 2 + endLineDistance * 2 * i, fieldHeight + offsetY);
        }

        for (int i = 1; i < 5; i++)
        {
            // Labels 40 down to 10 on the far half, mirroring the first loop after the 50.
            QuickDrawText(canvas, (5 - i).ToString() + "0", fontSize, offset + endLineDistance * 2 + endLineDistance * 2 * (i + 5), fieldHeight + offsetY);
        }

        DrawSnapPoints(canvas, snapPointCount, offset, offsetY);
    }

    private void QuickDrawText(SKCanvas canvas, string text, float fontSize, float locationX, float locationY)
    {
        DrawText(canvas, text, fontSize,
            locationX, locationY,
            TextColor,
            SKTextAlign.Center,
            SKTextAlign.Right);
    }
}

internal class NFL_AmericanFootballFieldMappingTerrainImplementation : AmericanFootballFieldMappingTerrainImplementation
{
    /// <summary>
    /// Distance of the hash marks from the sideline in meters; only this value differs between the
    /// three field kinds.
    /// </summary>
    internal override float HashMarksY => 21.56f;
}

internal class NCAA_AmericanFootballFieldMappingTerrainImplementation : AmericanFootballFieldMappingTerrainImplementation
{
    internal override float HashMarksY => 18.29f;
}

internal class HS_AmericanFootballFieldMappingTerrainImplementation : AmericanFootballFieldMappingTerrainImplementation
{
    internal override float HashMarksY => 16.26f;
}
