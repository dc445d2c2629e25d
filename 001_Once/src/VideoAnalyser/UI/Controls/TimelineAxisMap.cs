using System;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// A read-only mapping between project time and horizontal pixel position.
/// </summary>
internal sealed record TimelineAxisMap(
    Func<double, double> TimeToX,
    Func<double, double> XToTime,
    Func<Guid, double, double?> PauseLengthAt,
    double VideoPixelsPerSecond,
    double PausePixelsPerSecond,
    (double Start, double End)? AfterPause = null,
    bool AxisFromRail = false)
{
    /// <summary>
    /// Edit-time scale. Falls back to <see cref="VideoPixelsPerSecond"/> when no pause width is
    /// resolved.
    /// </summary>
    public double EditPixelsPerSecond =>
        PausePixelsPerSecond > 0 ? PausePixelsPerSecond : VideoPixelsPerSecond;
}
