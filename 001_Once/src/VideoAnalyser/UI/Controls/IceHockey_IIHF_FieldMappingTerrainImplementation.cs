/*
 * IIHF-sized rink variant whose width and height may vary within the given ranges. It supplies
 * fixed marking measures in meters and a corner radius that grows with rink height. Its goal area
 * is drawn as two half-circles, and its blue lines split the span between the goal lines into
 * thirds.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal class IceHockey_IIHF_FieldMappingTerrainImplementation : IceHockey_FieldMappingTerrainImplementation
{
    public override double FieldMinWidth { get => 56; }

    public override double FieldMaxWidth { get => 61; }

    public override double FieldDefaultWidth { get => 60; }

    public override double FieldMinHeight { get => 26; }

    public override double FieldMaxHeight { get => 30; }

    public override double FieldDefaultHeight { get => 30; }

    public override bool IsFieldSizeDynamic => true;

    // goal line
    internal override float GolaLine => 4.0f;

    // center
    internal override float CircleRadius => 4.5f;
    internal override float FaceOffVertical => 7.0f;
    internal override float FaceOffNeutralSpotHorizontalOffset => 1.5f;

    // end zone goal lines
    internal override float EndZoneFaceOffCircleHorizontalOffset => 10f;
    internal override float EndZoneFaceOffCircleInnerLineHorizontalOffset => 0.6f;
    internal override float EndZoneFaceOffCircleInnerLineVerticalOffset => 0.25f;
    internal override float EndZoneFaceOffCircleInnerLineWidth => 1.20f;
    internal override float EndZoneFaceOffCircleInnerLineHeight => 0.9f;
    internal override float EndZoneFaceOffCircleOuterLineHorizontalOffset => 0.85f;
    internal override float EndZoneFaceOffCircleOuterLineVerticalOffset => 4.42f;
    internal override float EndZoneFaceOffCircleOuterLineLength => 0.6f;

    /// <summary>
    /// Linear interpolation from 7 m at FieldMinHeight to 8.5 m at FieldMaxHeight; height 28 gives
    /// 7 + 1.5 × (2 / 4) = 7.75 m. Heights outside 26–30 extrapolate along the same line because
    /// nothing clamps them.
    /// </summary>
    internal override float GetCornerRadius(float height)
    {
        float cornerRadiusMin = 7;
        float cornerRadiusMax = 8.5f;

        var sizeRange = (float)(FieldMaxHeight - FieldMinHeight);
        var sizeOffsetFromMin = (float)(height - FieldMinHeight);
        return cornerRadiusMin + (cornerRadiusMax - cornerRadiusMin) * (sizeOffsetFromMin / sizeRange);
    }

    internal override int AddGoalLines(
        SKCanvas canvas, 
        float offsetx, 
        float offsety, 
        float goalLine,
        float centerY, 
        float fieldWidth, 
        float m2pix, 
        int ptIndex)
    {
        // Left goal crease
        float creaseRadius = 1.8f * m2pix;
        // The bounding square is 2 × creaseRadius wide, and its Location centers it on the goal
        // line at centerY; a 270° start with a 180° sweep draws the half that bulges toward the
        // rink center.
        var creaseRect = new SKRect(-creaseRadius, -creaseRadius, creaseRadius, creaseRadius);
        var leftCrease = new SKPath();
        creaseRect.Location = new SKPoint(offsetx + goalLine - creaseRadius, offsety + centerY - creaseRadius);
        leftCrease.AddArc(creaseRect, 270, 180);
        DrawCurve(canvas, leftCrease, 15);
        int index = ptIndex;
        SnapPoints[index++] = (goalLine, centerY - creaseRadius);
        SnapPoints[index++] = (goalLine, centerY + creaseRadius);

        // Right goal crease
        var rightCrease = new SKPath();
        creaseRect.Location = new SKPoint(offsetx + fieldWidth - goalLine - creaseRadius, offsety + centerY - creaseRadius);
        // Starting at 90° and sweeping 180° draws the left-hand half, mirroring the left crease
        // toward the center.
        rightCrease.AddArc(creaseRect, 90, 180);
        DrawCurve(canvas, rightCrease, 15);
        SnapPoints[index++] = (fieldWidth - goalLine, centerY - creaseRadius);
        SnapPoints[index++] = (fieldWidth - goalLine, centerY + creaseRadius);

        // Four snap points were written: the top and bottom ends of each crease on its goal line.
        return 4;
    }

    internal override (float blue1, float blue2) GetBlueLine(float goalLine, float fieldWidth, float m2pix)
    {
        // For a 60 m rink, fieldWidth is 720 px and goalLine 48 px, so (720 − 96) / 3 = 208 and
        // the blue lines fall at 256 and 464 px.
        var oneThirdDistance = (fieldWidth - goalLine * 2.0f) / 3f;
        var blue1 = goalLine + oneThirdDistance;
        var blue2 = blue1 + oneThirdDistance;

        return (blue1, blue2);
    }
}
