using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Rendering;
using Once.Drawing.Tracking;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Live tracking: the <c>ITrackable</c> consumer. A tracking run finds the symbol's targets via
/// <c>ITrackable.TrackedTargets</c> and applies the result through the setters those targets carry.
///
/// Writes keyframe animations only. A symbol's own auto pause at the run's start is left for the
/// run; a failed run puts it back.
///
/// The window extends 7 s past its start while the video has the time, bounded by the action's end.
/// </summary>
public partial class DrawingCanvasControl
{
    /// <summary>
    /// The symbol tracked with keyframed animations of its targets: rejected while a run is already
    /// going, when the symbol may not be tracked or carries no writable target; else the video runs
    /// with a cancellable progress until every target is tracked or the user stops.
    /// True once keyframes were applied.
    /// </summary>
    private async Task<bool> TrackSymbolAsync(DrawingSymbol symbol)
    {
        if (_trackingInProgress)
        {
            NewLog.Info("Live track: a run is already going.");
            return false;
        }

        if (!Gate.CanTrack(symbol))
        {
            NewLog.Info($"Live track: {symbol.GetType().Name} is not licensed for tracking.");
            return false;
        }

        if (FieldMappingBlocksRun("Live track"))
        {
            return false;
        }

        CancelDrags();

        if (symbol is not ITrackable trackable)
        {
            NewLog.Info($"Live track: selected symbol is {symbol?.GetType().Name ?? "none"} - not trackable.");
            return false;
        }

        var targets = trackable.TrackedTargets.Where(target => target.SetAnimation != null).ToList();
        if (targets.Count == 0)
        {
            NewLog.Info("Live track: no writable targets.");
            return false;
        }

        // A symbol that needs terrain also maps the tracked span on the action's field mapper.
        // Supplementary: without a mapper on the open video tracking runs unchanged.
        var fieldToMap = SymbolBar.NeedsTerrain(symbol) ? DVM?.CurrentVideoAction?.DBVideoAction?.FieldMapper : null;
        if (fieldToMap?.TemporalPointMapper is null)
        {
            fieldToMap = null;
        }

        // The playhead stops before the range is cut.
        var startTime = StopPlayheadForRun();

        // The frame on screen when the run begins.
        var startFrame = VideoFrameAsSkia;
        var startFrameTime = CurrentVideoTime;

        // The window runs to 7 s past its start while the action lasts that long.
        var endTime = Math.Min(startTime + 7.0, CurrentActionEndTime);
        if (endTime - startTime < 0.1)
        {
            NewLog.Info($"Live track: window too short (from={startTime:F3} to={endTime:F3}).");
            return false;
        }

        NewLog.Info($"Live track: START {symbol.GetType().Name} targets={targets.Count}");
        _trackingInProgress = true;
        InvalidateVisual();

        // The run's live window, grown on every tracked frame for the timeline's overlay.
        _runDone = (symbol, startTime, startTime);

        (Action<double> ShowProgress, Action Dismiss)? ui = null;
        var applied = false;
        TerrainMapSource.Result? mapping = null;
        object? pauseBack = null;
        try
        {
            SetTimelineWindowsBusy(true);
            using var cancellation = new CancellationTokenSource();
            ui = ShowTrackingProgress?.Invoke(cancellation);

            var video = await ResolvedVideoAsync();
            if (cancellation.IsCancellationRequested)
            {
                NewLog.Info("Live track: cancelled, nothing applied.");
                return false;
            }

            // The detector's boxes in the start frame, only when that frame is the one the range
            // opens at.
            IReadOnlyList<(int X, int Y, int Width, int Height)> boxes = Array.Empty<(int X, int Y, int Width, int Height)>();
            // The start frame's boxes are only trusted when the on-screen frame lies within
            // Pauses.AtTolerance of the range start; otherwise boxes stays empty and each target
            // falls back to its own box size.
            if (startFrame != null && Math.Abs(startFrameTime - startTime) <= Pauses.AtTolerance)
            {
                // The field is copied to a local before Task.Run so the background work sees one
                // snapshot of the known boxes.
                var known = _knownBoxes;
                boxes = await Task.Run(() => BoxesFor(known, startFrame, startFrameTime));
                NewLog.Info($"Live track: {boxes.Count} player(s) in the start frame");
            }
            else
            {
                NewLog.Info($"Live track: start frame not shown (t={startFrameTime:F3}), own box sizes");
            }

            // Captured before any change, including the auto pause drop below, so both the undo
            // entry and every rollback return to the state before the run.
            var beforeTracking = _undo.Capture();

            // Mapping takes one progress share only when the field can be automapped and the span
            // is not already covered; a covered span still runs MapSpanAsync but adds no share to
            // the bar.
            var mapShare = fieldToMap != null && FieldMappingToTerrainControl.CanAutomap(fieldToMap.Type)
                           && !SpanCovered(fieldToMap, startTime, endTime) ? 1 : 0;
            // Progress is split into equal shares: for example three targets plus a mapping share
            // gives four, so finishing the map shows 25% and each target adds another 25%.
            var shares = targets.Count + mapShare;

            if (fieldToMap != null)
            {
                var mapProgress = new Progress<double>(share =>
                {
                    ui?.ShowProgress(share / shares);
                });
                try
                {
                    mapping = await MapSpanAsync(fieldToMap, video, startTime, endTime, cancellation.Token, mapProgress);
                }
                catch (OperationCanceledException)
                {
                    NewLog.Info("Live track: cancelled, nothing applied.");
                    return false;
                }

                if (mapping.Outcome == TerrainMapSource.Outcome.Cancelled || cancellation.IsCancellationRequested)
                {
                    NewLog.Info("Live track: cancelled, nothing applied.");
                    return false;
                }
            }

            var anchor = trackable.TrackBoxAnchor;

            var source = new LiveTrackSource(video, CurrentVideoSize);

            var landed = new List<(TrackedTarget Target, KeyframeAnimation Animation, double FirstTime, double LastTime, SKRect Region, SKPoint Anchor, SKRect Store, SKPoint Displacement, bool Rerun)>();
            var done = 0;

            var progress = new Progress<double>(share =>
            {
                // fill counts targets only, so the timeline overlay grows from the window start to
                // its end while the map share is left out.
                var fill = (done + share) / targets.Count;
                ui?.ShowProgress((mapShare + done + share) / shares);
                // The reference check keeps a late progress report from a closed run from writing
                // into a newer run's window, since _runDone is reset in the finally block.
                if (_runDone is { } run && ReferenceEquals(run.Item1, symbol))
                {
                    // Math.Max keeps the overlay from shrinking when a new target starts with
                    // share back at zero; for example a 7 s window with fill 0.5 extends to
                    // startTime + 3.5.
                    _runDone = (symbol, startTime, Math.Max(run.Item3, startTime + (Math.Clamp(fill, 0, 1) * (endTime - startTime))));
                    InvalidateVisual();
                }
            });

            // One region per target, computed up front; none where the target's box falls outside
            // the frame.
            var regions = targets.Select(target => TrackRegionFor(symbol, trackable, target, anchor, startTime, boxes)).ToList();

            // A symbol's own auto pause at the start is left for the run; a failure below puts the
            // pause back with the rest.
            pauseBack = beforeTracking;
            // From here a failure must undo the dropped pause, so pauseBack holds the snapshot
            // only when a pause was actually dropped.
            var dropped = _pauses.LeaveAutoPauseForRun(symbol, startTime, out var keptStart);
            pauseBack = dropped ? pauseBack : null;
            if (dropped)
            {
                // The engine was still parked at the held instant, where the playhead stopped for the run.
                if (_playhead.At.Pause > 0)
                {
                    PublishPlayhead(_playhead with { At = new TimelineTime(_playhead.At.Video, 0) }, PlayheadCommand.None, false);
                }

                NewLog.Info("Live track: the symbol's auto pause dropped at the start of the run");
                InvalidateVisual();
            }

            var cancelled = false;
            for (var i = 0; i < targets.Count; i++)
            {
                var target = targets[i];

                if (regions[i] is not { } found)
                {
                    NewLog.Info("Live track: the target's box is outside the video frame, skipped.");
                    // A skipped target still counts as done so the progress of later targets lines
                    // up with their share.
                    done++;
                    continue;
                }

                var (region, useAnchor, store, displacement, rerun) = found;

                IReadOnlyList<KeyFrame> tracked;
                try
                {
                    tracked = await source.Track(region, startTime, endTime, cancellation.Token, useAnchor, progress);
                }
                catch (OperationCanceledException)
                {
                    cancelled = true;
                    break;
                }

                if (cancellation.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                // Counted before the frame check so a target with too few frames still uses up its
                // progress share.
                done++;
                // At least two frames are needed for an animation that moves; a target with fewer
                // is left unchanged while the others can still land.
                if (tracked.Count < 2)
                {
                    NewLog.Info($"Live track produced {tracked.Count} frames (need >= 2).");
                    continue;
                }

                var animation = new KeyframeAnimation { Reference = TimeReference.VideoAbsolute };
                animation.Set(tracked);
                landed.Add((target, animation, tracked[0].Time, tracked[^1].Time, region, useAnchor, store, displacement, rerun));
            }

            // A cancel drops the whole run, including targets that already landed, so nothing is
            // applied partly.
            if (cancelled)
            {
                NewLog.Info("Live track: cancelled, nothing applied.");
                return false;
            }

            if (landed.Count == 0)
            {
                NewLog.Info("Live track: nothing landed.");
                return false;
            }

            try
            {
                ApplyTracking(symbol, trackable, landed, startTime, keptStart);
                // The undo entry is pushed only after applying succeeds, with the snapshot taken
                // before the pause was dropped, so one undo restores everything.
                _undo.Push("track", beforeTracking, false);
                applied = true;
            }
            catch (Exception ex)
            {
                // Applying may have changed several symbol properties before failing: put all of
                // it back so a failed track never leaves half a change behind.
                NewLog.Info($"Live track: applying the results failed, rolled back: {ex}");
                // Cleared so the finally block does not roll back a second time after this
                // rollback.
                pauseBack = null;
                _undo.Rollback(beforeTracking, "UNDO rollback", true);
                return false;
            }

            _sidebar.Update();
            InvalidateVisual();
        }
        catch (Exception ex)
        {
            NewLog.Info($"Live track: failed, nothing applied: {ex}");
        }
        finally
        {
            // Reset on every exit path, including the early returns inside try, so a later run is
            // not rejected.
            _trackingInProgress = false;
            _runDone = default;
            SetTimelineWindowsBusy(false);
            ui?.Dismiss();

            // A failed track must not leave the symbol's auto pause dropped.
            if (!applied && pauseBack is { } before)
            {
                _undo.Rollback(before, "Live track: nothing applied, the pause is back", true);
            }

            InvalidateVisual();
        }

        // The mapping outcome is announced only now the track applied and the run has closed.
        if (applied && fieldToMap is not null && mapping is not null)
        {
            await ShowMappingNoticeAsync("Toolbar_ToolTracking_Tooltip", tracked: true,
                fieldToMap, startTime, endTime, mapping);
        }

        return applied;
    }

    /// <summary>
    /// The search region for one target: its stored region placed at the target's current
    /// position when it has one (a re-run), else a box sized from the frame's detector boxes,
    /// or the player's own box under it. Null when the box falls outside the frame.
    /// </summary>
    private (SKRect Region, SKPoint Anchor, SKRect Store, SKPoint Displacement, bool Rerun)? TrackRegionFor(
        DrawingSymbol symbol,
        ITrackable trackable,
        TrackedTarget target,
        SKPoint anchor,
        double startTime,
        IReadOnlyList<(int X, int Y, int Width, int Height)> boxes)
    {
        // Without a last drawing context, the position is read at the run start.
        var now = _lastNewCtx != null ? symbol.MotionClockFor(_lastNewCtx) : startTime;
        var position = target.Position.GetPosition(now, target.BasePosition);

        // A stored region larger than 0.001 in both sides marks a re-run; it is placed at the
        // current position, and its stored region and zero displacement are returned unchanged.
        if (target.Region is { Width: > 0.001f, Height: > 0.001f } stored)
        {
            var (storedBox, storedAnchor) = TrackBox.FromStored(position, stored);
            if (TrackBox.ClipToFrame(storedBox, storedAnchor) is not { } storedClip)
            {
                return null;
            }

            return (storedClip.Item1, storedClip.Item2, stored, default, true);
        }

        var offset = EffectiveTargetOffset(symbol, target);
        var center = new SKPoint(position.X + offset.X, position.Y + offset.Y);
        var fromSymbol = new SKPoint(center.X - symbol.Position.X, center.Y - symbol.Position.Y);
        var frame = VideoFrameAsSkia;
        float frameWidth = frame?.Width ?? 0;
        float frameHeight = frame?.Height ?? 0;
        // The first sizing pass only gives a height for the probe anchor; the region is sized
        // again around the moved center, because the player's size can differ there.
        var probeHeight = TrackRegionSize(symbol, center, boxes, frameWidth, frameHeight, NewCanvasAspect).Item2;
        var probe = trackable.TrackProbeAnchor(probeHeight);
        // The target's offset from the symbol is carried over to the probe anchor, so the search
        // centers on the target and not on the symbol.
        center = new SKPoint(probe.X + fromSymbol.X, probe.Y + fromSymbol.Y);
        var (width, height) = TrackRegionSize(symbol, center, boxes, frameWidth, frameHeight, NewCanvasAspect);
        var box = TrackBox.Around(center, width, height, anchor);
        var anchored = new SKPoint(position.X + offset.X, position.Y + offset.Y);
        // A detector box under the center replaces the computed box, and the anchored point is
        // taken from that box so the displacement follows the player.
        if (PlayerBoxUnder(boxes, center, frameWidth, frameHeight) is { } playerBox)
        {
            box = playerBox;
            anchored = TrackBox.AnchoredPoint(box, anchor);
        }

        if (TrackBox.ClipToFrame(box, anchor) is not { } clip)
        {
            return null;
        }

        return (clip.Item1, clip.Item2, TrackBox.StoredRegion(box, anchor), TrackBox.Displacement(box, anchor, anchored), false);
    }

    /// <summary>
    /// Leaves the symbol's pause for the tracked data: a first run (no data yet) opens a window
    /// from the symbol's pause offset, the kept start or the pinned start up to <paramref name="end"/>;
    /// a re-run only extends the window's end. True for a first run.
    /// </summary>
    private bool LeavePauseForTracking(DrawingSymbol symbol, TimelineTime end, TimelineTime? start = null, bool firstTerrainRun = false)
    {
        // A terrain first run is forced to count as first even when the symbol already has data.
        var firstRun = firstTerrainRun || symbol.DataExtent(Pauses.FrameSeconds) is null;
        TimelineTime? pausedFrom = Pauses.HostOf(symbol) != null && symbol.Window.From.Pause > 0 ? symbol.Window.From : null;
        TimelineWindow window;
        if (firstRun)
        {
            // The window start is chosen in order: the symbol's own pause offset when it is hosted
            // in a pause, then the kept start, then the pinned start.
            window = new TimelineWindow(pausedFrom ?? start ?? TimelineWindow.PinnedStart, end);
        }
        else
        {
            window = symbol.Window;
            // A re-run only moves the end later, never earlier, so data from earlier runs stays
            // inside the window.
            window = window with { To = end.Video > symbol.Window.To.Video ? end : symbol.Window.To };
        }

        _pauses.LeavePause(symbol, window);
        return firstRun;
    }

    private void LogTrackedWindow(string run, DrawingSymbol symbol, bool firstRun)
    {
        var resolved = symbol.ResolvedPres(Pauses, Pauses.FrameSeconds);
        var from = symbol.Window.IsFromPinned
            ? "start pinned to the data"
            : symbol.Window.From.Pause > 0
                ? "from its pause offset"
                : $"from {symbol.Window.From.Video:F3}";
        var to = symbol.Window.IsToPinned
            ? "end pinned to the data"
            : $"to {symbol.Window.To.Video:F3}";
        NewLog.Info($"{run}: window=[{resolved?.Item1:F3}, {resolved?.Item2:F3}] ({(firstRun ? "first run" : "re-run")}, {from}, {to})");
    }

    /// <summary>
    /// Landed results applied to their targets: the initiation frame is keyed, keyframes a target
    /// held before the run are kept in front of the tracked ones, and on a first run the target's
    /// stored region and offset are set from the tracked box.
    /// </summary>
    private void ApplyTracking(
        DrawingSymbol symbol, 
        ITrackable trackable,
        List<(TrackedTarget Target, KeyframeAnimation Animation, double FirstTime, double LastTime, SKRect Region, SKPoint Anchor, SKRect Store, SKPoint Displacement, bool Rerun)> landed,
        double startTime, 
        TimelineTime? keptStart = null)
    {
        var half = Pauses.FrameSeconds / 2;

        // Called before the keyframes are set, so the first-run check still sees the symbol's data
        // from before this run.
        var leavePauseForKeyedParts = LeavePauseForTracking(symbol, TimelineWindow.PinnedEnd, keptStart);

        foreach (var (target, animation, trackedFirst, lastTime, region, _, store, displacement, rerun) in landed)
        {
            // The initiation frame must be a keyframe: when the tracker's first frame lands later,
            // its position is keyed at the start as well.
            var firstTime = trackedFirst;
            // Half a frame of tolerance: at 25 fps a first tracked frame more than 0.02 s after
            // the start gets an extra key at the start time with the same position.
            if (trackedFirst - startTime > half)
            {
                animation.Set(new[] { new KeyFrame(startTime, animation.Frames[0].Position) }.Concat(animation.Frames));
                firstTime = startTime;
                NewLog.Info($"Live track: first key moved to the initiation frame {startTime:F3} (the tracker's first frame was {trackedFirst:F3})");
            }

            // Keyframes the target holds before the run are kept, the tracked ones stacked after them.
            var result = animation;
            var keyed = target.Keyed;
            if (keyed?.Frames is { Count: > 0 })
            {
                // Only keys strictly before the first tracked time are kept; older keys at or
                // after it are replaced by the tracked path.
                var kept = keyed.Frames.Where(frame => frame.Time < firstTime).ToList();
                keyed.Set(kept.Concat(animation.Frames));
                keyed.SetAt(firstTime, half, animation.Frames[0].Position, TrackClearSeconds, 0);
                result = keyed;
                NewLog.Info($"Live track: stacked on {kept.Count} kept keyframes before {firstTime:F3}");
            }

            NewLog.Info($"Live track: from={startTime:F3} first={firstTime:F3} last={lastTime:F3} " +
                        $"box=[{region.Left:0.###},{region.Top:0.###},{region.Width:0.###},{region.Height:0.###}]");
            target.SetAnimation!(result);

            // A re-run keeps the target's stored region and offset; only its keyframes change.
            if (rerun)
            {
                continue;
            }

            target.SetRegion?.Invoke(store);

            var offset = EffectiveTargetOffset(symbol, target);
            // A target that already has an offset takes the tracked displacement directly; a
            // target with a zero offset lets the symbol choose the offset after its first track.
            var movedOffset = Math.Abs(offset.X) > 0.001f || Math.Abs(offset.Y) > 0.001f
                ? displacement
                : trackable.OffsetAfterFirstTrack(store, displacement);
            if (target.SetOffset is { } moveOffset
                && (Math.Abs(movedOffset.X - offset.X) > 0.001f || Math.Abs(movedOffset.Y - offset.Y) > 0.001f))
            {
                // An offset that is already keyed gets a discrete key at the playhead too, or the
                // old keys would override the new value.
                var movedKeyed = symbol.Timeline?.FindTrack(target.OffsetKey) is { Frames.Count: > 0 };
                NewLog.Info($"Live track: offset ({offset.X:0.####},{offset.Y:0.####}) -> " +
                            $"({movedOffset.X:0.####},{movedOffset.Y:0.####}), the offset this run leaves{(movedKeyed ? ", keyed" : "")}.");
                moveOffset(movedOffset);
                if (movedKeyed)
                {
                    CommitKey(symbol, target.OffsetKey, PropertyValue.Of(movedOffset), PlayheadNow, settled: true);
                }
            }
        }

        LogTrackedWindow("Live track", symbol, leavePauseForKeyedParts);
    }

    /// <summary>
    /// Terrain symbols track one after another; a run that fails or is cancelled stops the walk,
    /// else playback follows the last one.
    /// </summary>
    private async Task TrackTerrainSymbolsAsync(DrawingSymbol[] members)
    {
        foreach (var terrain in members)
        {
            // The first run that returns false ends the walk, and playback does not resume after
            // it.
            if (!await TrackTerrainSymbolAsync(terrain))
            {
                return;
            }
        }

        PlayAfterRun("Track terrain");
    }
}
