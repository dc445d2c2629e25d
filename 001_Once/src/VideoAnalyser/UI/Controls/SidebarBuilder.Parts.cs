using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
    // Caches of the drawn thumbs, by cache key, and of the toolbar entries, by design key; built once, reused.
    private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap?> _lineThumbs = new();
    private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap?> _toolbarThumbs = new();
    private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap?> _nodeThumbs = new();
    private static readonly Dictionary<string, DrawingSymbol> _toolbarEntries = new();

    /// <summary>Per drawing, the style components it last had of each part and kind, so switching back recalls their settings.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DrawingSymbol, Dictionary<string, object>> _styleMemory = new();

    /// <summary>A seconds field's column: as wide as the percent column the slider rows use.</summary>
    private static ColumnDefinition FieldColumn() => new(PercentColumn, GridUnitType.Pixel);

    /// <summary>The keys of the size measures the whole-selection size row scales.</summary>
    private static readonly string[] SizeKeys = { "size", "width", "height", "length", "fontSize", RadiusKey, CirclesSizeKey };

    private bool _sizeAllOpen;

    /// <summary>The two keys of the dashed toggle as a line style part: solid, then dashed.</summary>
    private static readonly string[] DashedKeys = { "solid", DashedKey };

    /// <summary>Runs after a choice or a fill part changes, so the owner can show the edit at once.</summary>
    public Action? Preview;

    /// <summary>One segment of a thin slider's thumb: an upright bar of the given height in the rim green.</summary>
    private static Control SliderSegment(double height, double opacity, Avalonia.Controls.Primitives.Thumb owner) => new Border
    {
        Width = 4,
        Height = height,
        CornerRadius = new CornerRadius(2),
        Background = Rim,
        Opacity = opacity,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
    };

    /// <summary>One of a numeric editor's own step buttons: it steps the value up (1) or down (-1), by the step rule when one is given, else by the editor's increment.</summary>
    private static Button StepButton(NumericUpDown field, Func<decimal, int, decimal>? next, Action? stepped, string glyph, int direction)
    {
        var button = new Button
        {
            Content = glyph.Length > 0 ? glyph : direction > 0 ? "\u25B4" : "\u25BE",
            FontSize = 8,
            Padding = new Thickness(0),
            MinHeight = 0,
            MinWidth = 0,
            Focusable = false,
            Background = Brushes.Transparent,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        button.Click += (_, _) =>
        {
            decimal value = field.Value ?? 0m;
            decimal to = next?.Invoke(value, direction) ?? value + field.Increment * direction;
            field.Value = Math.Clamp(to, field.Minimum, field.Maximum);
            stepped?.Invoke();
        };
        return button;
    }

    /// <summary>Once the editor's template is in place, its step buttons go inside its text box, on the right.</summary>
    private static void StepsTemplateApplied(NumericUpDown field, Avalonia.Controls.Primitives.UniformGrid steps,
        Func<decimal, int, decimal>? next, Action? stepped, Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        if (e.NameScope.Find<TextBox>("PART_TextBox") is { } box && box.InnerRightContent is null)
            box.InnerRightContent = steps;
    }

    /// <summary>The keys of the component sections: those a symbol page builds per edit group, each titled with the part it changes.</summary>
    private static readonly string[] ComponentKeys = new[]
    {
        EditGroup.Node, EditGroup.Appearance, EditGroup.Text,
        EditGroup.Number, EditGroup.Image, EditGroup.Line,
        EditGroup.Fill, EditGroup.Other,
    }.Select(group => group.ToString()).ToArray();

    /// <summary>
    /// Puts the title icons (3D line, subject only, chroma key) in the title row of the first titled
    /// component, or takes them out when no component is titled.
    /// </summary>
    private void PlaceTitleIcons()
    {
        var slot = _titledFirst?.TitleSlot;
        foreach (var icon in new[] { _line3dIcon, _subjectOnlyIcon, _chromaIcon })
        {
            if (icon is null) continue;
            if (icon.Parent is Panel owner && !ReferenceEquals(owner, slot)) owner.Children.Remove(icon);
            if (slot is not null && icon.Parent is null)
            {
                icon.Margin = new Thickness(TitleIconGap, 0, 0, 0);
                slot.Children.Add(icon);
            }
        }
    }

    /// <summary>The line's style parts (start, line, end) side by side as one segmented row of picker buttons.</summary>
    private Control StyleRow(List<StylePart> styles)
    {
        var row = new Grid();
        for (int i = 0; i < styles.Count; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            var corner = new CornerRadius(i == 0 ? 4 : 0, i == styles.Count - 1 ? 4 : 0, i == styles.Count - 1 ? 4 : 0, i == 0 ? 4 : 0);
            var frame = new Border { CornerRadius = corner, Background = Face, BorderBrush = FaceBorder, BorderThickness = new Thickness(1), Height = DesignRow };
            frame.Child = StylePartButton(styles[i], frame, corner);
            Grid.SetColumn(frame, i);
            row.Children.Add(frame);
        }
        return row;
    }

    /// <summary>The style key a part shows: its property's value as a key.</summary>
    private static object StylePartCell(StylePart part) => part.KeyOf(part.Property.GetBoxed());

    /// <summary>Flips a switch property as one edit.</summary>
    private void SwapState(EditProperty property) =>
        ApplyEdit(property, () => property.SetBoxed(!(property.GetBoxed() is true)), property.Key, false);

    /// <summary>The value a binding shows when the selected drawings disagree, so no one value can be shown.</summary>
    private sealed class BindingUnset;

    /// <summary>The tooltip of a text alignment button.</summary>
    private static string SwitchAlignment(string key) => Localized("TextAlignment_" + key);

    /// <summary>A number as a number box shows it: to a thousandth at most.</summary>
    private static string NumberPerthousand(float number) => number.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>A typed number, its unit or any trailing text dropped; null when it holds no number.</summary>
    private static float? ParsedNumberUnit(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var number = new string(text.Trim().TakeWhile(c => char.IsDigit(c) || c is '.' or ',' or '-' or '+').ToArray());
        return float.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var value) ? value : null;
    }

    /// <summary>Whether a track keys the line's fill: the "fill" style itself or one of its "fill-" properties.</summary>
    private static bool IsFillTrack(string key) => key == "fill" || key.StartsWith("fill-", StringComparison.Ordinal);

    /// <summary>
    /// Scales every selected drawing's sizes (or thicknesses) to <paramref name="total"/> of what
    /// they were: a drag keeps one gesture open across its moves; any other change is a gesture of its own.
    /// </summary>
    private void ApplySizeAll(bool thickness, double total, bool dragging)
    {
        if (!_sizeAllOpen)
        {
            AllSizeBegin?.Invoke(thickness);
            _sizeAllOpen = true;
        }
        AllSizeTo?.Invoke((float)total);
        if (dragging) return;
        AllSizeEnd?.Invoke();
        _sizeAllOpen = false;
    }

    /// <summary>True while a whole intro/outro run holds the action window; a seek that stops or is stopped frees it.</summary>
    internal bool ActionWindowLocked { get; set; }

    /// <summary>The effect whose page is open, as the standard effect base its intro and outro live on.</summary>
    private Once.Drawing.Effects.DrawingEffectBase StandardEffect() => PageEffect as Once.Drawing.Effects.DrawingEffectBase;

    /// <summary>Draws the selected members again, as they stand now.</summary>
    private void DrawSelectedMembers() => Invalidate();

    /// <summary>The margin that puts a style button on its end's icon slot of the bar, as laid out now.</summary>
    private static Thickness StyleButtonGapToBar(IntroOutroBar bar, Button button) => bar.StyleButtonMargin(button);

    /// <summary>An Add row: the kind it adds, its button, the button's text, the note for the plan's effect and the rate picker (none for a pause).</summary>
    private sealed record AddButton(BandKind Kind, Button Button, TextBlock Text, TextBlock Effect, Picker? Rate);

    /// <summary>One apply button of the pause block and its text.</summary>
    private sealed record PauseTool(Button Button, TextBlock Text);

    /// <summary>The pause block: the length picker and the buttons that apply it to this action and to every action.</summary>
    private sealed record PauseBlock(Picker Length, PauseTool Action, PauseTool Project);

    /// <summary>
    /// The pauses in scope now: how many, in how many actions, and their shortest and longest length.
    /// </summary>
    internal sealed class PausesNow
    {
        private const double SameLength = 1e-9;

        public int Count { get; private init; }
        public int Actions { get; private init; }
        public double Shortest { get; private init; }
        public double Longest { get; private init; }

        /// <summary>True when there are pauses and they all have one length.</summary>
        public bool OneLength => Count > 0 && Longest - Shortest <= SameLength;

        /// <summary>Counts the pauses of each action's list; an action counts when it holds at least one pause.</summary>
        public static PausesNow Of(IEnumerable<IReadOnlyList<PauseInterval>> actions)
        {
            int count = 0, withPauses = 0;
            double shortest = double.MaxValue, longest = 0;
            foreach (var pauses in actions)
            {
                if (pauses.Count == 0) continue;
                withPauses++;
                foreach (var pause in pauses)
                {
                    count++;
                    shortest = Math.Min(shortest, pause.Duration);
                    longest = Math.Max(longest, pause.Duration);
                }
            }
            return count == 0 ? new PausesNow() : new PausesNow { Count = count, Actions = withPauses, Shortest = shortest, Longest = longest };
        }

        /// <summary>These pauses together with another set's.</summary>
        public PausesNow With(PausesNow other)
        {
            if (other.Count == 0) return this;
            if (Count == 0) return other;
            return new PausesNow
            {
                Count = Count + other.Count,
                Actions = Actions + other.Actions,
                Shortest = Math.Min(Shortest, other.Shortest),
                Longest = Math.Max(Longest, other.Longest),
            };
        }
    }

    /// <summary>
    /// A colour row's state: the preset swatches, the no-colour and add swatches, and the flyout
    /// with the custom picker whose live changes join one edit run that Cancel drops.
    /// </summary>
    private sealed partial class ColorRowState
    {
        public SidebarBuilder builder;
        public bool inBlock;
        public string key;
        public string title;
        public Binding binding;
        public IBrush green;
        public StackPanel custom;
        public Flyout flyout;
        public Path plus;
        public Button add;
        public Button none;
        public List<(SKColor Color, Button Button, IBrush Brush)> choices;
        public List<(SKColor Color, Button Button, IBrush Brush)> palette;
        public StackPanel swatches;
        public ColorControl picker;
        public SKColor before;
        public string run;
        public List<(DrawingSymbol symbol, object value, object ambient)> modelBefore;
        public Grid row;

        /// <summary>The colour the property holds now.</summary>
        internal SKColor Current() =>
            binding.Fit(binding.Property.GetBoxed()) is SKColor color ? color : SKColors.White;

        /// <summary>A swatch button: the content drawn in it, or the colour its tip names.</summary>
        internal Button Swatch(Control content, string tip, Action pick)
        {
            var button = new Button
            {
                Width = PaletteSide,
                Height = PaletteSide,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(2),
                BorderBrush = Brushes.Transparent,
                CornerRadius = new CornerRadius(4),
                Content = content,
                Background = content is null && Color.TryParse(tip, out var color) ? new SolidColorBrush(color) : Brushes.Transparent,
            };
            ToolTip.SetTip(button, tip);
            button.Click += (_, _) => pick();
            return button;
        }

        /// <summary>Rims the swatch of the shown colour (the no-colour swatch for a transparent one).</summary>
        internal void Show(SKColor color)
        {
            foreach (var (choice, button, _) in choices.Concat(palette))
                button.BorderBrush = color.Alpha > 0 && choice.WithAlpha(color.Alpha) == color ? green : Brushes.Transparent;
            if (none is not null) none.BorderBrush = color.Alpha == 0 ? green : Brushes.Transparent;
        }

        /// <summary>A preset as it is applied: it keeps the alpha of a see-through colour, and a colour that was none becomes solid.</summary>
        internal SKColor Chosen(SKColor choice)
        {
            byte alpha = Current().Alpha;
            return choice.WithAlpha(alpha == 0 ? (byte)255 : alpha);
        }

        /// <summary>Commits a colour as its own undo step.</summary>
        internal void Apply(SKColor color)
        {
            builder.Commit(binding, color);
            Show(color);
        }

        /// <summary>A live change from the picker, inside the held run.</summary>
        internal void Preview(SKColor color)
        {
            builder.Commit(binding, color, keyable: false, undoKey: run);
            Show(color);
        }

        internal void Pick(SKColor choice) => Apply(Chosen(choice));

        internal void PickNone() => Apply(Current().WithAlpha(0));

        /// <summary>The flyout closed: the held run ends as one step and the row shows the value.</summary>
        internal void FlyoutClosed(object sender, EventArgs e)
        {
            builder.HoldRun(run, false);
            builder.Refresh(binding, true);
        }

        /// <summary>The row left the tree: its flyout goes with it.</summary>
        internal void AddDetached(object sender, VisualTreeAttachmentEventArgs e) => flyout.Hide();
    }

    /// <summary>The picker's parts and state: the offers, the pinned box, the slider and the value it writes.</summary>
    internal sealed partial class Picker
    {
        private readonly Func<double, double> _positionOf;
        private readonly Func<double, string> _label;
        private readonly PickedValue _value;
        private readonly Action<double> _moved;
        private readonly List<double> _offered;
        private readonly TextBlock _current;
        private readonly Slider _slider;
        private bool _putting;
        private Action<bool>? _endTyping;

        /// <summary>The pinned box that shows the value, in the row of offers.</summary>
        public Border Current { get; }
        /// <summary>The picker as it is laid out: the offers and box over the slider.</summary>
        public Control View { get; }
        /// <summary>Where each offer sits on the slider's track.</summary>
        public IReadOnlyList<double> MarkPositions { get; }
        /// <summary>The text box open in place of the pinned box while a value is typed.</summary>
        public TextBox? Typing { get; private set; }
        /// <summary>Whom a typed value is for; a value typed while the owner changed is dropped.</summary>
        public Func<object>? Owner { get; set; }
        /// <summary>Runs when an offer is chosen.</summary>
        public Action<double>? Chosen { get; set; }
    }

    private sealed partial class Binding
    {
        /// <summary>The builder whose edits the binding commits through.</summary>
        public SidebarBuilder Builder;
        /// <summary>Whether the pointer is over the binding's control, or it has the keyboard.</summary>
        public bool Hover;
        public bool KeyFocus;

        /// <summary>Commits a value to the bound property, as one edit.</summary>
        public void Write(object value) => Builder.Commit(this, value);

        /// <summary>Stops the binding: refreshes no longer reach its control.</summary>
        public void Unwatch() => Put = null;
    }
}
