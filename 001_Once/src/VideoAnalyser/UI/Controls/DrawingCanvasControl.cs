using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Once.Analytics.Analysis.Segmentation;
using Once.Drawing;
using Once.Drawing.Alignment;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.CoachBoard;
using Once.VideoAnalyser.AI;
using ClosedXML.Excel;
using Once.VideoAnalyser.Infrastructure.AppEditions;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.Hud;
using Once.VideoAnalyser.Infrastructure.Resources;
using Once.VideoAnalyser.Database.db;
using Once.VideoAnalyser.Infrastructure;
using Once.VideoAnalyser.UI.Views.Draw;
using Once.VideoAnalyser.Localization;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using NLog;
using SkiaSharp;
#nullable enable

namespace Once.VideoAnalyser.UI.Controls
{
    public partial class DrawingCanvasControl : UserControl
    {
        private readonly Lock _renderTmpLock = new();

        public Action? InvalidateVisualForTimeSliders;

        private DrawingToolCategory? _currentCategory;

        private Canvas? canvas;

        private bool _isCleanedUp;

        private float? _hoverFraction;

        public SKBitmap? VideoFrameAsSkia;

        public SKBitmap? VideoFrameAsSkiaWithAlpha;

        private int _frameArrival;

        private Segmentator? segmentator;

        private bool sgmLoadFail;

        private bool runComputeAlphaServer;

        public Func<bool>? IsPlayerSliderPointerPressedRegistered;

        /// <summary>The seek bar's markers the view lays out, for the basic timeline.</summary>
        public Func<IEnumerable<(double Time, string Text, string Colour)>>? MarkersFuncNew;

        public DispatcherTimer dispatcherTimer;

        private double CurrentVideoTime;

        private List<DrawingToolCategory>? _watchedCategories;

        private bool IsPointerPressed;

        private SKBitmap? _renderTmpBitmap;

        private SKCanvas? _renderTmpCanvas;

        private const double SymbolBarButton = 28d;
        private const double SymbolBarSpacing = 4d;
        private const float SymbolBarGap = 12f;
        private const float SymbolBarPointHalf = 10f;
        private const string SymbolBarCheck = "M1.436,32.804C-0.263,29.088 3.927,25.101 6.894,28.036C9.855,30.966 21.45,45.903 23.325,45.903C24.913,45.903 49.916,9.742 56.589,3.275C59.904,0.062 64.491,2.806 62.641,6.79C58.008,16.768 34.016,50.739 27.864,60.61C25.915,63.738 20.784,63.358 18.671,60.208C15.109,54.899 3.811,37.997 1.436,32.804Z";
        private const string SymbolBarDots = "M2,0C0.9,0 0,0.9 0,2C0,3.1 0.9,4 2,4C3.1,4 4,3.1 4,2C4,0.9 3.1,0 2,0ZM14,0C12.9,0 12,0.9 12,2C12,3.1 12.9,4 14,4C15.1,4 16,3.1 16,2C16,0.9 15.1,0 14,0ZM8,0C6.9,0 6,0.9 6,2C6,3.1 6.9,4 8,4C9.1,4 10,3.1 10,2C10,0.9 9.1,0 8,0Z";

        private StackPanel? _symbolBar;
        private SymbolBarButtonControl? _barBack;
        private SymbolBarButtonControl? _barForward;
        private SymbolBarButtonControl? _barTrack;
        private SymbolBarButtonControl? _barOverlay;
        private SymbolBarButtonControl? _barMore;
        private (SymbolBarOffer, bool, bool)? _symbolBarShown;
        private (Once.Drawing.DrawingSymbol, int)? _barPart;
        private bool _symbolBarOn = true;

        private Once.VideoAnalyser.UI.DrawingSymbols.Creation.CreationArchetype _creationArchetype;
        private bool _categoryDetects;
        private bool _detectingTool;
        private Once.Drawing.DrawingSymbol _creationPreview;
        private PlacementSnap _placement;
        private double _lastPlacementSec;
        private IReadOnlyList<SKRect> _placeTargets = Array.Empty<SKRect>();

        private MoveCreatePhase _movePhase;
        private SKPoint _movePressRel;
        private const float MoveDragThresholdRel = 0.004f;

