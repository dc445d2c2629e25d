using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Symbols.Lines;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// Builds the sidebar's controls from the edit properties of <see cref="DrawingSymbol"/>.
/// </summary>
internal sealed partial class SidebarBuilder
{
    /// <summary>
    /// Line shape as a row of shape-preview radio circles on the visual page. Asks the class, not
    /// the member: a style option carries no ownership of the document's symbols.
    /// </summary>
    private Control LineShapeRow()
    {
        var cells = LineShapeCells();
        Binding b = Watch(() => LineShapeCell(Symbol, GetNow(), Pauses));
        Grid grid = DesignGrid(cells, b.Shown as string, 5, DesignRow,
            key => ThumbFace(ToolbarThumb(key, DesignSide), key),
            key => key is null ? "" : LineShapeName(key),
            key =>
            {
                if (key is null || Current == null) return;
                // On the style page the new design is turned into a template. Elsewhere it is
                // built at the current time and pauses, so the swap matches what is drawn now.
                if (OnStyle)
                    SwapDesign(member => AsDesign(member, key)?.AsTemplate());
                else
                    SwapDesign(member => AsDesign(member, key, GetNow(), Pauses));
            });
        b.Put = value =>
        {
            // Cells and grid children match by index, so the loop stops at the shorter of the two
            // lists. Only the cell whose key equals the shown value gets a rim.
            for (int i = 0; i < cells.Length && i < grid.Children.Count; i++)
                if (grid.Children[i] is Button cell) RimCell(cell, cells[i] == value as string);
        };
        return grid;
    }

    /// <summary>
    /// A style's parts in order: the start cap, the line pattern (or the dashed toggle when the
    /// symbol has no pattern), and the end cap. An absent property contributes no part.
    /// </summary>
    internal static List<StylePart> StyleParts(IReadOnlyList<EditProperty> line)
    {
        StylePart Cap(StylePartKind kind, EditProperty property)
            => new StylePart(kind, property, LineComponentCatalog.CapKeys,
                value => value as string, key => key);

        List<StylePart> parts = [];
        // The order of additions sets the order of the buttons: start cap, line, end cap.
        EditProperty? startPart = line.FirstOrDefault(p => p.Kind == EditPropertyKind.ArrowCap && p.Key == "startcap");
        if (startPart != null)
            parts.Add(Cap(StylePartKind.Start, startPart));
        EditProperty? linePart = line.FirstOrDefault(p => p.Kind == EditPropertyKind.LineStyle);
        if (linePart != null)
            parts.Add(new StylePart(StylePartKind.Line, linePart, LineComponentCatalog.FillKeys,
                value => value as string, key => key));
        else
        {
            // The dashed toggle stands in for the line part only when there is no line style
            // property. Its boolean is mapped to the dashed key or "solid".
            EditProperty? dash = line.FirstOrDefault(p => p.Kind == EditPropertyKind.Toggle && p.Key == DashedKey);
            if (dash != null)
                parts.Add(new StylePart(StylePartKind.Line, dash, DashedKeys,
                    value => value is true ? DashedKey : "solid", key => key == DashedKey));
        }
        EditProperty? TrailingPart = line.FirstOrDefault(p => p.Kind == EditPropertyKind.ArrowCap && p.Key == "endcap");
        if (TrailingPart != null)
            parts.Add(Cap(StylePartKind.End, TrailingPart));
        return parts;
    }

    /// <summary>The picker column's width: narrower in a narrow panel, never wider than the panel.</summary>
    internal static double StylePickerWidth(double panelWidth)
        => Math.Min(panelWidth <= 224 ? 168 : 188, panelWidth);

    /// <summary>
    /// The picker column's left edge: centred on its part, kept in the panel.
    /// </summary>
    internal static double StylePickerLeft(double partCentre, double width, double panelWidth)
        => Math.Max(0, Math.Min(partCentre - width / 2, panelWidth - width));

    /// <summary>The localized caption of a style part.</summary>
    private static string StylePartName(StylePartKind kind)
        => Localized(kind switch { StylePartKind.Start => "CapStart", StylePartKind.End => "CapEnd", _ => "LineStyle" });

