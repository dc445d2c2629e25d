/*
 * Draws an ice rink outline with SkiaSharp from dimensions in meters and records snap points at
 * the same features. DrawTerrain scales meters to preview pixels with MetersToPreviewPixels and
 * draws the boards, rounded corners, center line, goal lines, blue lines and center circle. It
 * then calls AddFaceOffCircle four times and the subclass's AddGoalLines; each writes into the
 * shared SnapPoints array from a running index and returns how many entries it wrote. Subclasses
 * supply every rink measure, the corner radius, the blue-line positions and the goal-area drawing.
 * Snap points are stored without the border offset, which DrawSnapPoints receives separately.
 */
using Avalonia;
using SkiaSharp;
using System;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Abstract measures are in meters; AddGoalLines and GetBlueLine instead receive goalLine, centerY
/// and fieldWidth already multiplied by m2pix.
/// </summary>
public abstract class IceHockey_FieldMappingTerrainImplementation : FieldMappingTerrainImplementation
{
    /// <summary>
    /// Border in meters on every side of the rink; DrawTerrain scales it to pixels, e.g. 1 m × 12 =
    /// 12 px.
    /// </summary>
    public override double Offset { get; } = 1d;

    public override float MetersToPreviewPixels => 12f;

    /// <summary>
    /// Takes the rink height in meters and returns a radius in meters, which DrawTerrain then
    /// multiplies by m2pix.
    /// </summary>
    internal abstract float GetCornerRadius(float height);

    internal abstract float GolaLine { get; }
    internal abstract float CircleRadius { get; }
    internal abstract float FaceOffVertical { get; }
    internal abstract float FaceOffNeutralSpotHorizontalOffset { get; }
    internal abstract float EndZoneFaceOffCircleHorizontalOffset { get; }
    internal abstract float EndZoneFaceOffCircleInnerLineHorizontalOffset { get; }
    internal abstract float EndZoneFaceOffCircleInnerLineVerticalOffset { get; }
    internal abstract float EndZoneFaceOffCircleInnerLineWidth { get; }
    internal abstract float EndZoneFaceOffCircleInnerLineHeight { get; }
    internal abstract float EndZoneFaceOffCircleOuterLineHorizontalOffset { get; }
    internal abstract float EndZoneFaceOffCircleOuterLineVerticalOffset { get; }
    internal abstract float EndZoneFaceOffCircleOuterLineLength { get; }