        private bool _detectRunning;
        private (SKBitmap Frame, double Time)? _detectPending;
        private long _pendingSince;
        private double _lastDetectVideoTime = double.NaN;
        private double _nativeFrameVideo = double.NaN;
        private readonly object _detectLock = new();
        private Dictionary<long, List<(int, int, int, int)>> _knownBoxes = new();

        private DragLinePhase _dragLinePhase;
        private SKPoint _dragLinePressRel;
        private Once.Drawing.DrawingSymbol _dragLineStyle;

        private FreehandPhase _freehandPhase;
        private SKPoint _freehandPressRel;
        private Once.Drawing.DrawingSymbol _freehandStyle;

        private PolyPhase _polyPhase;
        private SKPoint _polyFirstRel;
        private float? _polyFirstSize;
        private Type? _polyType;
        private SKPoint _polyFirstNode;
        private SKPoint _polyPressRel;
        private bool _polyPressPending;
        private bool _polyOwnGesture;
        private (int, SKPoint)? _polyHoverEdge;
        private int _polyIndex = -1;
        private double _polyFrameVideo = double.NaN;
        private bool _compoundHandsStyle;

        private const float RegionCornerHitRel = 0.015749998f;
        internal const double EdgeExitFloor = 1e9;
        private EdgeRun _edgeRun;
        private EdgeRun _edgeLast;
        private readonly List<Follower> _followers = new();

        private object? _gestureUndoState;
        private PartDrag _newPartDrag;
        private SKPoint? _newPartGrabRel;
        private bool _newPressOpenedEffectPage;
        private SKSize _leaderBoxAtGrab;

        private SelectionBand _band;
        private bool _bandToggle;
        private Once.Drawing.DrawingSymbol[] _bandBase = Array.Empty<Once.Drawing.DrawingSymbol>();
        private Once.Drawing.DrawingSymbol[] _bandHover = Array.Empty<Once.Drawing.DrawingSymbol>();

        private Once.Drawing.DrawingSymbol _timelineHover;
        private Cursor? _newHandCursor;
        private double _lastHoverCheckSec;
        private Once.Drawing.DrawingSymbol _hoverTarget;
        private Once.Drawing.DrawingSymbol _activeGizmoSymbol;
        private string? _activeOwnHandle;
        private string? _activeRegionHandle;

        private const float GizmoStickyScale = 1.5f;
        private const float GhostAlpha = 0.33333334f;
        private const int TrackedBoxHandleCount = 4;
        private const string PitchHandlePart = "pitch";
        private const float PitchTriangleRiseRel = 0.0165f;
        private const float GizmoGlowScale = 2.1f;

        private object? _cameraBefore;
        private CameraPerspective _cameraPressed;
        private (Once.Drawing.DrawingSymbol Symbol, CameraPerspective Camera)[]? _cameraValues;
        private TimelineTime? _cameraAllMoment;

        private List<AllSize>? _allSizes;
        private object? _allSizeBefore;
        private (float Lo, float Hi) _allSizeRange;
        private float? _allSizeApplied;
        private int[]? _allSizeShown;
        private TimelineTime _allSizeAt;
        private bool _keepAllSizeTotals;

        private (TimelineTime, List<(Once.Drawing.DrawingSymbol, Dictionary<string, object>, HashSet<string>)>)? _lookBefore;

        private ContextMenu? _openSymbolMenu;

        private readonly List<Once.Drawing.DrawingSymbol> _dragKeySymbols = new();
        private readonly List<(Once.Drawing.DrawingSymbol, DragValue, PropertyValue)> _dragKeyValues = new();

        private Playhead _playhead = Playhead.Stopped;
        private double _lastTickAmbient = double.NaN;

        private PauseTimeline _previewMap;

        private readonly object _hoverLock = new();

        public bool IsInEditMode => DVM == null || DVM.IsInEditMode;

        public SKPoint? LastPointerCanvasPosition { get; private set; } = null;

        private readonly MappingChangeCheck _mappingCheck = new();

        private readonly List<(FieldMapper mapper, double at)> _autoMappingRuns = new();

        // thread-safe queue

        private readonly BlockingCollection<string> Q = new();

