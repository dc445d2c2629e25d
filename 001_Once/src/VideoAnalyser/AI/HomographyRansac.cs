using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.AI;

/// <summary>
/// RANSAC over detected keypoints: the homography from terrain snap points to frame pixels that the
/// most detections agree with, and which detections those are.
/// </summary>
public static class HomographyRansac
{
    /// <param name="detections">frame-pixel detections; each names its snap point by TemplateIndex</param>
    /// <param name="templatePoints">the terrain's snap points, indexed by TemplateIndex</param>
    /// <param name="iterations">random four-point samples tried</param>
    /// <param name="threshold">the largest reprojection distance, in frame pixels, of an inlier</param>
    /// <param name="seed">seed of the sampling, so a frame always gives the same answer</param>
    /// <returns>the homography (null when none was found) and per detection whether it is an inlier</returns>
    public static (double[]? Homography, bool[] InlierMask) Estimate(DetectedKeypoint[] detections,
        (double x, double y)[] templatePoints, int iterations, double threshold, int seed)
    {
        var src = new List<(double x, double y)>();
        var dst = new List<(double x, double y)>();
        var index = new List<int>();
        for (int i = 0; i < detections.Length; i++)
        {
            var d = detections[i];
            if (d.TemplateIndex < 0 || d.TemplateIndex >= templatePoints.Length) continue;
            src.Add(templatePoints[d.TemplateIndex]);
            dst.Add((d.X, d.Y));
            index.Add(i);
        }

        var mask = new bool[detections.Length];
        if (src.Count < 4)
            return (null, mask);

        var random = new Random(seed);
        var sampleSrc = new (double x, double y)[4];
        var sampleDst = new (double x, double y)[4];
        double[]? best = null;
        int bestCount = 0;
        double bestError = double.MaxValue;
        for (int it = 0; it < iterations; it++)
        {
            // four distinct detections
            int a = random.Next(src.Count), b, c, e;
            do b = random.Next(src.Count); while (b == a);
            do c = random.Next(src.Count); while (c == a || c == b);
            do e = random.Next(src.Count); while (e == a || e == b || e == c);
            int k = 0;
            foreach (var s in new[] { a, b, c, e })
            {
                sampleSrc[k] = src[s];
                sampleDst[k++] = dst[s];
            }
            var h = Homography.Fit(sampleSrc, sampleDst);
            if (h is null) continue;
            var (count, error) = Score(h, src, dst, threshold, null);
            if (count > bestCount || count == bestCount && error < bestError)
            {
                best = h;
                bestCount = count;
                bestError = error;
            }
        }
        if (best is null)
            return (null, mask);

        // The winner is refitted on all its inliers, and the inliers are taken again from the refit.
        var inliers = new bool[src.Count];
        Score(best, src, dst, threshold, inliers);
        var refit = Homography.Fit(src.Where((_, i) => inliers[i]).ToArray(), dst.Where((_, i) => inliers[i]).ToArray());
        if (refit is not null && Score(refit, src, dst, threshold, null).count >= bestCount)
            best = refit;
        Score(best, src, dst, threshold, inliers);
        for (int i = 0; i < src.Count; i++)
            mask[index[i]] = inliers[i];
        return (best, mask);
    }

    private static (int count, double error) Score(double[] h, List<(double x, double y)> src, List<(double x, double y)> dst,
        double threshold, bool[]? inliers)
    {
        int count = 0;
        double error = 0;
        for (int i = 0; i < src.Count; i++)
        {
            var p = Homography.Apply(h, src[i]);
            double distance = Math.Sqrt((p.x - dst[i].x) * (p.x - dst[i].x) + (p.y - dst[i].y) * (p.y - dst[i].y));
            bool inlier = distance <= threshold;
            if (inliers is not null) inliers[i] = inlier;
            if (!inlier) continue;
            count++;
            error += distance;
        }
        return (count, error);
    }
}
