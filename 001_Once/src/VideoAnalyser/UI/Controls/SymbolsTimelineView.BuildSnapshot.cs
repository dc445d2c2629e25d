using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The timeline of drawn symbols as draggable, trimmable coloured bars.
/// </summary>
internal sealed partial class SymbolsTimelineView : UserControl
{
    // ===================================================== pooled snapshot building

    /// <summary>
    /// Builds the render snapshot: one row per built row (a track, an effect or a symbol), the
    /// speed and pause bands, the ruler's ticks, the playhead and its stamp, and the pause-progress
    /// span.
    /// </summary>
    private Snapshot BuildSnapshot(List<Row> built)
    {
        var pauses = _host.GetPauses();
        var dataStart = EditDomainStart;
        var dataEnd = EditDomainEnd;
        var (actionStart, actionEnd) = ActionDomain();
        var (from, to) = Options.Range != null ? ViewRange : (dataStart, dataEnd);
        // With edit bounds set, a symbol's data span may reach past the data end as far as the
        // view's end, but never past the action domain. For example, dataEnd 8, view end 12 and
        // actionEnd 10 give 10. Without edit bounds it stops at dataEnd.
        var endFrom = Options.EditBounds != null ? Math.Min(Math.Max(dataEnd, to), actionEnd) : dataEnd;
        // This mirrors endFrom at the start. The data span may reach back to the view's start, but
        // never before the action domain's start.
        var startTo = Options.EditBounds != null ? Math.Max(Math.Min(dataStart, from), actionStart) : dataStart;
        var selections = new List<(double A, double B, int From, int To)>();
        var registry = DrawingEffectRegistry.Default;
        var built1 = new List<RowSnap>();
        var icon = Options.Rail == TimelineRail.Icon;
        var shown = ShownSymbol(built);
        DragPillSnap? pill = null;
        // This is the index of the most recent symbol row. The effect and track rows after it
        // belong to that symbol, so selections record their run as starting here.
        var trackStart = 0;  // the current symbol's row
        for (int i = 0; i < built.Count; i++)
        {
            var row = built[i];
            if (row.IsSymbol) trackStart = i;
            if (row.Track != null)
            {
                // A track's row carries its own label, chip and ticks at its reference keys.
                var keyXs = new List<double>();
                foreach (var key in row.Track.RefKeys) keyXs.Add(TimeToX(key));
                built1.Add(new(null, KeySnaps(row, KeysShownOn(row)), null, "", false, null,
                    new TrackSnap(row.Track.Label, row.Track.Chip, row.Track.ReadOnly, keyXs,
                        row.OfEffect != null)));
                continue;
            }
            if (row.Effect is { } effect)
            {
                // An effect's row carries its name and its clips: one per visibility window, or
                // the row's whole span when it has none.
                var selected = _selectedEffects.Contains(effect);
                // A selected effect adds a selection only when no selection yet starts at this
                // symbol's row. That way a group of selected effects under one symbol yields a
                // single selection, not one per effect.
                if (selected && (selections.Count == 0 || selections[^1].From != trackStart))
                {
                    // A group is consecutive effect rows sharing a symbol, so the selection
                    // extends over the whole run.
                    var to1 = i;
                    // The run ends at the next symbol row, or at the first row belonging to
                    // another symbol.
                    while (to1 + 1 < built.Count
                        && !built[to1 + 1].IsSymbol
                        && built[to1 + 1].Symbol == row.Symbol) to1++;
                    selections.Add((TimeToX(row.PresentationStart), TimeToX(row.PresentationEnd),
                        trackStart, to1));
                }
                var clips = new List<EffectClipSnap>();
                var locked = Locked(row);
                var windows = effect.VisibilityWindows;
                if (windows.Count == 0)
                    clips.Add(new(TimeToX(row.PresentationStart), TimeToX(row.PresentationEnd),
                        selected && _selectedEffectWindow < 0, true, false, locked));
                else
                    for (int w = 0; w < windows.Count; w++)
                    {
                        var (clipStart, clipEnd, live, grow) =
                            EffectClipExtent(windows[w], row.Symbol, pauses, row.PresentationEnd);
                        // A selected window index below zero means the whole effect is selected,
                        // so every one of its clips is marked.
                        clips.Add(new(clipStart, clipEnd, selected && (_selectedEffectWindow < 0 || w == _selectedEffectWindow), live, grow, locked));
                    }
                built1.Add(new(null, KeySnaps(row, KeysShownOn(row)), clips,
                    registry.DisplayName(registry.KeyFor(effect) ?? effect.GetType().Name),
                    selected,
                    _effectThumbs.GetValueOrDefault(effect), null));
                // The dragged effect's row shows the drag pill over its grabbed window.
                if (pill == null && effect == _draggedEffect)
                {
                    // While a symbol leads a move this returns -1. The range check below then
                    // skips the pill for the effect.
                    var gi = GrabbedEffectWindow(_drag, _dragLead != null, _selectedEffectWindow,
                        _groupPressedWindow);
                    if (gi >= 0 && gi < windows.Count)
                    {
                        var host1 = pauses.HostOf(row.Symbol);
                        if (host1 != null)
                        {
                            var w = windows[gi];
                            var res = DrawingEffectBase.ResolveWindowPres(
                                w, row.Symbol, pauses, pauses.FrameSeconds);
                            // If the window does not resolve against its symbol, its ends are
                            // mapped from video time directly. A resolved start is never drawn
                            // before the edit domain's start.
                            var iso = res == null ? pauses.ToPresentation(w.From)
                                : Math.Max(EditDomainStart, res.Value.Item1);
                            // An unresolved window pinned at its end follows the row's own end. A
                            // resolved end is never drawn past the edit domain's end.
                            var iso1 = res == null ? (w.IsToPinned ? row.PresentationEnd
                                : pauses.ToPresentation(w.To))
                                : Math.Min(EditDomainEnd, res.Value.Item2);
                            pill = DragSnap(i, iso, iso1, host1);
                        }
                    }
                }
            }
            else
            {
                // A symbol's bar: its thumbnail, else its tool icon when the rail shows icons.
                var thumb = _thumbs.GetValueOrDefault(row.Symbol);
                // The tool icon is looked up only when the rail shows icons and the symbol has no
                // thumbnail.
                var toolIcon = icon && thumb == null ? ToolIconOf(row.Symbol) : null;
                (double A, double B)? dataSpan = row.Symbol.DataExtent(pauses.FrameSeconds) is { } data
                    ? (TimeToX(Math.Max(startTo, pauses.ToPresentation(data.From))),
                        TimeToX(Math.Min(endFrom, pauses.ToPresentation(data.To))))
                    : null;
                var (span0Px, span1Px) = EdgeParts(row);
                var startX = TimeToX(row.PresentationStart);
                var endX =  TimeToX(row.PresentationEnd);
                var sel = _selection.Contains(row.Symbol);
                var label = Options.ClipNames ? LabelOf(row.Symbol) : "";
                var glyph =  thumb;
                var lag =  dataSpan;
                var sel1 =  row.Symbol == shown;
                var detail =  DetailOf(row);
                // The edge parts are in seconds and are scaled to pixels here.
                var span0 =  span0Px * _pixelsPerSecond;
                var span1 =  span1Px * _pixelsPerSecond;
                var chevron =  RowChevrons && row.Symbol.Effects.Count > 0
                    ? !_effectsHidden.Contains(row.Symbol) : (bool?)null;
                var chip = toolIcon;
                var same =  Options.HoverLink && (row.Symbol == _barHover || row.Symbol == _canvasHover);
                // A non-null growing result switches the bar to the tracking colour.
                var growing = Options.GrowingClip?.Invoke(row.Symbol,
                    (row.PresentationStart, row.PresentationEnd));
                var clip1 = new ClipSnap(startX, endX, sel, label, glyph, lag, sel1, detail, span0,
                    span1, chevron, chip, same,
                    growing != null ? TimelineColors.TrackingBar : TrackingColour(row.Symbol, pauses),
                    RowHeightOf(row.Symbol), Locked(row));
                built1.Add(new(clip1, KeySnaps(row, KeysShownOn(row)), null, "", false, null, null));
                // Only the first matching row gets the pill. An effect row seen earlier in the
                // loop wins over the lead symbol.
                if (pill == null && row.Symbol == _dragLead
                    && pauses.HostOf(row.Symbol) is { } host)
                    pill = DragSnap(i, row.PresentationStart, row.PresentationEnd, host);
            }
        }
        // Every shown speed segment as a band.
        var bands = new List<BandSnap>();
        foreach (var segment in ShownSegments(pauses))
        {
            var (segmentFrom, segmentTo) = Bands.Extent(pauses, segment);
            bands.Add(new(TimeToX(segmentFrom), TimeToX(segmentTo), segment.Id == SelectedBandId,
                Bands.Label(segment), false, Bands.KindOf(segment), false, false, false, segment.Id));
        }
        // The pause in progress, and how far its dwell has run.
        var videoNow = _host.GetVideoTime();
        var pauseNow = _host.GetPauseElapsed();
        var progress = ShownProgress(pauses, videoNow, pauseNow);
        var progressPause = progress?.Pause;
        var rest = progress?.Elapsed ?? 0;
        var progressStart = progressPause != null ? TimeToX(pauses.ToPresentation(new TimelineTime(progressPause.Video, rest))) : 0;
        // Speed bands occupy the list before this index and keep their order. Only the pause bands
        // added after it are sorted, via the index and count passed to Sort.
        var pauseBands = bands.Count;
        foreach (var pause in ShownPauses(pauses))
        {
            var video = pauses.ToPresentation(new TimelineTime(pause.Video, 0));
            // A missing callback counts as not collapsed.
            var at = Options.PauseCollapsed?.Invoke(pause) ?? false;  // collapsed
            var reading = progressPause != null && pause.Id == progressPause.Id;
            // The band spans the pause's length; the one in progress shows its dwell so far.
            bands.Add(PauseBand(
                TimeToX(video),
                TimeToX(video + pause.Duration),
                pause, pause.Id == SelectedBandId,
                _pendingMergeId != Guid.Empty && (pause.Id == _pendingMergeId
                    || pause.Id == SelectedBandId),
                at, reading ? rest : null, Options.PauseLengthCentred,
                DashedRim(Options.Look, pause.AutoDelete)));
        }
        // Pause bands sort by their left edge.
        bands.Sort(pauseBands, bands.Count - pauseBands,
            Comparer<BandSnap>.Create((a, b) => a.X0.CompareTo(b.X0)));
        // The ruler spans the visible part of the view.
        var axisMap = Options.AxisMap?.Invoke();
        // The ruler begins at whichever is later: the time under the rail's right edge or the
        // view's start.
        var rulerStarts = Math.Max(XToTime(RailWidthPx), from);
        // The ruler ends at whichever is earlier: the time at the canvas's right edge or the
        // view's end.
        var rulerEnd = Math.Min(XToTime(_canvas.Bounds.Width), to);
        // With edit bounds the ruler also stops at the later of the data end and the action end.
        if (Options.EditBounds != null) rulerEnd = Math.Min(rulerEnd, Math.Max(dataEnd, actionEnd));
        var ticks = Options.Ruler == TimelineRuler.VideoClock
            ? TimelineUi.RulerTicks(pauses,
                    axisMap?.VideoPixelsPerSecond ?? _pixelsPerSecond, rulerStarts, rulerEnd,
                    v => TimeToX(pauses.ToPresentation(new TimelineTime(v, 0))), VideoClockTick,
                    axisMap is { PausePixelsPerSecond: > 0 } ? (double?)axisMap.PausePixelsPerSecond : null,
                    axisMap?.AfterPause).Where(tick => !double.IsNaN(tick.X))
                .Select(tick => (tick.X, text: tick.Text ?? "")).ToList()
            : TimelineUi.ActionTicks(_pixelsPerSecond, dataStart, rulerStarts, rulerEnd, TimeToX);
        var progressAt = progressPause != null ? pauses.ToPresentation(new TimelineTime(progressPause.Video, 0)) : 0;
        // A stationary progress holds the playhead inside its pause. When the pause is shown in
        // the ruler, the elapsed dwell places it within the pause. Otherwise it sits at the
        // pause's start.
        var atX = TimeToX(pauses.ToPresentation(PlayheadMoment(Options.PauseProgress,
                progress is { Stationary: true } ? progressPause : null,
                new TimelineTime(videoNow, pauseNow), Options.PauseInRuler ? rest : null)));
        // Progress being non-null implies its pause is non-null, so the null-forgiving access
        // holds.
        var inPause = Options.PauseInRuler && progress is { Stationary: true }
            && pauses.At(videoNow)?.Id == progressPause!.Id;
        // The shown pause is stationary, but the video is no longer inside it. The playhead then
        // slides from the pause toward the goal position by the goal's share.
        if (progress is { Stationary: true } && pauses.At(videoNow)?.Id != progressPause!.Id
            && Options.AxisGoal?.Invoke(pauses.ToPresentation(new TimelineTime(videoNow, 0))) is { } goal)
            atX = LeavingPlayheadX(atX, goal.Item1, goal.Item2);
        // The playhead's stamp: the pause's progress while inside it, else the ruler's clock.
        var atStamp = inPause
            ? PauseProgressLabel(rest, progressPause!.Duration)
            : Options.Ruler == TimelineRuler.VideoClock
            ? VideoClockLabel(videoNow,
                !Options.PauseProgress && pauses.At(videoNow) != null ? pauseNow : null)
            : TimelineUi.ActionTime(PlayheadPresentation() - dataStart, "00.0");
        // With the pause shown in the ruler there is no stamp head, so its extent is zero.
        var (headX, headWidth) = !Options.PauseInRuler
            ? PlayheadHead(atX, HeadMeasureFont.MeasureText(atStamp), RailWidthPx, _canvas.Bounds.Width)
            : (0, 0);
        var progressSpan = progressPause != null
            ? ((double X0, double Head, double X1)?)(TimeToX(progressAt),
                progressStart, TimeToX(progressAt + progressPause.Duration))
            : null;
        // The speed bands in seconds, for the ruler.
        var speeds = !Options.PauseInRuler ? new List<SpeedSnap>()
            : bands.Where(band => band.Kind != BandKind.Pause && !band.Collapsed)
                .Select(band => new SpeedSnap(band, LaneSpansOutside(band.X0, band.X1, bands),
                    SpeedLabelAt(band, bands, RailWidthPx, _canvas.Bounds.Width, text => HeadMeasureFont.MeasureText(text)))).ToList();
        var snapX = _snapLineTime is { } snap ? TimeToX(snap) : (double?)null;
        var sweep = _drag == DragMode.Rubber ? _rubber : ((double, double, double, double)?)null;
        // The lane backdrop spans the action's domain, or starts at the rail when the axis map
        // says so.
        var timelineWidth = (axisMap?.AxisFromRail) == true
            ? RailWidthPx - AxisPadPx
            : TimeToX(actionStart) - AxisPadPx;
        var timelineEnd = TimeToX(actionEnd) + EndPadPx;
        var snapshot = new Snapshot(
            built1, bands, atX, snapX, sweep, _canvas.Bounds.Width, _canvas.Bounds.Height,
            _scrollY, _rowHeightPx, timelineWidth, timelineEnd, selections, ticks,
            _hoverKey, TimingLengthText(pauses, dataEnd - dataStart), atStamp, AllEffectRowsState())
        { RowStack = _rowStack };
        snapshot.WholePixels = Options.WholePixelRows?.Invoke() ?? false;
        snapshot.Progress = progressSpan;
        snapshot.DragPill = pill;
        snapshot.RulerNote = Options.RulerEndNote?.Invoke() ?? "";
        snapshot.ProgressPauseId = progressPause?.Id ?? Guid.Empty;
        snapshot.SpeedHover = Options.PauseInRuler ? SpeedHoverShown(_drag, _speedHover) : null;
        snapshot.Speeds = speeds;
        snapshot.Ghost = GhostBand(pauses);
        // The head span exists only while the playhead lies between the rail and the canvas's
        // right edge. Otherwise nothing is drawn for it.
        snapshot.HeadSpan = atX >= RailWidthPx && atX <= _canvas.Bounds.Width
            ? Options.PauseInRuler ? PlayheadLineSpan(atX) : (headX, headX + headWidth)
            : null;
        return snapshot;
    }

