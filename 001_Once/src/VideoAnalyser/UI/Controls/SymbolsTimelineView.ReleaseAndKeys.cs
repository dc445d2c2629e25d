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
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Localization;
using Labels = Once.VideoAnalyser.Localization.Labels;

namespace Once.VideoAnalyser.UI.Controls
{
	/// <summary>
	/// The symbols timeline pane: a ruler + rail over symbol bands, hit-tested drawing on one
	/// surface. The mouse wheel scrolls the rows; ctrl + wheel zooms the time axis (pixels per second);
	/// ctrl+shift + wheel zooms the rows.
	/// </summary>
	internal sealed partial class SymbolsTimelineView : UserControl
	{
		/// <summary>Replace the selection with what a snapshot recorded — the same row model, so the SAME keys/effects/symbols are back. A snapshot taken while NOTHING was selected still clears.</summary>
		private void SelectPlaces(SelectionPlaces places)
		{
			List<DrawingSymbol> symbols = _host.GetSymbols();
			_selection.Clear();
			foreach (int i in places.Symbols)
			{
				if (i < symbols.Count && !Locked(symbols[i])) _selection.Add(symbols[i]);
			}
			_selectedEffects.Clear();
			foreach ((int symbol, int effect) in places.Effects) if (symbol < symbols.Count && !Locked(symbols[symbol]) && effect < symbols[symbol].Effects.Count && symbols[symbol].Effects[effect] is DrawingEffectBase e) _selectedEffects.Add(e);
			_selectedEffectWindow = _selectedEffects.Count == 1 ? places.EffectWindow : -1;						// the window rides along, but only while it means something — a selection of several has nothing to remember for one of them
			// Keys are matched by their running position across every row's key groups, in
			// BuildRows order. Any change to how rows or groups are enumerated changes which keys
			// come back.
			HashSet<int> keyIds = new HashSet<int>(places.Keys);
			_selectedKeys.Clear();
			int place = 0;																										// BuildRows numbers its keys exactly as RecordSelectionPlaces does — same row model
			foreach (Row row in BuildRows(null)) foreach (KeyGroup g in row.Keys) foreach ((PropertyTrack _, PropertyKeyFrame key) in g.Items)
					if (keyIds.Contains(place++)) _selectedKeys.Add(key);
			PauseTimeline timeline = _host.GetPauses();
			IReadOnlyList<PauseInterval> pauses = timeline.Pauses;
			IReadOnlyList<SpeedSegment> segments = timeline.Segments;
			// A pause index is tried before a segment index, so at most one band is selected. With
			// neither index in range the band selection is cleared to Guid.Empty.
			SelectedBandId = places.Pause >= 0 && places.Pause < pauses.Count ? pauses[places.Pause].Id : places.Segment >= 0 && places.Segment < segments.Count ? segments[places.Segment].Id : Guid.Empty;
		}

		/// <summary>Undo the drag in progress (escape). The host restores the state captured at press; the grab's selection is put back from what was recorded then.</summary>
		internal void CancelDrag()
		{
			if (_drag == DragMode.None) return;
			// The host's restore is only requested when a gesture snapshot exists. The selection
			// is reapplied only when the restore reports success and a selection was recorded at
			// grab.
			SelectionPlaces grabSelection = _selectionAtGrab;													// captured into locals first — nulling these below must not lose them
			object gestureUndo = _gestureUndo;
			if (gestureUndo != null && _host.CancelDrag(gestureUndo, _drag.ToString()) && grabSelection != null)
			{
				SelectPlaces(grabSelection);								// the restore wiped the press's selection — put it back
				if (grabSelection.Pause < 0 && grabSelection.Segment < 0) TakeCanvasSubject();				// a pause grab never selected a canvas symbol
			}
			// Drag state is dropped even when nothing was restored, so Escape always ends the
			// gesture.
			DropDrag();
		}


