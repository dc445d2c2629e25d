using System.Collections.Generic;
using SkiaSharp;

namespace Once.Drawing.Tracking;

/// <summary>A symbol whose points can follow tracked targets in the video.</summary>
public interface ITrackable
{
    IReadOnlyList<TrackedTarget> TrackedTargets { get; }
    /// <summary>Where on the tracked box (fractions) the symbol sits.</summary>
    SKPoint TrackBoxAnchor { get; }
    /// <summary>Where a tether to the symbol attaches.</summary>
    SKPoint TetherPoint { get; }
    /// <summary>The relative size of the region to track, or null for the default.</summary>
    SKSize? TrackRegionSize(float canvasAspect);
    SKPoint TrackProbeAnchor(float regionHeight);
    /// <summary>The offset kept after the first track of a stored box.</summary>
    SKPoint OffsetAfterFirstTrack(SKRect stored, SKPoint measured);
}
