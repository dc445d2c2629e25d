using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.UI.Views.Draw;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The basic timeline laid over the player's seek bar: a dot for every drawing, pause and field
/// mapping time, in the marker's colour, at the seek bar's x for that time. Its static rules
/// (marker colours, snapping, the pause a seek lands on) serve the seek bar and the canvas too.
/// </summary>
public sealed class BasicTimelineOverlay : Control, IDisposable
{
    /// <summary>How near (in share of the seek bar's range) a seek must come to a marker to snap to it.</summary>
    private const double SnapShare = 0.01;
    /// <summary>How near (in seconds) a click must fall to a pause to set the playhead on it.</summary>
    private const double PauseNearSeconds = 0.25;
    private const double DotRadius = 3.5;

    private const string StaticColour = "#FFA726";
    private const string DynamicColour = "#29B6F6";
    private const string PauseColour = "#FFFFFF";
    private const string EmptyPauseColour = "#9E9E9E";
    private const string OpenPauseColour = "#23D186";

    /// <summary>The seek bar's track in this overlay's coordinates: the times at its two ends and their x.</summary>
    public readonly record struct SeekBarAxis(double MinTime, double MaxTime, double MinX, double MaxX)
    {
        public double XOf(double time) => MinX + (time - MinTime) / (MaxTime - MinTime) * (MaxX - MinX);
    }

    private Func<IEnumerable<(double Time, string Text, string Colour)>>? _markers;
    private Func<SeekBarAxis?>? _axis;

    public BasicTimelineOverlay(Func<IEnumerable<(double Time, string Text, string Colour)>> markers, Func<SeekBarAxis?> axis)
    {
        _markers = markers;
        _axis = axis;
        IsHitTestVisible = false;
    }

    /// <summary>Draws the markers again, as the document and the seek bar have them now.</summary>
    public void Refresh() => InvalidateVisual();

    public void Dispose()
    {
        _markers = null;
        _axis = null;
    }

    public override void Render(DrawingContext context)
    {
        if (_axis?.Invoke() is not { } axis || _markers is null || !(axis.MaxTime > axis.MinTime)) return;
        double y = Bounds.Height / 2;
        foreach (var (time, _, colour) in _markers())
        {
            if (time < axis.MinTime || time > axis.MaxTime) continue;
            var brush = new SolidColorBrush(Color.TryParse(colour, out var parsed) ? parsed : Colors.White);
            context.DrawEllipse(brush, null, new Point(axis.XOf(time), y), DotRadius, DotRadius);
        }
    }

    /// <summary>The colour of a drawing marker: the open pause's colour over a pause's over the drawings' kind.</summary>
    public static string MarkerColour(int statics, int dynamics, bool inPause, bool openPause)
    {
        if (openPause) return OpenPauseColour;
        if (inPause) return statics + dynamics > 0 ? PauseColour : EmptyPauseColour;
        return dynamics > 0 ? DynamicColour : StaticColour;
    }

    /// <summary>The pause the basic timeline shows as open: the folding one while a fold runs, else the one at the playhead.</summary>
    public static Guid OpenPauseId(PauseInterval? atPlayhead, Guid foldingPauseId) =>
        foldingPauseId != Guid.Empty ? foldingPauseId : atPlayhead?.Id ?? Guid.Empty;

    /// <summary>The pause nearest to <paramref name="videoSeconds"/>, if one lies within <see cref="PauseNearSeconds"/>.</summary>
    public static PauseInterval? PauseNear(IReadOnlyList<PauseInterval> pauses, double videoSeconds) =>
        pauses.Where(pause => Math.Abs(pause.Video - videoSeconds) <= PauseNearSeconds)
              .OrderBy(pause => Math.Abs(pause.Video - videoSeconds))
              .FirstOrDefault();

    /// <summary>Where the playhead lands in the scene (the action's window) from a time outside it: its nearer end.</summary>
    public static double? PlayheadInScene(double video, (double Start, double End) scene, double frameSeconds)
    {
        if (scene.End < scene.Start) return null;
        return Math.Clamp(video, scene.Start, scene.End);
    }

    /// <summary>The pause a seek to <paramref name="clip"/> lands on, or null.</summary>
    public static PauseInterval? SeekLandingPause(PauseTimeline pauses, double clip) => pauses.At(clip);

    /// <summary>The marker time a raw seek snaps to: the nearest one inside the bar's range and within the snap distance.</summary>
    public static double? SeekSnapTarget(IEnumerable<double> snapTimes, double raw, double minTime, double maxTime)
    {
        if (!(maxTime > minTime)) return null;
        double reach = (maxTime - minTime) * SnapShare;
        double? best = null;
        foreach (double time in snapTimes)
        {
            if (time < minTime || time > maxTime || Math.Abs(time - raw) > reach) continue;
            if (best is null || Math.Abs(time - raw) < Math.Abs(best.Value - raw)) best = time;
        }
        return best;
    }

    /// <summary>A snapped seek time, moved onto the start of the pause it falls in.</summary>
    public static double SeekSnapTime(PauseTimeline pauses, double target) => pauses.At(target)?.Video ?? target;

    /// <summary>The stored dock height, held between the least height and the share of the view it may take.</summary>
    public static double ClampTimelineDockHeight(double stored, double viewHeight)
    {
        double max = Math.Max(DrawView.TimelineDockMinPx, viewHeight * DrawView.TimelineDockMaxShare);
        return Math.Clamp(double.IsFinite(stored) ? stored : DrawView.TimelineDockDefaultPx, DrawView.TimelineDockMinPx, max);
    }
}
