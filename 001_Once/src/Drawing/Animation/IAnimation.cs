/*
 * Describes a keyframed motion that maps a clock, read according to its TimeReference, to a
 * position derived from a base point.
 */
using System.Collections.Generic;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Animation;

/// <summary>Whose clock an animation reads.</summary>
public enum TimeReference { Video, VideoAbsolute, SceneLocal }

/// <summary>How a symbol moves across the timeline.</summary>
public interface IAnimation
{
    TimeReference TimeReference { get; }
    IReadOnlyList<KeyFrame> Frames { get; }
    IAnimation Clone();
    SKPoint GetPosition(double clock, SKPoint basePosition);
    TimelineWindow? DataExtent(double frameSeconds);

    /// <summary>
    /// These default members pass the interface to AnimationBase's static helpers.
    /// </summary>
    bool Moves() => AnimationBase.Moves(this);
    bool TerrainPoint(double clock, out SKPoint terrain) => AnimationBase.TerrainPoint(this, clock, out terrain);
}