    /// <summary>
    /// A part's style key when every member shows the same (else none, the button's "?").
    /// </summary>
    private string? SharedStyleKey(StylePart part)
    {
        string? shared = null;
        bool any = false;
        foreach (var member in Members)
        {
            EditProperty? own = OptionOf(member, part.Property.Key);
            if (own != null)
            {
                string? style = MemberStyleKey(part, member, own);
                // The first member that has the option sets the candidate key, and any later
                // member that differs yields null. Members without the option are skipped, so with
                // none at all the result is null.
                if (!any) { shared = style; any = true; }
                else if (style != shared) return null;
            }
        }
        return shared;
    }

    /// <summary>A member's style key as it is drawn now, or as its property holds it.</summary>
    private string? MemberStyleKey(StylePart part, DrawingSymbol member, EditProperty own)
        => part.KeyOf(member.DrawnValue(own.Key, GetNow(), Pauses, own.GetBoxed()) ?? own.GetBoxed());

    /// <summary>A copy of a property that reports <paramref name="prior"/> until it is first written, then the real value.</summary>
    private static EditProperty Priored(EditProperty real, object? prior)
    {
        // Each copy has its own flag, so the prior value is reported only until that copy is first
        // written. The underlying property is written only when the value actually differs.
        bool written = false;
        return new EditProperty<object?>(real.Kind, real.Key, real.Name,
            () => written ? real.GetBoxed() : prior,
            value => { written = true; if (!Equals(real.GetBoxed(), value)) real.SetBoxed(value); })
        { Group = real.Group, LabelKey = real.LabelKey };
    }

    /// <summary>The option this member shows: its prior value while a pick of the same key holds one for it.</summary>
    private static EditProperty? PrioredOption(DrawingSymbol member, string key, EditProperty? own, StylePick? pick)
        => own is not null && pick is { Key: var priorKey } && priorKey == key
            && pick.Priors.TryGetValue(member, out var prior)
            ? Priored(own, prior) : own;

    /// <summary>Whether a pick of the same key kept this member.</summary>
    private static bool StyleKept(DrawingSymbol member, string key, StylePick? pick)
        => pick is { Key: var pk } && pk == key && pick.Kept.Contains(member);

    /// <summary>The member's public, readable and writable cap or fill property behind a style key, or null.</summary>
    private static PropertyInfo? StyleComponent(DrawingSymbol member, string key)
    {
        // An unknown key maps to an empty name and so to null. A property that is read-only, or
        // whose type is neither a cap nor a fill, is also rejected.
        var name = key switch { "startcap" => "StartCap", "endcap" => "EndCap", "fill" => "Fill", "linefill" => "LineFill", _ => "" };
        var property = name == "" ? null : member.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        return property is { CanRead: true, CanWrite: true }
            && (typeof(ILineCap).IsAssignableFrom(property.PropertyType)
                || typeof(ILineFill).IsAssignableFrom(property.PropertyType))
            ? property : null;
    }

    /// <summary>The key of a cap or fill component, or null.</summary>
    private static string? ComponentKind(object component)
        => component is ILineCap cap ? cap.Key : component is ILineFill fill ? fill.Key : null;

    /// <summary>A clone of a cap or fill component, or null.</summary>
    private static object? CloneComponent(object component)
        => component is ILineCap cap ? cap.Clone() : component is ILineFill fill ? fill.Clone() : null;

    /// <summary>Writes a style value to a member's option, then settles its cap and recalls remembered settings.</summary>
    internal static void PutStyle(DrawingSymbol member, string partKey, object value)
    {
        var option = OptionOf(member, partKey);
        // Writing an equal value would displace nothing, so it returns early and neither settles
        // the cap nor recalls settings.
        if (option is null || Equals(option.GetBoxed(), value)) return;
        // The component shown before the write, so its settings can be remembered.
        object? before = StyleComponent(member, partKey)?.GetValue(member);
        // The component must be captured before this write. Otherwise PickedCap and RecallStyle
        // would compare the new component with itself.
        option.SetBoxed(value);
        PickedCap(member, partKey, before);
        RecallStyle(member, partKey, before);
    }

