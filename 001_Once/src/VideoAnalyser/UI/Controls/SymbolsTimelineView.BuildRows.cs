using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Effects;
using Once.Drawing.Timeline;
using SkiaSharp;

using Once.CoachBoard.UI.Helper;
namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The symbol editing timeline: one row per symbol with its presentation extent, optional effect
/// rows and keyframe rows, keyframe groups on their owning rows, and two sliders — one for the
/// time axis, one for the row strip.
/// </summary>
internal sealed partial class SymbolsTimelineView : UserControl
{
    private void StopFollowing()
    {
        _followPlayhead = false;

        if (_followToggle is not null)
        {
            _followToggle.IsChecked = false;
        }
    }

    private void OnRowBodyDragged(object? sender, double delta)
    {
        var rowCount = BuildRows().Count;
        // This clamps before the delta is applied, so a scroll left out of range by a change in
        // rows or row height does not carry into the drag.
        ClampScroll(rowCount);

        // The slider reports its drag as a fraction of the track, so it is scaled by the content
        // height. For example, 0.1 over 40 rows of 20 px scrolls 80 px.
        _scrollY += delta * rowCount * _rowHeightPx;

        ClampScroll(rowCount);
        _canvas.InvalidateVisual();
    }

    private void OnRowCapDragged(object? sender, OverviewSlider.CapTravel travel)
    {
        var rowCount = BuildRows().Count;

        // With no rows there is no strip height for a cap drag to resize.
        if (rowCount == 0)
        {
            return;
        }

        // The scroll is settled first, so the cap computation starts from an in-range offset for
        // the current row height.
        ClampScroll(rowCount);
        var (rowHeight, scroll) = TimelineUi.CapTravel(
            _rowHeightPx, rowCount, 0, RowsViewportPx, _scrollY, _rowSlider.UsablePx,
            travel.EndCap, travel.TravelPx, MinRowHeightPx, MaxRowHeightPx, Overextend.End);
        // The row height is set before the scroll is assigned, so the following clamp measures
        // against the new row height.
        SetRowHeight(rowHeight);
        _scrollY = scroll;
        ClampScroll(rowCount);
        UpdateRowSlider(rowCount);
        _canvas.InvalidateVisual();
    }

    private void UpdateSlider()
    {
        if (ViewLength <= 0)
        {
            return;
        }

        var start = Math.Max(0, _scrollX / AxisWidthPx);
        var length = Math.Min(1, ViewWidthPx / AxisWidthPx);
        // The end is clamped to 1 on its own, so a view wider than the axis still shows a
        // full-length thumb from its start.
        _slider.EndFraction = Math.Min(1, start + length);
        _slider.StartFraction = start;
        // The playhead is placed in axis pixels, including the left pad, over the larger of the
        // axis and the view. The mark stays within 0..1 even when the whole axis fits in the view.
        _slider.MarkFraction = ((PlayheadPresentation() - ViewStart) * _pixelsPerSecond + AxisPadPx) / Math.Max(AxisWidthPx, ViewWidthPx);
    }

    // Two sliders, two regions: _slider walks the time axis, _rowSlider walks the row strip.

    /// <summary>
    /// The row strip's slider mirrors the time one: its span is the strip's viewport height, its
    /// travel the contents' height.
    /// </summary>
    private void UpdateRowSlider(int? rows = null)
    {
        var rowCount = rows ?? BuildRows().Count;
        var top = _rowStack.Top(rowCount);
        var start = top > 0 ? _scrollY / top : 0;
        // Both fractions are of the content height `top`; with no rows the thumb spans the whole
        // track, so it never divides by zero.
        var length = top > 0 ? Math.Min(1d, RowsViewportPx / top) : 1;
        _rowSlider.EndFraction = Math.Min(1, start + length);
        _rowSlider.StartFraction = start;
    }

