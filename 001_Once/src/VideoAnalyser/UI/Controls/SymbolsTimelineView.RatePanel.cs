using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Localization;

namespace Once.VideoAnalyser.UI.Controls;

partial class SymbolsTimelineView
{
	/// <summary>
	/// The speed button's flyout: a caption, the rate field that steps along the rate ladder,
	/// and the button that adds a part of that rate at the playhead.
	/// </summary>
	private Flyout BuildRatePanel()
	{
		_rateCaption = new TextBlock { FontSize = 11, Foreground = TimelineUi.CaptionGrey, Margin = new Thickness(2, 0, 0, 4) };
		var rateText = new RateText();
		_rateField = SidebarBuilder.Stepped(new NumericUpDown
		{
			Minimum = 0.1m,
			Maximum = 32,
			Value = (decimal)_newRate,
			FontSize = 13,
			ShowButtonSpinner = false,
			AllowSpin = false,
			MinWidth = 0,
			Width = 130,
			TextConverter = rateText,
		}, (rate, direction) => (decimal)Bands.StepRate((double)rate, direction));
		rateText.Field = _rateField;
		_rateField.ValueChanged += (_, args) =>
		{
			// The panel writes its own field from SyncRatePanel; without this guard that write
			// would come back as a user change and set the rate again.
			if (_rateSyncing) return;
			if (args.NewValue is { } rate) SetPanelRate((double)rate);
			else SyncRatePanel();
		};
		_rateField.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
		{
			// Marked handled even when it does not step, so the wheel never scrolls the panel or
			// reaches the field's own handling.
			e.Handled = true;
			if (e.Delta.Y == 0) return;
			// A run of events less than 200 ms apart adds up and steps once per whole unit;
			// the first one after a pause steps once by its sign.
			var now = DateTime.UtcNow;
			// A pause longer than 200 ms starts a new gesture, so leftover fractions from an
			// earlier scroll never add to a later one.
			bool gestureEnded = (now - _rateWheelAt).TotalMilliseconds > 200.0;
			_rateWheelAt = now;
			if (gestureEnded)
			{
				_rateWheel = 0.0;
				StepPanelRate(Math.Sign(e.Delta.Y));
				return;
			}
			_rateWheel += e.Delta.Y;
			// Truncation keeps the fraction with its sign, so 0.4 then 0.7 gives one step and
			// leaves 0.1, and -1.6 gives one step down and leaves -0.6.
			int steps = (int)Math.Truncate(_rateWheel);
			_rateWheel -= steps;
			for (int n = Math.Abs(steps); n > 0; --n) StepPanelRate(Math.Sign(steps));
		}, RoutingStrategies.Tunnel, handledEventsToo: false);
		_rateField.AddHandler(InputElement.KeyDownEvent, (_, e) =>
		{
			if (e.Key is not (Key.Up or Key.Down)) return;
			StepPanelRate(e.Key == Key.Up ? +1 : -1);
			e.Handled = true;
		}, RoutingStrategies.Tunnel, handledEventsToo: false);
		_rateAdd = TimelineUi.TextButton("Add at playhead", AddPanelSegment,
			"Add a part of this speed at the playhead, the default length long");
		_rateAdd.HorizontalAlignment = HorizontalAlignment.Stretch;
		_rateAdd.HorizontalContentAlignment = HorizontalAlignment.Center;  // the label centred
		_rateAdd.Margin = new Thickness(0, 6, 0, 0);
		var panel = new StackPanel { Children = { _rateCaption, _rateField, _rateAdd } };
		panel.Resources["ControlCornerRadius"] = new CornerRadius(4);
		// The text box's theme resources, one per pseudo-class, point at the tool brushes.
		foreach (string suffix in new[] { "", "PointerOver", "Focused" })
		{
			panel.Resources["TextControlBackground" + suffix] = TimelineUi.ToolFace;
			panel.Resources["TextControlBorderBrush" + suffix] = TimelineUi.ToolBorder;
			panel.Resources["TextControlForeground" + suffix] = Brushes.White;
		}
		var flyout = new Flyout
		{
			Placement = PlacementMode.Bottom,
			FlyoutPresenterTheme = SidebarBuilder.FlyoutTheme(TimelineUi.PanelGrey, new CornerRadius(6), 8),
			Content = panel,
		};
		// Closing ends the held speed run as one undo step and drops any refusal and edited
		// segment, so the next opening starts on a new part.
		flyout.Closed += (_, _) => { FlushRateUndo(); _rateRefused = null; _rateEditId = Guid.Empty; };
		return flyout;
	}

	private void ToggleRatePanel()
	{
		_rateEditId = Guid.Empty;
		_rateRefused = null;
		_newRate = PauseController.LastSpeedRate();
		SyncRatePanel();
		_ratePanel.ShowAt(_speedButton);
	}

	/// <summary>The segment the panel is editing, null when it is adding at the playhead.</summary>
	private SpeedSegment? PanelSegment()
		=> _rateEditId != Guid.Empty ? _host.GetPauses().FindSegment(_rateEditId) : null;

	/// <summary>
	/// Reads the panel's controls off its subject: the field either edits the segment's rate or
	/// sets the rate the add button adds at, and that button only shows for the new rate.
	/// </summary>
	private void SyncRatePanel()
	{
		var segment = PanelSegment();
		// A refusal shows only while adding; with a segment being edited the caption reads "This
		// part" whatever _rateRefused holds.
		bool refused = segment == null && _rateRefused != null;
		_rateCaption.Text = segment != null ? "This part"
			: _rateRefused ?? "New part";
		_rateCaption.Foreground = refused ? SidebarBuilder.Refused : TimelineUi.CaptionGrey;
		// A refused addition wraps its reason to the field's width rather than running off the panel.
		_rateCaption.TextWrapping = refused ? TextWrapping.Wrap : TextWrapping.NoWrap;
		_rateCaption.MaxWidth = _rateField.Width;
		_rateAdd.BorderBrush = refused ? SidebarBuilder.Refused : TimelineUi.ToolBorder;
		foreach (string state in new[] { "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed" })
		{
			if (refused) _rateAdd.Resources[state] = SidebarBuilder.Refused;
			else _rateAdd.Resources.Remove(state);
		}
		_rateAdd.IsVisible = segment == null;
		// Set around the write so the ValueChanged handler ignores it; the flag must be cleared
		// after, or every later user change is lost.
		_rateSyncing = true;
		_rateField.Value = (decimal)(segment?.Rate ?? _newRate);
		_rateSyncing = false;
	}

	/// <summary>
	/// Steps the rate one rung along the ladder: the segment's rate when one is edited,
	/// else the rate the add button would add.
	/// </summary>
	private void StepPanelRate(int direction)
		=> SetPanelRate(Bands.StepRate(PanelSegment()?.Rate ?? _newRate, direction));

	/// <summary>
	/// Sets the rate to show: on the segment being edited, else as the rate the add button adds.
	/// Changes to the segment while the panel is open are one undo group, opened by the first
	/// change and closed when the panel closes.
	/// </summary>
	private void SetPanelRate(double rate)
	{
		_rateRefused = null;
		var segment = PanelSegment();
		if (segment == null) _newRate = rate;
		else if (segment.Rate != rate)
		{
			// Only the first change of a run captures the state, so every step while the panel is
			// open undoes back to the rate before the first one.
			if (_rateUndo == null)
			{
				// Drags are cancelled before capturing, so the undo state does not hold a
				// half-finished drag.
				_host.CancelDrags();
				_rateUndo = _host.CaptureState();
			}
			if (_host.SegmentSetRate?.Invoke(segment.Id, rate) == true) InvalidateSelectionAndHost();
			RequestRedraw();
			// With the panel closed the change is its own undo step.
			if (!_ratePanel.IsOpen) FlushRateUndo();
		}
		SyncRatePanel();
	}

	/// <summary>Closes the held segment-speed run, if there is one.</summary>
	private void FlushRateUndo()
	{
		if (_rateUndo == null) return;
		_host.PushUndo("segment speed", _rateUndo, false);
		_rateUndo = null;
	}

	/// <summary>
	/// Adds a part at the panel's rate at the playhead and selects it; a refused addition
	/// shows its reason in the caption.
	/// </summary>
	private void AddPanelSegment()
	{
		// A held speed run is pushed first, so it stays its own undo step ahead of the addition.
		FlushRateUndo();
		_rateRefused = null;
		double addedRate = _newRate;
		// The ids before the add are kept, because the new part is found as the one id not in this
		// set.
		var before = new System.Collections.Generic.HashSet<Guid>(_host.GetPauses().Segments.Select(segment => segment.Id));
		// A rate below 1.0 is labelled slow motion and any other rate fast forward; exactly 1.0
		// counts as fast forward.
		var outcome = AddSegmentAtPlayhead(addedRate, addedRate < 1.0 ? "add slow motion" : "add fast forward");
		if (outcome == PauseController.TimeAdd.Taken)
		{
			_rateRefused = Labels.GetLabel("DrawSidebar_TimeTaken");
		}
		else if (outcome == PauseController.TimeAdd.NoRoom)
		{
			_rateRefused = string.Format(Labels.GetLabel("DrawSidebar_NoRoom"),
				0.4.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture));
		}
		// Left null when the add was refused, and then the selection is left as it was.
		var added = _host.GetPauses().Segments.FirstOrDefault(segment => !before.Contains(segment.Id));
		if (added != null)
		{
			ClearItemSelection();
			SelectedBandId = added.Id;
			RequestRedraw();
		}
		SyncRatePanel();
	}

	/// <summary>
	/// Adds a part of the given rate at the playhead as one undo step, or tells why it could not.
	/// </summary>
	private PauseController.TimeAdd AddSegmentAtPlayhead(double rate, string label)
	{
		_host.CancelDrags();
		var before = _host.CaptureState();
		double after = _host.GetVideoTime();
		PauseController.TimeAdd outcome = PauseController.TimeAdd.Added;
		if (_host.InsertSegment?.Invoke(after, rate, PauseController.NewPartSeconds(PauseController.SpeedKindOf(rate))) == true)
		{
			// The state captured before the insert is pushed only when the insert succeeded, so a
			// refused add leaves no undo step.
			_host.PushUndo(label, before, false);
			InvalidateSelectionAndHost();
		}
		else outcome = PauseController.TimeTaken(_host.GetPauses(), after, BandKind.Slow)
			? PauseController.TimeAdd.Taken
			: PauseController.TimeAdd.NoRoom;
		RequestRedraw();
		return outcome;
	}

	/// <summary>
	/// Keys the selected effects and symbols at the playhead as one undo step; with nothing
	/// selected, the canvas's selected symbol, or its open effect page.
	/// </summary>
	private void InsertKeyframeSnapshot()
	{
		_host.CancelDrags();
		PruneItemSelections();
		PruneEffectSelection();
		// Returns before capturing state when nothing at all is selected, so no empty undo step is
		// made.
		if (_selectedEffects.Count == 0 && _selection.Count == 0 && _host.GetSelected?.Invoke() == null) return;
		var pauses = _host.GetPauses();
		var now = _host.Now();
		var before = _host.CaptureState();
		int inserted = 0;
		foreach (var effect in _selectedEffects)
		{
			var owner = FindEffectOwner(effect);
			if (owner != null && TimelineKeying.IsActiveAt(owner, now, pauses))
				inserted += TimelineKeying.InsertEffectSnapshot(owner, owner.EffectIndexOf(effect), now, pauses, key => Keyable(owner, key));
		}
		// Symbols are keyed only when some are selected; the canvas's selected symbol is the
		// fallback only with no effects and no symbols selected.
		if (_selection.Count > 0)
		{
			foreach (var symbol in _selection)
				if (TimelineKeying.IsActiveAt(symbol, now, pauses))
					inserted += TimelineKeying.InsertSnapshot(symbol, now, pauses, key => Keyable(symbol, key));
		}
		else if (_selectedEffects.Count == 0)
		{
			var selected = _host.GetSelected?.Invoke();
			if (selected != null && TimelineKeying.IsActiveAt(selected, now, pauses))
			{
				// A valid open effect page keys that effect; a negative or out-of-range page keys
				// the symbol itself.
				inserted += _host.GetOpenEffectPage?.Invoke() is int page && page >= 0 && selected.Effects.Count > page
					? TimelineKeying.InsertEffectSnapshot(selected, page, now, pauses, key => Keyable(selected, key))
					: TimelineKeying.InsertSnapshot(selected, now, pauses, key => Keyable(selected, key));
			}
		}
		// The undo step is pushed only when at least one key went in, but the redraw runs either
		// way.
		if (inserted > 0) _host.PushUndo("insert keyframe", before, true);
		InvalidateSelectionAndHost();
		RequestRedraw();
	}

	/// <summary>Whether anything a keyframe would be inserted on is active at the playhead.</summary>
	private bool CanInsertKeyframe()
	{
		var pauses = _host.GetPauses();
		var now = _host.Now();
		foreach (var effect in _selectedEffects)
		{
			var owner = FindEffectOwner(effect);
			if (owner != null && TimelineKeying.IsActiveAt(owner, now, pauses)) return true;
		}
		foreach (var symbol in _selection)
			if (TimelineKeying.IsActiveAt(symbol, now, pauses)) return true;
		if (_selection.Count == 0 && _selectedEffects.Count == 0)
		{
			var selected = _host.GetSelected?.Invoke();
			if (selected != null) return TimelineKeying.IsActiveAt(selected, now, pauses);
		}
		return false;
	}

	/// <summary>
	/// Moves the playhead to the nearest stop in a direction: the domain's ends, band edges,
	/// row spans and the keys shown on the rows.
	/// </summary>
	private void JumpToKey(int direction)
	{
		double playhead = PlayheadPresentation();
		var pauses = _host.GetPauses();
		var stops = new List<double> { EditDomainStart, EditDomainEnd };
		stops.AddRange(Bands.Edges(pauses));
		foreach (var row in BuildRows(null))
		{
			stops.Add(row.PresentationStart);
			// A row running to infinity has no end to stop at.
			if (!double.IsInfinity(row.PresentationEnd)) stops.Add(row.PresentationEnd);
			if (KeysShownOn(row))
				foreach (var group in row.Keys.Concat(row.LockedKeys))
					stops.Add(group.Presentation);
		}
		double? target = null;
		foreach (double stop in stops)
		{
			// Stops within 0.05 of the playhead count as where it already is, so a repeated jump
			// moves on instead of landing on the same stop.
			if (direction > 0 ? stop <= playhead + 0.05 : stop >= playhead - 0.05) continue;
			if (target == null || (direction > 0 ? stop < target : stop > target)) target = stop;
		}
		if (target is double to)
		{
			// The stop is clamped to the edit domain and turned from presentation time back into
			// video time before seeking.
			_host.SeekTo?.Invoke(pauses.FromPresentation(ClampPresentation(to)));
			if (_followPlayhead) CenterOnPlayhead();
			RequestRedraw();
		}
	}

	private void LeaveBandByPress()
	{
		if (SelectedBandId == Guid.Empty) return;
		SelectedBandId = Guid.Empty;
		_host.BandLeftByPress?.Invoke();
	}

	private void SelectPressedBand(Guid bandId)
	{
		ClearItemSelection();
		SelectedBandId = bandId;
	}

	internal void PartPreviewChanged() => RequestRedraw();

	/// <summary>Shows a planned time change as a ghost band, or none.</summary>
	internal void SetTimePreview(PauseController.TimePlan? plan)
	{
		// An unchanged plan skips the redraw.
		if (_timePreview == plan) return;
		_timePreview = plan;
		RequestRedraw();
	}

	/// <summary>The band the previewed time plan would draw, if one is previewed.</summary>
	private BandSnap? GhostBand(PauseTimeline pauses)
	{
		if (_timePreview is not { } plan) return null;
		double x0 = TimeToX(pauses.ToPresentation(new TimelineTime(plan.Start, 0.0)));
		double x1 = plan.Kind == BandKind.Pause
			? x0 + (Options.PauseInRuler ? 0.0 : plan.Length * _pixelsPerSecond)
			: TimeToX(pauses.ToPresentation(new TimelineTime(plan.Start + plan.Length, 0.0)));
		return new BandSnap(x0, x1, false, "", false, plan.Kind, false, false, false, Guid.Empty);
	}

	/// <summary>
	/// The outline of a selected band within the visible width, a collapsed one drawn a few
	/// pixels wide around its point.
	/// </summary>
	internal static SKRect? SelectedBox(BandSnap band, double railPx, double widthPx, float topPx, float bottomPx)
	{
		if (!band.Selected) return null;
		// A collapsed band has no width, so its outline is 10 px centred on its start, e.g. X0 =
		// 40 gives 35 to 45.
		double x0 = band.Collapsed ? band.X0 - 5.0 : band.X0;
		double x1 = band.Collapsed ? band.X0 + 5.0 : band.X1;
		// A box wholly left of the rail or right of the visible width is not drawn.
		if (x1 < railPx || x0 > widthPx) return null;
		return new SKRect((float)Math.Max(railPx, x0), topPx + 1f,
			(float)Math.Min(widthPx, Math.Max(x1, x0 + 2.0)), bottomPx - 1f);
	}

	/// <summary>The outlines of a selected speed part, one per line it is drawn as.</summary>
	internal static List<SKRect> SelectedSpeedBoxes(SpeedSnap speed, double railPx, double widthPx, float topPx, float bottomPx)
	{
		var boxes = new List<SKRect>();
		foreach (var (x0, x1) in speed.Lines)
			if (SelectedBox(speed.Band with { X0 = x0, X1 = x1 }, railPx, widthPx, topPx, bottomPx) is SKRect box)
				boxes.Add(box);
		return boxes;
	}

	internal void SelectBand(Guid bandId)
	{
		// Nothing changes when the band is already the only thing selected, so no redraw is
		// requested.
		if (SelectedBandId == bandId && _selection.Count == 0 && _selectedKeys.Count == 0 && _selectedEffects.Count == 0) return;
		SelectPressedBand(bandId);
		RequestRedraw();
	}

	private void ClearItemSelection(bool keepSymbols = false, bool keepEffects = false, bool keepKeys = false)
	{
		if (!keepSymbols) _selection.Clear();
		if (!keepKeys) _selectedKeys.Clear();
		// The band selection is always cleared, whatever is kept.
		SelectedBandId = Guid.Empty;
		// With effects kept, the effect window is kept as well.
		if (keepEffects) return;
		_selectedEffects.Clear();
		_selectedEffectWindow = -1;
	}

	/// <summary>Whether an effect is selected together with anything else.</summary>
	private bool InGroup(DrawingEffectBase effect)
		=> _selectedEffects.Contains(effect) && (_selectedEffects.Count > 1 || _selection.Count > 0 || _selectedKeys.Count > 0);

	/// <summary>Starts moving the selection as a group, grabbed by one effect's row.</summary>
	private void BeginGroupMoveByEffect(DrawingEffectBase pressed, DrawingSymbol owner, int pressedWindow, double presentation)
	{
		_selectedEffectWindow = -1;
		_groupPressedWindow = pressedWindow;
		SelectedBandId = Guid.Empty;
		_dragLead = null;
		_draggedEffect = pressed;
		_draggedEffectSymbol = owner;
		// A grab outside any window, shown by a negative index, stores the default window instead
		// of indexing.
		_draggedWindowAtGrab = pressedWindow < 0 ? default : pressed.VisibilityWindows[pressedWindow];
		_dragGrabPresentation = presentation;
		CaptureGroupAtGrab();
		TakeGestureSnapshot();
		_drag = DragMode.Move;
	}

	private void ToggleEffectSelection(DrawingEffectBase effect)
	{
		// Remove fails only when the effect was not selected, so this adds or removes it in one
		// step.
		if (!_selectedEffects.Remove(effect)) _selectedEffects.Add(effect);
		_selectedEffectWindow = -1;
		SelectedBandId = Guid.Empty;
		PushSelectionToCanvas();
	}

	/// <summary>
	/// Shows the timeline's selection on the canvas: a single effect opens its options,
	/// several symbols alone are selected in canvas order, else the one subject or nothing.
	/// </summary>
	private void PushSelectionToCanvas()
	{
		var (symbol, effect) = CanvasSubject();
		if (symbol != null && effect != null)
		{
			_host.OpenEffectOptions?.Invoke(symbol, symbol.EffectIndexOf(effect));
			return;
		}
		// Several symbols go to the canvas only when nothing else is selected; they are listed in
		// the canvas's order, not the order they were selected in.
		if (symbol == null && _selection.Count > 1 && _selectedKeys.Count == 0 && _selectedEffects.Count == 0)
		{
			_host.SelectInCanvas?.Invoke(_host.GetSymbols().Where(_selection.Contains).ToList());
			return;
		}
		_host.SelectInCanvas?.Invoke(symbol == null ? Array.Empty<DrawingSymbol>() : new[] { symbol });
	}

	private void InvalidateSelectionAndHost()
	{
		InvalidateCollapsed();
		foreach (var symbol in _selection) symbol.Invalidate();
		_host.Invalidate();
	}

	private static readonly IBrush PendingGlow = new SolidColorBrush(Color.FromRgb(0xB5, 0x89, 0x00));
	private static readonly NLog.Logger NewLog = NLog.LogManager.GetLogger("NewDrawing");
	internal static readonly SKColor SpeedGripMarkHot = SKColors.White;

	/// <summary>An empty list of collapsed spans.</summary>
	private static readonly List<(double X0, double X1)> NoCollapsed = [];
	private static readonly SKColor DashColour = SKColors.White;
	private static readonly SKPathEffect DashEffect = SKPathEffect.CreateDash([3f, 3f], 0f);

	/// <summary>Icon outline paths, cached by key.</summary>
	private static readonly Dictionary<string, SKPath> IconPaths = [];

	private static readonly SKFont LabelFont = new(TimelineUi.Typeface, 11f);
	private static readonly SKFont SmallLabelFont = new(TimelineUi.Typeface, 10f);
	private static readonly SKFont ProgressTextFont = new(TimelineUi.Typeface, 9f);
	private static readonly SKFont HeadMeasureFont = new(TimelineUi.Typeface, 10f);

	/// <summary>
	/// The sampling thumbnails are drawn with: bilinear between pixels and mipmapped between
	/// levels, so a small preview of a large image averages neighbours.
	/// </summary>
	private static readonly SKSamplingOptions ThumbSampling =
		new(SKFilterMode.Linear, SKMipmapMode.Linear);

	/// <summary>
	/// The rows of a symbol's tracks, or of one of its effects, over the given span; each keyed
	/// row is recorded by its key and a key that cannot be keyframed is made read-only.
	/// </summary>
	private List<Row> EffectTrackRows(DrawingSymbol symbol, int effectIndex, DrawingEffectBase? ofEffect,
		PauseTimeline pauses, double start, double end, Dictionary<string, Row> rowByKey)
	{
		var rows = new List<Row>();
		foreach (var track in TrackRows.For(symbol, effectIndex, pauses))
		{
			var row = new Row
			{
				Symbol = symbol,
				PresentationStart = start,
				PresentationEnd = end,
				Track = track,
				OfEffect = ofEffect,
			};
			rows.Add(row);
			if (track.Key.Length > 0)
			{
				// TryAdd keeps the first row for a key, so a later track with the same key does
				// not replace it.
				rowByKey.TryAdd(track.Key, row);
				if (!Keyable(symbol, track.Key))
					track.ReadOnly = true;
			}
		}
		return rows;
	}

	/// <summary>
	/// Clamps a start into the span between the clip's start, the parent's end and the start
	/// it had at grab.
	/// </summary>
	private static double ClampToGrabSpan(double from, double atParentEnd, double clipStart, double fromAtGrab)
		=> Math.Clamp(from, Math.Min(Math.Min(clipStart, atParentEnd), fromAtGrab),
			Math.Max(Math.Max(clipStart, atParentEnd), fromAtGrab));

	/// <summary>Whether a row shows an effect of the symbol whose effect is being dragged.</summary>
	private bool IsDraggedEffectRow(Row candidate)
		=> candidate.Effect != null && ReferenceEquals(candidate.Symbol, _draggedEffectSymbol);

	/// <summary>Where the selection sits, by index, for restoring it.</summary>
	private sealed partial record SelectionPlaces(
		List<int> Symbols, List<int> Keys, List<(int Page, int Effect)> Effects,
		int EffectWindow, int Pause, int Segment);
}