		/// <summary>
		/// Release order matters: the press-added window is taken back first, then moves snap to
		/// frames, then a click with no movement collapses the selection. Undo steps are pushed per
		/// drag mode, and all gesture state is reset last.
		/// </summary>
		private void OnReleased(object sender, PointerReleasedEventArgs e)
		{
			InvalidateCollapsed();
			// The window is only removed when it is still the effect's sole window and equals the
			// value captured at grab. A window that was moved or joined by others stays.
			if (_windowAddedAtPress && _draggedEffect is DrawingEffectBase added && added.VisibilityWindows is List<TimelineWindow> now && now.Count == 1 && now[0] == _draggedWindowAtGrab)
			{
				added.RemoveWindowAt(0);								// the window added at press is still the only one, unmoved — a release without a move takes it back
				_selectedEffectWindow = -1;
			}
			_windowAddedAtPress = false;
			if (_drag == DragMode.Move) SnapMoveToFrames();
			// A zero-delta move counts as a click, not a drag. It only collapses when there was
			// more than the lead to collapse: several symbols, or any effects or keys.
			if (_drag == DragMode.Move && _appliedDelta == 0 && _dragLead != null && (_selection.Count > 1 || _selectedEffects.Count > 0 || _selectedKeys.Count > 0))
			{
				ClearItemSelection();														// plain click on one of several selected: the group collapses to what was pressed
				_selection.Add(_dragLead);
				PushSelectionToCanvas();
			}
			// This check, and the key-press branch after it, run only when no symbol lead was
			// pressed. So a click selects exactly one kind of item.
			if (_drag == DragMode.Move && _appliedDelta == 0 && _dragLead == null && _draggedEffect != null)
			{
				ClearItemSelection();														// an effect grabbed bare collapses anything else
				_selectedEffects.Add(_draggedEffect);
				_selectedEffectWindow = _groupPressedWindow < _draggedEffect.VisibilityWindows.Count ? _groupPressedWindow : -1;										// the window the press was ON (-1 when it wasn't on one of the effect's windows)
				PushSelectionToCanvas();
			}
			else if (_drag == DragMode.Move && _appliedDelta == 0 && _dragLead == null && _draggedEffect == null && _pressedKeys != null)
			{
				ClearItemSelection();
				foreach (PropertyKeyFrame k in _pressedKeys) _selectedKeys.Add(k);				// bare press on a key, no drag: the key is the timeline item you picked
				PushSelectionToCanvas();
			}
			if (_drag == DragMode.Rubber)
			{
				HashSet<DrawingSymbol> hit = new HashSet<DrawingSymbol>();
				HashSet<PropertyKeyFrame> keyHit = new HashSet<PropertyKeyFrame>();
				HashSet<DrawingEffectBase> effectHit = new HashSet<DrawingEffectBase>();
				PauseTimeline bands = _host.GetPauses();
				// Corners are normalised so that sweeps dragged in any direction give the same
				// rectangle.
				double aX = Math.Min(_rubber.StartX, _rubber.EndX), bX = Math.Max(_rubber.StartX, _rubber.EndX), aY = Math.Min(_rubber.StartY, _rubber.EndY), bY = Math.Max(_rubber.StartY, _rubber.EndY);
				List<Row> rows = BuildRows();
				for (int i = 0; i < rows.Count; i++)
				{
					RowLayout rowLayout = LayoutAt(i);
					if (Locked(rows[i])) continue;																					// locked rows are leave-alone — a sweep over one does nothing
					if (rows[i].Effect is DrawingEffectBase effect)							// an effect's windows hit by their clip extents — an empty-window effect selects whole
					{
						double top = RowTop(i);															// the band's CLIP rect
						double bandTop = top + rowLayout.ClipTop;
						if (bandTop < bY && bandTop + rowLayout.ClipHeight > aY)
						{
							var onList = effect.VisibilityWindows;
							if (onList.Count == 0)
							{
								// An effect with no windows is tested against the row's whole
								// presentation span.
								double limboX0 = TimeToX(rows[i].PresentationStart), limboX1 = TimeToX(rows[i].PresentationEnd);
								if (limboX0 < bX && limboX1 > aX) effectHit.Add(effect);
							}
							else foreach (TimelineWindow w in onList)
								{
									(double x0, double x1, _, _) = EffectClipExtent(w, rows[i].Symbol, bands, rows[i].PresentationEnd);
									if (x0 < bX && x1 > aX) { effectHit.Add(effect); break; }
								}
						}
						double effectKeyLineY = KeyLineY(false, top, _rowStack.Height(i), rowLayout);
						// The key line is widened by the key radius on both axes, so a sweep that
						// only grazes a key's drawn disc still picks it.
						if (rowLayout.KeysShown && effectKeyLineY >= aY - rowLayout.KeyRadius && effectKeyLineY <= bY + rowLayout.KeyRadius)
							foreach (KeyGroup group in rows[i].Keys)
								if (TimeToX(group.Presentation) is double kx && kx >= aX - rowLayout.KeyRadius && kx <= bX + rowLayout.KeyRadius)
									foreach ((PropertyTrack _, PropertyKeyFrame key) in group.Items) keyHit.Add(key);
						continue;
					}
					double y = RowTop(i);																					// each row in its own sub-space — a band selects by band, not by a top-anchored measurement
					double pxStart = TimeToX(rows[i].PresentationStart), pxEnd = TimeToX(rows[i].PresentationEnd);	// pixel space ("what crossed the drawing" — matches the played frame)
					double bandClipTop = y + rowLayout.ClipTop;																				// the clip rect being swept — you sweep what you see
					if (rows[i].IsSymbol
					&& pxStart < bX && pxEnd > aX && bandClipTop < bY && bandClipTop + rowLayout.ClipHeight > aY) hit.Add(rows[i].Symbol);
					double keyLineY = KeyLineY(rows[i].Track != null, y, _rowStack.Height(i), rowLayout);
					double keyRadius = KeyRadiusOf(rows[i], rowLayout);
					if ((rowLayout.KeysShown || rows[i].Track != null)
					&& keyLineY >= aY - keyRadius && keyLineY <= bY + keyRadius)
						foreach (KeyGroup group in rows[i].Keys)
							if (TimeToX(group.Presentation) is double kx && kx >= aX - keyRadius && kx <= bX + keyRadius)
								foreach ((PropertyTrack _, PropertyKeyFrame key) in group.Items) keyHit.Add(key);
				}
				_selection.Clear();
				// The base sets were recorded at press. Items hit again that were already in the
				// base are toggled off, while newly hit items are added.
				_selection.UnionWith(_rubberBase);																				// add-on-top flag recorded at press — the live modifier may be out of sync at release
				foreach (DrawingSymbol m in hit) if (!_selection.Add(m) && _rubberBase.Contains(m)) _selection.Remove(m);					// a second sweep over it removes it
				_selectedKeys.Clear();
				_selectedKeys.UnionWith(_rubberBaseKeys);
				foreach (PropertyKeyFrame k in keyHit) if (!_selectedKeys.Add(k) && _rubberBaseKeys.Contains(k)) _selectedKeys.Remove(k);
				_selectedEffects.Clear();
				_selectedEffects.UnionWith(_rubberBaseEffects);
				foreach (DrawingEffectBase hitEffect in effectHit) if (!_selectedEffects.Add(hitEffect) && _rubberBaseEffects.Contains(hitEffect)) _selectedEffects.Remove(hitEffect);
				_selectedEffectWindow = -1;																						// a sweep's selection has its own geometry — whole effect panels, not one window's
				PushSelectionToCanvas();
			}
			else if (_drag == DragMode.PauseMove && _gestureUndo != null)
			{
				// The merge runs before the undo push, and that one snapshot covers both the move
				// and the merge. The selection then follows the surviving band id.
				if (_pendingMergeId != Guid.Empty) { _host.MergePauses?.Invoke(SelectedBandId, _pendingMergeId); SelectedBandId = _pendingMergeId; _host.PushUndo("merge pauses", _gestureUndo, false); }
				else _host.PushUndo("move pause", _gestureUndo, false);
				_pendingMergeId = Guid.Empty;
			}
			else if (_drag == DragMode.RowDrag)
			{
				if (_rowDragMoved && _gestureUndo != null) _host.PushUndo("reorder", _gestureUndo, false);				// a reorder that moved nothing isn't an undo step
				_rowDragSymbol = null; _rowDragMoved = false;
			}
			else if (_drag == DragMode.EffectRowDrag)
			{
				if (_effectRowDragMoved && _gestureUndo != null) _host.PushUndo("effect reorder", _gestureUndo, false);
				_effectRowDragMoved = false;
			}
			else
			{
				// Only drag modes that edit data push an undo step, and only when a snapshot was
				// taken at press. Scrub, rubber and None never push one.
				bool isMove = _gestureUndo != null && _drag is DragMode.Move or DragMode.TrimLeft or DragMode.TrimRight or DragMode.MoveKeys or DragMode.PauseResize or DragMode.SegmentMove or DragMode.SegmentTrimLeft or DragMode.SegmentTrimRight or DragMode.EffectMove or DragMode.EffectTrimLeft or DragMode.EffectTrimRight or DragMode.IntroEdge or DragMode.OutroEdge;
				if (isMove) _host.PushUndo(
					_drag == DragMode.Move ? "move" :
					_drag is DragMode.TrimLeft or DragMode.TrimRight ? "trim clip" :
					_drag == DragMode.MoveKeys ? "move keys" :
					_drag is DragMode.EffectMove or DragMode.EffectTrimLeft or DragMode.EffectTrimRight ? "edit effect window" :
					_drag == DragMode.IntroEdge ? "intro length" : _drag == DragMode.OutroEdge ? "outro length" :
					_drag == DragMode.SegmentMove ? "move speed segment" :
					_drag is DragMode.SegmentTrimLeft or DragMode.SegmentTrimRight ? "resize speed segment" : "resize pause",
					_gestureUndo,
					_drag is DragMode.EffectMove or DragMode.EffectTrimLeft or DragMode.EffectTrimRight);								// continuous off the effect window drags only
			}
			// Selecting a band: a quick tap that never crossed the drag threshold.
			if (_drag == DragMode.Scrub && PauseClickSelects(_pauseClickId, _bandArmed)) SelectPressedBand(_pauseClickId);
			_pauseClickId = Guid.Empty;
			_gestureUndo = null;
			_drag = DragMode.None; _pauseResizeStart = null; _pauseResizeGrabDx = 0; _snapLineTime = null;
			_dragLead = null; _pressedKeys = null; _draggedEffect = null; _draggedEffectSymbol = null;
			// The ease starts before the grab view is cleared, otherwise the reset value would be
			// lost.
			if (_viewRangeAtGrab is { } reset) StartEase(reset);								// the gesture's own view change eases back to the grab's view
			_viewRangeAtGrab = null; StopAutoScroll(); _snapTargetsAtGrab = null;
			// Pointer capture is released after all state is reset, so later events see no drag.
			e.Pointer.Capture(null);
			SyncViewRange();
			RequestRedraw();
			UpdateHoverCursor(e.GetPosition(_canvas), null, true, AddsToSelection(e.KeyModifiers));							// recompute so hover reflects the NEW selection
		}