    private bool OnRowsToggle(Row row, Point point) =>
        RowChevrons &&
        row.IsSymbol &&
        row.Symbol.Effects.Count > 0 &&
        point.X < RailWidthPx &&
        point.X >= RailWidthPx - 26;

    private bool RowChevrons => Options.ShowEffectRows && Options.Rail == TimelineRail.Thumbnail;

    private bool EffectRowsHidden(DrawingSymbol symbol) =>
        !Options.ShowEffectRows || _effectsHidden.Contains(symbol);

    private List<DrawingSymbol> RowSymbols(List<DrawingSymbol>? listed = null)
    {
        var symbols = listed ?? _host.GetSymbols();

        if (Options.RowFilter is { } keep)
        {
            symbols = symbols.Where(keep).ToList();
        }

        if (Options.RowsNewestFirst)
        {
            // This reverses before any grouping sort. OrderBy is stable, so rows within a group
            // keep their newest-first order.
            symbols = symbols.AsEnumerable().Reverse().ToList();
        }

        if (Options.RowGroup is { } rank)
        {
            symbols = symbols.OrderBy(rank).ToList();
        }

        return symbols;
    }

    private bool TrimOnly(DrawingSymbol symbol) => Options.TrimOnly?.Invoke(symbol) == true;

    private bool Locked(Row row)
    {
        if (Locked(row.Symbol))
        {
            return true;
        }

        var effect = row.Effect ?? row.OfEffect;
        // A row for an effect, or for one of its keyframe tracks, is locked when its symbol is
        // locked or when the effect callback reports that effect as not editable. When a callback
        // is absent, the row counts as unlocked.
        return effect is not null && _host.Effects?.Invoke(effect) == false;
    }

    private bool Locked(DrawingSymbol symbol) => _host.Editable?.Invoke(symbol) == false;

    /// <summary>
    /// An absent callback or a null answer counts as keyable; only an explicit false locks keys.
    /// </summary>
    private bool Keyable(DrawingSymbol symbol, string key) => _host.Keyable?.Invoke(symbol, key) != false;

    private void ToggleEffectRows(DrawingSymbol symbol)
    {
        SetEffectRowsHidden(symbol, !_effectsHidden.Contains(symbol));
        ClampScroll();
        RequestRedraw();
    }

    private void SetEffectRowsHidden(DrawingSymbol symbol, bool hidden)
    {
        if (!hidden)
        {
            _effectsHidden.Remove(symbol);
            return;
        }

        // Hiding a symbol that is already hidden changes nothing, so the selection is left alone.
        if (!_effectsHidden.Add(symbol))
        {
            return;
        }

        // Hiding the effect rows drops their effects from the selection.
        foreach (var candidate in symbol.Effects)
        {
            if (candidate is DrawingEffectBase effect && _selectedEffects.Remove(effect))
            {
                // Any removed effect invalidates the remembered effect window index.
                _selectedEffectWindow = -1;
            }
        }
    }

    /// <summary>
    /// The symbol the canvas shows as its subject while only keys or effects are selected —
    /// nothing while symbols are selected, nothing selected at all, or an effect is the subject.
    /// </summary>
    private DrawingSymbol? ShownSymbol(List<Row> built)
    {
        // This returns null when symbols are selected, or when neither keys nor effects are
        // selected.
        if (_selection.Count > 0 || _selectedKeys.Count == 0 && _selectedEffects.Count == 0)
        {
            return null;
        }

        var (symbol, effect) = CanvasSubjectIn(built);

        if (effect is not null)
        {
            return null;
        }

        return symbol;
    }