    /// <summary>
    /// Draws one face-off circle with its marks around (X, Y), given in pixels from the rink's
    /// top-left corner without the border offset. It writes five snap points starting at ptIndex:
    /// the center, then the four outer tick starts.
    /// </summary>
    internal int AddFaceOffCircle(
        SKCanvas canvas, 
        float offsetx, 
        float offsety, 
        float X, 
        float Y, 
        float m2pix, 
        int ptIndex)
    {
        int index = ptIndex;
        // Snap points omit offsetx/offsety, while every drawn shape adds them.
        SnapPoints[index++] = (X, Y);
        float radius = CircleRadius * m2pix;
        float horizontalOffset = EndZoneFaceOffCircleInnerLineHorizontalOffset * m2pix;
        float verticalOffset = EndZoneFaceOffCircleInnerLineVerticalOffset * m2pix;
        float innerCircleWidth = EndZoneFaceOffCircleInnerLineWidth * m2pix;
        float innerCircleHeight = EndZoneFaceOffCircleInnerLineHeight * m2pix;

        var circle = new SKPath();
        circle.AddCircle(
            offsetx + X, offsety + Y,
            radius,
            SKPathDirection.Clockwise);
        DrawCurve(canvas, circle, 30);

        // The (width, 0) vector is the horizontal leg of each inner L-shaped mark and (0, height)
        // the vertical leg; the signs below send both legs away from the circle's center.
        SKPoint verticalLine = new SKPoint(innerCircleWidth, 0);
        SKPoint horizontalLine = new SKPoint(0, innerCircleHeight);

        // Upper-left mark; the next three blocks repeat it for upper-right, lower-left and
        // lower-right by flipping the signs of the offsets and legs.
        SKPoint center = new SKPoint(offsetx + X - horizontalOffset, offsety + Y - verticalOffset);
        SKPoint end = center - verticalLine;
        SKPoint end2 = center - horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));
        DrawLine(canvas, (center.X, center.Y), (end2.X, end2.Y));

        center = new SKPoint(offsetx + X + horizontalOffset, offsety + Y - verticalOffset);
        end = center + verticalLine;
        end2 = center - horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));
        DrawLine(canvas, (center.X, center.Y), (end2.X, end2.Y));

        center = new SKPoint(offsetx + X - horizontalOffset, offsety + Y + verticalOffset);
        end = center - verticalLine;
        end2 = center + horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));
        DrawLine(canvas, (center.X, center.Y), (end2.X, end2.Y));

        center = new SKPoint(offsetx + X + horizontalOffset, offsety + Y + verticalOffset);
        end = center + verticalLine;
        end2 = center + horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));
        DrawLine(canvas, (center.X, center.Y), (end2.X, end2.Y));

        // Outer ticks are vertical only, each outerLength long and pointing away from the center
        // in y; with the IIHF values they start 4.42 m from the center, inside the 4.5 m circle,
        // and end at 5.02 m.
        float outerXOffset = EndZoneFaceOffCircleOuterLineHorizontalOffset * m2pix;
        float outerYOffset = EndZoneFaceOffCircleOuterLineVerticalOffset * m2pix;
        float outerLength = EndZoneFaceOffCircleOuterLineLength * m2pix;
        horizontalLine = new SKPoint(0, outerLength);

        SnapPoints[index++] = (X - outerXOffset, Y - outerYOffset);
        center = new SKPoint(offsetx + X - outerXOffset, offsety + Y - outerYOffset);
        end = center - horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));

        SnapPoints[index++] = (X + outerXOffset, Y - outerYOffset);
        center = new SKPoint(offsetx + X + outerXOffset, offsety + Y - outerYOffset);
        end = center - horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));

        SnapPoints[index++] = (X - outerXOffset, Y + outerYOffset);
        center = new SKPoint(offsetx + X - outerXOffset, offsety + Y + outerYOffset);
        end = center + horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));

        SnapPoints[index++] = (X + outerXOffset, Y + outerYOffset);
        center = new SKPoint(offsetx + X + outerXOffset, offsety + Y + outerYOffset);
        end = center + horizontalLine;
        DrawLine(canvas, (center.X, center.Y), (end.X, end.Y));

        // Count of SnapPoints entries written above (1 center + 4 ticks); it must match, or the
        // caller's next writes overlap or leave gaps.
        return 5;
    }

    /// <summary>
    /// Implementations draw the goal-area markings, write their snap points from ptIndex and return
    /// the number written, so DrawTerrain can continue after them.
    /// </summary>
    internal abstract int AddGoalLines(
        SKCanvas canvas, 
        float offsetx, 
        float offsety, 
        float goalLine, 
        float centerY, 
        float fieldWidth, 
        float m2pix, 
        int ptIndex);

    /// <summary>
    /// Returns the two blue-line x positions in pixels from the rink's left edge, without the
    /// border offset.
    /// </summary>
    internal abstract (float blue1, float blue2) GetBlueLine(float goalLine, float fieldWidth, float m2pix);

    /// <summary>
    /// Draws the whole rink for a width and height in meters. The order of the snap-point writes
    /// below fixes each point's index, so inserting or reordering calls shifts every later index.
    /// </summary>
    public override void DrawTerrain(SKCanvas canvas, float width, float height, Func<(float x, float y), (float x, float y)>? ptMapInput = null)
    {
        float offsetx = (float)Offset;
        float offsety = (float)Offset;
        float m2pix = MetersToPreviewPixels;
        // The mapping is stored before any drawing; when it is null, the dark ground rectangle is
        // also painted.
        ptMap = ptMapInput;

        if (ptMap == null)
        {
            using var groundPaint = new SKPaint
            {
                Style = SKPaintStyle.Fill,
                Color = SKColor.Parse("#333334"),
                StrokeWidth = 1.0f,
                IsAntialias = true,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
            };

            // Covers the rink plus the border on both sides, e.g. 60×30 m gives (60+2)×12 = 744 by
            // (30+2)×12 = 384 pixels.
            canvas.DrawRect(0, 0, (width + 2 * offsetx) * m2pix, (height + 2 * offsety) * m2pix, groundPaint);
        }

        using var boardPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = SKColors.White,
            StrokeWidth = 0.75f * MetersToPreviewPixelsUIScale,
            IsAntialias = true,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };

        // From here on offsetx/offsety are in pixels; every drawn coordinate adds them, while snap
        // points do not.
        offsetx *= m2pix;
        offsety *= m2pix;

        float fieldWidth = width * m2pix;
        float fieldHeight = height * m2pix;
        float centerX = fieldWidth / 2;
        float centerY = fieldHeight / 2;

        // Straight board segments stop cornerRadius short of each corner so that the arcs below
        // close the outline.
        float cornerRadius = GetCornerRadius(height) * m2pix;

        // draw left
        DrawLine(canvas, (offsetx + 0, offsety + cornerRadius), (offsetx + 0, offsety + centerY));
        DrawLine(canvas, (offsetx + 0, offsety + centerY), (offsetx + 0, offsety + fieldHeight - cornerRadius));

        // draw top
        DrawLine(canvas, (offsetx + cornerRadius, offsety + 0), (offsetx + centerX, offsety + 0));
        DrawLine(canvas, (offsetx + centerX, offsety + 0), (offsetx + fieldWidth - cornerRadius, offsety + 0));

        // draw right
        DrawLine(canvas, (offsetx + fieldWidth, offsety + cornerRadius), (offsetx + fieldWidth, offsety + centerY));
        DrawLine(canvas, (offsetx + fieldWidth, offsety + centerY), (offsetx + fieldWidth, offsety + fieldHeight - cornerRadius));

        // draw bottom
        DrawLine(canvas, (offsetx + cornerRadius, offsety + fieldHeight), (offsetx + centerX, offsety + fieldHeight));
        DrawLine(canvas, (offsetx + centerX, offsety + fieldHeight), (offsetx + fieldWidth - cornerRadius, offsety + fieldHeight));

        // The rect is a 2r square; setting Location moves its top-left corner, so each arc's
        // square sits flush in its corner and the quarter arc joins the ends of two straight
        // segments.
        var rect = new SKRect(-cornerRadius, -cornerRadius, cornerRadius, cornerRadius);

        rect.Location = new SKPoint(offsetx + 0, offsety + 0);
        var topLeft = new SKPath();
        // Skia angles start at +x and run clockwise with y pointing down, so a start of 180 with a
        // 90° sweep traces the left-to-top quarter.
        topLeft.AddArc(rect, 180, 90);
        DrawCurve(canvas, topLeft);

        rect.Location = new SKPoint(offsetx + fieldWidth - 2 * cornerRadius, offsety);
        var topRight = new SKPath();
        topRight.AddArc(rect, 270, 90);
        DrawCurve(canvas, topRight);

        rect.Location = new SKPoint(offsetx + 0, offsety + fieldHeight - 2 * cornerRadius);
        var bottomLeft = new SKPath();
        bottomLeft.AddArc(rect, 90, 90);
        DrawCurve(canvas, bottomLeft);

        rect.Location = new SKPoint(offsetx + fieldWidth - 2 * cornerRadius, offsety + fieldHeight - 2 * cornerRadius);
        var bottomRight = new SKPath();
        bottomRight.AddArc(rect, 0, 90);
        DrawCurve(canvas, bottomRight);

        // divider
        DrawLine(canvas, (offsetx + centerX, offsety + 0), (offsetx + centerX, offsety + centerY));
        DrawLine(canvas, (offsetx + centerX, offsety + centerY), (offsetx + centerX, offsety + fieldHeight));

        float goalLine = GolaLine * m2pix;
        // offsetA is the vertical half-chord where x = goalLine crosses the corner circle centered
        // at (r, r): sqrt(r² − (r − g)²). IIHF 60×30 m: r = 8.5×12 = 102, g = 48, sqrt(10404 −
        // 2916) ≈ 86.5, so the goal line runs from y ≈ 15.5 to fieldHeight − 15.5 and meets the
        // arcs.
        var offsetA = (float)Math.Sqrt(cornerRadius * cornerRadius -
                           Math.Pow(cornerRadius - goalLine, 2));

        // goal lines
        DrawLine(canvas, (offsetx + goalLine, offsety + (cornerRadius - offsetA)), (offsetx + goalLine, offsety + (fieldHeight - cornerRadius + offsetA)));
        DrawLine(canvas, (offsetx + fieldWidth - goalLine, offsety + (cornerRadius - offsetA)), (offsetx + fieldWidth - goalLine, offsety + (fieldHeight - cornerRadius + offsetA)));

        // blue lines
        var (blue1, blue2) = GetBlueLine(goalLine, fieldWidth, m2pix);

        DrawLine(canvas, (offsetx + blue1, offsety + 0), (offsetx + blue1, offsety + fieldHeight));
        DrawLine(canvas, (offsetx + blue2, offsety + 0), (offsetx + blue2, offsety + fieldHeight));

        float centerCircleRadius = CircleRadius * m2pix;

        // center circle
        var centerCircle = new SKPath();
        centerCircle.AddCircle(
            offsetx + centerX, offsety + centerY,
            centerCircleRadius,
            SKPathDirection.Clockwise);
        DrawCurve(canvas, centerCircle, 40);

        // Running index into SnapPoints; each helper returns its count so that the indices stay
        // contiguous.
        int ptIndex = 0;

        // face off lines
        float horizontalOffset = FaceOffVertical * m2pix;
        float verticalOffset = EndZoneFaceOffCircleHorizontalOffset * m2pix;

        ptIndex += AddFaceOffCircle(canvas, offsetx, offsety, verticalOffset, centerY - horizontalOffset, m2pix, ptIndex);
        ptIndex += AddFaceOffCircle(canvas, offsetx, offsety, verticalOffset, centerY + horizontalOffset, m2pix, ptIndex);
        ptIndex += AddFaceOffCircle(canvas, offsetx, offsety, fieldWidth - verticalOffset, centerY - horizontalOffset, m2pix, ptIndex);
        ptIndex += AddFaceOffCircle(canvas, offsetx, offsety, fieldWidth - verticalOffset, centerY + horizontalOffset, m2pix, ptIndex);
        ptIndex += AddGoalLines(canvas, offsetx, offsety, goalLine, centerY, fieldWidth, m2pix, ptIndex);

        // Ends of the two goal lines where they meet the corner arcs.
        SnapPoints[ptIndex++] = (goalLine, cornerRadius - offsetA);
        SnapPoints[ptIndex++] = (fieldWidth - goalLine, cornerRadius - offsetA);
        SnapPoints[ptIndex++] = (goalLine, fieldHeight - cornerRadius + offsetA);
        SnapPoints[ptIndex++] = (fieldWidth - goalLine, fieldHeight - cornerRadius + offsetA);

        // Center spot, both ends of the center line and the four compass points of the center
        // circle.
        SnapPoints[ptIndex++] = (centerX, centerY);
        SnapPoints[ptIndex++] = (centerX, 0);
        SnapPoints[ptIndex++] = (centerX, fieldHeight);
        SnapPoints[ptIndex++] = (centerX, centerY - centerCircleRadius);
        SnapPoints[ptIndex++] = (centerX - centerCircleRadius, centerY);
        SnapPoints[ptIndex++] = (centerX, centerY + centerCircleRadius);
        SnapPoints[ptIndex++] = (centerX + centerCircleRadius, centerY);

        SnapPoints[ptIndex++] = (blue1, 0);
        SnapPoints[ptIndex++] = (blue1, fieldHeight);
        SnapPoints[ptIndex++] = (blue2, 0);
        SnapPoints[ptIndex++] = (blue2, fieldHeight);

        float neutralOffset = FaceOffNeutralSpotHorizontalOffset * m2pix;

        // neutralOffset is added at blue1 and subtracted at blue2, so these spots sit between the
        // blue lines, at the same y as the end-zone circles.
        SnapPoints[ptIndex++] = (blue1 + neutralOffset, centerY - horizontalOffset);
        SnapPoints[ptIndex++] = (blue1 + neutralOffset, centerY + horizontalOffset);
        SnapPoints[ptIndex++] = (blue2 - neutralOffset, centerY - horizontalOffset);
        SnapPoints[ptIndex++] = (blue2 - neutralOffset, centerY + horizontalOffset);

        // ptIndex is now the total count: IIHF gives 20 + 4 + 19 = 43, NHL 20 + 12 + 19 = 51.
        DrawSnapPoints(canvas, ptIndex, offsetx, offsety);
    }
}