        private double VideoFramerate = 30;

        private SKBitmap? _hoverBitmap;

        private IReadOnlyList<(int x, int y, int width, int height)> _detectedBoxes =
            Array.Empty<(int, int, int, int)>();

        private const double NoticeGapSeconds = 1;

        private string[] allowedFileExtensionsForDrop =
        [
            ".png",
            ".jpg",
            ".jpeg",
        ];

        private readonly List<Once.Drawing.DrawingSymbol> _newPipelineSymbols = new();
        private CameraPerspective _actionCamera = CameraPerspective.Default;
        private int _headingDivisions = 1;
        private const int MaxHeadingDivisions = 10;
        private readonly object _newPipelineLock = new();
        private double _wheelSteps;
        private double _wheelSec;

        private RenderContext _lastNewCtx;
        private Once.Drawing.DrawingSymbol _newDragSymbol;
        private bool _pressToggles;
        private bool _newDragging;
        private bool _newDragMoved;
        private TimelineTime _newDragAt;
        private EditHandle _newDragHandle;
        private SKPoint _newLastRel;
        private SKPoint _newDragStartRel;
        private SKPoint _newBodyApplied;
        private bool _snapDrag;
        private Func<SKPoint, SKRect>? _snapPreview;
        private SKPoint _newDragAnchor;
        private ShiftRuler _shiftRuler;
        private SKPoint _newDragDisp;
        private TrackedTarget _newOffsetDragTarget;
        private SKPoint _newOffsetDragStartOffset;
        private TrackedTarget _newRegionDragTarget;
        private SKPoint _newRegionDragKey0;
        private double _newRegionDragClock;
        private Once.Drawing.DrawingSymbol[] _selection = Array.Empty<Once.Drawing.DrawingSymbol>();
        private SKRect[] _snapAtGrab = Array.Empty<SKRect>();
        private SKRect[] _snapTargets = Array.Empty<SKRect>();
        private IReadOnlyList<Guide> _snapGuides = Array.Empty<Guide>();
        private readonly Stopwatch _newAmbientClock = Stopwatch.StartNew();

        private const float GizmoDotRel = 0.0075f;
        private const float NewHandleHitRel = 0.015749998f;
        private const float SnapToleranceRel = 0.011111111f;
        private const float SnapGuideMarginRel = 0.0018518518f;
        private const float SnapGuideThinRel = 0.0009259259f;
        private const float SnapGuideThickRel = 0.0027777778f;
        private const float SnapGuideTickRel = 0.0074074073f;

        private NoteStripState _noteStripState;
        private object? _noteStripAction;
        private int _noteSize = NoteStrip.SizeSetting();
        private readonly NoteStrip _noteStrip = new();
        private SpeedBadgeState _speedBadgeState;

        private ActionWindow _actionWindow;

        private bool _showGhosts;

        private bool _snapOn;

        private IFieldProjection? _fieldProjection;

        private string? _projectionFailure;

        private const float PasteNudge = 0.05f;
        private int _pasteStreak;
        private TimelineTime _pasteStreakAt;

        public const string HighContrastKey = "DrawingHighlightHighContrast";
        private LayeredRenderer.HighlightLook _highlightLook = LookOf(StoredHighContrast());

        private TimelineTime? _restoreSeekAt;
        private TimelineTime? _newLastMoment;
        private bool _realTimePreview;
        private bool _frameChangeQueued;

        private readonly Stopwatch _perfClock = Stopwatch.StartNew();
        private double _perfWindowStart;
        private int _perfFrames;
        private int _perfPointerMoves;
        private long _perfBandTicks;
        private int _perfGc0;
        private int _perfGc1;
        private int _perfGc2;
        private TimeSpan _perfCpu0;
        private volatile bool _panelVisible;
        private double _perfTotalMs;
        private double _perfNewRenderMs;
        private double _perfGizmoMs;
        private double _perfMaxMs;
        private double _perfFrameMs;
        private double _perfHighlightMs;

        private SKBitmap? _frameCopy;
        private int _frameCopyArrival;
        private SKBitmap? _alphaCopy;
        private SKBitmap? _alphaCopySource;
        private int _passWanted;
        private bool _maskWanted;