    /// <summary>
    /// On a line, parabolic or polyline arrow, replaces a cap whose kind changed with the catalogue's
    /// cap for that kind.
    /// </summary>
    private static void PickedCap(DrawingSymbol member, string partKey, object? before)
    {
        if (!(member is LineSymbol or ParabolicArrowSymbol or PolylineArrowSymbol)
            || partKey is not "startcap" and not "endcap")
            return;
        if (StyleComponent(member, partKey) is not { } component || component.GetValue(member) is not ILineCap cap) return;
        // The same instance or a cap of the same kind keeps its current settings. Only a change of
        // kind swaps in the catalogue's cap.
        if (ReferenceEquals(cap, before) || (before as ILineCap)?.Key == cap.Key) return;
        component.SetValue(member, LineComponentCatalog.PickCap(cap.Key));
    }

    /// <summary>
    /// Remembers the displaced component's settings under its kind, and gives the member back its
    /// remembered settings of the kind now shown.
    /// </summary>
    internal static void RecallStyle(DrawingSymbol member, string partKey, object? before)
    {
        if (before is null || StyleComponent(member, partKey) is not { } component) return;
        object? current = component.GetValue(member);
        // With no current component, or the same instance still in place, nothing was displaced
        // and nothing is remembered.
        if (current is null || ReferenceEquals(before, current)) return;
        var comparisonMemory = _styleMemory.GetOrCreateValue(member);
        // Memory is keyed by part and kind, as in "endcap/" plus the kind, so start and end caps
        // remember their settings separately. A clone is stored so that later edits to the live
        // component do not change the memory.
        if (ComponentKind(before) is { } kind && CloneComponent(before) is { } saved)
            comparisonMemory[partKey + "/" + kind] = saved;
        // Recall happens only when the kind actually changed. The remembered value is cloned
        // again, so the stored copy stays reusable for the next switch back.
        if (ComponentKind(current) is { } kind2 && ComponentKind(before) != kind2
            && comparisonMemory.TryGetValue(partKey + "/" + kind2, out var remembered)
            && CloneComponent(remembered) is { } back)
        {
            component.SetValue(member, back);
            member.Invalidate();
        }
    }

    /// <summary>One style part's button: the shown style's face, with its picker popup placed below it.</summary>
    private Button StylePartButton(StylePart part, Border frame, CornerRadius corner)
    {
        Binding binding = Watch(() => StylePartCell(part));
        Binding target = Bind(part.Property, null);
        var content = new Decorator { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        var face = new Border { CornerRadius = corner, Background = Brushes.Transparent,
            BorderThickness = new Thickness(1.5), BorderBrush = Brushes.Transparent };
        Button button = new() { FocusAdorner = null, Padding = new Thickness(0),
            MinHeight = 0, MinWidth = 0, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand), Template = new FuncControlTemplate<Button>((_, _) => face) };
        // The picker draws the shown style's glyph on the face and fills the popup with the
        // part's tiles, whose pick is applied to every member.
        var picker = new StylePartPicker { owner = this, part = part, face = face, content = content, button = button,
            binding = binding, target = target, frame = frame };
        button.PointerEntered += (_, _) => binding.Hover = true;
        button.PointerExited += (_, _) => binding.Hover = false;
        button.GotFocus += (_, _) => binding.KeyFocus = true;
        button.LostFocus += (_, _) => { binding.KeyFocus = false; binding.Hover = false; };
        binding.Put = value =>
        {
            binding.Shown = value;
            picker.ShowValue(value);
        };
        binding.Put(binding.Shown);
        // A rebuild after a pick asks for focus to return to the same part's button. The request
        // is cleared so it applies once, and it is posted so focus is given after the button is
        // attached.
        if (_styleRefocus is { } refocus && refocus.Item1 == part.Kind)
        {
            _styleRefocus = null;
            Dispatcher.UIThread.Post(() => button.Focus(refocus.Item2));
        }
        var popup = new Popup { PlacementTarget = button, Placement = PlacementMode.Bottom, VerticalOffset = 4,
            IsLightDismissEnabled = true, WindowManagerAddShadowHint = false };
        picker.popup = popup;
        face.Child = new Avalonia.Controls.Panel { Children = { content, popup } };
        // Closing the popup, whether by a pick or by light dismiss, returns keyboard focus to the
        // button.
        popup.Closed += (_, _) => button.Focus();
        popup.Closed += picker.OnPopupClosed;
        // Both watches are dropped when the frame leaves the tree, so a discarded sidebar stops
        // reacting to symbol changes.
        frame.DetachedFromVisualTree += (_, _) => { popup.IsOpen = false; binding.Unwatch(); target.Unwatch(); };
        button.Click += picker.OnButtonClick;
        // Handled on the tunnel route so Down opens the popup before the button or its parents can
        // treat the key as navigation. When the popup is already open, the key passes on.
        button.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Down && !popup.IsOpen)
            {
                picker.Toggle(NavigationMethod.Directional);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        return button;
    }