		private void OnWheel(object sender, PointerWheelEventArgs e)
		{
			InvalidateCollapsed();
			TimelineUi.CloseKeyModeMenu();											// any scroll path (wheel, ctrl+wheel, two-finger) — the menu must leave with the ground under it
			_ratePanel.Hide();														// the slider would float in place over the ruler while the canvas scrolled or zoomed under it
			Point p = e.GetPosition(_canvas);
			// Horizontal delta is used only when the vertical delta is zero. A zero in both is
			// consumed but ignored.
			double dir = e.Delta.Y != 0 ? e.Delta.Y : e.Delta.X;					// mouse wheel vertical; shift+wheel / trackpad horizontal
			e.Handled = true;
			if (dir == 0) return;
			if (TimelineUi.Primary(e.KeyModifiers) && e.KeyModifiers.HasFlag(KeyModifiers.Shift))
			{
				// ctrl + shift + wheel: rows zoom — the lane under the pointer keeps its screen position.
				if (_drag != DragMode.None) return;							// scaling while grabbed would re-time what you hold
				// Example: with the pointer 50 px below the ruler, scroll 150 and 40 px rows, the
				// anchor is row 5.0. After zooming to 50 px rows, scroll becomes 5*50-50 = 200.
				double anchorY = (p.Y - RulerHeightPx + _scrollY) / _rowHeightPx;	// row under the pointer, in row units
				SetRowHeight(_rowHeightPx * (dir < 0 ? 0.8 : 1.25));
				_scrollY = anchorY * _rowHeightPx - (p.Y - RulerHeightPx);			// re-anchor: the same fraction of that row stays under the pointer
			}
			else if (TimelineUi.Primary(e.KeyModifiers))
			{
				// ctrl + wheel: the time axis zooms
				if (!Options.AllowZoom) return;
				double anchorPx = Math.Max(0, p.X - RailWidthPx);													// pixels from the timeline's left edge
				double anchorTime = XToTime(RailWidthPx + anchorPx);												// time under the pointer
				// Each notch scales by 0.8 or 1.25, which are reciprocals, so zooming in and back
				// out returns to the same scale apart from clamping.
				_pixelsPerSecond = Math.Clamp(_pixelsPerSecond * (dir < 0 ? 0.8 : 1.25), MinZoom, MaxPixelsPerSecond);
				// This solves XToTime's mapping for the scroll at the new scale, so anchorTime
				// stays at anchorPx.
				_scrollX = (anchorTime - ViewStart) * _pixelsPerSecond + AxisPadPx - anchorPx;					// pointer-anchored: the time under the pointer stays put through the zoom
			}
			else
			{
				// mouse wheel (Y) scrolls the rows vertically; shift/trackpad-x scrolls horizontally
				_scrollX -= e.Delta.X * 40;
				// The vertical scroll moves ThumbRowMinPx per unit of delta, while the horizontal
				// scroll moves 40 px per unit.
				_scrollY -= e.Delta.Y * ThumbRowMinPx;
			}
			ClampScroll();
			_hoverKey = null;																	// bounds changed under the pointer — drop the stale hover preview
			RequestRedraw();
			if (_drag == DragMode.None) UpdateHoverCursor(p, ctrl: AddsToSelection(e.KeyModifiers));
			e.Handled = true;
		}

