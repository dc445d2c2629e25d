/*
 * Helpers for the draw sidebar: they restyle buttons and checkboxes by overriding theme resource
 * keys on each control, build label-plus-control rows and compact numeric editors, and build
 * colour rows of swatches with a flyout for a custom colour. They also route edits. When nothing
 * is selected, an edit goes straight onto the style symbol. Otherwise it is committed to the
 * selection, with undo. The builder shares the caller's symbol list and lock, and keeps per-page
 * state in the fields declared near the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.VideoAnalyser.Localization;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// Builds the draw sidebar rows.
internal sealed partial class SidebarBuilder
{
    /// Sets hover/press states to look like the selected button.
    private static void ButtonStates(Button button, IBrush? lit = null)
    {
        // Setting these keys in the button's own Resources overrides the theme's brushes for this
        // button only. With no lit brush, the plain Face hover and press brushes are used.
        button.Resources["ButtonBackgroundPointerOver"] = lit ?? FaceHover;
        button.Resources["ButtonBorderBrushPointerOver"] = lit ?? FaceHoverBorder;
        button.Resources["ButtonBackgroundPressed"] = lit ?? FacePressed;
        button.Resources["ButtonBorderBrushPressed"] = lit ?? FaceHoverBorder;
        // Copies the foreground as it is now, so the text colour does not change on hover or
        // press. Set Foreground before calling this, as the cancel button in ColorRow does.
        button.Resources["ButtonForegroundPointerOver"] = button.Foreground;
        button.Resources["ButtonForegroundPressed"] = button.Foreground;
    }

    /// Fills a button green or back to plain, both at once.
    private static void SetLit(Button button, bool on, IBrush green)
    {
        // Background, border and both interaction states all take the same green, so a lit button
        // looks the same when hovered. Passing off restores Face, FaceBorder and the plain hover
        // brushes.
        button.Background = on ? green : Face;
        button.BorderBrush = on ? green : FaceBorder;
        ButtonStates(button, on ? green : null);
    }

    /// A button with a rim or a plain one — its thickness changes too.
    private static void SetRim(Button button, bool on, Thickness normal)
    {
        // On gives a 2 px Rim border. Off restores FaceBorder at the caller's normal thickness.
        button.BorderBrush = on ? Rim : FaceBorder;
        button.BorderThickness = on ? new(2) : normal;
        // Resets the hover brushes first. The override below must come after this call, or it
        // would be overwritten and the rim would vanish on hover.
        ButtonStates(button);
        if (on) button.Resources["ButtonBorderBrushPointerOver"] = button.Resources["ButtonBorderBrushPressed"]
            = Rim;
    }

    /// Hover and press states for a checkbox's normal or pressed-style box.
    private static void CheckBoxStates(CheckBox checkBox)
    {
        // Builds keys such as "CheckBoxCheckBackgroundFillCheckedPointerOver" for each of the
        // three check states.
        foreach (var state in new[] { "Unchecked", "Checked", "Indeterminate" })
        {
            checkBox.Resources["CheckBoxCheckBackgroundFill" + state + "PointerOver"] = HoverFill;
            checkBox.Resources["CheckBoxCheckBackgroundStroke" + state + "PointerOver"] = HoverBorder;
            checkBox.Resources["CheckBoxCheckBackgroundFill" + state + "Pressed"] = PressedFill;
            checkBox.Resources["CheckBoxCheckBackgroundStroke" + state + "Pressed"] = HoverBorder;
            // The glyph stays white at rest, on hover and when pressed, which sets nine glyph keys
            // in all.
            foreach (var suffix in new[] { "", "PointerOver", "Pressed" })
                checkBox.Resources["CheckBoxCheckGlyphForeground" + state + suffix] = Brushes.White;
        }
    }

    /// <summary>
    /// Stretches the button across its column, centres its content and gives it the plain hover
    /// states. It returns the same button so it can be used inline.
    /// </summary>
    private static Button WideButton(Button button)
    {
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        ButtonStates(button);
        return button;
    }

    /// A tiny label above a stepping editor.
    private static TextBlock FieldCaption(string text) => new()
    {
        Text = text,
        Foreground = Brushes.Gainsboro,
        FontSize = 11,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// A numeric editor the size of the page's native ones, with its own steppers.
    private static NumericUpDown CompactNumeric(double min, double max, object shown,
        double increment, Action? stepped = null, string format = "0.0##") => Stepped(new()
    {
        Minimum = (decimal)min,
        Maximum = (decimal)max,
        Value = Convert.ToDecimal(shown),
        Increment = (decimal)increment,
        FormatString = format,
        FontSize = 12,
        ShowButtonSpinner = false,
        MinWidth = 0,
        Padding = new(6, 6, 2, 5),
    }, stepped: stepped);

    /// Gives a numeric editor its own up and down step buttons, placed once
    /// its template is applied.
    internal static NumericUpDown Stepped(NumericUpDown field,
        Func<decimal, int, decimal>? next = null, Action? stepped = null)
    {
        // Two stacked cells 16 px wide. The last StepButton argument is 1 for the upper button and
        // -1 for the lower one.
        var steps = new UniformGrid { Rows = 2, Columns = 1, Width = 16, Margin = new(0, 4, 4, 4) };
        steps.Children.Add(StepButton(field, next, stepped, "", 1));
        steps.Children.Add(StepButton(field, next, stepped, "", -1));
        // The grid is only handed to StepsTemplateApplied and is not added to any parent here. The
        // handler runs on every template application of the field.
        field.TemplateApplied += (_, e) => StepsTemplateApplied(field, steps, next, stepped, e);
        return field;
    }

    /// A caption stacked above its editor.
    private static Control Labeled(string label, Control editor)
    {
        // Caption and editor are 2 px apart, with the caption in 12 pt Gainsboro.
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock { Text = label, Foreground = Brushes.Gainsboro, FontSize = 12 });
        stack.Children.Add(editor);
        return stack;
    }

    /// Tightens a row's text boxes and pulls the row up under the one before it.
    internal static Control CloseRow(Control row)
    {
        // Anything that is not a Grid is returned untouched.
        if (row is not Grid grid) return row;
        foreach (var box in grid.GetLogicalDescendants().OfType<TextBox>())
        {
            // Every logical descendant TextBox is pinned to exactly 24 px tall, with slim padding.
            box.MinHeight = box.MaxHeight = 24;
            box.Padding = new(6, 2, 6, 2);
            box.VerticalContentAlignment = VerticalAlignment.Center;
        }
        // Close spacing with endsRun false, so no extra gap is left below the row.
        StandClose(grid, true);
        return grid;
    }

    /// Sets a row to its close or normal height and margin.
    internal static void StandClose(Grid row, bool close, bool endsRun = false)
    {
        // A close row overlaps the row above by 3 px. If it ends a run of close rows, a 6 px
        // bottom margin separates it from what follows. A normal row gets a zero margin.
        row.Height = close ? CloseRowHeight : RowHeight;
        row.Margin = close ? new Thickness(0, -3, 0, endsRun ? 6 : 0) : default;
    }

    /// <summary>
    /// The 8 px top margin separates each section from the rows above it.
    /// </summary>
    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        Foreground = Brushes.White,
        Margin = new(0, 8, 0, 0),
    };

    internal static TextBlock RowLabel(string text)
    {
        // Long labels are cut with an ellipsis, so the tooltip below carries the full text.
        var label = new TextBlock
        {
            Text = text,
            Foreground = Brushes.Gainsboro,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(0, 0, 6, 0),
        };
        ToolTip.SetTip(label, text);
        return label;
    }

    /// <summary>
    /// Wraps a plain string in a RowLabel before building the row.
    /// </summary>
    private static Grid Row(string label, Control control) => Row(RowLabel(label), control);

    /// A label column and the control beside it.
    private static Grid Row(Control label, Control control)
    {
        // The invariant culture keeps '.' as the decimal separator in the column string. For
        // example, 90.5 gives "90.5,*", whereas a comma culture would give "90,5,*" and be read as
        // three columns.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(LabelColumn.ToString(CultureInfo.InvariantCulture) + ",*"),
            Height = RowHeight,
        };
        // The label stays in column 0, the default, and the control moves to column 1.
        row.Children.Add(label);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    private static Control CheckRow(string label, CheckBox checkBox)
    {
        // The label becomes the checkbox's own content, so the checkbox is the whole row, with no
        // separate label column.
        checkBox.Content = new TextBlock
        {
            Text = label,
            Foreground = Brushes.Gainsboro,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        checkBox.MinWidth = 0;
        checkBox.Height = RowHeight;
        checkBox.VerticalContentAlignment = VerticalAlignment.Center;
        return checkBox;
    }

    /// <summary>
    /// Every sidebar label key is looked up under the "DrawSidebar_" prefix.
    /// </summary>
    private static string Localized(string key) => Labels.GetLabel("DrawSidebar_" + key);

    /// The localized text, or the fallback when the key has no translation.
    private static string Localized(string key, string fallback)
    {
        var text = Localized(key);
        // A result equal to the full prefixed key is taken to mean there is no translation.
        return text == "DrawSidebar_" + key ? fallback : text;
    }

    /// Colour properties apart from all the others.
    internal static (List<EditProperty>, List<EditProperty>) SplitColors(IEnumerable<EditProperty> properties)
    {
        // Sorts in a single pass and keeps the input order within each list.
        var colors = new List<EditProperty>();
        var others = new List<EditProperty>();
        foreach (var property in properties)
            (property.Kind == EditPropertyKind.Color ? colors : others).Add(property);
        return (colors, others);
    }

    /// The side of a swatch so the whole row fits the given width.
    internal static double SwatchSideFor(double width) =>
        Math.Clamp(Math.Floor((width - (SwatchCount - 1) * 4d) / SwatchCount), 16, 22);

    /// The preset colours plus the no-colour and custom swatches.
    private static int SwatchCount => ColorChoices.Length + 2;

    /// The short label key of a colour property, or null when it has none.
    internal static string? ShortColorKey(EditProperty property)
    {
        // Strips NodePrefix (ordinal match) so that prefixed keys map the same way as plain ones.
        var key = property.Key.StartsWith(NodePrefix, StringComparison.Ordinal)
            ? property.Key.Substring(NodePrefix.Length) : property.Key;
        // "line" and "lineColor" become just "Color" inside the Line group, where the group
        // already says line. Unknown keys fall back to the display Name, and then to null, in
        // which case ColorRow shows the full title.
        return key switch
        {
            "color" => "Color",
            "fill" => "Fill",
            "fillA" => "Fill1",
            "fillB" => "Fill2",
            "line" or "lineColor" => property.Group == EditGroup.Line ? "Color" : "Line",
            "shine" => "Shine",
            "inner" => "Inner",
            "outer" => "Outer",
            "dots" => "Dots",
            "radar" => "Radar",
            "rays" => "Rays",
            "rim" => "Rim",
            "vision" => "Vision",
            "wave" => "Wave",
            "decoration" => "Decoration",
            "numberColor" => "Number",
            "numberFill" => "Background",
            _ => property.Name switch
            {
                "Trail color" => "Trail",
                "Light color" => "Light",
                "Bottom color" => "Bottom",
                "Top color" => "Top",
                _ => null,
            },
        };
    }

    /// A checkerboard that shows through transparent colours.
    private static IBrush Checker
    {
        get
        {
            // Built on the first get and reused after that.
            if (_checker == null)
            {
                // A white 8×8 tile with two 4×4 PlainSwatch squares on its diagonal. It is tiled
                // every 8 absolute pixels.
                var tiles = new DrawingGroup();
                tiles.Children.Add(new GeometryDrawing { Brush = Brushes.White, Geometry = Geometry.Parse("M0,0H8V8H0Z") });
                tiles.Children.Add(new GeometryDrawing { Brush = PlainSwatch, Geometry = Geometry.Parse("M0,0H4V4H0Z M4,4H8V8H4Z") });
                _checker = new DrawingBrush
                {
                    TileMode = TileMode.Tile,
                    DestinationRect = new RelativeRect(0, 0, 8, 8, RelativeUnit.Absolute),
                    Drawing = tiles,
                };
            }
            return _checker;
        }
    }

    /// <summary>
    /// Alpha is dropped. For example, SKColor(255, 128, 0) gives "#FF8000".
    /// </summary>
    private static string HexOf(SKColor color) => $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}";

    private void BuildColorPicker(List<EditProperty> colors)
    {
        // With no colour properties, no section title is added.
        if (colors.Count == 0) return;
        Into.Children.Add(SectionTitle(Localized("Colors")));
        AddColorRows(colors);
    }

    /// A colour property's row: the preset swatches, no colour, and a flyout
    /// for adding a custom colour.
    private Control ColorRow(EditProperty property, bool inBlock = false)
    {
        // All of the row's controls and handlers share this state object. The binding turns any
        // value that is not an SKColor into white.
        var state = new ColorRowState
        {
            builder = this,
            inBlock = inBlock,
            key = property.Key,
            title = LabelOf(property),
            binding = Bind(property, value => value is SKColor color ? color : SKColors.White),
            green = Rim,
        };
        // The flyout's content, 220 px wide, opens to the left of the row.
        state.custom = new StackPanel { Spacing = BlockRowGapPx, Width = 220 };
        state.flyout = new Flyout
        {
            Placement = PlacementMode.Left,
            FlyoutPresenterTheme = ColorPickerTheme(),
            Content = state.custom,
        };
        state.plus = new Path
        {
            Data = Geometry.Parse("M0,4H8M4,0V8"),
            Width = 8,
            Height = 8,
            StrokeThickness = 1.5,
        };
        // The add swatch's click action does nothing. Clicking it opens its flyout instead.
        state.add = state.Swatch(state.plus, Localized("AddCustomColor"), () => { });
        state.add.Flyout = state.flyout;
        state.add.DetachedFromVisualTree += state.AddDetached;
        var cross = new Path
        {
            Data = Geometry.Parse("M0,1L1,0"),
            Stretch = Stretch.Fill,
            Stroke = Brushes.Red,
            StrokeThickness = 2,
        };
        // choices keeps each preset's colour, button and brush, for use in picking and in Show.
        state.none = null;
        state.choices = new List<(SKColor, Button, IBrush)>();
        state.palette = new List<(SKColor, Button, IBrush)>();
        state.swatches = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Children go in the order presets, then no-colour, then add. That is ColorChoices.Length
        // + 2 swatches, which matches SwatchCount.
        foreach (var choice in ColorChoices)
        {
            var swatch = state.Swatch(null, HexOf(choice), () => state.Pick(choice));
            state.choices.Add((choice, swatch, TimelineUi.Brush(choice)));
            state.swatches.Children.Add(swatch);
        }
        // Stretching the content lets the Stretch.Fill diagonal run corner to corner across the
        // whole swatch.
        state.none = state.Swatch(cross, Localized("NoColor"), state.PickNone);
        state.none.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        state.none.VerticalContentAlignment = VerticalAlignment.Stretch;
        state.swatches.Children.Add(state.none);
        state.swatches.Children.Add(state.add);
        state.picker = null;
        // Records the value before any flyout edit. run is the key with "#picker" appended.
        state.before = state.Current();
        state.run = state.key + "#picker";
        state.flyout.Closed += state.FlyoutClosed;
        state.modelBefore = new List<(DrawingSymbol, object, object)>();
        state.flyout.Opening += state.FlyoutOpening;

        // The column string "*,6,*" gives two equal halves with a 6 px gap. Cancel stays in column
        // 0 and Confirm moves to column 2.
        var cancel = PanelButton(Localized("Cancel"), state.Cancel, null);
        var confirm = PanelButton(Localized("Add"), state.Confirm, null);
        confirm.Background = Lit;
        confirm.BorderBrush = Lit;
        ButtonStates(confirm, Lit);
        var buttons = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,*") };
        foreach (var button in new[] { cancel, confirm })
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            buttons.Children.Add(button);
        }
        // Foreground is set to black before ButtonStates, so the copied hover and press
        // foregrounds are black too.
        cancel.Background = cancel.BorderBrush = CancelFace;
        cancel.Foreground = Brushes.Black;
        ButtonStates(cancel, CancelFace);
        cancel.FontWeight = confirm.FontWeight = FontWeight.SemiBold;
        Grid.SetColumn(confirm, 2);
        state.custom.Children.Add(new TextBlock
        {
            Text = Localized("AddCustomColor"),
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        state.custom.Children.Add(buttons);

        // Values put through the binding now go through the state. The row is then shown once with
        // the current value.
        state.binding.Put = state.Put;
        state.Show(state.Current());
        var shortKey = ShortColorKey(property);
        // Uses the short localized label when one exists, otherwise the property's title.
        var label = shortKey != null ? Localized("Color_" + shortKey) : state.title;
        state.row = Row(label, state.swatches);
        // When the property has no LabelKey, the tooltip repeats the short label. Otherwise it
        // shows the full title.
        ToolTip.SetTip(state.row.Children[0], property.LabelKey == null ? label : state.title);
        // Fits the swatches once at width 0 before layout. RowSizeChanged refits them whenever the
        // row resizes.
        state.Fit(0);
        state.row.SizeChanged += state.RowSizeChanged;
        return state.row;
    }

    private readonly List<(DrawingSymbol, EnterField, EnterField)> _statics = new();
    private readonly Dictionary<BandKind, double> _durationPicks = new();
    private readonly Dictionary<BandKind, double> _ratePicks = new();
    private readonly List<AddButton> _adds = new();
    private readonly List<(BandKind, Button, Border)> _kindButtons = new();
    private readonly List<DrawingSymbol> _subscribedSymbols = new();
    private List<Section> _sections = new();
    private IReadOnlyList<DrawingSymbol> _members = Array.Empty<DrawingSymbol>();
    private string _membersShape = "";
    private IReadOnlyList<DrawingSymbol> _reportedSymbols = Array.Empty<DrawingSymbol>();
    /// <summary>
    /// Starts out holding "Effects". Comparison is ordinal, so matching is case-sensitive.
    /// </summary>
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal) { "Effects" };
    /// <summary>
    /// Both indices start at -1, which is outside any valid index.
    /// </summary>
    private int _effectPageIndex = -1;
    private int _effectPageSymbolIndex = -1;

    public SidebarBuilder(List<DrawingSymbol> symbols, object symbolsLock)
    {
        // Keeps references to the caller's list and lock, not copies.
        _symbols = symbols;
        _symbolsLock = symbolsLock;
    }

    /// The first selected symbol, or the style when nothing is selected.
    private DrawingSymbol? Selected
    {
        get
        {
            // Falls back to Style when there is no selection, and Style is itself null while a
            // band is selected.
            var selection = GetSelection();
            if (selection == null || selection.Count <= 0) return Style;
            return selection[0];
        }
    }

    /// <summary>
    /// Combines the selected band's state with the style, so a band hides the style.
    /// </summary>
    private DrawingSymbol? Style => StyleUnlessBand(BandOn(GetSelectedBand()), GetStyle());

    /// No style while a band is selected.
    internal static DrawingSymbol? StyleUnlessBand(bool bandOn, DrawingSymbol? style) => bandOn ? null : style;

    /// <summary>
    /// Guid.Empty means no band. Otherwise the band counts as on if it matches a pause or a pause
    /// segment.
    /// </summary>
    private bool BandOn(Guid band) =>
        band != Guid.Empty && (Pauses.Find(band) != null || Pauses.FindSegment(band) != null);

    private PauseTimeline Pauses => GetPauses();

    /// The symbols a page edits: the selection, or else the style alone.
    internal static IReadOnlyList<DrawingSymbol> PageMembers(IReadOnlyList<DrawingSymbol> selection, DrawingSymbol? style)
    {
        // A non-empty selection is returned as it is. Otherwise the style is wrapped in a
        // one-element array, or an empty one if there is no style.
        if (selection.Count > 0) return selection;
        return style != null ? new[] { style } : Array.Empty<DrawingSymbol>();
    }

    /// <summary>
    /// True only when nothing is selected and a style is available.
    /// </summary>
    private bool OnStyle => GetSelection().Count == 0 && Style != null;

    /// <summary>
    /// Shorthand for an edit with no property, no undo key and no pick, keyable by default.
    /// </summary>
    private void ApplyEdit(Action apply) => ApplyEdit(null, apply, null, true, null);

    /// Applies an edit straight to the style, or commits it to the selection.
    private void ApplyEdit(EditProperty? property, Action apply, string? undoKey = null, bool keyable = true,
        StylePick? pick = null)
    {
        // While Building, the CanEdit check is skipped, and so is the QueueUpdate at the end.
        if (!Building && !CanEdit()) return;
        if (OnStyle)
        {
            // Applying is restored in finally, so nested calls keep the outer value and an
            // exception cannot leave the flag set.
            var wasApplying = Applying;
            Applying = true;
            try { apply(); }
            finally { Applying = wasApplying; }
        }
        else
            CommitEdit(property, apply, undoKey, keyable, pick);
        if (!Building) QueueUpdate();
    }

    /// Runs an edit with its own undo step, or directly on the style.
    private bool Step(string undoLabel, Action edit)
    {
        // Style edits run without an undo step. Other edits capture the state before the edit and
        // push it as the undo step afterwards. Capturing after the edit would record the changed
        // state.
        if (!CanEdit()) return false;
        if (OnStyle)
        {
            edit();
            return true;
        }
        var state = CaptureState();
        edit();
        PushUndo(undoLabel, state, false);
        return true;
    }
}