    private void UpdateRowMarks(List<Row> built)
    {
        if (_selection.Count == 0 && _selectedEffects.Count == 0 && _selectedKeys.Count == 0)
        {
            _rowSlider.ColorMarks = [];
            return;
        }

        // Marks are placed as fractions of the larger of the content and the viewport, matching
        // the slider track when the rows are shorter than the viewport.
        var top = Math.Max(_rowStack.Top(built.Count), RowsViewportPx);
        var marks = new List<OverviewSlider.ColorMark>();

        if (top > 0)
        {
            var panel = ShownSymbol(built);

            for (var index = 0; index < built.Count; index++)
            {
                var row = built[index];
                SKColor? tint =
                    row.IsSymbol && (_selection.Contains(row.Symbol) || ReferenceEquals(row.Symbol, panel))
                        ? TimelineColors.Clip
                        : row.Effect is { } effect && _selectedEffects.Contains(effect)
                            ? TimelineColors.ClipEffect
                            : null;

                if (tint is not { } mark)
                {
                    continue;
                }

                // Each mark sits at the vertical centre of its row. For example, a row at 40 px,
                // 20 px tall, in 200 px gives a mark at 0.25.
                marks.Add(new OverviewSlider.ColorMark((_rowStack.Top(index) + _rowStack.Height(index) / 2) / top, mark));
            }
        }

        _rowSlider.ColorMarks = marks;
    }

    /// <summary>
    /// A symbol's presentation extent, clamped to the action domain when edit bounds are set and
    /// to the editable range otherwise, with ∞ ends resolved to the editable range.
    /// </summary>
    private (double Start, double End) ClipOf(DrawingSymbol symbol, PauseTimeline pauses)
    {
        var edit = EditDomain();

        return ClipIn(symbol, pauses, edit, Options.EditBounds is not null ? ActionDomain() : edit);
    }

    /// <summary>
    /// A symbol's presentation extent clamped to a domain: ∞ ends resolve to the editable range,
    /// and a symbol with no resolved extent collapses onto the editable range's start.
    /// </summary>
    internal static (double Start, double End) ClipIn(DrawingSymbol symbol, PauseTimeline pauses, (double Start, double End) edit, (double Start, double End) domain)
    {
        double start;
        double end;

        if (symbol.ResolvedPres(pauses, pauses.FrameSeconds) is { } resolved)
        {
            start = resolved.Item1;
            end = resolved.Item2;
        }
        else
        {
            // A symbol with no resolved extent collapses to a zero-length clip at the editable
            // start.
            return (edit.Start, edit.Start);
        }

        if (double.IsInfinity(start))
        {
            start = edit.Start;
        }

        if (double.IsInfinity(end))
        {
            end = edit.End;
        }

        var (low, high) = domain;
        // Using Max(low, high) keeps Clamp from throwing when the domain is inverted; start then
        // pins to low.
        start = Math.Clamp(start, low, Math.Max(low, high));

        // The end is clamped to at least the start, so the clip never has a negative length.
        return (start, Math.Clamp(end, start, Math.Max(start, high)));
    }

    /// <summary>
    /// The row's render clip, the growing-clip option applied when it gives one.
    /// </summary>
    internal (double Start, double End) RowClip(DrawingSymbol symbol, PauseTimeline pauses)
    {
        var plain = ClipOf(symbol, pauses);

        // The option may return null to fall back to the plain clip.
        return Options.GrowingClip?.Invoke(symbol, plain) ?? plain;
    }

