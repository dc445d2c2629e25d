/*
 * Maps the playing field over spans of the video and tracks drawing symbols across that mapped
 * terrain, and manages where the symbols timeline lives and which timeline views follow this
 * canvas. MapExtentAsync and TrackTerrainSymbolAsync share the _trackingInProgress guard, show a
 * cancellable progress UI, resolve the video path and call MapSpanAsync. MapSpanAsync walks the
 * span with a scratch FieldMapper, moves its findings into the live mapper and records failed
 * times in _unmappable, which SpanCovered then counts as settled. Tracking then places the
 * symbol's targets through ApplyTerrainTracking as one undo step, captured before the walk and
 * rolled back if applying throws. Timeline placement is held in a TimelineFlowState value that is
 * replaced through `with` and published by PublishTimelineFlow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;

namespace Once.VideoAnalyser.UI.Controls
{
    /// <summary>
    /// The drawing canvas: renders the drawing symbols over the video, drives
    /// the placement/edit gestures and the timeline of motion.
    /// </summary>
    public partial class DrawingCanvasControl : UserControl
    {
        /// <summary>Maps the field over a span of the video, unless a run is already going or the span is
        /// mapped; tells about the gaps the walk left.</summary>
        private async Task MapExtentAsync(double fromTime, double toTime)
        {
            // A second request while a run is active returns without touching the flag, so the
            // finally block of the first run stays the only place that clears it.
            if (_trackingInProgress)
            {
                NewLog.Info("Map field: a run is already going.");
                return;
            }
            if (FieldMappingBlocksRun("Map field"))
                return;
            var live = DVM?.CurrentVideoAction?.DBVideoAction?.FieldMapper;
            if (live?.TemporalPointMapper == null)
            {
                NewLog.Info("Map field: the action has no field mapper.");
                return;
            }
            // Only the start is clamped to zero; toTime is used as given.
            fromTime = Math.Max(0, fromTime);
            // Types without automatic mapping skip the walk and go straight to the notice with
            // Result.Nothing, where the by-hand branch decides whether anything is shown.
            if (!FieldMappingToTerrainControl.CanAutomap(live.Type))
            {
                NewLog.Info($"Map field: no automatic mapping for {live.Type}.");
                await ShowMappingNoticeAsync("FieldMapping_Title", false, live, fromTime, toTime, TerrainMapSource.Result.Nothing);
                return;
            }
            // SpanCovered also counts times that failed before, so a span whose gaps already
            // failed once is not walked again.
            if (SpanCovered(live, fromTime, toTime))
            {
                NewLog.Info($"Map field: {fromTime:F3}-{toTime:F3}s is mapped, nothing to do.");
                return;
            }
            NewLog.Info($"Map field: START {fromTime:F3}-{toTime:F3}s");
            // The flag is set before the first await, and the repaint lets the canvas show the
            // busy state at once.
            _trackingInProgress = true;
            InvalidateVisual();
            (Action<double>, Action)? ui = null;
            TerrainMapSource.Result? result = null;
            try
            {
                SetTimelineWindowsBusy(true);
                // The token source is disposed when the try block exits, which is before the
                // finally block closes the progress UI.
                using var cancellation = new CancellationTokenSource();
                ui = ShowTrackingProgress?.Invoke(cancellation);
                var video = await ResolvedVideoAsync();
                // Cancelling while the path resolves is checked here, before any walk starts.
                if (cancellation.IsCancellationRequested)
                {
                    NewLog.Info("Map field: cancelled.");
                    return;
                }
                // Progress<double> captures the synchronization context current at its creation
                // and posts each report through it to the progress UI.
                var progress = new Progress<double>(share => ui?.Item1.Invoke(share));
                try
                {
                    result = await MapSpanAsync(live, video, fromTime, toTime, cancellation.Token, progress);
                }
                catch (OperationCanceledException)
                {
                    NewLog.Info("Map field: cancelled.");
                    return;
                }
                // A walk can report cancellation as an outcome rather than by throwing. Setting
                // result to null keeps the notice after the finally block from showing.
                if (result.Outcome == TerrainMapSource.Outcome.Cancelled || cancellation.IsCancellationRequested)
                {
                    NewLog.Info("Map field: cancelled.");
                    result = null;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any other failure is only logged. The result then stays null and no notice
                // follows.
                NewLog.Info($"Map field: failed: {ex}");
            }
            finally
            {
                // This runs on every exit, including the early returns, so the guard, the busy
                // state of the timeline views and the progress UI are always reset.
                _trackingInProgress = false;
                SetTimelineWindowsBusy(false);
                ui?.Item2.Invoke();
                InvalidateVisual();
            }
            // The notice comes after the finally block, so the dialog opens only once the busy
            // state is cleared.
            if (result != null)
                await ShowMappingNoticeAsync("FieldMapping_Title", false, live, fromTime, toTime, result);
        }

        /// <summary>The times the mapper holds plus the times known to be unmappable.</summary>
        private List<double> SettledTimes(FieldMapper live)
        {
            // ToList makes a new list, so adding the unmappable times leaves the mapper's own
            // collection as it is.
            var times = live.TemporalPointMapper.MappedTimeValues.ToList();
            times.AddRange(_unmappable);
            return times;
        }

        /// <summary>Whether every half second of the span is already settled.</summary>
        private bool SpanCovered(FieldMapper live, double fromTime, double toTime)
        {
            var settled = SettledTimes(live);
            // Probes fromTime, then every 0.5 s after it, as long as the probe lies at least one
            // frame before toTime. The step == 0 test makes sure the start is probed even for a
            // span shorter than a frame. Example with a frame under 0.2 s, from 2.0 to 3.2: probes
            // 2.0, 2.5 and 3.0.
            for (var step = 0; step == 0 || fromTime + step * 0.5 <= toTime - Pauses.FrameSeconds; step++)
            {
                // KeyNear decides what counts as near. The first probe without a settled time
                // makes the span uncovered.
                if (!TerrainMapSource.KeyNear(settled, fromTime + step * 0.5))
                    return false;
            }
            return true;
        }

        /// <summary>The video's path, with a link resolved to its target when it can be.</summary>
        private async Task<string> ResolvedVideoAsync()
        {
            var video = CurrentVideoFilepath;
            try
            {
                // Only Item1 of the resolver's result is used. An empty value keeps the original
                // path.
                var resolved = (await ResourceManager.ResolvePathIfLink(video)).Item1;
                if (!string.IsNullOrEmpty(resolved))
                    video = resolved;
            }
            catch
            {
                // an unresolved link keeps the path as it is
            }
            return video;
        }

        /// <summary>Tells the user what the mapping left open: the by-hand note once per run when there is
        /// no automatic mapping, else the gaps longer than a second.</summary>
        private async Task ShowMappingNoticeAsync(string titleKey, bool tracked, FieldMapper live, double fromTime, double toTime, TerrainMapSource.Result mapping)
        {
            string message;
            if (!FieldMappingToTerrainControl.CanAutomap(live.Type))
            {
                // For by-hand types the check starts at toTime, then steps every 0.5 s from
                // fromTime and stops at the first time with no mapping.
                var mapped = live.TemporalPointMapper.ExistsAtTime(toTime, true);
                for (var time = fromTime; mapped && time < toTime; time += 0.5)
                    mapped = live.TemporalPointMapper.ExistsAtTime(time, true);
                // Nothing is shown when the whole span is mapped, or when the by-hand note was
                // already shown.
                if (mapped || _byHandNoticeShown)
                    return;
                // The flag is set before the dialog, so later calls skip this note.
                _byHandNoticeShown = true;
                message = Labels.GetLabel("Drawing_Track_FieldByHand");
            }
            else
            {
                // Item1 is the start of a gap and Item2 its end. Only gaps longer than one second
                // are reported: (10.0, 10.8) is dropped and (10.0, 11.5) is listed.
                var gaps = mapping.Gaps.Where(gap => gap.Item2 - gap.Item1 > 1).ToList();
                if (gaps.Count == 0)
                    return;
                message = Labels.GetLabel("Drawing_TrackTerrain_MappedWithGaps");
                foreach (var gap in gaps)
                    message = message + "\n" + TimelineUi.FormatTime(gap.Item1) + " - " + TimelineUi.FormatTime(gap.Item2);
            }
            // After a tracking run the text opens with the done label, so the same notice serves
            // both callers.
            if (tracked)
                message = Labels.GetLabel("Drawing_Track_Done") + " " + message;
            await VideoAnalyserApplication.DialogService.ShowOkMessageBox(Labels.GetLabel(titleKey), message);
        }

        /// <summary>Tracks a symbol over the terrain from the playhead for a fixed span: maps the field,
        /// then places the symbol's targets on it as one undo step.</summary>
        private async Task<bool> TrackTerrainSymbolAsync(DrawingSymbol symbol)
        {
            if (_trackingInProgress)
            {
                NewLog.Info("Track terrain: a run is already going.");
                return false;
            }
            if (FieldMappingBlocksRun("Track terrain"))
                return false;
            // Any drag is cancelled before the symbol checks, even when the run then stops on one
            // of them.
            CancelDrags();
            if (symbol is not ITrackable trackable)
            {
                NewLog.Info($"Track terrain: selected symbol is {(symbol == null ? "none" : symbol.GetType().Name)} - not trackable.");
                return false;
            }
            if (!Gate.CanTrackTerrain(symbol))
            {
                NewLog.Info($"Track terrain: {symbol.GetType().Name} is not licensed for terrain tracking.");
                return false;
            }
            // Only targets that can take an animation are kept. The others are left out of
            // placement entirely.
            var targets = trackable.TrackedTargets.Where(target => target.SetAnimation != null).ToList();
            if (targets.Count == 0)
            {
                NewLog.Info("Track terrain: no writable targets.");
                return false;
            }
            var action = DVM?.CurrentVideoAction?.DBVideoAction;
            var live = action?.FieldMapper;
            if (action == null || live?.TemporalPointMapper == null)
            {
                NewLog.Info("Track terrain: the action has no field mapper.");
                return false;
            }
            // Stops the playhead and takes its time as the start of the window.
            var startTime = StopPlayheadForRun();
            // The window is capped at the action's end. If the action ends 0.05 s after the
            // playhead, the window is shorter than 0.1 s and the run is refused.
            var endTime = Math.Min(startTime + TerrainTrackSpanSeconds, CurrentActionEndTime);
            if (endTime - startTime < 0.1)
            {
                NewLog.Info($"Track terrain: window too short (from={startTime:F3} to={endTime:F3}).");
                return false;
            }
            // The symbol's motion clock for the last context is used when one exists, else the
            // start time. Pin receives it.
            var clock = _lastNewCtx != null ? symbol.MotionClockFor(_lastNewCtx) : startTime;
            NewLog.Info($"Track terrain: START {symbol.GetType().Name} targets={targets.Count}");
            _trackingInProgress = true;
            InvalidateVisual();
            (Action<double>, Action)? ui = null;
            var applied = false;
            TerrainMapSource.Result? result = null;
            var startUnmapped = false;
            try
            {
                SetTimelineWindowsBusy(true);
                using var cancellation = new CancellationTokenSource();
                ui = ShowTrackingProgress?.Invoke(cancellation);
                var video = await ResolvedVideoAsync();
                if (cancellation.IsCancellationRequested)
                {
                    NewLog.Info("Track terrain: cancelled, nothing applied.");
                    return false;
                }
                // The snapshot is taken before the walk, so the single push or rollback below
                // refers to the state before this run.
                var beforeTracking = _undo.Capture();
                var progress = new Progress<double>(share => ui?.Item1.Invoke(share));
                try
                {
                    result = await MapSpanAsync(live, video, startTime, endTime, cancellation.Token, progress);
                }
                catch (OperationCanceledException)
                {
                    NewLog.Info("Track terrain: cancelled, nothing applied.");
                    return false;
                }
                // The symbol stays unchanged here. Mappings that MapSpanAsync already moved into
                // the live mapper before returning are kept.
                if (result.Outcome == TerrainMapSource.Outcome.Cancelled || cancellation.IsCancellationRequested)
                {
                    NewLog.Info("Track terrain: cancelled, the symbol unchanged.");
                    return false;
                }
                try
                {
                    // When no target could be placed, startUnmapped records whether the live
                    // mapper lacks a mapping at the start. That drives the dialog after the
                    // finally block.
                    if (ApplyTerrainTracking(symbol, targets, action, startTime, endTime, clock))
                    {
                        _undo.Push("track terrain", beforeTracking, false);
                        applied = true;
                    }
                    else
                        startUnmapped = !live.TemporalPointMapper.ExistsAtTime(startTime, true);
                }
                catch (Exception ex)
                {
                    NewLog.Info($"Track terrain: applying the results failed, rolled back: {ex}");
                    // An exception while applying restores the captured state, so targets that
                    // were partly written do not survive.
                    _undo.Rollback(beforeTracking, "UNDO rollback", true);
                    return false;
                }
                if (applied)
                {
                    _sidebar.Update();
                    InvalidateVisual();
                }
            }
            catch (Exception ex)
            {
                NewLog.Info($"Track terrain: failed, nothing applied: {ex}");
            }
            finally
            {
                _trackingInProgress = false;
                SetTimelineWindowsBusy(false);
                ui?.Item2.Invoke();
                InvalidateVisual();
            }
            // Dialogs open only after the busy state is cleared. A run that applied shows the gap
            // notice with the done prefix. A run that placed nothing because the start was
            // unmapped gets a hint instead.
            if (applied && result != null)
            {
                await ShowMappingNoticeAsync("DrawSidebar_FieldTracking", true, live, startTime, endTime, result);
            }
            else if (startUnmapped)
            {
                // The start is formatted with the invariant culture and two decimals, e.g. 7.5
                // becomes "7.50", and inserted into the chosen label.
                var at = startTime.ToString("0.00", CultureInfo.InvariantCulture);
                var key = FieldMappingToTerrainControl.CanAutomap(live.Type) ? "Drawing_TrackTerrain_MappingNeeded" : "Drawing_Track_FieldByHand";
                await VideoAnalyserApplication.DialogService.ShowOkMessageBox(Labels.GetLabel("DrawSidebar_FieldTracking"), string.Format(Labels.GetLabel(key), at));
            }
            return applied;
        }

        /// <summary>Walks the span with a scratch mapper and hands each mapping it found to the live mapper;
        /// the times that could not be mapped are remembered.</summary>
        private async Task<TerrainMapSource.Result> MapSpanAsync(FieldMapper live, string video, double fromTime, double toTime, CancellationToken cancellationToken, IProgress<double> progress)
        {
            // The same checks as in MapExtentAsync are repeated here, because tracking reaches
            // this method without them.
            if (!FieldMappingToTerrainControl.CanAutomap(live.Type))
            {
                NewLog.Info($"Map field: no automatic mapping for {live.Type}, no walk");
                return TerrainMapSource.Result.Nothing;
            }
            if (SpanCovered(live, fromTime, toTime))
            {
                NewLog.Info($"Map field: {fromTime:F3}-{toTime:F3}s is mapped, no walk");
                return TerrainMapSource.Result.Nothing;
            }
            var settled = SettledTimes(live);
            // Failed times collect in a local copy. The field is replaced only after the walk.
            var unmappable = _unmappable.ToList();
            // The scratch mapper has the live mapper's type and size, so the walk writes nothing
            // into the live mapper directly.
            var scratch = new FieldMapper(live.Type, live.Width, live.Height);
            var source = new TerrainMapSource(video, CurrentVideoSize);
            TerrainMapSource.Result result;
            try
            {
                // The walk receives the settled times together with the scratch mapper. Its failed
                // times are added only when the walk returns normally.
                result = await source.Map(settled, scratch, fromTime, toTime, cancellationToken, progress);
                unmappable.AddRange(result.FailedTimes);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                NewLog.Info($"Map field: the walk failed, the span stays unmapped: {ex}");
                // A failure other than cancellation becomes a Mapped result with no mapped times,
                // fromTime as the failed time and the whole span as one gap, so the notice reports
                // the span. Cancellation passes through to the caller's catch.
                result = new TerrainMapSource.Result(TerrainMapSource.Outcome.Mapped, Array.Empty<double>(), new[] { fromTime }, null, 0, 0L, new[] { (fromTime, toTime) });
            }
            var kept = 0;
            // ToList snapshots the times before the loop, because moving results can change the
            // scratch mapper. Only the verdict "accepted" counts as kept; every verdict is logged.
            foreach (var time in scratch.TemporalPointMapper.MappedTimeValues.ToList())
            {
                var verdict = AutomaticMapping.MoveResult(live, scratch, time, null);
                if (verdict == "accepted")
                    kept++;
                NewLog.Info($"Map field: mapping @{time:F3}s {verdict}");
            }
            // The field projection is published after all moves, so it reflects the updated live
            // mapper.
            PublishFieldProjection();
            // The list's contents are replaced in place with the old and new failed times. A time
            // can appear more than once.
            _unmappable.Clear();
            _unmappable.AddRange(unmappable);
            // Failed times are shown with two decimals, then the reason: failures at 3 and 3.5
            // give " at 3.00 3.50 (reason)".
            var failedAt = result.FailedTimes.Count != 0
                ? $" at {string.Join(" ", result.FailedTimes.Select(time => time.ToString("F2", CultureInfo.InvariantCulture)))} ({result.Reason})"
                : "";
            NewLog.Info($"Map field: {result.Frames} frames walked, {result.MappedTimes.Count} mapped, {result.FailedTimes.Count} failed{failedAt}, model {result.ModelMilliseconds} ms, {kept} kept");
            return result;
        }

        /// <summary>Places each target on the mapped terrain and writes its keys; false when no target
        /// could be placed.</summary>
        private bool ApplyTerrainTracking(DrawingSymbol symbol, List<TrackedTarget> targets, DBVideoAction action, double startTime, double endTime, double clock)
        {
            // True when the symbol's timeline has a track for the target's offset key. That case
            // keeps the authored offset.
            bool KeyedOffset(TrackedTarget target) => symbol.Timeline?.FindTrack(target.OffsetKey) != null;

            // Without a projection for the action, nothing can be placed and the whole call fails.
            var projection = FieldProjectionAdapter.ForAction(action);
            if (projection == null)
            {
                NewLog.Info("Track terrain: no projection to place with.");
                return false;
            }
            // Placement happens in two passes. Every target is first pinned and its keys are
            // computed, and no target is written unless at least one landed.
            var placed = new List<(TrackedTarget Target, IReadOnlyList<KeyFrame> Keys, bool KeepOffset)>();
            foreach (var target in targets)
            {
                // Whether this is a re-run is read before Pin, for the logs.
                var rerun = TerrainTracking.IsRerun(target);
                // Pin reports the spot, the pitch position the keys start from and whether the
                // offset stays. A target it cannot place is skipped.
                if (!TerrainTracking.Pin(target, projection, startTime, clock, KeyedOffset(target), out var spot, out var pitch, out var keepOffset))
                {
                    NewLog.Info($"Track terrain: the map cannot place the target at {startTime:F3} (spot=({spot.X:0.###},{spot.Y:0.###}) rerun={rerun}), skipped.");
                    continue;
                }
                var keys = TerrainTracking.Keys(target, startTime, endTime, pitch);
                placed.Add((target, keys, keepOffset));
                NewLog.Info($"Track terrain: pitch=({pitch.X:0.##},{pitch.Y:0.##}) m under ({spot.X:0.###},{spot.Y:0.###}) keys={keys.Count} from={startTime:F3} to={endTime:F3} rerun={rerun}");
            }
            if (placed.Count == 0)
            {
                NewLog.Info("Track terrain: nothing landed.");
                return false;
            }
            // Called once placement is known and before any keys are written. It receives the end,
            // then the start, and whether all targets are on their first run.
            var leftPause = LeavePauseForTracking(symbol, new TimelineTime(endTime, 0), new TimelineTime(startTime, 0), TerrainTracking.IsFirstRun(targets));
            foreach (var (target, keys, keepOffset) in placed)
            {
                // An existing terrain animation is reused and its keys replaced, else a new one is
                // created.
                var terrain = target.Terrain ?? new TerrainAnimation();
                terrain.Set(keys);
                target.SetAnimation.Invoke(terrain);
                // Offset handling: an offset track leaves the offset alone, a re-run keeps it, and
                // otherwise it is reset to default.
                if (KeyedOffset(target))
                    NewLog.Info("Track terrain: an offset track owns the displacement, the authored offset is left as it is.");
                else if (keepOffset)
                    NewLog.Info($"Track terrain: a re-run, the offset ({target.Offset.X:0.###},{target.Offset.Y:0.###}) stays.");
                else
                    target.SetOffset?.Invoke(default);
                // The region is cleared on every placed target.
                target.SetRegion?.Invoke(null);
            }
            LogTrackedWindow("Track terrain", symbol, leftPause);
            // A check that only logs. For each placed target whose first key lies in a mapped
            // span, that span is compared with the playhead's span, and the first mismatch is
            // logged before the loop stops. The result stays true.
            foreach (var (_, keys, _) in placed)
            {
                if (!projection.MappedSpan(keys[0].Time, out var islandStart, out var islandEnd))
                    continue;
                if (!projection.MappedSpan(startTime, out var playheadStart, out var playheadEnd) || playheadStart != islandStart || playheadEnd != islandEnd)
                {
                    NewLog.Info($"Track terrain: the playhead {startTime:F3} lies outside the symbol's island [{islandStart:F3}, {islandEnd:F3}] (another mapping island, D68): the keys landed past what the clip shows.");
                    break;
                }
            }
            return true;
        }

        /// <summary>A design swap: each selected symbol is replaced in place by its sibling design, as one
        /// undo step, then the sidebar and the canvas refresh.</summary>
        private bool SwapSelectedDesign(Func<DrawingSymbol, DrawingSymbol> sibling)
        {
            // Captured before the list changes, so the whole swap is one undo step.
            var before = _undo.Capture();
            var swapped = new List<(DrawingSymbol Original, DrawingSymbol Fresh)>();
            // The lock covers only the list replacement. Selected symbols not in the list, or with
            // no sibling design, are skipped.
            lock (_newPipelineLock)
            {
                foreach (var original in _selection)
                {
                    var index = _newPipelineSymbols.IndexOf(original);
                    if (index < 0)
                        continue;
                    var fresh = sibling(original);
                    if (fresh == null)
                        continue;
                    _newPipelineSymbols[index] = fresh;
                    swapped.Add((original, fresh));
                }
            }
            if (swapped.Count == 0)
                return false;
            foreach (var (original, fresh) in swapped)
            {
                // The camera is stamped onto the fresh symbol unless the original is
                // perspective-aware and has no camera of its own.
                if (original is not IPerspectiveAware || original.OwnCamera)
                    StampCamera(fresh);
            }
            // The selection is rebuilt in its order. Find yields a default pair for members that
            // were not swapped, so Fresh is null and ?? keeps the member.
            ReplaceSelection(Array.ConvertAll(_selection, member => swapped.Find(pair => ReferenceEquals(pair.Original, member)).Fresh ?? member), true);
            _undo.Push("design swap", before, false);
            foreach (var (original, fresh) in swapped)
                NewLog.Info($"Design swap: {original.GetType().Name} -> {fresh.GetType().Name}");
            _sidebar.Update();
            InvalidateVisual();
            return true;
        }

        public void DeleteSelectedNew()
        {
            // A no-op when editing is not allowed. The selection is copied before deleting, so the
            // deletion does not iterate the live array.
            if (!CanEdit)
                return;
            CancelDrags();
            if (_selection.Length != 0)
                DeleteSymbolsFromTimeline(new List<DrawingSymbol>(_selection), null);
        }

        /// <summary>Records whether the basic-view strip is shown; closing it releases the current pause
        /// fold unless that fold stayed.</summary>
        internal void SetBasicTimelineOpen(bool open)
        {
            _basicTimelineOpen = open;
            // Closing the strip marks the current pause fold released, through a copy made with
            // `with`, unless that fold stayed. Opening it changes nothing but the flag.
            if (!open)
            {
                var fold = PauseFoldNow;
                if (fold != null && !fold.Stayed)
                    PauseFoldNow = fold with { Released = true };
            }
        }

        /// <summary>Hides or shows the basic-view strip in the timeline flow.</summary>
        internal void SetBasicTimelineHidden(bool hidden)
        {
            PublishTimelineFlow(TimelineFlow with { BasicHidden = hidden });
        }

        /// <summary>Whether the timeline flow keeps a hidden strip, given the real-time preview state.</summary>
        internal bool HiddenStripFlow => TimelineFlow.HiddenStripFlow(Volatile.Read(in _realTimePreview));

        /// <summary>A click near a pause sets the playhead on that pause. Returns false when the click
        /// falls on no pause, so the click sets the playhead as usual.</summary>
        internal bool SeekToPauseNear(double videoSeconds)
        {
            if (_isCleanedUp) return false;
            // PauseNear decides what is near. A miss returns false so the caller's normal seek
            // runs.
            var hit = BasicTimelineOverlay.PauseNear(Pauses.Pauses, videoSeconds);
            if (hit == null) return false;
            NewLog.Info($"PAUSE dot click {videoSeconds:F2}s -> pause {hit.Video:F2}s");
            // Seeks to the pause's own video time, not to the clicked time.
            PlayheadSeek(new TimelineTime(hit.Video, 0), false);
            return true;
        }

        /// <summary>Selects the band in every open timeline view.</summary>
        internal void SelectBand(Guid id)
        {
            foreach (var view in SymbolsTimelineViews())
                view.SelectBand(id);
            // The old and new band go to the handler, and only when the band changes.
            if (_selectedBand != id)
                OnTimelineBandSelected(_selectedBand, id);
        }

        private void SetAdvancedGizmos(bool on)
        {
            if (EditGestures.AdvancedGizmos == on)
                return;     // unchanged: no log, no repaint
            EditGestures.AdvancedGizmos = on;
            NewLog.Info($"Advanced gizmos: {(on ? "ON" : "OFF")}");
            InvalidateVisual();
        }

        /// <summary>Mirrors the tracking-in-progress state onto every open timeline view.</summary>
        private void SetTimelineWindowsBusy(bool busy)
        {
            // SymbolsTimelineViews yields the canvas's own view first, then each attached one.
            foreach (var view in SymbolsTimelineViews())
                view.SetBusy(busy);
        }

        /// <summary>Opens or focuses the symbols timeline; when it lives nowhere yet, it opens in its own
        /// window.</summary>
        internal void OpenSymbolsTimeline()
        {
            if (_isCleanedUp) return;
            switch (SymbolsTimelinePlace)
            {
                case TimelinePlace.Window:
                    _symbolsTimelineWindow?.Activate();
                    break;
                case TimelinePlace.Docked:
                    _symbolsTimeline?.FocusCanvas();
                    break;
                default:
                    // When the timeline lives nowhere, a new view is created, shown in a window
                    // and recorded as Window.
                    ShowTimelineInWindow(CreateSymbolsTimeline());
                    SetTimelinePlace(TimelinePlace.Window);
                    break;
            }
        }

        /// <summary>Moves the symbols timeline into the dock slot: the view from its window travels along,
        /// else a new one is created.</summary>
        internal void DockSymbolsTimeline(Avalonia.Controls.ContentControl slot)
        {
            if (_isCleanedUp || SymbolsTimelinePlace == TimelinePlace.Docked)
                return;
            // The view is taken from its window only when it is in a window and one exists. In
            // every other case a new view is created.
            var view = SymbolsTimelinePlace == TimelinePlace.Window && _symbolsTimeline != null
                ? TakeTimelineFromWindow()
                : CreateSymbolsTimeline();
            _timelineDockSlot = slot;
            slot.Content = view;
            view.IsDocked = true;
            // The place is published last, after the view is in the slot and marked docked.
            SetTimelinePlace(TimelinePlace.Docked);
        }

        /// <summary>Take the symbols timeline out of the dock into its own floating window.</summary>
        internal void UndockSymbolsTimeline()
        {
            var view = _symbolsTimeline;
            if (_isCleanedUp || SymbolsTimelinePlace != TimelinePlace.Docked || view == null)
                return;
            // The view is removed from the dock before it is shown in a window, and the place is
            // then published as Window.
            TakeTimelineFromDock();
            ShowTimelineInWindow(view);
            SetTimelinePlace(TimelinePlace.Window);
        }

        /// <summary>Where the symbols timeline lives: in a window, docked, or nowhere.</summary>
        internal TimelinePlace SymbolsTimelinePlace
        {
            get => TimelineFlow.Place;
            private set => PublishTimelineFlow(TimelineFlow with { Place = value });
        }

        internal bool IsSymbolsTimelineDocked => SymbolsTimelinePlace == TimelinePlace.Docked;

        /// <summary>The current timeline flow; None before the first publish.</summary>
        private TimelineFlowState TimelineFlow => _timelineFlow ?? TimelineFlowState.None;

        private void PublishTimelineFlow(TimelineFlowState next)
        {
            // An equal state is a no-op with no repaint. The volatile write makes a new state
            // visible as a whole to threads that read the field.
            if (next == _timelineFlow) return;
            Volatile.Write(ref _timelineFlow, next);
            InvalidateVisual();
        }
        internal event Action<TimelinePlace>? SymbolsTimelinePlaceChanged;

        /// <summary>The canvas's own symbols timeline view, then every timeline view attached to this
        /// canvas.</summary>
        private IEnumerable<SymbolsTimelineView> SymbolsTimelineViews()
        {
            if (_symbolsTimeline is { } own) yield return own;
            // ToArray snapshots the list, so views can attach or detach while callers enumerate.
            foreach (var view in _attachedTimelineViews.ToArray()) yield return view;
        }

        /// <summary>Attaches another timeline view to this canvas: it follows the busy state and takes the
        /// canvas as its subject.</summary>
        internal void AttachTimelineView(SymbolsTimelineView view)
        {
            // Duplicate views and calls after cleanup are ignored. A new view gets the current
            // busy state at once.
            if (_isCleanedUp || _attachedTimelineViews.Contains(view)) return;
            _attachedTimelineViews.Add(view);
            view.SetBusy(_trackingInProgress);
            view.TakeCanvasSubject();
        }

        internal void DetachTimelineView(SymbolsTimelineView view)
        {
            // Removing a view that is not attached changes nothing.
            _attachedTimelineViews.Remove(view);
        }
    }
}
