/*
 * Lets the user draw and edit symbols on a canvas over the current video frame, and accepts
 * dropped image files, which it imports through the view model. Pointer input is turned into
 * coordinates relative to the control's size and sent, in a fixed priority, to the active creation
 * gesture, the poly tool or the general New* press/move/release handlers. View model property
 * changes are handled on the UI thread: they switch the armed tool, watch the categories for
 * loading, rebuild the pipeline and can start a background player detection. A press records in
 * _barPart which part of the selected symbol it hit, and UpdateSymbolBar later reads that to place
 * the symbol bar and its step buttons. DrawingCanvasControl_CleanUp undoes the subscriptions,
 * timer and render buffers, and only its first call does anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Rendering;
using Once.Drawing.Editing;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Tracking;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.UI.Common;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl : UserControl
{
    [return: NotNull]
    private Grid CreateCanvasContainer()
    {
        var container = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };

        // The canvas is created and added only on the first call; if canvas already exists, the
        // grid comes back with its two equal columns but no children.
        if (canvas == null)
        {
            canvas = new Canvas
            {
                Background = Brushes.Transparent,
                Name = nameof(canvas)
            };
            container.Children.Add(canvas);
        }

        return container;
    }

    private void SetupStyles()
    {
        var resourceDictionary = new ResourceDictionary();
        // The shared resources are merged into a new dictionary that replaces this control's
        // Resources, and the shared styles are added to its Styles.
        resourceDictionary.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://AlraLia"))
        { Source = new Uri("avares://AlraLia/Resources/Common/CommonResources.axaml") });

        // Assign to DrawingCanvasControl.Resources
        Resources = resourceDictionary;
        Styles.Add(new StyleInclude(new Uri("avares://AlraLia")) { Source = new Uri("avares://AlraLia/Resources/Common/CommonStyles.axaml") });
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        e.Handled = true;

        // A drag offers Move only when it carries at least one file. With no transfer, or no
        // files, it gets None. A non-null but empty file array returns without setting any effect.
        if (e.DataTransfer != null)
        {
            var files = e.DataTransfer.TryGetFiles();
            if (files != null)
            {
                if (files.Length > 0)
                {
                    e.DragEffects = DragDropEffects.Move;
                }

                return;
            }
        }

        e.DragEffects = DragDropEffects.None;
    }

    private bool CheckIfFileExtensionIsAllowed(string filePath)
    {
        var allowed = false;
        if (!string.IsNullOrEmpty(filePath))
        {
            // The extension includes its dot and is lower-cased, so "clip.PNG" is checked as
            // ".png" against allowedFileExtensionsForDrop. A path with no extension yields an
            // empty string.
            var extension = Path.GetExtension(filePath).ToLower();
            if (allowedFileExtensionsForDrop.Contains(extension))
            {
                allowed = true;
            }
        }

        return allowed;
    }

    private void DropFileOnCanvas(object? sender, DragEventArgs e)
    {
        e.Handled = true;

        if (e.DataTransfer != null)
        {
            var files = e.DataTransfer.TryGetFiles();
            if (files is { Length: > 0 })
            {
                // Each dropped item is checked on its own: it needs a local path that exists on
                // disk and an allowed extension. Every item that passes runs ImportImageCommand
                // once with that path, and items without a local path are skipped.
                foreach (IStorageItem file in files)
                {
                    var localPath = file?.TryGetLocalPath();
                    if (file != null && localPath != null && File.Exists(localPath) &&
                        CheckIfFileExtensionIsAllowed(localPath) && DataContext is DrawViewModel viewModel)
                    {
                        viewModel.ImportImageCommand.Execute(localPath);
                    }
                }
            }
        }
    }

    private void DrawingCanvasControl_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        dispatcherTimer.Start();
    }

    public void DrawingCanvasControl_CleanUp()
    {
        // The flag makes cleanup run once, so repeated calls cannot unsubscribe or dispose
        // anything twice.
        if (_isCleanedUp)
        {
            return;
        }

        _isCleanedUp = true;
        // Pending undo work is flushed first, while the view model and the category subscriptions
        // are still attached.
        _undo.FlushPendingRun();

        DVM.PropertyChanged -= OnViewModelPropertyChanged;
        // The interceptor is cleared only if it is still this control's handler, so one that was
        // installed by someone else stays in place.
        if (DVM.PlayToggleInterceptor == OnPlayToggleRequested)
        {
            DVM.PlayToggleInterceptor = null;
            DVM.IsPlayheadPlaying = null;
        }

        _sidebar.Detach();
        if (_currentCategory != null) _currentCategory.CurrentChanged -= OnStyleChanged;
        DVM?.EndDrawnStyle(kept: true);
        // Passing null detaches OnCategoryLoading from every watched category.
        WatchCategories(null);

        Once.VideoAnalyser.Infrastructure.AppSettings.Changed -= OnAppSettingChanged;
        dispatcherTimer.Stop();
        dispatcherTimer.Tick -= PeriodicUpdate;
        // The flag and CompleteAdding on Q come after the timer stop.
        runComputeAlphaServer = false;
        Q.CompleteAdding();
        CloseSymbolsTimeline();
        foreach (var view in _attachedTimelineViews) view.Dispose();
        _attachedTimelineViews.Clear();

        // The temporary bitmaps and canvases are disposed under _renderTmpLock, so code that holds
        // the same lock never sees them freed halfway through.
        using (_renderTmpLock.EnterScope())
        {
            _renderTmpCanvas?.Dispose();
            _renderTmpCanvas = null;
            _renderTmpBitmap?.Dispose();
            _renderTmpBitmap = null;
            _frameCopy?.Dispose();
            _frameCopy = null;
            _alphaCopy?.Dispose();
            _alphaCopy = null;
            _noteStrip.Dispose();
        }
    }

    private bool IsAutodetectionOn()
    {
        return DataContext is DrawViewModel { IsAutodetectionEnabled: true } ? true : false;
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Changes raised off the UI thread are re-posted to it, so the switch below always runs on
        // the UI thread.
        if (!Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() => OnViewModelPropertyChanged(sender, e));
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(DrawViewModel.SelectedDrawingToolCategory):
                // Picking the already armed tool again counts as a second click on it.
                if (DVM.SelectedDrawingToolCategory is { } category && category == _currentCategory)
                {
                    OnArmedToolClickedAgain();
                    break;
                }
                // The handler returns at once for null or for the current category, so only a real
                // change goes on.
                OnCurrentDrawingToolChanged(DVM.SelectedDrawingToolCategory);
                break;
            case nameof(DrawViewModel.IsInEditMode):
                OnIsInEditModeChanged(DVM.IsInEditMode);
                break;
            case nameof(DrawViewModel.DrawingToolCategories):
                WatchCategories(DVM.DrawingToolCategories);
                break;
            case nameof(DrawViewModel.CurrentVideoAction):
                // The pipeline is reset before it is populated again for the new video action.
                ResetNewPipeline();
                PopulateNewPipeline();
                break;
        }
    }

    /// <summary>
    /// Follows a tool the toolbar picked: ends the previous tool's creation gestures, watches the
    /// new category's style and, when the tool detects players, starts a detection run.
    /// </summary>
    private void OnCurrentDrawingToolChanged(DrawingToolCategory? category)
    {
        if (category is null || category == _currentCategory) { return; }
        // The pending undo run and any poly under creation are finished while the old tool is
        // still current.
        _undo.FlushPendingRun();
        PolyCreationFinish("tool switch");
        // The old category's handler is removed before the new one is added, so OnStyleChanged
        // only hears from the current category.
        if (_currentCategory is not null) { _currentCategory.CurrentChanged -= OnStyleChanged; }
        _currentCategory = category;
        category.CurrentChanged += OnStyleChanged;
        _creationArchetype = category.Archetype;
        _categoryDetects = category.Detects;
        RefreshDetectingTool();
        MoveCreationCancel("move-a-player");
        DragLineCancel("tool switch");
        FreehandCancel("tool switch");
        // The selection is dropped only when the new tool creates something or the time tool is
        // armed.
        if (category.Archetype != DrawingSymbols.Creation.CreationArchetype.None || TimeToolArmed) { Deselect(); }
        _sidebar.Update();
        DeselectAllRecentElements();

        if (_categoryDetects && IsAutodetectionOn())
        {
            // The playing state is read here on the UI thread before the detection is started on a
            // thread-pool task. The task's result is not awaited.
            bool isPlayerPlaying = !IsInEditMode;
            _ = Task.Run(() => DetectPlayers(isPlayerPlaying));
        }
    }

    // The pending undo run is flushed whenever a watched category starts loading.
    private void WatchCategories(List<DrawingToolCategory>? categories)
    {
        if (_watchedCategories != null)
        {
            // Handlers are removed from the previous list before it is replaced, so no category
            // keeps two subscriptions or stays attached after being dropped.
            foreach (var watched in _watchedCategories) watched.Loading -= OnCategoryLoading;
        }

        _watchedCategories = categories;
        if (categories != null)
        {
            foreach (var watched in categories) watched.Loading += OnCategoryLoading;
        }
    }

    private void OnCategoryLoading() => _undo.FlushPendingRun();

    /// <summary>
    /// The current style changed: the band yields to the tool unless the compound is handing over
    /// the style, then the sidebar is refreshed.
    /// </summary>
    private void OnStyleChanged()
    {
        if (!_compoundHandsStyle) { BandYieldsToTool(); }
        // The sidebar update is posted rather than called, so it runs later on the UI thread.
        Dispatcher.UIThread.Post(_sidebar.Update);
    }

    // The armed tool was picked again: when the band yields, the sidebar is refreshed.
    private void OnArmedToolClickedAgain()
    {
        if (BandYieldsToTool()) { _sidebar.Update(); }
    }

    private void DeselectAllRecentElements()
    {
        if (DataContext is DrawViewModel viewModel) viewModel.DeselectRecentSymbol();
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!IsInEditMode || canvas is null) { return; }
        EditGestures.SymmetricResize = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var posRelative = e.GetPosition(canvas);
        // The position is made relative to the control's size. For example, (480, 270) in a
        // 960×540 control becomes (0.5, 0.5).
        var rel = new SKPoint((float)(posRelative.X / Bounds.Width), (float)(posRelative.Y / Bounds.Height));
        LastPointerCanvasPosition = rel;
        _pasteStreak = 0;  // a pointer move ends any paste-nudge run
        // Creation gestures that are under way take the move ahead of the poly tool and the
        // general handlers, as long as no New* drag is running.
        if (MoveCreationActive && !_newDragging) { MoveCreationMove(rel); e.Handled = true; return; }
        if (DragLineCreationActive && !_newDragging) { DragLineMove(rel); e.Handled = true; return; }
        if (FreehandCreationActive && !_newDragging) { FreehandMove(rel); e.Handled = true; return; }
        EndPolyWithoutTool();
        if (PolyToolActive && !_newDragging)
        {
            var p = rel;
            // A pending press stops being a click once the pointer moves past the drag threshold.
            if (_polyPressPending && HandleHitDist(p.X - _polyPressRel.X, p.Y - _polyPressRel.Y) > MoveDragThresholdRel)
                _polyPressPending = false;
            UpdatePolyHover(p);
            InvalidateVisual();
            e.Handled = true;
            return;
        }
        // Without a pipeline tool, every move goes to NewPointerMoved, whether or not a button is
        // held.
        if (!NewPipelineToolActive)
        {
            NewPointerMoved(rel);
            e.Handled = true;
            return;
        }

        // With a pipeline tool only an ongoing drag follows the pointer.
        if (_newDragging)
        {
            NewPointerMoved(rel);
        }
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!IsInEditMode) { return; }
        // A release with no press recorded by OnPointerPressed is ignored, and the flag is cleared
        // before anything else runs.
        if (!IsPointerPressed) { return; }
        IsPointerPressed = false;
        _pressToggles = false;
        if ((GetDataContext() as DrawViewModel)?.ModalContainer?.Children?.Count > 0)
        {
            (GetDataContext() as DrawViewModel)?.CloseAnyModalDialogIfOpened();
        }

        // Without a pipeline tool, the release goes straight to NewPointerReleased and skips the
        // creation branches below.
        if (!NewPipelineToolActive)
        {
            NewPointerReleased();
            e.Handled = true;
            return;
        }
        if (MoveCreationActive && !_newDragging) { MoveCreationRelease(); e.Handled = true; return; }
        if (DragLineCreationActive && !_newDragging) { DragLineRelease(); e.Handled = true; return; }
        if (FreehandCreationActive && !_newDragging) { FreehandRelease(); e.Handled = true; return; }
        if (PolyToolActive && !_newDragging)
        {
            // A press that was held as pending and never moved past the drag threshold becomes a
            // poly click at the point where it was pressed, not where it was released.
            if (_polyPressPending)
            {
                _polyPressPending = false;
                PolyCreationPress(_polyPressRel);
            }
            e.Handled = true;
            return;
        }

        if (_newDragging)
        {
            NewPointerReleased();
        }
        e.Handled = true;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!IsInEditMode || canvas is null) { return; }
        IsPointerPressed = true;
        EditGestures.SymmetricResize = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // A press toggles only when no pipeline tool is armed and TimelineUi.Primary reports the
        // modifier held.
        _pressToggles = !NewPipelineToolActive && TimelineUi.Primary(e.KeyModifiers);
        if ((GetDataContext() as DrawViewModel)?.ModalContainer?.Children?.Count > 0)
        {
            (GetDataContext() as DrawViewModel)?.CloseAnyModalDialogIfOpened();
        }

        var posRelative = e.GetPosition(canvas);
        var rel = new SKPoint((float)(posRelative.X / Bounds.Width), (float)(posRelative.Y / Bounds.Height));
        // Presses are swallowed while a drag line or freehand stroke is being created, while a
        // New* drag is running, or when TimelineUi refuses this press.
        if (DragLineCreationActive || FreehandCreationActive ||
            _newDragging || TimelineUi.RefusesPress(e.GetCurrentPoint(canvas).Properties))
        {
            e.Handled = true;
            return;
        }

        // A right press goes to NewRightPressed. Any other non-left press is marked handled and
        // dropped.
        if (!e.GetCurrentPoint(canvas).Properties.IsLeftButtonPressed)
        {
            if (e.GetCurrentPoint(canvas).Properties.IsRightButtonPressed)
            {
                NewRightPressed(rel);
            }

            e.Handled = true;
            return;
        }

        // Starting anything on the canvas ends a held poly first.
        EndPolyWithoutTool();

        if (NewPipelineToolActive && !MoveCreationActive && !PolyCreationActive)
        {
            // With the poly tool, the second press of a double click skips NewPointerPressed.
            // Otherwise a press that hits something, or that CreationRefused turns down, stops
            // here.
            if (!PolyToolActive || e.ClickCount < 2)
            {
                var pressed = NewPointerPressed(rel);
                NoteBarNode(rel);
                if (pressed || CreationRefused($"with {Archetype}"))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        if (MoveToolActive) { MoveCreationPress(rel); e.Handled = true; return; }
        if (DragLineToolActive) { DragLinePress(rel); e.Handled = true; return; }
        if (FreehandToolActive) { FreehandPress(rel); e.Handled = true; return; }
        if (ClickPlaceToolActive)
        {
            // Only the first press of a double click places a symbol, so a double click creates
            // one symbol, not two.
            if (e.ClickCount < 2) { ClickPlaceCreate(rel); }
            e.Handled = true;
            return;
        }

        if (PolyToolActive)
        {
            var p = rel;
            if (e.ClickCount >= 2) { e.Handled = true; return; }
            // An attached, selected poly pressed on one of its own handles starts dragging it;
            // any other press is kept pending until release or a move past the drag threshold.
            if (_polyPhase == PolyPhase.Attached && PolyAttached is { } pb
                && ReferenceEquals(FirstSelected, pb)
                && TryStartOwnHandleDrag(p))
            {
                _polyOwnGesture = true;
                NoteBarNode(p);
                BeginCanvasDrag();
                e.Handled = true;
                return;
            }

            // The press is only recorded here. OnPointerMoved cancels it past the drag threshold,
            // and OnPointerReleased turns it into a poly click.
            _polyPressRel = p;
            _polyPressPending = true;
            e.Handled = true;
            return;
        }

        if (!NewPipelineToolActive)
        {
            // A double press may insert a node; otherwise it is handled as a plain press.
            if (e.ClickCount == 2 && TryInsertNodeByDoubleClick(rel))
            {
                e.Handled = true;
                return;
            }
            NewPointerPressed(rel);
            NoteBarNode(rel);
            e.Handled = true;
            return;
        }

        NewLog.Info($"CREATE {Archetype}: no canvas gesture for this toolbar entry");
        e.Handled = true;
    }

    public void SetToolbarTool(string drawingToolName)
    {
        // The switch is queued on the UI thread and not awaited. An unknown name, or the category
        // already selected, changes nothing.
        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            var category = DVM?.CategoryNamed(drawingToolName);
            if (category == null || category == DVM!.SelectedDrawingToolCategory) return;
            // If the view model raises PropertyChanged for this, OnViewModelPropertyChanged picks
            // the new tool up from there.
            DVM.SelectedDrawingToolCategory = category;
        });
    }

    public ViewModelBase? GetDataContext()
    {
        return DVM;
    }

    /// <summary>
    /// Returns the known boxes for the current video frame as one (x, y, width, height) pixel
    /// box each; empty when no frame is loaded.
    /// </summary>
    public List<(int x, int y, int width, int height)> GetOneShotDetections()
    {
        var bitmap = VideoFrameAsSkia;
        return bitmap is null
            ? []
            : [.. BoxesFor(_knownBoxes, bitmap, CurrentVideoTime)];
    }

    /// <summary>
    /// Turns the symbol buttons on or off and logs the change.
    /// </summary>
    private void SetSymbolBar(bool on)
    {
        _symbolBarOn = on;
        NewLog.Info("Symbol buttons: " + (on ? "ON" : "OFF"));
        InvalidateVisual();
    }

    /// <summary>
    /// Remembers which part of the selected symbol a press landed on, so the symbol bar can sit
    /// beside it: the dragged or hit node of a poly, else the nearest quick-edit point.
    /// </summary>
    private void NoteBarNode(SKPoint rel)
    {
        // The hint is cleared first, so a press that lands on nothing leaves no stale part for
        // UpdateSymbolBar.
        _barPart = null;
        DrawingSymbol? focus = FirstSelected;
        if (focus is null) { return; }

        if (focus is PolyBase b)
        {
            // The press point with the poly's display displacement taken off.
            SKPoint shown = ShownDisplacement(b);
            // The display displacement is taken off before the node lookup. With rel (0.5, 0.5)
            // and a displacement of (0.1, 0), the node is looked up at (0.4, 0.5).
            var undisplaced = new SKPoint(rel.X - shown.X, rel.Y - shown.Y);
            // The handle of a running drag wins over whatever node lies under the press point.
            if (_newDragging && _newDragHandle?.Id is string gestureId
                && PolyBase.NodeOfHandle(gestureId) is { } gestureNode)
            {
                _barPart = (b, gestureNode);
                return;
            }

            if (b.NodeAt(undisplaced) is { } node)
            {
                _barPart = (b, node);
            }
        }
        else if (ShownContext(focus) is { } ctx
            && SymbolBar.NearestPoint(focus.QuickEditPoints(ctx), rel, NewCanvasAspect) is { } nearest)
        {
            _barPart = (focus, nearest);
        }
    }

    /// <summary>
    /// Shows, hides and positions the symbol bar and its step buttons for the single selected symbol.
    /// </summary>
    private void UpdateSymbolBar()
    {
        if (Content is not Grid host) { return; }
        RenderContext? lastCtx = _lastNewCtx;
        PauseInterval qbPause = SettledPause(_playhead);
        Guid foldedPause = FoldedAwayPause(_playhead);
        DrawingSymbol? focus = _symbolBarOn && _selection.Length == 1 ? FirstSelected : null;
        // No buttons unless exactly one shown symbol is selected, editing is possible and no
        // creation or tracking is under way.
        SymbolBarOffer worn;
        (SymbolBarOffer, bool, bool) shown;
        if (focus is null || lastCtx is null || _isCleanedUp || !IsInEditMode || !CanEdit || NativeCreationActive
            || _trackingInProgress || !Shown(focus, lastCtx, qbPause, foldedPause))
        {
            // The controls are hidden only when they were shown before, so repeated calls in the
            // hidden state touch nothing.
            if (_symbolBarShown is not null)
            {
                _symbolBarShown = null;
                _symbolBar.IsVisible = _barBack.IsVisible = _barForward.IsVisible = false;
            }

            return;
        }

        worn = SymbolBar.OfferFor(_selection, Pauses, Gate.CanTrack, Gate.CanTrackTerrain, Gate.CanOverlay);
        bool back = worn.Steps && StepTarget(focus, -1) is not null;
        bool forward = worn.Steps && StepTarget(focus, 1) is not null;
        shown = (worn, back, forward);
        // The bar and both step buttons are built and added to the host grid the first time they
        // are needed.
        if (_symbolBar is null)
        {
            host.Children.Add(_symbolBar = BuildSymbolBar());
            host.Children.Add(_barBack);
            host.Children.Add(_barForward);
        }

        // The tuple of offer and step availability is cached, so visibility is reset only when one
        // of them changes.
        if (_symbolBarShown is not { } before1 || before1 != shown)
        {
            _barBack.IsVisible = _barForward.IsVisible = worn.Steps;
            _barBack.Active = shown.Item2;
            _barForward.Active = shown.Item3;
            _barTrack.IsVisible = worn.Track;
            _barOverlay.IsVisible = worn.Overlay;
            _barMore.IsVisible = SymbolBar.MenuKeys(worn).Count > 0;
            _symbolBar.IsVisible = true;
            _symbolBarShown = shown;
        }

        Rect rect = Bounds;
        float w = (float)rect.Width, hh = (float)rect.Height;
        var canvasSize = new SKSize(w, hh);
        // The part the last press landed on, if it belongs to this symbol.
        int? nodeHint = _barPart is { } barPart && ReferenceEquals(barPart.Item1, focus) ? barPart.Item2 : null;
        var shownCtx = ShownContext(focus, lastCtx, qbPause);
        // The bar is anchored at a quick-edit point, else at the hinted node's box, else at the
        // symbol's bounds, displaced the way the symbol is drawn.
        SKRect anchor;
        var quickEditPoints = focus.QuickEditPoints(shownCtx);
        if (quickEditPoints.Count > 0)
        {
            // A node hint beyond the quick-edit points falls back to the first point. The anchor
            // is a 20×20 pixel box around the point, converted from relative to pixel units.
            var p = quickEditPoints[nodeHint is { } point && point < quickEditPoints.Count ? point : 0];
            anchor = SKRect.Create(p.X * w - SymbolBarPointHalf, p.Y * hh - SymbolBarPointHalf, 20f, 20f);
        }
        else if (focus is PolyBase pb && nodeHint is { } nodeIndex && nodeIndex < pb.Nodes.Count)
        {
            anchor = pb.NodeBox(nodeIndex);
            anchor.Offset(focus.GetRenderDisplacement(shownCtx));
            // NodeBox is in relative units, so the corners are scaled to pixels by the control's
            // width and height.
            anchor = new SKRect(anchor.Left * w, anchor.Top * hh, anchor.Right * w, anchor.Bottom * hh);
        }
        else
        {
            anchor = focus.GetBoundingBox();
            anchor.Offset(focus.GetRenderDisplacement(shownCtx));
            anchor = new SKRect(anchor.Left * w, anchor.Top * hh, anchor.Right * w, anchor.Bottom * hh);
        }

        // The base of 2 counts two buttons that are always there. The others are added when
        // visible.
        int visibleButtons = 2
            + (_barTrack.IsVisible ? 1 : 0)
            + (_barOverlay.IsVisible ? 1 : 0)
            + (_barMore.IsVisible ? 1 : 0);
        // The width is the buttons plus 4-pixel gaps between them. For example, three visible
        // buttons give 3 × SymbolBarButton + 8, at a height of 28.
        var buttonSize = new SKSize((float)(visibleButtons * SymbolBarButton + (visibleButtons - 1) * 4d), 28);
        PlaceAt(_symbolBar!, QuickEditPlacement.Place(anchor, buttonSize, canvasSize, SymbolBarGap));
        if (worn.Steps)
        {
            var around = anchor;
            // Without a hint, the first tracked target is used.
            int keyIndex = nodeHint.GetValueOrDefault();
            if (focus is ITrackable tracked
                && keyIndex < tracked.TrackedTargets.Count
                && RegionShown(tracked.TrackedTargets[keyIndex], shownCtx, focus.MotionClockFor(shownCtx)) is { } keyRegion)
            {
                // A tracked symbol's step buttons sit beside its tracked region.
                around = new SKRect(keyRegion.Left * w, keyRegion.Top * hh, keyRegion.Right * w, keyRegion.Bottom * hh);
            }

            var (backAt, forwardAt) = QuickEditPlacement.Sides(around, new SKSize(28, 28), canvasSize, SymbolBarGap);
            PlaceAt(_barBack, backAt);
            PlaceAt(_barForward, forwardAt);
        }
    }

    /// <summary>
    /// Moves a control to a canvas point through its margin, touching the margin only when it
    /// actually changes.
    /// </summary>
    private static void PlaceAt(Control control, SKPoint at)
    {
        // Whole pixels only.
        var margin = new Thickness(Math.Round(at.X), Math.Round(at.Y), 0, 0);
        // The assignment is skipped when the margin is unchanged.
        if (control.Margin != margin)
        {
            control.Margin = margin;
        }
    }
}