    /// <summary>
    /// One row per symbol, in row order, followed by its open keyframe rows, then its effect rows,
    /// each with its own open keyframe rows. Key frames are grouped onto the row that owns their
    /// track; the row stack is rebuilt from the result.
    /// </summary>
    private List<Row> BuildRows(List<DrawingSymbol>? listed = null)
    {
        var pauses = _host.GetPauses();
        var rows = new List<Row>();

        foreach (var symbol in RowSymbols(listed))
        {
            var (start, end) = RowClip(symbol, pauses);
            var row = new Row
            {
                Symbol = symbol,
                PresentationStart = start,
                PresentationEnd = end
            };

            // Effect rows, clipped like their symbol; an effect of another kind leaves an empty
            // slot so the rows stay indexed like the symbol's effects.
            var effectRows = new List<Row?>();

            if (!EffectRowsHidden(symbol))
            {
                foreach (var effect in symbol.Effects)
                {
                    // The null placeholder keeps effectRows indexed like symbol.Effects, which the
                    // fx track parse relies on.
                    effectRows.Add(effect is DrawingEffectBase owned
                        ? new Row
                        {
                            Symbol = symbol,
                            PresentationStart = start,
                            PresentationEnd = end,
                            Effect = owned
                        }
                        : null);
                }
            }

            var rowByKey = new Dictionary<string, Row>();
            // The property rows of the symbol (index -1) or of one of its effects, each routed by
            // its track key so the keys of that track render on it.
            List<Row> KeyframeRows(int index, DrawingEffectBase? effect, Dictionary<string, Row> byKey)
            {
                var trackRows = new List<Row>();
                foreach (var track in TrackRows.For(symbol, index, pauses))
                {
                    var trackRow = new Row { Symbol = symbol, PresentationStart = start, PresentationEnd = end, Track = track, OfEffect = effect };
                    byKey[track.Key] = trackRow;
                    trackRows.Add(trackRow);
                }
                return trackRows;
            }
            // Index -1 marks the symbol's own tracks. KeyframeRows fills rowByKey, which routes
            // each track's keys to its opened row.
            var effectKeyRows = Options.ShowKeyframeRows && _open.Contains(symbol)
                ? KeyframeRows(-1, null, rowByKey)
                : [];

            // Each open effect's property rows run behind that effect's row — the same nesting as
            // the opened symbol.
            var effectTrackRows = new List<List<Row>>();

            for (var index = 0; index < effectRows.Count; index++)
            {
                // These are built before the keys are grouped, so rowByKey already holds the
                // effect track rows when owners are chosen.
                effectTrackRows.Add(Options.ShowKeyframeRows && effectRows[index] is { Effect: { } window } && _openEffects.Contains(window)
                    ? KeyframeRows(index, window, rowByKey)
                    : []);
            }

            // Effect rows own their effects' tracks; the symbol row keeps the plain-symbol keys
            // (and those of effects without a row).
            if (symbol.Timeline is not null)
            {
                var cells = new List<(Row Row, bool Collection, bool Lane, PropertyTrack Track, PropertyKeyFrame Frame, double Presentation)>();

                foreach (var track in symbol.Timeline.Tracks)
                {
                    var laned = DrawingSymbol.TryParseFxKey(track.Key, out var effectIndex, out _);

                    // The track's owning row — the one its keys render on — carrying the
                    // track's keyability.
                    var owner =
                        rowByKey.TryGetValue(track.Key, out var opened) ? opened :
                        laned && effectRows.Count > 0 && effectIndex < effectRows.Count ? effectRows[effectIndex] ?? row :
                        row;
                    var keyable = Keyable(symbol, track.Key);

                    foreach (var frame in track.Frames)
                    {
                        cells.Add((owner, laned, !keyable, track, frame, pauses.ToPresentation(frame.Time)));
                    }
                }

                // Sorting by presentation time lets each group absorb only the following keys
                // within the epsilon of its first key.
                cells.Sort((a, b) => a.Presentation.CompareTo(b.Presentation));

                var byTime = new Dictionary<(Row Row, bool Collection, bool Lane), KeyGroup>();
                var mergedEnd = double.NegativeInfinity;

                foreach (var (owner, laned, locked, track, frame, presentation) in cells)
                {
                    // The symbol's own key moments; keys within the merge span of the last
                    // counted one count once.
                    if (!laned && presentation - mergedEnd > KeyMergeEpsilonSeconds)
                    {
                        row.KeyMoments++;
                        mergedEnd = presentation;
                    }

                    // Groups are kept apart by owner, by fx-ness and by lock state, so locked and
                    // editable keys at the same time form separate groups.
                    if (!byTime.TryGetValue((owner, laned, locked), out var group) ||
                        presentation - group.Presentation > KeyMergeEpsilonSeconds)
                    {
                        group = new KeyGroup { Presentation = presentation };
                        (locked ? owner.LockedKeys : owner.Keys).Add(group);
                        byTime[(owner, laned, locked)] = group;
                    }

                    group.Items.Add((track, frame));
                    group.AnyAuto |= frame.Source == "auto";
                    group.AnyCollapsed |= TimelineKeying.IsCollapsed(frame.Time, pauses);
                }
            }

            rows.Add(row);
            rows.AddRange(effectKeyRows);

            // Open effects' rows run behind their owning effect's row — the same nesting as the
            // opened symbol.
            for (var index = 0; index < effectRows.Count; index++)
            {
                var effectRow = effectRows[index];

                if (effectRow is not null)
                {
                    rows.Add(effectRow);
                    rows.AddRange(effectTrackRows[index]);
                }
            }
        }

        // The row stack is rebuilt on every build, so Top and Height reflect the latest rows and
        // heights.
        _rowStack = new RowStack(rows.Select(RowHeightOf).ToList(), _rowHeightPx);

        return rows;
    }

