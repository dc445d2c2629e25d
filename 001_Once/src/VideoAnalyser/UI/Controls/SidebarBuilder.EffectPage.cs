using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Effects;
using Once.Drawing;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Timeline;
using System.Collections.Generic;
using System;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder
{
    /// <summary>
    /// The ordered list is built once and then reused for every picker.
    /// </summary>
    internal static IReadOnlyList<string> NodeChoices() => _nodeChoices ??= OrderedNodeChoices();

    private static List<string> OrderedNodeChoices()
    {
        var bodies = NodedPolyBase.NodeBodyKeys().ToList();
        // The null entry stands for "no node symbol" and is always the first choice.
        var keys = new List<string?> { null };
        // The spotlight and highlight category keys come first, in category order, and only those
        // that are also node bodies; a key is not dropped when both categories hold it.
        keys.AddRange(CategoryKeys(SpotlightCategory).Concat(CategoryKeys(HighlightCategory)).Where(bodies.Contains));
        // Every remaining body follows in registry order, so every node body is offered.
        keys.AddRange(bodies.Where(key => !keys.Contains(key)));
        return keys;
    }

    internal static string DesignName(string? key) => key is null ? Localized("NoNodeSymbol") : Localized("Marker_" + key, key);

    private void AddPolyNodePicker(NodedPolyBase poly) =>
        Into.Children.Add(DesignGrid(NodeChoices(), NodeDesignKey(poly), 5, DesignRow,
            key => ThumbFace(DesignThumb(key, DesignSide, DesignSide), DesignName(key)), DesignName,
            key =>
            {
                // The selection is read again at click time because it may have changed since the
                // grid was built.
                if (Current is not NodedPolyBase selectedPoly)
                    return;
                ApplyPlainEdit("node-template", () =>
                {
                    var template = key is null ? null : DrawingSymbolRegistry.Default.Create(key);
                    // A new disc keeps the radius of the disc it replaces, so swapping designs
                    // does not resize the nodes; a poly that had no disc gets 0.021.
                    if (template is TrackedDiscSymbol disc)
                        disc.Radius = selectedPoly.NodeTemplate is TrackedDiscSymbol replaced ? replaced.Radius : 0.021f;
                    selectedPoly.NodeTemplate = template;
                    selectedPoly.Invalidate();
                });
                NewLog.Info($"EDIT Poly node template -> {key ?? "none"}");
            }));

    /// <summary>Swaps the selection's design for a sibling's, through the open
    /// style when one is on.</summary>
    private bool SwapDesign(Func<DrawingSymbol, DrawingSymbol> sibling)
    {
        if (OnStyle)
        {
            SwapStyleDesign(sibling);
            return true;
        }
        return SwapSelectedDesign(sibling);
    }

    /// <summary>A button grid: perRow columns, rows of the given height, one button per
    /// key, the current key's cell rimmed.</summary>
    private static Grid DesignGrid(IReadOnlyList<string> keys, string? current, int perRow, int rowHeight,
        Func<string, Control> content, Func<string, string> tip, Action<string> pick)
    {
        // Columns and rows alternate with 4-pixel spacers, so perRow 3 gives "*,4,*,4,*"; the row
        // count rounds up, so 11 keys at 5 per row give 3 rows.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",4,", Enumerable.Repeat("*", perRow))),
            RowDefinitions = new RowDefinitions(string.Join(",4,",
                Enumerable.Repeat(rowHeight.ToString(CultureInfo.InvariantCulture), (keys.Count + perRow - 1) / perRow))),
        };
        for (var index = 0; index < keys.Count; index++)
        {
            var key = keys[index];
            var button = new Button
            {
                Padding = new Thickness(3), BorderThickness = new Thickness(1), Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            };
            ButtonStates(button);
            RimCell(button, key == current);
            button.Content = content(key);
            ToolTip.SetTip(button, tip(key));
            button.Click += delegate { pick(key); };
            // Buttons sit on even rows and columns because the odd ones are the 4-pixel gaps; with
            // perRow 5, key 7 lands in row 2, column 4.
            Grid.SetRow(button, index / perRow * 2);
            Grid.SetColumn(button, index % perRow * 2);
            grid.Children.Add(button);
        }
        return grid;
    }

    private static void RimCell(Button button, bool current)
    {
        button.BorderBrush = current ? Rim : Brushes.Transparent;
        // Hover and pressed borders keep the rim on the current cell; on other cells they show the
        // normal hover border.
        button.Resources["ButtonBorderBrushPointerOver"] = button.Resources["ButtonBorderBrushPressed"] =
            current ? Rim : FaceHoverBorder;
    }

    /// <summary>Resolves the remembered page index against a symbol: on the page's own
    /// symbol the effect is followed by identity (-1 once it is gone); otherwise the index
    /// holds while it is in range.</summary>
    internal static int ResolveEffectPage(DrawingSymbol? pageSymbol, IDrawingEffect? pageEffect, DrawingSymbol symbol, int index)
    {
        // On the page's own symbol the effect is found by identity, so the page follows it when
        // earlier effects are removed and gets -1 once it is gone.
        if (pageEffect is not null && pageSymbol is not null && ReferenceEquals(pageSymbol, symbol))
            return symbol.EffectIndexOf(pageEffect);
        // On any other symbol only the bare index is kept, and only while it is in range.
        return index >= symbol.Effects.Count ? -1 : index;
    }

    /// <summary>Whether the open effect page still belongs on screen: the same selection
    /// slot and, in the style, the same symbol.</summary>
    private bool PageOnShown() =>
        _effectPageIndex >= 0 && _effectPageSymbolIndex == SelectedIndex()
        && (!OnStyle || ReferenceEquals(_effectPageSymbol, Selected));

    /// <summary>Revalidates the page against the current selection: the effect is followed
    /// by identity, and a page whose effect is gone closes.</summary>
    private void SyncEffectPage()
    {
        if (!PageOnShown() || Selected is not { } symbol)
            return;
        // A negative result closes the page, since PageOnShown needs an index of zero or more.
        _effectPageIndex = ResolveEffectPage(_effectPageSymbol, _effectPageEffect, symbol, _effectPageIndex);
        if (_effectPageIndex < 0)
            NewLog.Info("EFFECT page close (its effect is gone)");
    }

    private int SelectedIndex()
    {
        lock (_symbolsLock) return Selected is null ? -1 : _symbols.IndexOf(Selected);
    }

    /// <summary>Drills into an effect's full parameters, remembering the selection slot,
    /// the symbol and the effect so later reads can revalidate the page.</summary>
    public void OpenEffectPage(int index)
    {
        _effectPageIndex = index;
        _effectPageSymbolIndex = SelectedIndex();
        _effectPageSymbol = Selected;
        // The effect is captured only for a valid index; otherwise it stays null and the page then
        // follows the bare index.
        _effectPageEffect = Selected is { } symbol && index >= 0 && index < symbol.Effects.Count
            ? symbol.Effects[index] : null;
    }

    /// <summary>
    /// SyncEffectPage runs first so a page whose effect is gone reads as closed; a page is never
    /// reported open while the style is on.
    /// </summary>
    public bool IsEffectPageOpen(int index) { SyncEffectPage(); return !OnStyle && PageOnShown() && _effectPageIndex == index; }

    public bool CloseEffectPage()
    {
        if (_effectPageIndex < 0)
            return false;
        _effectPageIndex = -1;
        return true;
    }

    /// <summary>
    /// The page is reported as -1 while the style is on or the page belongs to another selection,
    /// even if an index is stored.
    /// </summary>
    public int OpenEffectPageIndex() { SyncEffectPage(); return OnStyle || !PageOnShown() ? -1 : _effectPageIndex; }

    /// <summary>An attached effect's kind key: the registry key it was created under,
    /// falling back to its class name.</summary>
    internal static string KindOf(IDrawingEffect effect) => DrawingEffectRegistry.Default.KeyFor(effect) ?? effect.GetType().Name;

    /// <summary>The effect kinds the registry can attach to a symbol, filtered by
    /// <paramref name="allowed"/>.</summary>
    internal static IReadOnlyList<string> EffectKindsOffered(DrawingSymbol symbol, Func<string, bool> allowed) =>
        DrawingEffectRegistry.Default.AttachableTo(symbol).Where(allowed).ToList();

    /// <summary>An effect kind's localized name.</summary>
    internal static string EffectName(string kind) => Localized("Effect_" + kind, DrawingEffectRegistry.Default.DisplayName(kind));

    /// <summary>Whether a symbol carries an effect of a kind.</summary>
    internal static bool EffectOn(DrawingSymbol symbol, string kind) => symbol.Effects.Any(effect => KindOf(effect) == kind);

    /// <summary>Removes every effect of a kind, through the persistent detach path.
    /// Returns the number removed.</summary>
    internal static int RemoveEffectKind(DrawingSymbol symbol, string kind)
    {
        var removed = 0;
        // The matches are copied with ToList before removing so that removing does not change the
        // list being enumerated; only removals that return true are counted.
        foreach (var effect in symbol.Effects.Where(effect => KindOf(effect) == kind).ToList())
            if (symbol.RemoveEffect(effect))
                removed++;
        return removed;
    }

    /// <summary>The effect kinds offered by the effects page: the intersection of the
    /// group's symbols, in registry order.</summary>
    private IReadOnlyList<string> PageEffectKinds()
    {
        // Symbol is assumed non-null here; each further member narrows the list, so a group shows
        // only kinds every member accepts, in the first symbol's order.
        var kinds = EffectKindsOffered(Symbol!, IsEffectKindAllowed);
        foreach (var member in Members.Skip(1))
            kinds = kinds.Intersect(EffectKindsOffered(member, IsEffectKindAllowed)).ToList();
        return kinds;
    }

    /// <summary>The rebuild shape of the effect rows: offered kinds and each one's on flag.</summary>
    private object EffectsShape()
    {
        var shape = new List<object>();
        foreach (var kind in PageEffectKinds())
        {
            shape.Add(kind);
            // The on flags are read from the first symbol only, so a group's checkbox shows that
            // symbol's state.
            shape.Add(EffectOn(Symbol!, kind));
        }
        return shape.ToArray();
    }

    /// <summary>One row per offered effect kind: a checkbox that adds or removes the
    /// effect, with its picture and name, and, for a single selection whose effect is on,
    /// a button that opens the effect's options.</summary>
    private void BuildEffects()
    {
        var registry = DrawingEffectRegistry.Default;
        var kinds = PageEffectKinds();
        // With no offered kinds the section adds nothing at all.
        if (kinds.Count == 0)
            return;
        var scope = new EffectScope { owner = this, registry = registry };
        foreach (var kind in kinds)
        {
            var effect = new EffectKind { kind = kind, scope = scope };
            var entry = new EffectRow { effect = effect };
            var start = EffectOn(Symbol!, kind);
            var row = new DockPanel { LastChildFill = true };
            // The options button is shown only for an effect that is on, on a single selection;
            // groups never get it.
            if (start && !IsGroup)
                row.Children.Add(RowButton(effect.OpenPage, Localized("EffectOptionsTip")));
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            entry.image = new Image { Width = StaticPicturePx, Height = StaticPicturePx, VerticalAlignment = VerticalAlignment.Center };
            // The picture is the symbol's own effect of the kind, else a fresh one of the kind.
            var picture = Watch(effect.FirstOfKind);
            picture.Put = entry.ShowThumb;
            entry.ShowThumb(picture.Shown);
            // Leaving the visual tree frees the thumbnail.
            entry.image.DetachedFromVisualTree += entry.OnDetached;
            label.Children.Add(entry.image);
            label.Children.Add(new TextBlock { Text = EffectName(kind), VerticalAlignment = VerticalAlignment.Center });
            entry.checkBox = new CheckBox
            {
                Content = label,
                IsChecked = start,
            };
            CheckBoxStates(entry.checkBox);
            // The checkbox follows the on flag; a change the flag already shows commits nothing.
            entry.binding = Watch(effect.State);
            entry.binding.Put = entry.ShowChecked;
            entry.checkBox.PropertyChanged += entry.OnCheckedChanged;
            row.Children.Add(entry.checkBox);
            Into.Children.Add(row);
        }
    }

    /// <summary>The " x n" mark an add or detach names in the log, when the selection is
    /// a group. Keeps the one-symbol line unchanged.</summary>
    private string GroupSuffix => IsGroup ? $" x{Members.Count}" : "";

    /// <summary>Adds an effect kind to every selected symbol in one undo step.</summary>
    private void AddEffectKind(string kind)
    {
        if (Current is not { } symbol)
            return;
        var needsField = false;
        // The non-short-circuit & makes sure MutateEffects always runs before needsField is
        // tested.
        if (MutateEffects("effect add", $"EFFECT add {kind} on {symbol.GetType().Name}{GroupSuffix}", selected =>
        {
            // Symbols that already carry the kind are skipped, so adding never creates a
            // duplicate.
            if (EffectOn(selected, kind))
                return;
            var effect = DrawingEffectRegistry.Default.Create(kind);
            selected.AddEffect(effect);
            // The terrain need is collected across all members, so one terrain effect is enough to
            // trigger the field mapping.
            needsField |= effect is INeedsTerrain;
            // In the style no time window is set, and the field mapping is not done.
            if (OnStyle)
                return;
            // A timed effect starts with its default window around now, within the symbol's span.
            if (effect is DrawingEffectBase { DefaultWindowSeconds: { } dws } timed)
            {
                var now = Pauses.ToPresentation(GetNow());
                var (from, to) = selected.ResolvedPres(Pauses, Pauses.FrameSeconds)
                    ?? (double.NegativeInfinity, double.PositiveInfinity);
                if (DrawingEffectBase.DefaultWindowAt(dws, now, from, to, Pauses) is { } window)
                    timed.AddWindow(window);
            }
        }) & needsField && !OnStyle)
            EnsureFieldMapping(Members);
    }

    /// <summary>A small picture of an effect: its own preview drawn onto a dark
    /// background. Null when drawing fails.</summary>
    private static Avalonia.Media.Imaging.Bitmap? EffectThumb(IDrawingEffect effect)
    {
        try
        {
            // The thumbnail is 26 by 26 pixels, cleared to dark grey before the preview is drawn.
            using var bitmap = new SKBitmap(26, 26, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(new SKColor(40, 40, 40));
                effect.DrawPreview(canvas, new SKSize(26, 26));
            }
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            // The picture is encoded to PNG and read back, so the bitmap returned does not depend
            // on the Skia objects freed at the end of this method.
            using var stream = new System.IO.MemoryStream(data.ToArray());
            return new Avalonia.Media.Imaging.Bitmap(stream);
        }
        catch (Exception error)
        {
            NewLog.Warn($"THUMB {effect.GetType().Name} thumbnail failed: {error.Message}");
            return null;
        }
    }

    private static Button RowButton(Action onClick, string tooltip)
    {
        var button = PanelButton("", onClick, tooltip);
        button.Content = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 0,0 L 4,4 L 0,8"),
            Stroke = Brushes.White, StrokeThickness = 1.5, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        };
        button.Padding = new Thickness(0);
        button.Margin = new Thickness(2, 0, 0, 0);
        button.Width = CloseRowHeight;
        button.Height = 22;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        ButtonStates(button);
        DockPanel.SetDock(button, Dock.Right);
        return button;
    }

    /// <summary>Mutates every selected symbol in one undo step, logs, then invalidates and
    /// queues an update. Does nothing without a selection.</summary>
    private bool MutateEffects(string undoLabel, string log, Action<DrawingSymbol> mutate)
    {
        if (Current is null)
            return false;
        // The logging and update run even when Step reports no change; the return value is what
        // the step reports.
        var changed = Step(undoLabel, () =>
        {
            foreach (var symbol in Members)
                mutate(symbol);
        });
        NewLog.Info(log);
        Invalidate();
        QueueUpdate();
        return changed;
    }

    /// <summary>The effect page's sections: head, options, colors, label, behind-players,
    /// intro/outro and remove.</summary>
    private List<Section> EffectPageSections() =>
    [
        new() { Key = "Head", Shape = () => KindOf(PageEffect!), Build = BuildEffectHead },
        new() { Key = "Options", Shape = () => (object)PropertiesShape(EffectOptions()), Build = BuildEffectOptions,
                Properties = EffectOptions },
        new() { Key = "Colors", Shape = () => (SelectedIndex(), PropertiesShape(EffectColors())), Build = BuildEffectColors,
                Properties = EffectColors },
        new() { Key = "Label", Shape = () => (object)PropertiesShape(EffectLabel()), Build = BuildEffectLabel,
                Properties = EffectLabel },
        new() { Key = "BehindPlayers", Shape = () => (object)PropertiesShape(EffectBehindPlayers()), Build = BuildEffectBehindPlayers,
                Properties = EffectBehindPlayers },
        new() { Key = "IntroOutro", Title = () => Localized("Animation"), Shape = EffectEdgeSlotsShape,
                Build = BuildEffectIntroOutro },
        new() { Key = "Remove", Shape = () => null, Build = BuildEffectRemove },
    ];

    /// <summary>The effect the page was opened on.</summary>
    private IDrawingEffect? PageEffect => _effectPageEffect;

    /// <summary>The page's effect while it is still attached to the current symbol, else null.</summary>
    private IDrawingEffect? CurrentEffect()
    {
        var effect = _effectPageEffect;
        // An effect that has been detached is treated as absent here, so the thumbnail is never
        // drawn from a removed effect.
        return effect is not null && Current is { } symbol && symbol.EffectIndexOf(effect) >= 0
            ? effect : null;
    }

    /// <summary>The page's setting-key prefix, keyed by the open effect's index.</summary>
    private string EffectPrefix => $"fx:{_effectPageIndex}:";

    /// <summary>Splits an effect's properties into the page's sections: the color items,
    /// followed by the actions that touch only them, go to Colors; label-prefixed keys to
    /// Label; the chroma key to Top; the rest to Options.</summary>
    internal static (List<EditProperty> Options, List<EditProperty> Colors, List<EditProperty> Label, List<EditProperty> Top) SplitEffectPage(IEnumerable<EditProperty> properties)
    {
        var (colorItems, colors) = SplitColors(properties);
        var sectionKeys = colorItems.Select(property => property.Key).ToHashSet(StringComparer.Ordinal);
        var options = new List<EditProperty>();
        var label = new List<EditProperty>();
        var belowColors = new List<EditProperty>();
        var top = new List<EditProperty>();
        foreach (var property in colors)
        {
            // An action goes below the colors only when every key it affects is a color item; an
            // action that affects no keys goes to Options.
            if (property is ActionEditProperty action && action.AffectedKeys is { Count: > 0 } keys
                && keys.All(sectionKeys.Contains))
                belowColors.Add(property);
            else if (property.Key.StartsWith(EffectLabelPrefix, StringComparison.Ordinal))
                label.Add(property);
            else if (property.Key == "chroma")
                top.Add(property);
            else
                options.Add(property);
        }
        // Color items come first and their actions after them; Top takes only the "chroma" key.
        return (options, colorItems.Concat(belowColors).ToList(), label, top);
    }

    /// <summary>SplitEffectPage's lists for the page: cached while a build runs, built
    /// fresh otherwise.</summary>
    private (List<EditProperty> Options, List<EditProperty> Colors, List<EditProperty> Label, List<EditProperty> Top) EffectPage() =>
        !Building ? EffectPageNow() : _effectPage
            ?? (_effectPage = EffectPageNow()).Value;

    private (List<EditProperty> Options, List<EditProperty> Colors, List<EditProperty> Label, List<EditProperty> Top) EffectPageNow()
    {
        var (options, colors, label, top) = SplitEffectPage(PageEffect!.GetEditProperties());
        // Prefixed keys address this effect's controls.
        return (EffectPrefixed(options), EffectPrefixed(colors), EffectPrefixed(label), EffectPrefixed(top));
    }

    private List<EditProperty> EffectOptions() => EffectPage().Options;

    private List<EditProperty> EffectColors() => EffectPage().Colors;

    private List<EditProperty> EffectLabel() => EffectPage().Label;
}
