/*
 * Declares the fields and constants of a timeline user control, most of them pixel sizes, alpha
 * bytes, icon resource paths and mutable state, and adds three small members with logic. The
 * band-selection setter reports real changes to a host callback. The docked flag shows or hides an
 * undock button and its separator together. A one-line helper moves keyboard focus to the canvas.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using ReactiveUI;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
    /// <summary>
    /// These are instance readonly fields, not const, so they can only be assigned in a constructor
    /// or initializer and may differ between instances; none gets a value here.
    /// </summary>
    internal readonly double RailWidthPx;
    readonly double TickStripHeightPx;
    readonly double PauseLaneHeightPx;
    readonly double RulerHeightPx;
    readonly double SpeedBandHeightPx;
    readonly double DefaultRowHeightPx;

    /// <summary>
    /// As a byte out of 255, 112 is about 44% opacity. The other alpha bytes below read the same
    /// way: 179 is about 70%, 102 about 40%, 90 about 35% and 77 about 30%.
    /// </summary>
    const byte BandSideAlpha = 112;

    /// <summary>
    /// These are declared as float, the numeric type SkiaSharp drawing calls take, while the double
    /// constants match Avalonia's layout units.
    /// </summary>
    internal const float HatchStepPx = 9f;
    internal const float HatchLinePx = 2f;

    const double EdgeTolerancePx = 0.5;
    const double MinRowHeightPx = 20;
    const double MaxRowHeightPx = 100;
    const double KeyedRowMinPx = 24;
    const double ThumbRowMinPx = 30;
    const double TwoLineRowMinPx = 34;
    const double KeyRadiusMinPx = 4;

    const float SelectedBarWidthPx = 3f;

    const float RailIconZonePx = 26f;
    const float RailIconSizePx = 16f;
    const float IconRailGlyphMinPx = 10f;
    const float IconRailGlyphMaxPx = 18f;
    const float IconRailPadPx = 4f;
    internal const double LowRowPx = 15;
    const double SliderThicknessPx = 22;
    const double KeyRadiusMaxPx = 7;
    const double HandleWidthPx = 7;
    const float PinSizePx = 11f;
    const float PinGapPx = 3f;
    internal const double AxisPadPx = 18;
    const double EdgePartGrabPx = 4;
    const double PauseBorderGrabPx = 4;
    const int EdgePartDecimals = 1;
    const double ThumbSizePx = 38;
    const double CornerPx = 22;
    /// <summary>
    /// As plain arithmetic, 0.2 s at 400 px per second spans 80 px, and the 0.02 s merge epsilon
    /// below spans 8 px at that scale.
    /// </summary>
    const double MinDurationSeconds = 0.2;
    const double MaxPixelsPerSecond = 400;
    const double KeyMergeEpsilonSeconds = 0.02;

    readonly TimelineHost _host;
    readonly TimelineCanvas _canvas;
    readonly Grid _content;
    readonly OverviewSlider _slider;
    readonly OverviewSlider _rowSlider;
    readonly DispatcherTimer _refreshTimer;
    readonly TextBlock _timecode;
    ToggleButton _followToggle;
    readonly ToggleButton _ghostsToggle;
    readonly ToggleButton _autoKeyToggle;
    readonly Button _playButton;
    bool _shownPlaying;
    Button _insertButton;
    Button _pauseButton;
    readonly Button _undoButton;
    readonly Button _redoButton;
    readonly Button _deleteButton;
    double _scrollX;
    double _scrollY;

    double _rowHeightPx;

    double _fitClamped;

    /// <summary>
    /// Starts as true rather than the default false, so a fresh control begins in the following
    /// state.
    /// </summary>
    bool _followPlayhead = true;

    bool _didInitialFit;

    /// <summary>
    /// Nullable, so "no value" stays distinct from a time of zero; the nullable tuples below
    /// separate "absent" from a (0, 0) range in the same way.
    /// </summary>
    double? _snapLineTime;
    (double Start, double End)? _viewRangeAtGrab;

    (double Start, double End)? _viewRangeRead;
    (double Start, double End)? _easeFrom;
    long _easeStartMs;

    /// <summary>
    /// readonly fixes only the references. The five SKPath objects are created once with the
    /// control and stay mutable, so their contents can be reset and refilled.
    /// </summary>
    readonly SKPath _rowsOpenPath = new();
    readonly SKPath _rowsClosedPath = new();
    readonly SKPath _allRowsOpenPath = new();
    readonly SKPath _allRowsClosedPath = new();
    readonly SKPath _pinPath = new();
    List<Row> _rowsForNextPaint;

    (double Left, double Right)? _lastHeadSpan;
    (Guid Id, int Edge)? _speedHover;

    Guid _lastProgressPauseId;

    List<double> _snapTargetsAtGrab;

    (double Start, double End, string Effect)? _hoverKey;

    DragMode _drag;
    double _dragGrabPresentation;
    DrawingSymbol _dragLead;

    double _dragLeadDurationAtGrab;
    double _dragLeadStartAtGrab;

    double _edgeGrabOffsetSeconds;

    double _appliedDelta;

    double _dragKeyGrabPresentation;

    PropertyKeyFrame[] _pressedKeys;

    double _bandGrabOffsetSeconds;
    double _pauseDurationAtGrab;
    double _pauseResizeGrabDx;
    double _bandPressX;
    double _bandVideoAtGrab;
    double _bandEdgeGrabDx;
    bool _bandArmed;

    Guid SelectedBandId
    {
        get => _selectedBand;
        set
        {
            // Setting the current id again returns here, so the host callback fires only when the
            // id actually changes.
            if (value == _selectedBand)
                return;
            // The old id is captured before the overwrite so the callback receives the previous
            // and new ids, in that order; if no handler is attached, the ?. operator skips the
            // call.
            var previous = _selectedBand;
            _selectedBand = value;
            _host.BandSelected?.Invoke(previous, value);
        }
    }

    Guid _pauseClickId;
    PauseController.ResizeStart _pauseResizeStart;
    (double StartX, double StartY, double EndX, double EndY) _rubber;
    /// <summary>
    /// Get-only auto-property, so it can be assigned only during construction.
    /// </summary>
    internal TimelineViewOptions Options { get; }

    double _panScrollXAtGrab;
    double _panScrollYAtGrab;
    Point _panStart;
    object _gestureUndo;
    SelectionPlaces _selectionAtGrab;
    DrawingSymbol _rowDragSymbol;
    bool _rowDragMoved;
    DrawingEffectBase _draggedEffect;
    DrawingSymbol _draggedEffectSymbol;
    bool _effectRowDragMoved;
    TimelineWindow _draggedWindowAtGrab;
    bool _windowAddedAtPress;

    int _paintGeneration;

    readonly Button _undockButton;
    readonly Border _undockSeparator;
    internal event Action UndockRequested;

    /// <summary>
    /// The getter reads the state back from the undock button. The chained assignment in the setter
    /// sets the button first, then gives the separator the same value, so the two stay matched
    /// whenever they change through this property.
    /// </summary>
    internal bool IsDocked
    {
        get => _undockButton.IsVisible;
        set => _undockSeparator.IsVisible = _undockButton.IsVisible = value;
    }

    internal const double PauseDotPx = 14;
    internal const double RulerGripInPx = 5;
    internal const double RulerGripOutPx = 3;
    internal const double RulerHeadSlopPx = 4;
    internal const double SegmentDragPx = 4;
    internal const double RulerResizeDragPx = 3;
    internal const double SpeedLineGrabPx = 6;
    internal const double SpeedGripPx = 8;
    /// <summary>
    /// 1.0 keeps the division in floating point; 1 / 3 would be integer division and yield 0. The
    /// result is about 0.333, so on a 24 px span the share is 8 px.
    /// </summary>
    internal const double SpeedGripInShare = 1.0 / 3;
    internal const double SpeedGripMarkPx = 2;
    internal const double SpeedGripMarkInsetPx = 2;
    internal const double SpeedGripMarkLighten = 0.45;
    internal const double PlayheadLineRulerPx = 2;
    internal const double PlayheadLineRowsPx = 1;
    internal const byte PlayheadLineInPauseAlpha = 179;
    internal const double PauseSnapPx = 6;
    internal const double ProgressTextGapPx = 3;
    internal const double PauseHoleShadowPx = 4;
    internal const double SpeedLinePx = 3;
    internal const double SpeedLineSelectedPx = 4;
    internal const double SpeedGlowPx = 2;
    internal const float SpeedNoteBaselinePx = 9f;
    internal const float SpeedGlowRadiusPx = 4f;
    internal const float SpeedBackingRadiusPx = 2f;
    internal const double PauseGripLinePx = 2;
    internal const double RulerNoteGapPx = 4;

    const double CollapsedSnapPx = 5;

    IReadOnlyList<DrawingSymbol> _reveal;
    int _rowsTop;

    /// <summary>
    /// Constant concatenation builds each icon URI at compile time from a folder prefix plus a file
    /// name. The avares scheme addresses assets embedded in an Avalonia assembly.
    /// </summary>
    const string PlayerIcons = "avares://AlraLia/Resources/Common/Icons/video-player/";
    const string PlayImage = PlayerIcons + "icon-play.png";
    const string PlayHoverImage = PlayerIcons + "icon-play-hover.png";
    const string PauseImage = PlayerIcons + "icon-pause.png";
    const string PauseHoverImage = PlayerIcons + "icon-pause-hover.png";
    const string DrawingIcons = "avares://AlraLia/Resources/Views/Icons/DrawView/video-player-icons/";
    const string PreviousDrawingImage = DrawingIcons + "icon-previous-drawing.png";
    const string PreviousDrawingHoverImage = DrawingIcons + "icon-previous-drawing-hover.png";
    const string NextDrawingImage = DrawingIcons + "icon-next-drawing.png";
    const string NextDrawingHoverImage = DrawingIcons + "icon-next-drawing-hover.png";
    /// <summary>
    /// Stored as path-markup text, so it must be parsed into a geometry before it can be drawn.
    /// </summary>
    const string AutoKeyIconPath = "M12,1 A11,11 0 1 1 11.99,1 Z M12,6 L18,12 L12,18 L6,12 Z";

    const string RowResetIconPath =
        "M4,4 C4,4.55 4.45,5 5,5 L19,5 C19.55,5 20,4.55 20,4 C20,3.45 19.55,3 19,3 L5,3 C4.45,3 4,3.45 4,4 Z M4,20 C4,20.55 4.45,21 5,21 L19,21 C19.55,21 20,20.55 20,20 C20,19.45 19.55,19 19,19 L5,19 C4.45,19 4,19.45 4,20 Z M8.2,10 L11,10 L11,14 L8.2,14 L12,17.4 L15.8,14 L13,14 L13,10 L15.8,10 L12,6.6 Z";

    const byte LockedAlpha = 90;

    Once.Drawing.DrawingSymbol _rowsTogglePressed;

    internal const float DashPx = 3f;
    internal const float DashLinePx = 1f;

    internal const float RulerBandCornerPx = 3f;

    bool _rowsFromFoot;

    const int EffectThumbSizePx = 26;

    internal const double RowLineGrabPx = 2;
    /// <summary>
    /// Static, so a single cursor reference is shared by every instance of the control.
    /// </summary>
    static Cursor _resizeCursor;

    internal const double LowBarInPauseSlackPx = 2;
    const double AutoScrollZonePx = 24;
    /// <summary>
    /// Written as 1.0 so the share is a double; the auto-scroll zone beside it is 24 px wide.
    /// </summary>
    const double AutoScrollShare = 1.0;
    DispatcherTimer _autoScrollTimer;
    Point _lastDragPoint;
    long _autoScrollAtMs;
    bool _autoScrollHeld;

    DrawingSymbol _barHover;

    DrawingSymbol _canvasHover;

    readonly Button _speedButton;
    readonly Flyout _ratePanel;
    NumericUpDown _rateField;
    TextBlock _rateCaption;
    Button _rateAdd;
    bool _rateSyncing;
    string _rateRefused;
    object _rateUndo;
    Guid _rateEditId;
    double _rateWheel;
    DateTime _rateWheelAt;
    PauseController.TimePlan? _timePreview;

    internal const byte SelectedFillAlpha = 77;
    internal const double SelectedPointPx = 5;

    internal const byte GhostAlpha = 102;
    internal const float GhostPausePx = 6f;


    /// <summary>
    /// Avalonia's Focus returns whether focus moved, and this expression-bodied method discards
    /// that result, so callers cannot tell whether the canvas took focus.
    /// </summary>
    internal void FocusCanvas() =>
        _canvas.Focus();
}
