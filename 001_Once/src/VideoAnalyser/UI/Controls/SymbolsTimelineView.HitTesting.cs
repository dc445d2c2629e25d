using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls
{
    internal sealed partial class SymbolsTimelineView : UserControl
    {
        /// <summary>
        /// The cursor is created on first use and reused afterwards.
        /// </summary>
        private static Cursor ResizeCursor => _resizeCursor ??= new Cursor(StandardCursorType.SizeWestEast);

        /// <summary>
        /// Whether a plain (non-ctrl) press lands in the rows area: right of
        /// the rail, inside the canvas, below the ruler and outside the speed
        /// band. Only on timelines that show pauses in their ruler.
        /// </summary>
        private bool PlainPressInRows(Point point, bool ctrl) =>
            Options.PauseInRuler && !ctrl && point.X >= RailWidthPx
            && point.X <= _canvas.Bounds.Width && point.Y >= RulerHeightPx
            && !InSpeedBand(point.Y);

        /// <summary>
        /// Whether xPx lies over an open (not collapsed) pause. Always false
        /// where pauses are not shown in the ruler.
        /// </summary>
        private bool InOpenPause(double xPx, PauseTimeline pauses)
        {
            if (!Options.PauseInRuler)
            {
                return false;
            }
            foreach (var pause in ShownPauses(pauses))
            {
                if (Options.PauseCollapsed?.Invoke(pause) == true)
                {
                    continue;
                }
                // A pause's start in presentation time is its video instant at offset 0 within the
                // pause. Its end adds the pause duration.
                var pauseStart = pauses.ToPresentation(new TimelineTime(pause.Video, 0));
                // Both ends are inclusive, so a point exactly on a boundary counts as inside the
                // pause.
                if (xPx >= TimeToX(pauseStart) && xPx <= TimeToX(pauseStart + pause.Duration))
                {
                    return true;
                }
            }
            return false;
        }

        private bool StartPauseScrub(Point point, bool scrubs)
        {
            if (!scrubs)
            {
                return false;
            }
            _drag = DragMode.Scrub;
            ScrubTo(ScrubTimeAt(point.X), false);
            return true;
        }

        private static bool AddsToSelection(KeyModifiers modifiers) =>
            modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Meta);

        /// <summary>
        /// A clip's edge grips: -1 = left grip, +1 = right grip, 0 = neither.
        /// A clip no wider than 21 px shows none.
        /// </summary>
        private static int GripAt(double clipLeftPx, double clipRightPx, double xPx)
        {
            // 21 px leaves room for two 7 px grips and a middle at least 7 px wide, so the two
            // grip zones can never overlap.
            if (clipRightPx - clipLeftPx <= 21)
            {
                return 0;
            }
            // On a clip wider than 21 px, at most one of the two 7 px zones can contain xPx. The
            // order of the checks only matters for points left of the clip.
            if (xPx - clipLeftPx <= 7)
            {
                return -1;
            }
            if (clipRightPx - xPx <= 7)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Where in a row a press is: trim either end, adjust an intro/outro
        /// boundary, or move. Trim-only rows have no intro and outro edges.
        /// </summary>
        private DragMode ClipPartAt(Row row, double xPx)
        {
            var clipLeft = TimeToX(row.PresentationStart);
            var clipRight = TimeToX(row.PresentationEnd);
            if (CutEndGrips)
            {
                // With CutEndGrips set, grips are measured from the visible part of the clip, so a
                // clip running past the rail or the canvas still shows grips at the edges the user
                // can see.
                clipLeft = Math.Max(clipLeft, RailWidthPx);
                clipRight = Math.Min(clipRight, _canvas.Bounds.Width);
            }
            if (TrimOnly(row.Symbol))
            {
                return TrimPartOf(clipLeft, clipRight, xPx);
            }
            var (introSeconds, outroSeconds) = EdgeParts(row);
            return ClipPartOf(clipLeft, clipRight, introSeconds * _pixelsPerSecond,
                outroSeconds * _pixelsPerSecond, xPx);
        }

        /// <summary>
        /// Where a press sits on a timing clip: trim at an end, the intro or
        /// outro boundary, or move. Narrow clips always move.
        /// </summary>
        internal static DragMode ClipPartOf(double clipLeftPx, double clipRightPx, double introPx, double outroPx, double xPx)
        {
            // This uses the same 21 px limit as GripAt, so a clip too narrow for grips also gets
            // no intro or outro boundary. The whole bar moves.
            if (clipRightPx - clipLeftPx <= 21)
            {
                return DragMode.Move;
            }
            switch (GripAt(clipLeftPx, clipRightPx, xPx))
            {
                case -1:
                    return DragMode.TrimLeft;
                case 1:
                    return DragMode.TrimRight;
            }
            // The boundary is clamped to sit at least 7 px inside either end so it never lands on
            // a trim grip. On a 100..200 clip an intro of 2 px is drawn and hit at 107, not 102.
            var introX = Math.Clamp(clipLeftPx + introPx, clipLeftPx + 7, clipRightPx - 7);
            var outroX = Math.Clamp(clipRightPx - outroPx, clipLeftPx + 7, clipRightPx - 7);
            // An intro or outro under 1 px has no boundary to grab. Otherwise a zero-length part
            // would shadow the move area right next to the grip.
            var overIntro = introPx >= 1 && Math.Abs(xPx - introX) <= 4;
            var overOutro = outroPx >= 1 && Math.Abs(xPx - outroX) <= 4;
            if (overIntro && overOutro)
            {
                // When both boundaries are within 4 px, the side of the intro boundary decides.
                // Left of it picks the intro, anything else picks the outro. With introX 110 and
                // outroX 112, a press at 109 is IntroEdge and one at 111 is OutroEdge.
                return xPx < introX ? DragMode.IntroEdge : DragMode.OutroEdge;
            }
            if (overIntro)
            {
                return DragMode.IntroEdge;
            }
            if (overOutro)
            {
                return DragMode.OutroEdge;
            }
            return DragMode.Move;
        }

        /// <summary>
        /// Where a press sits on a trim-only bar: on a bar no wider than the
        /// pause dot the nearer half trims; otherwise each end trims and the
        /// middle is none.
        /// </summary>
        internal static DragMode TrimPartOf(double clipLeftPx, double clipRightPx, double xPx)
        {
            // A bar no wider than the pause dot has no middle. Each half trims its own end, so a
            // press always grabs something.
            if (clipRightPx - clipLeftPx <= PauseDotPx)
            {
                return xPx < (clipLeftPx + clipRightPx) / 2 ? DragMode.TrimLeft : DragMode.TrimRight;
            }
            // Each trim zone reaches 9 px (grip plus 2 px slack) in from its end. The right end is
            // tested first, so on a bar under 18 px wide the zones overlap and the right end wins.
            if (xPx >= clipRightPx - 7 - 2)
            {
                return DragMode.TrimRight;
            }
            if (xPx <= clipLeftPx + 7 + 2)
            {
                return DragMode.TrimLeft;
            }
            return DragMode.None;
        }

        /// <summary>
        /// The host's time control: false hides every speed affordance.
        /// </summary>
        private bool TimeControl => _host.TimeControl?.Invoke() ?? true;

        /// <summary>
        /// The ruler band under xPx — a pause or a speed segment — and its
        /// start.
        /// </summary>
        private (Guid Id, bool Pause, double Start)? BandBodyAt(PauseTimeline pauses, double xPx,
            bool skipCollapsed = false) => BandAt(xPx, BandSpans(pauses, skipCollapsed));

        /// <summary>
        /// Every ruler band — shown pauses, then speed segments when time
        /// control is on — with its pixel extent and start. Collapsed pauses
        /// are left out when skipCollapsed is set.
        /// </summary>
        private List<(Guid Id, bool Pause, double X0, double X1, double Start)> BandSpans(
            PauseTimeline pauses, bool skipCollapsed)
        {
            var spans = new List<(Guid Id, bool Pause, double X0, double X1, double Start)>();
            foreach (var pause in ShownPauses(pauses))
            {
                if (skipCollapsed && Options.PauseCollapsed?.Invoke(pause) == true)
                {
                    continue;
                }
                var pauseStart = pauses.ToPresentation(new TimelineTime(pause.Video, 0));
                spans.Add((pause.Id, true, TimeToX(pauseStart), TimeToX(pauseStart + pause.Duration), pauseStart));
            }
            if (!TimeControl)
            {
                return spans;
            }
            foreach (var segment in ShownSegments(pauses))
            {
                var (start, end) = Bands.Extent(pauses, segment);
                spans.Add((segment.Id, false, TimeToX(start), TimeToX(end), start));
            }
            return spans;
        }

        /// <summary>
        /// The first hit over the ruler spans, pauses before speed segments:
        /// a pause reaches 2 px before its start and 4 px past its end, a
        /// segment covers its extent, both ends inclusive. The earlier span
        /// wins a tie.
        /// </summary>
        internal static (Guid Id, bool Pause, double Start)? BandAt(
            double xPx, IReadOnlyList<(Guid Id, bool Pause, double X0, double X1, double Start)> bands)
        {
            foreach (var band in bands)
            {
                // All pauses are searched before any segment, so a pause wins even when a segment
                // comes earlier in the list. Its reach is uneven: 2 px before the start and 4 px
                // past the end, the side its end grip sits on.
                if (band.Pause && xPx >= band.X0 - 2 && xPx <= band.X1 + 4)
                {
                    return (band.Id, true, band.Start);
                }
            }
            foreach (var band in bands)
            {
                // Segments get no slack. A point just outside a segment and outside every pause's
                // reach returns null.
                if (!band.Pause && xPx >= band.X0 && xPx <= band.X1)
                {
                    return (band.Id, false, band.Start);
                }
            }
            return null;
        }

        /// <summary>
        /// The nearest ruler edge grip under xPx: a speed segment's left or
        /// right edge, or an open pause's end.
        /// </summary>
        private (DragMode Kind, Guid Id)? BandGripAt(PauseTimeline pauses, double xPx)
        {
            (double Distance, bool Over, DragMode Mode, Guid Id)? grip = null;
            void Offer(double edgePx, bool over, DragMode mode, Guid id)
            {
                var distance = Math.Abs(xPx - edgePx);
                // The nearest grip wins; on a tie a grip the pointer is over
                // replaces one it isn't.
                if (grip != null && (distance > grip.Value.Distance
                    || (distance == grip.Value.Distance && (!over || grip.Value.Over))))
                {
                    return;
                }
                grip = (distance, over, mode, id);
            }
            // With time control off no segment grips are offered, and only pause ends can be
            // grabbed.
            foreach (var segment in TimeControl ? ShownSegments(pauses) : Array.Empty<SpeedSegment>())
            {
                var (start, end) = Bands.Extent(pauses, segment);
                var left = TimeToX(start);
                var right = TimeToX(end);
                // Each visible edge reaches 9 px into the span and 4 px outside it.
                if (left >= RailWidthPx && xPx >= left - 4 && xPx <= left + 7 + 2)
                {
                    Offer(left, xPx >= left, DragMode.SegmentTrimLeft, segment.Id);
                }
                if (right <= _canvas.Bounds.Width + 0.5 && xPx >= right - 7 - 2 && xPx <= right + 4)
                {
                    Offer(right, xPx <= right, DragMode.SegmentTrimRight, segment.Id);
                }
            }
            foreach (var pause in ShownPauses(pauses))
            {
                if (Options.PauseCollapsed?.Invoke(pause) == true)
                {
                    continue;
                }
                var end = TimeToX(pauses.ToPresentation(new TimelineTime(pause.Video, 0)) + pause.Duration);
                // Collapsed pauses are skipped above, so only open pause ends compete here, after
                // all segment edges.
                if (end <= _canvas.Bounds.Width + 0.5 && xPx >= end - 7 - 2 && xPx <= end + 4)
                {
                    Offer(end, xPx <= end, DragMode.PauseResize, pause.Id);
                }
            }
            return grip == null ? null : (grip.Value.Mode, grip.Value.Id);
        }

        /// <summary>
        /// Shortens a pause to the symbols it hosts, as one undo entry, and
        /// selects it. Does nothing when the host cannot set durations or no
        /// shorter length applies.
        /// </summary>
        private void ShortenPauseToHosts(Once.Drawing.Timeline.PauseTimeline pauses, Once.Drawing.Timeline.PauseInterval pause)
        {
            var setDuration = _host.PauseSetDuration;
            if (setDuration == null)
            {
                return;
            }
            var hostWindows = _host.GetSymbols().Where(s => pauses.HostOf(s)?.Id == pause.Id)
                .Select(s => s.Window);
            // A null result means there is nothing to shorten, and nothing is captured or pushed
            // to undo.
            if (ShortenedPauseLength(pause.Duration, hostWindows) is not { } length)
            {
                return;
            }
            // The state is captured before the duration changes and pushed after, so the single
            // undo entry restores the old length.
            var before = _host.CaptureState();
            setDuration(pause.Id, length);
            _host.PushUndo("shorten pause", before, false);
            SelectedBandId = pause.Id;
            // The pause length moves every later presentation time, so the view range is synced
            // before the redraw.
            SyncViewRange();
            RequestRedraw();
        }

        /// <summary>
        /// The shortest pause length that still covers every host window's
        /// end, at least MinDurationSeconds; null when no window shares the
        /// pause, a window is pinned to its end, or the length is not shorter
        /// than the current duration.
        /// </summary>
        internal static double? ShortenedPauseLength(double duration, IEnumerable<TimelineWindow> hostWindows)
        {
            var need = 0d;
            var any = false;
            foreach (var window in hostWindows)
            {
                // A window pinned to the pause end would follow any new length, so no shorter
                // length can be computed and the pause is left alone.
                if (window.IsToPinned)
                {
                    return null;
                }
                // Each window's To.Pause is its end measured inside the pause. The longest end is
                // the least length that keeps every window.
                need = Math.Max(need, window.To.Pause);
                any = true;
            }
            need = Math.Max(need, MinDurationSeconds);
            // The 1e-6 margin stops float noise from producing an "equal" length. With windows
            // ending at 1.2 and 0.8 in a 3 s pause the result is max(1.2, MinDurationSeconds).
            // With no windows the result is null even if the minimum is shorter.
            return any && need < duration - 1e-6 ? need : null;
        }

        /// <summary>
        /// The open pause whose end lies nearest xPx, within 4 px and inside
        /// the canvas.
        /// </summary>
        private Guid? PauseBorderAt(PauseTimeline pauses, double xPx)
        {
            Guid? nearest = null;
            var nearestDistance = double.MaxValue;
            foreach (var pause in ShownPauses(pauses))
            {
                if (Options.PauseCollapsed?.Invoke(pause) == true)
                {
                    continue;
                }
                var end = TimeToX(pauses.ToPresentation(new TimelineTime(pause.Video, 0)) + pause.Duration);
                // Ends past the canvas edge (with 0.5 px tolerance) cannot be grabbed.
                if (end > _canvas.Bounds.Width + 0.5)
                {
                    continue;
                }
                var distance = Math.Abs(xPx - end);
                // The comparison is strict, so on equal distance the pause listed first keeps the
                // hit.
                if (distance <= 4 && distance < nearestDistance)
                {
                    nearest = pause.Id;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        /// <summary>
        /// The end grips of the open pauses visible between the rail and the
        /// canvas edge.
        /// </summary>
        private List<(Guid Id, double X)> RulerGrips(PauseTimeline pauses) =>
            ShownPauses(pauses)
                .Where(pause => Options.PauseCollapsed?.Invoke(pause) != true)
                .Select(pause => (pause.Id, X: TimeToX(pauses.ToPresentation(new TimelineTime(pause.Video, 0)) + pause.Duration)))
                .Where(grip => grip.X >= RailWidthPx && grip.X <= _canvas.Bounds.Width + 0.5)
                .ToList();

        /// <summary>
        /// Whether the point is over something in the row: a key, an
        /// effect's clip, or the symbol's clip bar.
        /// </summary>
        private bool ItemUnder(Row row, int rowIndex, Point point, PauseTimeline pauses, bool ctrl = false)
        {
            if (KeyUnder(row, rowIndex, point))
            {
                return true;
            }
            // This is 2 px of slack converted to seconds. At 100 px per second it is 0.02 s on
            // each end of the clip.
            var slack = 2 / _pixelsPerSecond;
            var time = XToTime(point.X);
            var effect = row.Effect;
            if (effect != null)
            {
                var layout = LayoutAt(rowIndex);
                var clipTop = RowTop(rowIndex) + layout.ClipTop;
                // An effect row hits only within its drawn clip height. Outside it the answer is
                // false even over a key-free bar, and the symbol check below is never reached.
                if (point.Y < clipTop || point.Y > clipTop + layout.ClipHeight)
                {
                    return false;
                }
                // An effect with no windows is treated as one clip spanning the whole row, with 1
                // px of horizontal slack.
                if (effect.VisibilityWindows.Count == 0)
                {
                    return point.X >= TimeToX(row.PresentationStart) - 1 && point.X <= TimeToX(row.PresentationEnd) + 1;
                }
                foreach (var window in effect.VisibilityWindows)
                {
                    var (left, right, _, _) = EffectClipExtent(window, row.Symbol, pauses, row.PresentationEnd);
                    if (point.X >= left - 1 && point.X <= right + 1)
                    {
                        return true;
                    }
                }
                return false;
            }
            return row.IsSymbol && ClipBandHit(rowIndex, point, pauses, ctrl)
                && time >= row.PresentationStart - slack && time <= row.PresentationEnd + slack;
        }

        /// <summary>
        /// Whether xPx is on an edge grip of the effect clip under it.
        /// Grouped effects have none.
        /// </summary>
        private bool EffectGripUnder(Row row, DrawingEffectBase effect, PauseTimeline pauses, double xPx)
        {
            bool OnGrip(double clipLeftPx, double clipRightPx) => GripAt(clipLeftPx, clipRightPx, xPx) != 0;
            bool Under(double clipLeftPx, double clipRightPx) => xPx >= clipLeftPx - 1 && xPx <= clipRightPx + 1;
            // Grouped effects never show grips, so they can only be moved, not trimmed.
            if (InGroup(effect))
            {
                return false;
            }
            var windows = effect.VisibilityWindows;
            if (windows.Count == 0)
            {
                var left = TimeToX(row.PresentationStart);
                var right = TimeToX(row.PresentationEnd);
                return Under(left, right) && OnGrip(left, right);
            }
            foreach (var window in windows)
            {
                var (left, right, _, _) = EffectClipExtent(window, row.Symbol, pauses, row.PresentationEnd);
                // The first window under the pointer decides. A grip on a later, overlapping
                // window is not looked at.
                if (Under(left, right))
                {
                    return OnGrip(left, right);
                }
            }
            return false;
        }

        /// <summary>
        /// Shows the resize cursor over any grip the pointer can drag — in the
        /// speed band, the ruler or the rows — and updates the speed hover.
        /// </summary>
        private void UpdateHoverCursor(Point point, List<Row> rows = null, bool speedHover = false, bool ctrl = false)
        {
            var resize = false;
            (Guid Id, int Row)? hover = null;
            var pauses = _host.GetPauses();
            if (InSpeedBand(point.Y))
            {
                var grips = RulerGrips(pauses).Select(grip => grip.X).ToList();
                (resize, hover) = FootHoverAt(point.X, point.Y, SpeedBandTopPx, _canvas.Bounds.Height, RailWidthPx,
                    _canvas.Bounds.Width, grips, _lastHeadSpan, BandSpans(pauses, true));
            }
            else if (point.X >= RailWidthPx && point.Y >= TickStripHeightPx && point.Y < RulerHeightPx)
            {
                resize = BandGripAt(pauses, point.X) != null;
            }
            else if (point.X >= RailWidthPx && point.Y >= RulerHeightPx)
            {
                // Rows are built only when the caller passed none.
                rows ??= BuildRows(null);
                var rowIndex = RowAt(point.Y);
                var time = XToTime(point.X);
                if (rowIndex >= 0 && rowIndex < rows.Count)
                {
                    var row = rows[rowIndex];
                    // Locked rows, presses outside the clip band, and presses on a key never show
                    // the resize cursor, even over an edge.
                    if (row != null && !Locked(row) && ClipBandHit(rowIndex, point, pauses, ctrl) && !KeyUnder(row, rowIndex, point))
                    {
                        var effect = row.Effect;
                        if (effect != null)
                        {
                            resize = EffectGripUnder(row, effect, pauses, point.X);
                        }
                        else if (row.IsSymbol && time >= row.PresentationStart - 2 / _pixelsPerSecond
                            && time <= row.PresentationEnd + 2 / _pixelsPerSecond)
                        {
                            var part = ClipPartAt(row, point.X);
                            resize = part != DragMode.None && part != DragMode.Move;
                        }
                    }
                }
                var overItem = rowIndex >= 0 && rowIndex < rows.Count && ItemUnder(rows[rowIndex], rowIndex, point, pauses, ctrl);
                // The pause-border fallback applies only when pauses are not drawn in the ruler,
                // and only where no item is under the pointer.
                if (!resize && !overItem && !Options.PauseInRuler)
                {
                    resize = PauseBorderAt(pauses, point.X) != null;
                }
                if (!resize)
                {
                    resize = PauseLineScrubs(point, ctrl, pauses);
                }
            }
            var cursor = resize ? ResizeCursor : null;
            // The cursor is assigned only when it actually changes.
            if (!ReferenceEquals(_canvas.Cursor, cursor))
            {
                _canvas.Cursor = cursor;
            }
            // The speed hover is updated only when the caller asks for it and pauses are in the
            // ruler. Otherwise the previous hover stays.
            if (speedHover && Options.PauseInRuler)
            {
                SetSpeedHover(hover);
            }
        }

        private void SetSpeedHover((Guid Id, int Row)? hover)
        {
            // An unchanged hover triggers no redraw.
            if (_speedHover == hover)
            {
                return;
            }
            _speedHover = hover;
            RequestRedraw();
        }

        /// <summary>
        /// The row lookup works in scrolled content coordinates: it takes off the ruler height and
        /// adds the scroll offset. RowTop below does the inverse.
        /// </summary>
        private int RowAt(double yPx) => _rowStack.IndexAt(yPx - RulerHeightPx + _scrollY);

        private double RowTop(int row) => RulerHeightPx + _rowStack.Top(row) - _scrollY;

        /// Full default bar height.
        private RowLayout Layout => BarLayout(_rowHeightPx, _rowHeightPx);

        /// Bar geometry sized from the row's own height.
        private RowLayout LayoutAt(int row) =>
            BarLayout(_rowStack.Height(row), _rowHeightPx);

        /// The colour a bar draws in — the given colour, falling back to the
        /// default clip colour.
        internal static SKColor BarColour(SKColor? colour) => colour ?? TimelineColors.ClipBar;

        /// <summary>
        /// A bar's fill, darkened by the shade (0..1) when selected; alpha is
        /// kept.
        /// </summary>
        internal static SKColor SelectedBarFill(SKColor fill, bool selected, double shade)
        {
            if (!selected || shade <= 0)
            {
                return fill;
            }
            // Shade is capped at 1, which gives black, and values of 0 or less leave the fill
            // unchanged. A red of 200 with shade 0.25 becomes round(200 × 0.75) = 150.
            var keep = 1 - Math.Min(shade, 1);
            return new SKColor(
                (byte)Math.Round(fill.Red * keep),
                (byte)Math.Round(fill.Green * keep),
                (byte)Math.Round(fill.Blue * keep),
                fill.Alpha);
        }

        /// <summary>
        /// Whether a band draws the pause hatch: pause bands in the
        /// electronic look only.
        /// </summary>
        internal static bool HatchesPause(TimelineLook look, BandKind kind) =>
            look == TimelineLook.Electronic && kind == BandKind.Pause;

        /// <summary>
        /// Whether a bar draws its grips: on a bar wider than 21 px, always
        /// when not basic, otherwise only when hovered or selected.
        /// </summary>
        internal static bool ShowsGrips(double widthPx, bool basic, bool hovered, bool selected) =>
            widthPx > 21 && (!basic || hovered || selected);

        /// <summary>
        /// Whether a bar draws its selection tick: a selected basic bar.
        /// </summary>
        internal static bool ShowsSelectedTick(bool basic, bool selected) => basic && selected;

        /// The selection tick's rect at a mid-line.
        internal static SKRect SelectedTick(float midY) =>
            new(1, midY - 5, 3, midY + 5);

        /// The bar outline colour by selection, tracking state and hover;
        /// only non-basic bars show selection and hover.
        internal static SKColor OutlineColour(bool tracking, bool selected, bool hovered, bool basic = false)
        {
            if (selected && !basic)
            {
                return SKColors.White;
            }
            if (hovered && !basic)
            {
                return tracking ? TimelineColors.TrackingOutlineHover : TimelineColors.ClipOutlineHover;
            }
            return tracking ? TimelineColors.TrackingOutline : TimelineColors.ClipOutline;
        }

        /// <summary>
        /// Whether a selected bar draws the data box rim, as the options ask.
        /// </summary>
        internal static bool DataBoxOutlined(bool selected, TimelineViewOptions options) =>
            selected && options.DataBoxRim;

        /// <summary>
        /// The parts of a [x0, x1] bar that overlap the given boxes (x
        /// extents).
        /// </summary>
        internal static List<(double X0, double X1)> InPauseParts(double x0, double x1,
            IReadOnlyList<(double X0, double X1)> boxes)
        {
            var parts = new List<(double X0, double X1)>();
            foreach (var (boxX0, boxX1) in boxes)
            {
                var overlapX0 = Math.Max(x0, boxX0);
                var overlapX1 = Math.Min(x1, boxX1);
                // The comparison is strict, so a box that only touches the bar's edge adds no
                // part. Overlapping boxes can yield overlapping parts.
                if (overlapX0 < overlapX1)
                {
                    parts.Add((overlapX0, overlapX1));
                }
            }
            return parts;
        }

        /// <summary>
        /// The open pause bands still visible right of the rail. Empty when
        /// the host does not draw pauses in the ruler.
        /// </summary>
        internal static List<BandSnap> OpenPauseEdges(bool pauseInRuler,
            IEnumerable<BandSnap> bands, double railPx) =>
            pauseInRuler
                ? bands.Where(band => band.Kind == BandKind.Pause && !band.Collapsed
                    && Math.Max(railPx, band.X0) < band.X1).ToList()
                : new List<BandSnap>();

        /// <summary>
        /// Whether a pause's edges draw over grips: when it is selected or
        /// hovered.
        /// </summary>
        internal static bool PauseEdgesUnderGrips(bool selected, bool hovered) =>
            selected || hovered;

        /// <summary>
        /// Clips everything drawn after this call to outside the given
        /// rounded boxes.
        /// </summary>
        internal static void ClipOutDataBoxes(SKCanvas canvas, IEnumerable<SKRect> boxes)
        {
            foreach (var box in boxes)
            {
                using var round = new SKRoundRect(box, 6, 6);
                // Each Difference clip cuts one more box out of the current clip. The cut lasts
                // until the caller restores the canvas.
                canvas.ClipRoundRect(round, SKClipOperation.Difference, true);
            }
        }

        /// <summary>
        /// Draws every open pause's end grip and start line over a bar,
        /// clipped to the bar's rounded rect; the end only inside the canvas,
        /// the start only right of the rail. Selected pauses use their own
        /// colour.
        /// </summary>
        internal static void DrawPauseEdgesOver(SKCanvas canvas, SKPaint paint, SKRect bar,
            float cornerPx, IReadOnlyList<BandSnap> openPauses, double railPx, double widthPx)
        {
            // Save and Restore scope the rounded clip to this method. The round rect can be
            // disposed once the clip has been applied.
            canvas.Save();
            using (var round = new SKRoundRect(bar, cornerPx, cornerPx))
            {
                canvas.ClipRoundRect(round, SKClipOperation.Intersect, antialias: true);
            }
            foreach (var band in openPauses)
            {
                paint.Color = band.Selected ? TimelineColors.StripPauseGripRowsSelected : TimelineColors.StripPauseGripRows;
                // The 0.5 px tolerance keeps an end sitting exactly on the canvas edge drawable.
                if (band.X1 <= widthPx + 0.5)
                {
                    canvas.DrawRect(PauseGrip(band.X1, bar.Top, bar.Bottom), paint);
                }
                if (band.X0 >= railPx)
                {
                    canvas.DrawRect(PauseStartLine(band.X0, bar.Top, bar.Bottom), paint);
                }
            }
            canvas.Restore();
        }

        /// Rounds a y to a whole device pixel under the given scale and
        /// translation, when asked to.
        internal static float WholePixelY(float y, bool whole, float scaleY, float transY) =>
            whole && scaleY > 0 ? (MathF.Round(y * scaleY + transY) - transY) / scaleY : y;

        /// The device-aligned row midline.
        internal static float RowMidY(float top, float rowHeight, float offset,
            bool whole, float scaleY, float transY) =>
            WholePixelY(top + rowHeight / 2 + offset, whole, scaleY, transY);

        /// <summary>Whether a row is shorter than full height by more than
        /// 0.5 px.</summary>
        internal static bool RowShrunk(double fullRowPx, double rowHeightPx) =>
            fullRowPx - rowHeightPx > 0.5;

        /// <summary>
        /// A shrunk row's clip bar: the full bar height scaled by the row's
        /// share of the full row height, centred in the row; null when it is
        /// under half a pixel tall or has no width.
        /// </summary>
        internal static SKRect? ShrunkBar(double x0, double x1, double rowTop, double rowHeight,
            double fullRowHeight, RowLayout full)
        {
            // The row's share of the full height is clamped to 0..1, so the bar never grows past
            // full size. With a full row of 60, a clip of 20 and a row of 30, the bar is 10 tall
            // with its top 10 px below the row top. A full height of 0 or less gives no bar.
            var barHeight = fullRowHeight > 0
                ? full.ClipHeight * Math.Clamp(rowHeight / fullRowHeight, 0, 1)
                : 0;
            if (barHeight < 0.5 || x1 <= x0)
            {
                return null;
            }
            var top = rowTop + (rowHeight - barHeight) / 2;
            return new SKRect((float)x0, (float)top, (float)x1, (float)(top + barHeight));
        }

        /// <summary>
        /// Bar geometry for a row height: rows shorter than full use the low
        /// bar height, full rows the standard one.
        /// </summary>
        private RowLayout BarLayout(double rowHeight, double fullHeight) =>
            RowLayout.For(rowHeight, rowHeight < fullHeight ? Options.Layout.LowBarHeightPx : Options.Layout.BarHeightPx);

        private double RowHeightOf(Row row)
        {
            if (!row.IsSymbol)
            {
                return _rowHeightPx;
            }
            // The host's row share scales the low or full height. Without a share the row keeps
            // the whole height.
            return RowHeightOf(row.Symbol) * (Options.RowShare?.Invoke(row.Symbol) ?? 1);
        }

        /// <summary>
        /// One symbol row's height: the full row height, or the low row
        /// height (never more than full) when the host marks the row low.
        /// </summary>
        internal double RowHeightOf(DrawingSymbol symbol) =>
            (Options.LowRow?.Invoke(symbol) ?? false)
                ? Math.Min(Options.Layout.LowRowHeightPx, _rowHeightPx)
                : _rowHeightPx;

        /// <summary>Whether a row shows its keys: always on track rows,
        /// otherwise as its row height allows.</summary>
        private bool KeysShownOn(Row row)
        {
            if (row.Track != null)
            {
                return true;
            }
            // A non-track row shows keys only if its possibly shrunk height leaves room for them
            // in the layout.
            return RowLayout.For(RowHeightOf(row)).KeysShown;
        }

        /// <summary>
        /// Whether the point's y is within the row's clip band. A full-size
        /// row hits only its drawn bar. A shrunk row hits its whole height,
        /// except over an open pause without ctrl, where its bar hits with
        /// 2 px of slack.
        /// </summary>
        private bool ClipBandHit(int rowIndex, Point point, PauseTimeline pauses, bool ctrl = false)
        {
            var rowTop = RowTop(rowIndex);
            var rowHeight = _rowStack.Height(rowIndex);
            var shrunk = rowHeight < _rowHeightPx;
            // Ctrl bypasses the pause exception, so a ctrl press on a shrunk row hits its whole
            // height even over an open pause.
            if (shrunk && (ctrl || !InOpenPause(point.X, pauses)))
            {
                return point.Y >= rowTop && point.Y <= rowTop + rowHeight;
            }
            var layout = BarLayout(rowHeight, _rowHeightPx);
            // Only shrunk rows over an open pause get the 2 px slack. Full rows must hit the bar
            // exactly.
            var slack = shrunk ? 2d : 0;
            return point.Y >= rowTop + layout.ClipTop - slack
                && point.Y <= rowTop + layout.ClipTop + layout.ClipHeight + slack;
        }
    }
}
