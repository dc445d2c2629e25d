using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls
{
    /// <summary>
    /// The combined timeline: one ruler shared by a row per symbol, each row
    /// carrying that symbol's track property keys.
    /// </summary>
    internal sealed partial class SymbolsTimelineView : UserControl
    {
        /// <summary>Width of the edge zone in which a drag scrolls the view (device pixels).</summary>
        private const double AutoScrollFramePx = 24d;

        /// <summary>The longest time step a single auto-scroll tick accounts for, seconds.</summary>
        private const double AutoScrollDwellCapSeconds = 0.1;

        /// <summary>View widths per second scrolled at full push.</summary>
        private const double AutoScrollSpeed = 1d;

        private void SetRowHeight(double value)
        {
            double height = Math.Clamp(value, MinRowHeightPx, MaxRowHeightPx);
            // Rows too short to show keys would hide selected keys that could still be dragged, so
            // only keys that the rebuilt rows still list stay selected.
            if (!RowLayout.For(height, null).KeysShown
                && _selectedKeys.Count > 0)
            {
                var visible = new HashSet<PropertyKeyFrame>();
                // The rows are built before the new height is stored, so this reads the current
                // layout, not the shortened one.
                foreach (Row track in BuildRows())
                    if (track.Track is not null)
                        foreach (KeyGroup group in track.Keys)
                            foreach ((_, PropertyKeyFrame frame) in group.Items)
                                visible.Add(frame);
                int before = _selectedKeys.Count;
                _selectedKeys.RemoveWhere(frame => !visible.Contains(frame));
                // The canvas is told only when the removal actually dropped something.
                if (_selectedKeys.Count != before)
                    PushSelectionToCanvas();
            }
            // The height is stored before the final rebuild so the rows are laid out for it.
            _rowHeightPx = height;
            BuildRows();
        }

        /// <summary>
        /// Captures the pointer for a drag that must follow it off the
        /// control.
        /// </summary>
        private void Capture(PointerPressedEventArgs e)
        {
            e.Pointer.Capture(_canvas);
            e.Handled = true;
        }

        /// <summary>
        /// Records every selected clip's and key's grab-time place: presence
        /// is what marks a drag as a group move.
        /// </summary>
        private void CaptureGroupAtGrab()
        {
            PauseTimeline pauses = _host.GetPauses();
            _appliedDelta = 0;
            _clipStartsAtGrab = new Dictionary<DrawingSymbol, double>();
            _keysAtGrab = new Dictionary<PropertyKeyFrame, (PropertyTrack, DrawingSymbol, double)>();
            _effectWindowsAtGrab = new List<(DrawingEffectBase Effect, DrawingSymbol Symbol, TimelineWindow[] Windows)>();
            foreach (Row row in BuildRows())
            {
                // A key is recorded at most once, because the dictionary is keyed by frame and a
                // later row would overwrite an earlier one.
                if (!_selection.Contains(row.Symbol))
                {
                    // Symbol not selected: only its selected keys move, each from its own grab.
                    foreach (KeyGroup group in row.Keys)
                        foreach ((PropertyTrack track, PropertyKeyFrame frame) in group.Items)
                            if (_selectedKeys.Contains(frame))
                                _keysAtGrab[frame] = (track, row.Symbol, pauses.ToPresentation(frame.Time));
                    continue;
                }
                // When a symbol has a data extent, its keys and effect windows move with the clip
                // start recorded below rather than on their own.
                bool noData = row.Symbol.DataExtent(pauses.FrameSeconds) is null;
                if (noData)
                {
                    // No clip: the keys grab from here; a clip's keys ride with the clip.
                    foreach (KeyGroup group in row.Keys.Concat(row.LockedKeys))
                        foreach ((PropertyTrack track, PropertyKeyFrame frame) in group.Items)
                            _keysAtGrab[frame] = (track, row.Symbol, pauses.ToPresentation(frame.Time));
                }
                if (row.IsSymbol)
                {
                    _clipStartsAtGrab[row.Symbol] = row.PresentationStart;
                    if (noData)
                        foreach (IDrawingEffect item in row.Symbol.Effects)
                            if (item is DrawingEffectBase effect && effect.VisibilityWindows.Count > 0)
                                _effectWindowsAtGrab.Add((effect, row.Symbol, effect.VisibilityWindows.ToArray()));
                }
            }
            // An effect selected alone carries its window with it.
            foreach (DrawingEffectBase effect in _selectedEffects)
                if (effect.VisibilityWindows.Count > 0)
                {
                    DrawingSymbol owner = FindEffectOwner(effect);
                    // A window is skipped when its owner's clip is already moving, so it is not
                    // shifted twice.
                    if (owner is not null && !_clipStartsAtGrab.ContainsKey(owner))
                        _effectWindowsAtGrab.Add((effect, owner, effect.VisibilityWindows.ToArray()));
                }
        }

        /// <summary>
        /// Records the selected keys' grab-time places alone.
        /// </summary>
        private void CaptureSelectedKeysAtGrab(List<Row> rows)
        {
            PauseTimeline pauses = _host.GetPauses();
            _keysAtGrab = new Dictionary<PropertyKeyFrame, (PropertyTrack, DrawingSymbol, double)>();
            foreach (Row row in rows)
                foreach (KeyGroup group in row.Keys)
                    foreach ((PropertyTrack track, PropertyKeyFrame frame) in group.Items)
                        if (_selectedKeys.Contains(frame))
                            _keysAtGrab[frame] = (track, row.Symbol, pauses.ToPresentation(frame.Time));
        }

        // ---- Selection, drag, snap -------------------------------------

        /// <summary>
        /// Scrubs the shared playhead to a presentation moment, clamped to
        /// the options' scrub bounds (a callback, evaluated at scrub time)
        /// when the timeline has one.
        /// </summary>
        private void ScrubTo(double presentation, bool step = false)
        {
            PauseTimeline pauses = _host.GetPauses();
            (double lo, double hi)? bounds = Options.ScrubBounds?.Invoke(pauses);
            // The upper bound is lifted to at least the lower one, so an inverted pair clamps to
            // lo rather than throwing in Math.Clamp.
            if (bounds is not null)
                presentation = Math.Clamp(presentation, bounds.Value.lo, Math.Max(bounds.Value.lo, bounds.Value.hi));
            // A stepped scrub uses ScrubTo, falling back to SeekTo when that callback is unset; a
            // plain scrub always uses SeekTo.
            var seek = step ? _host.ScrubTo : null;
            seek ??= _host.SeekTo;
            seek?.Invoke(pauses.FromPresentation(ClampPresentation(presentation)));
        }

        /// <summary>
        /// Shifts a window's endpoints by the same presentation delta, leaving
        /// pinned endpoints where they are.
        /// </summary>
        internal static TimelineWindow TranslateWindow(TimelineWindow window, double delta, PauseTimeline pauses)
        {
            // A zero delta returns the window as given, leaving pinned and unpinned ends alike
            // untouched.
            if (delta == 0)
                return window;
            // Each end goes to presentation time, is shifted there, and comes back, so the move is
            // measured in presentation seconds across any pauses.
            TimelineTime from = window.IsFromPinned
                ? window.From
                : pauses.FromPresentation(pauses.ToPresentation(window.From) + delta);
            TimelineTime to = window.IsToPinned
                ? window.To
                : pauses.FromPresentation(pauses.ToPresentation(window.To) + delta);
            return new TimelineWindow(from, to);
        }

        /// <summary>
        /// The video second a presentation second falls in excluding one
        /// segment's band, clamped at video 0.
        /// </summary>
        private double VideoFromPresentationExcluding(Guid excludeId, double presentation)
            => Math.Max(0d, _host.GetPauses().FromPresentation(presentation, excludeId).Video);

        /// <summary>
        /// Moves or trims the held speed band to the pointer's presentation
        /// column, once the drag has armed.
        /// </summary>
        private void SegmentDragStep(double xPx)
        {
            if (!_bandArmed)
            {
                // A move arms only past SegmentDragArmed's threshold, while a trim arms on any
                // change in x, so a plain click never edits the band.
                _bandArmed = _drag == DragMode.SegmentMove
                    ? SegmentDragArmed(_bandPressX, xPx)
                    : xPx != _bandPressX;
                if (!_bandArmed)
                    return;
            }
            PauseTimeline now = _host.GetPauses();
            double VideoAt(double x) => Math.Max(0d, now.FromPresentation(XToTime(x)).Video);
            switch (_drag)
            {
                case DragMode.SegmentMove:
                    _host.SegmentSetVideo?.Invoke(SelectedBandId,
                        SegmentDragStart(_bandVideoAtGrab, VideoAt(_bandPressX), VideoAt(xPx)));
                    break;
                case DragMode.SegmentTrimLeft:
                    // The grab offset from the band edge is removed so the edge does not jump to
                    // the pointer on the first step.
                    _host.SegmentSetStart?.Invoke(SelectedBandId, VideoAt(xPx - _bandEdgeGrabDx));
                    break;
                case DragMode.SegmentTrimRight:
                    if (now.FindSegment(SelectedBandId) is { } moved)
                        _host.SegmentSetDuration?.Invoke(SelectedBandId,
                            VideoAt(xPx - _bandEdgeGrabDx) - moved.Video);
                    break;
            }
            InvalidateSelectionAndHost();
        }

        // ---- Input -----------------------------------------------------

        private void OnMoved(object sender, PointerEventArgs e)
        {
            InvalidateCollapsed();
            if (_drag == DragMode.None)
            {
                var p = e.GetPosition(_canvas);
                // Hovering over the rail counts only in icon mode or when rail names light up, and
                // the rows are live only between the ruler and the speed band.
                List<Row> hoverRows = (p.X >= RailWidthPx || Options.Rail == TimelineRail.Icon || Options.RailNameLights)
                    && RowsHoverAt(p.Y, RulerHeightPx, SpeedBandHeightPx > 0 ? SpeedBandTopPx : double.PositiveInfinity)
                    ? _lastRows
                    : null;
                UpdateHoverKey(p, hoverRows);
                UpdateHoverCursor(p, hoverRows, true, AddsToSelection(e.KeyModifiers));
                return;
            }
            var point = e.GetPosition(_canvas);
            _lastDragPoint = point;
            // The drag is applied before auto-scroll is checked, so the tick reuses the same last
            // point.
            DragTo(point);
            UpdateAutoScroll(point);
            e.Handled = true;
        }

        /// <summary>
        /// Whether the view scrolls while a drag pushes against its edge: only
        /// when the range-cutting view leaves the edge free to pan and the drag
        /// is a clip trim or a pause resize.
        /// </summary>
        private bool AutoScrollAllowed =>
            Options.Range is not null && !Options.AllowZoom
            && _viewRangeAtGrab is not null
            && Options.AxisMap?.Invoke() is null
            && _drag is
                DragMode.TrimLeft or DragMode.TrimRight or DragMode.PauseResize;

        /// <summary>
        /// Whether a held clip's end sits in the cut, which the ruler stretches
        /// to a comfortable grab length.
        /// </summary>
        private bool CutEndGrips =>
            Options.Range is not null && !Options.AllowZoom;

        /// <summary>
        /// Brings a trimmed clip end that has left the visible axis back onto
        /// the pointer by moving the dragged edge of the view range, then
        /// holds auto-scroll until the pointer leaves the edge zone.
        /// </summary>
        private void BringCutEndToPointer(Row row, double xPx)
        {
            if (!CutEndGrips || _viewRangeAtGrab is not { } range)
                return;
            bool right = _drag == DragMode.TrimRight;
            if (!right && _drag != DragMode.TrimLeft)
                return;
            double moment = right ? row.PresentationEnd : row.PresentationStart;
            double endPx = TimeToX(moment);
            // Only an end that has gone past the visible edge is brought back.
            if (right ? endPx <= _canvas.Bounds.Width : endPx >= RailWidthPx)
                return;
            double axisWidthPx = ViewWidthPx - AxisPadPx - EndPadPx;
            // The share is the pointer's place across the drawable axis, past the rail and
            // padding, in 0..1 of its width.
            double share = (xPx - RailWidthPx - AxisPadPx) / axisWidthPx;
            if (RangeWithEndAt(range, Collapsed(), moment, share, right) is not { } moved)
                return;
            _viewRangeAtGrab = moved;
            _pixelsPerSecond = FitPixelsPerSecond;
            _scrollX = 0;
            // Holding auto-scroll stops the view from scrolling straight after the jump until the
            // pointer leaves the edge zone.
            _autoScrollHeld = true;
        }

        /// <summary>
        /// The presentation range that puts <paramref name="moment"/> at
        /// <paramref name="share"/> of the ruler's width (0 left edge, 1 right):
        /// only the edge being dragged moves, the other stays. Computed in
        /// warped time because the pause cuts are drawn stretched. Null when
        /// the share or the moment leaves no room for the range.
        /// </summary>
        internal static (double Start, double End)? RangeWithEndAt(
            (double Start, double End) range, IReadOnlyList<(double Start, double End)> collapsed,
            double moment, double share, bool right)
        {
            // Both range ends and the moment go through the same warp so the share is measured
            // against the stretched pause cuts the ruler draws.
            double low = WarpFor(collapsed, range.Start);
            double high = WarpFor(collapsed, range.End);
            double warped = WarpFor(collapsed, moment);
            if (right)
            {
                // Below 1% of the width the divide would blow the range out toward infinity, and a
                // moment at or left of the fixed start leaves no room, so both give null.
                if (share <= 0.01 || warped <= low)
                    return null;
                // Solving low + (warped - low) / share: with low 0, warped 8 and share 0.8, the
                // new warped end is 10, so the moment lands at 80% of the ruler.
                return (range.Start, UnwarpFor(collapsed, low + (warped - low) / share));
            }
            if (share >= 0.99 || warped >= high)
                return null;
            // This mirrors the right case with the start as the free end: with high 10, warped 4
            // and share 0.5, the new warped start is -2.
            return (UnwarpFor(collapsed, high - (high - warped) / (1 - share)), range.End);
        }

        /// <summary>Whether the drag scrolls the view to the left.</summary>
        private bool AutoScrollLeft => _drag == DragMode.TrimLeft;

        /// <summary>
        /// How far past the edge the pointer is pushing, scaled 0..1.5; the
        /// left edge is the rail's rather than the canvas's own.
        /// </summary>
        private double AutoScrollDepth(Point point)
        {
            bool left = AutoScrollLeft;
            // Positive means the pointer is inside or beyond the edge zone: the left zone starts
            // at the rail's edge, the right zone ends at the canvas's edge.
            double pushPx = left
                ? RailWidthPx + AutoScrollFramePx - point.X
                : point.X - (_canvas.Bounds.Width - AutoScrollFramePx);
            // Dividing by the zone width gives 1 at the edge itself, and the cap at 1.5 limits
            // speed far past it.
            return Math.Clamp(pushPx / AutoScrollFramePx, 0, 1.5);
        }

        private void UpdateAutoScroll(Point point)
        {
            if (!AutoScrollAllowed || AutoScrollDepth(point) <= 0)
            {
                _autoScrollHeld = false;
                StopAutoScroll();
                return;
            }
            // While held, the timer is not started even though the pointer is pushing at the edge.
            if (_autoScrollHeld)
                return;
            if (_autoScrollTimer is null)
            {
                _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
                _autoScrollTimer.Tick += (_, _) => AutoScrollTick();
            }
            if (_autoScrollTimer.IsEnabled)
                return;
            // The clock is reset at start so the first tick does not count time spent while the
            // timer was stopped.
            _autoScrollAtMs = Environment.TickCount64;
            _autoScrollTimer.Start();
        }

        private void StopAutoScroll() => _autoScrollTimer?.Stop();

        private void AutoScrollTick()
        {
            if (!AutoScrollAllowed || _viewRangeAtGrab is not (var start, var end))
            {
                StopAutoScroll();
                return;
            }
            long now = Environment.TickCount64;
            // A stalled dispatcher would otherwise deliver one huge jump, so the elapsed time is
            // capped at a tenth of a second; a negative gap counts as zero.
            double seconds = Math.Clamp((now - _autoScrollAtMs) / 1000d, 0, AutoScrollDwellCapSeconds);
            _autoScrollAtMs = now;
            // Scroll speed scales with push depth and the current range width, at least one second
            // of width: at depth 1 over a 20 s range with a 16 ms tick, the step is 1 * 20 * 1 *
            // 0.016 = 0.32 s.
            double step = AutoScrollDepth(_lastDragPoint) * Math.Max(1, end - start)
                * AutoScrollSpeed * seconds;
            // The dragged end moves; the other does not.
            if (AutoScrollLeft)
            {
                double newStart = Math.Max(start - step, AutoScrollLimit());
                // Once the limit is reached, the range stays fixed and no redraw follows.
                if (newStart >= start) return;
                _viewRangeAtGrab = (newStart, end);
            }
            else
            {
                double newEnd = Math.Min(end + step, AutoScrollLimit());
                if (newEnd <= end) return;
                _viewRangeAtGrab = (start, newEnd);
            }
            // Refitting the scale to the widened range and resetting scroll keeps the whole range
            // in view, and re-dragging moves the trim with it.
            _pixelsPerSecond = FitPixelsPerSecond;
            _scrollX = 0;
            DragTo(_lastDragPoint);
        }

        private double AutoScrollLimit()
        {
            // A trim cannot scroll further than its drag cage or the action domain allow; other
            // drags have no limit.
            if (_drag == DragMode.TrimRight && _dragLead is not null)
            {
                // A trim scrolls no further than its drag cage and the action allow.
                (double cageStart, double cageEnd) = TimelineKeying.DragCage(_dragLead, _host.GetPauses());
                return Math.Min(cageEnd, ActionDomain().Item2);
            }
            if (_drag == DragMode.TrimLeft && _dragLead is not null)
            {
                (double cageStart, double cageEnd) = TimelineKeying.DragCage(_dragLead, _host.GetPauses());
                return Math.Max(cageStart, ActionDomain().Item1);
            }
            return double.PositiveInfinity;
        }
    }
}
