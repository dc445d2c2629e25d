/*
 * Nested types of SidebarBuilder that describe style choices for drawing symbols and draw small
 * previews of them. StylePart pairs an EditProperty with its list of string keys and the two
 * conversions between a property value and a key. StylePick and HeldStyle carry a chosen key with
 * per-symbol prior values, and HeldStyle also carries the Restore and Unmark callbacks. StyleGlyph
 * renders one key as a start cap, end cap or line sample, sized by a scale factor. AllSizeRow
 * bundles a slider row with numbers and flags kept while it is dragged.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Editing;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
    internal enum StylePartKind { Start, Line, End }

    /// <summary>
    /// KeyOf maps a property value to one of Keys, and ValueOf maps a key back to a value.
    /// </summary>
    internal sealed record StylePart(
        StylePartKind Kind,
        EditProperty Property,
        IReadOnlyList<string> Keys,
        Func<object, string> KeyOf,
        Func<string, object> ValueOf);

    internal sealed record StylePick(
        string Key,
        HashSet<DrawingSymbol> Kept,
        Dictionary<DrawingSymbol, object> Priors);

    internal sealed record HeldStyle(
        DrawingSymbol Member,
        Action Restore,
        Action Unmark,
        object Prior);

    internal sealed class StyleGlyph : Control
    {
        private static readonly IBrush Mark = Brushes.Gainsboro;
        private static readonly IBrush NoneMark = new SolidColorBrush(Color.Parse("#9A9A9A"), 1);
        private static readonly IDashStyle Dashes = new DashStyle(new double[] { 3.5, 2 }, 0);

        private IPen _pen;

        /// <summary>
        /// Caps get a fixed box of 22 by 18 times scale. Lines are 16 times scale high, with a
        /// fixed StyleTileLineWidth when scaled, or at scale 1 a width capped at 90 with 8 px side
        /// margins. Hit testing is turned off so the glyph never takes pointer input itself.
        /// </summary>
        public StyleGlyph(string key, StylePartKind kind, double scale)
        {
            Key = key;
            Kind = kind;
            Scale = scale;
            Height = (kind == StylePartKind.Line ? 16 : 18) * scale;
            if (kind != StylePartKind.Line)
            {
                Width = 22 * scale;
            }
            else if (scale != 1)
            {
                Width = StyleTileLineWidth;
            }
            else
            {
                MaxWidth = 90;
                Margin = new Thickness(8, 0);
            }
            IsHitTestVisible = false;
        }

        public string Key { get; }

        public StylePartKind Kind { get; }

        public double Scale { get; }

        public override void Render(DrawingContext context)
        {
            double width = Bounds.Width;
            double height = Bounds.Height;
            double centreX = width / 2;
            double centreY = height / 2;
            double scale = Scale;

            if (Kind != StylePartKind.Line)
            {
                if (Key == "arrow")
                {
                    // Flips the triangle. For End the tip sits at centreX+4·scale and the base at
                    // centreX−3.4·scale, so at scale 2 the tip is at +8 and the base at −6.8,
                    // spanning centreY±8. Start mirrors this.
                    double direction = Kind == StylePartKind.End ? 1 : -1;
                    var head = new PolylineGeometry(new[]
                    {
                        new Point(centreX + direction * 4 * scale, centreY),
                        new Point(centreX - direction * 3.4 * scale, centreY - 4 * scale),
                        new Point(centreX - direction * 3.4 * scale, centreY + 4 * scale),
                    }, true);
                    context.DrawGeometry(Mark, null, head);
                    return;
                }
                if (Key == "bar")
                {
                    context.DrawRectangle(Mark, null,
                        new Rect(centreX - 1.1 * scale, centreY - 5 * scale, 2.2 * scale, BlockRowGapPx * scale),
                        0.6 * scale, 0.6 * scale, default(BoxShadows));
                    return;
                }
                // Any cap key other than arrow or bar draws a grey dot of radius 2.6·scale.
                context.DrawEllipse(NoneMark, null, new Point(centreX, centreY), 2.6 * scale, 2.6 * scale);
                return;
            }

            // Thickness is 2 at scale 1 and 2.4 at any other scale, so it does not grow in
            // proportion to scale.
            double thickness = 2 * (scale == 1 ? 1 : 1.2);
            double left = 2;
            double right = width - 2;
            // Skips drawing when the glyph is 4 px wide or less, since that leaves no room inside
            // the 2 px insets.
            if (right <= left)
            {
                return;
            }

            // Key and Scale never change, so the pen built on the first render stays valid for
            // every later one.
            IPen pen = _pen ??= new Pen(Mark, thickness, Key == DashedKey ? Dashes : null,
                PenLineCap.Flat, PenLineJoin.Miter, BlockRowGapPx);

            if (Key == "wavy")
            {
                var points = new List<Point>();
                // Samples one point per pixel. The sine has an amplitude of 3 px and a period of
                // 2π·2.6, about 16.3 px.
                for (double x = left; x <= right; x++)
                {
                    points.Add(new Point(x, centreY + Math.Sin((x - left) / 2.6) * 3));
                }
                context.DrawGeometry(null, pen, new PolylineGeometry(points, false));
                return;
            }

            context.DrawLine(pen, new Point(left, centreY), new Point(right, centreY));
        }
    }

    /// <summary>
    /// Groups a slider, its percent label and its row grid with the values and flags kept while
    /// that slider is handled. Total and TotalAtPress start at 1 rather than 0.
    /// </summary>
    private sealed class AllSizeRow
    {
        public required Slider Slider;
        public required TextBlock Percent;
        public Grid Row;
        public double Total = 1;
        public double TotalAtPress = 1;
        public double PressedAt;
        public bool Dragging;
        public bool Cancelled;
        public bool Putting;
    }
}
