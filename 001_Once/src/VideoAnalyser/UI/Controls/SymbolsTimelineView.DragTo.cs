/*
 * Turns pointer movement during an active drag into changes to the timeline model: panning,
 * scrubbing, moving a selection, trimming clips and effect windows, sizing intro and outro edges,
 * reordering rows, moving and resizing pauses and speed segments, and sizing the rubber band. Most
 * cases work from state captured at grab (start times, durations, key origins, windows) plus the
 * pointer's offset from the grab, so repeated calls recompute rather than accumulate. Snapping
 * goes through TimelineSnap.Apply, and the time it hit is stored in _snapLineTime. A selection
 * move first takes the delta's allowed range from MoveParts, then ApplyMove applies that delta to
 * clips, keys and effect windows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>Timeline of drawing symbols with their property keys and effect windows, and with pause
/// and speed-segment bands on the ruler. Gestures change the model through the host callbacks and
/// through the symbols' own methods.</summary>
internal sealed partial class SymbolsTimelineView : UserControl {
    /// <summary>Applies the current drag gesture at the pointer position to the model, then redraws.</summary>
    private void DragTo(Point point) {
        // In pause-ruler mode, segment gestures skip the switch and go to SegmentDragStep, which
        // uses only the x coordinate. The early return skips the redraw at the end, so those two
        // steps are repeated here.
        if (Options.PauseInRuler && _drag is DragMode.SegmentMove or DragMode.SegmentTrimLeft or DragMode.SegmentTrimRight) {
            SegmentDragStep(point.X);
            _rowsForNextPaint = null;
            _canvas.InvalidateVisual();
            return;
        }

        // The pointer's time and the pause timeline are read once here and shared by every case
        // below.
        var time = XToTime(point.X);
        var pauses = _host.GetPauses();
        switch (_drag) {
        case DragMode.Pan:
            // The scroll position is the one at grab minus the pointer's travel, so dragging 40 px
            // right from a scroll of 200 gives 160.
            _scrollX = _panScrollXAtGrab - (point.X - _panStart.X);
            _scrollY = _panScrollYAtGrab - (point.Y - _panStart.Y);
            ClampScroll();
            break;
        case DragMode.Scrub:
            // A scrub that began on a pause band leaves the playhead alone until SegmentDragArmed
            // reports enough travel from the press point. Once armed, it stays armed for the rest
            // of the gesture.
            if (_pauseClickId != Guid.Empty && !_bandArmed) {
                _bandArmed = SegmentDragArmed(_bandPressX, point.X);
                if (!_bandArmed) break;
            }
            // In the Basic look, a pointer in the lead pad before the action domain scrubs exactly
            // to the domain's start instead of to the time under the pointer.
            ScrubTo(Options.Look == TimelineLook.Basic && LeadPadScrub(point.X, RailWidthPx, TimeToX(ActionDomain().Start))
                ? ActionDomain().Start : ScrubTimeAt(point.X), true);
            break;
        case DragMode.Move: {
            // The whole selection moves together by the pointer's movement, as one undo step.
            var delta = time - _dragGrabPresentation;
            var grabbed = new HashSet<DrawingSymbol>(_clipStartsAtGrab.Keys);
            var grabbedTracks = new HashSet<PropertyTrack>();
            foreach (var (track, _, _) in _keysAtGrab.Values) grabbedTracks.Add(track);
            // The snap list is built once because it is reused for each lead edge. When snapping
            // is off, the list is empty.
            var snaps = _snapEnabled ? SnapTargets(grabbed, _keysAtGrab.Keys, grabbedTracks).ToList() : [];
            _snapLineTime = null;
            // Lead edges are tried in order, and the first one that snaps sets the delta. For
            // example, a start of 2.0 moved by 0.48 that snaps to 2.5 makes the delta 0.5, and the
            // end edge is then not tried.
            foreach (var moved in LeadEdgesAtGrab(pauses)) {
                var (frame, hit) = TimelineSnap.Apply(moved + delta, _pixelsPerSecond, _snapEnabled, snaps, SnapX);
                if (hit == null) continue;
                delta = frame - moved;
                _snapLineTime = hit;
                break;
            }
            // The allowed delta comes from the parts that bound the move. Clamping is applied
            // after snapping, so a snapped delta can still be cut short.
            var range = TimelineKeying.MoveRange(MoveParts(pauses));
            var clamped = Math.Clamp(delta, range.Low, range.High);
            if (clamped != delta) _snapLineTime = null;  // The selection hit the edit domain: no claim.
            ApplyMove(clamped, pauses);
            InvalidateSelectionAndHost();
            break;
        }
        case DragMode.TrimLeft:
            if (_dragLead != null) {
                var (frame, snapHit) = TimelineSnap.Apply(time, _pixelsPerSecond, _snapEnabled,
                    SnapTargets(new HashSet<DrawingSymbol> { _dragLead }), SnapX);
                _snapLineTime = snapHit;
                // The clip's end at grab stays fixed while its left edge moves.
                var symbolEnd = _dragLeadStartAtGrab + _dragLeadDurationAtGrab;
                // With EditBounds, the floor is the lowest of the edit domain start, the view
                // start and the grab start, but never before the action domain start. For example,
                // 5, 3 and 4 with an action start of 0 give a floor of 3. Without EditBounds, the
                // floor is just the edit domain start.
                var floor = Options.EditBounds != null
                    ? Math.Max(Math.Min(Math.Min(EditDomainStart, ViewStart), _dragLeadStartAtGrab), ActionDomain().Start)
                    : EditDomainStart;
                // This keeps at least MinDurationSeconds before the fixed end. The Math.Max stops
                // the upper bound from falling below the floor when the clip is already short.
                var start = Math.Clamp(frame, floor, Math.Max(floor, symbolEnd - MinDurationSeconds));
                // The start may not go before the drag cage's start, unless the clip already
                // started earlier than that at grab.
                start = Math.Max(start, Math.Min(TimelineKeying.DragCage(_dragLead, pauses).Start, _dragLeadStartAtGrab));
                // Only From is replaced, with the time produced by PlantStart, so To is kept.
                _dragLead.Window = _dragLead.Window with { From = TimelineKeying.PlantStart(_dragLead, start, GripSeconds, pauses) };
                InvalidateSelectionAndHost();
            }
            break;
        case DragMode.TrimRight:
            if (_dragLead != null) {
                var (frame, snapHit) = TimelineSnap.Apply(time, _pixelsPerSecond, _snapEnabled,
                    SnapTargets(new HashSet<DrawingSymbol> { _dragLead }), SnapX);
                _snapLineTime = snapHit;
                // This mirrors the left trim: the highest of the edit end, the view end and the
                // grab end, capped at the action domain's end.
                var ceiling = Options.EditBounds != null
                    ? Math.Min(Math.Max(Math.Max(EditDomainEnd, ViewEnd), _dragLeadStartAtGrab + _dragLeadDurationAtGrab), ActionDomain().End)
                    : EditDomainEnd;
                // The lower bound is the grab start plus MinDurationSeconds, but it never exceeds
                // the ceiling.
                var end = Math.Clamp(frame, Math.Min(_dragLeadStartAtGrab + MinDurationSeconds, ceiling), ceiling);
                // The end may not pass the drag cage's end, unless the clip already reached beyond
                // it at grab.
                end = Math.Min(end, Math.Max(TimelineKeying.DragCage(_dragLead, pauses).End, _dragLeadStartAtGrab + _dragLeadDurationAtGrab));
                _dragLead.Window = _dragLead.Window with { To = TimelineKeying.PlantEnd(_dragLead, end, GripSeconds, pauses) };
                InvalidateSelectionAndHost();
            }
            break;
        case DragMode.IntroEdge:
            if (_dragLead != null) {
                // Drag the edge: pulling it in lengthens the intro from the start's empty side, pushing
                // it in past the planted holder shortens it; the reverse edge answers the same way.
                var (grip, snap) = TimelineSnap.Apply(time - _edgeGrabOffsetSeconds, _pixelsPerSecond, _snapEnabled,
                    SnapTargets(new HashSet<DrawingSymbol> { _dragLead }), SnapX);
                // The intro length is the distance from the clip's start at grab to the grip. It
                // is passed along with the style's intro range and the clip's full duration at
                // grab.
                var (seconds, planted) = EdgePartSeconds(grip - _dragLeadStartAtGrab, snap != null,
                    IntroOutroStyles.IntroRange(_dragLead.Intro.Style, _dragLead.NaturalIntroSeconds), _dragLeadDurationAtGrab);
                // When EdgePartSeconds reports the edge as planted, no snap line is shown, even if
                // the edge snapped.
                _snapLineTime = planted ? null : snap;
                _dragLead.Intro.Seconds = seconds;
                // Only the symbol and the host are invalidated here, not the selection.
                _dragLead.Invalidate();
                _host.Invalidate();
            }
            break;
        case DragMode.OutroEdge:
            if (_dragLead != null) {
                var (grip, snap) = TimelineSnap.Apply(time - _edgeGrabOffsetSeconds, _pixelsPerSecond, _snapEnabled,
                    SnapTargets(new HashSet<DrawingSymbol> { _dragLead }), SnapX);
                // The outro is measured back from the clip's end at grab. The room passed in is
                // the duration minus the current effective intro.
                var (seconds, planted) = EdgePartSeconds(_dragLeadStartAtGrab + _dragLeadDurationAtGrab - grip, snap != null,
                    IntroOutroStyles.OutroRange(_dragLead.Outro.Style, _dragLead.NaturalOutroSeconds), _dragLeadDurationAtGrab - _dragLead.EffectiveIntroSeconds);
                _snapLineTime = planted ? null : snap;
                _dragLead.Outro.Seconds = seconds;
                _dragLead.Invalidate();
                _host.Invalidate();
            }
            break;
        case DragMode.EffectMove:
            if (_draggedEffect != null && _draggedEffectSymbol != null && _selectedEffectWindow >= 0) {
                var (lead, clipEnd) = ClipOf(_draggedEffectSymbol, pauses);
                // The minimum window length is MinDurationSeconds, or the clip's length if the
                // clip is shorter, and never negative. A 0.3 s clip with a 0.5 s minimum gives
                // 0.3.
                var length = Math.Min(MinDurationSeconds, Math.Max(0.0, clipEnd - lead));
                var fromAtGrab = pauses.ToPresentation(_draggedWindowAtGrab.From);
                // A window pinned at its end has no span of its own, so its span counts as 0.
                var spanAtGrab = _draggedWindowAtGrab.IsToPinned ? 0.0 : pauses.ToPresentation(_draggedWindowAtGrab.To) - fromAtGrab;
                // The window's start at grab is shifted by how far the pointer has moved since the
                // grab.
                var anchor = fromAtGrab + (time - _dragGrabPresentation);
                // The clamp runs between the clip's lead and the latest allowed start, widened to
                // include the start at grab, so a window already outside can stay put. For
                // example, a lead of 2, a latest start of 8 and a grab start of 1 give the range 1
                // to 8.
                double Slide(double from, double atParentEnd) =>
                    Math.Clamp(from, Math.Min(Math.Min(lead, atParentEnd), fromAtGrab), Math.Max(Math.Max(lead, atParentEnd), fromAtGrab));
                // No symbols are passed as snap sources for effect windows.
                var snaps = new HashSet<DrawingSymbol>();
                // A window pinned at its end has only its start free, and that start can go no
                // later than clipEnd minus the minimum length.
                if (_draggedWindowAtGrab.IsToPinned) {
                    var (frame, snapHit) = TimelineSnap.Apply(anchor, _pixelsPerSecond, _snapEnabled, SnapTargets(snaps), SnapX);
                    _snapLineTime = snapHit;
                    var slid = Slide(frame, clipEnd - length);
                    _draggedEffect.ReplaceWindow(_selectedEffectWindow, TimelineWindow.PinnedTo(pauses.FromPresentation(slid)));
                } else {
                    // The start edge is tried first, then the end edge. If the end snaps, the
                    // start is set back by the span. For example, an anchor of 3 with a span of 2
                    // whose end snaps to 5.1 gives a move of 3.1.
                    var snapList = _snapEnabled ? SnapTargets(snaps).ToList() : [];
                    var (frame, snapHit) = TimelineSnap.Apply(anchor, _pixelsPerSecond, _snapEnabled, snapList, SnapX);
                    double move;
                    if (snapHit != null) move = frame;
                    else {
                        (frame, snapHit) = TimelineSnap.Apply(anchor + spanAtGrab, _pixelsPerSecond, _snapEnabled, snapList, SnapX);
                        move = snapHit != null ? frame - spanAtGrab : anchor;
                    }
                    _snapLineTime = snapHit;
                    // The latest allowed start is clipEnd minus the span, which keeps the moved
                    // window's end inside the clip.
                    move = Slide(move, clipEnd - spanAtGrab);
                    _draggedEffect.ReplaceWindow(_selectedEffectWindow, new(pauses.FromPresentation(move), pauses.FromPresentation(move + spanAtGrab)));
                }
                InvalidateSelectionAndHost();
            }
            break;
        case DragMode.EffectTrimLeft:
            if (_draggedEffect != null && _draggedEffectSymbol != null && _selectedEffectWindow >= 0) {
                var (lead, clipEnd) = ClipOf(_draggedEffectSymbol, pauses);
                var length = Math.Min(MinDurationSeconds, Math.Max(0.0, clipEnd - lead));
                // The left trim reads the window as it is now, not as it was at grab.
                var window = _draggedEffect.VisibilityWindows[_selectedEffectWindow];
                // The fixed edge is the window's end, or the clip's end when the window is pinned,
                // and never past the clip's end.
                var otherEdge = Math.Min(window.IsToPinned ? clipEnd : pauses.ToPresentation(window.To), clipEnd);
                var (frame, snapHit) = TimelineSnap.Apply(time, _pixelsPerSecond, _snapEnabled, SnapTargets(new HashSet<DrawingSymbol>()), SnapX);
                _snapLineTime = snapHit;
                // The start stays between the clip's lead and the fixed edge minus the minimum
                // length. The window's To is kept unchanged.
                var start = Math.Clamp(frame, lead, Math.Max(lead, otherEdge - length));
                _draggedEffect.ReplaceWindow(_selectedEffectWindow, new(pauses.FromPresentation(start), window.To));
                InvalidateSelectionAndHost();
            }
            break;
        case DragMode.EffectTrimRight:
            if (_draggedEffect != null && _draggedEffectSymbol != null && _selectedEffectWindow >= 0) {
                var (lead, clipEnd) = ClipOf(_draggedEffectSymbol, pauses);
                var length = Math.Min(MinDurationSeconds, Math.Max(0.0, clipEnd - lead));
                var window = _draggedEffect.VisibilityWindows[_selectedEffectWindow];
                // The fixed edge is the window's start, but no earlier than the clip's lead.
                var otherEdge = Math.Max(pauses.ToPresentation(window.From), lead);
                var (frame, snapHit) = TimelineSnap.Apply(time, _pixelsPerSecond, _snapEnabled, SnapTargets(new HashSet<DrawingSymbol>()), SnapX);
                _snapLineTime = snapHit;
                // The end stays between the fixed edge plus the minimum length (capped at clipEnd)
                // and clipEnd itself.
                var end = Math.Clamp(frame, Math.Min(clipEnd, otherEdge + length), clipEnd);
                var clip = _draggedEffectSymbol.ResolvedPres(pauses, pauses.FrameSeconds);
                var clipRight = clip?.End ?? double.PositiveInfinity;
                // If the clip has no resolved end, or an infinite one, it counts as reaching the
                // right edge when clipEnd sits at the edit domain's end. Otherwise it counts when
                // clipEnd equals the resolved end, within 1e-6.
                var atRight = double.IsInfinity(clipRight) ? clipEnd >= EditDomainEnd - 1e-6 : Math.Abs(clipRight - clipEnd) < 1e-6;
                // An end within 7 pixels of the clip's end sticks. At 100 px/s, that means within
                // 0.07 s.
                var sticks = end >= clipEnd - 7.0 / Math.Max(1e-9, _pixelsPerSecond);
                // A sticking end pins the window to the clip's end when the clip reaches the right
                // edge or the window was pinned at grab. Otherwise the window gets an explicit
                // end.
                _draggedEffect.ReplaceWindow(_selectedEffectWindow,
                    sticks && (atRight || _draggedWindowAtGrab.IsToPinned) ? TimelineWindow.PinnedTo(window.From) : new(window.From, pauses.FromPresentation(end)));
                InvalidateSelectionAndHost();
            }
            break;
        case DragMode.EffectRowDrag:
            if (_draggedEffect != null && _draggedEffectSymbol != null) {
                var rows = BuildRows();
                // This finds the first effect row that belongs to the dragged symbol.
                var started = rows.FindIndex(candidate => candidate.Effect != null && candidate.Symbol == _draggedEffectSymbol);
                if (started >= 0) {
                    // The target row is kept between that first effect row and the last row, so
                    // the pointer cannot reorder above the symbol's first effect.
                    var target = Math.Clamp(RowAt(point.Y), started, rows.Count - 1);
                    // The row's index among this symbol's own rows is the effect list's index.
                    var among = -1;
                    // The dragged symbol's effect rows are counted from the first one up to the
                    // target. For example, effect rows at 4, 5 and 6 with a target of 6 give 2.
                    for (var i = started; i <= target; i++) if (rows[i].Effect != null && rows[i].Symbol == _draggedEffectSymbol) among++;
                    var to = Math.Clamp(among, 0, Math.Max(0, _draggedEffectSymbol.Effects.Count - 1));
                    var from = _draggedEffectSymbol.EffectIndexOf(_draggedEffect);
                    if (from >= 0 && to != from) {
                        // A snapshot is taken only when a reorder is about to happen, and not
                        // again while one already exists.
                        if (_gestureUndo == null) TakeGestureSnapshot();
                        if (_draggedEffectSymbol.MoveEffect(from, to)) _effectRowDragMoved = true;
                    }
                }
            }
            break;
        case DragMode.RowDrag:
            if (_rowDragSymbol != null) {
                var rows = BuildRows();
                // The row under the pointer is mapped to an index among the symbol rows only.
                var symbolRow = SymbolRowIndexAt(rows, RowAt(point.Y));
                if (symbolRow >= 0) {
                    var symbols = new List<DrawingSymbol>();
                    // This collects the symbols in their row order, which is the list the target
                    // index refers to.
                    foreach (var entry in rows) if (entry.IsSymbol) symbols.Add(entry.Symbol);
                    var from = symbols.IndexOf(_rowDragSymbol);
                    if (from >= 0 && symbolRow != from) {
                        if (_gestureUndo == null) TakeGestureSnapshot();
                        // The symbol to insert before is worked out from the target index, taking
                        // the newest-first row order into account.
                        _host.MoveSymbolBefore?.Invoke(_rowDragSymbol, TimelineDomain.SymbolBeforeAt(symbols, _rowDragSymbol, symbolRow, Options.RowsNewestFirst));
                        _rowDragMoved = true;
                    }
                }
            }
            break;
        case DragMode.MoveKeys: {
            // With no grabbed keys there is nothing to move.
            if (_keysAtGrab.Count == 0) break;
            var delta = time - _dragGrabPresentation;
            var grabbedTracks = new HashSet<PropertyTrack>();
            foreach (var (track, _, _) in _keysAtGrab.Values) grabbedTracks.Add(track);
            // Only the grabbed key's own time is snapped. Every other key then shifts by the same
            // delta.
            var (frame, snapHit) = TimelineSnap.Apply(_dragKeyGrabPresentation + delta, _pixelsPerSecond, _snapEnabled,
                SnapTargets(new HashSet<DrawingSymbol>(), _keysAtGrab.Keys, grabbedTracks), SnapX);
            if (snapHit != null) delta = frame - _dragKeyGrabPresentation;
            _snapLineTime = snapHit;
            foreach (var (key, (track, _, originSeconds)) in _keysAtGrab)
                track.Move(key, pauses.FromPresentation(ClampPresentation(originSeconds + delta)));
            InvalidateSelectionAndHost();
            break;
        }
        case DragMode.PauseMove: {
            // Presentation tracks the clicked point by its grab offset.
            var pausePercent = time - _bandGrabOffsetSeconds;
            // The pointer time is mapped to video time with the selected band left out of the
            // mapping.
            var origin = VideoFromPresentationExcluding(SelectedBandId, pausePercent);
            // Another pause found at the new origin is remembered as a pending merge. Otherwise
            // the id is Guid.Empty.
            _pendingMergeId = pauses.At(origin) is { } near && near.Id != SelectedBandId ? near.Id : Guid.Empty;
            _host.PauseSetVideo?.Invoke(SelectedBandId, origin);
            InvalidateSelectionAndHost();
            break;
        }
        case DragMode.PauseResize: {
            // Resizing does nothing until RulerResizeArmed reports enough travel from the press
            // point.
            if (!_bandArmed) {
                _bandArmed = RulerResizeArmed(_bandPressX, point.X);
                if (!_bandArmed) break;
            }
            var pause = pauses.Find(SelectedBandId);
            if (pause != null) {
                // The pause's start on the presentation axis is taken at its video time with an
                // offset of 0.
                var start = pauses.ToPresentation(new TimelineTime(pause.Video, 0));
                var endX = RulerResizeEndX(point.X, _pauseResizeGrabDx);
                var endPercent = XToTime(endX);
                // If AxisMap knows the pause length at the end x, that length is used. Otherwise,
                // with a Range set, the end is capped at ViewEnd. Otherwise the raw pointer time
                // is used.
                var trueHere = Options.AxisMap?.Invoke()?.PauseLengthAt(pause.Id, endX) is { } knownHere ? start + knownHere
                    : Options.Range != null ? Math.Min(endPercent, ViewEnd) : endPercent;
                var duration = trueHere - start;
                var bagsShrinkLimit = Options.PauseShrinkLimit;
                // PauseShrinkLimit turns the duration at grab into the shortest duration the
                // resize allows.
                if (bagsShrinkLimit != null) duration = Math.Max(duration, bagsShrinkLimit(_pauseDurationAtGrab));
                // PauseResizeFrom is used when a resize start was captured and the host supplies
                // it. Otherwise the duration is set by the band's id.
                if (_pauseResizeStart != null && _host.PauseResizeFrom != null) _host.PauseResizeFrom(_pauseResizeStart, duration);
                else _host.PauseSetDuration?.Invoke(SelectedBandId, duration);
            }
            InvalidateSelectionAndHost();
            break;
        }
        case DragMode.SegmentMove:
            // This works like a pause move: the grab offset is taken off, and the band is left out
            // of the mapping.
            _host.SegmentSetVideo?.Invoke(SelectedBandId, VideoFromPresentationExcluding(SelectedBandId, time - _bandGrabOffsetSeconds));
            InvalidateSelectionAndHost();
            break;
        case DragMode.SegmentTrimLeft:
            _host.SegmentSetStart?.Invoke(SelectedBandId, VideoFromPresentationExcluding(SelectedBandId, time)); // The right edge holds.
            InvalidateSelectionAndHost();
            break;
        case DragMode.SegmentTrimRight: {
            var segment = pauses.FindSegment(SelectedBandId);
            // The new duration runs from the segment's video start to its end as mapped at the
            // pointer time.
            if (segment != null) _host.SegmentSetDuration?.Invoke(SelectedBandId, pauses.SegmentEndAt(SelectedBandId, time) - segment.Video);
            InvalidateSelectionAndHost();
            break;
        }
        case DragMode.Rubber:
            // The band keeps its starting corner and moves its other corner. No model changes, so
            // only the canvas is redrawn.
            _rubber = (_rubber.StartX, _rubber.StartY, point.X, point.Y);
            break;
        }
        _rowsForNextPaint = null; // New bounds: build fresh rows.
        _canvas.InvalidateVisual();
    }

    /// <summary>Moves the symbol's clip so that it starts at the given presentation time.</summary>
    private void ApplyClipStart(DrawingSymbol symbol, double presentationStart, PauseTimeline pauses) {
        // The window comes from MovedTo, so the clip's length is handled there.
        symbol.Window = MovedTo(symbol, presentationStart, pauses);
    }

    /// <summary>The edges that snap during a move: the dragged symbol's start and end, the grabbed
    /// key, or the dragged effect window's unpinned edges.</summary>
    private IEnumerable<double> LeadEdgesAtGrab(PauseTimeline pauses) {
        // A dragged symbol offers only its start and end at grab, in that order.
        if (_dragLead != null) {
            yield return _dragLeadStartAtGrab;
            yield return _dragLeadStartAtGrab + _dragLeadDurationAtGrab;
            yield break;
        }
        if (_draggedEffect == null) {
            // Without an effect, the grabbed key's time is offered only if one of the pressed keys
            // was grabbed.
            if (_pressedKeys != null && _pressedKeys.Any(_keysAtGrab.ContainsKey)) yield return _dragKeyGrabPresentation;
            yield break;
        }
        // Window edges are offered only when a window was pressed and the dragged effect's windows
        // were captured at grab. An edge that is pinned is skipped.
        if (_groupPressedWindow < 0 || !_effectWindowsAtGrab.Exists(entry => entry.Effect == _draggedEffect)) yield break;
        if (!_draggedWindowAtGrab.IsFromPinned) yield return pauses.ToPresentation(_draggedWindowAtGrab.From);
        if (!_draggedWindowAtGrab.IsToPinned) yield return pauses.ToPresentation(_draggedWindowAtGrab.To);
    }

    /// <summary>The ranges that bound the selection's move: each moving clip together with its effect
    /// windows, and the effect windows of symbols whose clip stays.</summary>
    private IEnumerable<(double From, double To)> MoveParts(PauseTimeline pauses) {
        var domain = (From: EditDomainStart, To: EditDomainEnd);
        foreach (var (symbol, clipStart) in _clipStartsAtGrab) {
            var (lead, end) = ClipOf(symbol, pauses);
            var windows = _effectWindowsAtGrab.Where(entry => entry.Symbol == symbol)
                .SelectMany(static entry => entry.Windows);
            // Each moving clip is bounded together with its own windows captured at grab, using
            // the clip's current length.
            foreach (var part in TimelineKeying.ClipMoveParts(symbol, clipStart, end - lead, windows, domain, pauses))
                yield return part;
        }
        // Effect windows of symbols whose clip isn't moving.
        foreach (var (_, symbol, windows) in _effectWindowsAtGrab) {
            // Symbols whose clip moves were already covered above.
            if (_clipStartsAtGrab.ContainsKey(symbol)) continue;
            var (lead, end) = ClipOf(symbol, pauses);
            // This uses the same minimum-length rule as an effect-window move.
            var length = Math.Min(MinDurationSeconds, Math.Max(0.0, end - lead));
            foreach (var part in TimelineKeying.EffectMoveParts(windows, (lead, end), length, pauses))
                yield return part;
        }
    }

    /// <summary>Applies the move's delta: clip starts first, then the grabbed keys, then the effect windows.</summary>
    private void ApplyMove(double delta, PauseTimeline pauses) {
        // The delta actually applied is recorded.
        _appliedDelta = delta;
        foreach (var (symbol, startAtGrab) in _clipStartsAtGrab)
            ApplyClipStart(symbol, startAtGrab + delta, pauses);
        foreach (var (key, (track, _, originSeconds)) in _keysAtGrab)
            track.Move(key, pauses.FromPresentation(Math.Max(EditDomainStart, originSeconds + delta)));
        foreach (var entry in _effectWindowsAtGrab)
            ReplaceWindows(entry.Effect, entry.Windows, delta, pauses);
    }
}