    /// <summary>
    /// Drops selected and open effects that no symbol owns any more — true when some effect
    /// selection remains.
    /// </summary>
    private bool PruneEffectSelection()
    {
        if (_selectedEffects.Count == 0 && _openEffects.Count == 0)
        {
            return false;
        }

        var owned = new HashSet<DrawingEffectBase>();
        var live = new HashSet<DrawingEffectBase>();

        foreach (var symbol in _host.GetSymbols())
        {
            foreach (var effect in symbol.Effects)
            {
                if (effect is DrawingEffectBase window)
                {
                    if (_selectedEffects.Contains(window))
                    {
                        owned.Add(window);
                    }

                    if (_openEffects.Contains(window))
                    {
                        live.Add(window);
                    }
                }
            }
        }

        // Open effects that are no longer owned are dropped without a pass over the selection.
        _openEffects.IntersectWith(live);

        // The sets are only rewritten when an effect went missing. The window index survives only
        // when exactly one effect remains selected.
        if (owned.Count != _selectedEffects.Count)
        {
            _selectedEffects.Clear();
            _selectedEffects.UnionWith(owned);

            if (_selectedEffects.Count != 1)
            {
                _selectedEffectWindow = -1;
            }
        }

        return _selectedEffects.Count > 0;
    }

    /// <summary>
    /// Drops item selections naming no live symbol, key frame or band — removed symbols, keys no
    /// longer on any row, a band gone from the pauses. (Effect selections go through
    /// <see cref="PruneEffectSelection"/>.)
    /// </summary>
    private void PruneItemSelections()
    {
        if (_selection.Count > 0 || _open.Count > 0 || _effectsHidden.Count > 0)
        {
            // This rebuilds the live symbol set only when some symbol state needs pruning.
            var liveSymbols = new HashSet<DrawingSymbol>(_host.GetSymbols());

            _selection.RemoveWhere(symbol => !liveSymbols.Contains(symbol));
            _open.RemoveWhere(symbol => !liveSymbols.Contains(symbol));
            _effectsHidden.RemoveWhere(symbol => !liveSymbols.Contains(symbol));
        }

        if (_selectedKeys.Count > 0)
        {
            var liveFrames = new HashSet<PropertyKeyFrame>();

            // Only the editable key groups count as live. A selected key that now sits only in a
            // locked group is dropped.
            foreach (var row in BuildRows())
            {
                foreach (var group in row.Keys)
                {
                    foreach (var (_, frame) in group.Items)
                    {
                        liveFrames.Add(frame);
                    }
                }
            }

            _selectedKeys.RemoveWhere(frame => !liveFrames.Contains(frame));
        }

        // A band counts as live when its id names either a pause or a segment.
        if (SelectedBandId != Guid.Empty &&
            _host.GetPauses().Find(SelectedBandId) is null &&
            _host.GetPauses().FindSegment(SelectedBandId) is null)
        {
            SelectedBandId = Guid.Empty;
        }
    }

