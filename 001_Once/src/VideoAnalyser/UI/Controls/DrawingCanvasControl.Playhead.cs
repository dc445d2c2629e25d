using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.Infrastructure.Enums;
using AppEditions = Once.VideoAnalyser.Infrastructure.AppEditions;

namespace Once.VideoAnalyser.UI.Controls
{
    public partial class DrawingCanvasControl : UserControl
    {
        /// <summary>Sets every pause's duration at once (RestSpecs 10.4) and writes the
        /// document back to the action</summary>
        internal static void WriteAllDurations(
            Once.VideoAnalyser.Database.db.DBVideoAction action, List<DrawingSymbol> symbols,
            PauseTimeline pauses, Once.Drawing.Rendering.CameraPerspective camera, PauseController controller, double seconds)
        {
            // The timeline changes first; the document is serialised from the updated pauses, so
            // it carries the new durations.
            controller.SetAllDurations(seconds);
            action.DrawingDocument = SymbolJson.SerializeDocument(symbols, pauses, camera);
        }

        /// <summary>Confirm a timeline-wide duration edit (RestSpecs 10.4):
        /// a yes/no, and a clear word on how many pauses the warning covers</summary>
        private void AskThenSetPauses(string tool, string question, int restart, double seconds, Action apply)
        {
            // Appended only when at least one pause is affected; the count fills the label's
            // placeholder.
            if (restart > 0) question +=
                    "\n\n" + string.Format(
                        Once.VideoAnalyser.Localization.Labels.GetLabel("DrawSidebar_AllPausesWarning"), restart);
            Dispatcher.UIThread.InvokeAsync(
                async () =>
                {
                    var yes = await AppEditions.VideoAnalyserApplication.DialogService.ShowYesNoDialog(question);
                    // The project may have closed while the dialog was open, so it is checked
                    // again after the answer.
                    if (!yes || DVM?.Analysis == null)
                    {
                        NewLog.Info($"{tool} to {seconds:0.##}s: {(yes ? "no project" : "cancelled")}");
                        // The sidebar is told the edit is over on every path, so it never waits on
                        // a cancelled one.
                        Dispatcher.UIThread.Post(_sidebar.PausesSet);
                        return;
                    }

                    apply();
                    DVM.SaveChanges();
                    NewLog.Info($"{tool} to {seconds:0.##}s: done");
                    Dispatcher.UIThread.Post(_sidebar.PausesSet);
                    // Focus returns to the canvas only when the sidebar holds it, so canvas keys
                    // work again.
                    if (_sidebar.Panel?.IsKeyboardFocusWithin == true) Focus(NavigationMethod.Unspecified);
                    InvalidateVisual();
                });
        }