        public Once.VideoAnalyser.UI.Views.Draw.DrawViewModel DVM { get; private set; }

        public string CurrentVideoFilepath => DVM.CurrentVideoFilepath;
        public Once.VideoAnalyser.UI.VideoPlayer.VideoPlayer? VideoPlayer => DVM?.VideoPlayer;

        public SKPoint CurrentVideoSize => DVM.CurrentVideoSize;

        private readonly SidebarBuilder _sidebar;

        private FeatureGate _gate;

        private object? _selectionShown;
        private Guid _selectedBand;
        private bool _trackingInProgress;
        private (Once.Drawing.DrawingSymbol, double, double)? _runDone;
        internal const double PixelTrackSpanSeconds = 7d;
        internal const double TrackClearSeconds = 0.33;
        internal const double TerrainTrackSpanSeconds = 10d;
        private bool _byHandNoticeShown;
        private MeasureUnits _units = UnitsFromSettings();
        private readonly List<double> _unmappable = new();

        private SymbolsTimelineView _symbolsTimeline;
        private SymbolsTimelineWindow _symbolsTimelineWindow;
        private ContentControl? _timelineDockSlot;
        private TimelineFlowState _timelineFlow;
        private bool _basicTimelineOpen;
        private readonly List<SymbolsTimelineView> _attachedTimelineViews = new();

        private readonly DocumentUndo _undo;

        private readonly PauseController _pauses;

        /// <summary>A seek to deliver on the UI thread, coalesced per frame:
        /// the latest WHERE still rides in <see cref="_seekTarget"/>, but the
        /// PARTS (frame-step, edited-frame) are OR-ed over every burst — a
        /// direct seek between two step requests must not erase either
        /// obligation.</summary>
        private int _seekSerial;

        private int _seekPending;

        private int _seekDropLogged;

        private double _seekTarget;

        private (double Video, bool Nearest, bool Quiet)? _seekWanted;

        /// <summary>The transport forwards this: true while any
        /// hold-the-playhead axis is active.</summary>
        internal Func<Guid, bool>? AxisHoldsPause;

        /// <summary>Until while a video-page slider drags — suspends a
        /// speed residue's frame stepping, set by OnPlayerSeek.</summary>
        private long _directSeekUntilMs;

        // 1000 ms, not less: a real mouse pauses mid-drag for a frame or
        // two, and a shorter window lets the pause steps land and fought
        // the drag back.
        private const int DirectSeekMs = 1000;

        public double CurrentActionEndTime => DVM.CurrentVideoAction?.EndTime ?? 0;

        private DBVideoAction? _documentAction;

