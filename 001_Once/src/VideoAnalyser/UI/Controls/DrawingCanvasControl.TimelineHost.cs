/*
 * Manages where the symbols timeline view lives: in its own window, in a docked slot, or closed.
 * It builds the callback bundle through which that view reads and edits canvas state. It also
 * builds the undo stack, wiring its restore hooks back into the canvas, and exposes the public
 * document calls for undo, visible symbols, deleting, clearing and reloading. Closing detaches the
 * view from its current host before disposing it, and clears the window field before closing the
 * window so the window's own close handler does not re-enter. A small toolbar button control with
 * an active or dimmed state closes the file.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.CoachBoard;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.AI;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using SkiaSharp;
using static Once.Drawing.DrawingSymbol;


namespace Once.VideoAnalyser.UI.Controls
{
    public partial class DrawingCanvasControl : UserControl
    {
        /// <summary>
        /// Built on first access of Value through LoadPlayerDetector; the default Lazy mode runs
        /// that loader once even when several threads ask at the same time.
        /// </summary>
        static readonly Lazy<ObjectDetector> PlayerDetector = new(LoadPlayerDetector);
        static readonly TimeSpan DetectSettle = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// Dash pattern of 4 units drawn and 8 skipped, starting at phase 0.
        /// </summary>
        static readonly SKPathEffect MoveBandDash = SKPathEffect.CreateDash([4f, 8f], 0f);
        /// <summary>
        /// Unit square from 0,0 to 1,1.
        /// </summary>
        static readonly SKRect SnapCanvas = new(0, 0, 1, 1);
        /// <summary>
        /// Corner ids in clockwise order from top-left: top-left, top-right, bottom-right,
        /// bottom-left.
        /// </summary>
        static readonly string[] RegionCornerIds = ["box-tl", "box-tr", "box-br", "box-bl"];
        static readonly SKPathEffect GizmoDashEffect = SKPathEffect.CreateDash([6f, 4f], 0f);
        static readonly SKColor SnapGuideHorizontal = new(229, 57, 53);
        static readonly SKColor SnapGuideVertical = new(67, 160, 71);
        static readonly SKColor SnapGuideDiagonal = new(212, 85, 200);
        /// <summary>
        /// Custom string clipboard format registered under an application-specific name.
        /// </summary>
        static readonly DataFormat<string> SymbolsFormat = DataFormat.CreateStringApplicationFormat("once.drawing.symbols");
        static readonly NLog.Logger NewLog = NLog.LogManager.GetLogger("NewDrawing");
        static readonly Process _selfProcess = Process.GetCurrentProcess();
        /// <summary>
        /// Linear filtering for bitmap draws.
        /// </summary>
        static readonly SKSamplingOptions Blit = new(SKFilterMode.Linear);

        internal void CloseSymbolsTimeline()
        {
            // The view is taken out of its current host before it is disposed, whichever host that
            // is.
            if (SymbolsTimelinePlace == TimelinePlace.Window)
            {
                TakeTimelineFromWindow();
            }
            else if (SymbolsTimelinePlace == TimelinePlace.Docked)
            {
                TakeTimelineFromDock();
            }

            // Clearing the hover stops the canvas from highlighting a symbol that came from the
            // disposed view.
            _symbolsTimeline?.Dispose();
            _symbolsTimeline = null;
            _timelineHover = null;
            InvalidateVisual();
            // Only raises a place change when the place is not already Closed, so repeated closes
            // do not fire the event again.
            if (SymbolsTimelinePlace != TimelinePlace.Closed)
            {
                SetTimelinePlace(TimelinePlace.Closed);
            }
        }

        /// <summary>
        /// Builds a new view on a fresh host bundle, mirrors the current tracking busy state and
        /// records it as the current timeline. The caller still has to put it in a window or a
        /// dock.
        /// </summary>
        SymbolsTimelineView CreateSymbolsTimeline()
        {
            SymbolsTimelineView view = new(BuildTimelineHost());
            view.UndockRequested += UndockSymbolsTimeline;
            view.SetBusy(_trackingInProgress);
            view.TakeCanvasSubject();
            _symbolsTimeline = view;
            return view;
        }

        void ShowTimelineInWindow(SymbolsTimelineView view)
        {
            view.IsDocked = false;
            SymbolsTimelineWindow window = new(view);
            // The handler compares against the current window. A window that has been replaced, or
            // that was closed by TakeTimelineFromWindow after the field was cleared, returns early
            // and does not close the timeline again.
            window.Closed += (_, _) =>
            {
                if (_symbolsTimelineWindow != window)
                {
                    return;
                }

                _symbolsTimelineWindow = null;
                CloseSymbolsTimeline();
            };
            _symbolsTimelineWindow = window;
            window.Show();
        }

        /// <summary>
        /// Clears the window field before closing, so the Closed handler above sees a mismatch.
        /// _symbolsTimeline is left set and returned, so the same view can be rehosted.
        /// </summary>
        SymbolsTimelineView TakeTimelineFromWindow()
        {
            SymbolsTimelineView view = _symbolsTimeline;
            SymbolsTimelineWindow window = _symbolsTimelineWindow;
            if (window != null)
            {
                _symbolsTimelineWindow = null;
                window.Detach();
                window.Close();
            }

            return view;
        }

        void TakeTimelineFromDock()
        {
            // Empties the slot only if it still holds this view, so other content placed there is
            // left alone.
            if (_timelineDockSlot != null && _timelineDockSlot.Content == _symbolsTimeline)
            {
                _timelineDockSlot.Content = null;
            }

            if (_symbolsTimeline != null)
            {
                _symbolsTimeline.IsDocked = false;
            }

            return;
        }

        void SetTimelinePlace(TimelinePlace place)
        {
            // The new place is stored and logged even after cleanup; only the change event is held
            // back once _isCleanedUp is set.
            SymbolsTimelinePlace = place;
            NewLog.Info($"TIMELINE place: {place}");
            if (_isCleanedUp)
            {
                return;
            }

            SymbolsTimelinePlaceChanged?.Invoke(place);
            return;
        }

        List<DrawingSymbol> SymbolsInAction()
        {
            List<DrawingSymbol> symbols;
            // Copies the list under the lock, so the domain filter below runs without holding it.
            lock (_newPipelineLock)
            {
                symbols = [.. _newPipelineSymbols];
            }

            PauseTimeline pauses = _pauses.Timeline;
            (double start, double end) domain = TimelineDomain.Of(pauses, _pauses.ActionBounds());
            symbols.RemoveAll(symbol => !TimelineDomain.ContainsIn(symbol, pauses, domain));
            return symbols;
        }

        internal TimelineHost BuildTimelineHost()
        {
            // The view model is read once, at build time. If it is null, SeekTo, ScrubTo,
            // TogglePlay and IsPlaying are left null on the host.
            DrawViewModel viewModel = (GetDataContext() as DrawViewModel);
            return new TimelineHost
            {
                GetSymbols = SymbolsInAction,
                GetPauses = () => ShownPauses,
                GetVideoTime = () => _playhead.At.Video,
                GetPauseElapsed = () => _playhead.At.Pause,
                Invalidate = () =>
                {
                    // Posting queues the repaint on the UI thread, so the timeline may call
                    // Invalidate from any thread.
                    Dispatcher.UIThread.Post(InvalidateVisual);
                },
                CaptureState = _undo.Capture,
                GetDefaultPauseSeconds = _pauses.GetDefaultPauseSeconds,
                PushUndo = _undo.Push,
                CancelDrag = CancelRollback,
                CancelDrags = CancelDrags,
                Undo = _undo.Undo,
                Redo = _undo.Redo,
                CanUndo = () => _undo.CanUndo,
                CanRedo = () => _undo.CanRedo,
                GetIconPath = StringToIImageResolver.GetIconDrawingPath,
                GetToolFace = symbol =>
                {
                    // Maps the symbol to its sidebar category and then to a toolbar button. It
                    // yields null when either step finds nothing, and otherwise the icon with its
                    // localized label.
                    string category = SidebarBuilder.CategoryOf(symbol);
                    (string icon, string action, string label)? button = category == null ? null : ToolbarCatalog.ButtonOf(category);
                    return button == null ? null : (button.Value.icon, Labels.GetLabel(button.Value.label));
                },
                Editable = symbol => Gate.Editable(symbol),
                Keyable = (symbol, key) => Gate.CanKey(symbol, key),
                Effects = effect => Gate.CanEffect(effect),
                TimeControl = () => Gate.TimeControl,
                GetRealTimePreview = () => _realTimePreview,
                SetRealTimePreview = on =>
                {
                    // Publishes the flag with a volatile write and then repaints.
                    Volatile.Write(ref _realTimePreview, on);
                    InvalidateVisual();
                },
                GetGhosts = () => GhostsShown,
                ToggleGhosts = ToggleGhosts,
                GetActionWindow = _pauses.ActionBounds,
                SeekTo = viewModel == null ? null : to =>
                {
                    // Before moving the playhead, leaves the current band if the target video time
                    // lies outside it. Scrubbing is the same call with PlayheadSeek's extra
                    // argument set to true.
                    LeaveBandIfOutside(to.Video, "timeline");
                    PlayheadSeek(to);
                },
                ScrubTo = viewModel == null ? null : to =>
                {
                    LeaveBandIfOutside(to.Video, "timeline");
                    PlayheadSeek(to, true);
                },
                SelectInCanvas = ShowSelection,
                HoverInCanvas = symbol =>
                {
                    // Stores the symbol the timeline is hovering so the canvas can mark it on the
                    // next paint.
                    _timelineHover = symbol;
                    InvalidateVisual();
                },
                GetSelected = () => FirstSelected,
                GetSelection = () => _selection,
                InsertManualPause = (video, duration) =>
                {
                    // Each pause or segment edit below is followed by a sidebar band refresh, so
                    // the band display tracks the timeline.
                    PauseEdit(() => _pauses.InsertManual(video, duration));
                    _sidebar.RefreshBand();
                },
                DeleteBand = DeleteBand,
                PauseSetDuration = (id, duration) =>
                {
                    _pauses.SetDuration(id, duration);
                    _sidebar.RefreshBand();
                },
                BandSelected = OnTimelineBandSelected,
                BandLeftByPress = OnTimelineBandLeft,
                BeginPauseResize = _pauses.BeginResize,
                PauseResizeFrom = (start, duration) =>
                {
                    _pauses.ResizeFrom(start, duration);
                    _sidebar.RefreshBand();
                },
                PauseSetVideo = (id, video) =>
                {
                    PauseEdit(() => _pauses.SetVideo(id, video));
                    _sidebar.RefreshBand();
                },
                OnFrameGrid = _pauses.OnFrameGrid,
                MergePauses = (source, target) =>
                {
                    PauseEdit(() => _pauses.Merge(source, target));
                    _sidebar.RefreshBand();
                },
                InsertSegment = (video, rate, duration) =>
                {
                    // Reports true only when the add outcome is TimeAdd.Added; any other outcome
                    // returns false after the refresh.
                    bool moved = _pauses.AddSegment(video, rate, duration).Result == PauseController.TimeAdd.Added;
                    _sidebar.RefreshBand();
                    return moved;
                },
                SegmentSetVideo = (id, video) =>
                {
                    _pauses.SetSegmentVideo(id, video);
                    _sidebar.RefreshBand();
                },
                SegmentSetStart = (id, video) =>
                {
                    _pauses.SetSegmentStart(id, video);
                    _sidebar.RefreshBand();
                },
                SegmentSetDuration = (id, duration) =>
                {
                    _pauses.SetSegmentDuration(id, duration);
                    _sidebar.RefreshBand();
                },
                SegmentSetRate = (id, rate) =>
                {
                    // Passes back the boolean that SetSegmentRate returns, after the sidebar
                    // refresh.
                    bool moved = _pauses.SetSegmentRate(id, rate);
                    _sidebar.RefreshBand();
                    return moved;
                },
                DeleteSymbols = DeleteSymbolsFromTimeline,
                MoveSymbolBefore = MoveSymbolBefore,
                OpenEffectOptions = (symbol, index) =>
                {
                    // Selects the symbol first, so the effect page opens for it; the sidebar
                    // update is posted rather than run inline.
                    Select(symbol);
                    _sidebar.OpenEffectPage(index);
                    NewLog.Info($"EFFECT page open fx:{index} (timeline select)");
                    Dispatcher.UIThread.Post(_sidebar.Update);
                    InvalidateVisual();
                },
                GetOpenEffectPage = _sidebar.OpenEffectPageIndex,
                GetNow = () => PlayheadNow,
                TogglePlay = viewModel == null ? null : () => viewModel.VideoPlayerTogglePlayCommand.Execute(null),
                IsPlaying = viewModel == null ? null : () => viewModel.IsVideoPlaying
            };
        }

        DocumentUndo CreateDocumentUndo()
        {
            // The undo stack shares the pipeline's symbol list and its lock, so captures and
            // restores use the same guard as the render path.
            return new DocumentUndo(_newPipelineSymbols, _newPipelineLock)
            {
                GetPauses = () => _pauses.Timeline,
                GetSelection = () => _selection,
                SetSelection = ReplaceSelection,
                GetNow = () => PlayheadNow,
                GetAmbientNow = () => _newAmbientClock.Elapsed.TotalSeconds,
                RestoreSeek = capturedAt =>
                {
                    // Works out where the playhead would land for the captured moment. When that
                    // differs from the current moment, it keeps the landing spot in _restoreSeekAt
                    // before seeking.
                    TimelineTime keep = _playhead.OnSeek(capturedAt, PlayerTransport(), Pauses, out _).At;
                    if (!Pauses.SameMoment(keep, _playhead.At))
                    {
                        _restoreSeekAt = keep;
                    }
                    PlayheadSeek(capturedAt);
                },
                RestoreWithoutSeek = capturedAt => HandOverMoments(capturedAt, true),
                AfterRestore = () =>
                {
                    // After a restore, the look-before record, edge preview, drags, camera and
                    // polygon attachment are reset, then the sidebar and canvas are refreshed.
                    _lookBefore = null;
                    CutEdgePreview();
                    DropDrags();
                    CameraAfterRestore();
                    PolyReattachAfterRestore();
                    Dispatcher.UIThread.Post(_sidebar.Update);
                    InvalidateVisual();
                },
                AfterChange = StoreDocument,
                ForeignStep = label =>
                {
                    // When an unrelated undo step is recorded during polygon creation, the polygon
                    // is finished first, with the step label as the reason.
                    if (PolyCreationActive)
                    {
                        PolyCreationFinish($"foreign step '{label}'");
                    }
                },
                BeforeStep = RecordLookBefore,
                AfterStep = CarryLookToStyles,
                Invalidate = InvalidateVisual,
                GetCamera = () => _actionCamera,
                SetCamera = camera => _actionCamera = camera
            };
        }

        public bool CanUndoNew => _undo.CanUndo;
        public bool CanRedoNew => _undo.CanRedo;
        public void UndoNew() => _undo.Undo();
        public void RedoNew() => _undo.Redo();
        public event Action DocumentChangedNew;

        void RaiseDocumentChangedNew()
        {
            // Both subscribers run on the UI thread, whatever thread raised the change.
            Dispatcher.UIThread.Post(() =>
            {
                DocumentChangedNew?.Invoke();
                InvalidateVisualForTimeSliders?.Invoke();
            });
        }

        public (List<DrawingSymbol> symbols, PauseTimeline pauses) DocumentNew()
        {
            return (SymbolsInAction(), _pauses.Timeline);
        }

        public double MomentToleranceNew => _pauses.Timeline.AtTolerance;
        public bool HasSelectionNew => FirstSelected != null;

        /// <summary>
        /// Uses the context from the last render. Before any render it is null, and the result is
        /// empty.
        /// </summary>
        public List<DrawingSymbol> VisibleNew() => VisibleAt(_lastNewCtx);

        // what the canvas shows at the playhead
        List<DrawingSymbol> VisibleAt(RenderContext ctx)
        {
            if (ctx == null)
            {
                return [];
            }

            // The settled pause and the folded-away pause are worked out once per call and shared
            // by every Shown test.
            PauseInterval settled = SettledPause(_playhead);
            Guid gone = FoldedAwayPause(_playhead);
            // Filtering runs on a snapshot, so the live list is not changed.
            List<DrawingSymbol> visible = SymbolsSnapshot();
            visible.RemoveAll(symbol => !Shown(symbol, ctx, settled, gone));
            return visible;
        }

        public void DeleteVisibleNew()
        {
            // Does nothing when editing is not allowed. Otherwise drags are cancelled first and
            // the visible symbols go through the same delete path as the timeline.
            if (!CanEdit)
            {
                return;
            }

            CancelDrags();
            DeleteSymbolsFromTimeline(VisibleNew());
            return;
        }

        public bool ClearDocumentNew(Once.VideoAnalyser.Database.db.DBVideoAction action)
        {
            // Acts only on the action currently loaded. For a null or different action it returns
            // false and changes nothing.
            if (_documentAction == null || action != _documentAction)
            {
                return false;
            }

            CancelDrags();
            // State is captured before any mutation, so a single undo step brings back the
            // symbols, pauses, segments and camera together.
            object state = _undo.Capture();
            List<DrawingSymbol> symbols;
            lock (_newPipelineLock)
            {
                symbols = [.. _newPipelineSymbols];
            }

            // Counts are read before ReplaceAll empties both lists; they are used for the log and
            // for the choice of undo step below.
            int pauseCount = _pauses.Timeline.Pauses.Count;
            int segmentCount = _pauses.Timeline.Segments.Count;
            _pauses.Timeline.ReplaceAll([], []);
            _actionCamera = CameraPerspective.Default;
            NewLog.Info($"DOCUMENT cleared on the canvas for action '{action.ActionName}': {symbols.Count} symbol(s), {pauseCount} pause(s), {segmentCount} speed segment(s)");
            // With symbols, deletion goes through the timeline path with the early capture. With
            // only pauses or segments, for example 0 symbols and 2 pauses, a "delete" step is
            // pushed directly. With nothing at all, the document is just stored.
            if (symbols.Count > 0)
            {
                DeleteSymbolsFromTimeline(symbols, state);
            }
            else if (pauseCount > 0 || segmentCount > 0)
            {
                _undo.Push("delete", state);
                InvalidateVisual();
            }
            else
            {
                StoreDocument();
            }

            return true;
        }

        public void ReloadDocumentNew()
        {
            // Reset must come before populate, so the pipeline is refilled from an empty state.
            ResetNewPipeline();
            PopulateNewPipeline();
            return;
        }

        sealed partial class SymbolBarButtonControl : Border
        {
            /// <summary>
            /// Fixed colours for the button: frame background, icon at rest, and icon on hover.
            /// </summary>
            static readonly IBrush Frame = new SolidColorBrush(Color.Parse("#484A4C"));
            static readonly IBrush Normal = new SolidColorBrush(Color.Parse("#A6ABAE"));
            static readonly IBrush Highlighted = new SolidColorBrush(Color.Parse("#23D186"));
            readonly Avalonia.Controls.Shapes.Path _icon;
            /// <summary>
            /// Buttons start active.
            /// </summary>
            bool _active = true;

            public SymbolBarButtonControl(string labelKey, string iconPath, Action run)
            {
                // A square button sized by SymbolBarButton, with the icon path scaled uniformly to
                // at most 14 by 14 inside it.
                Width = SymbolBarButton;
                Height = SymbolBarButton;
                CornerRadius = new CornerRadius(5);
                Background = Frame;
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Top;
                Cursor = new Cursor(StandardCursorType.Hand);
                ToolTip.SetTip(this, Labels.GetLabel(labelKey));
                _icon = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse(iconPath),
                    Fill = Normal,
                    Stretch = Stretch.Uniform,
                    MaxWidth = 14,
                    MaxHeight = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Child = _icon;
                PointerPressed += (_, e) =>
                {
                    // The press is marked handled even when the button is inactive, so the event
                    // does not bubble on to parent controls; only a left press on an active button
                    // runs the action.
                    e.Handled = true;
                    if (_active && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    {
                        run();
                    }
                };
                PointerEntered += (_, _) =>
                {
                    // Inactive buttons do not highlight on hover.
                    if (_active)
                    {
                        _icon.Fill = Highlighted;
                    }
                };
                // Leaving always resets the icon colour, whether or not the button is active.
                PointerExited += (_, _) => _icon.Fill = Normal;
            }

            public bool Active
            {
                get => _active;
                set
                {
                    // Setting the same value does nothing. Going inactive dims the button to 40%
                    // opacity and removes any hover highlight; going active restores full opacity.
                    if (_active == value)
                    {
                        return;
                    }

                    _active = value;
                    Opacity = value ? 1 : 0.4;
                    if (!value)
                    {
                        _icon.Fill = Normal;
                    }
                }
            }
        }
    }
}