        /// <summary>Adds a pause or a speed segment where the playhead is (RestSpecs 10.4) -
        /// and leaves the new band selected, so the sidebar offers its duration (RestSpecs 10.7)</summary>
        internal PauseController.TimeAdd AddTimeSegment(BandKind kind, double rate, double length)
        {
            // With no action window nothing is added, yet Added is returned.
            if (_actionWindow == null)
            {
                NewLog.Info($"TIME {kind}: no action");
                return PauseController.TimeAdd.Added;
            }

            // Holding first keeps the playhead from moving while the segment is placed at its
            // position.
            HoldPlayhead("time segment");
            CancelDrags();
            // The snapshot is taken before the edit, so an undo restores the timeline without the
            // new part.
            var before = _undo.Capture();
            (PauseController.TimeAdd, Guid) added = default;
            PauseEdit(() => added = kind == BandKind.Pause
                ? _pauses.AddPause(_playhead.At.Video, length)
                : _pauses.AddSegment(_playhead.At.Video, rate, length));
            // A refused add pushes no undo step and selects nothing; the reason goes back to the
            // caller.
            if (added.Item1 != PauseController.TimeAdd.Added)
            {
                NewLog.Info($"TIME {kind} @{_playhead.At.Video:F2}s: {added.Item1}");
                return added.Item1;
            }

            _undo.Push(kind switch
            {
                BandKind.Pause => "add pause",
                BandKind.Slow => "add slow motion",
                _ => "add fast forward"
            }, before);
            NewLog.Info($"TIME {kind} {(kind == BandKind.Pause ? "" : $"{rate:0.##}x ")}" +
                        $"@{_playhead.At.Video:F2}s: added");
            SelectBand(added.Item2);
            // After an add from an armed time tool the toolbar goes back to Selection.
            if (TimeToolArmed) SetToolbarTool("Selection");
            if (_sidebar.Panel?.IsKeyboardFocusWithin == true) Focus(NavigationMethod.Unspecified);
            return PauseController.TimeAdd.Added;
        }

        /// <summary>The part an add WOULD make, where the playhead is now (RestSpecs 15.13)</summary>
        private PauseController.TimePlan PlanTimeSegment(BandKind kind, double rate, double duration)
        {
            return _pauses.PlanAdd(kind, _playhead.At.Video, duration, rate);
        }

        /// <summary>The part an add right now would make (RestSpecs 15.13) - null when nothing is up</summary>
        internal PauseController.TimePlan? TimePreviewNow { get; private set; }

        private void PreviewTimeSegment(PauseController.TimePlan? plan)
        {
            // An unchanged plan returns early, so views are not told or redrawn again.
            if (TimePreviewNow == plan) return;
            TimePreviewNow = plan;
            foreach (var view in SymbolsTimelineViews()) view.SetTimePreview(plan);
            InvalidateVisual();
        }

        /// <summary>A pause or segment shown with a previewed length, or null (14.5)</summary>
        internal (Guid Id, double Length)? PartPreviewNow { get; private set; }

        /// <summary>What everything below shows: the preview map while one stands, else the
        /// true timeline (RestSpecs 13)</summary>
        private PauseTimeline ShownPauses => _previewMap ?? _pauses.Timeline;

        /// <summary>An empty id puts the truth back</summary>
        private void PreviewPartLength(Guid id, double length)
        {
            (Guid Id, double Length)? preview = id == Guid.Empty ? null : (id, length);
            // Repeating the same preview does nothing; an empty id clears it and drops the preview
            // map.
            if (PartPreviewNow == preview) return;
            PartPreviewNow = preview;
            _previewMap = preview == null ? null : PauseController.PreviewMap(_pauses.Timeline, id, length);
            foreach (var view in SymbolsTimelineViews()) view.PartPreviewChanged();
            InvalidateVisual();
        }

        /// <summary>The pause or speed segment under the playhead right now,
        /// or Guid.Empty (RestSpecs 15.11)</summary>
        internal Guid PartUnderPlayhead()
        {
            var video = _playhead.At.Video;
            // A pause at the time wins over a speed segment there.
            return Pauses.At(video)?.Id ?? Pauses.SegmentAt(video)?.Id ?? Guid.Empty;
        }

        /// <summary>RestSpecs 15.11 - the selected band is left once the given video time
        /// lies outside it</summary>
        internal void LeaveBandIfOutside(double video, string where)
        {
            if (_selectedBand == Guid.Empty || PauseController.PartHolds(Pauses, _selectedBand, video)) return;
            LeaveBand($"{where} @{video:F2}s outside it");
        }

        private void LeaveBand(string why)
        {
            // A band is kept while drawings are selected.
            if (_selectedBand == Guid.Empty || _selection.Length > 0) return;
            NewLog.Info($"TIME part left: {why}");
            ClearBand();
        }

        // a pause's drawings live AT it, so removing a pause carries its drawings away with
        // it (RestSpecs 10.1.2, 10.4); a segment holds none

        internal bool DeleteBand(Guid id)
        {
            CancelDrags();
            if (Pauses.FindSegment(id) != null)
            {
                var segmentBefore = _undo.Capture();
                if (!_pauses.RemoveSegment(id)) return false;
                _undo.Push("delete speed segment", segmentBefore);
            }
            else if (Pauses.Find(id) != null)
            {
                // A pause holding drawings is not removed here; the dialog removes it later, so
                // this returns false.
                var hosted = _pauses.HostsOf(id).Count;
                if (hosted > 0)
                {
                    AskThenDeletePause(id, hosted);
                    return false;
                }

                var before = _undo.Capture();
                if (!_pauses.Remove(id)) return false;
                _undo.Push("delete pause", before);
            }
            else
            {
                return false;
            }

            ClearBand();
            return true;
        }

        /// <summary>The selected pause or segment, if any - the Delete key's band part
        /// (RestSpecs 10.2.4)</summary>
        public bool DeleteSelectedBand()
        {
            var id = _selectedBand;
            if (_selection.Length > 0 || id == Guid.Empty
                                      || (Pauses.Find(id) == null && Pauses.FindSegment(id) == null)) return false;
            DeleteBand(id);
            return true;
        }

        /// <summary>A pause holding drawings (RestSpecs 10.4) warns before
        /// it leaves - and leaves those drawings WITH it</summary>
        private void AskThenDeletePause(Guid id, int count)
        {
            Dispatcher.UIThread.InvokeAsync(
                async () =>
                {
                    var yes = await AppEditions.VideoAnalyserApplication.DialogService.ShowYesNoDialog(
                        string.Format(Localization.Labels.GetLabel("DrawSidebar_DeletePauseConfirm"), count));
                    // The canvas may be cleaned up or the pause removed while the dialog is open,
                    // so both are checked after it closes.
                    if (!yes || _isCleanedUp || Pauses.Find(id) == null)
                    {
                        NewLog.Info($"PAUSE delete with {count} drawing(s): {(yes ? "the pause is gone" : "cancelled")}");
                        return;
                    }

                    DeletePauseWithDrawings(id);
                });
        }

        internal void DeletePauseWithDrawings(Guid id)
        {
            CancelDrags();
            // One undo step covers the drawings and the pause together.
            var before = _undo.Capture();
            var hosts = _pauses.HostsOf(id);
            RemoveFromDocument(hosts);
            // Removing the drawings may already take the pause away, so it is looked up again.
            if (Pauses.Find(id) != null)
            {
                _pauses.Remove(id);
            }

            _undo.Push("delete pause", before);
            if (Array.Exists(_selection, hosts.Contains))
            {
                // Removed drawings leave the selection so nothing points at symbols no longer on
                // the canvas.
                _selection = Array.FindAll(_selection, selected => !hosts.Contains(selected));
            }

            SelectionToRecents();
            NewLog.Info($"PAUSE deleted with {hosts.Count} drawing(s)");
            ClearBand();
        }

        /// <summary>The part is gone - nothing of it may keep claiming the selection
        /// (RestSpecs 15.11)</summary>
        private void ClearBand()
        {
            _selectedBand = Guid.Empty;
            foreach (var view in SymbolsTimelineViews()) view.DeselectAll();
            Dispatcher.UIThread.Post(_sidebar.Update);
            InvalidateVisual();
        }

        /// <summary>Where the playhead is NOW, in video and pause time (RestSpecs 10)</summary>
        private TimelineTime PlayheadNow => _playhead.At;

        /// <summary>The pause the fold is running, or null (RestSpecs 15.14).</summary>
        internal PauseController.PauseFold PauseFoldNow
        {
            get => TimelineFlow.Fold;
            private set => PublishTimelineFlow(TimelineFlow with { Fold = value });
        }

        /// <summary>The id the fold is running the pause of - empty when none.</summary>
        internal Guid FoldingPauseId => PauseFoldNow?.PauseId ?? Guid.Empty;

        /// <summary>The pause a basic timeline hanging over the playhead shows
        /// (RestSpecs 12.3).</summary>
        internal Guid OpenPauseIdNow => BasicTimelineOverlay.OpenPauseId(Pauses.At(PlayheadNow.Video), FoldingPauseId);

        /// <summary>A fold is waiting: it has not stayed, and the playhead is stopped (15.14).</summary>
        internal bool FoldWaits => PauseFoldNow is { Stayed: false } && !_playhead.Playing;

        /// <summary>The LINEAR clock's transport, read off the video player - anything but
        /// playing or paused counts as ended. Never the playhead's own state.</summary>
        private Transport PlayerTransport()
        {
            // A missing view model or player reads as ended.
            return DVM?.VideoPlayer?.GetCurrentState() switch
            {
                VideoPlayerState.PLAYING => Transport.Playing,
                VideoPlayerState.PAUSED => Transport.Paused,
                _ => Transport.Ended,
            };
        }

        // a stroke with data ends where its resolved window ends, snapped to the frame at or
        // before it (RestSpecs 15.5); null for a stroke without data or without a window
        internal double? TrackEnd(DrawingSymbol symbol)
        {
            // A stroke without data never stops the playhead.
            if (symbol.DataExtent(Pauses.FrameSeconds) == null) return null;
            return symbol.ResolvedWindow(Pauses.FrameSeconds)?.To is { } end
                ? _pauses.FrameAtOrBefore(end.Video)
                : null;
        }

        /// <summary>Does any drawing on the canvas sit on this pause?</summary>
        private bool PauseHostsSymbols(PauseInterval pause)
        {
            foreach (var symbol in SymbolsSnapshot())
            {
                if (Pauses.HostOf(symbol)?.Id == pause.Id) return true;
            }

            return false;
        }

        /// <param name="playerPlaying">the LINEAR clock, only as "video plays on" (RestSpecs 19.13) -
        /// never as our state</param>
        internal void PlayheadFrame(double video, bool playerPlaying)
        {
            // while a seek is pending, frames that are not its landing are dropped
            if (_seekPending != 0)
            {
                // Frames that arrive before the player reaches the seek target carry stale
                // positions; stepping on them would pull the playhead back to where it was.
                if (!PauseController.SeekLands(video, _seekTarget, Pauses.FrameSeconds))
                {
                    // Only the first dropped frame of each pending seek is logged, so a long wait
                    // for a landing does not flood the log.
                    if (_seekDropLogged != _seekPending)
                    {
                        _seekDropLogged = _seekPending;
                        NewLog.Info($"PLAYHEAD drop frame @{video:F3}s, seek #{_seekPending} to {_seekTarget:F3}s pending (playhead {_playhead.At.Video:F3}s)");
                    }
                    return;
                }
                SeekLanded(_seekPending);
                // SeekLanded may start or leave another seek pending; while one still is, this
                // frame belongs to the old target and is not stepped.
                if (_seekPending != 0) return;
            }


            // for a while after a seek-bar seek the playhead follows the playing video directly
            if (_directSeekUntilMs != 0 & playerPlaying)
            {
                // TickCount64 is monotonic milliseconds, so the window closes one second after the
                // seek bar set it, even if the video never reached the position.
                if (Environment.TickCount64 > _directSeekUntilMs)
                {
                    _directSeekUntilMs = 0;
                }
                else if (PauseController.DirectSeekLands(_playhead, video, Pauses))
                {
                    _directSeekUntilMs = 0;
                    // A landed direct seek hands the playhead over in one step and returns,
                    // skipping the regular OnFrame step for this frame.
                    var seekFrame = PauseController.DirectSeekFrame(_playhead, video, Pauses, HiddenStripFlow, PauseHostsSymbols, out var seekCommand);
                    NewLog.Info($"PLAYHEAD direct seek landed @{seekFrame.At.Video:F2}s while playing -> {(!seekFrame.Playing ? "stop, its drawings settled" : seekCommand == PlayheadCommand.HoldFrame ? "pause" : "plays on")}");
                    PublishPlayhead(seekFrame, seekCommand);
                    return;
                }
            }

            // With no action window, negative infinity passes as the action end.
            var actionEnd = _actionWindow?.Start ?? double.NegativeInfinity;
            var playhead = _playhead;

            // the selection's strokes ending ahead of the playhead - the first one to end
            // is where it may stop (RestSpecs 15.5)
            double? fastestEnd = null;
            foreach (var symbol in _selection)
            {
                if (TrackEnd(symbol) is not { } at) continue;
                // Ends at or just behind the playhead (within AtTolerance) are skipped, otherwise
                // a stroke that already ended would stop the playhead on the spot again.
                if (at <= playhead.At.Video + Pauses.AtTolerance) continue;
                // Keeps the earliest end ahead; with no selection or no tracked stroke it stays
                // null and no track-end stop applies.
                if (fastestEnd is not { } earlier || at < earlier) fastestEnd = at;
            }
            // Real time preview off makes the playhead stop in pauses instead of counting them
            // down.
            var stops = new Playhead.Stops(!_realTimePreview, fastestEnd);
            var stepped = playhead.OnFrame(
                video, playerPlaying, actionEnd, Pauses, stops, out var command);
            // with the basic timeline hidden, a pause holding drawings stops the playhead
            if (HiddenStripFlow && stepped.Playing
                && PauseController.HiddenFrame(playhead, stepped, Pauses, PauseHostsSymbols) is { Playing: false } keepWatching)
            {
                PublishPlayhead(keepWatching, PlayheadCommand.HoldFrame);
                return;
            }
            // Stopping counts as a track-end stop only when it lands within AtTolerance of the
            // earliest end found above.
            var stoppedAtEnd = command == PlayheadCommand.HoldFrame
                               && !stepped.Playing
                               && fastestEnd is { } trackEnd
                               && Math.Abs(stepped.At.Video - trackEnd) <= Pauses.AtTolerance;
            // A track-end stop inside a pause is logged by the pause branch below, with the
            // track-end suffix.
            if (stoppedAtEnd && Pauses.At(stepped.At.Video) == null) NewLog.Info($"PLAYHEAD stop at track end @{stepped.At.Video:F2}s");
            else
                if (command == PlayheadCommand.HoldFrame)
                    NewLog.Info($"PLAYHEAD enter pause @{stepped.At.Video:F2}s ({Pauses.At(stepped.At.Video)?.Duration ?? 0:F1}s){(stepped.Playing ? "" : stoppedAtEnd ? " - stop at track end" : " - stop (Real time off)")}");

            PublishPlayhead(stepped, command, stoppedAtEnd);
        }

        /// <summary>Advances the playhead by the ambient clock's step since the last tick -
        /// the pause countdown, its end and the fold</summary>
        internal void PlayheadTick()
        {
            var ambient = _newAmbientClock.Elapsed.TotalSeconds;
            // The first tick after a reset has no earlier reading (NaN), so it advances by zero
            // rather than by the whole clock time.
            var step = double.IsNaN(_lastTickAmbient) ? 0 : ambient - _lastTickAmbient;
            _lastTickAmbient = ambient;

            var transport = PlayerTransport();

            // a pending seek waits while the player loops; otherwise it is dropped
            if (_seekPending != 0)
            {
                // A looping player jumps back on its own; dropping the seek then would lose it, so
                // the whole tick waits.
                if (DVM?.VideoPlayer?.IsLoopActive == true)
                {
                    return;
                }
                // Without a loop the pending seek is abandoned, so frames are no longer dropped
                // while waiting for it.
                _seekPending = 0;
                _seekWanted = null;
            }


            // the fold ends when the playhead has walked out of the pause it folds
            if (PauseFoldNow is { } run)
            {
                // Any move off the folded pause, by playback or a seek, ends the fold before this
                // tick steps the playhead.
                if (Pauses.At(_playhead.At.Video)?.Id != run.PauseId)
                {
                    EndFold();
                }
                // a playhead resting in the folded pause finishes the fold
                else if (!_playhead.Playing
                         && _playhead.InPauseTime(Pauses))
                {
                    // on the bottom timeline the axis may hold the pause - then the video does not resume
                    bool resume = true;
                    // Only the bottom timeline has an axis that can hold the pause; a null hook
                    // means nothing holds it.
                    if (SymbolsTimelinePlace == TimelinePlace.Docked)
                    {
                        var hold = AxisHoldsPause;
                        resume = hold == null || !hold(run.PauseId);
                    }

                    var folded = PauseController.PauseFoldDone(_playhead, Pauses, run, Environment.TickCount64,
                        foldMs: 350, out var foldCommand, axisFolded: resume, stripShown: !run.Released);
                    if (foldCommand == PlayheadCommand.Play)
                    {
                        NewLog.Info($"PLAYHEAD pause @{folded.At.Video:F2}s folded, video resumes");
                        PublishPlayhead(folded, foldCommand);
                        return;
                    }

                    // A playhead that moved without a Play command is on the action's last frame;
                    // Stayed marks the fold as finished so FoldWaits turns false.
                    if (folded != _playhead)
                    {
                        NewLog.Info($"PLAYHEAD pause @{folded.At.Video:F2}s folded on the action's last frame, the video stays");
                        PauseFoldNow = run with { Stayed = true };
                        PublishPlayhead(folded, foldCommand);
                        DVM?.NotifyPlayheadChanged();
                        return;
                    }

                    // An unchanged playhead means the fold is still running; only the fold's look
                    // is redrawn.
                    InvalidateVisual();
                }
            }

            // with the basic timeline hidden, a pause holding drawings stops the playhead
            if (HiddenStripFlow && PauseFoldNow == null && PauseController.HiddenStop(_playhead, Pauses, PauseHostsSymbols) is { } parked)
            {
                NewLog.Info($"PLAYHEAD basic timeline hidden in pause @{parked.At.Video:F2}s - stop, its drawings settled");
                PublishPlayhead(parked, PlayheadCommand.HoldFrame);
                return;
            }

            var previous = _playhead;
            var stepped = _playhead.OnTick(step, transport, Pauses, out var command);
            // A countdown that stopped without moving on happened in pause time with the video
            // ended.
            if (previous.Playing && !stepped.Playing && previous.InPauseTime(Pauses))
            {
                NewLog.Info($"PLAYHEAD countdown done @{stepped.At.Video:F2}s, the video ended");
            }

            if (command == PlayheadCommand.Play)
            {
                var atActionEnd = DVM is { } viewModel
                                  && Math.Abs(viewModel.CurrentVideoTime - viewModel.CurrentVideoEndTime) < 0.05;
                // The flag is read with Volatile.Read because it may be written on another thread.
                var unwatch = PauseController.OpenPauseFlow(_basicTimelineOpen, Volatile.Read(in _realTimePreview), SymbolsTimelinePlace != TimelinePlace.Docked);
                if (PauseController.RunOutFold(
                        previous, command, Pauses, unwatch, AxisHoldsPause,
                        atActionEnd,
                        Environment.TickCount64) is { } runsOut)
                {
                    NewLog.Info($"PLAYHEAD countdown done @{previous.At.Video:F2}s - the pause folds, then {(atActionEnd ? "the video stays (action's end)" : "the video goes on")} (basic timeline open)");
                    // The playhead halts at the pre-tick position and the Play command is dropped;
                    // the fold decides whether the video resumes.
                    PublishPlayhead(previous.Halt(), PlayheadCommand.None);
                    PauseFoldNow = runsOut;
                    DVM?.NotifyPlayheadChanged();
                    InvalidateVisual();
                    return;
                }

                NewLog.Info($"PLAYHEAD countdown done @{stepped.At.Video:F2}s, video resumes");
            }

            PublishPlayhead(stepped, command);
        }

        /// <summary>Play toggled from OUTSIDE (22.10.3): a waiting fold ends, a pause holding
        /// drawings under a hidden basic timeline is skipped, else the playhead toggles.
        /// True when pause time took the toggle.</summary>
        internal bool OnPlayToggleRequested()
        {
            // A toggle during a waiting fold only ends the fold; the playhead stays on the pause
            // and does not toggle.
            if (FoldWaits)
            {
                NewLog.Info($"PLAYHEAD toggle during the fold @{_playhead.At.Video:F2}s - stays on the pause");
                EndFold();
                return true;
            }

            var hiddenPause = HiddenStripFlow
                              && PauseController.StandsInPause(_playhead, Pauses, PauseHostsSymbols);
            if (hiddenPause)
            {
                var viewModel = DVM;
                var unwatch = viewModel != null && Math.Abs(viewModel.CurrentVideoTime - viewModel.CurrentVideoEndTime) < 0.05;
                // StandsInPause has just held, so a pause is assumed at the playhead here.
                var fold = new PauseController.PauseFold(Pauses.At(_playhead.At.Video).Id,
                    Environment.TickCount64, unwatch) { Released = true };
                var moved = PauseController.PauseFoldDone(_playhead, Pauses, fold, fold.StartMs,
                    foldMs: 0, out var command, axisFolded: true, stripShown: false);
                // At the action's end the fold is marked Stayed at once, since the video has
                // nowhere to go on.
                PauseFoldNow = unwatch ? fold with { Stayed = true } : fold;
                NewLog.Info($"PLAYHEAD toggle @{moved.At.Video:F2}s - skips the pause, {(unwatch ? "the video stays (action's end)" : "the video goes on")} (basic timeline hidden)");
                PublishPlayhead(moved, command);
                DVM?.NotifyPlayheadChanged();
                InvalidateVisual();
                return true;
            }

            var toggled = _playhead.OnToggle(PlayerTransport(), Pauses, out var scripted, out var toggle);
            NewLog.Info($"PLAYHEAD toggle -> {(toggled.Playing ? "playing" : "stopped")} ({(scripted ? "pause time" : "video")}) @{toggled.At.Video:F2}s+{toggled.At.Pause:F2}s");
            PublishPlayhead(toggled, toggle);
            return scripted;
        }

        /// <summary>Moves the playhead and the video to a timeline position (RestSpecs 10.9);
        /// quiet seeks (a timeline REFRESH) stay out of the log</summary>
        internal void PlayheadSeek(TimelineTime to, bool quiet = false)
        {
            // a seek ends the fold
            if (PauseFoldNow != null) EndFold();
            // Any explicit seek cancels a running seek-bar follow window, so later frames go
            // through normal stepping.
            _directSeekUntilMs = 0;
            var before = _playhead;
            var moved = _playhead.OnSeek(to, PlayerTransport(), Pauses, out var seekCommand);
            if (HiddenStripFlow && moved.Playing)
            {
                moved = PauseController.HiddenSeek(moved, ref seekCommand, Pauses, PauseHostsSymbols);
                if (!moved.Playing)
                {
                    NewLog.Info($"PLAYHEAD seek into pause @{moved.At.Video:F2}s while playing - stop, its drawings settled (basic timeline hidden)");
                }
            }
            // With a seek pending, sameness is judged against where that seek heads, not the old
            // playhead, so a second seek to the same spot is not sent again.
            var destination = _seekPending != 0 ? _seekWanted?.Video
                                                ?? _seekTarget : before.At.Video;
            var sameFrame = Math.Abs(moved.At.Video - destination) <= Pauses.AtTolerance;
            if (sameFrame && !quiet) NewLog.Info($"PLAYHEAD seek ({moved.At.Video:F2}s, +{moved.At.Pause:F2}s) same frame");
            PublishPlayhead(moved, PlayheadCommand.None);
            // The player is paused before the video seek and played after it, so it neither runs
            // on from the old spot nor starts before the new frame.
            if (seekCommand == PlayheadCommand.HoldFrame) DVM?.VideoPlayer?.Pause();
            if (!sameFrame) SeekVideo(moved.At.Video, quiet: quiet);
            if (seekCommand == PlayheadCommand.Play) DVM?.VideoPlayer?.Play();
        }

        /// <summary>A SEEK BAR drag: for a second the playhead follows the playing video
        /// directly, so the video lands where the user put it</summary>
        internal void PlayerSliderSeek(bool keepsPart = false)
        {
            // One second after the drag the direct follow ends even if the video has not landed.
            _directSeekUntilMs = Environment.TickCount64 + 1000;
            // a seek off the part's frames is a NEW position (14.6) - the band is left
            if (!keepsPart) LeaveBand("seek bar");

            // seeking during the fold ends the fold, the video stays (14.15)
            if (PauseFoldNow == null) return;
            NewLog.Info($"PLAYHEAD seek bar seek during the fold @{_playhead.At.Video:F2}s - the fold ends, the video stays");
            EndFold();
        }

        /// <summary>A stopped playhead outside a pause snaps onto the video frame grid
        /// (RestSpecs 10.9)</summary>
        private void SnapPlayheadToFrame()
        {
            var at = _playhead.At;
            // A playhead inside a pause keeps its place; only stopped video time snaps.
            if (!PlayheadStopped || Pauses.At(at.Video) != null) return;

            var framed = _pauses.OnFrameGrid(at.Video);
            // The seek is skipped when the grid frame falls inside a pause, so snapping never
            // moves the playhead into one.
            if (framed != at.Video && Pauses.At(framed) == null)
            {
                PlayheadSeek(new TimelineTime(framed, 0));
            }
        }

        /// <summary>
        /// Stopped means both the playhead and the player are idle; either running counts as
        /// playing.
        /// </summary>
        private bool PlayheadStopped => !_playhead.Playing && PlayerTransport() != Transport.Playing;

        /// <summary>Free when stopped - only RUNNING time locks (19.12, 20.12.1)</summary>
        internal bool CanEdit => !_playhead.Playing;

        /// <summary>Pause edits (RestSpecs 10.3, 10.4) can reflow where the playhead
        /// is - a stopped playhead inside a pause snaps back onto the pause's start</summary>
        private void PauseEdit(Action edit)
        {
            edit();
            var at = _playhead.At;
            // A playing playhead is left to its own stepping; only a stopped one is moved.
            if (!PlayheadStopped) return;
            var pause = Pauses.At(at.Video);
            // A pause edit can shift a pause so the stopped playhead sits inside it off its start;
            // it goes back to the start, keeping its pause time.
            if (pause != null && pause.Video != at.Video) PlayheadSeek(new TimelineTime(pause.Video, at.Pause));
        }

        /// <summary>Ends the fold; a fold that was waiting tells the view model at once</summary>
        private void EndFold()
        {
            // Read before clearing, since FoldWaits depends on the fold being set.
            var waiting = FoldWaits;
            PauseFoldNow = null;
            if (waiting) DVM?.NotifyPlayheadChanged();
            InvalidateVisual();
        }
        
        /// <summary>The scissors turned on - the playhead holds</summary>
        internal void ScissorsOpened() => HoldPlayhead("scissors open");

        /// <summary>Stops the player and the playhead - a waiting fold ends first - and
        /// logs why</summary>
        internal void HoldPlayhead(string why)
        {
            // The fold ends first so it cannot finish later and resume the video after the hold.
            if (FoldWaits) EndFold();
            if (PlayerTransport() == Transport.Playing)
            {
                DVM?.VideoPlayer?.Pause();
            }

            if (_playhead.Playing)
            {
                // Halt with no command: the player was already paused above, so nothing is sent to
                // it again.
                PublishPlayhead(_playhead.Halt(), PlayheadCommand.None);
            }

            NewLog.Info($"PLAYHEAD {why} @{_playhead.At.Video:F2}s+{_playhead.At.Pause:F2}s");
        }
    }
}