        public DrawingCanvasControl(Once.VideoAnalyser.UI.Views.Draw.DrawViewModel vm)
        {
            // A null view model is rejected here because IsInEditMode, CurrentVideoFilepath and
            // the other forwarding members read DVM.
            DVM = vm ?? throw new ArgumentNullException(nameof(vm));
            DataContext = vm;

            // The pause controller and undo are built before ConstructControl and the first tool
            // sync, which may use them.
            _pauses = CreatePauseController();
            _undo = CreateDocumentUndo();
            _undo.Changed += RaiseDocumentChangedNew;
            _sidebar = CreateSidebarBuilder();
            _gate = new FeatureGate(vm.DrawingToolCategories, FeatureGate.Licensed);

            ConstructControl();

            DVM.PropertyChanged += OnViewModelPropertyChanged;
            WatchCategories(vm.DrawingToolCategories);
            AppSettings.Changed += OnAppSettingChanged;

            dispatcherTimer = new DispatcherTimer();
            // 33 ms gives roughly 30 ticks a second for the periodic playhead, hover and detection
            // work. The timer is only created here; starting it happens elsewhere.
            dispatcherTimer.Interval = TimeSpan.FromMilliseconds(33);
            dispatcherTimer.Tick += PeriodicUpdate;

            OnCurrentDrawingToolChanged(DVM.SelectedDrawingToolCategory);
            SyncEditModeVisualState(DVM.IsInEditMode);

            // The chroma-key worker runs for the lifetime of the control.
            runComputeAlphaServer = true;
            // A background thread does not keep the process alive at exit. The loop ends when
            // runComputeAlphaServer goes false.
            new Thread(ComputeAlphaServer) { IsBackground = true }.Start();

            PointerPressed += OnPointerPressed;
            PointerReleased += OnPointerReleased;
            PointerMoved += OnPointerMoved;
            PointerExited += OnPointerExited;
            // A lost capture ends the press state and the active gesture, so no gesture waits for
            // a release that will never come.
            PointerCaptureLost += (s, e) =>
            {
                IsPointerPressed = false;
                GestureCaptureLost();
            };

            LayeredRenderer.PerfTiming = true;

            // Escape cancels the innermost active gesture first; Enter finishes a polygon.
            EventHandler<KeyEventArgs> keyHandler = (s, e) =>
            {
                // Keys typed into a text box are left to the box, so Escape and Enter there do not
                // cancel drawing.
                if (e.Source is TextBox) return;
                // The checks run from the most transient gesture outward, and each one returns, so
                // one Escape cancels exactly one level. The selection is cleared only when no
                // gesture is active.
                if (e.Key == Key.Escape && _newDragging)
                {
                    CancelDragNew();
                    return;
                }
                if (e.Key == Key.Escape && MoveCreationActive)
                {
                    MoveCreationCancel("move-a-player");
                    return;
                }
                if (e.Key == Key.Escape && DragLineCreationActive)
                {
                    DragLineCancel("escape");
                    return;
                }
                if (e.Key == Key.Escape && FreehandCreationActive)
                {
                    FreehandCancel("escape");
                    return;
                }
                if (e.Key == Key.Escape && PolyCreationActive)
                {
                    // Escape during a polygon finishes it rather than cancelling it, the same as
                    // Enter.
                    PolyCreationFinish("escape");
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    EscapeSelection();
                    return;
                }
                if (e.Key == Key.Enter || e.Key == Key.Return)
                {
                    if (PolyCreationActive)
                        PolyCreationFinish("enter");
                }
            };
            KeyDown += keyHandler;
            // Also attached to the sidebar panel, so the shortcuts still work while focus sits in
            // the sidebar.
            _sidebar.Panel.KeyDown += keyHandler;

            AttachedToVisualTree += DrawingCanvasControl_AttachedToVisualTree;

            // Enter and over share one handler, so the drop effect is decided from the first entry
            // onward.
            AddHandler(DragDrop.DragEnterEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            AddHandler(DragDrop.DropEvent, DropFileOnCanvas, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        public void SetViewModel(DrawViewModel vm)
        {
            if (vm == null) return;
            // No tool/Tools-button rebuild here: that wiped and rebuilt the WHOLE
            // canvas (a visible GC stall) at every page boundary, and the canvas is
            // app-shared — panels are live by state and model-gated, nothing here
            // reads the view model. Only an actual view-model swap (fresh app boot)
            // does the constructor's work.
            if (ReferenceEquals(DVM, vm)) return;

            // Unsubscribes from the old view model before replacing it, so the old model no longer
            // drives this control.
            DVM.PropertyChanged -= OnViewModelPropertyChanged;
            DVM = vm;
            DataContext = vm;
            DVM.PropertyChanged += OnViewModelPropertyChanged;
            WatchCategories(vm.DrawingToolCategories);
            _gate = new FeatureGate(vm.DrawingToolCategories, FeatureGate.Licensed);

            // Reset comes before populate, so symbols of the previous view model do not survive
            // into the new one.
            ResetNewPipeline();
            PopulateNewPipeline();

            OnCurrentDrawingToolChanged(DVM.SelectedDrawingToolCategory);
            SyncEditModeVisualState(DVM.IsInEditMode);
        }

        private void ConstructControl()
        {
            // So the user can click-drag onto the canvas to create/modify drawings.
            Focusable = true;

            // Drop target for image files.
            DragDrop.SetAllowDrop(this, true);

            var grid = new Grid();
            grid.Children.Add(CreateCanvasContainer());
            _sidebar.CreatePanel();

            Content = grid;
            SetupStyles();
        }

        private void OnIsInEditModeChanged(bool isInEditMode)
        {
            // Persistent, undiscoverable setting needs feedback when the mode toggles.
            RefreshDetectingTool();

            // Escaping edit mode softly cancels any armed creation gesture — this
            // covers the hotkey-less exits (Delete-All, Tools-off, rebuild)
            // where View's pointer-exit handler never runs.
            if (!isInEditMode)
            {
                MoveCreationCancel("move-a-player");
                DragLineCancel("edit mode off");
                FreehandCancel("edit mode off");
                PolyCreationFinish("edit mode off");
            }

            // Must happen regardless of whether _loadComplete — the canvas may not be ready yet.
            SyncEditModeVisualState(isInEditMode);

            InvalidateVisual();
        }

        private void SyncEditModeVisualState(bool isInEditMode)
        {
            // Before the canvas exists this does nothing. The call in ConstructControl applies the
            // state once the canvas is built.
            if (canvas != null)
                canvas.IsVisible = isInEditMode;
        }

        public void SetHoverThumbnail(SKBitmap? bitmap, float? fraction)
        {
            // The lock keeps the bitmap and its fraction a pair, so a reader holding the lock
            // never sees one from an old hover and the other from a new one.
            lock (_hoverLock)
            {
                _hoverBitmap = bitmap;
                _hoverFraction = fraction;
            }
            InvalidateVisual();
        }

        public void ClearHoverThumbnail()
        {
            lock (_hoverLock)
            {
                _hoverBitmap = null;
                _hoverFraction = null;
            }
            InvalidateVisual();
        }

        // computes the alpha mask for a video frame synchronously
        // previously done every frame inside the drawing canvas. moved to the main playback loop

        private unsafe SKBitmap? ComputeAlpha(SKBitmap bmp)
        {
            // Returns null for a missing, empty or native-less bitmap before touching the
            // segmentator, so an empty frame never triggers the model load.
            if ((bmp != null) && (!bmp.IsNull) && (!bmp.IsEmpty) && (bmp.Handle != IntPtr.Zero))
            {
                // After one failure to load or run the model, every later call returns null at
                // once, and no error dialog repeats.
                if (sgmLoadFail) return null;
                if (segmentator is null)
                {
                    if (!VideoAnalyserApplication.EnsureAiAvailableOrNotifyOnce("ChromaKeyingError"))
                    {
                        sgmLoadFail = true;
                        return null;
                    }
                    var vktModelFilePath = ResourceManager.GetPlaySegmentatorOnnxPath();
                    segmentator = new Segmentator(vktModelFilePath);
                    // A non-empty InitError means the model cannot be used. The instance is
                    // disposed and the failure recorded, so the load is not retried on every
                    // frame.
                    if (!string.IsNullOrEmpty(segmentator.InitError))
                    {
                        VideoAnalyserApplication.Log("Failed to initialize Once.VideoAnalyser.AI.Segmentator:\n" + segmentator.InitError);
                        // The dialog is posted because this runs on the chroma worker thread, not
                        // the UI thread.
                        Dispatcher.UIThread.Post(() =>
                            VideoAnalyserApplication.DialogService.ShowOkMessageBox(
                                Labels.GetLabel("ChromaKeyingError"),
                                Labels.GetLabel("FailedToInitializeOnceVideoAnalyserAISegmentator")));
                        sgmLoadFail = true;
                        segmentator.Dispose();
                        segmentator = null;
                        return null;
                    }
                }
                // Redraws the frame into a fresh unpremultiplied BGRA copy. The segmentator then
                // writes into a buffer with a known layout, and the source frame stays untouched.
                var imageInfo = new SKImageInfo(
                    width: bmp.Width,
                    height: bmp.Height,
                    colorType: SKColorType.Bgra8888,
                    alphaType: SKAlphaType.Unpremul);
                // The caller owns the returned bitmap. PublishMask disposes it when it is replaced
                // or dropped.
                var dstBmp = new SKBitmap(imageInfo); // destination BGRA buffer
                using var canvas = new SKCanvas(dstBmp);
                canvas.DrawBitmap(bmp, new SKPoint(0, 0));
                var pixels = dstBmp.GetPixels(out var length);
                var pixPointer = (byte*)pixels.ToPointer();
                // Row stride is passed separately from the width because RowBytes can be larger
                // than width * 4.
                segmentator.ReplaceImageChannel(pixPointer, dstBmp.Height, dstBmp.Width, dstBmp.RowBytes, 3, 1); // 3 = alpha channel, 1 = R channel
                return dstBmp;
            }
            return null;
        }

        /// <summary>Publishing moves the computed mask into the render
        /// slot, under the same lock the render takes, and only ever
        /// replaces THE SAME SOURCE: a compute that straddled a projection
        /// change owns a mask for a frame nobody shows, and posts it for
        /// disposal — a body mask as a backdrop alpha mask is a visible
        /// leak, and the cross-dejitter build measured one each run.</summary>
        private void PublishMask(SKBitmap? mask)
        {
            bool repaint;
            lock (_renderTmpLock)
            {
                // Checked under the same lock that teardown takes, so a mask finished after
                // teardown starts is disposed here. It is never stored where nothing would dispose
                // it.
                if (_isCleanedUp) // CleanupControlResources is mid-dispose: don't adopt or orphan the mask
                {
                    mask?.Dispose();
                    mask = null;
                }

                // The old mask is swapped out and disposed under the render lock, so a render
                // holding that lock never draws a bitmap that is being disposed.
                var old = VideoFrameAsSkiaWithAlpha;
                VideoFrameAsSkiaWithAlpha = mask;
                old?.Dispose();
                // Only worth another paint when something changed: the
                // compute commonly produces a mask identical to the one
                // already published (its coalescing worker re-runs for a
                // frame that never changed), and posting + painting for
                // that is pure waste.
                repaint = (old != null || mask!= null) && !_isCleanedUp;
            }
            // The invalidate is posted to the UI thread because this runs on the worker thread.
            if (repaint)
                Dispatcher.UIThread.Post(this.InvalidateVisual);
        }

        /// <summary>
        /// Off-thread -> Main-thread queue server that computes the alpha bitmap
        /// for every video frame asynchronously
        /// </summary>
        private void ComputeAlphaServer()
        {
            // -1 never equals a real arrival count, which starts at 0 and only grows, so the first
            // "+" always computes. Setting it back to -1 forces the next "+" to recompute even
            // when the frame has not changed.
            int computedFor = -1;
            while (runComputeAlphaServer)
            {
                // Direct seeking disables the worker OUTRIGHT — not one
                // straggler landing after the flag flips: a mask recorded
                // after the scale policy decides to accept the colour frame
                // means a user sees the play-speed dejitter after letting go
                // of a mouse button mid-drag.
                if (IsPlayerSliderPointerPressedRegistered?.Invoke() == true)
                {
                    // Publishes null only when a mask is showing, so a long slider drag does not
                    // post a repaint every 16 ms.
                    if (VideoFrameAsSkiaWithAlpha != null)
                    {
                        PublishMask(null);
                        computedFor = -1;
                    }
                    Thread.Sleep(16);
                    continue;
                }
                // The 100 ms wait bounds how long the loop takes to notice the run flag turning
                // false when no commands arrive.
                if (Q.TryTake(out var cmd, TimeSpan.FromMilliseconds(100)))
                {
                    // process only the most recent command, discard older ones
                    string effectiveCommand = cmd;

                    // Drains the queue without waiting, so a burst of commands collapses into one
                    // pass that acts on the last one only; with "+" then "-" queued, only "-"
                    // runs.
                    while (Q.TryTake(out var newerCmd, TimeSpan.Zero))
                    {
                        effectiveCommand = newerCmd;
                    }

                    var stopWatch = new Stopwatch(); // Create the object

                    try
                    {
                        if (effectiveCommand.Equals("+"))
                        {
                            // The arrival counter is read before the compute starts, so a frame
                            // that lands during the compute shows up below as a changed counter
                            // and the finished mask is dropped.
                            var arrival = Volatile.Read(ref _frameArrival);
                            if (arrival != computedFor)
                            {
                                // Clears the old mask before the slow compute, so the previous
                                // frame's key is never painted over the new frame while this one
                                // is built.
                                PublishMask(null); // the previous frame's key until this one's lands
                                stopWatch.Start();
                                var alpha = ComputeAlpha(VideoFrameAsSkia!);
                                computedFor = arrival;
                                // A frame can land while ComputeAlpha runs, and
                                // when it does that new frame arrives together with a
                                // worker command stacking a compute for it on the very
                                // next iteration: a PAIR to the chroma stage per arrival.
                                // Overlapping another frame's compute is a mask computed
                                // for a FRAME THAT IS NOT on screen — it would paint a
                                // body's key over another instant — so the mask is never
                                // published when the frame it was computed from is no
                                // longer the one to show.
                                if (arrival != Volatile.Read(ref _frameArrival) && alpha is not null)
                                {
                                    alpha.Dispose();
                                    alpha = null;
                                }
                                else if (alpha is not null)
                                {
                                    NewLog.Info($"CHROMA run {alpha.Width}x{alpha.Height} {stopWatch.ElapsedMilliseconds} ms");
                                }
                                // May publish null when the mask was dropped or the compute
                                // failed; that keeps the slot empty and does not leave a stale
                                // mask behind.
                                PublishMask(alpha);
                            }
                        }
                        if (effectiveCommand.Equals("-"))
                        {
                            PublishMask(null);
                            computedFor = -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        PublishMask(null);
                        sgmLoadFail = true;
                        segmentator?.Dispose();
                        segmentator = null;
                        VideoAnalyserApplication.Log(ex.ToString());
                        VideoAnalyserApplication.LogToRemote("DrawingCanvas.ChromaKey.Error", ex.ToString());
                    }
                }
            }
            // Runs only after the run flag goes false. Once adding is completed, further Add calls
            // on the queue throw.
            Q.CompleteAdding();
            PublishMask(null); // nothing reads past teardown
            segmentator?.Dispose();
            segmentator = null;
        }

        public void UpdateVideoFrame(SKBitmap vf, double time, bool isPlayerPlaying, double videoFramerate)
        {
            if (vf is null) return;
            VideoFrameAsSkia = vf;
            // Bumped after VideoFrameAsSkia is assigned, so the worker never sees the new count
            // paired with the old frame. The worker compares counts to tell which frame a mask
            // belongs to.
            Volatile.Write(ref _frameArrival, _frameArrival + 1);
            CurrentVideoTime = time;
            InvalidateVisual();

            // A zero or negative rate falls back to 30 fps, which keeps the 1 / rate below finite.
            // At 25 fps FrameSeconds is 0.04.
            VideoFramerate = videoFramerate > 0d ? videoFramerate : 30d;
            // Finer up/down forces exports in time for non-standard rates.
            Pauses.FrameSeconds = 1d / VideoFramerate;
            PlayheadFrame(time, isPlayerPlaying);

            // Wire up the transport-toggle interceptor so the Analyze Play/Stop button
            // routes through the pause controller: a half press verifies the NEXT
            // pause (arming it while still playing), a full press clears the fold
            // hold and plays. Idempotent: re-set whenever this control repaints.
            if (DVM is not null && DVM.PlayToggleInterceptor is null)
            {
                DVM.PlayToggleInterceptor = OnPlayToggleRequested;
                DVM.IsPlayheadPlaying = () => _playhead.Playing || FoldWaits;
            }

            // The backdrop key serves the authoring canvas only — the picture and
            // the key are produced together from one camera source there, which
            // is the exact same-instant pairing flicker needs. The play page and
            // Share render regular and switch keys off (2026-07-21).
            QueueMask(isPlayerPlaying || !Volatile.Read(ref _maskWanted) ? "-" : "+");
        }

        private void PeriodicUpdate(object? sender, EventArgs e)
        {
            // Flush coalesced drawing-symbol edits ASAP rather than
            // waiting for the action window to dismiss.
            _undo.FlushIfQuiet(seconds: 1.2);
            // Flushes undo before the other steps, so a quiet edit is committed before the tick's
            // state publishing.
            PlayheadTick();
            RefreshHoverFromTimer();
            PublishNoteStripState();
            PublishSpeedBadgeState();
            PublishActionWindow();
            DetectionTick();

            // Back-fill canvas dimensions from the video frame if not yet set.
            if (VideoFrameAsSkia != null)
            {
                Width = VideoFrameAsSkia.Width;
                Height = VideoFrameAsSkia.Height;
            }
        }
    }
}
