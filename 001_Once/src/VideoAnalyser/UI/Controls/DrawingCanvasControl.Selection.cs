using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using NLog;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    /// <summary>
    /// Reports what the side panel shows: a drawn symbol, a timeline band, or nothing.
    /// A band counts as the same when its id is the same
    /// </summary>
    private void ReportSelectionShown(object? shown)
    {
        // Set before the early return, so visibility is recorded even when the shown item is
        // unchanged.
        _panelVisible = shown != null;
        // A band is a boxed Guid, so == on object would compare references and report every
        // re-selection of the same band as a change; bands are compared by value instead.
        if (shown is Guid band
            ? _selectionShown is Guid wasBand && wasBand == band
            : shown == _selectionShown)
            return;

        _selectionShown = shown;

        // the panel reopens at full size
        if (shown == null)
            _sidebar.ResetSizeAll();

        // Raised only when the shown item actually changes, with true whenever something is shown.
        SelectionShownChanged?.Invoke(shown != null);
    }

    private void ShowSelection(IReadOnlyList<DrawingSymbol> symbols)
    {
        // An array is used as is; any other list is copied, so later changes to the caller's list
        // do not reach the selection.
        SetSelection(symbols as DrawingSymbol[] ?? symbols.ToArray());

        // Selecting a symbol while the time tool is armed switches the toolbar back to selection,
        // so the next press edits instead of drawing a segment.
        if (symbols.Count > 0 && TimeToolArmed)
            SetToolbarTool("Selection");

        _sidebar.CloseEffectPage();
        // Posted rather than called, so the sidebar rebuilds after the current input handling has
        // finished.
        Dispatcher.UIThread.Post(_sidebar.Update);

        InvalidateVisual();
    }

    private void ShowSelected(DrawingSymbol? symbol)
        => ShowSelection(symbol == null ? Array.Empty<DrawingSymbol>() : [symbol]);

    private void OnTimelineBandSelected(Guid old, Guid now)
    {
        if (now != Guid.Empty)
        {
            // Re-selecting the band already shown, with no symbols selected, changes nothing and
            // skips the sidebar refresh.
            if (now == _selectedBand && _selection.Length == 0) return;
            // A band and drawn symbols are never selected together: picking a band clears the
            // symbols first.
            Select(null);
            _selectedBand = now;
        }
        else if (old != Guid.Empty && old == _selectedBand)
        {
            // Only the band this control holds is cleared; a deselect of some other band is
            // ignored by the final else.
            _selectedBand = Guid.Empty;
        }
        else return;

        _sidebar.CloseEffectPage();
        Dispatcher.UIThread.Post(_sidebar.Update);

        InvalidateVisual();
    }

    /// <summary>
    /// A timeline press off every part: the band is cleared unless symbols are selected
    /// </summary>
    private void OnTimelineBandLeft()
    {
        // While symbols are selected the press belongs to them, and the band stays as it is.
        if (_selection.Length > 0) return;
        NewLog.Info("TIME part left: a timeline press off every part");
        ClearBand();
    }

    /// <summary>
    /// Installs a new selection. <paramref name="sameSlot"/>: each symbol stands for the one
    /// before, so what the panel shows is updated in place rather than cleared and refilled
    /// </summary>
    private void ReplaceSelection(DrawingSymbol[] symbols, bool sameSlot)
    {
        // what the panel shows is the same part, in another instance
        if (sameSlot && _selectionShown is DrawingSymbol && symbols.Length > 0)
            _selectionShown = symbols[0];

        // the host follows the replaced symbol on to its replacement
        if (sameSlot && _selection.Length == 1 && symbols.Length == 1 &&
            (DVM?.FollowsDrawnSymbol(_selection[0]) ?? false))
            DVM.DrawnSymbolReplaced(symbols[0]);

        // Recents and redraw follow the new selection, so they run after it is installed.
        _selection = symbols;
        SelectionToRecents();
        InvalidateVisual();
    }

    internal void Deselect()
    {
        // Nothing to clear: no drag is cancelled and the sidebar is not rebuilt.
        if (_selection.Length == 0 && _selectedBand == Guid.Empty) return;

        // Drags are cancelled before the selection goes, so none keeps working on a symbol that is
        // no longer selected.
        CancelDrags();

        // the sidebar may hold the keyboard; it goes back to the canvas afterwards
        var hadFocus = _sidebar.Panel?.IsKeyboardFocusWithin ?? false;

        Select(null);
        foreach (var timelineView in SymbolsTimelineViews())
            timelineView.DeselectAll();

        // Called directly, not posted, so the panel is empty before focus returns to the canvas.
        _sidebar.Update();

        InvalidateVisual();

        if (hadFocus)
            Focus(NavigationMethod.Unspecified);
    }

    /// <summary>
    /// Deselects when something drawn is selected or no band is; otherwise clears the band
    /// </summary>
    internal void EscapeSelection()
    {
        // A band alone is cleared on its own; every other case is a full deselect.
        if (_selection.Length != 0 || _selectedBand == Guid.Empty)
        {
            Deselect();
            return;
        }

        CancelDrags();

        var hadFocus  = _sidebar.Panel?.IsKeyboardFocusWithin  ?? false;

        ClearBand();

        if (hadFocus ) Focus(NavigationMethod.Unspecified);
    }

    /// <summary>
    /// The style the armed tool draws with; none for the pen and import archetypes
    /// </summary>
    private DrawingSymbol? ArmedStyle =>
        _creationArchetype is CreationArchetype.Pen or CreationArchetype.Import
            ? null : _currentCategory?.Current;

    /// <summary>
    /// True when a band is selected with nothing drawn and a tool is armed: the band lets go
    /// and the press carries on to the canvas
    /// </summary>
    private bool BandYieldsToTool()
    {
        // Nothing yields unless only a band is selected and either a drawing style or the time
        // tool is armed.
        if (_selection.Length != 0 || _selectedBand == Guid.Empty ||
            (ArmedStyle == null && !TimeToolArmed)) return false;

        // The band is dropped without a sidebar update; the press that follows refreshes it.
        _selectedBand = Guid.Empty;
        foreach (var timelineView in SymbolsTimelineViews())
            timelineView.DeselectAll();
        InvalidateVisual();
        return true;
    }

    private bool TimeToolArmed => _currentCategory?.Name == "TimeSegment";

    public void ArmTimeTool()
    {
        var category = DVM?.CategoryNamed("TimeSegment");
        if (category == null) return;

        // The playhead is held before the tool arms, so the segment starts from a still frame.
        HoldPlayhead("time tool");
        // Cleared to null first, so setting the same category again still counts as a change and
        // the tool re-arms.
        DVM.SelectedDrawingToolCategory = null;
        DVM.SelectedDrawingToolCategory = category;
    }

    private SidebarBuilder CreateSidebarBuilder() => new(_newPipelineSymbols, _newPipelineLock)
    {
        GetSelection = () => _selection,
        GetSelectedBand = () => _selectedBand,
        TimeToolArmed = () => TimeToolArmed,
        GetDefaultPauseSeconds = _pauses.GetDefaultPauseSeconds,
        GetNewPartSeconds = PauseController.NewPartSeconds,
        SetNewPartSeconds = PauseController.SaveNewPartSeconds,
        GetDefaultRate = PauseController.DefaultRate,
        SetDefaultRate = PauseController.SaveDefaultRate,
        GetTimeKind = PauseController.TimeKind,
        SetTimeKind = PauseController.SaveTimeKind,
        AddTimeSegment = AddTimeSegment,
        PlanTimeSegment = PlanTimeSegment,
        PreviewTimeSegment = PreviewTimeSegment,
        PreviewEdge = PreviewEdge,
        PreviewWhole = PreviewWhole,
        EdgePlaying = EdgePlaying,
        CutEdgePreview = CutEdgePreview,
        PreviewPartLength = PreviewPartLength,
        GetPartUnderPlayhead = PartUnderPlayhead,
        OtherActionsPauses = OtherActionsPauses,
        SetActionPauses = SetActionPauses,
        SetAllPauses = SetAllPauses,
        DeleteBand = DeleteBand,
        SelectSymbol = ShowSelected,
        SegmentSetDuration = _pauses.SetSegmentDuration,
        SegmentLengthFor = _pauses.SegmentLengthFor,
        SegmentSetRate = _pauses.SetSegmentRate,
        GetStyle = () => ArmedStyle,
        Shown = (symbols, effect) =>
        {
            // Every timeline view follows what the canvas panel shows, so they stay in step.
            foreach (var timelineView in SymbolsTimelineViews())
                timelineView.FollowCanvas(symbols, effect);
        },
        GetPauses = () => Pauses,
        GetNow = NewNowTime,
        IsDragging = () => _newDragging,
        CanEdit = () => CanEdit,
        SetPanelVisible = ReportSelectionShown,
        Invalidate = InvalidateVisual,
        CaptureState = _undo.Capture,
        PushUndo = _undo.Push,
        HoldRun = _undo.HoldRun,
        CancelRun = _undo.CancelRun,
        CommitEdit = ApplyEdit,
        RunAction = RunActionWithStepKeys,
        GetActionWindow = _pauses.ActionBounds,
        PauseSetDuration = _pauses.SetDuration,
        EnsureFieldMapping = EnsureFieldMapping,
        SwapSelectedDesign = SwapSelectedDesign,
        SwapStyleDesign = sibling => _currentCategory?.Swap(sibling),
        IsEffectKindAllowed = kind => Gate.EffectKind(kind),
        IsCategoryLicensed = name => Gate.CategoryLicensed(name),
        IsEditable = symbol => Gate.Editable(symbol),
        CanLayOnPitch = () => Gate.CanLayOnPitch,
        TimeControl = () => Gate.TimeControl,
        CameraBegin = BeginCamera,
        CameraTo = CameraTo,
        CameraEnd = EndCamera,
        CameraSet = CameraSet,
        RefreshCameraAll = RefreshCameraAll,
        AllSizeBegin = BeginAllSize,
        AllSizeTo = AllSizeTo,
        AllSizeEnd = EndAllSize,
    };

    /// <summary>
    /// Deletes the symbols with one undo step and drops them from the selection
    /// </summary>
    internal void DeleteSymbolsFromTimeline(List<DrawingSymbol> symbols, object? preCaptured = null)
    {
        // An empty list pushes no undo step.
        if (symbols.Count == 0) return;

        // a running all-symbol size drag is cancelled first, unless the caller captured the state
        if (preCaptured == null && _allSizeBefore != null)
            symbols = [.. CancelDragsHolding([.. symbols], CancelAllSizeDrag)];
        // Cancelling may leave nothing to delete.
        if (symbols.Count == 0) return;

        // captured before any removing, so one undo puts every removed symbol back together
        var before = preCaptured ?? _undo.Capture();

        // When none of the symbols was still in the document, no empty undo step is pushed.
        if (RemoveFromDocument(symbols) == 0) return;

        _undo.Push("delete", before, false);
        DropFromSelection(symbols);
    }

    /// <summary>
    /// Takes the symbols out of the document and reanchors the effect page. Nothing undo or
    /// selection related. Returns how many were removed (those that were still there)
    /// </summary>
    private int RemoveFromDocument(List<DrawingSymbol> symbols)
    {
        // Taken before removal, so the effect page can find its symbol again at its new position.
        var moving = _sidebar.EffectPageSymbol();

        var removed = new List<(DrawingSymbol drawing, int index)>();
        lock (_newPipelineLock)
        {
            foreach (var drawing in symbols)
            {
                // Indexes are taken one by one after each RemoveAt, so each recorded index is the
                // position at the moment of removal, not in the original list.
                var index = _newPipelineSymbols.IndexOf(drawing);
                if (index < 0) continue;

                removed.Add((drawing, index));
                _newPipelineSymbols.RemoveAt(index);
            }
        }
        if (removed.Count == 0) return 0;

        // Run outside the lock, once the list is final.
        foreach (var (drawing, _) in removed)
            _pauses.DropEmptyAutoPause(drawing);

        _sidebar.ReanchorEffectPage(moving);

        return removed.Count;
    }

    /// <summary>
    /// Takes the symbols out of the selection, refreshing the panel and recents
    /// </summary>
    private void DropFromSelection(List<DrawingSymbol> symbols)
    {
        // The array is rebuilt only when a selected symbol was removed; otherwise the same
        // instance is kept.
        if (Array.Exists(_selection, symbols.Contains))
            _selection = Array.FindAll(_selection, selected => !symbols.Contains(selected));

        SelectionToRecents();
        Dispatcher.UIThread.Post(_sidebar.Update);
        InvalidateVisual();
    }

    /// <summary>
    /// Removes a node from its polygon as one undo step
    /// </summary>
    private void DeleteNode(PolyBase poly, int node)
    {
        // Captured before RemoveNode, since the undo state must hold the node.
        var before = _undo.Capture();
        if (!poly.RemoveNode(node))
        {
            NewLog.Info("DELETE node refused (min count)");
            return;
        }

        // The bar part may point at the removed node, so it is dropped.
        _barPart = null;
        _undo.Push("delete node", before, false);
        NewLog.Info($"DELETE node {node} count={poly.Nodes.Count}");
        _sidebar.Update();
        InvalidateVisual();
    }

    /// <summary>
    /// Moves the symbol in the document so that it sits before <paramref name="before"/>
    /// </summary>
    internal void MoveSymbolBefore(DrawingSymbol symbol, DrawingSymbol? before)
    {
        // Moving a symbol before itself is a no-op.
        if (symbol == before) return;

        var moving = _sidebar.EffectPageSymbol();

        lock(_newPipelineLock)
        {
            var from = _newPipelineSymbols.IndexOf(symbol);
            // A symbol no longer in the document is left alone, and the effect page is not
            // reanchored.
            if (from < 0) return;

            // The target index is worked out on the list as it stands, with the symbol still in
            // it.
            var to = TimelineDomain.DocumentIndexBefore(_newPipelineSymbols, symbol, before);
            if (to == from) return;

            _newPipelineSymbols.RemoveAt(from);
            _newPipelineSymbols.Insert(to, symbol);
        }

        _sidebar.ReanchorEffectPage(moving);

        InvalidateVisual();
    }

    /// <summary>
    /// Follows the player's box when the frame has one under the click, else the drawing's own
    /// tracking size, else a default size
    /// </summary>
    internal static (float width, float height) TrackRegionSize(DrawingSymbol symbol, SKPoint position,
        IReadOnlyList<(int tlx, int tly, int brx, int bry)>? boxes,
        float frameWidth, float frameHeight, float canvasAspect)
    {
        // A player's box under the click takes precedence over the symbol's own size.
        var player = PlayerBoxUnder(boxes, position, frameWidth, frameHeight);
        if (player is { } box)
            return (box.Width, box.Height);

        return symbol is ITrackable trackable && trackable.TrackRegionSize(canvasAspect) is { } size
            ? (size.Width, size.Height)
            : (0.06f, 0.12f);
    }

    /// <summary>
    /// Shows the tracking progress for a run and returns its progress and hide callbacks
    /// </summary>
    public Func<CancellationTokenSource, (Action<double> progress, Action hide)>? ShowTrackingProgress { get; set; }

    /// <summary>
    /// The symbol a live track is writing, with its paused seconds — nothing once the run is over
    /// </summary>
    internal (DrawingSymbol drawing, double pausedSeconds, double willPause)? TrackingNow =>
        _trackingInProgress ? _runDone : null;

    /// <summary>
    /// Halts the playhead where it is and returns the video time the run is timed to
    /// </summary>
    private double StopPlayheadForRun()
    {
        // A dormant player is also halted, so the run reads a fixed frame.
        var holding = _playhead.Playing || PlayerTransport() == Transport.Ended;
        if (holding)
            PublishPlayhead(_playhead.Halt(), PlayheadCommand.HoldFrame, false);

        // Read after the halt, so the time is the frame the playhead stopped on.
        return _playhead.At.Video;
    }

    /// <summary>
    /// Resumes playback after a run unless it is already playing or the player is dormant
    /// </summary>
    private void PlayAfterRun(string run)
    {
        // Playback is not toggled when already playing, since the command would pause it.
        if (_playhead.Playing || PlayerTransport() == Transport.Ended) return;

        // A failing play command is logged and does not end the run.
        try { DVM?.VideoPlayerTogglePlayCommand?.Execute(null); }
        catch (Exception e) { NewLog.Info($"Play after the run failed: {e}"); }

        // Logged only when the toggle actually started playback.
        if (_playhead.Playing)
            NewLog.Info($"{run}: plays on");
    }

    /// <summary>
    /// No run starts while field mapping is open
    /// </summary>
    private bool FieldMappingBlocksRun(string run)
    {
        if (DVM?.IsFieldMappingActive != true) return false;

        NewLog.Info($"{run}: field mapping is open, no run starts.");
        return true;
    }

    /// <summary>
    /// Tracks each member in turn, then resumes playback
    /// </summary>
    private async Task TrackSymbolsAsync(DrawingSymbol[] members)
    {
        // Members run one after another, never in parallel; the first one that returns false stops
        // the rest and leaves playback paused.
        foreach (var drawing in members)
            if (!await TrackSymbolAsync(drawing))
                return;      // cancelled or failed: the run is over

        PlayAfterRun("Live track");
    }
}