    /// <summary>The "3D" toggle button for a line, added beside the style parts.</summary>
    private void Line3DIcon(EditProperty property)
    {
        Binding binding = Bind(property, value => (value as bool?) ?? false);
        var text = new TextBlock { Text = "3D", FontSize = 10, FontWeight = FontWeight.ExtraBold, LineHeight = 12,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var box = new Border { BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2, 1), Child = text,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var face = new Border { CornerRadius = new CornerRadius(4), Background = Brushes.Transparent,
            Padding = new Thickness(2, 0), Child = box };
        Button button = new() { Height = 22, MinWidth = 22, Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            Template = new FuncControlTemplate<Button>((_, _) => face) };
        face.PointerEntered += (_, _) => binding.Hover = true;
        face.PointerExited += (_, _) => binding.Hover = false;
        ToolTip.SetTip(button, LabelOf(property));
        AutomationProperties.SetName(button, LabelOf(property));
        binding.Put = value =>
        {
            binding.Shown = value;
            // An unset value, as when members disagree, hides the label rather than showing it as
            // off.
            text.IsVisible = value is not BindingUnset;
            bool on = value is true;
            box.BorderBrush = on ? Accent : Dim;
            text.Foreground = on ? Accent : Brushes.Gainsboro;
        };
        binding.Put(binding.Shown);
        button.Click += (_, _) => SwapState(property);
        _building!.Outside.Add(button);
        _line3dIcon = button;
    }

    /// <summary>
    /// A numeric row: a caption, then a slider with a typed readout for a finite range or a number
    /// field otherwise, and a reset button when the property has a designed size.
    /// </summary>
    private Control LineNumberRow(EditProperty property, double captionWidth = 72, float? design = null)
    {
        bool degrees = (property as NumberEditProperty)?.Unit == NumberUnit.Degrees;
        // A limited property gets decimals from its bounds. Anything else shows two decimals.
        int decimals = property is NumberEditProperty ranged ? LineNumberDecimals(ranged.Min, ranged.Max) : 2;
        string ValueText(float value) => LineNumberText(value, decimals);
        Grid row = new()
        {
            Height = RowHeight,
            ColumnDefinitions = new ColumnDefinitions(captionWidth.ToString(CultureInfo.InvariantCulture) + ",*,40,22")
        };
        row.Children.Add(RowLabel(LabelOf(property)));
        // With no design given, the designed value is read from a fresh symbol of the current
        // type. That value can be null, in which case no reset button is added.
        if (design is null) design = DesignSize(Symbol.GetType(), property.Key);
        Action backButton;
        // The slider is used only for a non-empty, finite range. An infinite bound, or a minimum
        // that is not below the maximum, falls back to a number field.
        if (property is NumberEditProperty range && range.Min < range.Max
            && float.IsFinite(range.Min) && float.IsFinite(range.Max))
        {
            float low = range.Min, high = range.Max;
            Binding slider = Bind(property, value => (float)value);
            Slider control = new()
            {
                Minimum = low, Maximum = high, SmallChange = (high - low) / 100, LargeChange = (high - low) / 10,
                Margin = new Thickness(4, 0, 4, 0)
            };
            TextBlock shown = new() { Foreground = Brushes.Gainsboro, FontSize = 12, Cursor = new Cursor(StandardCursorType.Ibeam) };
            bool putting = false;
            void Show(float next)
            {
                shown.Text = ValueText(next);
                // The flag marks this write as coming from the property. The change handler then
                // skips it instead of writing the same value back and invalidating again.
                putting = true;
                control.Value = next;
                putting = false;
            }
            slider.Put = value =>
            {
                slider.Shown = value;
                Show((float)value);
            };
            Show((float)slider.Shown);
            control.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty || putting) return;
                property.SetBoxed((float)control.Value);
                Invalidate();
            };
            ThinSlider(control);
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
            // The typed readout resets to the designed value, or to the lower bound when there is
            // none.
            Control field = TypedReadout(shown, () => ValueText((float)slider.Shown),
                typed => { property.SetBoxed((float)typed); Invalidate(); }, 48d, () => design ?? low,
                degrees ? 0.0001 : Math.Pow(10, -decimals - 2));
            Grid.SetColumn(field, 1);
            Grid.SetColumnSpan(field, 2);
            row.Children.Add(field);
            backButton = () => { property.SetBoxed(design); Invalidate(); };
        }
        else
        {
            NumericUpDown field = NumberField(property, out Binding _);
            field.Margin = new Thickness(4, 0, 4, 0);
            Grid.SetColumn(field, 1);
            Grid.SetColumnSpan(field, 2);
            row.Children.Add(field);
            backButton = () => { property.SetBoxed(design); Invalidate(); };
        }
        if (design != null)
        {
            float resetValue = design.Value;
            Button reset = ResetButton(string.Format(Localized("BackTo")!, ValueText(resetValue)), backButton);
            reset.Margin = new Thickness(0);
            Grid.SetColumn(reset, 3);
            row.Children.Add(reset);
        }
        return row;
    }

    /// <summary>Reads a number as the control shows it.</summary>
    internal static string LineNumberText(float value, int decimals = 2)
        => value.ToString("0." + new string('0', decimals), CultureInfo.InvariantCulture);

    /// <summary>The decimals a limited property shows.</summary>
    internal static int LineNumberDecimals(float min, float max)
        => max - min >= 1 ? 2 : Math.Max(2, (int)Math.Ceiling(-Math.Log10(new[] { Math.Abs(min), Math.Abs(max) }
            .Where(bound => bound > 0).DefaultIfEmpty(1f).Min())) + 1);

    /// <summary>
    /// The canvas is cleared to transparent before drawing, so the thumbnail has no background.
    /// </summary>
    private static Bitmap LineThumb(string cacheKey, int width, int height, Action<SKCanvas> draw)
        => Thumb(_lineThumbs, cacheKey, cacheKey, width, height, canvas => { canvas.Clear(SKColors.Transparent); draw(canvas); });

    /// <summary>The cached bitmap for a cache key, drawn once, or null when drawing it failed.</summary>
    private static Bitmap? Thumb(Dictionary<string, Bitmap?> cache, string cacheKey, string name, int width, int height, Action<SKCanvas> draw)
    {
        // A failed drawing is also cached, as null, so it is not retried on every lookup.
        if (cache.TryGetValue(cacheKey, out Bitmap? present)) return present;
        try
        {
            // Drawn at twice the size so the thumbnail stays sharp on scaled displays.
            using var surface = new SKBitmap(width * 2, height * 2, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(surface))
            {
                // The scale lets callers draw in the logical size while the bitmap is twice that
                // size.
                canvas.Scale(2f);
                draw(canvas);
            }
            using var picture = SKImage.FromBitmap(surface);
            using var data = picture.Encode(SKEncodedImageFormat.Png, 100);
            using MemoryStream stream = new(data.ToArray());
            Bitmap? made = new Bitmap(stream);
            // A bitmap is cached only after it is fully encoded and decoded.
            cache[cacheKey] = made;
            return made;
        }
        catch (Exception here)
        {
            NewLog.Warn("THUMB " + name + " thumbnail failed: " + here.Message);
            cache[cacheKey] = null;
            return null;
        }
    }

    /// <summary>The designed value of a property on a fresh symbol of the type, or null for a type or property that has none.</summary>
    internal static float? DesignSize(Type type, string key)
    {
        var registry = DrawingSymbolRegistry.Default;
        // A type not in the registry has no fresh instance to read from, so it has no designed
        // value.
        if (!registry.TryGetTypeKey(type, out var typeKey) || typeKey is null) return null;
        foreach (var property in registry.Create(typeKey!).GetEditProperties())
        {
            if (property.Key == key)
                return AsSize(property.GetBoxed());
        }
        return null;
    }
}
