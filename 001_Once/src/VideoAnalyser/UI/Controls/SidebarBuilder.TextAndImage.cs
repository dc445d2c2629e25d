/*
 * Builds the sidebar rows for text symbols, images, behaviour flags and the intro/outro animation
 * section, working on the primary Symbol and the selected Members. Each Build method pulls edit
 * properties for one group through Of and appends controls to Into.Children, except the chroma and
 * subject-only toggles, which go to _building.Outside and are also kept in fields. Property edits
 * go through Bind bindings: Write pushes a new value and Put repaints the control when the shown
 * value changes. Design and image-kind changes instead go through SwapDesign, which maps each
 * member to a replacement or null.
 */
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Images;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Magnifier;
using Once.Drawing.Symbols.Players;
using Once.Drawing.Symbols.Text;
using Once.Drawing.Timeline;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
    /// <summary>
    /// Returns design keys only for text symbols, and only when every member after the first offers
    /// exactly the same keys in the same order. Any mismatch, or no keys at all, yields an empty
    /// list, so no design row is built.
    /// </summary>
    private IReadOnlyList<string> TextDesignChoices()
    {
        if (Symbol is not TextBaseSymbol)
            return Array.Empty<string>();
        var choices = DesignChoices(Symbol, ToolbarOffers);
        if (choices.Count == 0 || !Members.Skip(1).All(member => DesignChoices(member, ToolbarOffers).SequenceEqual(choices)))
            return Array.Empty<string>();
        return choices;
    }
    /// <summary>
    /// A toolbar key counts as offered only when its toolbar entry is editable; this filter is
    /// passed to DesignChoices for every member.
    /// </summary>
    private bool ToolbarOffers(string key) => IsEditable(ToolbarEntry(key));

    /// <summary>
    /// Thumbnails come from the toolbar thumb for each key, and a null key shows as an empty label.
    /// A click does nothing without a key or a current selection; otherwise it swaps each member to
    /// the chosen design.
    /// </summary>
    private Control TextDesignRow(IReadOnlyList<string> designs) => DesignGrid(designs, TypeKey(Symbol.GetType()), 5, DesignRow,
        key => ThumbFace(ToolbarThumb(key, DesignSide), key), key => key ?? "",
        key =>
        {
            if (key is null || Current is null)
                return;
            // OnStyle is read before the swap, so the terrain check below sees the state from
            // before SwapDesign ran.
            var onStyle = OnStyle;
            // Field mapping is ensured only when the swap succeeded, OnStyle was false and the
            // chosen entry needs terrain.
            if (SwapDesign(member => AsDesign(member, key)) && !onStyle && ToolbarEntry(key) is INeedsTerrain)
                EnsureFieldMapping(GetSelection());
        });

    private void BuildNumber()
    {
        var number = Of(EditGroup.Number);
        // Colour properties are skipped here and added by AddColorRows afterwards, so colour rows
        // always follow the other number rows.
        foreach (var property in number.Where(property => !IsColor(property)))
            Into.Children.Add(property.Kind == EditPropertyKind.Text
                ? Row(LabelOf(property), TextEditor(property))
                : PlainRow(property));
        AddColorRows(number);
    }

    private void BuildTextRows(List<EditProperty> text, string? title, string keyPrefix, bool closeRotation = false)
    {
        // Cleared before the empty check, so a rebuild with no text properties still drops the
        // previous editor reference.
        _textEditor = null;
        if (text.Count == 0)
            return;
        if (title is not null)
            Into.Children.Add(SectionTitle(title));

        // Text goes in the star column 0 and the number in the fixed 56-wide column 2, with a
        // 6-wide gap between.
        var wordRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,6,56") };
        foreach (var (keyed, column) in new[] { ("text", 0), ("number", 2) })
        {
            var property = This(keyed);
            if (property is null)
                continue;
            var editor = TextEditor(property);
            editor.MinHeight = RowHeight;
            editor.VerticalContentAlignment = VerticalAlignment.Center;
            editor.PlaceholderText = LabelOf(property);
            ToolTip.SetTip(editor, LabelOf(property));
            AutomationProperties.SetName(editor, LabelOf(property));
            Grid.SetColumn(editor, column);
            // Without a number property the text editor spans all three columns; the number editor
            // itself never spans.
            if (This("number") is null)
                Grid.SetColumnSpan(editor, 3);
            wordRow.Children.Add(editor);
        }
        if (wordRow.Children.Count > 0)
            Into.Children.Add(wordRow);

        if (This("font") is EnumEditProperty font)
        {
            var picker = KeyCombo(font, font.Options, font.Keyable);
            picker.MinHeight = RowHeight;
            picker.HorizontalAlignment = HorizontalAlignment.Stretch;
            ToolTip.SetTip(picker, LabelOf(font));
            AutomationProperties.SetName(picker, LabelOf(font));
            Into.Children.Add(picker);
        }

        // Bold sits in column 0 and italic in column 2; the star column pushes the alignment
        // buttons into columns 4, 6 and 8 at the right edge.
        var style = new Grid { ColumnDefinitions = new ColumnDefinitions("32,4,32,*,32,4,32,4,32") };
        if (This("bold") is { } bold)
            Slot(TextToggle(bold, new TextBlock { Text = "B", FontWeight = FontWeight.Bold }), 0);
        if (This("italic") is { } italic)
            Slot(TextToggle(italic, new TextBlock { Text = "I", FontStyle = FontStyle.Italic }), 2);

        var align = This("align") as EnumEditProperty;
        if (align is not null)
        {
            var alignButtons = ChoiceButtons(align, AlignFace, SwitchAlignment, false);
            // At most three alignment buttons are placed: index 0 goes to column 4, 1 to 6 and 2
            // to 8; further options are dropped.
            for (var index = 0; index < alignButtons.Count && index < 3; index++)
                Slot(alignButtons[index], 4 + index * 2);
        }
        if (style.Children.Count > 0)
            Into.Children.Add(style);

        // Size and spacing rows appear only as preset combos, so a property with no presets gets
        // no row here.
        if (This("fontSize") is NumberEditProperty { Presets: { Count: > 0 } })
            Into.Children.Add(Row(Localized("Size"), NumberCombo((NumberEditProperty)This("fontSize")!)));
        if (This("lineSpacing") is NumberEditProperty { Presets: { Count: > 0 } })
            Into.Children.Add(Row(Localized("Spacing"), NumberCombo((NumberEditProperty)This("lineSpacing")!)));
        // closeRotation only wraps the rotation row in CloseRow; the row itself is the same either
        // way.
        if (This("rotation") is { } rotation)
            Into.Children.Add(closeRotation
                ? CloseRow(LineNumberRow(rotation))
                : LineNumberRow(rotation));

        // Looks up the first property whose key is the prefix plus the short key, for example
        // prefix "label." and "bold" give "label.bold"; null when absent.
        EditProperty? This(string key) => text.FirstOrDefault(property => property.Key == keyPrefix + key);

        void Slot(Control control, int column)
        {
            Grid.SetColumn(control, column);
            style.Children.Add(control);
        }
    }

    private Button TextToggle(EditProperty property, TextBlock face)
    {
        // The binding shows true only when the value is exactly true, so null or any non-bool
        // value reads as off.
        var binding = Bind(property, value => value is true);
        var green = Lit;
        // The button gets a no-op action; the toggle happens in the Click handler below.
        var button = PanelButton("", () => { }, LabelOf(property));
        // Writes the negation of the shown value, treating null as false.
        button.Click += (_, _) => binding.Write(!(bool)(binding.Shown ?? false));
        AutomationProperties.SetName(button, LabelOf(property));
        face.FontSize = 14;
        button.Content = face;
        button.Height = 28;
        button.Padding = new Thickness(0);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        // Put repaints the foreground whenever the bound value changes, green when on and white
        // when off; the direct call sets the starting colour.
        void Repaint(object? shown) => button.Foreground = (bool)(shown ?? false) ? green : Brushes.White;
        binding.Put = Repaint;
        Repaint(binding.Shown);
        return button;
    }

    private static object AlignFace(string key)
    {
        // Any key other than Center or Right draws left-aligned bars.
        var justify = key switch { "Center" => HorizontalAlignment.Center, "Right" => HorizontalAlignment.Right, _ => HorizontalAlignment.Left };
        var glyph = new StackPanel { Width = 14, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // Four thin bars of widths 14, 9, 12 and 7, all aligned the same way, sketch the alignment
        // inside a 14-wide glyph.
        foreach (var width in new[] { 14.0, 9, 12, 7 })
            glyph.Children.Add(new Border { Width = width, Height = 1.5, Background = Brushes.White, HorizontalAlignment = justify });
        return glyph;
    }

    private void BuildImage()
    {
        if (Symbol is not ImageSymbol image)
            return;
        var props = Of(EditGroup.Image);
        // Rotation and aspect-lock rows are added even when the terrain button below is skipped.
        if (props.FirstOrDefault(property => property.Key == "rotation") is { } rotation)
            Into.Children.Add(LineNumberRow(rotation));
        if (props.FirstOrDefault(property => property.Key == "aspectLock") is { } aspect)
            Into.Children.Add(PlainRow(aspect));

        var terrain = image is TerrainImageSymbol;
        // A flat image gets the lay-on-pitch button only if CanLayOnPitch allows it; a terrain
        // image can always go back.
        if (!terrain && !CanLayOnPitch())
            return;
        // The button needs every member to be an image of the same kind as the primary one; a mix
        // of flat and terrain images shows nothing.
        if (!Members.All(member => member is ImageSymbol && (member is TerrainImageSymbol) == terrain))
            return;

        var swap = PanelButton(terrain ? Localized("BackToFlatImage") : Localized("LayOnPitch"), () =>
        {
            if (Current is null)
                return;
            // Each member converts only in the direction of the button; members that are already
            // of the target kind map to null.
            SwapDesign(member => member switch
            {
                ImageSymbol i when !terrain && i is not TerrainImageSymbol => i.ToTerrain(),
                ImageSymbol i when terrain && i is TerrainImageSymbol => i.ToRegular(),
                _ => null,
            });
        }, terrain ? Localized("BackToFlatImageTip") : Localized("LayOnPitchTip"));
        swap.HorizontalAlignment = HorizontalAlignment.Stretch;
        swap.HorizontalContentAlignment = HorizontalAlignment.Center;
        ButtonStates(swap);
        Into.Children.Add(swap);
    }

    private List<EditProperty> BehaviourProperties()
    {
        var props = Of(EditGroup.Behaviour);
        // The chroma property is offered only when every member supports chroma keying.
        if (Members.All(member => member.SupportsChromaKey))
            props.Add(ChromaProperty(Symbol));
        return props;
    }

    private void BuildBehaviour()
    {
        // Chroma and subject-only become icon buttons outside the row stack; every other behaviour
        // property becomes a plain row.
        foreach (var behaviour in BehaviourProperties())
            if (behaviour.Key == "chroma")
                ChromaIcon(behaviour);
            else if (behaviour.Key == SubjectOnlyKey)
                SubjectOnlyIcon(behaviour);
            else
                Into.Children.Add(PlainRow(behaviour));
    }

    private void SubjectOnlyIcon(EditProperty property)
    {
        var binding = Bind(property, value => value is true);
        var icon = new Path { Data = StreamGeometry.Parse(SubjectOnlyFigure), Stretch = Stretch.Uniform, Width = 16, Height = 16 };
        var face = new Border { CornerRadius = new CornerRadius(4), Background = Brushes.Transparent, Child = icon };
        // The template returns the face border itself, so the hover handlers on the face set the
        // visible background.
        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Template = new FuncControlTemplate<Button>((_, _) => face),
        };
        face.PointerEntered += (_, _) => face.Background = Hover;
        face.PointerExited += (_, _) => face.Background = Brushes.Transparent;
        ToolTip.SetTip(button, LabelOf(property));
        AutomationProperties.SetName(button, LabelOf(property));
        // The icon fill is Lit when the value is true and Hint otherwise, with null read as false.
        void Repaint(object? shown) => icon.Fill = (bool)(shown ?? false) ? Lit : Hint;
        binding.Put = Repaint;
        Repaint(binding.Shown);
        button.Click += (_, _) => binding.Write(!(bool)(binding.Shown ?? false));
        // Placed in _building.Outside rather than Into, and the button is kept in
        // _subjectOnlyIcon.
        _building!.Outside.Add(button);
        _subjectOnlyIcon = button;
    }

    private void ChromaIcon(EditProperty property)
    {
        var binding = Bind(property, value => value is true);
        var icon = new Path { Data = StreamGeometry.Parse(StringToIImageResolver.GetIconDrawingPath("ChromakeyIcon")), Stretch = Stretch.Uniform, Width = 18, Height = 18 };
        var face = new Border { CornerRadius = new CornerRadius(4), Background = Brushes.Transparent, Child = icon };
        var button = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Template = new FuncControlTemplate<Button>((_, _) => face),
        };
        face.PointerEntered += (_, _) => face.Background = Hover;
        face.PointerExited += (_, _) => face.Background = Brushes.Transparent;
        ToolTip.SetTip(button, Localized("BehindPlayers"));
        AutomationProperties.SetName(button, Localized("BehindPlayers"));
        // Same toggle pattern as the subject-only icon, but the on state uses the ChromaOff brush
        // and the tooltip is fixed text.
        void Repaint(object? shown) => icon.Fill = (bool)(shown ?? false) ? ChromaOff : Hint;
        binding.Put = Repaint;
        Repaint(binding.Shown);
        button.Click += (_, _) => binding.Write(!(bool)(binding.Shown ?? false));
        _building!.Outside.Add(button);
        _chromaIcon = button;
    }

    /// <summary>
    /// Falls back to gray when there is no application or the resource is missing or not a brush.
    /// </summary>
    private static IBrush ChromaOff =>
        Application.Current?.FindResource("OnceColor-GreyLight") as IBrush ?? Brushes.Gray;

    /// <summary>
    /// The "natural" style is removed when the symbol has no natural intro; otherwise all intro
    /// keys are offered.
    /// </summary>
    internal static IReadOnlyList<string> IntroKeysFor(bool hasNaturalIntro) =>
        hasNaturalIntro ? IntroOutroStyles.IntroKeys : IntroOutroStyles.IntroKeys.Where(style => style != "natural").ToList();

    /// <summary>
    /// The tuple compares by value and leaves out both delays, so two states that differ only in
    /// delay give equal shapes.
    /// </summary>
    private static object EdgeSlotsShape(IReadOnlyList<string> introKeys,
        (double Delay, double Length, double MaxLength) intro, (double Delay, double Length, double MaxLength) outro) =>
        (string.Join(',', introKeys), intro.Length, intro.MaxLength, outro.Length, outro.MaxLength);

    private object IntroOutroShape()
    {
        // Magnifier-only selections get "none", matching BuildIntroOutro, which skips them.
        if (MagnifiersOnly(Members))
            return "none";
        return EdgeSlotsShape(IntroStylesOffered(Symbol),
            IntroOutroStyles.IntroRange(Symbol.Intro.Style, Symbol.NaturalIntroSeconds),
            IntroOutroStyles.OutroRange(Symbol.Outro.Style, Symbol.NaturalOutroSeconds));
    }

    /// <summary>
    /// An empty member list is not magnifier-only, so it falls through to the normal intro/outro
    /// path.
    /// </summary>
    internal static bool MagnifiersOnly(IReadOnlyList<DrawingSymbol> members) =>
        members.Count > 0 && members.All(member => member is MagnifierSymbol);

    internal static IReadOnlyList<string> IntroStylesOffered(DrawingSymbol symbol) => IntroKeysFor(symbol.HasNaturalIntro);

    internal static string StyleLabel(string key) => Localized("EdgeStyle_" + key, key);

    internal static string StyleTip(string key) => Localized("AnimationStyleTip") + ": " + StyleLabel(key);

    /// <summary>
    /// The length control applies only when the range allows a positive maximum length.
    /// </summary>
    internal static bool LengthShown((double Delay, double Length, double MaxLength) range) => range.MaxLength > 0;

    private void BuildIntroOutro()
    {
        if (MagnifiersOnly(Members))
            return;
        Into.Children.Add(EdgeTitles());
        // Writes run inside one plain edit named "intro/outro", applying the change to each
        // member's intro and outro and invalidating that member. Preview callbacks receive a fresh
        // copy of the member list.
        BuildIntroOutro("", IntroStylesOffered(Symbol), () => Symbol.Intro, () => Symbol.Outro,
            () => Symbol.NaturalIntroSeconds, () => Symbol.NaturalOutroSeconds,
            write => ApplyPlainEdit("intro/outro", () =>
            {
                foreach (var member in Members)
                {
                    write(member.Intro, member.Outro);
                    member.Invalidate();
                }
            }),
            (intro, style, seconds, live) => PreviewEdge?.Invoke(Members.ToList(), null!, intro, style, seconds, live),
            (introStyle, introSeconds, outroStyle, outroSeconds, live) =>
                PreviewWhole?.Invoke(Members.ToList(), null!, introStyle, introSeconds, outroStyle, outroSeconds, live));
    }

    private static TextBlock EdgeTitle(bool intro)
    {
        var title = SectionTitle(Localized(intro ? "Intro" : "Outro"));
        // Margins mirror each other: the intro title is inset on the left and the outro title on
        // the right.
        title.Margin = intro ? new Thickness(6, 0, 0, 0) : new Thickness(0, 0, 6, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        return title;
    }

    private static Grid EdgeTitles()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Borrows a section title's margin so this row is spaced like other section titles.
        row.Margin = SectionTitle("").Margin;
        var outro = EdgeTitle(false);
        Grid.SetColumn(outro, 1);
        // Intro stays in the star column 0 and the outro title sits in the Auto column at the
        // right.
        row.Children.Add(EdgeTitle(true));
        row.Children.Add(outro);
        return row;
    }
}
