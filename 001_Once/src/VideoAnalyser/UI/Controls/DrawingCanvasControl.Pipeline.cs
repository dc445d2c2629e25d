using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Utilities;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Point = Avalonia.Point;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Images;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Migration;
using Once.VideoAnalyser.UI.Hud;
using Once.VideoAnalyser.UI.VideoPlayer;
using Once.VideoAnalyser.UI.ViewModels;
using DrawingSymbol = Once.Drawing.DrawingSymbol;
using SKTrackedTarget = Once.Drawing.Tracking.TrackedTarget;
using NLog;
using SkiaSharp;
using Size = Avalonia.Size;
using TimelineTime = Once.Drawing.Timeline.TimelineTime;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    // ---- New drawing pipeline (ADR 0014) ------------------------------------------------------
    // Symbols now render through Once.Drawing: the model lives in the native collections
    // (populated on a document load, mutated by the gestures), and <see cref="OnRenderNew"/>
    // paints them through the engine. A document load reads the action's DrawingDocument.

    // ---- Playhead domain (ALV-123) --------------------------------------------------------------

    /// <summary>
    /// The scissors landing: when the playhead sits inside a cut, it jumps to the cut's edge
    /// chosen by <see cref="PauseController.ScissorsLanding"/>; otherwise it stays.
    /// </summary>
    internal void ScissorsLand(double start, double end)
    {
        var before = _playhead.At;
        var land = PauseController.ScissorsLanding(before.Video, start, end,
            Pauses.FrameSeconds);
        if (land is not { } edge)
        {
            NewLog.Info($"PLAYHEAD scissors exit @{before.Video:F2}s+{before.Pause:F2}s - stays");
            return;
        }
        // An ended video keeps its position even inside a cut; seeking here would fight the
        // transport, and the next play restarts the action instead.
        if (PlayerTransport() == Transport.Ended)
        {
            NewLog.Info($"PLAYHEAD scissors exit @{before.Video:F2}s - stays, the video ended (the next play starts the action)");
            return;
        }

        // ScissorsLanding returns one of the cut's edges, so an edge at or before start is
        // reported as the start and anything else as the end.
        NewLog.Info($"PLAYHEAD scissors exit @{before.Video:F2}s - to the new {(edge <= start ? "start" : "end")} {edge:F2}s");
        PlayheadSeek(new TimelineTime(edge, 0));
    }

    /// <summary>
    /// Every fresh document load (<see cref="DocumentLoaded"/>): the playhead back to its
    /// parked state - the clock and the seek gate belong to the document, and a quick
    /// Action switch must not carry them over.
    /// </summary>
    private void PlayheadReset()
    {
        // Every field cleared here is document-scoped; leaving any of them set lets a quick action
        // switch inherit the previous action's fold, seek gate or queued seek.
        PauseFoldNow = null;
        _directSeekUntilMs = 0;
        // Volatile write because the render path reads _playhead without the lock.
        Volatile.Write(ref _playhead, Playhead.Stopped);
        _sidebar.SetEditable(true);
        _seekPending = 0;
        _seekWanted = null;
        _lastTickAmbient = double.NaN;
    }

    /// <summary>The ONE place the playhead changes: publish (record + redraw + sidebar) and
    /// enforce the stop rule. <paramref name="next"/> is already normalized.</summary>
    private void PublishPlayhead(Playhead next, PlayheadCommand command, bool nearest = false)
    {
        var prev = _playhead;
        // Records compare by value, so an identical playhead neither rewrites the field nor
        // triggers a redraw.
        if (next != prev)
        {
            Volatile.Write(ref _playhead, next);
            InvalidateVisual();
        }
        if (next.At != prev.At)
            _sidebar.RefreshValues();
        if (next.Playing != prev.Playing)
        {
            // Leaving playback settles an open pause fold as stayed, so the fold needs no drag to
            // count as decided.
            if (!next.Playing && PauseFoldNow is { Stayed: false } closed)
                PauseFoldNow = closed with { Stayed = true }; // decided (no-drag-needed rule; ALV-123-K6)
            // Starting playback ends every in-progress gesture first: pending drags and native
            // creation are cancelled, while a polyline in progress is finished so its authored
            // points are kept.
            if (next.Playing)
            {
                CancelDragNew();
                NativeCreationCancel("playback");
                PolyCreationFinish("playback"); // native KI-6: the authored prefix survives
            }
            _sidebar.SetEditable(!next.Playing); // live edits are pause-only
            DVM?.NotifyPlayheadChanged(); // the player's matching state (native finding 12)
        }
        // The command is applied even when the state did not change, so HoldFrame always re-pauses
        // the player and re-seeks to the playhead.
        switch (command)
        {
            case PlayheadCommand.HoldFrame:
                DVM?.VideoPlayer?.Pause();
                SeekVideo(next.At.Video, nearest);
                break;
            case PlayheadCommand.Play:
                DVM?.VideoPlayer?.Play();
                break;
        }
        // Runs after every publish so the player's rate follows the authored segment under the new
        // playhead position.
        ApplyAuthoredRate();
    }

    /// <summary>
    /// The authored speed segments set the player's rate at the playhead while the app
    /// speed is 1x (the user's own speed control wins otherwise).
    /// </summary>
    private void ApplyAuthoredRate()
    {
        var player = DVM?.VideoPlayer;
        if (DVM == null || player == null || player.IsPassthroughPlayer || player.IsLive())
            return;
        // Only an idle transport takes authored rates; during a seek or after the end the rate is
        // left alone.
        if (PlayerTransport() != Transport.Idle)
            return;
        if (DVM.VideoPlayerSpeed != 1.0)
            return; // the app speed owns the motor's rate
        var want = Pauses.RateAt(_playhead.At.Video);
        // The rate is set only on a change, keeping repeated publishes from re-issuing the same
        // speed and logging it each time.
        if (player.GetSpeed() == want)
            return;
        player.SetSpeed(want);
        NewLog.Info($"PLAYHEAD rate {want:0.##}x @{_playhead.At.Video:F2}s (authored)");
    }

    private void SeekVideo(double video, bool nearest = false, bool quiet = false)
    {
        var player = DVM?.VideoPlayer;
        if (player == null) return;
        // While a seek is in flight a new one is not started; only the latest target is kept, and
        // the previous queued target is overwritten, so many rapid seeks collapse into one
        // follow-up seek once the current one lands.
        if (_seekPending != 0)
        {
            // At-most-one-in-flight: a superseding seek queues as the newest WANTED target.
            _seekWanted = (video, nearest, quiet && (_seekWanted?.Quiet ?? true));
            return;
        }
        // The serial identifies this seek; SeekLanded ignores completions whose serial no longer
        // matches _seekPending, so a stale completion cannot start the queued seek early.
        var serial = ++_seekSerial;
        _seekPending = serial;
        _seekTarget = video;
        if (!quiet)
            NewLog.Info($"PLAYHEAD seek ({video:F2}s, +{_playhead.At.Pause:F2}s)");
        // When a pause sits at the target (or nearest is asked), the seek aims just before it by
        // Pauses.AtTolerance so the player lands on the paused frame's side of the boundary rather
        // than past it.
        var target = nearest || Pauses.At(video) is not null
            ? video - Pauses.AtTolerance
            : video;
        // ONE completion-gated seek: the transport owns the landing.
        player.SetCurrentTime(target,
            () => Dispatcher.UIThread.Post(() => SeekLanded(serial)),
            _ => Dispatcher.UIThread.Post(() => SeekLanded(serial)));
    }

    /// <summary>The landing gate (ALV-123-J1): a completion runs only while its seek is
    /// still the current one (superseded seeks complete silently).</summary>
    private void SeekLanded(int serial)
    {
        // A completion for a superseded serial is dropped here, and PlayheadReset zeroes
        // _seekPending so completions from a previous document also fall through.
        if (_seekPending != serial)
            return;
        _seekPending = 0;
        // The queued target is cleared before reissuing, since SeekVideo may queue again into
        // _seekWanted if another seek is still pending.
        if (_seekWanted is { } wanted)
        {
            _seekWanted = null;
            SeekVideo(wanted.Video, wanted.Nearest, wanted.Quiet);
        }
    }

    public bool GhostsShown => _showGhosts;

    public void ToggleGhosts()
    {
        _showGhosts = !_showGhosts;
        // The native pipeline draws from the model, so the redraw is all ToggleGhosts needs here.
        NewLog.Info("GHOSTS " + (_showGhosts ? "on" : "off"));
        InvalidateVisual();
        // ALV-129-K7a: the MODEL bar's live past/future band mirrors the ghosts setting.
        foreach (var timelineView in SymbolsTimelineViews())
            timelineView.ShowGhosts(_showGhosts);
    }

    public bool SnapOn => _snapOn;

    // Same physical key as the ADR 0012 drag-gesture table, but that table resolves drags
    // against the native dictionaries - here the held state is enough: the gestures below run
    // against the model directly.
    private bool ShiftHeld => EditGestures.SymmetricResize;

    /// <summary>Clamps a heading's division count to the supported range.</summary>
    internal static int ClampDivisions(int divisions)
        => Math.Clamp(divisions, 0, MaxHeadingDivisions);

    public void ToggleSnap()
    {
        _snapOn = !_snapOn;
        // Committed-arrow display setting (native pipeline): no redraw needed.
        NewLog.Info("SNAP " + (_snapOn ? "on" : "off"));
        // The helper's hint names the current state - republish under the pointer now.
        ShowPlacement(null);
        DVM?.OnSnapChanged(); // sidebar snap-off notice (Audits App A02)
    }

    // ---- New pipeline gestures: regular translate / transform / delete -------------------------

    // ---- New pipeline (ADR 0014) --------------------------------------------------------------

    private DrawingSymbol FirstSelected => _selection.Length > 0 ? _selection[0] : null;

    // Note-chip publish (host boundary): read the selected window's stat fill into a NEW record
    // reference (never mutable after publish); the chip's memo detaches from the model so a
    // live edit re-paints.
    private void PublishNoteStripState()
    {
        var action = DVM?.CurrentVideoAction;
        if (!ReferenceEquals(action, _noteStripAction))
        {
            _noteStripAction = action;
            _noteStripState = null; // the new window's text decides on the first frame
        }
        var db = action?.DBVideoAction;
        
        if (db?.IncludeActionNumber == true)
            db.RefreshActionNumber();
        var text = NoteStrip.TextFor(action?.DBVideoAction);
        if (text is null)
        {
            if (_noteStripState is not null) { Volatile.Write(ref _noteStripState, null); InvalidateVisual(); }
            return;
        }
        // Carry the ONSET over a same-text refresh - the chip must not pop back on every
        // player position change.
        var previous = _noteStripState;
        // An unchanged text and size returns without invalidating; the onset time below is also
        // carried across a text change so the chip does not restart its appearance.
        if (previous is not null && previous.Text == text && previous.Size == _noteSize)
            return; // unchanged: do NOT invalidate
        var since = previous?.Since ?? _newAmbientClock.Elapsed.TotalSeconds;
        Volatile.Write(ref _noteStripState, new NoteStripState(text, _noteSize, since));
        InvalidateVisual();
    }

    /// <summary>
    /// The speed badge's contents from the view model's flags: value text and/or color rim.
    /// </summary>
    private void PublishSpeedBadgeState()
    {
        var show = DVM?.ShowSpeed == true;
        var withValue = show && DVM!.ShowSpeedValue;
        var withColor = show && DVM!.ShowSpeedColor;
        var current = _speedBadgeState;
        // Nothing is republished when visibility and both flags already match, avoiding a redraw
        // per call.
        if (show == (current is not null)
            && (current is null || (current.WithValue == withValue && current.WithColor == withColor)))
            return;
        Volatile.Write(ref _speedBadgeState, show ? new SpeedBadgeState(withValue, withColor) : null);
        InvalidateVisual();
    }

    private List<DrawingSymbol> SymbolsSnapshot()
    {
        lock (_newPipelineLock)
        {
            // The copy is taken under the lock so callers can iterate it while gestures mutate the
            // live list.
            return _newPipelineSymbols.ToList();
        }
    }
    // ---- Layer 3: render + model + window ------------------------------------------------------

    private void PublishActionWindow()
    {
        PublishFieldProjection(); // the mapping rides the same selection-change events
        var action = DVM?.CurrentVideoAction;
        var window = action is null ? null : new ActionWindow(action.StartTime, action.EndTime);
        // Value equality on the window record means an identical start and end skips the redraw.
        if (_actionWindow == window)
            return;
        Volatile.Write(ref _actionWindow, window);
        InvalidateVisual();
    }

    private void PublishFieldProjection()
    {
                        var db = DVM?.CurrentVideoAction?.DBVideoAction;
                        var mapper = db?.FieldMapper;
        // Without an action or a temporal mapper the projection is dropped, and the memo is
        // forgotten so a mapper that returns later is parsed again.
        if (db == null || mapper?.TemporalPointMapper == null)
        {
                _unmappable.Clear(); // the marks' unmappable window ends with the window
            if (_fieldProjection is null)
                return;
            _mappingCheck.Forget();
            Volatile.Write(ref _fieldProjection, null);
            InvalidateVisual();
            return;
        }

        // XML changes → parse; reference repeats → keep the memo (the pure change rule).
        string xml;
        try
        {
            // Changed returns null when the mapper's XML is unchanged, leaving the current
            // projection in place.
            if (_mappingCheck.Changed(mapper) is not { } changedXml)
                return;
            xml = changedXml;
        }
        catch (Exception ex)
        {
            // The marks are derived data, so a string the XmlSerializer rejects (a bad hand
            // edit) must degrade to NO marks - never propagate out of this host boundary.
            // The unreadable string is remembered so the next tick neither retries nor re-logs it.
            _mappingCheck.Unreadable(mapper);
            // A fallback projection from the action itself keeps the marks when possible.
            IFieldProjection? fallback = null;
            // The fallback is best effort; any failure just leaves no projection.
            try
            {
                fallback = FieldProjectionAdapter.ForAction(db);
            }
            catch (Exception)
            {
            }

            Volatile.Write(ref _fieldProjection, fallback);
            InvalidateVisual();
            ReportProjectionFailure(db, ex.GetType().Name + ": " + ex.Message,
                fallback is not null);
            return;
        }

        // The adapter carries the mapping's XmlSerializer copy across the seam.
        _unmappable.Clear(); // retried points from the current failure are per-copy
        _projectionFailure = null;
        var (projection, failure) = FieldProjectionAdapter.ProjectionFor(db, xml);
        Volatile.Write(ref _fieldProjection, projection);
        InvalidateVisual();
        if (failure is null)
            NewLog.Info($"FIELD MAPPING published: {projection.MomentCount} moment(s), {mapper.Type} {mapper.Width}x{mapper.Height}");
        else
            ReportProjectionFailure(db, failure, projection is not null);
    }

    /// <summary>
    /// Logs one failure per REASON, not per tick: the cached mapping republishes on every
    /// VideoAction selection change.
    /// </summary>
    private void ReportProjectionFailure(DBVideoAction action, string failure, bool drawingLive)
    {
        // Only a new failure text is logged; the same reason on later publishes is silent until a
        // success resets _projectionFailure.
        if (failure == _projectionFailure)
            return;
        _projectionFailure = failure;
        NewLog.Error($"FIELD MAPPING copy failed for action '{action.ActionName}': {failure} - "
            + (drawingLive
                ? "drawing with the live mapping"
                : "drawing without a mapping"));
    }
    
    // ---- New-pipeline commands -----------------------------------------------------------------

    // Fresh-load reset (ADR 0014 C7): drag/model state from a previous action must not leak
    // into the next one before (or when) the new document populates.
    private void ResetNewPipeline()
    {
        DropDrags();
        CancelCamera();
        CancelAllSize();
        _sidebar.CancelCameraDrags();
        _sidebar.CancelSizeAllDrags(false);
        _cameraAllMoment = null;
        _allSizeShown = null;
        // Must precede _undo.Clear below, otherwise a drag still folding ticks would push an entry
        // into the new document's history.
        _undo.FlushPendingRun(); // before the clear: drag ticks fold into the closing drag's entry
        _documentAction = null;
        _actionCamera = CameraPerspective.Default;
        // A drawn style window must not outlive the document it was opened in.
        DVM?.EndDrawnStyle(true); // a style window dies at the first thing that follows it
        lock (_newPipelineLock)
        {
            _newPipelineSymbols.Clear();
        }
        _selection = Array.Empty<DrawingSymbol>();
        _creationPreview = null;
        ShowPlacement(null);
        _movePhase = MoveCreatePhase.Idle;
        _dragLinePhase = DragLinePhase.Idle;
        _dragLineStyle = null;
        _freehandPhase = FreehandPhase.Idle;
        _freehandStyle = null;
        _polyPhase = PolyPhase.Idle;
        _polyIndex = -1;
        _polyHoverEdge = null;
        _polyPressPending = false;
        _polyFrameVideo = double.NaN;
        _nativeFrameVideo = double.NaN;
        _undo.Clear(); // history is window-scoped (ADR 0013 A)
        ReplacePauses(new());
        PlayheadReset();
        _mappingCheck.Forget();
        _projectionFailure = null;
        Volatile.Write(ref _fieldProjection, null);
        _sidebar.Update(); // frame readout holds until the document overrides it
    }

    private void ReplacePauses(PauseTimeline pauses)
    {
        // The frame length comes from the current frame rate; at 25 fps FrameSeconds is 0.04 s.
        pauses.FrameSeconds = 1.0 / VideoFramerate;
        _pauses.Replace(pauses); // the controller's fold refreshes with the list
    }

    /// <summary>
    /// Reads the action's DrawingDocument and materializes the model. Runs on every VideoAction
    /// change.
    /// </summary>
    private void PopulateNewPipeline()
    {
        // The finally raises the document change and the sidebar load even when Populate returns
        // early or throws, so listeners always see the fresh-load boundary.
        try
        {
            Populate();
        }
        finally
        {
            // Fresh-load boundary.
            RaiseDocumentChangedNew();
            _sidebar.DocumentLoaded();
        }
    }

    private void Populate()
    {
        // On EVERY change: the Action-Window guides follow the selected action.
        PublishActionWindow();
        // Detection state is per-load - an in-flight scan's results drop.
        lock (_detectLock)
        {
            // Replacing the detection state under its lock drops results from a scan started on
            // the previous action.
            _knownBoxes = new Dictionary<long, List<(int, int, int, int)>>();
            _detectPending = null;
        }

        _detectedBoxes = Array.Empty<(int X, int Y, int W, int H)>();
        _lastDetectVideoTime = double.NaN;
        lock (_newPipelineLock)
        {
            _newPipelineSymbols.Clear();
        }

        // No Action window = nothing to draw on: the native pipeline only acts on an explicit
        // Action selection.
        var dBVideoAction = DVM?.CurrentVideoAction?.DBVideoAction;
        if (dBVideoAction == null)
            return;
        var load = ActionDocument.Load(dBVideoAction, 1.0 / VideoFramerate);

        // On a load error _documentAction stays null, so StoreDocument will not write the empty
        // model over the action's stored document.
        if (load.Error is { } loadError)
        {
            NewLog.Error($"DOCUMENT load failed for action '{dBVideoAction.ActionName}': {loadError} - left untouched");
            InvalidateVisual();
            return;
        }

        if (load.FromDocument)
            NewLog.Info(
                $"DOCUMENT loaded for action '{dBVideoAction.ActionName}': {load.Symbols.Count} symbol(s), {load.Pauses.Pauses.Count} pause(s), {load.Pauses.Segments.Count} speed segment(s), camera tilt={load.Camera.Tilt:0.#} perspective={load.Camera.Perspective:0.#}");
        lock (_newPipelineLock)
        {
            _newPipelineSymbols.AddRange(load.Symbols);
        }

        ReplacePauses(load.Pauses);
        _actionCamera = load.Camera;
        _documentAction = dBVideoAction;
        InvalidateVisual();
    }

    private void StoreDocument()
    {
        // The save boundary: serialize the current symbols, the pauses and the camera into the
        // action the document was loaded for.
                        var action = _documentAction;
        if (action == null)
            return;
        string document;
        int count;
        // Serialization and count happen under one lock so the logged count matches the stored
        // document.
        lock (_newPipelineLock)
        {
            document = SymbolJson.SerializeDocument(_newPipelineSymbols, Pauses, _actionCamera);
            count = _newPipelineSymbols.Count;
        }

        var pauseCount = Pauses.Pauses.Count;
        var segmentCount = Pauses.Segments.Count;

        void Store()
        {
            action.DrawingDocument = document;
            NewLog.Info(
                $"DOCUMENT stored ({document.Length} chars, {count} symbol(s), {pauseCount} pause(s), {segmentCount} speed segment(s)) for action '{action.ActionName}'");
        }

        // The write itself happens on the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
            Store();
        else
            Dispatcher.UIThread.Post(Store);
    }

    private void AddInteractive(DrawingSymbol symbol)
    {
        // The playhead is snapped to a frame before capture so the new symbol's timing lands on a
        // whole frame.
        SnapPlayheadToFrame();
        // The undo snapshot is taken before the add, so undoing restores the list without the
        // symbol.
        var before = _undo.Capture();
        lock (_newPipelineLock)
        {
            _newPipelineSymbols.Add(symbol);
        }
        _pauses.HostInPause(symbol, false, null);
        _undo.Push("add", before, false);
        Select(symbol);
        EnsureFieldMapping(new[] { symbol });
        _sidebar.Update();
        InvalidateVisual();
    }

    /// <summary>
    /// Symbols that need the terrain ask for a field mapping: static ones at the current
    /// frame (automatic mapping), tracked ones over their data span.
    /// </summary>
    private void EnsureFieldMapping(IReadOnlyList<DrawingSymbol> symbols)
    {
        var needing = symbols.Where(SymbolBar.NeedsTerrain).ToList();
        if (needing.Count == 0)
            return;
        TimelineWindow? span = null;
        var staticCount = 0;
        foreach (var symbol in needing)
        {
            // A null data extent marks a static symbol; Union of a null window with an extent
            // keeps the other side, so span stays null when all symbols are static.
            var extent = symbol.DataExtent(Pauses.FrameSeconds);
            if (extent is null)
                staticCount++;
            span = TimelineWindow.Union(span, extent);
        }
        if (staticCount > 0)
        {
            NewLog.Info($"FIELD MAPPING wanted by {staticCount} static symbol(s) @{CurrentVideoTime:F2}s");
            RunAutomaticFieldMappingIfMissing();
        }
        if (span is { } window)
        {
            NewLog.Info($"FIELD MAPPING wanted by {needing.Count - staticCount} tracked symbol(s), span {window.From.Video:F2}-{window.To.Video:F2}s");
            MapExtentAsync(window.From.Video, window.To.Video);
        }
    }

    /// <summary>
    /// Runs the automatic field mapping on the current frame in the background, unless the
    /// live mapper already has a moment here or a run for this moment is in flight.
    /// </summary>
    private unsafe void RunAutomaticFieldMappingIfMissing()
    {
        var live = DVM?.CurrentVideoAction?.FieldMapper;
        var frame = VideoFrameAsSkia;
        if (live is null || frame is null)
            return;
        var videoTime = CurrentVideoTime;
        // Skips the run when the live mapper already has a moment at this time.
        if (live.TemporalPointMapper.ExistsAtTime(videoTime, true))
            return;
        // A run on the same mapper within AtTolerance of this time counts as already in flight,
        // which keeps repeated adds from starting duplicate runs.
        if (_autoMappingRuns.Any(run => ReferenceEquals(run.Item1, live)
                                        && Math.Abs(run.Item2 - videoTime) <= Pauses.AtTolerance))
            return;
        _autoMappingRuns.Add((live, videoTime));
        // The mapping runs into a scratch mapper of the same type and size; only MoveResult on the
        // UI thread decides whether its moment reaches the live mapper.
        var scratch = new FieldMapper(live.Type, live.Width, live.Height);
        Task.Run(() =>
        {
            string error = null;
            try
            {
                // The frame is redrawn into an unpremultiplied RGBA copy so the mapper reads a
                // fixed pixel layout; the pointer is valid only while copy lives in this block.
                using var copy = new SKBitmap(new SKImageInfo(frame.Width, frame.Height,
                    SKColorType.Rgba8888, SKAlphaType.Unpremul));
                using (var canvas = new SKCanvas(copy))
                {
                    canvas.DrawBitmap(frame, 0f, 0f);
                }
                var pixels = (byte*)copy.GetPixels().ToPointer();
                error = FieldMappingToTerrainControl.RunAutomaticFieldMapping(scratch, pixels,
                    copy.Height, copy.Width, copy.RowBytes, videoTime);
            }
            catch (Exception ex)
            {
                error = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                // The finish is always posted, on error too, so the in-flight entry is removed and
                // a later request can retry.
                Dispatcher.UIThread.Post(() => FinishAutomaticFieldMapping(live, scratch, videoTime, error));
            }
        });
    }

    private void FinishAutomaticFieldMapping(FieldMapper live, FieldMapper scratch, double videoTime, string error)
    {
        // The exact videoTime captured at start is used, so only this run's entry is removed.
        _autoMappingRuns.RemoveAll(run => ReferenceEquals(run.Item1, live) && run.Item2 == videoTime);
        var result = AutomaticMapping.MoveResult(live, scratch, videoTime, error);
        NewLog.Info($"FIELD MAPPING auto run @{videoTime:F2}s: {result}");
        // A run finishing after cleanup does not republish into a torn-down control.
        if (result == "accepted" && !_isCleanedUp)
            PublishFieldProjection();
    }

    public void ImportImageNew(string source, SKPoint? centerRel)
    {
        if (CreationRefused("image import", double.NaN))
            return;
        CancelPanelDrags();
        var image = ImageCache.Get(source);
        var symbol = new ImageSymbol { ImagePath = source };
        var ctx = _lastNewCtx;
        var canvasSize = ctx == null
            ? new SKSize((float)Bounds.Width, (float)Bounds.Height)
            : ctx.CanvasSize;
        // With no centre given the image is centred; an image that failed to load is placed with
        // zero pixel size.
        symbol.PlaceAt(centerRel ?? new SKPoint(0.5f, 0.5f), canvasSize, image?.Width ?? 0, image?.Height ?? 0);
        var inline = ImageCache.IsInline(source);
        NewLog.Info($"IMPORT image src={(inline ? $"inline({source.Length / 1024}KB)" : source)} "
            + $"px={image?.Width ?? 0}x{image?.Height ?? 0} loaded={image is not null} "
            + $"size=({symbol.Size.Width:0.###},{symbol.Size.Height:0.###}) at=({symbol.Position.X:0.###},{symbol.Position.Y:0.###})");
        AddInteractive(symbol);
    }

    /// <summary>
    /// Copies the given symbols (those still in the model) as clipboard JSON. Animated or
    /// tracked symbols are frozen at the playhead first. Returns the copied sources, or null.
    /// </summary>
    private async Task<List<DrawingSymbol>> CopySymbols(DrawingSymbol[] symbols, Func<string, Task> write = null)
    {
        List<DrawingSymbol> sources;
        lock (_newPipelineLock)
        {
            // Only symbols still in the model are copied; ones deleted since the selection was
            // taken drop out.
            sources = _newPipelineSymbols.FindAll(symbol => Array.IndexOf(symbols, symbol) >= 0);
        }
        if (sources.Count == 0)
            return null;
        try
        {
            var copies = new List<DrawingSymbol>(sources.Count);
            foreach (var source in sources)
            {
                var copy = source.Clone();
                // Animated or tracked symbols are frozen at the playhead and lose their timeline,
                // so the pasted copy is a static picture of what was shown.
                var moving = source.Animation is not StaticAnimation
                    || (source is ITrackable trackable && trackable.TrackedTargets.Any(target => target.IsTracked));
                if (moving)
                {
                    copy.HoldAt(PlayheadNow, Pauses);
                    copy.Timeline = null;
                    // The copy keeps the resolved window when one exists, otherwise its own.
                    copy.Window = source.ResolvedWindow(Pauses.FrameSeconds) ?? copy.Window;
                }
                copies.Add(copy);
            }
            if (write == null)
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard is null)
                {
                    NewLog.Info("COPY failed: no clipboard");
                    return null;
                }
                write = copied => clipboard.SetValueAsync(SymbolsFormat, copied);
            }
            var text = SymbolJson.SerializeClipboard(copies);
            await write(text);
            NewLog.Info($"COPY {copies.Count} symbol(s), {text.Length} chars");
            return sources;
        }
        catch (Exception ex)
        {
            NewLog.Info("COPY failed: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }
}