    /// <summary>
    /// The moment the playhead shows: inside the held pause while pause progress is shown,
    /// else now.
    /// </summary>
    internal static TimelineTime PlayheadMoment(bool pauseProgress, PauseInterval? stayOn, TimelineTime now,
        double? stayElapsed = null) =>
        pauseProgress && stayOn != null ? new(stayOn.Video, stayElapsed ?? 0) : now;

    /// <summary>
    /// Moves the playhead from the pause's start toward the video's position by the given share,
    /// clamped to 0..1.
    /// </summary>
    internal static double LeavingPlayheadX(double pauseStartX, double videoX, double share) =>
        pauseStartX + (videoX - pauseStartX) * Math.Clamp(share, 0, 1);

    /// <summary>
    /// The pause whose progress is shown: <paramref name="atPause"/> when it is among
    /// <paramref name="openPauses"/>, with the elapsed dwell; else the newest open pause (or the
    /// first) — its full duration once the video is past it, else nothing yet and not stationary.
    /// Null when no pause is open.
    /// </summary>
    internal static (PauseInterval Pause, double Elapsed, bool Stationary)? ProgressOf(
        PauseInterval? atPause, IReadOnlyList<PauseInterval> openPauses, Guid newestId,
        double videoNow, double pauseElapsed)
    {
        // The pause under the video wins when it is among the open pauses. Its dwell is still
        // running, so the live elapsed time is used.
        if (atPause != null)
        {
            var owned = openPauses.FirstOrDefault(pause => pause.Id == atPause.Id);
            if (owned != null) return (owned, pauseElapsed, true);
        }
        // An unknown or empty newest id falls back to the first open pause.
        var pause = openPauses.FirstOrDefault(pause => pause.Id == newestId)
            ?? openPauses.FirstOrDefault();
        if (pause == null) return null;
        // Once the video is past the pause, it shows as fully spent and holds the playhead. Before
        // the pause, it shows zero and does not hold it.
        return videoNow > pause.Video ? (pause, pause.Duration, true) : (pause, 0, false);
    }