		internal void ShowGhosts(bool on) => _ghostsToggle.IsChecked = on;

		internal void SetBusy(bool busy)
		{
			if (busy)
			{
				TimelineUi.CloseKeyModeMenu();										// freshly-opened menu would otherwise outlive a restart reload's busy layer
				_ratePanel.Hide();													// flyout floats outside the control — focus loss (e.g. preview click) leaves it open otherwise
			}
			_content.IsEnabled = !busy;
			_busyLayer.IsVisible = busy;										// creating/applying a new project: nothing here is meaningful yet
		}

		private void TogglePlay()
		{
			_host.TogglePlay?.Invoke();
			ShowPlaying();															// debounced visual swap
		}

		/// <summary>Swap the ▶/⏸ glyph only when it actually changed.</summary>
		private void ShowPlaying()
		{
			bool playing = _host.IsPlaying?.Invoke() ?? false;
			if (playing == _shownPlaying) return;													// debounce: one repaint per real change
			_shownPlaying = playing;
			if (playing) TimelineUi.SetImage(_playButton, PauseImage, PauseHoverImage);				// ▶ <-> ⏸ by our own assets
			else TimelineUi.SetImage(_playButton, PlayImage, PlayHoverImage);
		}

		// ----- Input -----

		private void OnKeyDownHandler(object sender, KeyEventArgs e)
		{
			InvalidateCollapsed();
			if (!e.Handled) HandleKey(e);
		}