    /// <summary>
    /// The x extent of an effect window's clip: its resolved presentation span clamped to the
    /// editable range, or — when it does not resolve — its raw span (a pinned end at the clip's
    /// end), flagged as assumed.
    /// </summary>
    private (double Start, double End, bool Retract, bool Assumed) EffectClipExtent(TimelineWindow window, DrawingSymbol owner, PauseTimeline pauses, double clipEnd)
    {
        if (DrawingEffectBase.ResolveWindowPres(window, owner, pauses, pauses.FrameSeconds) is { } resolved)
        {
            // Resolved windows are clamped to the editable range before conversion to x; the
            // Retract flag carries whether the end is pinned.
            return (
                TimeToX(Math.Max(EditDomainStart, resolved.Item1)),
                TimeToX(Math.Min(EditDomainEnd, resolved.Item2)),
                window.IsToPinned,
                false);
        }

        // The unresolved start is left unclamped.
        var from = pauses.ToPresentation(window.From);

        // Unresolved: a pinned end sits at the clip's end.
        var end = window.IsToPinned ? clipEnd : pauses.ToPresentation(window.To);

        return (TimeToX(from), TimeToX(end), window.IsToPinned, true);
    }

    /// <summary>
    /// The index, among the symbol rows, of the last symbol row at or above the given visual row
    /// (clamped to the rows); -1 when there are no rows.
    /// </summary>
    private static int SymbolRowIndexAt(List<Row> rows, int visualRow)
    {
        if (rows.Count == 0)
        {
            return -1;
        }

        visualRow = Math.Clamp(visualRow, 0, rows.Count - 1);

        var symbolIndex = -1;

        // The count includes the given row, so a keyframe or effect row maps to its owning
        // symbol's index.
        for (var row = 0; row <= visualRow; row++)
        {
            if (rows[row].IsSymbol)
            {
                symbolIndex++;
            }
        }

        // Rows before the first symbol row map to symbol 0.
        return Math.Max(0, symbolIndex);
    }

    /// <summary>
    /// The snap points of a row edit — the still targets, taken once per grab, with the playhead
    /// prepended.
    /// </summary>
    private IEnumerable<double> SnapTargets(ISet<DrawingSymbol> ignore, ICollection<PropertyKeyFrame>? movingKeys = null, ISet<PropertyTrack>? movingTracks = null)
    {
        // Computed once for the grab's whole life; the world is frozen while it lasts.
        _snapTargetsAtGrab ??= StillSnapTargets(ignore, movingKeys, movingTracks).ToList();

        return _snapTargetsAtGrab.Prepend(PlayheadPresentation());
    }

    /// <summary>
    /// The editable range's edges, the band edges, the shown keys of every row except the moving
    /// keys and tracks, and the extents of every row whose symbol is not ignored.
    /// </summary>
    private IEnumerable<double> StillSnapTargets(ISet<DrawingSymbol> ignore, ICollection<PropertyKeyFrame>? movingKeys, ISet<PropertyTrack>? movingTracks)
    {
        yield return EditDomainStart;
        yield return EditDomainEnd;

        var pauses = _host.GetPauses();

        foreach (var edge in Bands.Edges(pauses))
        {
            yield return edge;
        }

        // BuildRows is called lazily while the enumeration runs, and it rebuilds _rowStack as a
        // side effect.
        foreach (var row in BuildRows())
        {
            if (KeysShownOn(row))
            {
                foreach (var group in row.Keys.Concat(row.LockedKeys))
                {
                    foreach (var (track, frame) in group.Items)
                    {
                        // Moving keys and tracks are skipped, so a dragged key never snaps to
                        // itself.
                        if (movingKeys?.Contains(frame) == true || movingTracks?.Contains(track) == true)
                        {
                            continue;
                        }

                        yield return pauses.ToPresentation(frame.Time);
                    }
                }
            }

            // Ignored symbols contribute no clip edges, but their keys stay as targets.
            if (!ignore.Contains(row.Symbol))
            {
                yield return row.PresentationStart;
                yield return row.PresentationEnd;
            }
        }
    }