    /// <summary>
    /// The progress shown for the playhead, over the shown pauses that have a length and aren't
    /// collapsed. Null when pause progress is off.
    /// </summary>
    private (PauseInterval Pause, double Elapsed, bool Stationary)? ShownProgress(PauseTimeline pauses,
        double videoNow, double pauseElapsed)
    {
        if (!Options.PauseProgress) return null;
        // Zero-length pauses and collapsed pauses never count as open, so they cannot take
        // progress.
        return ProgressOf(pauses.At(videoNow), ShownPauses(pauses)
                .Where(pause => pause.Duration > 0 && Options.PauseCollapsed?.Invoke(pause) != true)
                .ToList(),
            Options.ProgressPause?.Invoke() ?? Guid.Empty, videoNow, pauseElapsed);
    }

    /// <summary>
    /// A pause's band. Its label is the dwell's progress once one is running, else the pause's
    /// length; empty when collapsed.
    /// </summary>
    internal static BandSnap PauseBand(double x0, double x1, PauseInterval pause, bool selected,
        bool merging, bool collapsed, double? elapsed, bool lengthCentred, bool dashed)
    {
        var x = x0;
        var width = x1;
        var div = selected;
        // A collapsed band carries no text. A running dwell overrides the length label.
        var text = collapsed ? ""
            : elapsed is { } spent ? PauseProgressLabel(spent, pause.Duration)
            : lengthCentred ? $"{pause.Duration:0.#} s" : $"+{pause.Duration:0.#}s";
        return new(x, width, div, text, merging, BandKind.Pause, collapsed, elapsed != null, dashed, Guid.Empty);
    }

    /// <summary>Whether an auto pause's band is drawn dashed: only in the window look.</summary>
    internal static bool DashedRim(TimelineLook look, bool auto) =>
        look == TimelineLook.Window && auto;

    /// <summary>
    /// The effect window the grabbed row leads: while moving, the pressed window (none when a
    /// symbol leads the drag); otherwise the selected window.
    /// </summary>
    internal static int GrabbedEffectWindow(DragMode drag, bool drawingLeads,
        int selectedWindow, int groupPressedWindow) =>
        drag == DragMode.Move ? (drawingLeads ? -1 : groupPressedWindow) : selectedWindow;

    /// <summary>
    /// A progressing pause's band label: how far through its known duration the dwell is, in
    /// tenths. Clamped, so a read past the duration shows as spent rather than over.
    /// </summary>
    internal static string PauseProgressLabel(double elapsed, double duration) =>
        $"{Math.Clamp(elapsed, 0, Math.Max(0, duration)):0.0} / {duration:0.0} s";
}
