using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView
{
	/// <summary>Slides every window back to where the grab put it, plus a delta.</summary>
	private static void ReplaceWindows(DrawingEffectBase effectBase, TimelineWindow[] windowsAtGrab,
		double delta, PauseTimeline pauses)
	{
		// Stops at the shorter of the two lists, so a window added or removed since the grab is
		// never indexed past either end.
		for (int index = 0; index < windowsAtGrab.Length && index < effectBase.VisibilityWindows.Count; index++)
			effectBase.ReplaceWindow(index, TranslateWindow(windowsAtGrab[index], delta, pauses));
	}

	/// <summary>The accumulated move delta, extended so the clip lands on a frame and kept inside
	/// its move range. Without a frame correction it is the delta unchanged.</summary>
	internal static double FrameSnappedDelta(DrawingSymbol symbol, double startAtGrab, double duration,
		double appliedDelta, IEnumerable<TimelineWindow> effectWindowsAtGrab,
		(double start, double end) domain, Func<double, double>? grid, PauseTimeline pauses)
	{
		var correctionSeconds = TimelineKeying.FrameCorrection(symbol.Window, grid, pauses);
		// No grid correction, or one of zero, means the clip already sits on a frame, so the delta
		// passes through unclamped.
		if (correctionSeconds is not { } correction || correction == 0) return appliedDelta;
		var (min, max) = TimelineKeying.MoveRange(TimelineKeying.ClipMoveParts(symbol,
			startAtGrab, duration, effectWindowsAtGrab, domain, pauses));
		// The correction is added to the whole accumulated delta, not to the clip start, then
		// clamped to the move range. For example, a delta of 0.98 with a correction of 0.02 gives
		// 1.0, unless the range caps it lower.
		return Math.Clamp(appliedDelta + correction, min, max);
	}

	/// <summary>Lands the moved clips, their keyframes and their effect windows on frames.</summary>
	private void SnapMoveToFrames()
	{
		// Nothing moved, or the host has no frame grid: the drag result stays exactly as placed.
		if (_appliedDelta == 0 || _host.OnFrameGrid is not { } grid) return;
		var pauses = _host.GetPauses();
		var domain = (EditDomainStart, EditDomainEnd);
		foreach (var (symbol, startAtGrab) in _clipStartsAtGrab!)
		{
			var (clipStart, clipEnd) = ClipOf(symbol, pauses);
			// Only effect windows whose owner is this very symbol instance travel with it.
			var particles = _effectWindowsAtGrab!.FindAll(entry => ReferenceEquals(entry.Item2, symbol));
			double ownDelta = FrameSnappedDelta(symbol, startAtGrab, clipEnd - clipStart,
				_appliedDelta, particles.SelectMany(entry => entry.Item3), domain, grid, pauses);
			// When snapping leaves the delta unchanged, the clip, keys and windows already sit
			// where the drag put them.
			if (ownDelta == _appliedDelta) continue;
			ApplyClipStart(symbol, startAtGrab + ownDelta, pauses);
			foreach (var (keyframe, (track, owner, presentation)) in _keysAtGrab!)
				if (ReferenceEquals(owner, symbol))
					track.Move(keyframe, pauses.FromPresentation(Math.Max(EditDomainStart, presentation + ownDelta)));
			foreach (var (effect, _, windows) in particles)
				ReplaceWindows(effect, windows, ownDelta, pauses);
		}
		// This second pass handles effect windows dragged without their clip. Those whose symbol
		// was moved above were already snapped with it.
		foreach (var (effectBase, symbol, windowsAtGrab) in _effectWindowsAtGrab!)
		{
			if (_clipStartsAtGrab.ContainsKey(symbol) || effectBase.VisibilityWindows.Count == 0) continue;
			// The first visibility window alone decides the correction; the rest follow by the
			// same delta.
			if (TimelineKeying.FrameCorrection(effectBase.VisibilityWindows[0], grid, pauses) is not { } correction || correction == 0) continue;
			var (clipStart, clipEnd) = ClipOf(symbol, pauses);
			double duration = Math.Min(MinDurationSeconds, Math.Max(0, clipEnd - clipStart));
			var (min, max) = TimelineKeying.MoveRange(TimelineKeying.EffectMoveParts(windowsAtGrab,
				(clipStart, clipEnd), duration, pauses));
			ReplaceWindows(effectBase, windowsAtGrab,
				Math.Clamp(_appliedDelta + correction, min, max), pauses);
		}
	}

	/// <summary>A copy shown over another presentation start, the pause band's gap kept.</summary>
	internal static TimelineWindow MovedTo(DrawingSymbol symbol, double presentationStart, PauseTimeline pauses)
	{
		var old = symbol.ResolvedPres(pauses);
		// Within 1e-9 of the current start counts as no move, and the window comes back unchanged.
		if (old != null && Math.Abs(presentationStart - old.Value.Start) < 1e-9) return symbol.Window;
		var start = pauses.FromPresentation(presentationStart);
		var window = symbol.Window;
		// A window pinned at its end is rebuilt pinned at the new start.
		if (window.IsToPinned) return TimelineWindow.PinnedTo(start);
		// A finite span keeps its presentation length, so the pause band's gap inside it is kept.
		// An infinite span only shifts its start.
		if (old is var (from, to) && !double.IsInfinity(to - from))
			return new TimelineWindow(start, pauses.FromPresentation(presentationStart + (to - from)));
		return window with { From = start };
	}

	/// <summary>
	/// Seven pixels expressed in seconds at the current zoom. The 1e-9 floor keeps a zero scale
	/// from dividing by zero.
	/// </summary>
	private double GripSeconds => 7.0 / Math.Max(1e-9, _pixelsPerSecond);

	private static (double wanted, bool snapped) EdgePartSeconds(double wanted, bool snapped,
		(double floor, double limit, double cap) range, double room)
	{
		// Values that did not snap are rounded to a tenth of a second before clamping.
		if (!snapped) wanted = Math.Round(wanted, 1);
		// The upper bound is the smaller of cap and room, but never below limit, so Math.Clamp
		// cannot get min greater than max.
		double shown = Math.Clamp(wanted, range.limit, Math.Max(range.limit, Math.Min(range.cap, room)));
		// The flag is true whenever the clamp or the rounding changed the wanted value.
		return (shown, shown != wanted);
	}

	internal void DropDrag()
	{
		StopAutoScroll();
		_drag = DragMode.None;
		_pauseClickId = Guid.Empty;
		_gestureUndo = null;
		_pendingMergeId = Guid.Empty;
		_windowAddedAtPress = false;
		_snapLineTime = null;
		_dragLead = null;
		_pressedKeys = null;
		_clipStartsAtGrab!.Clear();
		_keysAtGrab!.Clear();
		_effectWindowsAtGrab!.Clear();
		_rowDragSymbol = null;
		_rowDragMoved = false;
		_draggedEffect = null;
		_draggedEffectSymbol = null;
		_effectRowDragMoved = false;
		_rubberBase!.Clear();
		_rubberBaseKeys!.Clear();
		_rubberBaseEffects!.Clear();
		// When a grab recorded a view range, the view eases back to it rather than jumping.
		if (_viewRangeAtGrab is { } viewRange) StartEase(viewRange);
		_viewRangeAtGrab = null;
		StopAutoScroll();
		_snapTargetsAtGrab = null;
		SyncViewRange();
		RequestRedraw();
	}

	/// <summary>Reconnects open rows and effect rows to their freshly loaded symbols after a
	/// restore, drops any drag and prunes the selections.</summary>
	internal void AfterRestore()
	{
		var after = _host.GetSymbols();
		// Every set is remapped against the row symbols held from before the restore, so the
		// position fallback in Reopen has the old list to index into.
		var open = Reopen(_open, _rowSymbols!, after);
		_open.Clear();
		_open.UnionWith(open);
		var effectsHidden = Reopen(_effectsHidden, _rowSymbols!, after);
		_effectsHidden.Clear();
		_effectsHidden.UnionWith(effectsHidden);
		var openEffects = ReopenEffects(_openEffects, _rowSymbols!, after);
		_openEffects.Clear();
		_openEffects.UnionWith(openEffects);
		// A drag's grab-time data points at pre-restore objects, so it is dropped before the
		// selections are pruned.
		DropDrag();
		_rateUndo = null;
		PruneItemSelections();
		PruneEffectSelection();
		TakeCanvasSubject();
	}

	/// <summary>New symbols for open rows across a rebuild: a symbol survives if it is still there;
	/// when both lists are the same length, they line up by position and the new one is taken.</summary>
	internal static HashSet<DrawingSymbol> Reopen(IEnumerable<DrawingSymbol> open,
		List<DrawingSymbol> before, List<DrawingSymbol> after)
	{
		var kept = new HashSet<DrawingSymbol>();
		foreach (var symbol in open)
		{
			// An instance still present is kept as is.
			if (after.Contains(symbol)) { kept.Add(symbol); continue; }
			int index = before.IndexOf(symbol);
			// The position fallback only applies when the counts match. Otherwise a missing symbol
			// is simply dropped.
			if (index >= 0 && before.Count == after.Count) kept.Add(after[index]);
		}
		return kept;
	}

	private void ToggleOpen(DrawingSymbol symbol)
	{
		// HashSet.Add returns false when the item is already present, which here means close.
		bool now = _open.Add(symbol);
		if (!now) _open.Remove(symbol);
		NewLog.Info("TIMELINE " + (now ? "open" : "close") + " " + symbol.GetType().Name.Replace("Symbol", ""));
		RequestRedraw();
	}

	private void ToggleOpen(DrawingEffectBase effect)
	{
		bool now = _openEffects.Add(effect);
		if (!now) _openEffects.Remove(effect);
		var registry = DrawingEffectRegistry.Default;
		NewLog.Info("TIMELINE " + (now ? "open" : "close") + " " +
			registry.DisplayName(registry.KeyFor(effect) ?? effect.GetType().Name));
		RequestRedraw();
	}
	/// <summary>
	/// New effect instances for open effect rows across a rebuild: an effect survives if a rebuilt
	/// symbol's stack still carries it; when the symbol lists are the same length, the effect at
	/// the same slot is taken.
	/// </summary>
	internal static HashSet<DrawingEffectBase> ReopenEffects(IEnumerable<DrawingEffectBase> open,
		List<DrawingSymbol> before, List<DrawingSymbol> after)
	{
		var kept = new HashSet<DrawingEffectBase>();
		foreach (var effect in open)
		{
			if (after.Any(symbol => symbol.EffectIndexOf(effect) >= 0)) { kept.Add(effect); continue; }
			// Slot matching needs the symbol lists to line up index for index.
			if (before.Count != after.Count) continue;
			for (int index = 0; index < before.Count; index++)
			{
				int slot = before[index].EffectIndexOf(effect);
				// The slot must still exist in the rebuilt stack, and it must hold a
				// DrawingEffectBase.
				if (slot >= 0 && slot < after[index].Effects.Count && after[index].Effects[slot] is DrawingEffectBase same)
					kept.Add(same);
			}
		}
		return kept;
	}

	private void UpdateHoverKey(Point point, List<Row>? rows)
	{
		(double x, double y, string name)? key = null;
		// Rail names show only in icon rail mode, placed at the row's middle plus eight pixels.
		if (rows != null && Options.Rail == TimelineRail.Icon && point.X < RailWidthPx)
		{
			int index = RowAt(point.Y);
			if (index >= 0 && index < rows.Count)
			{
				string? name = RailNameOf(rows[index]);
				if (name != null && name.Length > 0) key = (RailWidthPx, RowTop(index) + _rowStack.Height(index) / 2 + 8, name);
			}
		}
		else if (rows != null && point.X >= RailWidthPx)
		{
			// Key values exist only on track rows, and those appear only under an open symbol or
			// effect.
			if (_open.Count > 0 || _openEffects.Count > 0)
			{
				int index = RowAt(point.Y);
				if (index >= 0 && index < rows.Count && rows[index].Track != null)
				{
					var group = KeyGroupAt(rows[index], XToTime(point.X));
					if (group != null)
						key = (TimeToX(group.Presentation), RowTop(index), TrackRows.FormatValue(group.Items[0].Item2.Value));
				}
			}
		}
		// A repaint happens only when the hovered key actually changed.
		if (!Equals(key, _hoverKey))
		{
			_hoverKey = key;
			_canvas.InvalidateVisual();
		}
		SetBarHover(rows == null ? null : point.X >= RailWidthPx ? BarSymbolAt(rows, point) :
			Options.RailNameLights ? RailSymbolAt(rows, point.Y) : null);
	}

	private DrawingSymbol? RailSymbolAt(List<Row> rows, double y)
	{
		int index = RowAt(y);
		return index >= 0 && index < rows.Count && rows[index].IsSymbol ? rows[index].Symbol : null;
	}

	/// <summary>Lights the Blocks row under the cursor and reports it to the host. A locked
	/// symbol lights nothing.</summary>
	internal void SetBarHover(DrawingSymbol? symbol)
	{
		// Locked symbols are treated as no hover, so the host is told null.
		if (symbol != null && Locked(symbol)) symbol = null;
		// Same instance means no change, so no host callback and no redraw.
		if (ReferenceEquals(_barHover, symbol)) return;
		_barHover = symbol;
		_host.HoverInCanvas?.Invoke(symbol);
		if (Options.HoverLink) RequestRedraw();
	}

	/// <summary>Lights the Blocks row of a symbol hovered on the canvas.</summary>
	internal void ShowCanvasHover(DrawingSymbol? symbol)
	{
		if (!Options.HoverLink || ReferenceEquals(_canvasHover, symbol)) return;
		_canvasHover = symbol;
		RequestRedraw();
	}

	private DrawingSymbol? BarSymbolAt(List<Row> rows, Point point)
	{
		int index = RowAt(point.Y);
		if (index < 0 || index >= rows.Count || !rows[index].IsSymbol ||
			!ClipBandHit(index, point, _host.GetPauses(), false)) return null;
		var row = rows[index];
		double t = XToTime(point.X);
		// Two pixels of slack in seconds on each side of the clip ends.
		double pad = 2 / Math.Max(1e-9, _pixelsPerSecond);
		return t >= row.PresentationStart - pad && t <= row.PresentationEnd + pad ? row.Symbol : null;
	}

	private string? RailNameOf(Row row)
	{
		if (row.Track is { } track) return track.Label;
		if (row.Effect is { } effect)
		{
			var registry = DrawingEffectRegistry.Default;
			return registry.DisplayName(registry.KeyFor(effect) ?? effect.GetType().Name);
		}
		return RailNameOf(row.Symbol);
	}

	internal void TakeCanvasSubject()
	{
		var symbols = _host.GetSymbols();
		var selected = (_host.GetSelection?.Invoke() ?? Array.Empty<DrawingSymbol>())
			.Where(symbols.Contains).ToList();
		if (selected.Count == 0) return;
		var lead = selected[0];
		int? currentEffectPage = _host.GetOpenEffectPage?.Invoke();
		var effect = currentEffectPage is { } page && page >= 0 && page < lead.Effects.Count ?
			lead.Effects[page] as DrawingEffectBase : null;
		var (shownSymbol, shownEffect) = CanvasSubject();
		// The canvas already shows this exact single subject, so nothing is added.
		if (selected.Count == 1 && ReferenceEquals(shownSymbol, lead) && ReferenceEquals(shownEffect, effect))
			return;
		// An open effect page selects that effect, unless the lead's effect rows are hidden; then
		// the symbols are selected instead.
		if (effect != null && !EffectRowsHidden(lead))
			_selectedEffects.Add(effect);
		else
			foreach (var symbol in selected) _selection.Add(symbol);
		// Reveal scrolls only when the shown symbol changes.
		if (!ReferenceEquals(shownSymbol, lead)) _reveal = selected;
	}

	/// <summary>The subject a click would give the canvas right now.</summary>
	private (DrawingSymbol? symbol, DrawingEffectBase? effect) CanvasSubject()
		=> CanvasSubjectIn(_selectedKeys.Count > 0 ? BuildRows(null) : new List<Row>());

	private (DrawingSymbol? symbol, DrawingEffectBase? effect) CanvasSubjectIn(List<Row> rows)
	{
		var placed = new List<(DrawingSymbol, DrawingEffectBase?)>();
		foreach (var symbol in _selection) placed.Add((symbol, null));
		foreach (var effect in _selectedEffects)
			if (FindEffectOwner(effect) is { } owner) placed.Add((owner, effect));
		if (_selectedKeys.Count > 0)
		{
			foreach (var row in rows)
				foreach (var group in row.Keys)
					foreach (var (_, key) in group.Items)
						if (_selectedKeys.Contains(key))
							placed.Add((row.Symbol, row.Effect ?? row.OfEffect));
		}
		return SubjectOf(placed);
	}

	/// <summary>What one selection amounts to: the row's own subject, a symbol's own subject, or
	/// nothing at all when the selection spans several symbols.</summary>
	internal static (DrawingSymbol? symbol, DrawingEffectBase? effect) SubjectOf(
		IEnumerable<(DrawingSymbol symbol, DrawingEffectBase? effect)> placed)
	{
		var subjects = placed.Distinct().ToList();
		// A single distinct pair is returned whole, so an effect subject survives.
		if (subjects.Count == 1) return subjects[0];
		var symbols = subjects.Select(subject => subject.symbol).Distinct().ToList();
		// Several effects of one symbol reduce to the symbol alone.
		return symbols.Count == 1 ? (symbols[0], null) : (null, null);
	}

	/// <summary>Selects a canvas subject (a click on a symbol or effect on the canvas), and scrolls
	/// the timeline to it. Ignored when the canvas already shows it.</summary>
	internal void FollowCanvas(IReadOnlyList<DrawingSymbol> symbols, IDrawingEffect? effect)
	{
		var symbol = symbols.Count == 1 ? symbols[0] : null;
		if (symbols.Count > 1 && effect == null)
		{
			// Several symbols: all of them are selected, unless exactly they are already.
			if (_selectedKeys.Count == 0 && _selectedEffects.Count == 0 && _selection.SetEquals(symbols)) return;
			ClearItemSelection(false, false, false);
			foreach (var each in symbols) _selection.Add(each);
			_reveal = symbols;
			RequestRedraw();
			return;
		}
		var (shownSymbol, shownEffect) = CanvasSubject();
		if (ReferenceEquals(shownSymbol, symbol) && ReferenceEquals(shownEffect, effect)) return;
		// With effect rows off, an effect of the symbol already shown changes nothing.
		if (!Options.ShowEffectRows && effect != null && shownEffect == null && ReferenceEquals(shownSymbol, symbol)) return;
		ClearItemSelection(false, false, false);
		// With effect rows on, an effect is selected as itself; otherwise the symbol is selected.
		if (effect is DrawingEffectBase owned && Options.ShowEffectRows)
			_selectedEffects.Add(owned);
		else if (symbol != null)
		{
			if (effect == null || !Options.ShowEffectRows) _selection.Add(symbol);
		}
		// No single symbol means nothing to scroll to.
		if (symbol == null) _reveal = null;
		else if (!ReferenceEquals(shownSymbol, symbol)) _reveal = new[] { symbol };
		RequestRedraw();
	}

	/// <summary>Clears the whole selection.</summary>
	internal void DeselectAll()
	{
		ClearItemSelection(false, false, false);
		_reveal = null;
		RequestRedraw();
	}

	/// <summary>Records the undo state and what is selected, by position, so the selection
	/// survives a rebuild.</summary>
	private void TakeGestureSnapshot()
	{
		_gestureUndo = _host.CaptureState();
		var symbols = _host.GetSymbols();
		// Positions are stored instead of references, since a rebuild replaces the instances.
		var symbolIndexes = new System.Collections.Generic.List<int>();
		var selectedEffects = new System.Collections.Generic.List<(int, int)>();
		for (int index = 0; index < symbols.Count; index++)
		{
			if (_selection.Contains(symbols[index])) symbolIndexes.Add(index);
			foreach (var selected in _selectedEffects)
			{
				int slot = symbols[index].EffectIndexOf(selected);
				if (slot >= 0) selectedEffects.Add((index, slot));
			}
		}
		var keys = new System.Collections.Generic.List<int>();
		// Keys are numbered in row, group and item order, which the restore must walk in the same
		// order.
		int counter = 0;
		foreach (var row in BuildRows(null))
			foreach (var group in row.Keys)
				foreach (var (_, key) in group.Items)
				{
					if (_selectedKeys.Contains(key)) keys.Add(counter);
					counter++;
				}
		// A value of -1 means no pause or segment band matches the selected band id.
		int pauseIndex = -1, segmentIndex = -1;
		var pauses = _host.GetPauses();
		for (int index = 0; index < pauses.Pauses.Count; index++)
			if (pauses.Pauses[index].Id == SelectedBandId) pauseIndex = index;
		for (int index = 0; index < pauses.Segments.Count; index++)
			if (pauses.Segments[index].Id == SelectedBandId) segmentIndex = index;
		_selectionAtGrab = new SelectionPlaces(symbolIndexes, keys, selectedEffects,
			_selectedEffectWindow, pauseIndex, segmentIndex);
	}
}