		internal void HandleKey(KeyEventArgs e)
		{
			if (_busyLayer.IsVisible) return;														// mask is up: nothing underneath is meaningful
			// Delete/Backspace/Space while a TextBox has focus (a property row, the rename field) must edit TEXT, not this timeline
			if (e.Source is TextBox) return;
			// Control or Meta both count, so the shortcuts work on either platform's command key.
			bool primary = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
			if (e.Key == Key.Space) { TogglePlay(); e.Handled = true; return; }
			if (e.Key == Key.Delete || e.Key == Key.Back) { DeleteSelected(); e.Handled = true; return; }
			// Escape with no drag in flight is left unhandled.
			if (e.Key == Key.Escape && _drag != DragMode.None) { CancelDrag(); e.Handled = true; return; }	// Escape cancels the grab in progress
			if (primary && e.Key == Key.A && _drag == DragMode.None)							// select all unlocked symbols — not while a drag is in flight
			{
				ClearItemSelection();
				foreach (DrawingSymbol m in _host.GetSymbols()) if (!Locked(m)) _selection.Add(m);
				PushSelectionToCanvas();
				RequestRedraw();
				e.Handled = true;
				return;
			}
			// undo/redo run in the host
			if (primary && e.Key == Key.Z) { if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) _host.Redo(); else _host.Undo(); RequestRedraw(); e.Handled = true; return; }
			if (primary && e.Key == Key.Y) { _host.Redo(); RequestRedraw(); e.Handled = true; }
		}