    /// <summary>
    /// The state of the all-rows effect toggle: none when effect rows are off or no row symbol has
    /// effects, hidden when every such symbol's effect rows are hidden, shown otherwise.
    /// </summary>
    private SymbolsTimelineView.RowsToggleState AllEffectRowsState()
    {
        if (!Options.ShowEffectRows)
        {
            return SymbolsTimelineView.RowsToggleState.None;
        }

        var withEffects = 0;
        var hidden = 0;

        foreach (var symbol in _rowSymbols)
        {
            if (symbol.Effects.Count == 0)
            {
                continue;
            }

            withEffects++;

            if (_effectsHidden.Contains(symbol))
            {
                hidden++;
            }
        }

        if (withEffects == 0)
        {
            return SymbolsTimelineView.RowsToggleState.None;
        }

        // The state is Shown unless every symbol that has effects is hidden, so a mixed state
        // reads as shown.
        if (hidden != withEffects)
        {
            return SymbolsTimelineView.RowsToggleState.Shown;
        }

        return SymbolsTimelineView.RowsToggleState.Hidden;
    }

    /// <summary>
    /// Prepares the frame, builds its snapshot and records what the hit-tests read until the next
    /// paint.
    /// </summary>
    private SymbolsTimelineView.Snapshot PaintedSnapshot()
    {
        var snapshot = BuildSnapshot(PrepareFrame());

        // These values are recorded from the painted snapshot, so hit tests match what was drawn.
        _lastProgressPauseId = snapshot.ProgressPauseId;
        _lastHeadSpan = snapshot.HeadSpan;

        // The speed labels' boxes, for hit-tests until the next paint.
        _lastSpeedLabelBoxes = snapshot.Speeds
            .Where(speed => speed.Label is not null)
            .Select(speed => (speed.Band.Id, SpeedLabelBox(speed.Label!.Value.Item2, speed.Label.Value.Item3, snapshot.Height)))
            .ToList();

        return snapshot;
    }

    /// <summary>
    /// The frame's preparation: view range, follow and rows settled in order, the selection
    /// revealed, the rows scrolled to their foot when asked, and the rows' thumbnails fetched.
    /// </summary>
    private List<Row> PrepareFrame()
    {
        _paintGeneration++;

        // The order matters. The view range depends on the collapsed state, follow easing depends
        // on the range, and rows are built after the range settles.
        InvalidateCollapsed();
        RefreshViewRange();
        FollowEase();

        // Prebuilt rows are used for one paint only, then discarded so the next paint rebuilds.
        var rows = _rowsForNextPaint ?? BuildRows();
        _rowsForNextPaint = null;
        _lastRows = rows;

        RevealSelection(rows);

        if (RowsFromFoot)
        {
            var rowWindow = Options.RowWindow?.Invoke();
            // With a row window, the foot is count rows past _rowsTop when that is set; otherwise
            // it is the window capped at the row count.
            var foot = rowWindow is { } count
                ? _rowsTop > 0 ? _rowsTop + count : Math.Min(rows.Count, count)
                : rows.Count;
            // This may go negative when the rows are shorter than the viewport; it is not clamped
            // here.
            _scrollY = _rowStack.Top(foot) - RowsViewportPx;
        }

        foreach (var row in rows)
        {
            if (row.Track is not null)
            {
                continue; // keyframe rows take no thumbnail
            }

            if (row.Effect is not null)
            {
                GetEffectThumb(row.Effect);
            }
            else
            {
                GetThumb(row.Symbol);
            }
        }

        return rows;
    }
}
