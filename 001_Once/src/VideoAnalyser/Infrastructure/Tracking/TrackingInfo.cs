using SkiaSharp;

namespace Once.VideoAnalyser.Infrastructure.Tracking;

/// <summary>One tracked bounding box of a legacy drawing element (offset and size, in video pixels).</summary>
public class TrackingInfo
{
    public SKPoint BoundingBoxOffset { get; set; }
    public SKSize BoundingBoxSize { get; set; }
}
