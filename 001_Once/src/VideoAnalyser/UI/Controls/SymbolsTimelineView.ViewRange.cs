using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
    /// <summary>Drops cached strips of symbols and effects no longer in the document, retiring their bitmaps.</summary>
    private void PruneThumbCaches(List<DrawingSymbol> symbols)
    {
        // The early return skips building the live sets when nothing is cached.
        if (ThumbCachesEmpty)
        {
            return;
        }

        var liveSymbols = new HashSet<DrawingSymbol>(symbols);
        // An effect stays live only if it is a DrawingEffectBase on a symbol that is still in the
        // document; effects of other types never have cached strips to keep.
        var liveEffects = new HashSet<DrawingEffectBase>();
        foreach (var symbol in symbols)
        {
            foreach (var effect in symbol.Effects)
            {
                if (effect is DrawingEffectBase concrete)
                {
                    liveEffects.Add(concrete);
                }
            }
        }

        // The matching entries are copied into a list with ToList before the loop, because the
        // loop removes from _thumbHandlers while it walks them.
        foreach (var (symbol, handler) in _thumbHandlers.Where(kv => !liveSymbols.Contains(kv.Key)).ToList())
        {
            // The Changed handler is detached before the entry is dropped, so a pruned symbol no
            // longer calls back into this view.
            symbol.Changed -= handler;
            _thumbHandlers.Remove(symbol);
            if (_thumbs.Remove(symbol, out var bmp))
            {
                // The bitmap is not disposed here; it is queued with the current paint generation
                // so that it is retired later, not in the middle of a paint that may still draw
                // it.
                _thumbsRetired.Add((_paintGeneration, bmp));
            }
        }
        foreach (var (effect, handler) in _effectThumbHandlers.Where(kv => !liveEffects.Contains(kv.Key)).ToList())
        {
            effect.Changed -= handler;
            _effectThumbHandlers.Remove(effect);
            if (_effectThumbs.Remove(effect, out var bmp))
            {
                _thumbsRetired.Add((_paintGeneration, bmp));
            }
        }
    }

    /// <summary>
    /// The timeline's visible action span. Zero through a minute past the
    /// video time when no host reports one.
    /// </summary>
    private (double Start, double End) ActionWindow() =>
        _host.GetActionWindow?.Invoke() ?? (0, Math.Max(1, _host.GetVideoTime() + 60));

    /// <summary>
    /// The window edits are <em>allowed</em> to reach (what <see cref="ClampRange"/> clamps a pushed range to): the clip's
    /// own span, for instances that mirror it (§AUDIO); the action span otherwise.
    /// </summary>
    private double EditDomainStart => EditDomain().Start;
    private double EditDomainEnd => EditDomain().End;

    private (double Start, double End) EditDomain()
    {
        var action = ActionDomain();
        var bounds = Options.EditBounds;
        // Without edit bounds the action span is used as it stands; with bounds, the clip's span
        // is clamped into the action span, so edits can never reach past it.
        return bounds is null ? action : ClampRange(bounds(_host.GetPauses()), action);
    }

    /// <summary>The visible action span in the same presentation coordinates the ruler is drawn in.</summary>
    private (double Start, double End) ActionDomain()
    {
        var (start, end) = ActionWindow();
        var pauses = _host.GetPauses();
        var a = pauses.ToPresentation(new TimelineTime(start, 0));
        // The end is pushed past the pause that holds it, so a window that ends inside a pause
        // still shows the whole of that pause.
        var b = pauses.ToPresentation(new TimelineTime(end, 0)) + (pauses.At(end)?.Duration ?? 0);
        return (a, b);
    }

    /// <summary>The pauses this instance draws — all of them, unless it mirrors a clip (§AUDIO), where a pause shows only if it
    /// falls inside the clip's own window; a collapsed pause shows as the dots option says.</summary>
    private IReadOnlyList<PauseInterval> ShownPauses(PauseTimeline pauses)
    {
        if (Options.EditBounds is null)
        {
            return pauses.Pauses;
        }
        var (editStart, editEnd) = EditDomain();
        return pauses.Pauses.Where(pause =>
        {
            // A collapsed pause ignores the window test altogether, so whether it shows is decided
            // only by the dots option.
            if (Options.PauseCollapsed?.Invoke(pause) == true)
            {
                return Options.PauseDots;
            }
            var at = pauses.ToPresentation(new TimelineTime(pause.Video, 0));
            // A pause shows when its presentation span overlaps the edit window; one that only
            // touches an edge is left out.
            return at < editEnd && at + pause.Duration > editStart;
        }).ToList();
    }

    /// <summary>The speed segments this instance draws — all of them, unless it mirrors a clip (§AUDIO), where only the ones
    /// overlapping the clip's own window do.</summary>
    private IReadOnlyList<SpeedSegment> ShownSegments(PauseTimeline pauses)
    {
        if (Options.EditBounds is null)
        {
            return pauses.Segments;
        }
        var (editStart, editEnd) = EditDomain();
        return pauses.Segments.Where(segment =>
        {
            var (start, end) = Bands.Extent(pauses, segment);
            // A segment is kept only if it overlaps the window strictly; it is dropped when it
            // merely touches an edge.
            return start < editEnd && end > editStart;
        }).ToList();
    }

    /// <summary>The visible span: the pushed range while the host supplies one (held as grabbed through a drag: the move shifts
    /// the model, so the model's answer would shift with it — §AUDIO), the edit domain otherwise.</summary>
    private (double Start, double End) ViewRange
    {
        get
        {
            if (Options.Range is null)
            {
                return (EditDomainStart, EditDomainEnd);
            }
            // During a drag the range captured at grab time is held, because the drag moves the
            // model and re-reading the range would shift the view under the pointer.
            if (_drag != DragMode.None && _viewRangeAtGrab is { } grabbed)
            {
                return grabbed;
            }
            // The last read range is preferred, so a plain paint does not re-read the model;
            // re-reading happens in RefreshViewRange.
            return Eased(_viewRangeRead ?? ReadRange(Options.Range));
        }
    }

    /// <summary>
    /// The range glides (§AUDIO UX): while <see cref="_easeFrom"/> stands, the span moves from it to the
    /// target over the options' ease time, ease-in-out. Once the share reaches 1 the target stands.
    /// </summary>
    private (double Start, double End) Eased((double Start, double End) target)
    {
        if (_easeFrom is not { } from)
        {
            return target;
        }
        var share = EaseShareNow();
        // Worked example: with a 200ms ease, 50ms in gives a share of 0.25, and the span sits at
        // Ease(InOut, 0.25) of the way from the old span to the target.
        return share >= 1 ? target : EasedRange(from, target, share);
    }

    /// <summary>
    /// An ease time of zero or less counts as already finished; otherwise the share is the time
    /// elapsed divided by the ease time, and it may run above 1.
    /// </summary>
    private double EaseShareNow() =>
        Options.AxisEaseMs <= 0 ? 1 :
        (Environment.TickCount64 - _easeStartMs) / (double)Options.AxisEaseMs;

    private void StartEase((double Start, double End) from)
    {
        if (Options.AxisEaseMs <= 0)
        {
            return;
        }
        _easeFrom = from;
        _easeStartMs = Environment.TickCount64;
    }

    /// <summary>Ends the axis glide: the collapsed-pause cache is invalidated, the ease dropped and the view kept in its axis.</summary>
    internal void EndAxisEase()
    {
        InvalidateCollapsed();
        _easeFrom = null;
        KeepInAxis();
    }

    /// <summary>Between the two spans, by ease-in-out.</summary>
    internal static (double Start, double End) EasedRange((double Start, double End) from, (double Start, double End) to, double t)
    {
        var tt = TimelineUi.Ease(EaseKind.InOut, t);
        return (from.Start + ((to.Start - from.Start) * tt), from.End + ((to.End - from.End) * tt));
    }

    /// <summary>Repaint until the glide is spent: the ease retires once its share reaches 1, a view without zoom re-fits its
    /// speed on each step, and another frame is asked for while the ease still stands. Nothing happens during a drag.</summary>
    private void FollowEase()
    {
        // Nothing happens during a drag, so the glide cannot fight the grabbed range; the ease is
        // left standing and resumes after the drag.
        if (_easeFrom is null || _drag != DragMode.None)
        {
            return;
        }
        // The ease is only retired when a range is pushed, since that is the only case in which
        // Eased reads it.
        if (Options.Range is not null && EaseShareNow() >= 1)
        {
            _easeFrom = null;
        }
        if (!Options.AllowZoom)
        {
            // A view without zoom keeps its speed at the fit speed on every step of the glide, so
            // the span always fills the width while it changes.
            var fit = FitPixelsPerSecond;
            _fitClamped = fit;
            _pixelsPerSecond = fit;
            ClampScroll();
        }
        if (_easeFrom is not null)
        {
            RequestEaseFrame();
        }
    }

    private void RequestEaseFrame() =>
        TopLevel.GetTopLevel(_canvas)?.RequestAnimationFrame(_ => _canvas.InvalidateVisual());

    // ── Display axis: range ↔ pixel width (§AUDIO) ────────────────────────

    /// <summary>
    /// The range as a press reads it: the model's range re-read, taken at the
    /// glide's current point, and the ease retired.
    /// </summary>
    private (double Start, double End) RangeAtPress()
    {
        var range = Eased(RefreshViewRange());
        // The ease is dropped after the range is read at its current point, so a press acts on
        // what is on screen and the view stops gliding beneath it.
        _easeFrom = null;
        return range;
    }

    /// <summary>
    /// Re-reads the model's range (the host may have pushed), starting an
    /// ease from the old span when the range changed outside a drag.
    /// </summary>
    private (double Start, double End) RefreshViewRange()
    {
        if (Options.Range is not { } pull)
        {
            return (EditDomainStart, EditDomainEnd);
        }
        var read = ReadRange(pull);
        if (_viewRangeRead is { } at)
        {
            if (_drag == DragMode.None && !SameRange(at, read))
            {
                // The ease starts from where the glide shows now, not from the old target, so a
                // range pushed in the middle of a glide continues smoothly instead of jumping.
                StartEase(Eased(at));
                // StartEase does nothing when the ease time is zero or less, so a frame is only
                // requested once an ease has really started.
                if (_easeFrom is not null)
                {
                    RequestEaseFrame();
                }
            }
        }
        _viewRangeRead = read;
        return read;
    }

    private (double Start, double End) ReadRange(Func<PauseTimeline, (double Start, double End)> range)
    {
        // A clip instance reads its range from the action start with no ceiling;
        // otherwise the range clamps into the edit domain.
        var floor = Options.EditBounds is not null ? ActionDomain().Start : EditDomainStart;
        // A clip instance has no ceiling, so its range may run past the action end.
        var ceiling = Options.EditBounds is not null ? double.PositiveInfinity : EditDomainEnd;
        return ClampRange(range(_host.GetPauses()), (floor, ceiling));
    }

    /// <summary>Whether two spans are the same within a tolerance, so floating-point drift does not count as a change.</summary>
    private static bool SameRange((double Start, double End) a, (double Start, double End) b) =>
        Math.Abs(a.Start - b.Start) < 1e-9 && Math.Abs(a.End - b.End) < 1e-9;
    private double ViewStart => Options.Range is null ? EditDomainStart : ViewRange.Start;
    private double ViewEnd => Options.Range is null ? EditDomainEnd : ViewRange.End;
    /// <summary>
    /// The length is taken in warped time and floored at 1 second, or at MinDurationSeconds when a
    /// range is pushed, so divisions by it never meet zero.
    /// </summary>
    private double ViewLength => Math.Max(Options.Range is null ? 1 : MinDurationSeconds, Warp(ViewEnd) - Warp(ViewStart));

    /// <summary>
    /// Clamps the pushed span into what edits may be (<see cref="EditDomainStart"/> / <see cref="EditDomainEnd"/> — the clip's
    /// span for a mirror, the action span otherwise): into the domain, never past its own end, never inverted.
    /// </summary>
    internal static (double Start, double End) ClampRange((double Start, double End) view, (double Start, double End) edit)
    {
        // The domain's end is taken as the larger of its two ends, so an inverted domain still
        // yields an end no earlier than its start; for example, view (2, 9) clamped into edit (5,
        // 3) gives end 5, start Math.Clamp(2, 5, 5) = 5, and the result (5, 5).
        var end = Math.Max(edit.Start, edit.End);
        var start = Math.Clamp(view.Start, edit.Start, end);
        // The end clamps from the clamped start, so the result is never inverted: view (8, 4) in
        // edit (0, 10) gives (8, 8).
        return (start, Math.Clamp(view.End, start, end));
    }

    /// <summary>
    /// The width is floored at 1px, so a canvas no wider than the rail still gives a positive
    /// width.
    /// </summary>
    private double ViewWidthPx => Math.Max(1, _canvas.Bounds.Width - RailWidthPx);
    private double AxisWidthPx => (ViewLength * _pixelsPerSecond) + AxisPadPx + EndPadPx + (CollapsedInView() * CollapsedPausePx);

    /// <summary>The speed the whole view span just fits: the axis map's edit speed when a host maps the axis,
    /// this view's bounds otherwise. Also bounds <see cref="MinZoom"/>.</summary>
    private double FitPixelsPerSecond =>
        Options.AxisMap?.Invoke()?.EditPixelsPerSecond ??
        (Math.Max(1, ViewWidthPx - AxisPadPx - EndPadPx - (CollapsedInView() * CollapsedPausePx)) / ViewLength);
    private double EndPadPx => Options.EndPad ? AxisPadPx : 0;
    /// <summary>
    /// Minimum zoom never goes above the maximum speed, even when the fit speed does.
    /// </summary>
    private double MinZoom => Math.Min(FitPixelsPerSecond, MaxPixelsPerSecond);
    private double RowsViewportPx => Math.Max(1, _canvas.Bounds.Height - RulerHeightPx - SpeedBandHeightPx);
    private double SpeedBandTopPx => _canvas.Bounds.Height - SpeedBandHeightPx;
    private bool InSpeedBand(double yPx) => Options.PauseInRuler && yPx >= SpeedBandTopPx;

    /// <summary>
    /// Band offsets within the ruler strip: with pauses in the ruler, the first two start at the top and the third at the
    /// tick strip's foot; otherwise the first two start under the ruler and the third at the top.
    /// </summary>
    internal static (double Ruler, double Dots, double PeekTop) StripBands(TimelineLayout layout, bool pauseInRuler)
    {
        if (pauseInRuler)
        {
            return (0, 0, layout.TickStripHeightPx);
        }
        return (layout.RulerHeightPx, layout.RulerHeightPx, 0);
    }

    /// <summary>
    /// Whether the pointer is over the rows: at or below their top and above the speed band.
    /// </summary>
    internal static bool RowsHoverAt(double yPx, double rowsTopPx, double bandTopPx) => yPx >= rowsTopPx && yPx < bandTopPx;

    // ── Coordinates ──────────────────────────────────────────────────────

    private double TimeToX(double presentation)
    {
        var map = Options.AxisMap?.Invoke();
        if (map is not null)
        {
            return map.TimeToX(presentation);
        }
        // Offsets are measured from the view start and then shifted by the scroll, so the view
        // start falls just right of the rail and the axis pad when the scroll is 0.
        return RailWidthPx + AxisPadPx + Offset(presentation) - Offset(ViewStart) - _scrollX;
    }

    private double XToTime(double xPx)
    {
        var map = Options.AxisMap?.Invoke();
        if (map is not null)
        {
            return map.XToTime(xPx);
        }
        // This inverts TimeToX: the same rail, pad, scroll and view-start terms are added back
        // before collapsed pauses are mapped back out.
        return AxisTimeFor(Collapsed(), _pixelsPerSecond, CollapsedPausePx, Offset(ViewStart) + xPx - RailWidthPx - AxisPadPx + _scrollX);
    }

    /// <summary>The paint-time warp hook: snapping runs in warped space and lands where the dot will be drawn.</summary>
    private Func<double, double>? SnapX => Options.AxisMap?.Invoke()?.TimeToX;

    /// <summary>
    /// The ruler row's press dispatch: in the row's lower half, a pause end's grip span
    /// that belongs to the playhead's plate resizes; over the plate itself
    /// (<paramref name="head"/>) it seeks; anywhere else it resizes over a pause end's
    /// grip span (<paramref name="pauseEndXs"/>) and seeks otherwise.
    /// </summary>
    internal static RulerPress RulerPressAt(double xPx, double yPx, double tickStripPx, double railPx, IEnumerable<double> pauseEndXs, (double Left, double Right)? head = null, double widthPx = double.PositiveInfinity)
    {
        // The press only counts inside the tick strip and right of the rail, so anything at or
        // below the strip's foot is no ruler press.
        if (yPx >= tickStripPx || xPx < railPx)
        {
            return RulerPress.None;
        }
        var spans = pauseEndXs.Select(endX => RulerGripSpan(endX, head, widthPx)).ToList();
        // Grips that belong to the plate resize only in the lower half of the tick strip; in the
        // upper half, the plate test below takes the press as a seek.
        if (yPx >= tickStripPx / 2 && spans.Any(grip => grip.InHead && xPx >= grip.Left && xPx <= grip.Right))
        {
            return RulerPress.Resize;
        }
        // Outside those grips, the padded plate wins over any ordinary grip it overlaps.
        if (head is { } h && xPx >= h.Left - 4 && xPx <= h.Right + 4)
        {
            return RulerPress.Seek;
        }
        return spans.Any(grip => !grip.InHead && xPx >= grip.Left && xPx <= grip.Right) ? RulerPress.Resize : RulerPress.Seek;
    }

    /// <summary>
    /// Whether the point lies on the playhead's own plate and the ruler would seek there — the hand cursor over it,
    /// separate from the pause-end resize cursor.
    /// </summary>
    internal static bool RulerHeadAt(double xPx, double yPx, double tickStripPx, double railPx, IEnumerable<double> pauseEndXs, (double Left, double Right)? head, double widthPx = double.PositiveInfinity) =>
        head is { } h && xPx >= h.Left - 4 && xPx <= h.Right + 4 && RulerPressAt(xPx, yPx, tickStripPx, railPx, pauseEndXs, head, widthPx) == RulerPress.Seek;

    /// <summary>A pause end's grip span: 5px back and 3px past its mark, clipped to the width. Where the playhead's plate
    /// overlaps it, the span stops at the plate's left edge when the plate starts past the span; otherwise it starts at the
    /// plate's right edge when 8px more still fit, and else keeps its own extent but belongs to the plate (the bool).</summary>
    internal static (double Left, double Right, bool InHead) RulerGripSpan(double endX, (double Left, double Right)? head, double widthPx = double.PositiveInfinity)
    {
        var frontStart = endX - 5;
        var frontEnd = Math.Min(endX + 3, widthPx);
        if (head is not { } h)
        {
            return (frontStart, frontEnd, false);
        }
        // The plate's edges are padded by 4px, the same margin used for the seek test in
        // RulerPressAt and RulerHeadAt.
        var hLeft = h.Left - 4;
        var hRight = h.Right + 4;
        // When the padded plate is clear of the span on either side, the span is returned as it
        // is.
        if (hRight < frontStart || hLeft > frontEnd)
        {
            return (frontStart, frontEnd, false);
        }
        // The plate starts inside the span, so the span is cut short at the plate's padded left
        // edge and stays an ordinary resize grip.
        if (hLeft > frontStart)
        {
            return (frontStart, hLeft, false);
        }
        // The span is moved to start past the plate's right edge, and it keeps its full 8px (5
        // back plus 3 past) when that still fits in the width; if it does not fit, the original
        // span is returned and flagged as belonging to the plate.
        var back = Math.Max(frontStart, hRight);
        // Worked example: endX 100, plate (96, 110) gives hRight 114, so back is 114 and the span
        // becomes (114, 122) when the width is at least 122; with a width of 118 it stays (95,
        // 103) and is flagged as the plate's.
        return back + 5 + 3 <= widthPx ? (back, Math.Max(frontEnd, back + 5 + 3), false) : (frontStart, frontEnd, true);
    }

    internal static FootPart RulerPartAt(double xPx, double yPx, double tickStripPx, double railPx, IEnumerable<double> pauseEndXs, (double Left, double Right)? head, double widthPx) =>
        RulerPressAt(xPx, yPx, tickStripPx, railPx, pauseEndXs, head, widthPx) switch
        {
            RulerPress.None => FootPart.None,
            RulerPress.Resize => FootPart.Resize,
            _ => FootPart.Seek,
        };

    /// <summary>The speed segment a foot hover/press reports, partwise: the trims size a bar from an end, every other part shows that bar's own stripe.</summary>
    internal static (Guid SegmentId, int EdgeSign)? SpeedHoverOf((FootPart Part, Guid DotId) part) =>
        part.Part switch
        {
            FootPart.SegmentTrimLeft => (part.DotId, -1),
            FootPart.SegmentTrimRight => (part.DotId, 1),
            FootPart.SegmentBody or FootPart.SegmentSelect => (part.DotId, 0),
            _ => null,
        };

    /// <summary>What the canvas pointer hovers: whether it is on a grip — a ruler resize, a segment trim or the playhead's
    /// plate — and the speed segment the part under it belongs to. Pure hit-testing: no host, no dependency property.</summary>
    internal static (bool Ruler, (Guid SegmentId, int EdgeSign)? Speed) FootHoverAt(double xPx, double yPx, double topPx, double bottomPx, double railPx, double widthPx, IReadOnlyList<double> pauseEndXs, (double Left, double Right)? head, IReadOnlyList<(Guid Id, bool Selected, double Left, double Right, double Top)> bands)
    {
        var part = FootPartAt(xPx, yPx, topPx, bottomPx, railPx, widthPx, pauseEndXs, head, bands);
        // The plate counts as the ruler zone only where a press would seek, so the hand cursor
        // does not show over the plate's resize grips.
        var isRulerZone = part.Part is FootPart.Resize or FootPart.SegmentTrimLeft or FootPart.SegmentTrimRight
            || RulerHeadAt(xPx, yPx - topPx, bottomPx - topPx, railPx, pauseEndXs, head, widthPx);
        return (isRulerZone, SpeedHoverOf(part));
    }

    /// <summary>What the shown hover should be, given an in-flight speed drag: a trim drag's own segment stays hot under the
    /// cursor, whatever passes beneath it. Trim drags only.</summary>
    internal static (Guid SegmentId, int EdgeSign)? SpeedHoverAtGrab(DragMode drag, Guid grabbedId) =>
        drag switch
        {
            DragMode.SegmentTrimLeft => (grabbedId, -1),
            DragMode.SegmentTrimRight => (grabbedId, 1),
            _ => null,
        };

    /// <summary>What the shown hover should be: the pointer's own part at rest and during a trim drag; none during any other drag.</summary>
    internal static (Guid SegmentId, int EdgeSign)? SpeedHoverShown(DragMode drag, (Guid SegmentId, int EdgeSign)? hover) =>
        drag is DragMode.None or DragMode.SegmentTrimLeft or DragMode.SegmentTrimRight
            ? hover
            : null;

    /// <summary>A band's grip marks: a 2px mark inside each visible end, inset 2px top and bottom, drawn when the band is
    /// hovered or selected; a mark is hot when hovered on the edge <paramref name="hotEdge"/> points to. No mark is drawn
    /// inside a hole (a drawn label).</summary>
    internal static List<(SKRect Rect, bool Hot)> SpeedGripMarks(double x0, double x1, double topPx, double bottomPx, double railPx, double widthPx, bool hovered, bool selected, int hotEdge, IReadOnlyList<(double L, double R)> holes)
    {
        // The hole test is strict, so a mark exactly on a hole's edge is still drawn.
        bool InHole(double x) => holes.Any(hole => x > hole.L && x < hole.R);
        var marks = new List<(SKRect, bool)>();
        // With neither hover nor selection, the list is empty.
        if (!hovered && !selected)
        {
            return marks;
        }
        var top = (float)(topPx + 2);
        var bottom = (float)(bottomPx - 2);
        // An end is only marked while it lies between the rail and the width, so an end scrolled
        // off-screen gets no mark.
        if (x0 >= railPx && x0 <= widthPx && !InHole(x0))
        {
            marks.Add((new SKRect((float)x0, top, (float)(x0 + 2), bottom), hovered && hotEdge < 0));
        }
        if (x1 >= railPx && x1 <= widthPx && !InHole(x1))
        {
            marks.Add((new SKRect((float)(x1 - 2), top, (float)x1, bottom), hovered && hotEdge > 0));
        }
        return marks;
    }

    /// <summary>A grip mark's colour: <see cref="SpeedGripMarkHot"/> when hot, otherwise the band's own colour with each
    /// channel lifted toward white by <see cref="SpeedGripMarkLighten"/>, alpha unchanged.</summary>
    internal static SKColor SpeedGripMarkColour(BandKind kind, bool hot)
    {
        // Worked example: with a lighten of 0.5, a channel of 100 becomes round(100 + 155 × 0.5) =
        // 178.
        byte Lift(byte channel) => (byte)Math.Round(channel + ((255 - channel) * SpeedGripMarkLighten));

        if (hot)
        {
            return SpeedGripMarkHot;
        }
        var c = TimelineColors.StripSpeed(kind);
        return new SKColor(Lift(c.Red), Lift(c.Green), Lift(c.Blue), c.Alpha);
    }

    /// <summary>Whether a press lands in the lead pad, from the rail to the first frame: a scrub there stays on the pad.</summary>
    internal static bool LeadPadScrub(double xPx, double railPx, double firstFrameX) => xPx >= railPx && xPx < firstFrameX;

    /// <summary>Whether a ruler press has moved far enough (3px) for its resize to start.</summary>
    internal static bool RulerResizeArmed(double pressX, double xPx) => Math.Abs(xPx - pressX) >= 3;

    /// <summary>The point's part of the foot: outside it nothing; a ruler resize wins; otherwise the speed band's own parts.</summary>
    internal static (FootPart Part, Guid DotId) FootPartAt(double xPx, double yPx, double topPx, double bottomPx, double railPx, double widthPx, IEnumerable<double> pauseEndXs, (double Left, double Right)? head, IReadOnlyList<(Guid Id, bool Selected, double Left, double Right, double Top)> bands, IEnumerable<(Guid Id, SKRect Rect)>? labels = null) =>
        yPx < topPx || yPx >= bottomPx || xPx < railPx ? (FootPart.None, Guid.Empty) :
        RulerPartAt(xPx, yPx - topPx, bottomPx - topPx, railPx, pauseEndXs, head, widthPx) == FootPart.Resize ? (FootPart.Resize, Guid.Empty) :
        SpeedPartAt(xPx, yPx, topPx, bottomPx, railPx, widthPx, bands, labels);

    /// <summary>The speed band's parts: a band flagged at the point seeks; an edge grip of an unflagged band trims it; over an
    /// unflagged band's body, above its bottom 6px and off its own label, it selects, and elsewhere on it is its body.
    /// Anywhere else seeks.</summary>
    internal static (FootPart Part, Guid DotId) SpeedPartAt(double xPx, double yPx, double topPx, double bottomPx, double railPx, double widthPx, IReadOnlyList<(Guid Id, bool Selected, double Left, double Right, double Top)> bands, IEnumerable<(Guid Id, SKRect Rect)>? labels = null)
    {
        if (yPx < topPx || yPx >= bottomPx || xPx < railPx)
        {
            return (FootPart.None, Guid.Empty);
        }

        // A band flagged at the point seeks before any grip test, so the flag's bands are never
        // trimmed or selected here.
        if (BandAt(xPx, bands) is { Item2: true })
        {
            return (FootPart.Seek, Guid.Empty);
        }
        // Only unflagged bands are offered for trimming; the true flag in the result means the
        // right edge.
        if (RulerSegmentGrip(xPx, bands.Where(band => !band.Selected).Select(band => (band.Id, band.Left, band.Right)), railPx, widthPx, 8, 8, SpeedGripInShare) is { } speed)
        {
            return (speed.Item2 ? FootPart.SegmentTrimRight : FootPart.SegmentTrimLeft, speed.Item1);
        }
        if (BandAt(xPx, bands) is { } body && !body.Item2)
        {
            // The bottom 6px of a band and its own label count as the body, not as select.
            return yPx < bottomPx - 6 && (labels is null || !labels.Any(label => label.Id == body.Item1 && label.Rect.Contains((float)xPx, (float)yPx)))
                ? (FootPart.SegmentSelect, body.Item1)
                : (FootPart.SegmentBody, body.Item1);
        }
        return (FootPart.Seek, Guid.Empty);
    }
}
