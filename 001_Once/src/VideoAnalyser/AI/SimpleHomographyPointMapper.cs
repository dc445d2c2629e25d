using System;
using System.Collections.Generic;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// One moment's field mapping: the homography learned from video points ([0;1] of the frame) to
/// terrain points (meters), with the pairs it was learned from.
/// </summary>
public class SimpleHomographyPointMapper
{
    private double[]? _toTerrain;
    private double[]? _toVideo;

    /// <summary>The pairs of the last successful LearnMapping.</summary>
    public IReadOnlyList<(double videoX, double videoY, double terrainX, double terrainY)> Pairs { get; private set; }
        = Array.Empty<(double, double, double, double)>();

    /// <summary>
    /// Learns the mapping from the pairs at equal indexes (a longer list's extra points are not
    /// paired). Returns null on success, else a label key saying why no mapping was learned; the
    /// mapper is then left as it was.
    /// </summary>
    public string? LearnMapping((double x, double y)[] videoPoints, (double x, double y)[] terrainPoints)
    {
        int n = Math.Min(videoPoints.Length, terrainPoints.Length);
        if (n < 4)
            return "FieldMapping_RequireAtLeast4Correspondences";
        var h = Homography.Fit(videoPoints, terrainPoints);
        if (h is null)
            return "FieldMapping_DegenerateCorrespondences";
        _toTerrain = h;
        _toVideo = Homography.Invert(h);
        var pairs = new (double, double, double, double)[n];
        for (int i = 0; i < n; i++)
            pairs[i] = (videoPoints[i].x, videoPoints[i].y, terrainPoints[i].x, terrainPoints[i].y);
        Pairs = pairs;
        return null;
    }

    /// <summary>Video point ([0;1]) to terrain meters.</summary>
    public (double, double) TransformPoint((double x, double y) videoPoint)
        => _toTerrain is null ? (double.NaN, double.NaN) : Homography.Apply(_toTerrain, videoPoint);

    /// <summary>Terrain meters to video point ([0;1]).</summary>
    public (double, double) InverseTransformPoint((double x, double y) terrainPoint)
        => _toVideo is null ? (double.NaN, double.NaN) : Homography.Apply(_toVideo, terrainPoint);

    /// <summary>Which side of the horizon a terrain point lies on (see Homography.Depth).</summary>
    internal double InverseDepth((double x, double y) terrainPoint) => _toVideo is null ? double.NaN : Homography.Depth(_toVideo, terrainPoint);
}
