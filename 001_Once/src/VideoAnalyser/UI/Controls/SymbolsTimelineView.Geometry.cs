/*
 * Provides the geometry behind a timeline control: hit-testing pause bands and ruler segment
 * edges, placing the playhead head, speed labels and their backings, and converting between
 * presentation time and pixels. Pauses can collapse into fixed-width dots. Their intervals come
 * from a cache that is rebuilt only when the pause timeline or the collapse flags change, and the
 * warp and axis functions walk that sorted list. Instance methods handle zoom, horizontal scroll
 * and the vertical row window. RequestRedraw recomputes the collapsed intervals, rebuilds the
 * rows, applies any pending reveal, updates the timecode and invalidates the canvas.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Once.Drawing;
using Once.Drawing.Timeline;
using Avalonia.Skia;
using Once.CoachBoard;
using Once.CoachBoard.UI.Helper;
using Once.VideoAnalyser.UI.Dialogs;
using SkiaSharp;
using StorageInterfaces;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
    /// <summary>
    /// Classifies a press on the foot area. A resize grip wins outright. Otherwise the press must
    /// hit the seek part over a band whose second element is true, or it counts as outside. The
    /// returned kind then says whether the press was near the playhead.
    /// </summary>
    internal static (PauseBandPress Kind, Guid Id) PauseBandPressAt(double xPx, double yPx, double topPx, double bottomPx, double railPx, double widthPx, IEnumerable<double> pauseEndXs, (double X0, double X1)? head, IReadOnlyList<(Guid Id, bool Solo, double X0, double X1, double MidY)> bands)
    {
        var part = FootPartAt(xPx, yPx, topPx, bottomPx, railPx, widthPx, pauseEndXs, head, bands).Part;
        if (part == FootPart.Resize)
            return (PauseBandPress.Resize, Guid.Empty);
        (Guid Id, bool Solo, double X0) band;
        if (part == FootPart.Seek && BandAt(xPx, bands) is { Item2: true } at)
            band = at;
        else
            return (PauseBandPress.Outside, Guid.Empty);
        // Allows 4px of slack on each side of the playhead head. With a head at (100, 102), a
        // press at 105 gives Playhead and a press at 107 gives Others.
        var kind = head is { } playhead && xPx >= playhead.X0 - 4 && xPx <= playhead.X1 + 4
            ? PauseBandPress.Playhead : PauseBandPress.Others;
        return (kind, band.Id);
    }

    /// <summary>
    /// A press on a pause selects it only when a pause id was captured and the pointer did not
    /// drag.
    /// </summary>
    internal static bool PauseClickSelects(Guid pressedPause, bool dragged) => pressedPause != Guid.Empty && !dragged;

    /// <summary>
    /// Returns the segment edge nearest the pointer within its grab zone. The zone reaches outPx
    /// outside the edge and inward by min(inPx, length × inShare). Left edges only count when they
    /// sit right of the rail, and right edges only when they are inside the width.
    /// </summary>
    internal static (Guid Id, bool Right)? RulerSegmentGrip(double xPx, IEnumerable<(Guid Id, double X0, double X1)> segments, double railPx, double widthPx, double outPx, double inPx, double inShare)
    {
        (double Gap, bool Over, Guid Id, bool Right)? best = null;
        // Keeps the smallest gap. On a tie, a new edge replaces the current best only if the
        // pointer is over the new segment and was not over the old one. With A = [0, 50], B = [50,
        // 100] and x = 52, both edges are 2px away, and B's left edge wins because the pointer is
        // inside B.
        void Offer(double edgePx, bool over, Guid id, bool right)
        {
            var gap = Math.Abs(xPx - edgePx);
            if (best is { } worse && (gap > worse.Gap || gap == worse.Gap && (!over || worse.Over)))
                return;
            best = (gap, over, id, right);
        }

        foreach (var (id, x0, x1) in segments)
        {
            // Caps the inner zone so the two grips of a short segment don't meet. With inPx 6 and
            // inShare 0.25, a 12px segment gets 3px per side.
            var inward = Math.Min(inPx, (x1 - x0) * inShare);
            if (x0 >= railPx && xPx >= x0 - outPx && xPx <= x0 + inward)
                Offer(x0, xPx >= x0, id, false);
            if (x1 <= widthPx && xPx >= x1 - inward && xPx <= x1 + outPx)
                Offer(x1, xPx <= x1, id, true);
        }
        return best is { } win ? (win.Id, win.Right) : null;
    }

    /// <summary>
    /// A segment drag arms only after the pointer travels 4px in either direction.
    /// </summary>
    internal static bool SegmentDragArmed(double pressX, double xPx) => Math.Abs(xPx - pressX) >= 4;

    /// <summary>
    /// Moves the start by the pointer's travel in video time. Grab 10, press 12 and pointer 15 give
    /// 13.
    /// </summary>
    internal static double SegmentDragStart(double videoAtGrab, double videoAtPress, double videoAtPointer) => videoAtGrab + (videoAtPointer - videoAtPress);

    /// <summary>
    /// grabDx is the offset between pointer and edge at press time, so the edge follows the pointer
    /// without jumping.
    /// </summary>
    internal static double RulerResizeEndX(double pointerX, double grabDx) => pointerX - grabDx;

    /// <summary>
    /// Centers a head of label + 10px on the playhead and keeps it 1px inside the rail and the
    /// right edge. The Max call stops the clamp range from inverting when the view is narrower than
    /// the head. A 40px label gives a 50px head, and a playhead at 30 with the rail at 20 yields
    /// left 21.
    /// </summary>
    internal static (double Left, double Label) PlayheadHead(double playheadX, double labelPx, double railPx, double widthPx)
    {
        var width = labelPx + 10;
        return (Math.Clamp(playheadX - width / 2, railPx + 1, Math.Max(railPx + 1, widthPx - width - 1)), width);
    }

    /// <summary>
    /// Row lines are 1px wide and snapped to a whole pixel, while the playhead line is 2px wide
    /// around the unrounded x.
    /// </summary>
    internal static (double X0, double X1) RowLineSpan(double playheadX) => (Math.Round(playheadX), Math.Round(playheadX) + 1);
    internal static (double X0, double X1) PlayheadLineSpan(double playheadX) => (playheadX - 1, playheadX + 1);

    /// <summary>
    /// Puts the text's right edge 6px inside a visible segment end, or 3px from the view edge when
    /// the end is off screen. Returns null when the text's left edge would fall within 3px of the
    /// segment start or the rail. For x0 100, x1 200 and 50px of text, the right edge is 194 and
    /// the left edge is 144 ≥ 103, so it fits.
    /// </summary>
    internal static double? ProgressTextRight(double x0, double x1, double railPx, double widthPx, double textPx)
    {
        var lastRight = x1 <= widthPx ? x1 - 3 - 3 : widthPx - 3;
        return lastRight - textPx >= Math.Max(railPx, x0) + 3 ? lastRight : null;
    }

    /// <summary>
    /// Snaps to the nearest start within snapPx, taking the first one listed on a tie, and
    /// otherwise keeps freeTime.
    /// </summary>
    internal static double SnapPauseTime(double xPx, double freeTime, IEnumerable<(double X, double Time)> starts, double snapPx)
        => starts.Where(start => Math.Abs(start.X - xPx) <= snapPx).OrderBy(start => Math.Abs(start.X - xPx)).Select(start => (double?)start.Time).FirstOrDefault() ?? freeTime;

    /// <summary>
    /// Returns the parts of [x0, x1] not covered by expanded pauses, in order. Because at keeps the
    /// farthest covered edge, overlapping pauses merge: [0, 100] with pauses [20, 30] and [25, 40]
    /// gives (0, 20) and (40, 100).
    /// </summary>
    internal static List<(double X0, double X1)> LaneSpansOutside(double x0, double x1, IEnumerable<BandSnap> bands)
    {
        var spans = new List<(double X0, double X1)>();
        var at = x0;
        foreach (var band in bands.Where(band => band.Kind == BandKind.Pause && !band.Collapsed && band.X1 > x0 && band.X0 < x1).OrderBy(band => band.X0))
        {
            if (band.X0 > at)
                spans.Add((at, band.X0));
            at = Math.Max(at, band.X1);
        }
        if (x1 > at)
            spans.Add((at, x1));
        return spans;
    }

    // The segment's own right end when its label clears the pauses there,
    // else the widest span of the segment outside them.
    internal static double? SpeedLabelRight(BandSnap segment, IEnumerable<BandSnap> bands, double railPx, double widthPx, double textPx)
    {
        var pauses = bands.Where(band => band.Kind == BandKind.Pause && !band.Collapsed).ToList();
        // Rejects the natural spot if the label overlaps any expanded pause, with the 1px margin
        // that TickLabelInPause applies.
        if (ProgressTextRight(segment.X0, segment.X1, railPx, widthPx, textPx) is { } right
            && !pauses.Exists(hole => TickLabelInPause(right - textPx, right, hole.X0, hole.X1)))
            return right;
        // The fallback spans are clipped to the visible area between rail and width, then tried
        // widest first. ProgressTextRight can still return null there if the text doesn't fit.
        var spans = LaneSpansOutside(segment.X0, segment.X1, pauses)
            .Select(span => (X0: Math.Max(railPx, span.X0), X1: Math.Min(widthPx, span.X1)))
            .Where(span => span.X1 > span.X0)
            .OrderByDescending(span => span.X1 - span.X0)
            .ToList();
        return spans.Count == 0 ? null : ProgressTextRight(spans[0].X0, spans[0].X1, railPx, widthPx, textPx);
    }

    /// <summary>
    /// Measures the label once and returns its width with the position, so the caller draws and
    /// backs it without measuring again.
    /// </summary>
    internal static (string Text, double Right, double TextPx)? SpeedLabelAt(BandSnap segment, IEnumerable<BandSnap> bands, double railPx, double widthPx, Func<string, double> measure)
    {
        var textPx = measure(segment.Label);
        return SpeedLabelRight(segment, bands, railPx, widthPx, textPx) is { } right ? (segment.Label, right, textPx) : null;
    }

    /// <summary>
    /// The line is 4px tall when selected and 3px otherwise, resting on the band bottom.
    /// </summary>
    internal static SKRect SpeedLine(double x0, double x1, double bottomPx, bool selected) => new((float)x0, (float)(bottomPx - (selected ? 4 : 3)), (float)x1, (float)bottomPx);

    /// <summary>
    /// The glow extends 2px past each end and 2px above the selected line's height.
    /// </summary>
    internal static SKRect SpeedGlow(double x0, double x1, double bottomPx) => new(
        (float)(x0 - 2),
        (float)(bottomPx - 4 - 2),
        (float)(x1 + 2),
        (float)bottomPx);

    internal static SKRect BandPlayheadLine(double headX, double top, double bottom)
    {
        var x = (float)Math.Round(headX);
        return new SKRect(x, (float)top, x + 1, (float)bottom);
    }

    /// <summary>
    /// The baseline sits 2px above the line's top. A bottom of 40 gives 35 unselected and 34
    /// selected.
    /// </summary>
    internal static double SpeedBaseline(double bottomPx, bool selected = false) => bottomPx - (selected ? 4 : 3) - 2;

    // Matting spans 8px above the baseline and 1px below it.
    internal static SKRect SpeedLabelBacking(double right, double textPx, double baselinePx)
    {
        var (left, far) = SpeedLabelSpan(right, textPx);
        return new SKRect((float)left, (float)(baselinePx - 8), (float)far, (float)(baselinePx + 1));
    }

    // Stale glow cleared over the label box: text and lift above, down to the band's bottom.
    internal static SKRect SpeedLabelBox(double right, double textPx, double bottomPx)
    {
        var (left, far) = SpeedLabelSpan(right, textPx);
        // Uses the unselected baseline, so the box top is always bottom − 15, whichever line
        // height was drawn before. A bottom of 40 gives a top of 25.
        return new SKRect(
            (float)left,
            (float)(SpeedBaseline(bottomPx) - 10),
            (float)far,
            (float)bottomPx);
    }

    /// <summary>
    /// Pads the text 2px on each side.
    /// </summary>
    internal static (double Left, double Far) SpeedLabelSpan(double right, double textPx) => (right - textPx - 2, right + 2);

    /// <summary>
    /// The grip covers the last 2px inside the pause end, and the start line covers the first 2px
    /// after the start.
    /// </summary>
    internal static SKRect PauseGrip(double x1, double top, double bottom) => new((float)(x1 - 2), (float)top, (float)x1, (float)bottom);

    internal static SKRect PauseStartLine(double x0, double top, double bottom) => new((float)x0, (float)top, (float)(x0 + 2), (float)bottom);
    /// <summary>
    /// Counts as overlapping when the label comes within 1px of either side of the pause.
    /// </summary>
    internal static bool TickLabelInPause(double labelLeft, double labelRight, double x0, double x1) => labelLeft < x1 + 1 && labelRight > x0 - 1;

    /// <summary>
    /// Right-aligns the note 4px from the view edge. Returns null when the text is empty, when it
    /// would reach within 4px of the rail, when the playhead line touches it, or when any open
    /// segment reaches into its area plus 1px.
    /// </summary>
    internal static double? RulerNoteLeft(double widthPx, double textPx, double railPx, double playheadX, IEnumerable<(double X0, double X1)> openSegments)
    {
        var left = widthPx - 4 - textPx;
        if (textPx <= 0 || left < railPx + 4)
            return null;
        var (lineX0, lineX1) = PlayheadLineSpan(playheadX);
        if (lineX1 > left - 1 && lineX0 < widthPx)
            return null;
        return openSegments.Any(segment => segment.X1 > left - 1 && segment.X0 < widthPx) ? null : left;
    }

    /// <summary>
    /// The note hides any tick label that ends less than 4px before it, and a null note hides
    /// nothing.
    /// </summary>
    internal static bool TickLabelInNote(double labelRight, double? noteLeft) => noteLeft is { } left && labelRight > left - 4;

    /// <summary>
    /// Collapsed pauses take no width when dots are off.
    /// </summary>
    private double CollapsedPausePx => !Options.PauseDots ? 0 : PauseDotPx;

    /// <summary>
    /// A null collapse predicate means no pause is collapsed. Otherwise the list comes from the
    /// cache.
    /// </summary>
    private List<(double Start, double End)> Collapsed()
    {
        var dotted = Options.PauseCollapsed;
        return dotted == null ? NoCollapsed : _collapsed.List(_host.GetPauses, dotted);
    }

    internal void InvalidateCollapsed() => _collapsed.Invalidate();

    /// <summary>
    /// Builds a key of (video, duration, collapsed) for each pause, and pauses with zero duration
    /// never collapse. The old cache is reused only when it holds the same timeline and segments
    /// instances, the same frame length and an equal key. Otherwise each collapsed pause maps to
    /// its presentation start, with elapsed 0, for its full duration.
    /// </summary>
    internal static CollapsedCache CollapsedKept(CollapsedCache cache, PauseTimeline pauses, Func<PauseInterval, bool> collapsed)
    {
        var pauses0 = pauses.Pauses;
        var now = new (double Video, double Duration, bool Collapsed)[pauses0.Count];
        for (var i = 0; i < pauses0.Count; i++)
            now[i] = (pauses0[i].Video, pauses0[i].Duration, pauses0[i].Duration > 0 && collapsed(pauses0[i]));
        if (cache is not null && ReferenceEquals(cache.Map, pauses) && ReferenceEquals(cache.Segments, pauses.Segments) && cache.FrameSeconds == pauses.FrameSeconds
            && cache.Key.AsSpan().SequenceEqual(now.AsSpan()))
            return cache;
        var collapsedList = new List<(double Start, double End)>();
        foreach (var pause in now)
            if (pause.Collapsed)
            {
                var start = pauses.ToPresentation(new TimelineTime(pause.Video, 0));
                collapsedList.Add((start, start + pause.Duration));
            }
        // The warp and axis walks stop at the first start beyond the query, so this list must stay
        // sorted.
        collapsedList.Sort((a, b) => a.Start.CompareTo(b.Start));
        return new CollapsedCache(pauses, pauses.Segments, pauses.FrameSeconds, now, collapsedList);
    }

    private double Warp(double presentation) => WarpFor(Collapsed(), presentation);

    private double Offset(double presentation) => AxisOffsetFor(Collapsed(), _pixelsPerSecond, CollapsedPausePx, presentation);

    /// <summary>
    /// Counts dotted pauses whose start lies in [ViewStart, ViewEnd).
    /// </summary>
    private int CollapsedInView()
    {
        if (!Options.PauseDots)
            return 0;
        var n = 0;
        var lowerBound = ViewStart;
        var upperBound = ViewEnd;
        foreach (var (start, _) in Collapsed())
            if (start >= lowerBound && start < upperBound)
                n++;
        return n;
    }

    /// <summary>
    /// Subtracts the collapsed time that lies before the given point, counting part of a pause when
    /// the point falls inside one. With [(10, 15), (20, 22)], 21 gives 21 − 5 − 1 = 15 and 12 gives
    /// 10.
    /// </summary>
    internal static double WarpFor(IReadOnlyList<(double Start, double End)> collapsed, double presentation)
    {
        var removed = 0.0;
        foreach (var (start, end) in collapsed)
        {
            if (presentation <= start)
                break;
            removed += Math.Min(presentation, end) - start;
        }
        return presentation - removed;
    }

    /// <summary>
    /// Maps the warped axis back to presentation time, and each collapsed pause resolves to its
    /// start. With [(10, 15), (20, 22)], axis 15 passes the first pause (warped start 10), adds 5,
    /// then stops at the second (warped start 15), so the result is 20.
    /// </summary>
    internal static double UnwarpFor(IReadOnlyList<(double Start, double End)> collapsed, double axis)
    {
        var added = 0.0;
        foreach (var (start, end) in collapsed)
        {
            if (axis <= start - added)
                break;
            added += end - start;
        }
        return axis + added;
    }

    /// <summary>
    /// Pixel offset equals uncollapsed seconds × pps plus one dot width per passed pause,
    /// interpolated across the dot inside a pause. With pps 10, dot 8 and [(10, 15)], 12.5 gives
    /// 100 + 4 = 104 and 20 gives 150 + 8 = 158.
    /// </summary>
    internal static double AxisOffsetFor(IReadOnlyList<(double Start, double End)> collapsed, double pixelsPerSecond, double collapsedPx, double presentation)
    {
        var removed = 0.0;
        var dots = 0;
        foreach (var (start, end) in collapsed)
        {
            if (presentation <= start)
                break;
            if (presentation < end)
            {
                var at = (start - removed) * pixelsPerSecond + dots * collapsedPx;
                return at + (presentation - start) / (end - start) * collapsedPx;
            }
            removed += end - start;
            dots++;
        }
        return (presentation - removed) * pixelsPerSecond + dots * collapsedPx;
    }

    /// <summary>
    /// The inverse of AxisOffsetFor. Any offset inside a dot returns that pause's start, and pps is
    /// floored above zero. With the same numbers, 104 gives 10 and 158 gives (158 − 8)/10 + 5 = 20.
    /// </summary>
    internal static double AxisTimeFor(IReadOnlyList<(double Start, double End)> collapsed, double pixelsPerSecond, double collapsedPx, double offsetPx)
    {
        var removed = 0.0;
        var dots = 0;
        pixelsPerSecond = Math.Max(MathEx.Epsilon9, pixelsPerSecond);
        foreach (var (start, end) in collapsed)
        {
            var at = (start - removed) * pixelsPerSecond + dots * collapsedPx;
            if (offsetPx <= at)
                break;
            if (offsetPx < at + collapsedPx)
                return start;
            removed += end - start;
            dots++;
        }
        return (offsetPx - dots * collapsedPx) / pixelsPerSecond + removed;
    }

    /// <summary>
    /// Strictly inside, so a time at the pause start (within 1e-6) is not treated as collapsed.
    /// </summary>
    private bool InCollapsed(double presentation)
    {
        foreach (var (start, end) in Collapsed())
            if (presentation > start + MathEx.Epsilon6 && presentation < end)
                return true;
        return false;
    }

    /// <summary>
    /// Inside the last progress pause shown in the ruler, scrubbing snaps to symbol row starts
    /// within 6px in that pause. Otherwise, with dots on, it snaps to a collapsed pause start
    /// within 5px.
    /// </summary>
    private double ScrubTimeAt(double xPx)
    {
        var time = XToTime(xPx);
        var pauses = _host.GetPauses();
        if (Options.PauseInRuler && pauses.Find(_lastProgressPauseId) is { } progress)
        {
            var pauseStart = pauses.ToPresentation(new TimelineTime(progress.Video, 0));
            var pauseEnd = pauseStart + progress.Duration;
            if (time >= pauseStart && time <= pauseEnd)
                return SnapPauseTime(xPx, time, _lastRows
                    .Where(row => row.IsSymbol && row.PresentationStart >= pauseStart && row.PresentationStart < pauseEnd)
                    .Select(row => (X: TimeToX(row.PresentationStart), Time: row.PresentationStart)), 6);
        }
        if (!Options.PauseDots)
            return time;
        foreach (var (start, _) in Collapsed())
            if (Math.Abs(TimeToX(start) - xPx) <= 5)
                return start;
        return time;
    }

    private double ClampPresentation(double presentation) => Math.Clamp(presentation, EditDomainStart, EditDomainEnd);

    /// <summary>
    /// AxisPadPx offsets the axis origin. The two functions invert each other, and XToTimeFor
    /// floors pps above zero to avoid dividing by zero.
    /// </summary>
    internal static double TimeToXFor(double viewStart, double pixelsPerSecond, double scrollXPx, double railWidthPx, double presentation) => railWidthPx + AxisPadPx + (presentation - viewStart) * pixelsPerSecond - scrollXPx;

    internal static double XToTimeFor(double viewStart, double pixelsPerSecond, double scrollXPx, double railWidthPx, double xPx) => viewStart + (xPx - railWidthPx - AxisPadPx + scrollXPx) / Math.Max(MathEx.Epsilon9, pixelsPerSecond);

    /// <summary>Playhead in presentation time (the pause-aware placement).</summary>
    private double PlayheadPresentation() => _host.GetPauses().ToPresentation(new TimelineTime(_host.GetVideoTime(), _host.GetPauseElapsed()));

    /// <summary>
    /// Leaves the view alone during drags. It records the new fit only when the zoom changes, so an
    /// unchanged fit with a user zoom is left as is.
    /// </summary>
    private void KeepInAxis()
    {
        if (_drag is not DragMode.None)
            return;
        var fit = FitPixelsPerSecond;
        if (ZoomToKeep(fit, _fitClamped, _pixelsPerSecond, Options.AllowZoom, MinZoom) is not { } zoom)
            return;
        _fitClamped = fit;
        _pixelsPerSecond = zoom;
        ClampScroll();
        RequestRedraw();
    }

    /// <summary>The zoom KeepInAxis should adopt, or null when the view already holds.</summary>
    internal static double? ZoomToKeep(double fit, double fitClamped, double pixelsPerSecond, bool allowZoom, double minZoom)
        => fit == fitClamped && (allowZoom || pixelsPerSecond == fit) ? null : allowZoom ? Math.Max(pixelsPerSecond, minZoom) : fit;

    /// <summary>
    /// Without a row count it builds rows just to count them. A row window set through options then
    /// overrides the pixel-based vertical scroll.
    /// </summary>
    private void ClampScroll(int? rows = null)
    {
        var maxX = AxisWidthPx - ViewWidthPx;
        _scrollX = Math.Clamp(_scrollX, 0, Math.Max(0, maxX));
        var count = rows ?? BuildRows(null).Count;
        _scrollY = ScrollInRows(_scrollY, _rowStack.Top(count), RowsViewportPx);
        KeepRowWindow(count);
    }

    /// <summary>
    /// With a row window, the vertical scroll follows the first visible row rather than a pixel
    /// value.
    /// </summary>
    private void KeepRowWindow(int rows)
    {
        if (Options.RowWindow?.Invoke() is not { } window)
            return;
        _rowsTop = RowsTopKept(rows, window);
        _scrollY = _rowStack.Top(_rowsTop);
    }

    /// <summary>
    /// Passes _rowsHeldFor by reference so a lapsed hold is cleared on the field.
    /// </summary>
    internal int RowsTopKept(int rows, int window) => RowsTopKept(_rowsTop, rows, window, ref _rowsHeldFor);

    /// <summary>
    /// Advances the retained top for a fresh row count. The hold lapses, and
    /// <paramref name="heldFor"/> is cleared, once the count differs from the one it was set for.
    /// </summary>
    internal static int RowsTopKept(int top, int rows, int window, ref int heldFor)
    {
        // A hold applies only to the exact count it was set for. Once the count changes it is
        // dropped for good, so returning to that count later doesn't restore it. heldFor 12 with
        // 11 rows becomes -1.
        if (heldFor != rows)
            heldFor = -1;
        return RowsTopIn(top, rows, window, heldFor >= 0);
    }

    /// <summary>Holds the retained top while the row count stays at <paramref name="rows"/>.</summary>
    internal void HoldRowsTop(int rows) => _rowsHeldFor = rows;

    /// <summary>
    /// Scrolls to the first row showing a symbol waiting to be revealed. Without a row window, it
    /// leaves one default row of margin above, and scrolls horizontally too unless an axis map is
    /// set. With a window, the top moves as little as possible. Clearing _reveal makes this happen
    /// once.
    /// </summary>
    private void RevealSelection(List<Row> built)
    {
        if (FocusRow(built, row => row.IsSymbol ? row.Symbol : null, _reveal) is not { } wanted)
        {
            KeepRowWindow(built.Count);
            return;
        }
        if (Options.RowWindow is null)
        {
            _scrollY = ScrollInRows(_rowStack.Top(wanted) - DefaultRowHeightPx, _rowStack.Top(built.Count), RowsViewportPx);
            if (Options.AxisMap is null)
                _scrollX = Math.Clamp(Offset(built[wanted].PresentationStart) - Offset(ViewStart) - DefaultRowHeightPx, 0, Math.Max(0, AxisWidthPx - ViewWidthPx));
        }
        else
            _rowsTop = RowsTopToShow(_rowsTop, wanted, Options.RowWindow());
        _reveal = null;
        NewLog.Info($"TIMELINE reveal {built[wanted].Symbol.GetType().Name.Replace("Symbol", "")} row={wanted}");
        KeepRowWindow(built.Count);
    }

    /// <summary>
    /// Searches rows in order and returns the first whose symbol is the same instance as any
    /// focused symbol. A null or empty focus returns null.
    /// </summary>
    internal static int? FocusRow<T>(IReadOnlyList<T> rows, Func<T, DrawingSymbol?> symbolOf, IReadOnlyList<DrawingSymbol>? focus)
    {
        if (focus is not { Count: > 0 })
            return null;
        for (var i = 0; i < rows.Count; i++)
            if (symbolOf(rows[i]) is { } symbol)
                foreach (var wanted in focus)
                    if (ReferenceEquals(symbol, wanted))
                        return i;
        return null;
    }

    /// <summary>
    /// Moves the top as little as needed. With top 10 and window 5, row 17 gives 13, row 8 gives 8,
    /// and row 12 keeps 10.
    /// </summary>
    internal static int RowsTopToShow(int top, int row, int window) => row < top ? row : row >= top + window ? row - window + 1 : top;

    /// <summary>
    /// With 20 rows and a window of 5, the top ranges from 0 to 15.
    /// </summary>
    internal static int RowsTopIn(int top, int rows, int window) => Math.Clamp(top, 0, Math.Max(0, rows - window));

    /// <summary>Held clamp: the top may reach the last row instead of stopping at the bottom-aligned window.</summary>
    internal static int RowsTopIn(int top, int rows, int window, bool held)
        => held ? Math.Clamp(top, 0, Math.Max(Math.Max(0, rows - window), rows - 1)) : RowsTopIn(top, rows, window);

    /// <summary>Clamps <paramref name="next"/>, letting it reach the old top (at most the last row)
    /// beyond the bottom-aligned window.</summary>
    internal static int RowsTopFrom(int top, int next, int rows, int window)
        => Math.Clamp(next, 0, Math.Max(Math.Max(0, rows - window), Math.Min(top, rows - 1)));

    /// <summary>
    /// Setting the top by hand drops any hold and the hover key.
    /// </summary>
    internal int RowsTop
    {
        get => _rowsTop;
        set
        {
            if (_rowsTop == value)
                return;
            _rowsTop = value;
            _rowsHeldFor = -1;
            _hoverKey = null;
            RequestRedraw();
        }
    }

    internal static double ScrollInRows(double scrollY, double contentPx, double viewportPx) => Math.Clamp(scrollY, 0, FootScroll(contentPx, viewportPx));

    /// <summary>
    /// Keeps the time at the view center fixed: it reads that time, clamps the new zoom, then
    /// solves the scroll that puts the time back at the center.
    /// </summary>
    private void ZoomAroundCenter(double factor)
    {
        if (!Options.AllowZoom)
            return;
        var centerTime = XToTime(RailWidthPx + ViewWidthPx / 2);
        _pixelsPerSecond = Math.Clamp(_pixelsPerSecond * factor, MinZoom, MaxPixelsPerSecond);
        _scrollX = (centerTime - ViewStart) * _pixelsPerSecond + AxisPadPx - ViewWidthPx / 2;
        ClampScroll();
        RequestRedraw();
    }

    private void ResetRows()
    {
        SetRowHeight(DefaultRowHeightPx);
        ClampScroll();
        RequestRedraw();
    }

    /// <summary>
    /// Zooms to show the whole axis, scrolled to its start.
    /// </summary>
    private void Fit()
    {
        _pixelsPerSecond = FitPixelsPerSecond;
        _scrollX = 0;
        ClampScroll();
        RequestRedraw();
    }

    /// <summary>
    /// Does nothing when the whole axis already fits the view.
    /// </summary>
    private void CenterOnPlayhead()
    {
        if (AxisWidthPx <= ViewWidthPx)
            return;
        _scrollX = (PlayheadPresentation() - ViewStart) * _pixelsPerSecond + AxisPadPx - ViewWidthPx / 2;
        ClampScroll();
    }

    private void RequestRedraw() => RequestRedraw(_host.GetSymbols());

    /// <summary>
    /// Clears the collapse cache first so all geometry below uses the current pauses. It then
    /// builds rows, clamps, and reveals, since reveal needs the built rows. The timecode is shown
    /// relative to EditDomainStart.
    /// </summary>
    private void RequestRedraw(List<DrawingSymbol> listed)
    {
        InvalidateCollapsed();
        UpdateSlider();
        _rowSymbols = listed;
        var built = BuildRows(listed);
        var rows = built.Count;
        _scrollY = Math.Clamp(_scrollY, 0, Math.Max(0, _rowStack.Top(rows) - RowsViewportPx));
        RevealSelection(built);
        UpdateRowSlider(rows);
        UpdateRowMarks(built);
        var origin = EditDomainStart;
        _timecode.Text = 
            $"{FormatMinutesSeconds(PlayheadPresentation() - origin)} / {FormatMinutesSeconds(EditDomainEnd - origin)}";
        _rowsForNextPaint = built;
        _canvas.InvalidateVisual();
    }

    // Drags only move the view; pixels stay, so just repaint.
    private void OnBodyDragged(object? sender, double delta)
    {
        // delta is a fraction of the axis width.
        _scrollX += delta * AxisWidthPx;
        StopFollowing();
        ClampScroll();
        _canvas.InvalidateVisual();
    }

    /// <summary>
    /// A cap drag changes zoom and scroll together, so the slider is updated again after clamping.
    /// </summary>
    private void OnCapDragged(object? sender, OverviewSlider.CapTravel travel)
    {
        (_pixelsPerSecond, _scrollX) = TimelineUi.CapTravel(_pixelsPerSecond, ViewLength,
            AxisPadPx + EndPadPx, ViewWidthPx, _scrollX, _slider.UsablePx, travel.EndCap, travel.TravelPx, MinZoom, MaxPixelsPerSecond, Overextend.Start | Overextend.End);
        StopFollowing();
        ClampScroll();
        UpdateSlider();
        _canvas.InvalidateVisual();
    }
}
