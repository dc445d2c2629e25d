using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Symbols.Images;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Magnifier;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>The drawing settings pane: accordion sections of editor rows.</summary>
internal sealed partial class SidebarBuilder
{
    /// <summary>
    /// Swaps between the transport pages and the symbol page.
    /// </summary>
    private void ShowPage(int? page)
    {
        // Asking for the page already shown changes nothing, so the open sections and any band
        // typing stay as they are.
        if (_page == page)
        {
            return;
        }
        _page = page;
        // The old page is taken down before the new one is built, so no text editor or band page
        // from it outlives the switch.
        CloseBandTyping();
        foreach (Section section in _sections)
        {
            Drop(section);
        }
        // The stack is emptied only after each section is dropped, so every section is released
        // before its panel leaves the tree.
        _stack.Children.Clear();
        _textEditor = null;
        DropBandPages();
        // Page numbers: null, -2, -3 and -4 carry no sections, zero and above are effect pages,
        // and any other value is the symbol page.
        _sections = page is null or -2 or -3 or -4 ? [] : page is >= 0 ? EffectPageSections() : SymbolPageSections();
        if (page is -2)
        {
            _stack.Children.Add(BuildPausePage());
        }
        else if (page is -3)
        {
            _stack.Children.Add(BuildSpeedPage());
        }
        else if (page is -4)
        {
            _stack.Children.Add(BuildTimePage());
        }
        else if (page is null)
        {
            ShowEmptyPauses();
        }
        // Sections are framed and stacked in list order, and that order is the top-down order the
        // user sees.
        foreach (Section section in _sections)
        {
            Frame(section);
            _stack.Children.Add(section.Panel);
        }
    }
    /// <summary>
    /// Stamps a section onto the stack: its heading, folder toggle or nothing.
    /// </summary>
    private void Frame(Section section)
    {
        // A titled section that does not collapse gets a fixed heading row, with the title slot in
        // the right-hand Auto column.
        if (section.Title is { } sectionTitle && !section.Collapsible)
        {
            TextBlock heading = SectionTitle(sectionTitle());
            heading.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid row = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = heading.Margin
            };
            // The heading's margin moves onto the row, so the spacing stays the same while the
            // heading sits vertically centred beside the slot.
            heading.Margin = default;
            heading.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Grid.SetColumn(section.TitleSlot, 1);
            row.Children.Add(heading);
            row.Children.Add(section.TitleSlot);
            section.TitleRow = row;
            section.Heading = heading;
            section.Panel.Children.Add(row);
        }
        else if (section.Title is { } folderTitle)
        {
            string name = folderTitle();
            // The click handler is attached below, so the button is created here with an action
            // that does nothing.
            Button header = PanelButton("", () => { }, name);
            header.Foreground = Brushes.White;
            header.FontSize = 13;
            header.FontWeight = FontWeight.SemiBold;
            header.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            header.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            header.Margin = new Thickness(0, 6, 0, 0);
            AutomationProperties.SetName(header, name);
            // The folder's caption: a chevron that points right while collapsed and down while
            // open, before the folder's name.
            Control FolderCaption(bool collapsed) => new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = collapsed ? "\u25B8" : "\u25BE", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                    new TextBlock { Text = name, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                },
            };
            void paint()
            {
                // The caption is given the collapsed state, the inverse of Expanded.
                header.Content = FolderCaption(!section.Expanded);
            }
            paint();
            ButtonStates(header, null);
            header.Click += (_, _) =>
            {
                section.Expanded = !section.Expanded;
                paint();
                // Expanded is flipped first, so the caption and the body's visibility both follow
                // the new state.
                section.Body.IsVisible = section.Expanded;
            };
            section.Panel.Children.Add(header);
        }
        // Every section gets its body last, whether it has a heading, a folder header or no title
        // at all.
        section.Panel.Children.Add(section.Body);
    }
    /// <summary>
    /// The properties of one group on this page.
    /// </summary>
    private List<EditProperty> Of(EditGroup group)
    {
        // While the page is building, the shared list is computed once and cached in _properties;
        // outside a build it is computed fresh on every call.
        return (Building ? _properties ??= PageProperties() : PageProperties()).Where(property => property.Group == group).ToList();
    }
    /// <summary>
    /// The symbol's properties on this page: a group shows only its members' shared ones.
    /// </summary>
    private List<EditProperty> PageProperties()
    {
        return SharedProperties([.. Symbol.GetEditProperties()], Members);
    }
    /// <summary>
    /// The leading member's properties that every other member also has, under the same or the node-named key and of the same kind, keeping the leading order.
    /// </summary>
    internal static List<EditProperty> SharedProperties(List<EditProperty> first, IReadOnlyList<DrawingSymbol> members)
    {
        // A single member, or none, needs no intersection, so the leading list comes back as it
        // is.
        if (members.Count <= 1)
        {
            return first;
        }
        // Each remaining member's properties go into a dictionary by key. ToDictionary throws if
        // one member declares the same key twice.
        List<Dictionary<string, EditPropertyKind>> kinds = [.. members.Skip(1).Select(member => member.GetEditProperties().ToDictionary(property => property.Key, property => property.Kind))];
        // A property survives only when every other member has it, under its own key or its twin,
        // and with the same kind. The order of the leading member's list is kept.
        return first.Where(property => kinds.All(own =>
            (own.TryGetValue(property.Key, out EditPropertyKind kind) || own.TryGetValue(TwinKey(property.Key), out kind)) && kind == property.Kind)).ToList();
    }
    /// <summary>
    /// The node-named twin of a member's key.
    /// </summary>
    internal static string TwinKey(string key)
    {
        // The twin adds the node prefix or strips it. For a prefix "node." the key "color" pairs
        // with "node.color" and "node.color" pairs with "color".
        return key.StartsWith(NodePrefix, StringComparison.Ordinal) ? key[NodePrefix.Length..] : NodePrefix + key;
    }
    /// <summary>
    /// The member's property with the key, though it declares none there; null when the member has none of that kind.
    /// </summary>
    internal static EditProperty OptionOf(DrawingSymbol member, string key)
    {
        return OptionOf(member, key, null);
    }
    /// <summary>
    /// The member's property with the key, though it declares none there, in the pick's voice; null when kept by style or the member has none of that kind.
    /// </summary>
    internal static EditProperty OptionOf(DrawingSymbol member, string key, StylePick pick)
    {
        // The lookup tries the plain key, then its twin, and only then the chroma fallback. Any
        // property kept by the style yields null before that lookup runs.
        return StyleKept(member, key, pick) ? null : PrioredOption(member, key, member.FindEditProperty(key) ?? member.FindEditProperty(TwinKey(key))
            ?? (key == "chroma" && member.SupportsChromaKey ? ChromaProperty(member) : null), pick);
    }
    /// <summary>
    /// True where the property drives a colour.
    /// </summary>
    private static bool IsColor(EditProperty property)
    {
        return property.Kind == EditPropertyKind.Color;
    }
    /// <summary>
    /// A component's section whose title follows the selection's language; a null title draws no heading.
    /// </summary>
    private Section ComponentSection(EditGroup component, string title, Action build, Func<object> also = null)
    {
        return new Section
        {
            Key = component.ToString(),
            Title = title == null ? null : () => Localized(title),
            Shape = () => new object[] { Symbol.GetType(), PropertiesShape(Of(component)), also?.Invoke() },
            Build = build,
            Properties = () => Of(component)
        };
    }
    /// <summary>
    /// The name, shape, parameters, fill, burn and trail pages.
    /// </summary>
    private List<Section> SymbolPageSections()
    {
        // The section keys stay fixed in this order, and SymbolPageSectionNames reports them as
        // they appear here.
        return [
            new Section { Key = "Head", Shape = () => NothingShared(), Build = BuildHead },
            ComponentSection(EditGroup.Node, "Node", BuildNode, () => Symbol is NodedPolyBase poly ? (NodeDesignKey(poly), poly, ShowsCirclesSize(poly)) : null),
            ComponentSection(EditGroup.Appearance, AppearanceKey, BuildAppearance),
            ComponentSection(EditGroup.Text, "Text", BuildText, () => string.Join(",", TextDesignChoices())),
            ComponentSection(EditGroup.Number, "Number", BuildNumber),
            ComponentSection(EditGroup.Image, "Image", BuildImage),
            ComponentSection(EditGroup.Line, "Line", BuildLine),
            ComponentSection(EditGroup.Fill, "Fill", BuildFill),
            ComponentSection(EditGroup.Opacity, null, BuildOpacity),
            new Section { Key = "Behaviour", Title = () => Localized("Behaviour"), Build = BuildBehaviour, Properties = BehaviourProperties, Shape = () => (Symbol.GetType(), PropertiesShape(BehaviourProperties())) },
            new Section { Key = "IntroOutro", Title = () => Localized("Animation"), Shape = IntroOutroShape, Build = BuildIntroOutro },
            new Section { Key = "Effects", Title = () => Localized("Effects"), Collapsible = true, Shape = EffectsShape, Build = BuildEffects },
            ComponentSection(EditGroup.Other, "Other", BuildOther),
            new Section { Key = "Camera", Title = () => Localized("Camera"), Shape = CameraShape, Build = BuildCamera }
        ];
    }
    /// <summary>
    /// True over a group whose members share no properties beyond opacity.
    /// </summary>
    private bool NothingShared()
    {
        // Opacity is left out of the test, so a group that shares only opacity still counts as
        // sharing nothing. A single symbol never counts.
        return IsGroup && PageProperties().All(property => property.Group == EditGroup.Opacity);
    }
    /// <summary>
    /// The page's section keys, top down, bare of build.
    /// </summary>
    internal List<string> SymbolPageSectionNames()
    {
        return [.. SymbolPageSections().Select(section => section.Key)];
    }
    /// <summary>
    /// The note that owns no attributes, in the Head page.
    /// </summary>
    private void BuildHead()
    {
        if (NothingShared())
        {
            Into.Children.Add(new TextBlock { Text = Localized("NoSharedAttributes"), Foreground = Brushes.Gainsboro, TextWrapping = TextWrapping.Wrap });
        }
    }
    /// <summary>
    /// The catalog categories' names, one entry per design key.
    /// </summary>
    private static Dictionary<(Type Prototype, bool Animated), string> CategoryTable()
    {
        // The table is built once and cached. When the catalog files one design key under several
        // categories, the first category wins.
        return _categoryOfDesign ??= ToolbarCatalog.Build(_ => true)
            .SelectMany(category => category.Entries.Select(entry => (entry: ToolbarCatalog.DesignKey(entry.Prototype), category: category.Name)))
            .GroupBy(pair => pair.entry).ToDictionary(group => group.Key, group => group.First().category);
    }
    /// <summary>
    /// The design-key of the symbol's own subject: its type and flow, or its nearest tool's kind with its own flow.
    /// </summary>
    internal static (Type Prototype, bool Animated)? DesignKeyOf(DrawingSymbol symbol)
    {
        Dictionary<(Type Prototype, bool Animated), string> table = CategoryTable();
        // The symbol's own flow is tried first and the opposite flow second at each level, so a
        // closer type beats a matching flow on a base type.
        bool animated = ToolbarCatalog.DesignKey(symbol).Chained;
        for (Type type = symbol.GetType(); type != null; type = type.BaseType)
        {
            if (table.ContainsKey((type, animated)))
            {
                return (type, animated);
            }
            if (table.ContainsKey((type, !animated)))
            {
                return (type, !animated);
            }
        }
        return null;
    }
    /// <summary>
    /// The symbol's category name, its own subject first and its nearest tool's type next.
    /// </summary>
    internal static string CategoryOf(DrawingSymbol symbol)
    {
        // A key from DesignKeyOf always exists in the table, so the indexer cannot miss; a symbol
        // with no match yields null.
        return DesignKeyOf(symbol) is { } key ? CategoryTable()[key] : null;
    }
    /// <summary>
    /// The shape key of a properties set: keys, kinds and labels, free rows included, not values.
    /// </summary>
    internal static string PropertiesShape(IEnumerable<EditProperty> properties)
    {
        StringBuilder shape = new();
        foreach (EditProperty property in properties)
        {
            // A property with no label key falls back to its name, so renaming either one changes
            // the shape.
            shape.Append(property.Key).Append('|').Append(property.Kind).Append('|').Append(property.LabelKey ?? property.Name);
            if (property is EnumEditProperty choice)
            {
                // Choice options and the keyable flag are part of the shape, so a change to either
                // counts as a different layout.
                shape.Append('|').AppendJoin(',', choice.Options).Append('|').Append(choice.Keyable);
            }
            if (property is NumberEditProperty slider)
            {
                // Slider range and presets belong to the shape as well, so a different range
                // causes a rebuild.
                shape.Append('|').Append(slider.Min).Append('|').Append(slider.Max);
                if (slider.Presets != null)
                {
                    shape.Append('|').AppendJoin(',', slider.Presets);
                }
            }
            shape.Append('\n');
        }
        return shape.ToString();
    }
    /// <summary>
    /// The catalog key of a node-multiplication geometry's node template, or null over a custom shape.
    /// </summary>
    private static string NodeDesignKey(NodedPolyBase poly)
    {
        return poly.NodeTemplate != null && DrawingSymbolRegistry.Default.TryGetTypeKey(poly.NodeTemplate.GetType(), out string key) ? key : null;
    }
    /// <summary>
    /// The uncategorised rows the symbol declares.
    /// </summary>
    private void BuildOther()
    {
        foreach (EditProperty property in Of(EditGroup.Other))
        {
            Into.Children.Add(PlainRow(property));
        }
    }
    /// <summary>
    /// A catalog row as rows carry it: a switch's alone on a line, any other's boxed next to its label.
    /// </summary>
    private Control PlainRow(EditProperty property, string label = null)
    {
        Control editor = BuildPropertyEditor(property);
        // Only a check box gets wrapped in a labelled row; every other editor is returned as it
        // is.
        if (editor is not CheckBox check)
        {
            return editor;
        }
        CheckBoxStates(check);
        return CheckRow(label ?? LabelOf(property), check);
    }
    /// <summary>
    /// Colour properties as rows, next to each other where there are more than one.
    /// </summary>
    private void AddColorRows(IEnumerable<EditProperty> properties)
    {
        List<EditProperty> colors = properties.Where(IsColor).ToList();
        // With zero or one colour, each colour gets a row of its own.
        if (colors.Count < 2)
        {
            Into.Children.AddRange(colors.Select(color => ColorRow(color, false)));
            return;
        }
        StackPanel pair = new() { Margin = new Thickness(0, 4) };
        pair.Children.AddRange(colors.Select(color => ColorRow(color, true)));
        Into.Children.Add(pair);
    }
    /// <summary>
    /// The catalog's disc panel tools' design rows, their type keys per row.
    /// </summary>
    internal static IReadOnlyList<string[]> DiscDesignRows()
    {
        return _discDesignRows ??= ToolbarCatalog.Build(_ => true)
            .Where(category => category.Entries.Count > 0 && category.Entries.All(entry => entry.Prototype is TrackedDiscSymbol))
            .Select(category => category.Entries.Select(entry => TypeKey(entry.Prototype.GetType())).OfType<string>().Distinct().ToArray())
            .Where(keys => keys.Length > 1).ToList();
    }
    /// <summary>
    /// The registry's key of a symbol type, or null.
    /// </summary>
    private static string TypeKey(Type type)
    {
        return DrawingSymbolRegistry.Default.TryGetTypeKey(type, out string key) ? key : null;
    }
    /// <summary>
    /// The catalog's magnifier panel tools' type keys.
    /// </summary>
    internal static string[] MagnifierShapes()
    {
        return _magnifierShapes ??= ToolbarCatalog.Build(_ => true).SelectMany(category => category.Entries)
            .Where(entry => entry.Prototype is MagnifierSymbol).Select(entry => TypeKey(entry.Prototype.GetType())).OfType<string>().Distinct().ToArray();
    }
    /// <summary>
    /// The line drawing tools' type keys.
    /// </summary>
    internal static string[] LineShapes()
    {
        // Types with no registry key are left out, so the list can be shorter than four.
        return _lineShapes ??= new[] { typeof(LineSymbol), typeof(ParabolicArrowSymbol), typeof(ParabolicFlightArrowSymbol), typeof(PolylineArrowSymbol) }.Select(TypeKey).OfType<string>().ToArray();
    }
    /// <summary>
    /// True over a symbol of a line drawing tool.
    /// </summary>
    internal static bool IsLineShape(DrawingSymbol symbol)
    {
        string key = TypeKey(symbol.GetType());
        return key != null && LineShapes().Contains(key);
    }
}
