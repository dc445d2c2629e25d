/*
 * Shows tagged video actions as a multitrack timeline in its own window, with one row per action
 * name and each action drawn as a clip along a shared time axis with a playhead. The constructor
 * builds the controls, groups clips with RebuildTracks, and subscribes to collection changes,
 * player frame events and hotkey toggles, all of which it detaches on Closed. Pointer, wheel and
 * toolbar handlers change the shared zoom, scroll, selection and drag fields, or the clip times on
 * the view model, and then call RequestRedraw. On each render, TimelineCanvas has BuildSnapshot
 * copy that state into immutable snapshot objects, and the static RenderTimeline paints only from
 * the snapshot inside a Skia custom draw operation. The nested TimeLineSlider is a 0..1 range
 * slider: the horizontal one drives zoom and horizontal scroll, and the vertical one drives track
 * height and vertical scroll.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Styling;
using Once.VideoAnalyser.UI.ViewModels;
using SkiaSharp;
using Enums = Once.VideoAnalyser.Infrastructure.Enums;

namespace Once.VideoAnalyser.UI.Views.LiveAnalysis;

/// <summary>
/// Video-editor-style multitrack timeline for the analysed clips, shown as a
/// separate window. Each action name is a track; clips are laid out along a
/// shared time axis with a draggable playhead.
/// </summary>
public class MultitrackWindow : Window
{
    /// <summary>
    /// Width in pixels of the left column that holds track names; time zero starts at this x when
    /// nothing is scrolled.
    /// </summary>
    private const double RailWidth = 150;
    /// <summary>
    /// Height of the fixed ruler at the top; the first track row starts directly below it.
    /// </summary>
    private const double RulerHeight = 26;
    /// <summary>
    /// Track heights are kept between the min and max bounds. The default applies until the
    /// vertical slider or ClampVerticalView changes it.
    /// </summary>
    private const double MinTrackHeight = 17;
    private const double MaxTrackHeight = 60;
    private const double DefaultTrackHeight = 34;
    /// <summary>
    /// Fraction of the track height left empty above and below each clip. At the default 34 px that
    /// is 5.44 px on each side, leaving a clip 23.12 px tall.
    /// </summary>
    private const double ClipInsetRatio = 0.16;
    /// <summary>
    /// Cross-axis size of both range sliders.
    /// </summary>
    private const double SliderThickness = 15;
    /// <summary>
    /// Width of the trim zone at each clip edge, used for hit testing, for the cursor and for the
    /// drawn handles.
    /// </summary>
    private const double HandleWidth = 7;

    /// <summary>
    /// Zoom bounds in pixels per second. The lower constant is only used as the fit zoom when the
    /// duration is unknown.
    /// </summary>
    private const double MinPixelsPerSecond = 0.02;
    private const double MaxPixelsPerSecond = 40;
    /// <summary>
    /// Trimming never makes a clip shorter than this many seconds.
    /// </summary>
    private const double MinClipLengthSeconds = 1;
    /// <summary>
    /// Clips that would be narrower than this are widened on screen so they stay visible and
    /// clickable; their stored times stay the same.
    /// </summary>
    private const double MinClipWidthPx = 6;
    /// <summary>
    /// Below this zoom, overlap dots are skipped because clips are too compressed for them to be
    /// readable.
    /// </summary>
    private const double OverlapDotMinPixelsPerSecond = 1;
    /// <summary>
    /// The first view shows this many seconds on each side of the playhead, so 120 s in total.
    /// </summary>
    private const double InitialViewSecondsPerSide = 60;

    private readonly LiveAnalysisViewModel _vm;

    /// <summary>
    /// Rebuilt by RebuildTracks. Tracks keep the order in which each action name first appears.
    /// </summary>
    private readonly List<Track> _tracks = new();
    /// <summary>
    /// Holds view-model instances by reference. RebuildTracks drops any that no longer belong to a
    /// track.
    /// </summary>
    private readonly HashSet<VideoActionViewModel> _selection = new();
    /// <summary>
    /// These controls are assigned in BuildLayout, which the constructor calls before anything
    /// reads them.
    /// </summary>
    private TimelineCanvas _canvas = null!;
    private TextBlock _timecode = null!;
    private ToggleButton _followToggle = null!;
    private TimeLineSlider _timelineSlider = null!;
    private TimeLineSlider _verticalSlider = null!;
    /// <summary>
    /// Zoom in screen pixels per second of video; 0.5 means one pixel covers two seconds.
    /// </summary>
    private double _pixelsPerSecond = 0.5;
    /// <summary>
    /// Horizontal scroll in pixels from time zero. Handlers may set it out of range; BuildSnapshot
    /// clamps it and writes the clamped value back.
    /// </summary>
    private double _scrollOffsetX;
    /// <summary>
    /// Vertical scroll in pixels from the first track, clamped by ClampVerticalView and
    /// BuildSnapshot.
    /// </summary>
    private double _scrollOffsetY;
    /// <summary>
    /// While set, every frame event recenters the view on the playhead. Any manual navigation
    /// clears it.
    /// </summary>
    private bool _followPlayhead;
    /// <summary>
    /// Set on Closed so callbacks already posted to the dispatcher return without touching the
    /// window.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Playhead position in seconds. It is set from player frame events and from scrubbing, seeking
    /// and playing a clip.
    /// </summary>
    private double _playheadTime;
    private double _trackHeight = DefaultTrackHeight;
    private bool _snapEnabled = true;

    /// <summary>
    /// Current pointer interaction. Press handlers set it, move handlers dispatch on it, and
    /// release resets it to None.
    /// </summary>
    private DragMode _dragMode = DragMode.None;
    /// <summary>
    /// Pointer position at press time. Move, trim and pan deltas are measured from here rather than
    /// accumulated per move.
    /// </summary>
    private double _dragStartX;
    private double _dragStartY;
    private double _panStartScrollX;
    private double _panStartScrollY;
    /// <summary>
    /// The clip under the pointer at press time. Trims change only this clip.
    /// </summary>
    private VideoActionViewModel? _dragLeadClip;
    /// <summary>
    /// Start and end of every selected clip as they were at press time, so each move recomputes
    /// positions from the originals.
    /// </summary>
    private Dictionary<VideoActionViewModel, (double origStart, double origEnd)>? _dragOriginalTimes;
    private HashSet<VideoActionViewModel>? _rubberBandBaseSelection;
    /// <summary>
    /// Both rubber-band corners in canvas pixels, in drag order. The second corner may lie left of
    /// or above the first.
    /// </summary>
    private (double X1, double Y1, double X2, double Y2)? _rubberBandRect;
    /// <summary>
    /// Time of the snap target found by the last drag step, drawn as a vertical line while
    /// dragging.
    /// </summary>
    private double? _snapLineTime;

    /// <summary>
    /// The clip under the idle pointer and its track index, with -1 meaning no track. They feed the
    /// tooltip.
    /// </summary>
    private VideoActionViewModel? _hoveredClip;
    private int _hoveredTrack = -1;
    /// <summary>
    /// Cleared once the initial zoom-and-center view has been applied.
    /// </summary>
    private bool _isFirstLoad = true;
    /// <summary>
    /// Starts off-canvas, so recomputing hover before any pointer move finds no clip.
    /// </summary>
    private (double X, double Y) _lastPointerLocation = (-10, -10);

    /// <summary>
    /// Keys looked up in the app's icon registry by MakeIcon.
    /// </summary>
    private const string IconZoomIn = "ZoomInIcon";
    private const string IconZoomOut = "ZoomOutIcon";
    private const string IconFit = "TimelineFitIcon";
    private const string IconPrevAction = "SkipBackIcon";
    private const string IconNextAction = "SkipForwardIcon";
    private const string IconSnap = "MagnetIcon";
    private const string IconDelete = "DeleteDrawingIcon";
    private const string IconFollow = "TrackingIcon";

    /// <summary>
    /// Video length in seconds from the view model. A value of 0 means unknown and disables
    /// duration-based limits.
    /// </summary>
    private double Duration => _vm?.VideoDuration ?? 0;

    /// <summary>
    /// Zoom at which the whole duration fills the width right of the rail. For example, with a 900
    /// px canvas and a 600 s video, (900 - 150) / 600 = 1.25 px/s. It serves as the lowest zoom the
    /// handlers allow.
    /// </summary>
    private double FitPixelsPerSecond => Duration > 0 ? Math.Max(1, _canvas == null ? 1 : _canvas.Bounds.Width - RailWidth) / Duration : MinPixelsPerSecond;

    /// <summary>
    /// Height available for track rows below the ruler. It is at least 1 so the divisions that use
    /// it never divide by zero.
    /// </summary>
    private double TrackViewportHeight => Math.Max(1, (_canvas?.Bounds.Height ?? 0) - RulerHeight);

    /// <summary>
    /// Track height at which every track would fit in the viewport at once.
    /// </summary>
    private double FitTrackHeight => _tracks.Count > 0 ? TrackViewportHeight / _tracks.Count : DefaultTrackHeight;

    /// <summary>
    /// Lowest track height allowed: the fit height clamped to [17, 60]. With 5 tracks in 300 px the
    /// fit height is 60, so tracks stay at 60. With 30 tracks it is 10, so the floor becomes 17 and
    /// the rows scroll.
    /// </summary>
    private double MinAllowedTrackHeight => _tracks.Count > 0 ? Math.Clamp(FitTrackHeight, MinTrackHeight, MaxTrackHeight) : MinTrackHeight;

    /// <summary>
    /// Vertical scroll limit. It is zero when all rows fit.
    /// </summary>
    private double MaxScrollY => Math.Max(0, _tracks.Count * _trackHeight - TrackViewportHeight);

    /// <param name="vm">The live analysis view model backing the timeline data.</param>
    public MultitrackWindow(LiveAnalysisViewModel vm)
    {
        // The window keeps a reference to the view model and reads all clip data from it live.
        _vm = vm;

        Title = Localization.Labels.GetLabel("OpenMultitrackWindow_Title");
        Width = 900;
        Height = 520;
        MinWidth = 500;
        MinHeight = 170;
        CanResize = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(45, 45, 45));

        // The layout must exist before RebuildTracks, because the rebuild ends in RequestRedraw,
        // which updates the timecode, canvas and sliders.
        BuildLayout();
        RebuildTracks();

        // Collection changes can arrive off the UI thread, so the rebuild is posted to the
        // dispatcher. The handler is kept in a local so Closed can detach the same delegate.
        NotifyCollectionChangedEventHandler onCollectionChanged = (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(RebuildTracks);
        if (_vm.TaggedVideoActions != null) _vm.TaggedVideoActions.CollectionChanged += onCollectionChanged;

        // The frame event carries a bitmap and a time. Only the time (Item2) is used, as the new
        // playhead. The update is posted to the UI thread and returns early if the window has
        // closed in the meantime.
        EventHandler<(SKBitmap, double)> onPixels = (_, e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_closed) return;
            _playheadTime = e.Item2;
            if (_followPlayhead) CenterOnPlayhead();
            RequestRedraw();
        });
        if (_vm.VideoPlayer != null)
        {
            // Seeds the playhead from the player's last frame time, using 0 when that time is not
            // positive.
            _playheadTime = _vm.VideoPlayer.LastFrameTime > 0 ? _vm.VideoPlayer.LastFrameTime : 0;
            _vm.VideoPlayer.OnPixelsRefreshed += onPixels;
        }

        // Registers the shared hotkeys on this window. The enable handler clears existing bindings
        // before registering again so they do not pile up, and the disable handler only clears
        // them.
        LiveAnalysisView.SetupHotkeys(this, _vm);
        EventHandler onEnableHotkeys = (_, _) =>
        {
            KeyBindings?.Clear();
            LiveAnalysisView.SetupHotkeys(this, _vm);
        };
        _vm.EnableHotkeysEvent += onEnableHotkeys;
        EventHandler onDisableHotkeys = (_, _) => KeyBindings?.Clear();
        _vm.DisableHotkeysEvent += onDisableHotkeys;

        // Sets _closed first so queued posts become no-ops, then detaches every handler this
        // constructor attached to the view model and player.
        Closed += (_, _) =>
        {
            _closed = true;
            if (_vm.TaggedVideoActions != null) _vm.TaggedVideoActions.CollectionChanged -= onCollectionChanged;
            if (_vm.VideoPlayer != null) _vm.VideoPlayer.OnPixelsRefreshed -= onPixels;
            _vm.EnableHotkeysEvent -= onEnableHotkeys;
            _vm.DisableHotkeysEvent -= onDisableHotkeys;
        };
    }

    private void BuildLayout()
    {
        // Row 0 holds the toolbar across both columns. In row 1, the narrow Auto column 0 holds
        // the vertical slider, and column 1 holds the canvas with the horizontal slider over its
        // bottom edge.
        Grid root = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        StackPanel toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 6), VerticalAlignment = VerticalAlignment.Center };
        // Zooming in multiplies by 1.4 and zooming out divides by 1.4, so one step each way
        // returns to the same zoom unless a bound clamped it.
        toolbar.Children.Add(MakeButton(IconZoomIn, "Multitrack_ZoomIn_ToolTip", () => ZoomAroundCenter(1.4)));
        toolbar.Children.Add(MakeButton(IconZoomOut, "Multitrack_ZoomOut_ToolTip", () => ZoomAroundCenter(1 / 1.4)));
        toolbar.Children.Add(MakeButton(IconFit, "Multitrack_Fit_ToolTip", Fit));
        toolbar.Children.Add(MakeButton(IconPrevAction, "Multitrack_PreviousActionSnap_ToolTip", () => SnapToNextPreviousAction(false)));
        toolbar.Children.Add(MakeButton(IconNextAction, "Multitrack_NextActionSnap_ToolTip", () => SnapToNextPreviousAction(true)));

        // The snap toggle only flips the flag read by ApplySnap. The redraw refreshes the
        // button-driven view.
        ToggleButton snapToggle = MakeToggleButton(IconSnap, "Multitrack_Snap_ToolTip", _snapEnabled);
        snapToggle.Click += (_, _) => { _snapEnabled = snapToggle.IsChecked == true; RequestRedraw(); };
        toolbar.Children.Add(snapToggle);
        toolbar.Children.Add(MakeButton(IconDelete, "Multitrack_Delete_ToolTip", DeleteSelected));
        // The follow toggle is also set from code through UpdateFollowToggle whenever a manual
        // action turns following off. Turning it on recenters at once.
        _followToggle = MakeToggleButton(IconFollow, "Multitrack_Follow_ToolTip", _followPlayhead);
        _followToggle.Click += (_, _) =>
        {
            _followPlayhead = _followToggle.IsChecked == true;
            if (_followPlayhead) CenterOnPlayhead();
            RequestRedraw();
        };
        toolbar.Children.Add(_followToggle);
        // Placeholder text; RequestRedraw rewrites it as "playhead / duration".
        _timecode = new TextBlock
        {
            Text = "0:00 / 0:00",
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas, Menlo, monospace"),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 4, 0)
        };
        // The toolbar row is split into the left button strip and the right-aligned timecode.
        Grid toolbarRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Background = new SolidColorBrush(Color.FromRgb(37, 37, 37)) };
        toolbar.SetValue(Grid.ColumnProperty, 0);
        toolbarRow.Children.Add(toolbar);
        StackPanel toolbarRight = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        toolbarRight.Children.Add(_timecode);
        toolbarRight.SetValue(Grid.ColumnProperty, 1);
        toolbarRow.Children.Add(toolbarRight);
        toolbarRow.SetValue(Grid.RowProperty, 0);
        toolbarRow.SetValue(Grid.ColumnSpanProperty, 2);
        root.Children.Add(toolbarRow);

        // The canvas draws nothing itself. It calls BuildSnapshot and RenderTimeline through these
        // delegates.
        _canvas = new TimelineCanvas
        {
            BuildSnapshot = BuildSnapshot,
            Paint = RenderTimeline
        };
        _canvas.SetValue(Grid.RowProperty, 1);
        _canvas.SetValue(Grid.ColumnProperty, 1);
        _canvas.PointerPressed += OnPointerPressed;
        _canvas.PointerMoved += OnPointerMoved;
        _canvas.PointerReleased += OnPointerReleased;
        _canvas.PointerWheelChanged += OnPointerWheel;
        _canvas.DoubleTapped += OnDoubleTapped;
        // The initial view needs a real canvas width and a known duration. It is applied on the
        // first bounds change where both are present, and later size changes only redraw. If the
        // duration is still 0 at first layout, the initial view waits for a later size change.
        _canvas.GetObservable(Visual.BoundsProperty).Subscribe(_ =>
        {
            if (_isFirstLoad && Duration > 0 && _canvas.Bounds.Width > RailWidth + 10)
            {
                ShowInitialView();
                _isFirstLoad = false;
            }
            else RequestRedraw();
        });
        root.Children.Add(_canvas);

        // The left margin equal to RailWidth lines the slider's 0..1 range up with the time area
        // right of the rail.
        _timelineSlider = new TimeLineSlider
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(RailWidth, 0, 0, 0),
            Height = SliderThickness
        };
        _timelineSlider.SliderChanged += OnTimelineSliderChanged;
        Grid.SetRow(_timelineSlider, 1);
        Grid.SetColumn(_timelineSlider, 1);
        root.Children.Add(_timelineSlider);

        // The top margin equal to RulerHeight lines the vertical slider up with the track rows
        // below the ruler.
        _verticalSlider = new TimeLineSlider
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, RulerHeight, 0, 0),
            Width = SliderThickness
        };
        _verticalSlider.SliderChanged += OnVerticalSliderChanged;
        Grid.SetRow(_verticalSlider, 1);
        Grid.SetColumn(_verticalSlider, 0);
        root.Children.Add(_verticalSlider);

        Content = root;
    }

    /// <summary>Builds a 14 px icon shape from the app's vector icon registry.</summary>
    private static Avalonia.Controls.Shapes.Path MakeIcon(string iconKey) => new()
    {
        Data = Geometry.Parse(UI.Controls.StringToIImageResolver.GetIconDrawingPath(iconKey)),
        Fill = (Avalonia.Application.Current?.FindResource("BelroZo-White") as SolidColorBrush) ?? (IBrush)Brushes.White,
        Stretch = Stretch.Uniform,
        Width = 14,
        Height = 14,
    };

    /// <summary>Builds an icon toolbar button with hover and pressed highlights.</summary>
    private static Button MakeButton(string iconKey, string tooltip, Action onClick)
    {
        // Focusable is false, so clicking a toolbar button does not move keyboard focus onto it.
        // The tooltip and the accessibility name share the same localized label.
        Button button = new Button { Content = MakeIcon(iconKey), Background = Avalonia.Application.Current?.FindResource("BelroZo-ButtonBackgroundDark") as SolidColorBrush, Padding = new Thickness(10, 4), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        ToolTip.SetTip(button, Localization.Labels.GetLabel(tooltip));
        AutomationProperties.SetName(button, Localization.Labels.GetLabel(tooltip));
        // The hover and pressed styles set the background on the template's ContentPresenter,
        // which is where the button background is painted.
        button.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Avalonia.Application.Current?.FindResource("BelroZo-GreyTableLine") as SolidColorBrush) } });
        button.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Avalonia.Application.Current?.FindResource("BelroZo-GreenDark") as SolidColorBrush) } });
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Builds a two-state toolbar toggle button that keeps the pressed-green highlight in both states.</summary>
    private static ToggleButton MakeToggleButton(string iconKey, string tooltip, bool initialState)
    {
        ToggleButton toggle = new ToggleButton { Content = MakeIcon(iconKey), IsChecked = initialState, Background = Avalonia.Application.Current?.FindResource("BelroZo-ButtonBackgroundDark") as SolidColorBrush, Padding = new Thickness(10, 4), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
        ToolTip.SetTip(toggle, Localization.Labels.GetLabel(tooltip));
        AutomationProperties.SetName(toggle, Localization.Labels.GetLabel(tooltip));
        // Checked buttons get a highlight in every pointer state. Unchecked buttons change only
        // while hovered or pressed.
        toggle.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<ToggleButton>().Class(":checked").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Avalonia.Application.Current?.FindResource("BelroZo-GreenDark") as SolidColorBrush) } });
        toggle.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<ToggleButton>().Class(":checked").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Avalonia.Application.Current?.FindResource("BelroZo-GreenSelected") as SolidColorBrush) } });
        toggle.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<ToggleButton>().Class(":checked").Class(":pressed").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Avalonia.Application.Current?.FindResource("BelroZo-GreenSelected") as SolidColorBrush) } });
        toggle.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<ToggleButton>().Class(":unchecked").Class(":pointerover").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Avalonia.Application.Current?.FindResource("BelroZo-GreyTableLine") as SolidColorBrush) } });
        toggle.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<ToggleButton>().Class(":unchecked").Class(":pressed").Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()) { Setters = { new Avalonia.Styling.Setter(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, Avalonia.Application.Current?.FindResource("BelroZo-GreyTableLine") as SolidColorBrush) } });
        return toggle;
    }

    /// <summary>
    /// Groups tagged actions into tracks. An action is kept when its file path is empty or
    /// ordinally equal to the current analysis file, and when it has a name. Tracks are keyed by
    /// exact name; a track's type comes from its first action; clips keep collection order. For
    /// example, actions A(pass), B(shot), C(pass) give tracks pass[A, C] and shot[B].
    /// </summary>
    private void RebuildTracks()
    {
        // Posted rebuilds can run after close, so they return here.
        if (_closed) return;
        string? src = _vm.VideoAnalysis?.VideoFilePath;
        var raw = (_vm.TaggedVideoActions ?? Enumerable.Empty<VideoActionViewModel>())
            .Where(a => string.IsNullOrEmpty(a.VideoFilepath) || string.Equals(a.VideoFilepath, src, StringComparison.Ordinal))
            .Where(a => !string.IsNullOrEmpty(a.ActionName))
            .ToList();

        _tracks.Clear();
        var byName = new Dictionary<string, Track>(StringComparer.Ordinal);
        foreach (VideoActionViewModel a in raw)
        {
            if (!byName.TryGetValue(a.ActionName, out Track? track))
            {
                track = new Track { Name = a.ActionName, Type = a.ActionType };
                byName[a.ActionName] = track;
                _tracks.Add(track);
            }

            track.Clips.Add(a);
        }

        // Deselects clips that were deleted or filtered out, comparing by reference.
        HashSet<VideoActionViewModel> alive = raw.ToHashSet();
        _selection.RemoveWhere(clip => !alive.Contains(clip));
        RequestRedraw();
    }

    /// <summary>
    /// Maps seconds to canvas x. With zoom 2 px/s and scroll 100, time 60 s maps to 150 + 120 - 100
    /// = 170. XToTime is the inverse and guards against a zero zoom.
    /// </summary>
    private double TimeToX(double t) => RailWidth + t * _pixelsPerSecond - _scrollOffsetX;
    private double XToTime(double x) => (x - RailWidth + _scrollOffsetX) / Math.Max(1e-9, _pixelsPerSecond);
    private double TrackTop(int i) => TrackTopFor(i, _scrollOffsetY, _trackHeight);

    /// <summary>
    /// Hit-testing geometry built from the live view-model times. It matches ClipRectForSnap, which
    /// rendering uses, so clicks land on the drawn shapes. Width is at least MinClipWidthPx.
    /// </summary>
    private SKRect ClipRectFor(VideoActionViewModel clip, int trackIndex)
    {
        double left = TimeToX(clip.StartTime);
        double right = TimeToX(clip.EndTime);
        double width = Math.Max(MinClipWidthPx, right - left);
        double ct = TrackTop(trackIndex) + ClipTopFor(_trackHeight);
        return new SKRect((float)left, (float)ct, (float)(left + width), (float)(ct + ClipHeightFor(_trackHeight)));
    }

    /// <summary>
    /// The clip is inset by ClipInsetRatio at the top and bottom of its track: top offset = height
    /// × 0.16, clip height = height × 0.68.
    /// </summary>
    private static double ClipTopFor(double trackHeight) => trackHeight * ClipInsetRatio;
    private static double ClipHeightFor(double trackHeight) => trackHeight - ClipTopFor(trackHeight) * 2;

    /// <summary>
    /// Formats seconds as m:ss. Negative input shows as 0:00, and minutes do not roll into hours:
    /// 3725.7 s gives 62:05. Invariant formatting keeps the output independent of culture.
    /// </summary>
    private static string Fmt(double t)
    {
        if (t < 0) t = 0;
        int minutes = (int)(t / 60);
        int seconds = (int)Math.Floor(t - minutes * 60);
        return FormattableString.Invariant($"{minutes}:{seconds:00}");
    }

    /// <summary>
    /// Defending and Other each get their own fill color. Every other action type shares the
    /// default.
    /// </summary>
    private static SKColor TrackColor(Enums.ActionType t) => t switch
    {
        Enums.ActionType.Defending => new SKColor(255, 165, 0),
        Enums.ActionType.Other => new SKColor(255, 255, 0),
        _ => new SKColor(35, 209, 134)
    };

    /// <summary>
    /// Label text on Other clips is dark; every other type gets white.
    /// </summary>
    private static SKColor TrackTextColor(Enums.ActionType t) => t == Enums.ActionType.Other ? new SKColor(32, 32, 32) : SKColors.White;

    /// <summary>
    /// Runs on the UI thread inside Render and copies every piece of state the painter needs. It
    /// also writes the clamped scroll values back to the fields, so out-of-range scrolls set by
    /// handlers are corrected here.
    /// </summary>
    private RenderSnapshot BuildSnapshot()
    {
        // Inputs
        double w = _canvas?.Bounds.Width ?? 0, h = _canvas?.Bounds.Height ?? 0;
        double duration = Duration, pxs = _pixelsPerSecond, trackH = _trackHeight, scrollX = _scrollOffsetX, scrollY = _scrollOffsetY;

        // Clamp scroll values and store them back
        double maxScrollX = Math.Max(0, duration * pxs - (w - RailWidth));
        scrollX = Math.Max(0, Math.Min(scrollX, maxScrollX));
        scrollY = Math.Clamp(scrollY, 0, MaxScrollY);
        _scrollOffsetX = scrollX;
        _scrollOffsetY = scrollY;

        // Build track snapshots
        List<TrackSnap> trackSnaps = new List<TrackSnap>(_tracks.Count);
        foreach (var track in _tracks)
        {
            List<ClipSnap> clips = new List<ClipSnap>(track.Clips.Count);
            foreach (VideoActionViewModel clip in track.Clips)
            {
                // The snapshot copies the clip's times, a 30-character short name, its players
                // joined with ", " (empty when there are none), the remark and the rating flags.
                clips.Add(new ClipSnap(clip.StartTime, clip.EndTime, _selection.Contains(clip),
                    clip.GetActionShortName(30),
                    clip.Players.Count > 0 ? string.Join(", ", clip.Players) : "",
                    clip.Remark, clip.IsGood, clip.IsBad, clip.IsFavorite));
            }
            trackSnaps.Add(new TrackSnap(track.Name, track.Type, clips));
        }

        // Determine hovered clip
        ClipSnap? hoveredClipSnap = null;
        // Snapshots are copies, so the hovered clip is found again by matching its start and end
        // times inside its track. The first clip with matching times is taken.
        if (_hoveredClip != null && _hoveredTrack >= 0 && _hoveredTrack < _tracks.Count)
        {
            foreach (ClipSnap cs in trackSnaps[_hoveredTrack].Clips)
                if (Math.Abs(cs.StartTime - _hoveredClip.StartTime) < 1e-9 && Math.Abs(cs.EndTime - _hoveredClip.EndTime) < 1e-9)
                {
                    hoveredClipSnap = cs;
                    break;
                }
        }

        // Also handle single-clip selection state for the tooltip's candidate
        if (hoveredClipSnap == null && _dragMode == DragMode.None && _selection.Count == 1)
        {
            VideoActionViewModel selectedClip = _selection.First();
            int track = -1;
            for (int i = 0; i < _tracks.Count; i++)
                if (_tracks[i].Clips.Contains(selectedClip)) { track = i; break; }
            if (track >= 0 && track < trackSnaps.Count)
            {
                foreach (ClipSnap cs in trackSnaps[track].Clips)
                    if (Math.Abs(cs.StartTime - selectedClip.StartTime) < 1e-9 && Math.Abs(cs.EndTime - selectedClip.EndTime) < 1e-9)
                    {
                        hoveredClipSnap = cs;
                        _hoveredTrack = track;
                        break;
                    }
            }
        }

        // The snapshot is the only input RenderTimeline reads.
        return new RenderSnapshot(w, h, pxs, trackH, scrollX, scrollY,
            _playheadTime, duration, _snapEnabled, _snapLineTime, _rubberBandRect, _dragMode,
            trackSnaps, hoveredClipSnap, _hoveredTrack);
    }

    /// <summary>
    /// Paints a frame from the snapshot alone. Layers are drawn in this order: background, track
    /// stripes and borders, time gridlines, clips with overlap dots, the fixed ruler, the snap
    /// line, the playhead, the rubber band, the tooltip, and finally the name rail. Each clipped
    /// section is wrapped in a Save/Restore pair.
    /// </summary>
    private static void RenderTimeline(SKCanvas canvas, RenderSnapshot snap)
    {
        double w = snap.W, h = snap.H;

        // A zero-size canvas draws nothing.
        if (w <= 0 || h <= 0) return;

        canvas.Clear(new SKColor(45, 45, 45));
        using var grid = new SKPaint { Color = new SKColor(58, 58, 58), IsAntialias = false, StrokeWidth = 1 };
        using var gridLight = new SKPaint { Color = new SKColor(56, 56, 56), IsAntialias = false, StrokeWidth = 1 };
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke };
        using var text = new SKPaint { IsAntialias = true, TextSize = 12 };

        // One tick spacing is shared by the gridlines and the ruler labels so they line up.
        int step = TickStepSeconds(snap.Pxs);

        // ===== Timeline area =====
        double trackH = snap.TrackH;
        double clipH = ClipHeightFor(trackH);

        // Everything up to the matching Restore is clipped to the area right of the rail and below
        // the ruler.
        canvas.Save();
        // Clip timeline contents so clips/grid/playhead don't bleed over the rail or ruler.
        canvas.ClipRect(new SKRect((float)RailWidth, (float)RulerHeight, (float)w, (float)h), SKClipOperation.Intersect);

        // Track alternation + bottom border
        for (int i = 0; i < snap.Tracks.Count; i++)
        {
            double top = TrackTopFor(i, snap.ScrollY, trackH);
            // Rows entirely above the ruler or below the canvas are skipped.
            if (top + trackH < RulerHeight || top > h) continue;
            // Odd rows get a slightly different fill to stripe the tracks; every row gets a bottom
            // border.
            if (i % 2 == 1)
            {
                fill.Color = new SKColor(50, 50, 50);
                canvas.DrawRect(new SKRect((float)RailWidth, (float)top, (float)w, (float)(top + trackH)), fill);
            }

            canvas.DrawLine((float)RailWidth, (float)(top + trackH), (float)w, (float)(top + trackH), grid);
        }

        // Major gridlines (labels are drawn separately inside the fixed-ruler clip below)
        if (snap.Duration > 0)
        {
            // Ticks fall at whole multiples of step, up to half a second past the duration.
            for (double t = 0; t <= snap.Duration + 0.5; t += step)
            {
                double x = TimeToXFor(t, snap.Pxs, snap.ScrollX);
                if (x < RailWidth - 1 || x > w) continue;
                canvas.DrawLine((float)x, (float)RulerHeight, (float)x, (float)h, gridLight);
            }
        }

        // Overlap dot radius is 6 % of the track height, clamped to 2..3 px.
        float arc = (float)Math.Clamp(trackH * 0.06, 2, 3);
        // The dot's center sits half the inset above the clip's top edge, inside the gap between
        // track top and clip. At 34 px the gap is 2.72 px.
        float overlapGap = (float)(ClipTopFor(trackH) / 2);

        for (int ti = 0; ti < snap.Tracks.Count; ti++)
        {
            // Dot positions are collected and drawn after all of the track's clips so later clips
            // do not paint over them.
            List<(float, float)> overlaps = new List<(float x, float y)>();

            TrackSnap track = snap.Tracks[ti];
            double top = TrackTopFor(ti, snap.ScrollY, trackH);
            if (top + trackH < RulerHeight || top > h) continue;

            // All rectangles are computed first so each clip can be tested against every other
            // clip in the same track.
            SKRect[] rects = new SKRect[track.Clips.Count];
            for (int i = 0; i < track.Clips.Count; i++) rects[i] = ClipRectForSnap(track.Clips[i], ti, snap.Pxs, snap.ScrollX, snap.ScrollY, trackH);

            for (int i = 0; i < track.Clips.Count; i++)
            {
                ClipSnap clip = track.Clips[i];
                SKRect r = rects[i];
                // Clips entirely outside the time area are not drawn and get no overlap dot.
                if (r.Right < RailWidth || r.Left > w) continue;
                bool selected = clip.Selected;
                SKColor trackColor = TrackColor(track.Type);

                fill.Color = trackColor;
                canvas.DrawRoundRect(r, 5, 5, fill);

                // Overlap indicator: a dot where a clip starts inside another clip.
                if (snap.Pxs >= OverlapDotMinPixelsPerSecond)
                {
                    for (int k = 0; k < rects.Length; k++)
                    {
                        if (k == i) continue;
                        SKRect o = rects[k];
                        if (r.Left >= o.Left && r.Left < o.Right)
                        {
                            overlaps.Add((r.Left, r.Top-overlapGap));
                            break;
                        }
                    }
                }


                // Selected clips get a white border; others get a dark border that separates
                // neighbouring clips.
                stroke.Color = selected ? SKColors.White : new SKColor(50, 50, 50);
                stroke.StrokeWidth = 2;
                SKRect inner = new SKRect(r.Left + 1, r.Top + 1, r.Right - 1, r.Bottom - 1);
                canvas.DrawRoundRect(inner, 5, 5, stroke);

                // Trim handles are drawn only on selected clips, HandleWidth wide at each edge,
                // the same width as the trim hit zone.
                if (selected)
                {
                    using var handleFill = new SKPaint { Color = new SKColor(255, 255, 255, 192), Style = SKPaintStyle.Fill };
                    canvas.DrawRect(new SKRect(r.Left, r.Top, r.Left + (float)HandleWidth, r.Bottom), handleFill);
                    canvas.DrawRect(new SKRect(r.Right - (float)HandleWidth, r.Top, r.Right, r.Bottom), handleFill);
                }

                // The start time label appears only if the clip is wider than 22 px and at least
                // 13 px tall. Font size is clip height minus 10, clamped to 8..12: a 34 px track
                // gives a 23.12 px clip and 12 pt text, while a 17 px track gives an 11.56 px clip
                // and no label.
                if (r.Width > 22 && clipH >= 13)
                {
                    float fontSize = (float)Math.Clamp(clipH - 10, 8, 12);
                    canvas.Save();
                    canvas.ClipRect(new SKRect(r.Left + 4, r.Top, r.Right - 3, r.Bottom), SKClipOperation.Intersect);
                    text.Color = TrackTextColor(track.Type);
                    text.TextSize = fontSize;
                    // Baseline at the vertical middle plus a third of the font size roughly
                    // centers the digits.
                    canvas.DrawText(Fmt(clip.StartTime), r.Left + 6, r.MidY + fontSize / 3, text);
                    canvas.Restore();
                }
            }

            // The fill paint still holds this track's color here, so the dots are drawn in the
            // track's color.
            foreach(var o in overlaps)
            {
                // small dot indicator that this clip overlaps with another clip.
                canvas.DrawCircle(o.Item1, o.Item2, arc, fill);
            }
        }

        // Restore from timeline clip region before drawing fixed ruler
        canvas.Restore();

        // Draw fixed ruler background (over the full width, above tracks)
        canvas.Save();
        // The ruler is not shifted by the vertical scroll. Only its horizontal range follows the
        // time scroll.
        canvas.ClipRect(new SKRect((float)RailWidth, 0, (float)w, (float)RulerHeight), SKClipOperation.Intersect);

        // Ruler background
        fill.Color = new SKColor(37, 37, 37);
        canvas.DrawRect(new SKRect((float)RailWidth, 0, (float)w, (float)RulerHeight), fill);

        // Ruler gridlines and labels (fixed position, not scrolled vertically)
        using var rulerGrid = new SKPaint { Color = new SKColor(85, 85, 85), StrokeWidth = 1 };
        text.Color = new SKColor(187, 187, 187);
        text.TextSize = 11;
        if (snap.Duration > 0)
        {
            for (double t = 0; t <= snap.Duration + 0.5; t += step)
            {
                double x = TimeToXFor(t, snap.Pxs, snap.ScrollX);
                if (x < RailWidth - 1 || x > w) continue;
                // Each tick is an 8 px mark at the bottom of the ruler, with its time label 3 px
                // to the right.
                canvas.DrawLine((float)x, (float)(RulerHeight - 8), (float)x, (float)RulerHeight, rulerGrid);
                canvas.DrawText(Fmt(t), (float)x + 3, (float)(RulerHeight - 12), text);
            }
        }

        canvas.Restore();

        // Ruler bottom border line
        using var borderLine = new SKPaint { Color = new SKColor(60, 60, 60), StrokeWidth = 1 };
        canvas.DrawLine((float)RailWidth, (float)RulerHeight, (float)w, (float)RulerHeight, borderLine);

        // Re-clip to timeline for snap line and playhead
        canvas.Save();
        // This clip starts at y 0, unlike the track clip, so the playhead's head can extend into
        // the ruler.
        canvas.ClipRect(new SKRect((float)RailWidth, 0, (float)w, (float)h), SKClipOperation.Intersect);

        // Snap-target aquamarine line
        if (snap.SnapLineTime.HasValue)
        {
            double lx = TimeToXFor(snap.SnapLineTime.Value, snap.Pxs, snap.ScrollX);
            if (lx >= RailWidth && lx <= w)
            {
                using var aqua = new SKPaint { Color = new SKColor(42, 212, 212), StrokeWidth = 1 };
                canvas.DrawLine((float)lx, (float)RulerHeight, (float)lx, (float)h, aqua);
            }
        }

        // Playhead: head marker anchored to the ruler plus a vertical line
        if (snap.Duration > 0)
        {
            double px = TimeToXFor(snap.PlayT, snap.Pxs, snap.ScrollX);
            if (px >= RailWidth && px <= w)
            {
                using var red = new SKPaint { Color = new SKColor(255, 77, 77), StrokeWidth = 2, IsAntialias = true };
                canvas.DrawLine((float)px, 0, (float)px, (float)h, red);
                using var head = new SKPaint { Color = new SKColor(255, 77, 77), Style = SKPaintStyle.Fill, IsAntialias = true };
                using var path = new SKPath();
                path.MoveTo((float)px - 6, 0);
                path.LineTo((float)px + 6, 0);
                path.LineTo((float)px, 10);
                path.Close();
                canvas.DrawPath(path, head);
            }
        }

        // Rubber band
        if (snap.RubberRect.HasValue)
        {
            var (x1, y1, x2, y2) = snap.RubberRect.Value;
            SKRect rect = new SKRect((float)Math.Min(x1, x2), (float)Math.Min(y1, y2), (float)Math.Max(x1, x2), (float)Math.Max(y1, y2));
            using var band = new SKPaint { Color = new SKColor(35, 209, 134, 51), Style = SKPaintStyle.Fill };
            using var bandStroke = new SKPaint { Color = new SKColor(35, 209, 134, 170), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
            canvas.DrawRect(rect, band);
            canvas.DrawRect(rect, bandStroke);
        }

        canvas.Restore();

        // ===== Track rail area =====
        if (snap.HoveredClip != null && snap.DragMode == DragMode.None)
            DrawClipTooltip(canvas, snap.HoveredClip, snap.HoveredTrack, snap);

        // Track rail background and borders
        fill.Color = new SKColor(40, 40, 40);
        // The rail and the corner above it are painted last, so nothing drawn earlier shows
        // through at the left.
        canvas.DrawRect(new SKRect(0, 0, (float)RailWidth, (float)h), fill);
        fill.Color = new SKColor(37, 37, 37);
        canvas.DrawRect(new SKRect(0, 0, (float)RailWidth, (float)RulerHeight), fill);

        // Clip to track rail side for track names
        canvas.Save();
        // Track names are clipped to the rail below the ruler, so scrolled rows do not overlap the
        // corner.
        canvas.ClipRect(new SKRect(0, (float)RulerHeight, (float)RailWidth, (float)h), SKClipOperation.Intersect);

        // Track rail
        float badge = (float)Math.Clamp(trackH * 0.2, 5, 10);
        float badgeText = (float)Math.Clamp(trackH * 0.25, 9, 12.5);
        for (int i = 0; i < snap.Tracks.Count; i++)
        {
            TrackSnap track = snap.Tracks[i];
            double top = TrackTopFor(i, snap.ScrollY, trackH);
            if (top + trackH < RulerHeight || top > h) continue;
            fill.Color = TrackColor(track.Type);
            float by = (float)(top + (trackH - badge) / 2);
            canvas.DrawRoundRect(new SKRect(10, by, 10 + badge, by + badge), 2, 2, fill);
            text.Color = SKColors.White;
            text.TextSize = badgeText;
            // Each label shows the name plus its clip count and is shortened to 116 px, which fits
            // between x 28 and the rail's edge.
            string label = $"{track.Name} ({track.Clips.Count})";
            label = Ellipsize(label, text, 116);
            canvas.DrawText(label, 28, (float)(top + trackH / 2 + badgeText / 3), text);
        }

        canvas.Restore();

        // Rail and rail/ruler borders
        using var borderDar = new SKPaint { Color = new SKColor(60, 60, 60), StrokeWidth = 1 };
        canvas.DrawLine((float)RailWidth, 0, (float)RailWidth, (float)h, borderDar);
        canvas.DrawLine(0, (float)RulerHeight, (float)RailWidth, (float)RulerHeight, borderDar);
    }

    /// <summary>
    /// Static versions of the time-to-x and track-top mappings, taking zoom and scroll from
    /// arguments so the static painter can use snapshot values.
    /// </summary>
    private static double TimeToXFor(double t, double pxs, double scrollX) => RailWidth + t * pxs - scrollX;

    private static double TrackTopFor(int i, double scrollY, double trackHeight) => RulerHeight + i * trackHeight - scrollY;

    /// <summary>
    /// Same geometry as ClipRectFor, built from snapshot values for rendering.
    /// </summary>
    private static SKRect ClipRectForSnap(ClipSnap clip, int trackIndex, double pxs, double scrollX, double scrollY, double trackHeight)
    {
        double left = TimeToXFor(clip.StartTime, pxs, scrollX);
        double right = TimeToXFor(clip.EndTime, pxs, scrollX);
        double width = Math.Max(MinClipWidthPx, right - left);
        double ct = TrackTopFor(trackIndex, scrollY, trackHeight) + ClipTopFor(trackHeight);
        return new SKRect((float)left, (float)ct, (float)(left + width), (float)(ct + ClipHeightFor(trackHeight)));
    }

    /// <summary>Spacing in seconds between ruler ticks for the given zoom level.</summary>
    private static int TickStepSeconds(double pxs)
    {
        if (pxs > 8) return 10;
        if (pxs > 3) return 30;
        if (pxs > 1) return 60;
        if (pxs > 0.3) return 300;
        return 600;
    }

    /// <summary>Shortens the text with an ellipsis until it fits the given width.</summary>
    private static string Ellipsize(string s, SKPaint paint, double maxWidth)
    {
        if (string.IsNullOrEmpty(s) || paint.MeasureText(s) <= maxWidth) return s;
        while (s.Length > 1 && paint.MeasureText(s + "…") > maxWidth) s = s[..^1];
        return s + "…";
    }

    /// <summary>Renders a tooltip below (or above) the clip with its name, time range, ratings, players and remark.</summary>
    private static void DrawClipTooltip(SKCanvas canvas, ClipSnap clip, int trackIndex, RenderSnapshot snap)
    {
        SKRect r = ClipRectForSnap(clip, trackIndex, snap.Pxs, snap.ScrollX, snap.ScrollY, snap.TrackH);
        double anchorX = (r.Left + r.Right) / 2;
        float baseY = r.Bottom + 8;

        using SKPaint textPaint = new SKPaint { IsAntialias = true, TextSize = 13, Color = SKColors.White };
        using SKPaint remarkPaint = new SKPaint { IsAntialias = true, TextSize = 13, Color = new SKColor(170, 170, 170) };

        string titleLeft = clip.ShortName;
        string titleRight = Fmt(clip.StartTime) + " - " + Fmt(clip.EndTime);

        string playersStr = clip.Players;
        string remarkStr = clip.Remark;
        float leftW = textPaint.MeasureText(titleLeft);
        float rightW = textPaint.MeasureText(titleRight);
        float w = leftW + rightW + 20;
        if (playersStr.Length > 0)
            w = Math.Max(w, textPaint.MeasureText(playersStr));
        if (!string.IsNullOrEmpty(remarkStr))
            w = Math.Max(w, remarkPaint.MeasureText(remarkStr));
        w = Math.Max(w, 86);
        float boxWidth = Math.Min(w + 20, 400f);
        float maxTextW = boxWidth - 20;

        int rows = 2;
        if (playersStr.Length > 0) rows++;
        if (!string.IsNullOrEmpty(remarkStr)) rows++;
        float rowH = 18;
        float height = 20 + rows * rowH;

        // The box is centered on the clip and clamped between the rail plus 4 px and the right
        // edge. Max is applied last, so in a narrow window the box sticks to the rail.
        float boxLeft = (float)Math.Max(RailWidth + 4, Math.Min(anchorX - boxWidth / 2, snap.W - boxWidth - 4));
        float boxTop = baseY;
        // The box opens 8 px below the clip. If that would cross the bottom edge less 4 px, it
        // opens 8 px above the clip's top instead.
        if (boxTop + height > snap.H - 4)
            boxTop = (float)(r.Top - 8 - height);

        using SKPaint bgPaint = new SKPaint { Color = new SKColor(40, 40, 40, 232), Style = SKPaintStyle.Fill, IsAntialias = true };
        canvas.DrawRoundRect(new SKRect(boxLeft, boxTop, boxLeft + boxWidth, boxTop + height), 6, 6, bgPaint);

        float y = boxTop + 10;
        canvas.DrawText(titleLeft, boxLeft + 10, y + 13, textPaint);
        canvas.DrawText(titleRight, boxLeft + boxWidth - 10 - rightW, y + 13, textPaint);
        y += rowH;

        float iconX = boxLeft + 10;
        (double, double) mouseOverXy = (-1d, -1d);
        // The second row shows the three rating icons 22 px apart, filled or outlined according to
        // IsGood, IsBad and IsFavorite. The same fixed (-1, -1) position is passed for every icon,
        // and the extra output is discarded.
        LiveAnalysisView.DrawToggleIcon(clip.IsGood, "ThumbsUpFillIcon", "ThumbsUpOutlineIcon", 14f, new SKColor(76, 175, 80), new SKColor(166, 171, 174), new SKColor(136, 204, 139), SKColors.White, mouseOverXy, canvas, iconX, 22, y + 13, boxLeft, boxTop, padding: 2, out _, false, 22 * 0.8125f);
        iconX += 22;
        LiveAnalysisView.DrawToggleIcon(clip.IsBad, "ThumbsDownFillIcon", "ThumbsDownOutlineIcon", 14f, new SKColor(236, 35, 16), new SKColor(166, 171, 174), new SKColor(241, 64, 47), SKColors.White, mouseOverXy, canvas, iconX, 22, y + 13, boxLeft, boxTop, padding: 2, out _, false, 22 * 0.8125f);
        iconX += 22;
        LiveAnalysisView.DrawToggleIcon(clip.IsFavorite, "FavoritesFillIcon", "FavoritesOutlineIcon", 14f, new SKColor(255, 193, 36), new SKColor(166, 171, 174), new SKColor(255, 213, 105), SKColors.White, mouseOverXy, canvas, iconX, 22, y + 13, boxLeft, boxTop, padding: 2, out _, false, 22 * 0.8125f);
        y += rowH;

        // Players and remark lines are shortened the same way as Ellipsize, each measured with its
        // own paint against the inner box width.
        if (playersStr.Length > 0)
        {
            string line = playersStr;
            if (textPaint.MeasureText(line) > maxTextW)
            {
                while (line.Length > 1 && textPaint.MeasureText(line + "…") > maxTextW) line = line[..^1];
                line += "…";
            }
            canvas.DrawText(line, boxLeft + 10, y + 13, textPaint);
            y += rowH;
        }
        if (!string.IsNullOrEmpty(remarkStr))
        {
            string rm = remarkStr;
            if (remarkPaint.MeasureText(rm) > maxTextW)
            {
                while (rm.Length > 1 && remarkPaint.MeasureText(rm + "…") > maxTextW) rm = rm[..^1];
                rm += "…";
            }
            canvas.DrawText(rm, boxLeft + 10, y + 13, remarkPaint);
        }
    }

    /// <summary>
    /// Press handling in priority order: middle button pans; any other non-left press is ignored; a
    /// click on the rail plays that track's first clip; a click on the ruler scrubs; a click on a
    /// clip selects it and starts a drag; a click on empty space starts a rubber band. Drags
    /// capture the pointer so moves and releases outside the canvas still arrive.
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        PointerPoint p = e.GetCurrentPoint(_canvas);
        double x = p.Position.X;
        double y = p.Position.Y;

        if (p.Properties.IsMiddleButtonPressed)
        {
            _dragMode = DragMode.Pan;
            _dragStartX = x;
            _dragStartY = y;
            _panStartScrollX = _scrollOffsetX;
            _panStartScrollY = _scrollOffsetY;
            e.Pointer.Capture(_canvas);
            RequestRedraw();
            e.Handled = true;
            return;
        }

        if (!p.Properties.IsLeftButtonPressed)
            return;

        // Ctrl or Meta makes clicks and rubber bands additive.
        bool addToSelection = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);

        if (x < RailWidth)
        {
            if (y < RulerHeight)
                return;
            // Track row under y, from ruler offset, vertical scroll and row height; rows past the
            // last track are ignored.
            int ti = (int)((y - RulerHeight + _scrollOffsetY) / _trackHeight);
            if (ti >= 0 && ti < _tracks.Count && _tracks[ti].Clips.Count > 0)
                PlayClip(_tracks[ti].Clips[0]);
            return;
        }

        if (y < RulerHeight)
        {
            _dragMode = DragMode.Scrub;
            ScrubTo(x);
            e.Pointer.Capture(_canvas);
            e.Handled = true;
            return;
        }

        (VideoActionViewModel? clip, int track) = FindClipAt(x, y);
        if (clip != null)
        {
            // An additive click toggles the clip's membership and does not start a drag.
            if (addToSelection)
            {
                if (!_selection.Add(clip))
                    _selection.Remove(clip);
                RequestRedraw();
                e.Handled = true;
                return;
            }

            // Clicking a clip that is already selected keeps the whole selection, so the group
            // moves together.
            if (!_selection.Contains(clip))
            {
                _selection.Clear();
                _selection.Add(clip);
            }

            SKRect r = ClipRectFor(clip, track);
            // Trimming requires a clip wider than 21 px. For a 100 px clip starting at x 200, a
            // press at 205 trims the left edge, a press at 296 trims the right, and anything
            // between moves it. A 20 px clip always moves.
            _dragMode = r.Width > HandleWidth * 3 && x - r.Left <= HandleWidth ? DragMode.TrimLeft :
                        r.Width > HandleWidth * 3 && r.Right - x <= HandleWidth ? DragMode.TrimRight : DragMode.Move;
            _dragLeadClip = clip;
            _dragStartX = x;
            _dragStartY = y;
            // Originals are recorded for every selected clip, because a move shifts the whole
            // selection.
            _dragOriginalTimes = new Dictionary<VideoActionViewModel, (double, double)>();
            foreach (VideoActionViewModel c in _selection)
                _dragOriginalTimes[c] = (c.StartTime, c.EndTime);
            e.Pointer.Capture(_canvas);
            RequestRedraw();
            e.Handled = true;
            return;
        }

        // An empty-space press starts a new band of zero size at the pointer.
        _dragMode = DragMode.Rubber;
        _dragStartX = x;
        _dragStartY = y;
        _rubberBandBaseSelection = new HashSet<VideoActionViewModel>();
        _rubberBandRect = (x, y, x, y);
        e.Pointer.Capture(_canvas);
        RequestRedraw();
        e.Handled = true;
    }

    /// <summary>
    /// While idle, moves only update hover and cursor. During a drag, they route to the handler for
    /// the current mode and redraw.
    /// </summary>
    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        double x = e.GetPosition(_canvas).X;
        double y = e.GetPosition(_canvas).Y;
        _lastPointerLocation = (x, y);

        if (_dragMode == DragMode.None)
        {
            UpdateHoverCursor(x, y);
        }
        else
        {
            // Cancel any stale hover highlight while dragging.
            if (_hoveredClip != null)
            {
                _hoveredClip = null;
                RequestRedraw();
            }

            switch (_dragMode)
            {
                case DragMode.Scrub:
                    ScrubTo(x);
                    break;
                case DragMode.Rubber:
                    UpdateRubber(x, y);
                    break;
                case DragMode.Move:
                    DoMove(x);
                    break;
                case DragMode.TrimLeft:
                    DoTrimLeft(x);
                    break;
                case DragMode.TrimRight:
                    DoTrimRight(x);
                    break;
                case DragMode.Pan:
                    DoPan(x, y);
                    break;
            }

            e.Handled = true;
            RequestRedraw();
        }
    }

    /// <summary>
    /// Changes are persisted once per edit drag on release, not on every move. Scrub, pan and
    /// rubber-band drags save nothing.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_dragMode == DragMode.None) return;

        if (_dragMode is DragMode.Move or DragMode.TrimLeft or DragMode.TrimRight)
            _vm.SaveChanges();

        // Modifiers are read at release time. A plain band replaces the selection with the
        // enclosed clips, while Ctrl or Meta toggles each enclosed clip in or out.
        if (_dragMode == DragMode.Rubber && _rubberBandRect != null)
        {
            bool addMode = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
            var (x1, y1, x2, y2) = _rubberBandRect.Value;
            var hits = FindClipsInSelection(x1, y1, x2, y2);
            if (!addMode)
            {
                _selection.Clear();
                _selection.UnionWith(hits);
            }
            else
            {
                // Additive rubber band toggles each newly-enclosed clip.
                foreach (VideoActionViewModel c in hits)
                    if (_selection.Contains(c)) _selection.Remove(c);
                    else _selection.Add(c);
            }
        }

        // All drag state is reset here, and the capture taken at press is released.
        _dragMode = DragMode.None;
        _dragOriginalTimes = null;
        _dragLeadClip = null;
        _rubberBandBaseSelection = null;
        _rubberBandRect = null;
        _snapLineTime = null;
        e.Pointer.Capture(null);
        RequestRedraw();
        e.Handled = true;
    }

    /// <summary>
    /// A double tap on a clip plays it. Taps on empty space do nothing.
    /// </summary>
    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        double x = e.GetPosition(_canvas).X;
        double y = e.GetPosition(_canvas).Y;
        (VideoActionViewModel? clip, int _) = FindClipAt(x, y);
        if (clip != null)
            PlayClip(clip);
    }

    /// <summary>
    /// Stops following, moves the playhead to the clip start, leaves passthrough mode if the player
    /// is in it, and asks the player to play from the clip's start to its end.
    /// </summary>
    private void PlayClip(VideoActionViewModel clip)
    {
        _followPlayhead = false;
        UpdateFollowToggle();
        _playheadTime = clip.StartTime;
        if (_vm.VideoPlayer?.UsingPassthrough() == true)
            _vm.TogglePassthroughFromLive();
        _vm.VideoPlayer?.Play(clip.StartTime, clip.EndTime);
        RequestRedraw();
    }

    /// <summary>
    /// Ctrl or Meta with the wheel zooms by 1.25 per step and keeps the time under the pointer
    /// fixed. Example: at 2 px/s, scroll 100 and x 350, the anchor is (100 + 200) / 2 = 150 s;
    /// zooming in gives 2.5 px/s and scroll 375 - 200 = 175, and 150 + 150 × 2.5 - 175 = 350.
    /// </summary>
    private void OnPointerWheel(object? sender, PointerWheelEventArgs e)
    {
        double x = e.GetPosition(_canvas).X;

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
        {
            double mx = Math.Max(0, x - RailWidth);
            double anchorTime = (_scrollOffsetX + mx) / Math.Max(1e-9, _pixelsPerSecond);
            double factor = e.Delta.Y < 0 ? 1 / 1.25 : 1.25;
            // The lower bound is the fit zoom, capped at the max, so zooming out stops once the
            // whole video fits.
            _pixelsPerSecond = Math.Clamp(_pixelsPerSecond * factor, Math.Min(FitPixelsPerSecond, MaxPixelsPerSecond), MaxPixelsPerSecond);
            _scrollOffsetX = anchorTime * _pixelsPerSecond - mx;
            e.Handled = true;
            RequestRedraw();
        }
        else
        {
            // The plain wheel scrolls the rows vertically by 50 px per unit when they overflow.
            // Otherwise, or with Shift, it scrolls time by 90 px. A horizontal wheel delta always
            // scrolls time.
            bool trackOverflow = _tracks.Count * _trackHeight > _canvas.Bounds.Height - RulerHeight;
            bool editorScroll = e.KeyModifiers.HasFlag(KeyModifiers.Shift) || !trackOverflow;

            if (editorScroll) _scrollOffsetX -= e.Delta.Y * 90;
            else _scrollOffsetY -= e.Delta.Y * 50;

            _scrollOffsetX -= e.Delta.X * 90;
            e.Handled = true;
            RequestRedraw();
        }
    }

    /// <summary>
    /// Finds the first track whose row contains y, then scans its clips last to first so the clip
    /// painted on top wins. Row bounds are inclusive at both ends. Returns (null, -1) on a miss.
    /// </summary>
    private (VideoActionViewModel? clip, int trackIndex) FindClipAt(double x, double y)
    {
        for (int i = 0; i < _tracks.Count; i++)
        {
            double top = TrackTop(i);
            if (y < top || y > top + _trackHeight) continue;
            Track track = _tracks[i];
            for (int c = track.Clips.Count - 1; c >= 0; c--)
            {
                VideoActionViewModel clip = track.Clips[c];
                SKRect r = ClipRectFor(clip, i);
                if (x >= r.Left && x <= r.Right && y >= r.Top && y <= r.Bottom)
                    return (clip, i);
            }
        }

        return (null, -1);
    }

    /// <summary>
    /// Sets the cursor: a hand over the ruler, a resize arrow over trim zones (same rule as the
    /// press handler), a move cursor over a clip body and the arrow elsewhere, including the rail.
    /// A redraw is requested only when the hovered clip instance changes.
    /// </summary>
    private void UpdateHoverCursor(double x, double y)
    {
        var cursor = StandardCursorType.Arrow;
        VideoActionViewModel? hovered = null;
        int hoveredTrack = -1;

        if (x >= RailWidth && y < RulerHeight)
            cursor = StandardCursorType.Hand;
        else if (x >= RailWidth && y >= RulerHeight)
        {
            (hovered, hoveredTrack) = FindClipAt(x, y);
            if (hovered != null)
            {
                SKRect r = ClipRectFor(hovered, hoveredTrack);
                cursor = r.Width > HandleWidth * 3 && (x - r.Left <= HandleWidth || r.Right - x <= HandleWidth)
                    ? StandardCursorType.SizeWestEast
                    : StandardCursorType.SizeAll;
            }
        }

        VideoActionViewModel? oldHover = _hoveredClip;
        _hoveredClip = hovered;
        _hoveredTrack = hoveredTrack;
        if (!ReferenceEquals(oldHover, _hoveredClip))
            RequestRedraw();

        _canvas.Cursor = new Cursor(cursor);
    }

    /// <summary>
    /// Scrubbing turns off following, clamps the time to [0, Duration] and seeks the player there.
    /// </summary>
    private void ScrubTo(double x)
    {
        _followPlayhead = false;
        UpdateFollowToggle();
        double t = Math.Clamp(XToTime(x), 0, Math.Max(0, Duration));
        _playheadTime = t;
        _vm.VideoPlayer?.SetCurrentTime(t);
        RequestRedraw();
    }

    /// <summary>
    /// Stores the band corners for drawing and refills the base selection with the clips the band
    /// currently touches. It relies on the press handler having created that set.
    /// </summary>
    private void UpdateRubber(double x, double y)
    {
        _rubberBandRect = (_dragStartX, _dragStartY, x, y);
        _rubberBandBaseSelection!.Clear();
        _rubberBandBaseSelection.UnionWith(FindClipsInSelection(_dragStartX, _dragStartY, x, y));
    }

    /// <summary>
    /// A clip counts as enclosed when its on-screen rectangle (with the minimum width applied)
    /// strictly overlaps the band, so merely touching an edge does not count.
    /// </summary>
    private HashSet<VideoActionViewModel> FindClipsInSelection(double x1, double y1, double x2, double y2)
    {
        double left = Math.Min(x1, x2);
        double right = Math.Max(x1, x2);
        double top = Math.Min(y1, y2);
        double bot = Math.Max(y1, y2);
        HashSet<VideoActionViewModel> hits = new HashSet<VideoActionViewModel>();
        for (int i = 0; i < _tracks.Count; i++)
            foreach (VideoActionViewModel c in _tracks[i].Clips)
            {
                SKRect r = ClipRectFor(c, i);
                if (r.Left < right && r.Right > left && r.Top < bot && r.Bottom > top)
                    hits.Add(c);
            }

        return hits;
    }

    /// <summary>
    /// Moves every selected clip by one shared time delta from the press point, so relative spacing
    /// is preserved. The dragged clips are excluded from the snap targets so they do not snap to
    /// themselves.
    /// </summary>
    private void DoMove(double x)
    {
        _followPlayhead = false;
        UpdateFollowToggle();
        double deltaT = (x - _dragStartX) / Math.Max(1e-9, _pixelsPerSecond);
        HashSet<VideoActionViewModel> ignore = new HashSet<VideoActionViewModel>(_dragOriginalTimes!.Keys);

        double? line = null;
        // The first clip, in dictionary order, whose start or end falls within snap tolerance
        // decides the delta for the whole group. Example: at 2 px/s the tolerance is 4 s; a start
        // of 30 s dragged by 10 s lands at 40, another clip ends at 42, so the delta becomes 12.
        foreach ((VideoActionViewModel _, (double origStart, double origEnd)) in _dragOriginalTimes!)
        {
            (double st, double? sline) = ApplySnap(origStart + deltaT, ignore);
            (double et, double? eline) = ApplySnap(origEnd + deltaT, ignore);
            if (sline.HasValue) { deltaT = st - origStart; line = sline; break; }
            if (eline.HasValue) { deltaT = et - origEnd; line = eline; break; }
        }

        // Compute a uniform correction for the group from the clips
        // that would otherwise leave the video bounds.
        double minClippedTime = 0;
        // minClippedTime is the most negative new start in the group, and overlap is the largest
        // amount any clip's end would pass Duration. Each correction is applied to every clip so
        // the group shifts as a unit.
        double overlap = 0;

        foreach (KeyValuePair<VideoActionViewModel, (double origStart, double origEnd)> kv in _dragOriginalTimes!)
        {
            double origStart = kv.Value.origStart;
            double clipLength = kv.Value.origEnd - origStart;
            if (origStart + deltaT < 0 && origStart + deltaT < minClippedTime) minClippedTime = origStart + deltaT;
            double allowedTime = Math.Max(0, origStart + deltaT);
            if (Duration > 0 && clipLength <= Duration && allowedTime > Duration - clipLength && allowedTime - (Duration - clipLength) > overlap) overlap = allowedTime - (Duration - clipLength);
        }

        // Apply uniform delta to keep clips' relative distance
        foreach (KeyValuePair<VideoActionViewModel, (double origStart, double origEnd)> kv in _dragOriginalTimes!)
        {
            VideoActionViewModel clip = kv.Key;
            double origStart = kv.Value.origStart;
            double clipLength = kv.Value.origEnd - origStart;
            // Example with Duration 100: clips starting at 5 and 50, each 10 s long. A delta of -8
            // gives minClippedTime -3, so the starts become 0 and 45. A delta of +45 gives overlap
            // 5, so the starts become 45 and 90. Clips longer than Duration, or an unknown
            // duration, skip the end clamp.
            double newStart = Math.Max(0, origStart + deltaT - minClippedTime);
            if (Duration > 0 && clipLength <= Duration) newStart = Math.Min(newStart-overlap, Duration - clipLength);
            clip.StartTime = newStart;
            clip.EndTime = newStart + clipLength;
        }
        _snapLineTime = line;
    }

    /// <summary>
    /// Trims only the clip that was pressed. The snapped start is clamped to [0, end - 1 s], so a
    /// 10–20 s clip dragged to 25 s starts at 19. Only the clip itself is excluded from the snap
    /// targets.
    /// </summary>
    private void DoTrimLeft(double x)
    {
        _followPlayhead = false;
        UpdateFollowToggle();
        double deltaT = (x - _dragStartX) / Math.Max(1e-9, _pixelsPerSecond);
        var orig = _dragOriginalTimes![_dragLeadClip!];
        (double st, double? line) = ApplySnap(orig.origStart + deltaT, new HashSet<VideoActionViewModel> { _dragLeadClip! });
        _dragLeadClip!.StartTime = Math.Max(0, Math.Min(orig.origEnd - MinClipLengthSeconds, st));
        _snapLineTime = line;
    }

    /// <summary>
    /// Content follows the pointer: dragging right lowers the horizontal scroll. Vertical panning
    /// applies only when the rows overflow the canvas. The horizontal range is clamped later by
    /// BuildSnapshot.
    /// </summary>
    private void DoPan(double x, double y)
    {
        _followPlayhead = false;
        UpdateFollowToggle();
        _scrollOffsetX = _panStartScrollX - (x - _dragStartX);
        if (RulerHeight + _tracks.Count * _trackHeight > _canvas.Bounds.Height)
            _scrollOffsetY = Math.Max(0, _panStartScrollY - (y - _dragStartY));
    }

    /// <summary>
    /// The snapped end is clamped to at least start + 1 s and at most Duration. With an unknown
    /// duration the upper bound is effectively lifted.
    /// </summary>
    private void DoTrimRight(double x)
    {
        _followPlayhead = false;
        UpdateFollowToggle();
        double deltaT = (x - _dragStartX) / Math.Max(1e-9, _pixelsPerSecond);
        var orig = _dragOriginalTimes![_dragLeadClip!];
        (double et, double? line) = ApplySnap(orig.origEnd + deltaT, new HashSet<VideoActionViewModel> { _dragLeadClip! });
        double clipMax = Duration > 0 ? Duration : orig.origEnd + 1e9;
        _dragLeadClip!.EndTime = Math.Min(clipMax, Math.Max(orig.origStart + MinClipLengthSeconds, et));
        _snapLineTime = line;
    }

    /// <summary>
    /// Seeks to the nearest clip start after or before the playhead, limited to the action names of
    /// the selected clips, or to all clips when nothing is selected. The 0.05 s margin keeps a clip
    /// that starts at the playhead from being found again.
    /// </summary>
    private void SnapToNextPreviousAction(bool forwardSeek)
    {
        var names = new HashSet<string>();
        foreach (VideoActionViewModel clip in _selection)
            names.Add(clip.ActionName);

        double closestTime = forwardSeek ? double.PositiveInfinity : 0;
        bool found = false;
        for (int i = 0; i < _tracks.Count; i++)
        {
            for (int c = _tracks[i].Clips.Count - 1; c >= 0; c--)
            {
                VideoActionViewModel clip = _tracks[i].Clips[c];
                if (names.Count > 0 && !names.Contains(clip.ActionName)) continue;
                double start = clip.StartTime;
                if (forwardSeek)
                {
                    if (start > _playheadTime + 0.05 && start < closestTime) { closestTime = start; found = true; }
                }
                else if (start < _playheadTime - 0.05 && start > closestTime) { closestTime = start; found = true; }
            }
        }

        if (!found) return;

        _vm.VideoPlayer?.SetCurrentTime(closestTime);
        _playheadTime = closestTime;
        double px = TimeToX(_playheadTime);
        // The view recenters only when the new playhead lies outside the visible time area.
        if (px <= RailWidth || px >= _canvas.Bounds.Width) CenterOnPlayhead();
        RequestRedraw();
    }

    /// <summary>
    /// Tolerance is 8 screen pixels in seconds, so 16 s at 0.5 px/s. The nearest target strictly
    /// inside the tolerance wins, and ties keep the earlier target. It returns the snapped time
    /// with that time as the line, or the input time with no line.
    /// </summary>
    private (double t, double? snapped) ApplySnap(double time, ISet<VideoActionViewModel> ignore)
    {
        if (!_snapEnabled) return (time, null);
        double tolerancePx = 8 / Math.Max(1e-9, _pixelsPerSecond);
        double best = tolerancePx;
        double? bestLine = null;
        foreach (double target in SnapTargets(ignore))
        {
            double d = Math.Abs(target - time);
            if (d < best)
            {
                best = d;
                bestLine = target;
            }
        }

        return bestLine.HasValue ? (bestLine.Value, bestLine) : (time, null);
    }

    /// <summary>
    /// Snap targets are produced lazily: the playhead, time zero, the duration when known, then the
    /// start and end of every clip not in the ignore set.
    /// </summary>
    private IEnumerable<double> SnapTargets(ISet<VideoActionViewModel> ignore)
    {
        yield return _playheadTime;
        yield return 0;
        if (Duration > 0) yield return Duration;
        foreach (Track track in _tracks)
            foreach (VideoActionViewModel clip in track.Clips)
            {
                if (ignore.Contains(clip)) continue;
                yield return clip.StartTime;
                yield return clip.EndTime;
            }
    }

    /// <summary>
    /// Zooms so the span from the earliest clip start to the latest clip end fills the view.
    /// Example: a 600 s video with a fit zoom of 1.25 and clips from 120 s to 270 s gives fractions
    /// 0.2..0.45. Zoom becomes 1.25 / 0.25 = 5 px/s and scroll 0.2 × 5 × 600 = 600, putting 120 s
    /// at x 150 and 270 s at x 900.
    /// </summary>
    private void Fit()
    {
        if (Duration <= 0 || _tracks.Count == 0) return;
        double start = Duration, end = 0;
        for (int i = 0; i < _tracks.Count; i++)
            for (int c = _tracks[i].Clips.Count - 1; c >= 0; c--)
            {
                VideoActionViewModel clip = _tracks[i].Clips[c];
                if (clip.StartTime < start) start = clip.StartTime;
                if (clip.EndTime > end) end = clip.EndTime;
            }

        start = start / Duration; // convert to percentage of duration
        end = end / Duration; // convert to percentage of duration
        double dif = end- start; // percentage of full video.

        _pixelsPerSecond = Math.Clamp(FitPixelsPerSecond/dif, Math.Min(FitPixelsPerSecond, MaxPixelsPerSecond), MaxPixelsPerSecond);
        _scrollOffsetX = start * _pixelsPerSecond*Duration;
        _followPlayhead = false;
        UpdateFollowToggle();
        RequestRedraw();
    }

    /// <summary>
    /// Scrolls so the playhead sits in the middle of the time area. Because the content moved under
    /// a still pointer, hover is recomputed at the last pointer position.
    /// </summary>
    private void CenterOnPlayhead()
    {
        double viewW = Math.Max(1, _canvas.Bounds.Width - RailWidth);
        _scrollOffsetX = _playheadTime * _pixelsPerSecond - viewW / 2;

        UpdateHoverCursor(_lastPointerLocation.X, _lastPointerLocation.Y);
    }

    /// <summary>
    /// Zooms so 120 s fill the time area (750 px gives 6.25 px/s), but never below the fit zoom. It
    /// then centers on the playhead and clamps the scroll so no empty space shows before zero or
    /// after the end.
    /// </summary>
    private void ShowInitialView()
    {
        if (Duration <= 0) return;
        double viewW = Math.Max(1, _canvas.Bounds.Width - RailWidth);
        _pixelsPerSecond = Math.Clamp(viewW / (InitialViewSecondsPerSide * 2), Math.Min(FitPixelsPerSecond, MaxPixelsPerSecond), MaxPixelsPerSecond);
        CenterOnPlayhead();
        double maxScroll = Math.Max(0, Duration * _pixelsPerSecond - viewW);
        _scrollOffsetX = Math.Clamp(_scrollOffsetX, 0, maxScroll);
        RequestRedraw();
    }

    /// <summary>
    /// Keeps the follow button in step with the flag. The null check covers calls made before
    /// BuildLayout creates the button.
    /// </summary>
    private void UpdateFollowToggle()
    {
        if (_followToggle != null)
            _followToggle.IsChecked = _followPlayhead;
    }

    /// <summary>
    /// The zoom anchor is the playhead when it is visible, otherwise the middle of the time area.
    /// The anchor's time keeps the same screen x after zooming.
    /// </summary>
    private void ZoomAroundCenter(double factor)
    {
        _followPlayhead = false;
        UpdateFollowToggle();
        double viewW = Math.Max(1, _canvas.Bounds.Width - RailWidth);
        double screenX = TimeToX(_playheadTime);
        if (screenX <= RailWidth || screenX >= _canvas.Bounds.Width) screenX = RailWidth + (_canvas.Bounds.Width - RailWidth) / 2;
        double anchorTime = (screenX - RailWidth + _scrollOffsetX) / Math.Max(1e-9, _pixelsPerSecond);
        _pixelsPerSecond = Math.Clamp(_pixelsPerSecond * factor, Math.Min(FitPixelsPerSecond, MaxPixelsPerSecond), MaxPixelsPerSecond);
        _scrollOffsetX = anchorTime * _pixelsPerSecond - (screenX - RailWidth);
        RequestRedraw();
    }

    /// <summary>
    /// The slider range [Start, End] is the visible fraction of the duration. Zoom is the fit zoom
    /// divided by that fraction, and scroll is Start times the full content width. A range of
    /// 0.2..0.45 gives the same result as the Fit example.
    /// </summary>
    private void OnTimelineSliderChanged(object? sender, EventArgs e)
    {
        double percent = _timelineSlider.End - _timelineSlider.Start;
        _pixelsPerSecond = Math.Clamp(FitPixelsPerSecond / percent, Math.Min(FitPixelsPerSecond, MaxPixelsPerSecond), MaxPixelsPerSecond);
        _scrollOffsetX = _timelineSlider.Start * _pixelsPerSecond * Duration;
        RequestRedraw();
    }

    /// <summary>
    /// Inverse of the slider handler. MinRange is the fit zoom over the max zoom, so the bar cannot
    /// get narrower than max zoom allows: 1.25 / 40 = 0.03125. SetRange raises no SliderChanged, so
    /// this update does not loop back.
    /// </summary>
    private void UpdateTimelineSlider()
    {
        if (_timelineSlider == null || Duration <= 0) return;
        double raw = _scrollOffsetX / (_pixelsPerSecond * Duration);
        double percent = FitPixelsPerSecond / _pixelsPerSecond;
        _timelineSlider.MinRange = Math.Min(1.0, FitPixelsPerSecond / MaxPixelsPerSecond);
        _timelineSlider.SetRange(raw, raw + percent);
    }

    /// <summary>
    /// The range is the fraction of rows to show. Row height is viewport / (fraction × count),
    /// clamped. With 10 tracks in 300 px, a range of 0..0.5 gives 60 px and 0..0.8 gives 37.5 px.
    /// The scroll is Start times the content height, and the 1e-6 floor keeps a collapsed range
    /// from dividing by zero.
    /// </summary>
    private void OnVerticalSliderChanged(object? sender, EventArgs e)
    {
        if (_tracks.Count == 0) return;
        double total = Math.Max(_verticalSlider.End - _verticalSlider.Start, 0.000001) * _tracks.Count;
        _trackHeight = Math.Clamp(TrackViewportHeight / total, MinAllowedTrackHeight, MaxTrackHeight);
        _scrollOffsetY = _verticalSlider.Start * _tracks.Count * _trackHeight;
        RequestRedraw();
    }

    /// <summary>
    /// Inverse of the vertical handler. MinRange is the visible fraction at the maximum row height,
    /// the narrowest range the height bounds allow.
    /// </summary>
    private void UpdateVerticalTimelineSlider()
    {
        if (_verticalSlider == null || _tracks.Count == 0) return;
        double contentHeight = _tracks.Count * _trackHeight;
        double raw = _scrollOffsetY / contentHeight;
        double percent = Math.Min(1, TrackViewportHeight / contentHeight);
        _verticalSlider.MinRange = Math.Min(1.0, TrackViewportHeight / (_tracks.Count * MaxTrackHeight));
        _verticalSlider.SetRange(raw, raw + percent);
    }

    /// <summary>
    /// Runs on every redraw, so after a resize or a track-count change the row height re-enters its
    /// bounds (a larger fit height grows the rows) and the scroll stays within the content.
    /// </summary>
    private void ClampVerticalView()
    {
        if (_tracks.Count == 0) return;
        _trackHeight = Math.Clamp(_trackHeight, MinAllowedTrackHeight, MaxTrackHeight);
        _scrollOffsetY = Math.Clamp(_scrollOffsetY, 0, MaxScrollY);
    }

    /// <summary>
    /// The selection is copied before the awaited dialog, so later clicks cannot change what gets
    /// deleted. Without a dialog service, deletion goes ahead unconfirmed. Clips are removed
    /// through the view model, then the selection is cleared and the tracks rebuilt.
    /// </summary>
    private void DeleteSelected()
    {
        if (_selection.Count == 0) return;
        List<VideoActionViewModel> toDelete = _selection.ToList();

        Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            bool confirmed = true;
            if (_vm.DialogService != null)
            {
                confirmed = await _vm.DialogService.ShowYesNoDialog(Localization.Labels.GetLabel("AnalyseActionDeleteConfirmation"));
            }

            if (!confirmed)
            {
                return;
            }

            foreach (VideoActionViewModel clip in toDelete)
                _vm.RemoveFromTaggedVideoActions(clip);

            _selection.Clear();
            RebuildTracks();
        });
    }

    /// <summary>
    /// Central refresh after any state change: updates the timecode text, schedules a canvas
    /// repaint, refreshes the player control, re-clamps the vertical view and syncs both sliders.
    /// It does nothing after the window closes.
    /// </summary>
    private void RequestRedraw()
    {
        if (_closed) return;
        if (_timecode != null)
            _timecode.Text = $"{Fmt(_playheadTime)} / {Fmt(Duration)}";
        _canvas?.InvalidateVisual();
        _vm.RefreshVideoPlayerControl?.Invoke();
        ClampVerticalView();
        UpdateTimelineSlider();
        UpdateVerticalTimelineSlider();
    }

    /// <summary>One track: a set of clips that share an action name.</summary>
    private sealed class Track
    {
        /// <summary>
        /// Name is the grouping key, and Type comes from the first action found with that name.
        /// </summary>
        public string Name = string.Empty;
        public Enums.ActionType Type;
        /// <summary>
        /// Holds the same view-model instances as the view model's collection, so clip edits are
        /// visible through both.
        /// </summary>
        public readonly List<VideoActionViewModel> Clips = new List<VideoActionViewModel>();
    }

    /// <summary>Frozen snapshot of one clip for rendering (decoupled from the mutable ViewModel).</summary>
    private sealed class ClipSnap
    {
        /// <summary>
        /// Values are copied when the snapshot is built, so later edits to the view model do not
        /// change a frame already being drawn.
        /// </summary>
        public readonly double StartTime, EndTime;
        public readonly bool Selected;
        public readonly string ShortName, Players, Remark;
        public readonly bool IsGood, IsBad, IsFavorite;

        public ClipSnap(double startTime, double endTime, bool selected, string shortName, string players, string remark, bool isGood, bool isBad, bool isFavorite)
        {
            StartTime = startTime;
            EndTime = endTime;
            Selected = selected;
            ShortName = shortName;
            Players = players;
            Remark = remark;
            IsGood = isGood;
            IsBad = isBad;
            IsFavorite = isFavorite;
        }
    }

    /// <summary>Frozen snapshot of one track for rendering.</summary>
    private sealed class TrackSnap
    {
        public readonly List<ClipSnap> Clips;
        public readonly string Name;
        public readonly Enums.ActionType Type;

        public TrackSnap(string name, Enums.ActionType type, List<ClipSnap> clips)
        {
            Name = name;
            Type = type;
            Clips = clips;
        }
    }

    /// <summary>Frozen, render-thread-safe copy of all mutable state needed for one frame.</summary>
    private sealed class RenderSnapshot
    {
        /// <summary>
        /// W and H are the canvas size, Pxs the zoom, TrackH the row height, ScrollX and ScrollY
        /// the clamped scrolls, and PlayT the playhead time, all in the window's units.
        /// </summary>
        public readonly double W, H, Pxs, TrackH, ScrollX, ScrollY, PlayT, Duration;
        public readonly bool Snap;
        public readonly double? SnapLineTime;
        public readonly (double X1, double Y1, double X2, double Y2)? RubberRect;
        public readonly DragMode DragMode;
        public readonly List<TrackSnap> Tracks;
        public readonly ClipSnap? HoveredClip;
        /// <summary>
        /// The track index of the tooltip clip, matching HoveredClip.
        /// </summary>
        public readonly int HoveredTrack;

        public RenderSnapshot(double w, double h, double pxs, double trackH, double scrollX, double scrollY, double playT,
            double duration, bool snap, double? snapLineTime, (double, double, double, double)? rubberRect, DragMode dragMode,
            List<TrackSnap> tracks, ClipSnap? hoveredClip, int hoveredTrack)
        {
            W = w; H = h; Pxs = pxs; TrackH = trackH; ScrollX = scrollX; ScrollY = scrollY; PlayT = playT;
            Duration = duration; Snap = snap; SnapLineTime = snapLineTime; RubberRect = rubberRect; DragMode = dragMode;
            Tracks = tracks; HoveredClip = hoveredClip; HoveredTrack = hoveredTrack;
        }
    }

    /// <summary>Canvas whose render work is deferred via a custom draw op.</summary>
    private sealed class TimelineCanvas : Control
    {
        /// <summary>
        /// Delegates set by the window. Render does nothing until both are assigned.
        /// </summary>
        public Func<RenderSnapshot>? BuildSnapshot;
        public Action<SKCanvas, RenderSnapshot>? Paint;

        public TimelineCanvas()
        {
            // Drawing is clipped to the control's bounds, and the canvas can take keyboard focus.
            ClipToBounds = true;
            Focusable = true;
        }

        /// <summary>
        /// The snapshot is built here during Render. The draw-op lambda captures it, so deferred
        /// drawing sees this frame's state.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            if (BuildSnapshot == null || Paint == null) return;
            var snap = BuildSnapshot();
            context.Custom(new MultitrackCustomDrawOp(new Rect(0, 0, Bounds.Width, Bounds.Height), c => Paint(c, snap)));
        }
    }

    /// <summary>ICustomDrawOperation that delegates SKCanvas drawing to a provided callback.</summary>
    private sealed class MultitrackCustomDrawOp : ICustomDrawOperation
    {
        private readonly Action<SKCanvas>? _drawToCanvas;

        public MultitrackCustomDrawOp(Rect bounds, Action<SKCanvas>? drawToCanvas)
        {
            _drawToCanvas = drawToCanvas;
            Bounds = bounds;
        }

        public Rect Bounds { get; }

        /// <summary>
        /// Hit testing accepts every point, so pointer events reach the canvas anywhere in its
        /// bounds.
        /// </summary>
        public bool HitTest(Point p) => true;
        /// <summary>
        /// Returning false means Avalonia never treats two operations as equal, so every frame is
        /// repainted.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => false;

        public void Render(ImmediateDrawingContext context)
        {
            if (_drawToCanvas == null) return;
            // Drawing needs a Skia lease from the rendering backend. If the backend exposes none,
            // the operation draws nothing.
            ISkiaSharpApiLeaseFeature? skFeature = context.PlatformImpl.GetFeature<ISkiaSharpApiLeaseFeature>();
            if (skFeature is null) return;
            using ISkiaSharpApiLease skSession = skFeature.Lease();
            _drawToCanvas(skSession.SkCanvas);
        }

        /// <summary>
        /// The operation owns nothing that needs releasing.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Interaction state of the timeline canvas.</summary>
    private enum DragMode { None, Scrub, Move, TrimLeft, TrimRight, Rubber, Pan }

    #region Timeline slider

    /// <summary>
    /// A range slider over the fraction range [0, 1] with a draggable cap at each end and a
    /// draggable bar between them. It works horizontally or vertically by mapping a main axis and a
    /// cross axis. User drags change Start and End and raise SliderChanged, while SetRange is the
    /// silent path used by code.
    /// </summary>
    internal class TimeLineSlider : UserControl
    {
        #region Public properties

        /// <summary>Background fill color drawn behind the whole control.</summary>
        public SKColor BackgroundColor { get; set; } = SKColors.White.WithAlpha(60);

        /// <summary>Fill color of the selected range bar when the pointer is not hovering it.</summary>
        public SKColor SliderColor { get; set; } = SKColors.DarkGray;

        /// <summary>Fill color of the selected range bar while the pointer hovers it.</summary>
        public SKColor SliderHoverColor { get; set; } = SKColors.LightGray;

        /// <summary>Cap color at rest.</summary>
        public SKColor CapColor { get; set; } = SKColors.Orange;

        /// <summary>Cap color while the pointer hovers it.</summary>
        public SKColor CapHoverColor { get; set; } = SKColors.Red;

        /// <summary>Thickness of the rail along each side and the height reserved at each end.</summary>
        public float DrawingMargine { get; set; } = 5;

        /// <summary>When true, caps draw filled circles. When false, they draw outline pills.</summary>
        public bool AreCapsFilled { get; set; } = true;

        /// <summary>
        /// Extra inset of the bar from both cross edges, on top of DrawingMargine.
        /// </summary>
        public float SliderCapDifferance { get; set; } = 0;

        /// <summary>Main-axis size below which the caps dim and lose their drag hit target.</summary>
        public float MinMainLengthForCaps { get; set; } = 15;

        /// <summary>
        /// Alpha multiplier for caps that are too close together to drag, clamped to 0..1.
        /// </summary>
        public float SmallSizeCapOpacity { get {
                return smallSizeCapOpacity;
            }
            set {
                smallSizeCapOpacity = float.Clamp(value, 0, 1);
            }
        }

        private float smallSizeCapOpacity = 0.5f;
        #endregion

        /// <summary>Fires after Start or End changes.</summary>
        public event EventHandler<EventArgs>? SliderChanged;

        /// <summary>
        /// Hit-test shapes rebuilt on every render. Before the first render they are empty, so
        /// nothing can be pressed.
        /// </summary>
        private SKPath startCicle = new SKPath();
        private SKPath endCircle = new SKPath();
        private SKPath slider = new SKPath();
        private double start = 0d;
        private double end = 1d;
        private double minRange = 0d; // the selected range can not become smaller than this fraction
        /// <summary>
        /// Size cached in Render for the axis-length helpers.
        /// </summary>
        private float localWidth = 0;
        private float localHeight = 0;

        public TimeLineSlider()
        {
            Focusable = false;

            this.PointerMoved += Control_PointerMoved;
            this.PointerPressed += Control_PointerPressed;
            this.PointerReleased += Control_PointerReleased;
            this.PointerExited += Control_PointerExited;
        }

        /// <summary>
        /// Leaving the control clears the hover highlight, except during a drag so the dragged part
        /// stays lit.
        /// </summary>
        private void Control_PointerExited(object? sender, PointerEventArgs e)
        {
            if (selectionIdicator != Selection.None) return;
            highlightIndicator = Selection.None;
            InvalidateVisual();
        }

        /// <summary>
        /// Release ends any drag and recomputes the highlight for the point where the button came
        /// up.
        /// </summary>
        private void Control_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            selectionIdicator = Selection.None;
            PointerPoint pPoint = e.GetCurrentPoint(this);
            highlightIndicator = GetSelectionIndicatorFromPoint((float)pPoint.Position.X, (float)pPoint.Position.Y);
            InvalidateVisual();
        }

        /// <summary>
        /// A left press starts dragging whichever part lies under the pointer.
        /// </summary>
        private void Control_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            PointerPoint pPoint = e.GetCurrentPoint(this);
            if (!pPoint.Properties.IsLeftButtonPressed) return;

            selectionIdicator = GetSelectionIndicatorFromPoint((float)pPoint.Position.X, (float)pPoint.Position.Y);
            if (selectionIdicator != Selection.None)
                highlightIndicator = selectionIdicator;
            InvalidateVisual();
        }

        /// <summary>
        /// Caps are tested before the bar because their hit circles overlap its ends, and the end
        /// cap before the start cap, so the end cap wins where they overlap. Caps are skipped when
        /// the range is too short to be interactive.
        /// </summary>
        private Selection GetSelectionIndicatorFromPoint(float X, float Y)
        {
            if (AreCapsInteractive)
            {
                if (endCircle.Contains(X, Y)) return Selection.End;
                if (startCicle.Contains(X, Y)) return Selection.Start;
            }
            if (slider.Contains(X, Y)) return Selection.Slider;
            return Selection.None;
        }

        /// <summary>
        /// selectionIdicator is the part being dragged; highlightIndicator is the part drawn in its
        /// hover color.
        /// </summary>
        private Selection selectionIdicator;
        private Selection highlightIndicator;

        /// <summary>
        /// Caps follow the pointer's absolute position as a fraction, while the bar moves by the
        /// relative movement since the last event. With a travel length of 500 px, a 25 px move
        /// shifts the bar by 0.05.
        /// </summary>
        private void Control_PointerMoved(object? sender, PointerEventArgs e)
        {
            PointerPoint pPoint = e.GetCurrentPoint(this);
            double dm = MainOf(pPoint.Position);
            // -1 marks that no earlier position exists, so the first move yields zero
            // displacement.
            if (lastMain == -1) { lastMain = dm; }
            switch (selectionIdicator)
            {
                case Selection.None:
                    // This local shadows the field of the same name. The field is changed only
                    // through this., and only when the part under the pointer differs.
                    Selection highlightIndicator = GetSelectionIndicatorFromPoint((float)pPoint.Position.X, (float)pPoint.Position.Y);
                    if (this.highlightIndicator != highlightIndicator)
                    {
                        this.highlightIndicator = highlightIndicator;
                        this.InvalidateVisual();
                    }
                    break;
                case Selection.Start:
                    Start = GetPercentFromMain(dm);
                    SliderChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case Selection.End:
                    End = GetPercentFromMain(dm);
                    SliderChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case Selection.Slider:
                    double displacement = (dm - lastMain) / TravelLength;
                    MoveSlider(displacement);
                    break;
            }
            // Updated on every move, even while idle, so a bar drag measures from the last
            // position seen.
            lastMain = dm;
        }


        private double MainOf(Point position) => Orientation == Orientation.Horizontal ? position.X : position.Y;

        /// <summary>
        /// Travel excludes the margin and half the cross size at each end, so a cap fits at 0 and
        /// at 1. A horizontal 600 × 15 slider travels 600 - 2 × (5 + 7.5) = 575 px, from x 12.5 to
        /// 587.5.
        /// </summary>
        private float TravelLength => (float)(MainLength - 2 * (DrawingMargine + CrossLength / 2));
        private double GetPercentFromMain(double main) => (main - DrawingMargine - CrossLength / 2) / TravelLength;
        private double GetMainFromPercent(double p) => (TravelLength * p) + DrawingMargine + CrossLength / 2;

        /// <summary>
        /// Shifts both ends by the same amount, clamped so the range stays inside [0, 1]. The
        /// leading edge is set first because each setter clamps against the other end plus
        /// MinRange. With 0.2..0.4, MinRange 0.2 and a shift of +0.1, setting Start first would
        /// clamp it to 0.2.
        /// </summary>
        private void MoveSlider(double deltaX)
        {
            if (deltaX + Start < 0) deltaX = -Start;
            else if (deltaX + End > 1) deltaX = 1 - End;
            if (deltaX < 0) { Start += deltaX; End += deltaX;}
            else
            {
                End += deltaX;
                Start += deltaX;
            }
            SliderChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Caches the current size and defers painting to RenderToCanvas through the shared custom
        /// draw operation.
        /// </summary>
        public override void Render(DrawingContext context)
        {
            localWidth = (float)Bounds.Width;
            localHeight = (float)Bounds.Height;
            context.Custom(new MultitrackCustomDrawOp(new Rect(0, 0, Bounds.Width, Bounds.Height), RenderToCanvas));
        }

        /// <summary>
        /// Draws the background, then the bar inset by the margins, then rebuilds the bar's hit
        /// path at full cross size, then draws both caps and rebuilds their hit circles. With a
        /// cross size of 15 and a margin of 5, the cap radius is 2.5 px and the hit radius 3.5 px.
        /// </summary>
        public void RenderToCanvas(SKCanvas canvas)
        {
            canvas.DrawColor(BackgroundColor, SKBlendMode.SrcOver);

            float crossRadius = CrossLength / 2f;
            SKPaint paint = new SKPaint() { Style = SKPaintStyle.Fill, IsAntialias = true };

            // Selected slider
            float sliderCrossRadius = crossRadius - DrawingMargine - SliderCapDifferance;
            var sliderLine = new SKRoundRect(MakeRect((float)GetMainFromPercent(start), (float)(DrawingMargine + SliderCapDifferance), (float)GetMainFromPercent(end), (float)(CrossLength - DrawingMargine - SliderCapDifferance)), sliderCrossRadius);
            paint.Color = highlightIndicator == Selection.Slider ? SliderHoverColor : SliderColor;
            canvas.DrawRoundRect(sliderLine, paint);

            slider = new SKPath();
            sliderLine = new SKRoundRect(MakeRect((float)GetMainFromPercent(start), 0f, (float)GetMainFromPercent(end), CrossLength), crossRadius);
            slider.AddRoundRect(sliderLine);

            // Draw Caps in theme accent color
            if (!AreCapsFilled)
            {
                // Outline caps use a stroke one seventh of the cross size.
                paint.Style = SKPaintStyle.Stroke;
                paint.StrokeWidth = CrossLength / 7f;
            }
            float capRadius = crossRadius - DrawingMargine;
            float hitRadius = capRadius * 1.4f; // hit area is slightly larger than the visual cap

            float main = (float)GetMainFromPercent(start);
            paint.Color = CapPaintColor(highlightIndicator == Selection.Start ? CapHoverColor : CapColor);
            DrawCap(canvas, main, capRadius, paint);
            startCicle = new SKPath();
            AddCapHitbox(startCicle, main, hitRadius);

            main = (float)GetMainFromPercent(end);
            paint.Color = CapPaintColor(highlightIndicator == Selection.End ? CapHoverColor : CapColor);
            DrawCap(canvas, main, capRadius, paint);
            endCircle = new SKPath();
            AddCapHitbox(endCircle, main, hitRadius);

            paint.Dispose();
        }

        /// <summary>Builds a rectangle from main/cross axis extents, mapping to XY or YX depending on orientation.</summary>
        private SKRect MakeRect(float mainA, float crossA, float mainB, float crossB)
        {
            // Vertical sliders swap the main and cross coordinates.
            return Orientation == Orientation.Horizontal
                ? new SKRect(mainA, crossA, mainB, crossB)
                : new SKRect(crossA, mainA, crossB, mainB);
        }

        /// <summary>
        /// Caps that cannot be dragged are drawn with their alpha scaled by smallSizeCapOpacity.
        /// </summary>
        private SKColor CapPaintColor(SKColor color)
        {
            return AreCapsInteractive ? color : color.WithAlpha((byte)(color.Alpha * smallSizeCapOpacity));
        }

        /// <summary>
        /// Caps react only while the bar spans at least MinMainLengthForCaps pixels. On a 600 px
        /// slider a 0.02 range spans 12 px, so the caps dim and the bar takes the press.
        /// </summary>
        private bool AreCapsInteractive => MainLength * (end - start) >= MinMainLengthForCaps;

        private void DrawCap(SKCanvas canvas, float main, float radius, SKPaint paint)
        {
            float centerCross = CrossLength / 2f;
            if (Orientation == Orientation.Horizontal)
                canvas.DrawCircle(main, centerCross, radius, paint);
            else
                canvas.DrawCircle(centerCross, main, radius, paint);
        }

        private void AddCapHitbox(SKPath path, float main, float radius)
        {
            float centerCross = CrossLength / 2f;
            if (Orientation == Orientation.Horizontal)
                path.AddCircle(main, centerCross, radius);
            else
                path.AddCircle(centerCross, main, radius);
        }

        /// <summary>Which part of <see cref="TimeLineSlider"/> is being dragged.</summary>
        private enum Selection { None, Start, End, Slider }

        #region Length/positions

        /// <summary>Length along the slider's main axis.</summary>
        private float MainLength => Orientation == Orientation.Horizontal ? localWidth : localHeight;

        /// <summary>Length along the slider's cross axis.</summary>
        private float CrossLength => Orientation == Orientation.Horizontal ? localHeight : localWidth;
        #endregion
        /// <summary>
        /// Set at construction; the default is horizontal.
        /// </summary>
        public Orientation Orientation { get; set; }
        /// <summary>
        /// Clamped to 0..1. Changing it does not adjust an existing Start or End.
        /// </summary>
        public double MinRange { get { return minRange; } set { minRange = double.Clamp(value, 0, 1); } }
        /// <summary>
        /// Start is clamped to [0, End - MinRange] and End to [Start + MinRange, 1]. The setters
        /// only repaint; callers raise SliderChanged.
        /// </summary>
        public double Start { get { return start; } set { start = double.Clamp(value, 0, double.Max(0, end - minRange)); InvalidateVisual(); } }
        public double End { get { return end; } set { end = double.Clamp(value, double.Min(1, start + minRange), 1); InvalidateVisual(); } }

        private double lastMain = -1;
        /// <summary>
        /// A reversed pair is collapsed to newStart. Both values are clamped to [0, 1] without
        /// applying MinRange, and no SliderChanged is raised, so updates made by the window do not
        /// feed back into its handlers.
        /// </summary>
        public void SetRange(double newStart, double newEnd)
        {
            if (newEnd < newStart) newEnd = newStart;
            start = double.Clamp(newStart, 0, 1);
            end = double.Clamp(newEnd, start, 1);
            InvalidateVisual();
        }

    }
    #endregion

}