		/// <summary>Delete selected item(s): selected keys, effects and symbols as one undo step, else the selected pause/segment band.</summary>
		private void DeleteSelected()
		{
			// Removal order is keys, then effects, then symbols. One snapshot is taken before any
			// of them, so the whole delete becomes a single undo step.
			_host.CancelDrags();														// a drag may hold mid-edit state worth undoing — settle it before the delete snapshots
			PruneItemSelections();
			bool keysRemoved = _selectedKeys.Count > 0;
			// ALL selected effects go — those whose symbol is selected too go with the symbol below. Symbols LAST, behind a snapshot of all three kinds together, so the whole Delete is one undo step.
			bool effectsRemoved = PruneEffectSelection();
			bool symbolsSelected = _selection.Count > 0;
			// Bands are deleted only when no keys, effects or symbols are selected. Item selection
			// takes precedence.
			if (keysRemoved || effectsRemoved || symbolsSelected)
			{
				object state = _host.CaptureState();
				int removed = 0;
				if (keysRemoved)
				{
					// Several keys can share one snapped time; remove EVERY selected (track,key), not just one key per time.
					foreach (Row row in BuildRows(null))
					{
						foreach (KeyGroup group in row.Keys)
							foreach ((PropertyTrack track, PropertyKeyFrame key) in group.Items)
								if (_selectedKeys.Contains(key)) { track.Remove(key); removed++; }
					}
					_selectedKeys.Clear();
					InvalidateSelectionAndHost();
				}
				if (effectsRemoved)
				{
					// With symbols selected too, effects of a selected symbol go with it below (one undo step); the rest are removed here.
					bool symbolsInGroup = symbolsSelected && _host.DeleteSymbols != null;
					foreach (DrawingEffectBase e in _selectedEffects.ToList())
					{
						DrawingSymbol owner = FindEffectOwner(e);
						// An effect with no owner is skipped. So is one whose owner will be
						// deleted below, since it goes with the symbol.
						if (owner == null || (symbolsInGroup && _selection.Contains(owner))) continue;
						if (owner.RemoveEffect(e)) removed++;
					}
					_selectedEffects.Clear();
					_selectedEffectWindow = -1;
					InvalidateSelectionAndHost();
				}
				// Without a DeleteSymbols handler the selected symbols stay. Only the key and
				// effect removals are recorded.
				if (symbolsSelected && _host.DeleteSymbols != null)
				{
					// the snapshot goes along so the effect and key edits made just above ride along as the same step
					_host.DeleteSymbols(_selection.ToList(), state);
					_selection.Clear();
					PushSelectionToCanvas();
					_host.Invalidate.Invoke();
				}
				else if (removed > 0)
				{
					PushSelectionToCanvas();
					_host.PushUndo(keysRemoved && !effectsRemoved ? "delete keys" : effectsRemoved && !keysRemoved ? "effect remove" : "delete", state, false);
				}
			}
			else if (SelectedBandId != Guid.Empty)
			{
				if (_host.DeleteBand?.Invoke(SelectedBandId) ?? false) { SelectedBandId = Guid.Empty; InvalidateSelectionAndHost(); }
			}
			RequestRedraw();
		}

		/// <summary>The symbol whose current effects include this object.</summary>
		private DrawingSymbol FindEffectOwner(DrawingEffectBase effect)
		{
			foreach (DrawingSymbol s in _host.GetSymbols()) if (s.EffectIndexOf(effect) >= 0) return s;
			return null;
		}

		private void AddManualPauseAtPlayhead()
		{
			_host.CancelDrags();														// a drag may hold mid-edit state worth undoing — settle it before the add snapshots
			// Refusing before capturing state means a refused add leaves no snapshot and no undo
			// step.
			if (PauseController.TimeTaken(_host.GetPauses(), _host.GetVideoTime(), BandKind.Pause))
			{
				// the time is already taken: the button turns to the refused color and shows why — no dialog
				if (_pauseButton?.Content is global::Avalonia.Controls.Shapes.Path tri) tri.Fill = SidebarBuilder.Refused;
				if (_pauseButton != null) { ToolTip.SetTip(_pauseButton, Labels.GetLabel("DrawSidebar_TakenPause")); ToolTip.SetIsOpen(_pauseButton, true); }
				return;
			}
			// The time is read again for the insert. The pause lands at the playhead as it stands
			// when the insert runs.
			object state = _host.CaptureState();
			_host.InsertManualPause?.Invoke(_host.GetVideoTime(), _host.GetDefaultPauseSeconds());
			_host.PushUndo("add pause", state, false);
			InvalidateSelectionAndHost();
			RequestRedraw();
		}
	}
}
