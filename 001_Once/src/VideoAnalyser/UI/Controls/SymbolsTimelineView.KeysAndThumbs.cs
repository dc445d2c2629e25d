/*
 * Supplies the symbols timeline's helpers for drag readouts, video clock text, per-row key
 * snapping and hit-testing, cached preview thumbnails, and the right-click menu for key
 * interpolation. Thumbnails for symbols and effects are cached at a device-pixel size. A bitmap
 * whose size no longer matches is moved to _thumbsRetired, tagged with the current
 * _paintGeneration. A Changed handler, subscribed once per object, evicts the cache entry on the
 * UI thread so the next paint rebuilds it. A right press either opens the rate panel for a speed
 * band or selects a key group and offers a menu that sets interpolation across every selected key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
    /// <summary>
    /// The drag readout: the dragged edge's presentation time and its offset
    /// from the pause it is measured against; none without a pause.
    /// </summary>
    internal static (double, double)? DragTimeReadout(DragMode drag, double clipStart, double clipEnd, double? pauseStart)
    {
        // Without a pause there is nothing to measure against, so no readout is shown.
        if (pauseStart is not double pause)
        {
            return null;
        }

        // Drags that move or trim the start report the clip start, and right trims report the end.
        // For example, clipStart 12.5 with the pause at 10 gives (12.5, 2.5). Any other mode gives
        // no readout.
        return drag switch
        {
            DragMode.Move or DragMode.TrimLeft or DragMode.EffectMove or DragMode.EffectTrimLeft => (clipStart, clipStart - pause),
            DragMode.TrimRight or DragMode.EffectTrimRight => (clipEnd, clipEnd - pause),
            _ => null,
        };
    }

    /// <summary>
    /// Places the drag readout pill: above the row, else below it, else beside
    /// the dragged edge, never over the clip bar when there is room.
    /// </summary>
    internal static SKRect DragPillRect(double edgeX, bool endEdge, double rowTop, double rowBottom, double barTop, double barBottom, float textWidthPx, double railPx, double rulerPx, double widthPx, double heightPx)
    {
        // The pill is the text width plus IconRailGlyphMinPx of padding, and RailIconSizePx tall.
        float width = textWidthPx + IconRailGlyphMinPx;
        // The vertical range keeps the pill just below the ruler and inside the view.
        float minTop = (float)rulerPx + 1f;
        float maxTop = (float)heightPx - RailIconSizePx - 1f;

        // Clamps a top into [minTop, maxTop]. If the view is too short and maxTop falls below
        // minTop, minTop wins.
        float Top(double top) => Math.Max(minTop, Math.Min((float)top, maxTop));
        // True when the pill lies wholly above the bar or starts at or below its bottom.
        bool OffBar(float top) => top + RailIconSizePx <= barTop || top >= barBottom;
        bool Fits(float left) => left >= railPx && left + width <= widthPx;

        // The pill is centred on the edge, then clamped to the view's right side. If that
        // conflicts with the rail, railPx wins.
        float centredLeft = Math.Max((float)railPx, Math.Min((float)edgeX - width / 2f, (float)widthPx - width));
        // The first choice is 16 px above the row. It needs room below the ruler and must not
        // cover the bar after clamping.
        if (rowTop - 16d >= minTop && OffBar(Top(rowTop - 16d)))
        {
            return SKRect.Create(centredLeft, Top(rowTop - 16d), width, RailIconSizePx);
        }
        // The second choice is at the row's bottom, clamped.
        if (OffBar(Top(rowBottom)))
        {
            return SKRect.Create(centredLeft, Top(rowBottom), width, RailIconSizePx);
        }

        // The last resort places the pill beside the edge, 8 px above the bar's vertical centre.
        float sideTop = Top((barTop + barBottom) / 2d - 8d);
        // The outside position lies away from the clip: to the right of an end edge, to the left
        // of a start edge. The pill sits 4 px from the edge.
        float outside = endEdge ? (float)edgeX + 4f : (float)edgeX - 4f - width;
        float inside = endEdge ? (float)edgeX - 4f - width : (float)edgeX + 4f;
        // Outside is used if it fits, else inside. If neither fits, outside is clamped into
        // [railPx, widthPx - width].
        float left = Fits(outside) ? outside : Fits(inside) ? inside : Math.Max((float)railPx, Math.Min(outside, (float)widthPx - width));
        return SKRect.Create(left, sideTop, width, RailIconSizePx);
    }

    internal static string VideoClockLabel(double videoSeconds, double? pauseElapsed)
    {
        string clock = TimelineUi.ActionTime(videoSeconds, "00.0");
        // A negative elapsed time shows as +0.0 s. For example, 1.26 becomes " +1.3 s".
        string pause = pauseElapsed is double elapsed ? $" +{Math.Max(0d, elapsed):0.0} s" : "";
        return clock + pause;
    }

    internal static string VideoClockTick(double videoSeconds)
    {
        // Negative input is clamped to 0, then rounded to tenths away from zero. For example,
        // 59.96 becomes 60.0, a whole number that goes to FormatTime, and 12.34 becomes "12.3".
        double tenths = Math.Round(Math.Max(0d, videoSeconds) * 10d, MidpointRounding.AwayFromZero) / 10d;
        if (Math.Abs(tenths - Math.Round(tenths)) < 1e-06)
        {
            return TimelineUi.FormatTime(Math.Round(tenths));
        }
        // Values under a minute print plainly with the invariant culture, so the decimal separator
        // is a dot. 75.25 becomes 75.3 and goes through ActionTime.
        if (!(tenths >= 60d))
        {
            return tenths.ToString("0.0", CultureInfo.InvariantCulture);
        }
        return TimelineUi.ActionTime(tenths, "00.0");
    }

    internal IReadOnlyList<DrawingSymbol> Rows() => RowSymbols(null);

    internal static SKColor TrackingColour(DrawingSymbol symbol, PauseTimeline pauses)
    {
        // Symbols hosted by a pause use the clip colour instead of the tracking colour.
        if (pauses.HostOf(symbol) != null)
        {
            return TimelineColors.ClipBar;
        }
        return TimelineColors.TrackingBar;
    }

    internal double PlayheadX => TimeToX(PlayheadPresentation());

    internal bool IsDragging => _drag != DragMode.None;

    internal bool IsResizingPause => _drag == DragMode.PauseResize;

    internal bool HoldsRows => EditsClips(_drag);

    /// <summary>
    /// True for every drag mode except none, scrub, band resize and band move. HoldsRows applies it
    /// to the current drag.
    /// </summary>
    internal static bool EditsClips(DragMode mode)
    {
        return mode is not (DragMode.None or DragMode.Scrub or DragMode.BandResize or DragMode.BandMove);
    }

    internal bool RowsFromFoot
    {
        get => _rowsFromFoot;
        set
        {
            // Turning foot anchoring off drops the row list cached for the next paint and
            // re-clamps the scroll.
            if (_rowsFromFoot && !value)
            {
                _rowsForNextPaint = null;
                ClampScroll(null);
            }
            _rowsFromFoot = value;
        }
    }

    /// <summary>
    /// The scroll offset that brings the last content to the viewport's bottom; it is 0 when
    /// content fits. For example, content 500 with viewport 300 gives 200.
    /// </summary>
    internal static double FootScroll(double contentPx, double viewportPx) => Math.Max(0d, contentPx - viewportPx);

    internal void InvalidateCanvas() => _canvas.InvalidateVisual();

    internal void RequestRedrawNow() => RequestRedraw();

    internal double RowHeightPx => _rowHeightPx;

    internal void SeekAtX(double xPx) => ScrubTo(ScrubTimeAt(xPx), false);

    internal void SyncViewRange()
    {
        // Collapsed state is invalidated before the view range is refreshed, and the axis is kept
        // in range last.
        InvalidateCollapsed();
        RefreshViewRange();
        KeepInAxis();
    }

    internal static string TimingLengthText(PauseTimeline pauses, double outputLength)
    {
        // The output length is shown only when there are pauses or segments; otherwise the text is
        // empty.
        if (pauses.Pauses.Count != 0 || pauses.Segments.Count != 0)
        {
            return TimelineUi.ActionTime(outputLength, "00.0");
        }
        return "";
    }

    private (double, double) EdgeParts(Row row)
    {
        // With intro/outro hidden, both parts are zero.
        if (!Options.ShowIntroOutro)
        {
            return (0d, 0d);
        }
        // The intro is capped by the row span, and the outro gets at most what remains. For
        // example, span 3, intro 2, outro 2 gives (2, 1).
        double span = Math.Max(0d, row.PresentationEnd - row.PresentationStart);
        double intro = Math.Min(row.Symbol.EffectiveIntroSeconds, span);
        return (intro, Math.Min(row.Symbol.EffectiveOutroSeconds, span - intro));
    }

    /// <summary>
    /// Every occurrence of "Symbol" in the type name is removed.
    /// </summary>
    private static string LabelOf(DrawingSymbol symbol) => symbol.GetType().Name.Replace("Symbol", "");

    private static SKPath IconPathOf(TimelineHost host, string key)
    {
        // IconPaths is static, so each key's SVG data is parsed once and shared by all instances.
        if (!IconPaths.TryGetValue(key, out SKPath path))
        {
            path = SKPath.ParseSvgPathData(host.GetIconPath(key));
            IconPaths[key] = path;
        }
        return path;
    }

    private SKPath ToolIconOf(DrawingSymbol symbol)
    {
        // Symbols without a tool face get no icon.
        if (_host.GetToolFace?.Invoke(symbol) is not { } face)
        {
            return null;
        }
        return IconPathOf(_host, face.Item1);
    }

    private string RailNameOf(DrawingSymbol symbol) => _host.GetToolFace?.Invoke(symbol)?.Item2 ?? LabelOf(symbol);

    private string DetailOf(Row row)
    {
        // The key count wins, pluralised. Otherwise the intro length is shown when intro/outro
        // display is on and the intro is positive.
        if (row.KeyMoments > 0)
        {
            return $"{row.KeyMoments} {(row.KeyMoments == 1 ? "key" : "keys")}";
        }
        if (!Options.ShowIntroOutro || !(row.Symbol.EffectiveIntroSeconds > 0d))
        {
            return "";
        }
        return $"intro {row.Symbol.EffectiveIntroSeconds:0.0}s";
    }

    private List<KeySnap> KeySnaps(Row row, bool keysShown)
    {
        List<KeySnap> snaps = [];
        // No snaps when keys are hidden and the row has no track.
        if (!keysShown && row.Track == null)
        {
            return snaps;
        }

        // Locked groups come first; they are never marked selected and carry a true final flag.
        // Unlocked groups are selected if any of their keys is in _selectedKeys.
        foreach (KeyGroup group in row.LockedKeys)
        {
            snaps.Add(new KeySnap(TimeToX(group.Presentation), group.AnyAuto, false, group.Items.Count, group.AnyCollapsed, TrackRows.UniformDisplayMode(group.Items), true));
        }
        foreach (KeyGroup group in row.Keys)
        {
            bool selected = group.Items.Any(item => _selectedKeys.Contains(item.Item2));
            snaps.Add(new KeySnap(TimeToX(group.Presentation), group.AnyAuto, selected, group.Items.Count, group.AnyCollapsed, TrackRows.UniformDisplayMode(group.Items), false));
        }
        return snaps;
    }

    private static double KeyLineY(bool keyframeRow, double rowTop, double rowHeight, RowLayout layout)
    {
        // Keyframe rows draw keys on their middle line, and other rows on the clip top.
        return rowTop + (keyframeRow ? rowHeight / 2d : layout.ClipTop);
    }

    private bool KeyBandHit(Row row, int rowIndex, double yPx)
    {
        RowLayout layout = LayoutAt(rowIndex);
        // Track rows hit anywhere. Other rows hit only when keys are shown and the press is within
        // the key radius plus 2 px of the clip top, because && binds before ||.
        return row.Track != null || layout.KeysShown && Math.Abs(yPx - RowTop(rowIndex) - layout.ClipTop) <= layout.KeyRadius + 2d;
    }

    private bool KeyUnder(Row row, int rowIndex, Point point)
    {
        return KeyBandHit(row, rowIndex, point.Y) && KeyGroupAt(row, XToTime(point.X)) != null;
    }

    private static double KeyRadiusOf(Row row, RowLayout layout)
    {
        if (row.Track == null)
        {
            return layout.KeyRadius;
        }
        return layout.TrackKeyRadius;
    }

    private KeyGroup KeyGroupAt(Row row, double presentation)
    {
        KeyGroup nearest = null;
        // The window is the key radius plus 3 px, converted to seconds; the 1e-9 floor avoids
        // dividing by zero. For example, radius 5 at 100 px/s gives 0.08 s. Only row.Keys is
        // searched, and on ties the earlier group stays.
        double best = (KeyRadiusOf(row, Layout) + 3d) / Math.Max(1e-09, _pixelsPerSecond);
        foreach (KeyGroup group in row.Keys)
        {
            double distance = Math.Abs(group.Presentation - presentation);
            if (distance < best)
            {
                best = distance;
                nearest = group;
            }
        }
        return nearest;
    }

    private SKBitmap GetThumb(DrawingSymbol symbol)
    {
        // The draw size is the larger of the thumb size and the rail glyph, scaled to device
        // pixels.
        int sizePx = ThumbBitmapPx(Math.Max(ThumbSizePx, RailGlyphMaxPx), ThumbScaling);
        if (_thumbs.TryGetValue(symbol, out SKBitmap cached))
        {
            // A cached bitmap is reused only at the current size. Otherwise it is retired with the
            // paint generation rather than kept.
            if (cached.Width == sizePx)
            {
                return cached;
            }
            _thumbs.Remove(symbol);
            _thumbsRetired.Add((_paintGeneration, cached));
        }

        var bitmap = new SKBitmap(sizePx, sizePx, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            // Clearing first means a failed preview still yields a filled bitmap; the failure is
            // logged and that bitmap is cached.
            canvas.Clear(TimelineColors.Backdrop);
            try
            {
                symbol.DrawPreview(canvas, new SKSize(sizePx, sizePx));
                // Symbols below full opacity get a badge.
                if (symbol.GlobalOpacity < 1d)
                {
                    Preview.DrawOpacityBadge(canvas, new SKSize(sizePx, sizePx));
                }
            }
            catch (Exception ex)
            {
                NewLog.Warn("THUMB " + symbol.GetType().Name + " preview failed: " + ex.Message);
            }
        }
        bitmap.SetImmutable();
        _thumbs[symbol] = bitmap;

        // The handler is subscribed once and kept in _thumbHandlers, so rebuilding a thumbnail
        // does not subscribe again. Eviction is posted so it runs on the UI thread.
        if (!_thumbHandlers.ContainsKey(symbol))
        {
            EventHandler handler = (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_thumbs.Remove(symbol, out SKBitmap stale))
                {
                    _thumbsRetired.Add((_paintGeneration, stale));
                }
            });
            _thumbHandlers[symbol] = handler;
            symbol.Changed += handler;
        }
        return bitmap;
    }

    private SKBitmap GetEffectThumb(DrawingEffectBase effect)
    {
        // Effect thumbnails use at least 26 px and get no opacity badge.
        int sizePx = ThumbBitmapPx(Math.Max(26d, RailGlyphMaxPx), ThumbScaling);
        if (_effectThumbs.TryGetValue(effect, out SKBitmap cached))
        {
            if (cached.Width == sizePx)
            {
                return cached;
            }
            _effectThumbs.Remove(effect);
            _thumbsRetired.Add((_paintGeneration, cached));
        }

        var bitmap = new SKBitmap(sizePx, sizePx, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(TimelineColors.Backdrop);
            try
            {
                effect.DrawPreview(canvas, new SKSize(sizePx, sizePx));
            }
            catch (Exception ex)
            {
                NewLog.Warn("THUMB " + effect.GetType().Name + " preview failed: " + ex.Message);
            }
        }
        bitmap.SetImmutable();
        _effectThumbs[effect] = bitmap;

        if (!_effectThumbHandlers.ContainsKey(effect))
        {
            EventHandler handler = (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_effectThumbs.Remove(effect, out SKBitmap stale))
                {
                    _thumbsRetired.Add((_paintGeneration, stale));
                }
            });
            _effectThumbHandlers[effect] = handler;
            effect.Changed += handler;
        }
        return bitmap;
    }

    /// <summary>
    /// The layout's rail picture size is used when set, else AxisPadPx.
    /// </summary>
    private double RailGlyphMaxPx => Options.Layout.RailPicturePx ?? AxisPadPx;

    /// <summary>
    /// Falls back to 1 when the canvas has no top level.
    /// </summary>
    private double ThumbScaling => TopLevel.GetTopLevel(_canvas)?.RenderScaling ?? 1d;

    internal static int ThumbBitmapPx(double drawPx, double scaling)
    {
        // Non-positive scaling counts as 1, and the result is at least 1. The 1e-6 keeps float
        // noise from rounding up: 26 × 1.5 gives 39, not 40.
        return Math.Max(1, (int)Math.Ceiling(drawPx * (scaling > 0d ? scaling : 1d) - 1e-06));
    }

    private static void DrawCorner(SKCanvas canvas, SKRect clipRect, float cornerPx, SKPaint paint)
    {
        // A triangle at the clip's top-left is clipped to a rounded rectangle of radius 5, so it
        // follows the rounded corner. Save and Restore confine that clip.
        using var corner = new SKPath();
        corner.MoveTo(clipRect.Left, clipRect.Top);
        corner.LineTo(clipRect.Left + cornerPx, clipRect.Top);
        corner.LineTo(clipRect.Left, clipRect.Top + cornerPx);
        corner.Close();

        using var rounded = new SKRoundRect(clipRect, 5f);
        canvas.Save();
        canvas.ClipRoundRect(rounded, SKClipOperation.Intersect, false);
        canvas.DrawPath(corner, paint);
        canvas.Restore();
    }

    private static void DrawThumb(SKCanvas canvas, SKBitmap bitmap, SKRect rect)
    {
        // Bitmaps with no native handle are skipped.
        if (bitmap.Handle == IntPtr.Zero)
        {
            return;
        }
        using SKImage image = SKImage.FromBitmap(bitmap);
        if (image != null)
        {
            canvas.DrawImage(image, rect, ThumbSampling, null);
        }
    }

    private static string FormatMinutesSeconds(double seconds)
    {
        // Rounds to tenths and then shows whole minutes and seconds. For example, 59.96 gives
        // "1:00" and 125.4 gives "2:05".
        TimeSpan span = TimeSpan.FromSeconds(Math.Round(Math.Max(0d, seconds), 1, MidpointRounding.AwayFromZero));
        return $"{(int)span.TotalMinutes}:{span.Seconds:00}";
    }

    private void OnRightPressed(Point point, PointerPressedEventArgs e)
    {
        // Every right press is marked handled, even when it does nothing.
        e.Handled = true;

        // A press in the rate strip, between the tick strip and the ruler bottom, opens the rate
        // panel for the band body there. Bands whose second flag is set are ignored.
        if (Options.RatePanel && point.Y >= TickStripHeightPx && point.Y < RulerHeightPx && point.X >= RailWidthPx)
        {
            PauseTimeline pauses = _host.GetPauses();
            if (BandBodyAt(pauses, point.X, false) is not { } band || band.Item2)
            {
                return;
            }
            ClearItemSelection(false, false, false);
            SelectedBandId = band.Item1;
            RequestRedraw();
            // Pending rate undo is flushed before the edited band id changes, then the panel is
            // synced and shown.
            FlushRateUndo();
            _rateEditId = band.Item1;
            SyncRatePanel();
            _ratePanel.ShowAt(_canvas, true);
            return;
        }

        // Presses on the ruler, the rail or the speed band do nothing further.
        if (point.Y < RulerHeightPx || point.X < RailWidthPx || InSpeedBand(point.Y))
        {
            return;
        }

        List<Row> rows = BuildRows(null);
        int rowIndex = RowAt(point.Y);
        if (rowIndex < 0 || rowIndex >= rows.Count)
        {
            return;
        }
        Row row = rows[rowIndex];
        // Locked rows, trim-only symbols and presses outside the key band are ignored.
        if (Locked(row) || TrimOnly(row.Symbol) || !KeyBandHit(row, rowIndex, point.Y))
        {
            return;
        }
        KeyGroup group = KeyGroupAt(row, XToTime(point.X));
        if (group == null)
        {
            return;
        }

        SelectedBandId = Guid.Empty;
        _selectedEffectWindow = -1;
        // Clicking an unselected group replaces the selection. Clicking a group that is already
        // partly selected extends the existing selection, so the menu acts on all of it.
        if (!group.Items.Any(item => _selectedKeys.Contains(item.Item2)))
        {
            ClearItemSelection(false, false, false);
        }
        foreach ((PropertyTrack _, PropertyKeyFrame key) in group.Items)
        {
            _selectedKeys.Add(key);
        }
        PushSelectionToCanvas();
        RequestRedraw();

        // Gathers every selected key from all rows, paired with its track.
        List<(PropertyTrack, PropertyKeyFrame)> scope = [];
        foreach (Row candidate in rows)
        {
            foreach (KeyGroup keys in candidate.Keys)
            {
                foreach ((PropertyTrack track, PropertyKeyFrame key) in keys.Items)
                {
                    if (_selectedKeys.Contains(key))
                    {
                        scope.Add((track, key));
                    }
                }
            }
        }

        // The menu opens only if at least one key's track is not forced to step.
        if (!scope.Any(item => !TimelineKeying.ForcedStep(item.Item1)))
        {
            return;
        }

        TimelineUi.ShowKeyModeMenu(_canvas, true, TrackRows.UniformDisplayMode(scope), mode =>
        {
            // State is captured before any change. Forced-step tracks are skipped, and undo is
            // pushed only when some key actually changed.
            object before = _host.CaptureState();
            int changed = 0;
            foreach ((PropertyTrack track, PropertyKeyFrame key) in scope)
            {
                if (!TimelineKeying.ForcedStep(track) && key.Interpolation != mode)
                {
                    key.Interpolation = mode;
                    changed++;
                }
            }
            if (changed > 0)
            {
                _host.PushUndo("key interpolation", before, false);
            }
            InvalidateSelectionAndHost();
            RequestRedraw();
        });
    }
}
