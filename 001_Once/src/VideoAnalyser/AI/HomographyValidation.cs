using System;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// Whether a learned mapping can stand for the field: the whole field rectangle (in terrain meters,
/// past the terrain's margin offsetX, offsetY) must lie on one side of the camera's horizon (else it
/// would wrap through infinity), and the points it was learned from must agree with it.
/// </summary>
public static class HomographyValidation
{
    /// <summary>Null when the mapping is usable, else a label key saying why not.</summary>
    public static string? Validate(SimpleHomographyPointMapper mapper, (double x, double y)[] videoPoints,
        (double x, double y)[] terrainPoints, double fieldWidth, double fieldHeight, double offsetX, double offsetY)
    {
        double right = offsetX + fieldWidth, bottom = offsetY + fieldHeight;
        var corners = new (double, double)[] { (offsetX, offsetY), (right, offsetY), (right, bottom), (offsetX, bottom) };
        double side = Math.Sign(mapper.InverseDepth(corners[0]));
        foreach (var corner in corners)
        {
            var depth = mapper.InverseDepth(corner);
            if (!double.IsFinite(depth) || Math.Sign(depth) != side || side == 0)
                return "FieldMapping_Validation_FieldBeyondHorizon";
        }

        // The mean distance, in meters, between each terrain point and where its video point maps;
        // up to 3% of the field diagonal (at least 1 m) is accepted.
        int n = Math.Min(videoPoints.Length, terrainPoints.Length);
        double error = 0;
        for (int i = 0; i < n; i++)
        {
            var (x, y) = mapper.TransformPoint(videoPoints[i]);
            error += Math.Sqrt((x - terrainPoints[i].x) * (x - terrainPoints[i].x) + (y - terrainPoints[i].y) * (y - terrainPoints[i].y));
        }
        double tolerance = Math.Max(1.0, 0.03 * Math.Sqrt(fieldWidth * fieldWidth + fieldHeight * fieldHeight));
        if (n > 0 && !(error / n <= tolerance))
            return "FieldMapping_Validation_PointsDoNotFit";
        return null;
    }
}
