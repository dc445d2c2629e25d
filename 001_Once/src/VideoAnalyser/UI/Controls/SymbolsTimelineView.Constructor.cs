/*
 * Builds the timeline panel and drives its periodic refresh. Options (or the defaults) set the
 * layout sizes. The constructor assembles a toolbar, the painted canvas, a horizontal and a
 * vertical overview slider and a busy overlay, and wires pointer and key events to their handlers.
 * A 150 ms dispatcher timer then keeps the view range, follow mode, toolbar availability, the
 * insert-button glow and the thumbnail caches up to date. Dispose stops that timer, unhooks the
 * thumbnail Changed handlers and empties the caches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Editing;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Localization;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
	/// <summary>
	/// Added to the root panel after the grid, so it is layered over the whole timeline.
	/// </summary>
	private readonly Border _busyLayer = TimelineUi.BusyLayer();
	/// <summary>
	/// Horizontal zoom in pixels per second: at the starting 20, a 10 s span covers 200 px.
	/// </summary>
	private double _pixelsPerSecond = 20d;
	/// <summary>
	/// Empty placeholder; the constructor rebuilds it with the clamped row height instead of 1.
	/// </summary>
	private RowStack _rowStack = new RowStack(Array.Empty<double>(), 1d);
	private bool _snapEnabled = true;

	private readonly HashSet<DrawingSymbol> _selection = new();
	private readonly HashSet<PropertyKeyFrame> _selectedKeys = new();
	/// <summary>
	/// Starts as Guid.Empty; the timer treats any other value as a selected band when enabling
	/// Delete.
	/// </summary>
	private Guid _selectedBand = Guid.Empty;
	private readonly HashSet<DrawingEffectBase> _selectedEffects = new();
	/// <summary>
	/// Both window indexes start at -1.
	/// </summary>
	private int _selectedEffectWindow = -1;
	private int _groupPressedWindow = -1;
	private readonly HashSet<DrawingSymbol> _effectsHidden = new();
	private readonly HashSet<DrawingSymbol> _open = new();
	private readonly HashSet<DrawingEffectBase> _openEffects = new();

	private List<DrawingSymbol> _rowSymbols = new();
	private List<Row> _lastRows = new();
	private List<(Guid, SKRect)> _lastSpeedLabelBoxes = new();

	/// <summary>
	/// Values captured when a gesture starts, one entry per grabbed symbol, key or effect.
	/// </summary>
	private Dictionary<DrawingSymbol, double> _clipStartsAtGrab = new();
	private Dictionary<PropertyKeyFrame, (PropertyTrack, DrawingSymbol, double)> _keysAtGrab = new();
	private List<(DrawingEffectBase Effect, DrawingSymbol Symbol, TimelineWindow[] Windows)> _effectWindowsAtGrab = new();
	private HashSet<DrawingSymbol> _rubberBase = new();
	private HashSet<PropertyKeyFrame> _rubberBaseKeys = new();
	private HashSet<DrawingEffectBase> _rubberBaseEffects = new();

	private Guid _pendingMergeId = Guid.Empty;

	/// <summary>
	/// Thumbnail bitmaps per symbol and per effect. The matching handler maps keep each subscribed
	/// Changed delegate, so Dispose can unsubscribe exactly what was added.
	/// </summary>
	private readonly Dictionary<DrawingSymbol, SKBitmap> _thumbs = new();
	private readonly Dictionary<DrawingSymbol, EventHandler> _thumbHandlers = new();
	private readonly Dictionary<DrawingEffectBase, SKBitmap> _effectThumbs = new();
	private readonly Dictionary<DrawingEffectBase, EventHandler> _effectThumbHandlers = new();

	/// <summary>Bitmaps replaced in the caches, disposed once two paints have passed since they were retired.</summary>
	private readonly List<(int, SKBitmap)> _thumbsRetired = new();

	private readonly CollapsedPauses _collapsed = new();
	/// <summary>
	/// Starts at -1.
	/// </summary>
	private int _rowsHeldFor = -1;

	/// <summary>Whether the view is live: when false the refresh timer only prunes the thumbnail caches.</summary>
	internal bool Active { get; set; } = true;

	private double _newRate = 0.5;

	internal SymbolsTimelineView(TimelineHost host, TimelineViewOptions? options = null)
	{
		// Local factory for a 1 px vertical divider, as tall as the minimum row, with 6 px on each
		// side.
		Border Separator() => new Border
		{
			Width = 1d,
			Height = MinRowHeightPx,
			Margin = new Thickness(6d, 0d),
			Background = TimelineUi.ToolBorder,
		};

		_host = host;
		Options = options ?? TimelineViewOptions.Default;
		TimelineLayout layout = Options.Layout;
		RailWidthPx = layout.RailWidthPx;
		// With the pause drawn inside the ruler, the tick strip gets no height of its own.
		TickStripHeightPx = Options.PauseInRuler ? 0d : layout.TickStripHeightPx;
		PauseLaneHeightPx = layout.PauseLaneHeightPx;
		(double rulerHeight, _, double speedBandHeight) = StripBands(layout, Options.PauseInRuler);
		RulerHeightPx = rulerHeight;
		SpeedBandHeightPx = speedBandHeight;
		// The layout's row height is clamped, so a value below MinRowHeightPx becomes
		// MinRowHeightPx.
		DefaultRowHeightPx = Math.Clamp(layout.RowHeightPx, MinRowHeightPx, MaxRowHeightPx);
		_rowHeightPx = DefaultRowHeightPx;
		_rowStack = new RowStack(Array.Empty<double>(), _rowHeightPx);
		Background = TimelineUi.PanelGrey;

		// Row 0 holds the toolbar, spanning both columns. Row 1 holds the canvas, with the
		// vertical slider in column 1. Row 2 holds the horizontal slider.
		var grid = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,*,Auto"),
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
		};
		_content = grid;

		var leftTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
		var rightTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
		DockPanel.SetDock(rightTools, Dock.Right);
		var toolbar = new DockPanel { Margin = new Thickness(8d, 6d, 8d, 6d) };
		// The right group is added first and docked right; the left group, added last, fills the
		// remaining width.
		toolbar.Children.Add(rightTools);
		toolbar.Children.Add(leftTools);

		_timecode = new TextBlock
		{
			Text = "0:00 / 0:00",
			Foreground = Brushes.White,
			FontFamily = new FontFamily("Consolas,Menlo,monospace"),
			FontSize = 13d,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(4d, 0d, 8d, 0d),
		};
		leftTools.Children.Add(_timecode);

		leftTools.Children.Add(TimelineUi.ImageButton(PreviousDrawingImage, PreviousDrawingHoverImage,
			"Previous keyframe or edge (symbol, pause, axis)", () => JumpToKey(-1)));
		_playButton = TimelineUi.ImageButton(PlayImage, PlayHoverImage, "Play or pause (Space)", TogglePlay);
		leftTools.Children.Add(_playButton);
		leftTools.Children.Add(TimelineUi.ImageButton(NextDrawingImage, NextDrawingHoverImage,
			"Next keyframe or edge (symbol, pause, axis)", () => JumpToKey(1)));
		leftTools.Children.Add(Separator());

		// Undo and redo repaint after the host call, so the timeline shows the restored state.
		_undoButton = TimelineUi.IconButton(_host.GetIconPath("UndoIcon"), "Undo (Ctrl+Z)", () =>
		{
			_host.Undo();
			RequestRedraw();
		});
		leftTools.Children.Add(_undoButton);
		_redoButton = TimelineUi.IconButton(_host.GetIconPath("RedoIcon"), "Redo (Ctrl+Shift+Z)", () =>
		{
			_host.Redo();
			RequestRedraw();
		});
		leftTools.Children.Add(_redoButton);
		leftTools.Children.Add(Separator());

		_insertButton = TimelineUi.IconButton(_host.GetIconPath("KeyframeIcon"),
			"Insert keyframe: key the selection at the playhead (selected symbols get every property, selected effects just their parameters, a mixed selection both; nothing selected here: the canvas selection)",
			InsertKeyframeSnapshot);
		leftTools.Children.Add(_insertButton);

		_pauseButton = TimelineUi.IconButton(_host.GetIconPath("PauseIcon"),
			Labels.GetLabel("DrawTimeline_ToolTip_AddPause"), AddManualPauseAtPlayhead);
		// Resets the tooltip each time the pointer leaves, so any other text set on it does not
		// persist.
		_pauseButton.PointerExited += (_, _) =>
			ToolTip.SetTip(_pauseButton, Labels.GetLabel("DrawTimeline_ToolTip_AddPause"));
		leftTools.Children.Add(_pauseButton);

		_speedButton = TimelineUi.IconButton(_host.GetIconPath("SpeedIcon"),
			"Speed: add a slow motion or fast forward part at the playhead (a right-click on a part changes it)",
			ToggleRatePanel);
		leftTools.Children.Add(_speedButton);
		// The rate panel is always built; only the button's visibility follows Options.RatePanel.
		_speedButton.IsVisible = Options.RatePanel;
		_ratePanel = BuildRatePanel();
		TimelineUi.SetAvailable(_pauseButton, TimeControl);
		TimelineUi.SetAvailable(_speedButton, TimeControl);

		_deleteButton = TimelineUi.IconButton(_host.GetIconPath("DeleteDrawingIcon"), "Delete the selection", DeleteSelected);
		leftTools.Children.Add(_deleteButton);
		leftTools.Children.Add(Separator());

		// Snap starts checked, matching the initial _snapEnabled.
		leftTools.Children.Add(TimelineUi.IconToggle(_host.GetIconPath("MagnetIcon"), "Snap", true, enabled =>
		{
			_snapEnabled = enabled;
			RequestRedraw();
		}));
		// The initial state is read from EditGestures.AutoKeyframe, and every timer tick copies it
		// back into IsChecked.
		_autoKeyToggle = TimelineUi.IconToggle(AutoKeyIconPath, "Auto-key: a changed value adds a keyframe at the playhead",
			EditGestures.AutoKeyframe, on => EditGestures.AutoKeyframe = on);
		leftTools.Children.Add(_autoKeyToggle);
		_followToggle = TimelineUi.IconToggle(_host.GetIconPath("TrackingIcon"), "Follow the playhead", false, follow =>
		{
			_followPlayhead = follow;
			if (follow) CenterOnPlayhead();
			RequestRedraw();
		});
		leftTools.Children.Add(_followToggle);
		// The real-time hooks are optional. With no getter the toggle starts off, and a change
		// invalidates the host so it renders again.
		leftTools.Children.Add(TimelineUi.IconToggle(_host.GetIconPath("RealTimeIcon"),
			"Real time: render the frame exactly as export would",
			_host.GetRealTimePreview?.Invoke() ?? false, on =>
			{
				_host.SetRealTimePreview?.Invoke(on);
				_host.Invalidate();
			}));
		// The host offers only a flip, so the handler compares the wanted state with the current
		// one and flips only when they differ. The toggle is hidden when there is no flip hook.
		_ghostsToggle = TimelineUi.IconToggle(_host.GetIconPath("GhostIcon"), Labels.GetLabel("Toolbar_ToolGhosts_Tooltip"),
			_host.GetGhosts?.Invoke() ?? false, on =>
			{
				if (on != (_host.GetGhosts?.Invoke() ?? false)) _host.ToggleGhosts?.Invoke();
			});
		_ghostsToggle.IsVisible = _host.ToggleGhosts is not null;
		leftTools.Children.Add(_ghostsToggle);

		// Zoom out uses the reciprocal of 1.4, so one zoom in followed by one zoom out returns to
		// the same scale.
		rightTools.Children.Add(TimelineUi.IconButton(_host.GetIconPath("ZoomOutIcon"), "Zoom out", () => ZoomAroundCenter(1d / 1.4)));
		rightTools.Children.Add(TimelineUi.IconButton(_host.GetIconPath("ZoomInIcon"), "Zoom in", () => ZoomAroundCenter(1.4)));
		rightTools.Children.Add(TimelineUi.IconButton(_host.GetIconPath("TimelineFitIcon"), "Fit the whole timeline", Fit));
		rightTools.Children.Add(TimelineUi.IconButton(RowResetIconPath, "Reset the row height", ResetRows));
		_undockSeparator = Separator();
		_undockButton = TimelineUi.IconButton(_host.GetIconPath("OpenInNewIcon"),
			Labels.GetLabel("DrawTimeline_ToolTip_OpenInWindow"), () => UndockRequested?.Invoke());
		// Both undock controls start hidden.
		_undockSeparator.IsVisible = _undockButton.IsVisible = false;
		rightTools.Children.Add(_undockSeparator);
		rightTools.Children.Add(_undockButton);

		TimelineUi.HouseToolbar(toolbar);
		Grid.SetRow(toolbar, 0);
		Grid.SetColumnSpan(toolbar, 2);
		grid.Children.Add(toolbar);
		toolbar.IsVisible = Options.ShowToolbar;

		_rowsOpenPath = IconPathOf(_host, "ChevronDownIcon");
		_rowsClosedPath = IconPathOf(_host, "ChevronRightIcon");
		_allRowsOpenPath = IconPathOf(_host, "ChevronDoubleDownIcon");
		_allRowsClosedPath = IconPathOf(_host, "ChevronDoubleRightIcon");
		_pinPath = IconPathOf(_host, "PinIcon");

		_canvas = new TimelineCanvas { BuildSnapshot = PaintedSnapshot, Paint = PaintSnapshot };
		Grid.SetRow(_canvas, 1);
		grid.Children.Add(_canvas);

		// The left margin equal to RailWidthPx lines the slider up with the time area past the
		// rail. The vertical slider's top margin of RulerHeightPx does the same for the rows below
		// the ruler.
		_slider = new OverviewSlider { Margin = new Thickness(RailWidthPx, 0d, 0d, 0d), Height = 22d };
		_slider.BodyDragged += OnBodyDragged;
		_slider.CapDragged += OnCapDragged;
		Grid.SetRow(_slider, 2);
		grid.Children.Add(_slider);

		_rowSlider = new OverviewSlider
		{
			Orientation = Orientation.Vertical,
			Margin = new Thickness(0d, RulerHeightPx, 0d, 0d),
			Width = 22d,
		};
		_rowSlider.BodyDragged += OnRowBodyDragged;
		_rowSlider.CapDragged += OnRowCapDragged;
		Grid.SetRow(_rowSlider, 1);
		Grid.SetColumn(_rowSlider, 1);
		grid.Children.Add(_rowSlider);
		// Both sliders are hidden when zooming is not allowed.
		_slider.IsVisible = _rowSlider.IsVisible = Options.AllowZoom;

		var root = new Panel();
		root.Children.Add(grid);
		root.Children.Add(_busyLayer);
		Content = root;

		_canvas.PointerPressed += OnPressed;
		_canvas.PointerMoved += OnMoved;
		_canvas.PointerReleased += OnReleased;
		// Losing capture cancels the drag, so no gesture is left half applied.
		_canvas.PointerCaptureLost += (_, _) => CancelDrag();
		_canvas.PointerWheelChanged += OnWheel;
		// Leaving the canvas clears the bar and speed hovers. The hovered key is cleared, and the
		// canvas repainted, only in Icon rail mode when a key was hovered.
		_canvas.PointerExited += (_, _) =>
		{
			SetBarHover(null);
			SetSpeedHover(null);
			if (Options.Rail != TimelineRail.Icon || _hoverKey is null) return;
			_hoverKey = null;
			_canvas.InvalidateVisual();
		};
		KeyDown += OnKeyDownHandler;

		_refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
		_refreshTimer.Tick += (_, _) =>
		{
			InvalidateCollapsed();
			RefreshViewRange();
			// The first Fit waits until the canvas is wider than 50 px, so it runs on a laid-out
			// canvas, and it runs only once.
			if (!_didInitialFit && _canvas.Bounds.Width > 50d)
			{
				Fit();
				_didInitialFit = true;
			}
			KeepInAxis();
			// Follow is skipped during a drag, so the view does not shift under the pointer.
			if (_followPlayhead && _drag == DragMode.None) CenterOnPlayhead();
			ShowPlaying();

			_autoKeyToggle.IsChecked = EditGestures.AutoKeyframe;
			// A missing CanUndo or CanRedo hook leaves the button available.
			TimelineUi.SetAvailable(_undoButton, _host.CanUndo?.Invoke() ?? true);
			TimelineUi.SetAvailable(_redoButton, _host.CanRedo?.Invoke() ?? true);
			TimelineUi.SetAvailable(_deleteButton,
				_selection.Count > 0 || _selectedKeys.Count > 0 || _selectedEffects.Count > 0 || SelectedBandId != Guid.Empty);

			if (_insertButton is not null)
			{
				TimelineUi.SetAvailable(_insertButton, CanInsertKeyframe());

				// Glow while the selection (or, with nothing selected here, the canvas selection) has unkeyed edits.
				bool pending;
				// Symbols selected here take precedence. The canvas selection counts only when
				// neither symbols nor effects are selected here.
				if (_selection.Count > 0)
					pending = _selection.Any(symbol => TimelineKeying.HasPending(symbol, key => Keyable(symbol, key)));
				else if (_selectedEffects.Count == 0 && _host.GetSelected?.Invoke() is { } shown)
					pending = TimelineKeying.HasPending(shown, key => Keyable(shown, key));
				else
					pending = false;

				// An effect counts as pending when its owner has an edit key with the prefix
				// "fx:{index}:". For an effect at index 2, any key starting "fx:2:" matches under
				// ordinal comparison.
				if (!pending)
				{
					foreach (DrawingEffectBase effect in _selectedEffects)
					{
						DrawingSymbol? owner = FindEffectOwner(effect);
						if (owner?.PendingEditKeys is not { Count: > 0 } keys) continue;
						string prefix = $"fx:{owner.EffectIndexOf(effect)}:";
						if (keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal)))
						{
							pending = true;
							break;
						}
					}
				}
				_insertButton.Background = pending ? PendingGlow : TimelineUi.ToolFace;
			}

			// Retired bitmaps are disposed from the front while their generation is at most two
			// below _paintGeneration. At generation 10, entries tagged 8 or lower go. The scan
			// stops at the first newer entry, and the disposed prefix is removed in one call.
			int retired = 0;
			while (retired < _thumbsRetired.Count && _thumbsRetired[retired].Item1 <= _paintGeneration - 2)
				_thumbsRetired[retired++].Item2.Dispose();
			if (retired > 0) _thumbsRetired.RemoveRange(0, retired);

			// When active, the same symbol list feeds both pruning and the redraw. When inactive,
			// pruning runs only while something is still cached.
			if (Active)
			{
				List<DrawingSymbol> symbols = _host.GetSymbols();
				PruneThumbCaches(symbols);
				RequestRedraw(symbols);
			}
			else if (!ThumbCachesEmpty)
			{
				PruneThumbCaches(_host.GetSymbols());
			}
		};
		_refreshTimer.Start();
	}

	internal void Dispose()
	{
		// Stopping the timer first keeps a tick from running while the state below is cleared.
		_refreshTimer.Stop();
		StopAutoScroll();
		SetBarHover(null);
		_drag = DragMode.None;
		_gestureUndo = null;
		// Unsubscribing stops symbols and effects from holding references to this view through
		// their Changed events.
		foreach ((DrawingSymbol symbol, EventHandler handler) in _thumbHandlers)
			symbol.Changed -= handler;
		_thumbHandlers.Clear();
		foreach ((DrawingEffectBase effect, EventHandler handler) in _effectThumbHandlers)
			effect.Changed -= handler;
		_effectThumbHandlers.Clear();
		_thumbs.Clear();
		_effectThumbs.Clear();
		_thumbsRetired.Clear();
	}

	/// <summary>
	/// True when no handlers or bitmaps are held, which lets an inactive tick skip fetching the
	/// symbols.
	/// </summary>
	private bool ThumbCachesEmpty =>
		_thumbHandlers.Count == 0 && _effectThumbHandlers.Count == 0 && _thumbs.Count == 0 && _effectThumbs.Count == 0;
}
