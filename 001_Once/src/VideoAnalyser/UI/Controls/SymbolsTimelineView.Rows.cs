/*
 * Helpers for a timeline control whose rows can differ in height. RowStack maps row indices to
 * vertical pixel offsets and back using running totals of row heights, and treats rows outside the
 * list as having a fixed full height. RowLayout derives per-row drawing sizes from a row height.
 * RateText converts between typed rate text and a numeric field's decimal value. TimelineCanvas
 * captures a snapshot at render time and hands it, with a Skia canvas, to a paint callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Media;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SymbolsTimelineView : UserControl
{
    private sealed partial record DragPillSnap
    {
        public string Text { get; init; }
    }

    internal sealed class RowStack
    {
        private readonly double[] _tops;
        private readonly double[] _heights;
        private readonly double _full;

        internal RowStack(IReadOnlyList<double> heights, double full)
        {
            _full = full;
            _heights = heights.ToArray();
            // _tops holds running totals with one extra slot, so _tops[count] is the total height;
            // heights [20,30] give tops [0,20,50].
            _tops = new double[_heights.Length + 1];
            for (int i = 0; i < _heights.Length; i++)
            {
                _tops[i + 1] = _tops[i] + _heights[i];
            }
        }

        internal double Top(int row)
        {
            int count = _heights.Length;
            // Rows above zero step upward by _full, so with _full 24, row -2 has top -48.
            if (row < 0)
            {
                return row * _full;
            }
            // Rows past the end continue from the total height; with tops [0,20,50] and _full 24,
            // row 4 gives 50 + 2*24 = 98.
            if (row > count)
            {
                return _tops[count] + (row - count) * _full;
            }
            return _tops[row];
        }

        internal double Height(int row)
        {
            if (row < 0 || row >= _heights.Length)
            {
                return _full;
            }
            return _heights[row];
        }

        /// <summary>
        /// Inverse of Top; with no rows, every y lands in one of the first two branches, so the
        /// binary search never runs on an empty list.
        /// </summary>
        internal int IndexAt(double y)
        {
            int count = _heights.Length;
            if (y < 0)
            {
                return (int)Math.Floor(y / _full);
            }
            if (y >= _tops[count])
            {
                return count + (int)Math.Floor((y - _tops[count]) / _full);
            }
            int low = 0;
            int high = count - 1;
            // Finds the last row whose top is at or above y; with tops [0,20,50] and y 35, mid 1
            // passes, so row 1 is returned.
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                if (_tops[mid] <= y)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return low;
        }
    }

    internal readonly record struct RowLayout(
        bool KeysShown,
        double KeyRadius,
        double ClipTop,
        double ClipHeight,
        double ThumbSize,
        double EffectThumbSize,
        double TrackKeyRadius)
    {
        public static RowLayout For(double rowHeight, double? barHeight = null)
        {
            bool keysShown = rowHeight >= 24;
            double keyRadius = Math.Clamp(rowHeight * 0.15, 4, 7);
            // With a bar height of 20 in a 30 px row, the bar is centred: clipTop is floor(10/2) =
            // 5 and clipHeight is 20; without one, clipTop is round(5.4) = 5 and clipHeight is 20.
            double clipTop = barHeight is double bar
                ? Math.Floor((rowHeight - Math.Min(bar, rowHeight - 2)) / 2)
                : Math.Round(Math.Clamp(rowHeight * 0.18, 2, 12));
            double clipHeight = Math.Max(0, barHeight is double height
                ? Math.Min(height, rowHeight - 2)
                : rowHeight - 2 * clipTop);
            // Thumbs vanish in short rows and otherwise stay at least 12 px shorter than the row;
            // effect thumbs are capped at 26.
            double thumbSize = rowHeight < ThumbRowMinPx ? 0 : Math.Min(ThumbSizePx, rowHeight - 12);
            double trackKeyRadius = rowHeight / 6;
            return new RowLayout(keysShown, keyRadius, clipTop, clipHeight, thumbSize, Math.Min(26, thumbSize), trackKeyRadius);
        }
    }

    private sealed class RateText : IValueConverter
    {
        public NumericUpDown Field;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Text that does not parse as a rate keeps the field's current value, or null when no
            // field is set.
            decimal? result = Bands.ParseRate(value as string) is double rate
                ? (decimal)rate
                : Field?.Value;
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything other than a decimal, null included, shows as empty text.
            if (value is not decimal rate)
            {
                return "";
            }
            return Bands.Label((double)rate);
        }
    }

    private sealed class TimelineCanvas : Control
    {
        public Func<Snapshot> BuildSnapshot;
        public Action<SKCanvas, Snapshot> Paint;

        public TimelineCanvas()
        {
            ClipToBounds = true;
            Focusable = true;
        }

        public override void Render(DrawingContext context)
        {
            // Nothing is drawn until both delegates are assigned.
            if (BuildSnapshot == null || Paint == null)
            {
                return;
            }
            // The snapshot is taken once here and closed over, so the paint callback draws this
            // captured state.
            Snapshot snapshot = BuildSnapshot();
            context.Custom(new TimelineDrawOperation(
                new Rect(0, 0, Bounds.Width, Bounds.Height),
                canvas => Paint(canvas, snapshot)));
        }
    }
}
