/*
 * NHL-sized rink variant with a fixed size and a fixed corner radius. Besides the shared drawing,
 * its AddGoalLines draws a rounded shape at each goal and two slanted lines from the end boards to
 * each goal line, writing twelve snap points. Its blue lines sit a fixed distance either side of
 * center.
 */
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal class IceHockey_NHL_FieldMappingTerrainImplementation : IceHockey_FieldMappingTerrainImplementation
{
    public override double FieldMinWidth { get => 60; }

    public override double FieldMaxWidth { get => 61; }

    public override double FieldDefaultWidth => 60.96;

    public override double FieldMinHeight => 25;

    public override double FieldMaxHeight => 26;

    public override double FieldDefaultHeight => 25.908;

    public override bool IsFieldSizeDynamic => false;

    // goal line
    internal override float GolaLine => 3.3528f;

    // center
    internal override float CircleRadius => 4.572f;
    internal override float FaceOffVertical => 6.7056f;
    internal override float FaceOffNeutralSpotHorizontalOffset => 1.524f;

    // end zone goal lines
    internal override float EndZoneFaceOffCircleHorizontalOffset => 9.4488f;
    internal override float EndZoneFaceOffCircleInnerLineHorizontalOffset => 0.508f;
    internal override float EndZoneFaceOffCircleInnerLineVerticalOffset => 0.2794f;
    internal override float EndZoneFaceOffCircleInnerLineWidth => 1.1684f;
    internal override float EndZoneFaceOffCircleInnerLineHeight => 0.9906f;
    internal override float EndZoneFaceOffCircleOuterLineHorizontalOffset => 0.8763f;
    internal override float EndZoneFaceOffCircleOuterLineVerticalOffset => 4.49f;
    internal override float EndZoneFaceOffCircleOuterLineLength => 0.6096f;

    /// <summary>
    /// Returns 8.5344 m whatever the height, i.e. about 102.41 px at 12 px per meter.
    /// </summary>
    internal override float GetCornerRadius(float height)
    {
        return 8.5344f;
    }

    /// <summary>
    /// Positions are pixels from the rink's top-left corner; offsetx/offsety are added only for
    /// drawing, not for snap points.
    /// </summary>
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
        // goal net dimensions in terms of meters
        float netDepth = 0.4572f / 2;
        // The values are halved because the arc's bounding rect extends by ± each from its center:
        // 0.2286 m in x and 1.2192 m in y.
        float netWidth = 2.4384f / 2;
        float crossBarOffset = 3.3528f;
        float postOffset = 1.3716f;
        float cornerRadiusOffset = 4.2672f;

        // to pixel
        float scaledGoalLine = postOffset * m2pix;
        float scaledNetDepth = netDepth * m2pix;
        float scaledNetWidth = netWidth * m2pix;
        float offsetYLeft = crossBarOffset * m2pix;
        float offsetYRight = cornerRadiusOffset * m2pix;

        //left goal net
        var creaseRect = new SKRect(-scaledNetDepth, -scaledNetWidth, scaledNetDepth, scaledNetWidth);
        var leftCrease = new SKPath();
        creaseRect.Location = new SKPoint(offsetx + goalLine + scaledGoalLine - scaledNetDepth, offsety + centerY - scaledNetWidth);
        leftCrease.AddArc(creaseRect, 270, 180);
        DrawCurve(canvas, leftCrease, 15);
        DrawLine(canvas, (offsetx + goalLine, offsety + centerY - scaledNetWidth), (offsetx + goalLine + scaledGoalLine, offsety + centerY - scaledNetWidth));
        DrawLine(canvas, (offsetx + goalLine, offsety + centerY + scaledNetWidth), (offsetx + goalLine + scaledGoalLine, offsety + centerY + scaledNetWidth));
        int index = ptIndex;
        SnapPoints[index++] = (goalLine, centerY - scaledNetWidth);
        SnapPoints[index++] = (goalLine, centerY + scaledNetWidth);

        // left goal line
        DrawLine(canvas, (offsetx, offsety + centerY - offsetYRight), (offsetx + goalLine, offsety + centerY - offsetYLeft));
        DrawLine(canvas, (offsetx, offsety + centerY + offsetYRight), (offsetx + goalLine, offsety + centerY + offsetYLeft));
        SnapPoints[index++] = (0, centerY - offsetYRight);
        SnapPoints[index++] = (0, centerY + offsetYRight);
        SnapPoints[index++] = (goalLine, centerY - offsetYLeft);
        SnapPoints[index++] = (goalLine, centerY + offsetYLeft);

        //right goal net
        leftCrease = new SKPath();
        // Mirrored: the rect is centered at fieldWidth − goalLine − postOffset, and the 90°/180°
        // arc bulges toward the rink center.
        creaseRect.Location = new SKPoint(offsetx + fieldWidth - goalLine - scaledGoalLine - scaledNetDepth, offsety + centerY - scaledNetWidth);
        leftCrease.AddArc(creaseRect, 90, 180);
        DrawCurve(canvas, leftCrease, 15);
        DrawLine(canvas, (offsetx + fieldWidth - goalLine, offsety + centerY - scaledNetWidth), (offsetx + fieldWidth - goalLine - scaledGoalLine, offsety + centerY - scaledNetWidth));
        DrawLine(canvas, (offsetx + fieldWidth - goalLine, offsety + centerY + scaledNetWidth), (offsetx + fieldWidth - goalLine - scaledGoalLine, offsety + centerY + scaledNetWidth));
        SnapPoints[index++] = (fieldWidth - goalLine, centerY - scaledNetWidth);
        SnapPoints[index++] = (fieldWidth - goalLine, centerY + scaledNetWidth);

        // right goal line
        DrawLine(canvas, (offsetx + fieldWidth, offsety + centerY - offsetYRight), (offsetx + fieldWidth - goalLine, offsety + centerY - offsetYLeft));
        DrawLine(canvas, (offsetx + fieldWidth, offsety + centerY + offsetYRight), (offsetx + fieldWidth - goalLine, offsety + centerY + offsetYLeft));
        SnapPoints[index++] = (fieldWidth, centerY - offsetYRight);
        SnapPoints[index++] = (fieldWidth, centerY + offsetYRight);
        SnapPoints[index++] = (fieldWidth - goalLine, centerY - offsetYLeft);
        SnapPoints[index++] = (fieldWidth - goalLine, centerY + offsetYLeft);

        // Evaluates to 12: two net points and four slanted-line points per side, matching the
        // writes above so that DrawTerrain's next index follows on.
        return index - ptIndex;
    }

    internal override (float blue1, float blue2) GetBlueLine(float goalLine, float fieldWidth, float m2pix)
    {
        // Blue lines sit 7.62 m either side of center, independent of goalLine; for the default
        // 60.96 m width, centerX = 365.76 px, giving 274.32 and 457.2 px.
        var centerX = fieldWidth / 2;
        var blueLineOffset = 7.62f * m2pix;
        var blue1 = centerX - blueLineOffset;
        var blue2 = centerX + blueLineOffset;

        return (blue1, blue2);
    }
}
