/*
 * Builds the sidebar's size, zoom, opacity and text rows. Size sliders work on a base-4 log scale
 * around a design size, so a position p means design × 4^p. Per-property rows commit one value.
 * The round-node row scales every round node from sizes captured at the press. The whole-selection
 * rows pass a total factor to ApplySizeAll. Each row sets a putting flag while code moves its
 * slider, so the slider's change handler does not commit the model's own value back. DragBracket
 * pairs every press or drag with exactly one end.
 */
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Compounds;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder {
    /// A boxed size as a float; anything that is not a number reads as 0.
    internal static float AsSize(object value) => value switch {
        float single => single,
        double number => (float)number,
        _ => 0f,
    };

    /// Sizes a typed percent of the design, inside the given range or else the 4x range
    /// around the design.
    internal static float SizeEntry(double percent, float design, float? min, float? max) =>
        min is float lo && max is float hi ? Math.Clamp(design * (float)(percent / 100), lo, hi)
        : Math.Clamp(design * (float)(percent / 100), design / 4, design * 4);

    /// One size's slider position on a base-4 log scale around the design, and its
    /// percent text.
    internal static (double Position, string Text) SizeReadout(float value, float design, float lo, float hi) =>
        (Math.Log((double)(Math.Clamp(value, lo, hi) / design), 4), $"{value / design * 100:0} %");

    /// One row carrying a floating-point size knob and its typed percent.
    private Control? SizeRow(EditProperty property, string label) {
        // The design size comes from DesignSize for this symbol type and key when that is
        // positive; otherwise the property's current value is used as the design.
        var design = DesignSize(Symbol!.GetType(), property.Key) is { } knownDesign && knownDesign > 0 ? knownDesign : AsSize(property.GetBoxed());
        // The negated comparison rejects NaN as well as zero and negative sizes, and in that case
        // no row is built.
        if (!(design > 0)) return null;
        // The default range runs from a quarter to four times the design, so a design of 20 gives
        // 5 to 80.
        var lo = design / 4;
        var hi = design * 4;
        /// A numeric property may tighten the default range.
        if (property is NumberEditProperty numbers) {
            // Numeric bounds can only narrow the range. With a Min of 10, the design of 20 gets a
            // low end of 10 instead of 5.
            lo = Math.Max(lo, numbers.Min);
            hi = Math.Min(hi, numbers.Max);
        }
        // If the narrowing leaves an empty or inverted range, the property gets no row.
        if (!(lo < hi)) return null;
        var binding = Bind(property, value => AsSize(value));
        // The slider's ends are the log-4 positions of lo and hi. Design 20 with 5 to 80 gives -1
        // to 1, while a low end of 10 gives log4(0.5) = -0.5.
        var slider = new Slider { Minimum = SizeReadout(lo, design, lo, hi).Position, Maximum = SizeReadout(hi, design, lo, hi).Position };
        // Steps are fractions of the span, so a hundred small steps cross the slider whatever its
        // bounds are.
        slider.SmallChange = (slider.Maximum - slider.Minimum) / 100;
        slider.LargeChange = (slider.Maximum - slider.Minimum) / 10;
        var percent = new TextBlock { Foreground = Brushes.Gainsboro, FontSize = 12, Cursor = new(StandardCursorType.Ibeam) };
        // The flag is true while Show moves the slider, so the change handler updates the text but
        // does not commit.
        var putting = false;
        void Show(float value) {
            var readout = SizeReadout(value, design, lo, hi);
            putting = true;
            // The finally block clears the flag even if setting the value throws, so later user
            // moves still commit.
            try { slider.Value = readout.Position; }
            finally { putting = false; }
            percent.Text = readout.Text;
        }
        binding.Put = value => Show(AsSize(value));
        // Shows the binding's current value once, before any change arrives through Put.
        Show((float)binding.Shown);
        slider.PropertyChanged += (_, change) => {
            if (change.Property != RangeBase.ValueProperty) return;
            // This is the inverse of SizeReadout. With design 20, a position of 0.5 gives 20 ×
            // 4^0.5 = 40, clamped to lo and hi.
            var value = Math.Clamp(design * (float)Math.Pow(4, slider.Value), lo, hi);
            percent.Text = SizeReadout(value, design, lo, hi).Text;
            // The percent text follows every move, but only user moves commit.
            if (!putting) Commit(binding, value);
        };
        var range = property as NumberEditProperty;
        // A typed percent goes through SizeEntry. It clamps to the property's own Min and Max when
        // both are set, and to a quarter to four times the design otherwise. Typing 150 on a
        // design of 20 commits 30.
        var typed = TypedReadout(percent, () => $"{AsSize(binding.Shown) / design * 100:0}",
            value => Commit(binding, SizeEntry(value, design, range?.Min, range?.Max)), PercentColumn, null, 0.0001);
        ThinSlider(slider);
        return Row(label, SliderWithPercent(slider, typed, property.Key));
    }

    /// One slider, left, and its percent following it on the right, in a fixed column so
    /// every slider starts where the others do.
    private Grid SliderWithPercent(Control slider, Control readout, string? runKey) {
        // Only rows given a key hold an edit-session run while they are dragged.
        if (runKey != null) HoldDuringDrag(slider, runKey);
        // The fixed last column gives every readout the same width, so all sliders in the sidebar
        // start and end at the same x.
        var panel = new Grid { ColumnDefinitions = new($"*,6,{PercentColumn.ToString(CultureInfo.InvariantCulture)}") };
        slider.Margin = new(3, 0);
        slider.VerticalAlignment = VerticalAlignment.Center;
        readout.VerticalAlignment = VerticalAlignment.Center;
        // The slider stays in column 0 by default; column 1 is the 6-pixel gap.
        Grid.SetColumn(readout, 2);
        panel.Children.Add(slider);
        panel.Children.Add(readout);
        return panel;
    }

    /// Holds one edit-session run under the given key while the slider is dragged.
    private void HoldDuringDrag(Control slider, string runKey) =>
        DragBracket(slider, () => HoldRun?.Invoke(runKey, true), () => HoldRun?.Invoke(runKey, false));

    /// Calls begin once when a press or drag starts and end once when it is over, however it ends.
    private static void DragBracket(Control slider, Action begin, Action end) {
        // The held flag makes begin and end idempotent. A press followed by DragStarted calls
        // begin once, and a release followed by DragCompleted calls end once.
        var held = false;
        void Begin() {
            if (held) return;
            held = true;
            begin();
        }
        void End() {
            if (!held) return;
            held = false;
            end();
        }
        // Tunnel routing with handled events included lets the press be seen even when the
        // slider's own parts handle it.
        slider.AddHandler(InputElement.PointerPressedEvent, (_, _) => Begin(), RoutingStrategies.Tunnel, true);
        slider.AddHandler(Avalonia.Controls.Primitives.Thumb.DragStartedEvent, (_, _) => Begin(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        slider.AddHandler(InputElement.PointerReleasedEvent, (_, _) => End(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        slider.AddHandler(Avalonia.Controls.Primitives.Thumb.DragCompletedEvent, (_, _) => End(), RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        // Losing capture or leaving the visual tree also ends the bracket, so an interrupted
        // gesture does not leave a run held.
        slider.PointerCaptureLost += (_, _) => End();
        slider.DetachedFromVisualTree += (_, _) => End();
    }

    /// The smallest size a scaled node may shrink to.
    internal static float CircleFloor(float start) => Math.Min(0.005f, start);

    /// The ratio range every node can share: the first node's range, raised so no node
    /// falls under its floor.
    internal static (float Low, float High) CirclesRatioRange(IReadOnlyList<float> starts, float lo, float hi) {
        // Requires at least one start. Scale checks for an empty list before calling this.
        var first = starts[0];
        // Ratios are relative to the first node and always include 1. A first size of 0.02 with lo
        // 0.01 and hi 0.08 gives 0.5 to 4.
        var low = Math.Min(lo, first) / first;
        var high = Math.Max(hi, first) / first;
        // Each node raises the low ratio to its own floor. A node of 0.004 has a floor of
        // min(0.005, 0.004) = 0.004, which raises low to 1, so the group can no longer shrink.
        foreach (var start in starts)
            low = Math.Max(low, CircleFloor(start) / start);
        return (low, high);
    }

    /// The node positions whose body is a round node with a size.
    internal static int[] CirclePoints(NodedPolyBase noded) {
        // Bodies can be shorter than Nodes; a position without its own body falls back to the node
        // template.
        var bodies = noded.Bodies;
        return Enumerable.Range(0, noded.Nodes.Count)
            .Where(i => (i < bodies.Count ? bodies[i].Symbol : null) is { } symbol
                ? symbol is INodeBody
                : noded.NodeTemplate is INodeBody)
            .Where(i => noded.NodeSize(i) > 0)
            .ToArray();
    }

    /// One size row for all round nodes of a noded symbol, scaling each from its own size.
    private Grid? CirclesSizeRow(NodedPolyBase noded) {
        // No row is built when the symbol has no sized round nodes.
        if (CirclePoints(noded).Length == 0) return null;
        // The slider is relative to the symbol's node design size, not to any one node's current
        // size.
        var design = NodeDesignSize(noded);
        var lo = design / 4;
        var hi = design * 4;
        var slider = new Slider { Minimum = SizeReadout(lo, design, lo, hi).Position, Maximum = SizeReadout(hi, design, lo, hi).Position };
        slider.SmallChange = (slider.Maximum - slider.Minimum) / 100;
        slider.LargeChange = (slider.Maximum - slider.Minimum) / 10;
        var percent = new TextBlock { Foreground = Brushes.Gainsboro, FontSize = 12, Cursor = new(StandardCursorType.Ibeam) };
        var putting = false;
        // Snapshot of the round nodes and their sizes at the start of a gesture, so scaling works
        // from these starts instead of compounding on each move.
        int[] points = [];
        float[] starts = [];
        // The slider position at the press. The ratio is 4^(current − pressedAt), so dragging from
        // 0 to 0.5 doubles every node.
        var pressedAt = 0d;
        var dragging = false;
        // The shown size is the first round node's size, or the design when there is none.
        float ShownSize() {
            var shown = CirclePoints(noded);
            return shown.Length > 0 ? noded.NodeSize(shown[0]) : design;
        }
        void Show(float size) {
            var readout = SizeReadout(size, design, lo, hi);
            putting = true;
            try { slider.Value = readout.Position; }
            finally { putting = false; }
            percent.Text = readout.Text;
        }
        void Capture() {
            points = CirclePoints(noded);
            starts = points.Select(point => noded.NodeSize(point)).ToArray();
        }
        void Scale(float ratio) {
            if (starts.Length == 0) return;
            // One clamped ratio applies to every node, so the nodes keep their relative sizes and
            // none goes under its floor.
            var (low, high) = CirclesRatioRange(starts, lo, hi);
            ratio = Math.Clamp(ratio, low, high);
            for (var i = 0; i < points.Length; i++)
                noded.SetNodeSize(points[i], starts[i] * ratio);
        }
        // The watch on the first node's size refreshes the slider through Show when the size
        // changes elsewhere.
        Watch(() => ShownSize(), null).Put = value => Show(AsSize(value));
        Show(ShownSize());
        slider.PropertyChanged += (_, change) => {
            if (change.Property != RangeBase.ValueProperty) return;
            percent.Text = SizeReadout(design * (float)Math.Pow(4, slider.Value), design, lo, hi).Text;
            // Only moves during a press or drag scale the nodes; other value changes, such as
            // keyboard steps, update just the text.
            if (putting || !dragging) return;
            Scale((float)Math.Pow(4, slider.Value - pressedAt));
        };
        DragBracket(slider, () => {
            Capture();
            pressedAt = slider.Value;
            dragging = true;
        }, () => dragging = false);
        // A typed percent sets the first node to design × value / 100 and scales the others by the
        // same ratio. With design 0.02 and 150 typed, the target is 0.03; a first start of 0.015
        // gives a ratio of 2.
        var typed = TypedReadout(percent, () => $"{ShownSize() / design * 100:0}", value => {
            Capture();
            if (starts.Length > 0) Scale(design * (float)(value / 100) / starts[0]);
        }, PercentColumn, null, 0.0001);
        ThinSlider(slider);
        return Row(Localized("Size"), SliderWithPercent(slider, typed, CirclesSizeKey));
    }

    /// <summary>
    /// With thickness set, this picks the Line group's thickness property. Otherwise it picks
    /// Properties or Text group properties whose key is in SizeKeys.
    /// </summary>
    internal static IEnumerable<EditProperty> AllSizeMeasures(DrawingSymbol symbol, bool thickness) =>
        symbol.GetEditProperties().Where(property =>
            thickness ? property.Group == EditGroup.Line && property.Key == ThicknessKey
            : property.Group is EditGroup.Properties or EditGroup.Text && SizeKeys.Contains(property.Key));

    /// <summary>
    /// Uses the same design and range rules as SizeRow but returns the range instead of a row, or
    /// null when the range is empty.
    /// </summary>
    internal static (float Lo, float Hi)? AllSizeRange(DrawingSymbol symbol, EditProperty property) {
        var design = DesignSize(symbol.GetType(), property.Key) is { } fixedDesign && fixedDesign > 0
            ? fixedDesign : AsSize(property.GetBoxed());
        if (!(design > 0)) return null;
        var low = design / 4;
        var high = design * 4;
        if (property is NumberEditProperty numbers) {
            low = Math.Max(low, numbers.Min);
            high = Math.Min(high, numbers.Max);
        }
        return low < high ? (low, high) : null;
    }

    /// <summary>
    /// Intersects the ratio ranges of all sizes. With no usable size the result is (0, infinity).
    /// </summary>
    internal static (float Low, float High) SharedRatioRange(
        IEnumerable<(float Value, float Low, float High)> sizes) {
        var low = 0f;
        var high = float.PositiveInfinity;
        foreach (var (value, minimum, maximum) in sizes) {
            // Zero, negative and NaN values are skipped so they cannot divide the ranges.
            if (!(value > 0)) continue;
            // A value of 10 in 5 to 40 allows 0.5 to 4, and a value of 20 in 5 to 30 allows 0.25
            // to 1.5. Together they share 0.5 to 1.5.
            low = Math.Max(low, Math.Min(minimum, value) / value);
            high = Math.Min(high, Math.Max(maximum, value) / value);
        }
        return (low, high);
    }

    internal Control SizeAllPanel {
        get {
            // The panel and its two row fields are built on first access only; later reads return
            // the same panel.
            if (_sizeAll == null) {
                _sizeAll = SizeAllRows(out _thicknessAllRow, out _sizeAllRow);
                _sizeAll.Margin = new(12, 8, 12, 0);
            }
            return _sizeAll;
        }
    }

    /// Builds the whole-selection thickness and size rows once.
    private StackPanel SizeAllRows(out AllSizeRow thickness, out AllSizeRow size) {
        thickness = AllRow(Localized("Thickness"), true);
        size = AllRow(Localized("Size"), false);
        return new() { Children = { thickness.Row, size.Row } };
    }

    /// <summary>
    /// The page rows may not exist; OfType drops the null entries.
    /// </summary>
    private IEnumerable<AllSizeRow> BuiltAllSizeRows() =>
        new[] { _thicknessAllRow, _sizeAllRow, _pageThicknessAllRow, _pageSizeAllRow }.OfType<AllSizeRow>();

    /// Enables the thickness and size rows by what the selection has, and resets them
    /// when asked.
    internal void ShowSizeAll(bool anyThickness, bool anySize, bool others) {
        // Thickness rows are enabled only when the selection has a thickness, and size rows only
        // when it has a size.
        foreach (var row in new[] { _thicknessAllRow, _pageThicknessAllRow })
            if (row != null) row.Row.IsEnabled = anyThickness;
        foreach (var row in new[] { _sizeAllRow, _pageSizeAllRow })
            if (row != null) row.Row.IsEnabled = anySize;
        if (others) ResetSizeAll();
    }

    /// Brings every built row that is not being dragged back to 100 %.
    internal void ResetSizeAll() {
        foreach (var row in BuiltAllSizeRows()) {
            // A row being dragged keeps its total, so a reset does not jump under the pointer.
            if (row.Dragging) continue;
            // A total of 1 means 100 %, and it is also the start a later cancel would return to.
            row.Total = row.TotalAtPress = 1;
            ShowAll(row);
        }
    }

    /// <summary>
    /// Stops drags without calling their end actions. The total goes back to its value at the press
    /// unless keepShown is set; the slider itself is not moved here.
    /// </summary>
    internal void CancelSizeAllDrags(bool keepShown = false) {
        foreach (var right in BuiltAllSizeRows()) {
            if (!right.Dragging) continue;
            right.Dragging = false;
            right.Cancelled = true;
            if (!keepShown) right.Total = right.TotalAtPress;
        }
    }

    private static void ShowAll(AllSizeRow row) {
        row.Putting = true;
        // The position is log4 of the total clamped to -1..1, so a total of 8 sits at the right
        // end while the text reads 800 %.
        try { row.Slider.Value = Math.Clamp(Math.Log(row.Total, 4), -1, 1); }
        finally { row.Putting = false; }
        row.Percent.Text = $"{row.Total * 100:0} %";
    }

    private AllSizeRow AllRow(string label, bool thickness) {
        // Positions -1 to 1 cover 25 % to 400 % of the selection's current sizes.
        var slider = new Slider { Minimum = -1, Maximum = 1, SmallChange = .02, LargeChange = .2 };
        AutomationProperties.SetName(slider, label);
        var percent = new TextBlock { Foreground = Brushes.Gainsboro, FontSize = 12, Cursor = new(StandardCursorType.Ibeam) };
        var row = new AllSizeRow { Slider = slider, Percent = percent };
        slider.PropertyChanged += (_, change) => {
            if (change.Property != RangeBase.ValueProperty) return;
            var total = Math.Pow(4, slider.Value);
            percent.Text = $"{total * 100:0} %";
            // Programmatic moves, and moves while the other row is being dragged, do not apply.
            if (row.Putting || thickness && _sizeAllRow?.Dragging == true || !thickness && _thicknessAllRow?.Dragging == true) return;
            // Outside a drag, a change within 0.01 of the current total is ignored, so small
            // rounding moves do not reapply.
            if (!row.Dragging && Math.Abs(total - row.Total) <= .01) return;
            row.Total = total;
            ApplySizeAll(thickness, total, row.Dragging);
        };
        DragBracket(slider, () => {
            row.Dragging = true;
            row.Cancelled = false;
            // The total at the press is kept for CancelSizeAllDrags to restore.
            row.TotalAtPress = row.Total;
        }, () =>
        {
            row.Dragging = false;
            // The drag's one gesture ends with the drag.
            if (_sizeAllOpen) { AllSizeEnd?.Invoke(); _sizeAllOpen = false; }
        });
        var typed = TypedReadout(percent, () => $"{row.Total * 100:0}", value => {
            // A typed value moves the slider, and the slider's change handler applies it. Values
            // of zero or below are ignored because their log is undefined.
            if (value > 0) slider.Value = Math.Clamp(Math.Log(value / 100, 4), -1, 1);
        }, PercentColumn, null, 0.0001);
        ThinSlider(slider);
        row.Row = Row(label, SliderWithPercent(slider, typed, null));
        ShowAll(row);
        return row;
    }

    /// Adds the opacity row, kept so the fill row can follow it.
    private void BuildOpacity() {
        // The opacity row is built only when the first opacity property is numeric.
        if (Of(EditGroup.Opacity).FirstOrDefault() is not NumberEditProperty opacity) return;
        if (FillPartRow(opacity) is not { } row) return;
        FollowFill(_opacityRow = row as Grid);
        Into.Children.Add(row);
    }

    /// One zoom value as a factor with one or two decimals.
    internal static string ZoomText(float value) =>
        $"{value.ToString("0.0#", CultureInfo.InvariantCulture)}×";

    /// One preset button's label: the factor with at most two decimals.
    internal static string ZoomPresetText(float value) =>
        $"{value.ToString("0.##", CultureInfo.InvariantCulture)}×";

    /// A zoom entry's typed text; "1.5625×", "1,66 x", a bare "2.58" all one factor.
    internal static double? ParseZoom(string text) {
        // Trailing multiplication signs or x letters are removed, the text is trimmed again, and a
        // comma is turned into a dot so the invariant-culture parse accepts either decimal mark.
        var cleaned = (text ?? "").Trim().TrimEnd('×', 'x', 'X').Trim().Replace(',', '.');
        // Infinity and NaN are rejected as well as unparsable text.
        return double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && double.IsFinite(value)
            ? value : null;
    }

    /// A factor rounded to the slider's step and kept within the range.
    internal static float ZoomStep(double value, float min, float max) =>
        (float)Math.Clamp(Math.Round(value * StaticPicturePx) / StaticPicturePx, min, max);

    /// One zoom's row: three preset buttons and a number box, a slider with the presets
    /// marked under them.
    private Control? ZoomRow(EditProperty property) {
        // A zoom row needs at least one preset and a non-empty range.
        if (property is not NumberEditProperty numbers || numbers.Presets is not { Count: > 0 } presets) return null;
        if (!(numbers.Min < numbers.Max)) return null;
        var min = numbers.Min;
        var max = numbers.Max;
        // Every value shown through the binding is first rounded to the step and kept within the
        // range.
        var binding = Bind(numbers, value => ZoomStep(AsSize(value), min, max));
        var green = Lit;
        // Preset buttons go in columns 0, 2 and 4, with 4-pixel gaps between them, then a 12-pixel
        // gap, then the 56-pixel entry in column 6.
        var panel = new Grid {
            ColumnDefinitions = new($"*,4,*,4,*,{12d.ToString(CultureInfo.InvariantCulture)},56"),
            Height = 28,
        };
        var buttons = new List<(float Value, Button Button)>();
        var entry = new TextBox {
            FontSize = 12, MinWidth = 0, MinHeight = 0, Height = 28,
            Padding = new(6, 2, 6, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        var slider = new Slider { Minimum = min, Maximum = max, SmallChange = 0.05, LargeChange = 0.25 };
        AutomationProperties.SetName(slider, LabelOf(numbers));
        AutomationProperties.SetName(entry, LabelOf(numbers));
        ToolTip.SetTip(entry, LabelOf(numbers));
        binding.Editor = entry;
        var putting = false;
        // At most three presets get buttons, placed at columns 0, 2 and 4 as buttons.Count grows.
        foreach (var preset in presets.Take(3)) {
            var button = PanelButton(ZoomPresetText(preset), () => Commit(binding, preset), $"{LabelOf(numbers)} {ZoomPresetText(preset)}");
            AutomationProperties.SetName(button, $"{LabelOf(numbers)} {ZoomPresetText(preset)}");
            button.FontSize = 12;
            button.Padding = new(0);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            Grid.SetColumn(button, buttons.Count * 2);
            panel.Children.Add(button);
            buttons.Add((preset, button));
        }
        entry.GotFocus += (_, _) => entry.SelectAll();
        // Tunnel routing sees Up, Down and Enter before the TextBox does. Each key moves the
        // slider, and the slider's change handler then commits.
        entry.AddHandler(InputElement.KeyDownEvent, (_, key) => {
            if (key.Key is not (Key.Up or Key.Down or Key.Enter)) return;
            if (key.Key == Key.Enter) {
                if (ParseZoom(entry.Text) is { } typed) slider.Value = ZoomStep(typed, min, max);
            } else {
                // Arrow keys move one rounding step of 1 / StaticPicturePx up or down.
                slider.Value = ZoomStep(slider.Value + (key.Key == Key.Up ? 1 : -1) / StaticPicturePx, min, max);
            }
            key.Handled = true;
        }, RoutingStrategies.Tunnel);
        /// A cleared or invalid entry takes the slider's value back.
        entry.LostFocus += (_, _) => {
            if (ParseZoom(entry.Text) is { } value) slider.Value = ZoomStep(value, min, max);
            // The text is always rewritten from the slider, so unparsable input shows the current
            // factor again.
            entry.Text = ZoomText(ZoomStep(slider.Value, min, max));
        };
        Grid.SetColumn(entry, 6);
        panel.Children.Add(entry);
        binding.Put = value => {
            var shown = AsSize(value);
            putting = true;
            try { slider.Value = shown; }
            finally { putting = false; }
            entry.Text = ZoomText(shown);
            foreach (var (preset, button) in buttons) {
                // A preset within 0.005 of the shown factor is tinted; the other buttons go back
                // to their styled foreground.
                if (Math.Abs(preset - shown) < 0.005f) button.Foreground = green;
                else button.ClearValue(TemplatedControl.ForegroundProperty);
            }
        };
        // Shows the current value and preset highlight once at build time.
        binding.Put(binding.Shown);
        slider.PropertyChanged += (_, change) => {
            // Moves made by Put do not commit back.
            if (change.Property != RangeBase.ValueProperty || putting) return;
            var value = ZoomStep(slider.Value, min, max);
            entry.Text = ZoomText(value);
            Commit(binding, value);
        };
        HoldDuringDrag(slider, numbers.Key);
        ThinSlider(slider);
        // Tick marks sit at the same preset values as the buttons.
        var ticks = new SliderMarks(slider, presets.Take(3).Select(p => (double)p).ToList());
        var row = Labeled(Localized("Zoom"),
            new StackPanel { Spacing = BlockRowGapPx, Children = { panel, new Grid { Children = { ticks, slider } } } });
        return row;
    }

    /// The text rows: the design choice, the other text properties, the size row and the colours.
    private void BuildText() {
        // The design choice row appears only when there are choices.
        if (TextDesignChoices() is { Count: > 0 } designs) Into.Children.Add(TextDesignRow(designs));
        var text = Of(EditGroup.Text);
        // The first non-colour size property is taken out of the general text rows so it gets its
        // own size slider after them.
        var size = text.FirstOrDefault(property => !IsColor(property) && SizeKeys.Contains(property.Key));
        BuildTextRows(text.Where(property => !IsColor(property) && !ReferenceEquals(property, size)).ToList(), null, "", true);
        if (size != null && SizeRow(size, Localized("Size")) is { } row) Into.Children.Add(CloseRow(row));
        // Colour rows come last, after the size row.
        AddColorRows(text);
    }
}
