using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView
{
    // ---------------- input ----------------
    private void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        InvalidateCollapsed();
        TimelineUi.CloseKeyModeMenu();
        _ratePanel.Hide();
        _canvas.Focus();
        Point point = e.GetPosition(_canvas);
        PointerPointProperties props = e.GetCurrentPoint(_canvas).Properties;
        // Ctrl or Cmd toggles items in and out of the selection.
        bool additive = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        // A stray press while a gesture is in flight must not seize it.
        if (_drag != DragMode.None || TimelineUi.RefusesPress(props)) { e.Handled = true; return; }
        // The visible range is frozen at press time, so a drag keeps measuring against the view it
        // started in, even while auto-scroll moves it.
        _viewRangeAtGrab = Options.Range is { } r ? RangeAtPress() : null;
        _snapTargetsAtGrab = null;
        _autoScrollHeld = false; // a fresh grab
        // A middle press pans from any region, ahead of every hit test, and it is checked before
        // the right button, so it wins over it.
        if (props.IsMiddleButtonPressed)
        {
            _drag = DragMode.Pan;
            _panStart = point;
            // Pan offsets are measured from the scroll at grab, not added up per move, so the view
            // stays under the pointer.
            _panScrollXAtGrab = _scrollX;
            _panScrollYAtGrab = _scrollY;
            Capture(e);
            return;
        }
        // A right press opens a menu — never a drag.
        if (props.IsRightButtonPressed) { OnRightPressed(point, e); return; }
        // The key hover is dropped before any hit test so that a stale hover can't steer the
        // press.
        _hoverKey = null;
        // The first click on a rows toggle already flipped it; the second click of a
        // double-click flips it back.
        DrawingSymbol? togglePressed = _rowsTogglePressed;
        _rowsTogglePressed = null;
        if (e.ClickCount == 2 && togglePressed != null)
        {
            ToggleEffectRows(togglePressed);
            e.Handled = true;
            return;
        }
        // A double-click on a row adds a key at the playhead (on the rail) or opens the row.
        if (e.ClickCount == 2 && point.Y >= RulerHeightPx && !InSpeedBand(point.Y))
        {
            // The rows are built fresh here, because a single click before this one may have
            // changed which rows are shown.
            var doubleRows = BuildRows();
            int doubleIndex = RowAt(point.Y);
            // A double-click on the rows toggle is handled above as an undo of the first flip, so
            // it is left out here.
            if (doubleIndex >= 0 && doubleIndex < doubleRows.Count && !OnRowsToggle(doubleRows[doubleIndex], point))
            {
                // 'Rows' off: the rows are not part of the edit surface.
                if (!Options.ShowKeyframeRows) { e.Handled = true; return; }
                Row addRow = doubleRows[doubleIndex];
                if (Locked(addRow)) { e.Handled = true; return; }
                TrackRows.Row? track = addRow.Track;
                // The rail part of a property track row adds a key. Elsewhere on that row, the
                // double-click opens or closes the row's effect or symbol.
                if (track != null && point.X < RailWidthPx)
                {
                    PropertyKeyFrame? key = TrackRows.AddKeyAtPlayhead(_host, addRow.Symbol, track);
                    if (key != null)
                    {
                        // The new key becomes the only selection. Band, effect and window
                        // selection are cleared so that only the key is edited.
                        SelectedBandId = Guid.Empty;
                        _selectedEffects.Clear();
                        _selectedEffectWindow = -1;
                        _selectedKeys.Clear();
                        _selectedKeys.Add(key);
                        PushSelectionToCanvas();
                    }
                    // The redraw runs even when no key was added, so the row shows the state after
                    // the attempt.
                    RequestRedraw();
                }
                else
                {
                    // Elsewhere, the row's effect opens or closes, else its symbol.
                    DrawingEffectBase? effect = addRow.Effect ?? addRow.OfEffect;
                    if (effect != null) ToggleOpen(effect);
                    else ToggleOpen(addRow.Symbol);
                }
                e.Handled = true;
                return;
            }
        }
        // The press time is taken once, before any branch. Grab offsets then measure from this
        // same value.
        double time = XToTime(point.X);
        var pauses = _host.GetPauses();

        // Lead pad (Basic look): a press there scrubs to the start of the actions.
        if (Options.Look == TimelineLook.Basic
            && LeadPadScrub(point.X, RailWidthPx, TimeToX(ActionDomain().Start)))
        {
            // The selected band is left before the scrub, so a press on the lead pad never drags a
            // band.
            LeaveBandByPress();
            RequestRedraw();
            _drag = DragMode.Scrub;
            ScrubTo(ActionDomain().Start);
            Capture(e);
            e.Handled = true;
            return;
        }

        // The tick strip over the time axis: band grips and bodies.
        if (point.Y >= TickStripHeightPx && point.Y < RulerHeightPx && point.X >= RailWidthPx)
        {
            // This is only the second click of a double-click, and only on a pause body that is
            // not collapsed. Any other click falls through to a drag.
            if (e.ClickCount == 2
                && BandBodyAt(pauses, point.X) is { Pause: true } sectionHit
                && pauses.Find(sectionHit.Id) is { } sectionPause
                && Options.PauseCollapsed?.Invoke(sectionPause) != true)
            {
                // A double-click on an open pause shrinks it to its hosts.
                _drag = DragMode.None;
                ShortenPauseToHosts(pauses, sectionPause);
                e.Handled = true;
                return;
            }
            // Grips are tested before bodies, so a press on a band's edge resizes it instead of
            // moving it.
            if (BandGripAt(pauses, point.X) is { } ruleGrip) { BeginBandDrag(ruleGrip.Kind, ruleGrip.Id); return; }
            if (BandBodyAt(pauses, point.X) is { } ruleBody)
            {
                // Pause moves off: a press only selects the pause.
                if (ruleBody.Pause && !Options.AllowPauseMove)
                {
                    ClearItemSelection();
                    SelectedBandId = ruleBody.Id;
                    RequestRedraw();
                    e.Handled = true;
                    return;
                }
                // The offset keeps the band still at the grab point. For example, a press at 12.5
                // s on a band starting at 10 s moves its start to the pointer time minus 2.5 s.
                _bandGrabOffsetSeconds = time - ruleBody.Start;
                BeginBandDrag(ruleBody.Pause ? DragMode.PauseMove : DragMode.SegmentMove, ruleBody.Id);
                return;
            }
            // A press on the strip that misses every band only leaves the band selection.
            LeaveBandByPress();
            RequestRedraw();
            e.Handled = true; // the tick strip scrubs nothing
            return;
        }

        // Speed band.
        bool speed = InSpeedBand(point.Y);
        if (speed && point.X >= RailWidthPx)
        {
            // ---- speed band (grip/body/resize hit, else scrub) ----
            // The speed parts from the band's layout — one geometry as the draw.
            List<(Guid Id, double X)> grips = RulerGrips(pauses);
            double widthPx = _canvas.Bounds.Width;
            List<(Guid Id, bool Movable, double From, double To, double Centre)> spans =
                BandSpans(pauses, true);
            (FootPart Part, Guid Id) hit = FootPartAt(point.X, point.Y, SpeedBandTopPx,
                _canvas.Bounds.Height, RailWidthPx, widthPx,
                grips.Select(grip => grip.X), _lastHeadSpan,
                spans, _lastSpeedLabelBoxes);
            FootPart part = hit.Part;
            Guid id = hit.Id;
            // A segment's trim or move part grabs the segment.
            if (part is FootPart.SegmentTrimLeft or FootPart.SegmentTrimRight or FootPart.SegmentMove)
            {
                Once.Drawing.Timeline.SpeedSegment? segment =
                    pauses.FindSegment(id);
                if (segment != null)
                {
                    // The pressed segment becomes the selected band.
                    SelectPressedBand(id);
                    // The extent is taken from the band layout, not from the raw segment, so the
                    // edge offset matches the drawn edges.
                    var extent = Bands.Extent(pauses, segment);
                    double leftX = extent.Start, rightX = extent.End;
                    _bandPressX = point.X;
                    _bandVideoAtGrab = segment.Video;
                    // The offset is measured to the grabbed edge: the right edge for a right trim,
                    // otherwise the left. This way the edge doesn't jump to the pointer.
                    _bandEdgeGrabDx = point.X - TimeToX(
                        part == FootPart.SegmentTrimRight ? rightX : leftX);
                    // The drag is not armed until the pointer moves, so a plain click only selects
                    // the band.
                    _bandArmed = false;
                    TakeGestureSnapshot(); // a speed drag is one undo, like a pause drag
                    DragMode mode = part switch
                    {
                        FootPart.SegmentTrimLeft => DragMode.SegmentTrimLeft,
                        FootPart.SegmentTrimRight => DragMode.SegmentTrimRight,
                        _ => DragMode.SegmentMove
                    };
                    _drag = mode;
                    _speedHover = SpeedHoverAtGrab(mode, id);
                    Capture(e);
                    RequestRedraw();
                    return;
                }
            }
            // A resize part grabs the grip nearest the press.
            if (part == FootPart.Resize)
            {
                // MinBy returns a default value on an empty list, so this relies on a resize part
                // being reported only when a grip exists.
                var resize = grips.MinBy(grip => Math.Abs(point.X - grip.X));
                Guid pid = resize.Id; double px = resize.X;
                _pauseResizeGrabDx = point.X - px;
                _bandPressX = point.X;
                _bandArmed = false;
                ClearItemSelection();
                SelectedBandId = pid; // the green band is a selection
                // The host is told that the resize begins.
                _pauseDurationAtGrab = pauses.Find(pid)?.Duration ?? 0.0;
                // The value the host returns at the start is kept, so the gesture can be ended or
                // rolled back against it.
                _pauseResizeStart = _host.BeginPauseResize?.Invoke(pid);
                TakeGestureSnapshot() /* the resize is one undo step */;
                _drag = DragMode.PauseResize;
                Capture(e);
                RequestRedraw();
                return;
            }
            (PauseBandPress Press, Guid Id) pressHit = PauseBandPressAt(point.X, point.Y, SpeedBandTopPx,
                _canvas.Bounds.Height, RailWidthPx, widthPx,
                grips.Select(grip => grip.X), _lastHeadSpan, spans);
            PauseBandPress press = pressHit.Press;
            Guid pressId = pressHit.Id;
            // The head is tested before the body, so the tall handle always scrubs, even where it
            // lies over a pause.
            if (press == PauseBandPress.Head)
            {
                // The tall handle: scrubbing, and nothing else.
                _drag = DragMode.Scrub;
                ScrubTo(ScrubTimeAt(point.X));
                Capture(e);
                return;
            }
            if (press == PauseBandPress.Body)
            {
                // The body: the pause is remembered for a click; a held press scrubs.
                // Nothing armed — a pause body has no band drag.
                _pauseClickId = pressId;
                _bandPressX = point.X;
                _bandArmed = false;
                _drag = DragMode.Scrub;
                Capture(e);
                return;
            }
            // Elsewhere on the band: the band under the press is selected, and the press scrubs.
            (Guid Id, bool IsPause, double From)? hitSpan =
                BandAt(point.X, spans);
            // Guid.Empty means no band is under the press.
            Guid bodyId = hitSpan?.Id ?? Guid.Empty;
            if (bodyId != Guid.Empty)
            {
                SelectPressedBand(bodyId);
            }
            else
            {
                LeaveBandByPress();
            }
            RequestRedraw();
            _drag = DragMode.Scrub; // the plain speed scrub
            ScrubTo(ScrubTimeAt(point.X));
            Capture(e);
            return;
        }
        if (speed)
        {
            // The speed band is handled in full here, so a press on its part over the rail never
            // reaches the rail's row logic.
            e.Handled = true; // the band's part over the rail scrubs nothing
            return;
        }

        // The ruler over the time axis scrubs.
        if (point.Y < RulerHeightPx && point.X >= RailWidthPx)
        {
            LeaveBandByPress();
            _drag = DragMode.Scrub;
            ScrubTo(ScrubTimeAt(point.X));
            Capture(e);
            return;
        }

        if (point.X < RailWidthPx)
        {
            // ---- rail: rows toggle, row selection and row drags ----
            if (point.Y < RulerHeightPx)
            {
                // The rail's corner above the rows toggles every clip's effect rows:
                // shown when all are hidden, hidden otherwise.
                if (point.Y < TickStripHeightPx && point.X >= RailWidthPx - 26
                    && AllEffectRowsState() is { } flip && flip != RowsToggleState.NoEffects)
                {
                    foreach (DrawingSymbol symbol in _host.GetSymbols())
                    {
                        // Effect rows only.
                        if (symbol.Effects.Count > 0)
                            SetEffectRowsHidden(symbol, hidden: flip != RowsToggleState.Hidden);
                    }
                    // Hiding rows can shrink the content, so the scroll is clamped before the
                    // redraw.
                    ClampScroll();
                    RequestRedraw();
                }
                e.Handled = true;
                return;
            }
            int row = RowAt(point.Y);
            var railRows = BuildRows();
            if (row >= 0 && row < railRows.Count)
            {
                Row clicked = railRows[row];
                if (Locked(clicked)) { e.Handled = true; return; }
                // A rail press starts no undo gesture of its own, so any earlier gesture snapshot
                // is dropped here.
                _gestureUndo = null;
                // Track rows take no part in a rail selection or drag.
                if (clicked.Track != null) { e.Handled = true; return; }
                DrawingEffectBase? rowEffect = clicked.Effect;
                if (rowEffect != null)
                {
                    if (additive)
                    {
                        ToggleEffectSelection(rowEffect);
                        RequestRedraw();
                        e.Handled = true;
                        return;
                    }
                    ClearItemSelection();
                    _selectedEffects.Add(rowEffect);
                    _selectedEffectWindow = -1;
                    // The options are opened for the effect's index within its symbol.
                    _host.OpenEffectOptions?.Invoke(clicked.Symbol, clicked.Symbol.EffectIndexOf(rowEffect));
                    // A drag from the rail moves the effect between rows.
                    _draggedEffect = rowEffect;
                    _draggedEffectSymbol = clicked.Symbol;
                    _effectRowDragMoved = false;
                    _drag = DragMode.EffectRowDrag;
                }
                else
                {
                    // The rows toggle hides or discloses this clip's rows.
                    if (OnRowsToggle(clicked, point))
                    {
                        ToggleEffectRows(clicked.Symbol);
                        // The symbol is remembered, so a second click of a double-click can flip
                        // the rows back.
                        _rowsTogglePressed = clicked.Symbol;
                        e.Handled = true;
                        return;
                    }
                    if (!additive)
                    {
                        ClearItemSelection();
                    }
                    _selection.Add(clicked.Symbol);
                    PushSelectionToCanvas();
                    // A trim-only symbol can be selected but never moved between rows.
                    if (TrimOnly(clicked.Symbol))
                    {
                        RequestRedraw();
                        e.Handled = true;
                        return;
                    }
                    // The rail starts the row move: drag up/down to change the row.
                    _rowDragSymbol = clicked.Symbol;
                    _rowDragMoved = false;
                    _drag = DragMode.RowDrag;
                }
                Capture(e);
                RequestRedraw();
            }
            e.Handled = true;
            return;
        }

        // ---- clip body: move / trim a clip, windows on an effect ----
        var rows = BuildRows();
        int index = RowAt(point.Y);
        // A press on the open pause's line scrubs it.
        if (StartPauseScrub(point, PauseLineScrubs(point, additive, pauses))) { Capture(e); return; }

        if (index >= 0 && index < rows.Count)
        {
            Row hit = rows[index];
            if (Locked(hit)) { e.Handled = true; return; }
            RowLayout layout = LayoutAt(index);
            double top = RowTop(index) + layout.ClipTop;
            double height = layout.ClipHeight;
            DrawingEffectBase? effect = hit.Effect;

            // An effect row's window bars: select, move or trim.
            if (effect != null && point.Y >= top && point.Y <= top + height
                && !KeyUnder(hit, index, point))
            {
                var windows = effect.VisibilityWindows;
                if (windows.Count == 0)
                {
                    // No windows: the bar spans the symbol's presentation.
                    double barStart = TimeToX(hit.PresentationStart);
                    double barEnd = TimeToX(hit.PresentationEnd);
                    // One pixel of slack on each side keeps thin bars easy to hit.
                    if (point.X >= barStart - 1 && point.X <= barEnd + 1)
                    {
                        if (additive)
                        {
                            ToggleEffectSelection(effect);
                            RequestRedraw();
                            e.Handled = true;
                            return;
                        }
                        // A member of the selected set moves the whole set.
                        if (InGroup(effect)) { BeginGroupMoveByEffect(effect, hit.Symbol, -1, time); Capture(e); RequestRedraw(); return; }
                        ClearItemSelection();
                        _selectedEffects.Add(effect);
                        _selectedEffectWindow = -1;
                        _host.OpenEffectOptions?.Invoke(hit.Symbol, hit.Symbol.EffectIndexOf(effect));
                        int gripSide = GripAt(barStart, barEnd, point.X);
                        if (gripSide != 0)
                        {
                            // A grip adds a window and trims it — one edit per drag.
                            TakeGestureSnapshot();
                            // A left grip pins a new window at the start, and a right grip creates
                            // one spanning the whole presentation. The window is stored in source
                            // time, not presentation time.
                            TimelineWindow grabbed = gripSide < 0
                                ? TimelineWindow.PinnedTo(pauses.FromPresentation(hit.PresentationStart))
                                : new TimelineWindow(pauses.FromPresentation(hit.PresentationStart), pauses.FromPresentation(hit.PresentationEnd));
                            // The window is added after the snapshot, so undoing the drag also
                            // removes it.
                            effect.AddWindow(grabbed);
                            // The new window is index 0, since the effect had no windows before.
                            _selectedEffectWindow = 0;
                            _windowAddedAtPress = true;
                            _draggedWindowAtGrab = grabbed;
                            _draggedEffect = effect;
                            _draggedEffectSymbol = hit.Symbol;
                            _dragGrabPresentation = time;
                            _drag = gripSide < 0 ? DragMode.EffectTrimLeft : DragMode.EffectTrimRight;
                        }
                        Capture(e);
                        RequestRedraw();
                        return;
                    }
                }
                else
                {
                    for (int w = 0; w < windows.Count; w++)
                    {
                        // Only the first window under the press is used. Overlapping windows later
                        // in the list can't be grabbed here.
                        var (left, right, _, _) = EffectClipExtent(windows[w], hit.Symbol, pauses, hit.PresentationEnd);
                        if (point.X < left - 1 || point.X > right + 1) continue;
                        if (additive)
                        {
                            ToggleEffectSelection(effect);
                            RequestRedraw();
                            e.Handled = true;
                            return;
                        }
                        if (InGroup(effect)) { BeginGroupMoveByEffect(effect, hit.Symbol, w, time); Capture(e); RequestRedraw(); return; }
                        ClearItemSelection();
                        _selectedEffects.Add(effect);
                        _selectedEffectWindow = w;
                        _host.OpenEffectOptions?.Invoke(hit.Symbol, hit.Symbol.EffectIndexOf(effect));
                        _draggedWindowAtGrab = windows[w];
                        _draggedEffect = effect;
                        _draggedEffectSymbol = hit.Symbol;
                        _dragGrabPresentation = time;
                        TakeGestureSnapshot(); // one edit per drag — move or trim
                        int grip = GripAt(left, right, point.X);
                        _drag = grip < 0 ? DragMode.EffectTrimLeft
                            : grip > 0 ? DragMode.EffectTrimRight
                            : DragMode.EffectMove;
                        Capture(e);
                        RequestRedraw();
                        return;
                    }
                }
            }

            // Keys: a press on a key group selects it and arms a key drag.
            if (!TrimOnly(hit.Symbol) && KeyBandHit(hit, index, point.Y))
            {
                KeyGroup? band = KeyGroupAt(hit, time);
                if (band != null)
                {
                    // A key selection is its own selection mode: the green band belongs
                    // to a click, not to a key group.
                    SelectedBandId = Guid.Empty;
                    if (additive)
                    {
                        // An additive press removes the group's keys only when all of them are
                        // already selected. Otherwise it adds them.
                        bool removing = band.Items.All(item => _selectedKeys.Contains(item.Key));
                        foreach (var (_, key) in band.Items)
                        {
                            if (removing) _selectedKeys.Remove(key);
                            else _selectedKeys.Add(key);
                        }
                        PushSelectionToCanvas();
                        RequestRedraw();
                        e.Handled = true;
                        return;
                    }
                    bool pressedSelected = band.Items.Any(item => _selectedKeys.Contains(item.Key));
                    // A group move needs a pressed key that is already selected and some symbols
                    // or effects that are also selected.
                    bool group = pressedSelected && (_selection.Count > 0 || _selectedEffects.Count > 0);
                    if (!group) { _selection.Clear(); _selectedEffects.Clear(); }
                    _selectedEffectWindow = -1;
                    if (!pressedSelected) _selectedKeys.Clear();
                    foreach (var (_, key) in band.Items) _selectedKeys.Add(key);
                    _dragKeyGrabPresentation = band.Presentation;
                    _dragGrabPresentation = time;
                    PushSelectionToCanvas();  // the editor reads the key selection right now
                    // Selected keys pressed within a selection of symbols or effects
                    // move with that selection.
                    if (group)
                    {
                        _dragLead = null;
                        _draggedEffect = null;
                        // The pressed keys are stored because the move leads from them, not from a
                        // symbol.
                        _pressedKeys = band.Items.Select(item => item.Key).ToArray();
                        CaptureGroupAtGrab();
                        TakeGestureSnapshot();
                        _drag = DragMode.Move;
                    }
                    else
                    {
                        CaptureSelectedKeysAtGrab(rows);
                        TakeGestureSnapshot();
                        _drag = DragMode.MoveKeys;
                    }
                    Capture(e);
                    RequestRedraw();
                    return;
                }
            }

            // The clip's bar: select, then move or trim by the part pressed.
            if (hit.IsSymbol && ClipBandHit(index, point, pauses, additive)
                && time >= hit.PresentationStart - 2 / _pixelsPerSecond
                && time <= hit.PresentationEnd + 2 / _pixelsPerSecond)   // 2 px of slack at either end
            {
                if (additive)
                {
                    if (!_selection.Add(hit.Symbol)) _selection.Remove(hit.Symbol);
                    PushSelectionToCanvas();
                    RequestRedraw();
                    e.Handled = true;
                    return;
                }
                // A press on a symbol that is already selected keeps the whole set, along with its
                // effects and keys, so they all move together.
                bool inSet = _selection.Contains(hit.Symbol);
                if (!inSet) { _selection.Clear(); _selection.Add(hit.Symbol); }
                ClearItemSelection(true, inSet, inSet);
                _selectedEffectWindow = -1;
                PushSelectionToCanvas();
                {
                    if (ClipPartAt(hit, point.X) == DragMode.None) // the empty Cuts face
                    {
                        RequestRedraw();
                        e.Handled = true;
                        return;
                    }
                    _dragLead = hit.Symbol;
                    _dragLeadStartAtGrab = hit.PresentationStart;
                    _dragLeadDurationAtGrab = hit.PresentationEnd - hit.PresentationStart;
                    _draggedEffect = null;
                    _dragGrabPresentation = time;
                    CaptureGroupAtGrab();
                    TakeGestureSnapshot();
                    // The part is read again after the redraw check. It has to match the value
                    // that passed that test.
                    _drag = ClipPartAt(hit, point.X);
                    // The cut end is moved to the pointer before the edge offset is read, so the
                    // offset sees the updated position.
                    BringCutEndToPointer(hit, point.X);
                    var (entryPart, exitPart) = EdgeParts(hit);
                    // The offset is measured from the inner edge of the intro or the outro. For
                    // example, a press at 3.2 s with an intro ending at 3.0 s gives an offset of
                    // 0.2 s.
                    _edgeGrabOffsetSeconds = time - (_drag == DragMode.IntroEdge
                        ? hit.PresentationStart + entryPart
                        : hit.PresentationEnd - exitPart);
                    Capture(e);
                    RequestRedraw();
                    return;
                }
            }
        }

        // Unless pauses live in the ruler, a pause border under the press resizes that pause.
        if (!Options.PauseInRuler && point.Y >= RulerHeightPx)
        {
            // Border resizes are only tried after every item test has missed, so items always win
            // over pause borders.
            Guid? border = PauseBorderAt(pauses, point.X);
            if (border != null)
            {
                // The resized pause becomes the selected band.
                ClearItemSelection();
                SelectedBandId = border.Value;
                // The host is told that the resize begins.
                _pauseDurationAtGrab = pauses.Find(border.Value)?.Duration ?? 0.0;
                _pauseResizeStart = _host.BeginPauseResize?.Invoke(border.Value);
                _pauseResizeGrabDx = 0; // a press ON the border grabs at its value
                // This is unlike the speed band grip: a border press is armed at once, because the
                // grab offset is zero.
                _bandArmed = true; // armed from the first pixel
                TakeGestureSnapshot() /* the resize is one undo step */;
                _drag = DragMode.PauseResize;
                Capture(e);
                RequestRedraw();
                return;
            }
        }

        // Empty space inside the open pause scrubs it before the rubber band is tried.
        if (StartPauseScrub(point, PauseSpaceScrubs(point, additive, rows, pauses))) { Capture(e); return; }
        if (!Options.AllowRubberBand)
        {
            // Rubber band off: a press that hit nothing only clears the selection.
            if (!additive) { _selection.Clear(); _selectedKeys.Clear(); _selectedEffects.Clear(); PushSelectionToCanvas(); }
            LeaveBandByPress(); _selectedEffectWindow = -1;
            RequestRedraw();
            e.Handled = true;
            return;
        }
        _drag = DragMode.Rubber;
        _rubber = (point.X, point.Y, point.X, point.Y);
        // For an additive band the current selection is copied as the base. The rubber band's hits
        // are combined with this copy.
        _rubberBase = additive ? [.. _selection] : [];
        _rubberBaseKeys = additive ? [.. _selectedKeys] : [];
        _rubberBaseEffects = additive ? [.. _selectedEffects] : [];
        if (!additive) { _selection.Clear(); _selectedKeys.Clear(); _selectedEffects.Clear(); PushSelectionToCanvas(); }
        LeaveBandByPress(); _selectedEffectWindow = -1;
        Capture(e);
        RequestRedraw();
    }

    /// <summary>
    /// A plain press in the rows that hits no item (and no locked row) and lies inside
    /// the open pause scrubs it.
    /// </summary>
    private bool PauseSpaceScrubs(Point point, bool ctrl, List<Row> rows, PauseTimeline pauses)
    {
        // Only a plain press counts, without Ctrl or Cmd.
        if (!PlainPressInRows(point, ctrl)) return false;
        int index = RowAt(point.Y);
        // A press outside the rows, or on an unlocked row with nothing under it, can scrub. A
        // press on a locked row never does.
        return (index < 0 || index >= rows.Count || (!Locked(rows[index]) && !ItemUnder(rows[index], index, point, pauses)))
            && InOpenPause(point.X, pauses);
    }

    /// <summary>
    /// A plain press on the open pause's line, within 2 px of its span at the pressed
    /// row, scrubs it.
    /// </summary>
    private bool PauseLineScrubs(Point point, bool ctrl, PauseTimeline pauses)
    {
        // This needs a head span from the last draw. Before the first draw there is none, so
        // nothing scrubs.
        if (!PlainPressInRows(point, ctrl) || _lastHeadSpan is not { } line) return false;
        double span = (line.Left + line.Right) / 2;
        (double start, double end) = RowLineSpan(span);
        // The line's centre decides whether the pause is open. The span at the row allows 2 px of
        // slack at each end.
        return point.X >= start - 2 && point.X <= end + 2 && InOpenPause(span, pauses);
    }
}
