/*
 * Builds the sidebar rows for one drawing effect's own page and for the fill and line groups of
 * the current selection, adding each control to Into in the order the rows should appear. The
 * effect sections read PageEffect and work with keys that carry EffectPrefix; their buttons clear
 * _effectPageIndex and then call Update or MutateEffects. The fill section puts style choice
 * buttons, an optional swap button, colour rows and one slider row per numeric part in sequence,
 * and it records in _fillEndsClose whether the last part row stood close so the opacity row can
 * follow it. Static helpers convert between stored values and shown ones: fractions appear in
 * percent, typed values are rounded to the unit's step, and infinite ends are replaced by a finite
 * limit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Areas;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

internal sealed partial class SidebarBuilder {
    /// <summary>
    /// Takes the fourth list of the tuple EffectPage returns; BuildEffectBehindPlayers gives each
    /// of those properties its own plain row.
    /// </summary>
    private List<EditProperty> EffectBehindPlayers() =>
        EffectPage().Item4;

    // Effect settings are stored under a prefixed key.
    private List<EditProperty> EffectPrefixed(IEnumerable<EditProperty> properties) =>
        [.. properties.Select(property => EditProperties.Prefixed(property, EffectPrefix))];

    // The default value for one prefixed key, read from a fresh instance
    // of the page's effect rather than the shown one.
    private float? EffectDesignValue(string prefixedKey) {
        // Cuts EffectPrefix off the front, so the key must start with it; a key shorter than the
        // prefix makes the range throw.
        var key = prefixedKey[EffectPrefix.Length..];
        // A new instance of the same kind as the page's effect, so its values are the registry's
        // defaults and not the user's edits.
        var fresh = DrawingEffectRegistry.Default.Create(KindOf(PageEffect));
        // Give the fresh instance the page's choices, so the defaults
        // below match what the control will show.
        var page = PageEffect.GetEditProperties().ToList();
        // Only enum choices are copied across; numeric values on the fresh instance stay at their
        // defaults, which is the point of the lookup.
        foreach (var choice in fresh.GetEditProperties().OfType<EnumEditProperty>().ToList()) {
            // Choices are matched by key; a choice the page lacks keeps the fresh instance's
            // default.
            if (page.FirstOrDefault(property => property.Key == choice.Key) is EnumEditProperty shown) {
                choice.SetBoxed(shown.GetBoxed());
            }
        }
        // Yields null when the fresh instance has no property with that key; otherwise the boxed
        // value goes through AsSize.
        return fresh.GetEditProperties().FirstOrDefault(property => property.Key == key) is { } found
            ? AsSize(found.GetBoxed())
            : null;
    }

    /// <summary>
    /// A line slider row is used only for a number with no presets (null or empty) and a non-empty
    /// range; a NaN end makes Min &lt; Max false, so those fall back to the generic editor.
    /// </summary>
    private Control EffectEditor(EditProperty property) =>
        property is NumberEditProperty number &&
            number.Presets is not { Count: > 0 } && number.Min < number.Max
                ? LineNumberRow(number, 96, EffectDesignValue(number.Key))
                : BuildPropertyEditor(property);

    /// <summary>
    /// Back button on the left, effect name filling the rest of the DockPanel.
    /// </summary>
    private void BuildEffectHead() {
        var kind = KindOf(PageEffect);
        var head = new DockPanel { LastChildFill = true };
        // Setting _effectPageIndex to -1 leaves the effect page, and Update then rebuilds the
        // sidebar; kind is captured when the head is built, so the log names that kind.
        var back = PanelButton(Localized("Back"), () => { _effectPageIndex = -1;
            NewLog.Info("EFFECT page close " + kind);
            Update(); }, Localized("BackToSymbolTip"));
        ButtonStates(back, null);
        DockPanel.SetDock(back, Dock.Left);
        head.Children.Add(back);
        head.Children.Add(new TextBlock {
            Text = EffectName(kind),
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Into.Children.Add(head);
    }

    /// <summary>
    /// Each option goes through EffectEditor, so it gets either a slider row with the design
    /// default or the generic editor.
    /// </summary>
    private void BuildEffectOptions() {
        foreach (var property in EffectOptions()) {
            Into.Children.Add(EffectEditor(property));
        }
    }

    /// <summary>
    /// Colour properties share one picker; any other property is added only when its editor is a
    /// Button, which is then stretched by WideButton.
    /// </summary>
    private void BuildEffectColors() {
        var colors = EffectColors();
        BuildColorPicker([.. colors.Where(property => property.Kind == EditPropertyKind.Color)]);
        foreach (var property in colors.Where(property => property.Kind != EditPropertyKind.Color)) {
            if (BuildPropertyEditor(property) is Button button) {
                Into.Children.Add(WideButton(button));
            }
        }
    }

    /// <summary>
    /// The label rows use both prefixes joined, so their keys sit under the effect's prefixed keys.
    /// </summary>
    private void BuildEffectLabel() =>
        BuildTextRows(EffectLabel(), Localized("Label"), EffectPrefix + EffectLabelPrefix, false);

    private void BuildEffectBehindPlayers() {
        foreach (var property in EffectBehindPlayers()) {
            Into.Children.Add(PlainRow(property, Localized("BehindPlayers")));
        }
    }

    /// <summary>
    /// Effects that do not derive from DrawingEffectBase have no edge slots and yield null.
    /// </summary>
    private object? EffectEdgeSlotsShape() =>
        PageEffect is not DrawingEffectBase page
            ? null
            : EdgeSlotsShape(
                IntroKeysFor(page.HasNaturalIntro),
                IntroOutroStyles.IntroRange(page.Intro.Style, page.NaturalIntroSeconds),
                IntroOutroStyles.OutroRange(page.Outro.Style, page.NaturalOutroSeconds));

    /// <summary>
    /// Non-DrawingEffectBase effects get no intro/outro section at all, not even the titles.
    /// </summary>
    private void BuildEffectIntroOutro() {
        if (PageEffect is not DrawingEffectBase page) return;
        Into.Children.Add(EdgeTitles());
        BuildIntroOutro(EffectPrefix, IntroKeysFor(page.HasNaturalIntro),
            getIntro: () => StandardEffect().Intro,
            getOutro: () => StandardEffect().Outro,
            getIntroSeconds: () => StandardEffect().NaturalIntroSeconds,
            getOutroSeconds: () => StandardEffect().NaturalOutroSeconds,
            write: apply => apply(StandardEffect().Intro, StandardEffect().Outro),
            previewEdge: (intro, style, seconds, live) => {
                // Each getter calls StandardEffect() again, so it reads the effect as it is when
                // called; previews run only while Current is set and pass it as a one-element
                // array.
                if (Current is { } current) PreviewEdge?.Invoke([current], PageEffect, intro, style, seconds, live);
            },
            previewWhole: (introStyle, introSeconds, outroStyle, outroSeconds, live) => {
                if (Current is { } current) PreviewWhole?.Invoke([current], PageEffect, introStyle, introSeconds, outroStyle, outroSeconds, live);
            });
    }

    // Removes the shown effect from the selection and goes back to the
    // symbol's page.
    private void BuildEffectRemove() {
        // Does nothing when there is no current symbol or no current effect.
        Into.Children.Add(WideButton(PanelButton(Localized("RemoveEffect"), () => {
            if (Current is not { } current || CurrentEffect() is not { } effect) return;
            var kind = KindOf(effect);
            // The page index is cleared before the mutation so the sidebar no longer points at the
            // effect being removed.
            _effectPageIndex = -1;
            NewLog.Info("EFFECT page close " + kind + " (removed)");
            MutateEffects("effect remove", "EFFECT remove " + kind + " from " + current.GetType().Name,
                selected => selected.RemoveEffect(effect));
        })));
    }

    // A part of a fill style is a number property keyed
    // "<choice key>-<ending>".
    internal static bool IsFillPart(EditProperty property, string choiceKey) =>
        property.Kind == EditPropertyKind.Number &&
            property.Key.StartsWith(choiceKey + "-", StringComparison.Ordinal);

    // A part's value as text: degrees, pixels, fractions in percent,
    // everything else plain.
    internal static string FillPartText(float value, NumberUnit unit) =>
        unit switch {
            NumberUnit.Degrees => value.ToString("0", CultureInfo.InvariantCulture) + "°",
            NumberUnit.Pixels => value.ToString("0", CultureInfo.InvariantCulture) + " px",
            NumberUnit.Fraction => (value * 100f).ToString("0", CultureInfo.InvariantCulture) + " %",
            _ => value.ToString("0.00", CultureInfo.InvariantCulture),
        };

    // The stored value for a typed-in number, rounded to the unit's step
    // and clamped to the part's range.
    internal static float FillPartStep(double shown, NumberEditProperty part) {
        // Example for a fraction: step 1 and scale 100, so a typed 30.4 rounds to 30 and is stored
        // as 0.3; for plain numbers step 0.01 turns 1.236 into 1.24.
        var step = FieldStep(part.Unit);
        // Math.Round rounds halves to even, and clamping comes after rounding so the range ends
        // always win; Math.Clamp throws if Min exceeds Max.
        return Math.Clamp((float)(Math.Round(shown / step) * step / FieldScale(part.Unit)), part.Min, part.Max);
    }

    // The field's range; infinite ends are clamped to a finite limit.
    internal static (float Min, float Max, NumberUnit Unit) FieldRange(EditProperty property) {
        // Infinite ends become ±FieldLimit with the same sign; a non-number property gets the
        // symmetric ±FieldLimit range with the plain unit, and NaN ends pass through unchanged.
        static float Bound(float end) => float.IsInfinity(end) ? MathF.CopySign(FieldLimit, end) : end;
        return property is NumberEditProperty field
            ? (Bound(field.Min), Bound(field.Max), field.Unit)
            : (-FieldLimit, FieldLimit, NumberUnit.Plain);
    }

    // Fractions are shown in percent; the other units as stored.
    internal static float FieldScale(NumberUnit unit) => unit == NumberUnit.Fraction ? 100f : 1f;

    // Plain numbers step by hundredths, all other units by whole steps.
    internal static double FieldStep(NumberUnit unit) => unit == NumberUnit.Plain ? 0.01 : 1;

    /// <summary>
    /// Localized names for area fills are looked up under the "AreaFill_" prefix.
    /// </summary>
    internal static string AreaFillLabel(string key) => StyleName("AreaFill_", key);

    private void BuildFill() {
        // The flag is reset on every build; if BuildFillRows returns before adding part rows it
        // stays false and the opacity row keeps its normal spacing.
        _fillEndsClose = false;
        // The finally makes the opacity row follow the fill rows even when building them exits
        // early or throws.
        try { BuildFillRows(); } finally { FollowFill(_opacityRow); }
    }

    // The opacity row stands close when the last part row did.
    private void FollowFill(Grid? row) {
        // No opacity row means nothing to adjust.
        if (row is null) return;
        if (_fillEndsClose) CloseRow(row);
        // StandClose is called either way so the row's spacing is reset when the flag is false.
        StandClose(row, _fillEndsClose, true);
    }

    private void BuildFillRows() {
        var fill = Of(EditGroup.Fill);
        // Without an enum fill style no fill rows are built, colour rows included.
        if (fill.FirstOrDefault(property => property.Key == Once.Drawing.Symbols.Lines.LineComponentCatalog.FillKeys[0]) is not EnumEditProperty style) return;
        var swap = fill.FirstOrDefault(property => property.Key == SwapFillKey);
        // Each choice shows a 52×16 thumbnail; if LineThumb returns no bitmap the localized style
        // name is shown as text instead.
        var choices = ChoiceButtons(style, key => {
            var bitmap = LineThumb("areafill:" + key, 52, 16, canvas =>
                DrawAreaFillThumb(canvas, key));
            if (bitmap is null) return AreaFillLabel(key);
            return new Image { Source = bitmap, Width = PercentColumn, Height = 16 };
        }, AreaFillLabel, true);

        // One row: the choice buttons sharing the width, the swap button
        // on a fixed width after them.
        var colorsRow = new Grid { ColumnDefinitions = new ColumnDefinitions(
            string.Join(",4,", Enumerable.Repeat("*", choices.Count))
            + (swap is null ? "" : ",4,30")) };
        // Buttons take the even columns; with three choices and a swap the columns are
        // "*,4,*,4,*,4,30", buttons at 0, 2 and 4 and the 4-pixel gaps between them.
        for (var i = 0; i < choices.Count; i++) {
            Grid.SetColumn(choices[i], i * 2);
            colorsRow.Children.Add(choices[i]);
        }
        // The swap property is shown only when its editor is a Button; its content is replaced by
        // the ⇄ glyph.
        if (swap is not null && BuildPropertyEditor(swap) is Button swapButton) {
            swapButton.Content = "⇄";
            ToolTip.SetTip(swapButton, Localized("SwapFillColors"));
            AutomationProperties.SetName(swapButton, Localized("SwapFillColors"));
            swapButton.Height = 28;
            swapButton.Padding = new Thickness(0);
            swapButton.HorizontalContentAlignment = HorizontalAlignment.Center;
            swapButton.VerticalContentAlignment = VerticalAlignment.Center;
            ButtonStates(swapButton, null);
            // The swap button lands in the last column, after the final gap.
            Grid.SetColumn(swapButton, choices.Count * 2);
            colorsRow.Children.Add(swapButton);
        }
        Into.Children.Add(colorsRow);
        AddColorRows(fill);

        // The number parts of the chosen style, each on its own row.
        foreach (var part in fill.OfType<NumberEditProperty>()
                     .Where(property => IsFillPart(property, style.Key) && !property.Key.EndsWith(BlendSuffix, StringComparison.Ordinal))) {
            // FillPartRow yields null for parts without a finite, non-empty range, and those leave
            // _fillEndsClose as it was, so the flag reflects the last row actually added.
            if (FillPartRow(part) is { } partRow) {
                Into.Children.Add(partRow);
                _fillEndsClose = CloseRowLabels.Contains(part.LabelKey);
            }
        }
    }

    // One button per choice; the chosen one gets a highlighted border.
    private List<Button> ChoiceButtons(EnumEditProperty property, Func<string, object> face, Func<string, string> tip, bool rim) {
        var binding = Bind(property);
        // With rim set the chosen button also uses Rim, so it stands out by border thickness
        // alone.
        var green = rim ? Rim : Lit;
        var buttons = new List<(string Key, Button Button)>();
        Thickness normalThickness = default;
        foreach (var key in property.Options) {
            var button = PanelButton("", () => { binding.Put(key); Update(); Preview?.Invoke(); }, tip(key));
            AutomationProperties.SetName(button, tip(key));
            button.Content = face(key);
            button.Height = 28;
            button.FontSize = 12;
            button.Padding = new Thickness(0);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            // The normal thickness is taken from the last button built; all are built the same
            // way, and with no options it stays default.
            normalThickness = button.BorderThickness;
            buttons.Add((key, button));
        }
        // Repaints the buttons from a value: the one whose key equals it gets the highlighted
        // brush and thickness, the rest go back to normal.
        binding.Put = value => {
            foreach (var entry in buttons) {
                entry.Button.BorderBrush = (string)value! == entry.Key ? green : Rim;
                entry.Button.BorderThickness = (string)value! == entry.Key ? BorderLit : normalThickness;
            }
        };
        // Paints the initial state from the stored value.
        binding.Put(binding.Shown);
        return [.. buttons.Select(entry => entry.Button)];
    }

    // One part of a fill style on its own row: a slider over the part's
    // range with a readout that also takes typed values.
    private Control? FillPartRow(NumberEditProperty part) {
        // Empty, inverted, NaN or infinite ranges give no row, since the slider needs finite ends.
        if (!(part.Min < part.Max) || float.IsInfinity(part.Min) || float.IsInfinity(part.Max)) return null;
        // Factors show and slide in per cent; 0.3 is stored for 30 %.
        var scale = FieldScale(part.Unit);
        object sizeToPut(object value) => AsSize(value);
        var binding = Bind(part, sizeToPut);
        var slider = new Slider {
            Minimum = part.Min * scale,
            Maximum = part.Max * scale,
            SmallChange = FieldStep(part.Unit),
        };
        // A large step is the slider's span divided by BlockRowGapPx.
        slider.LargeChange = (slider.Maximum - slider.Minimum) / BlockRowGapPx;
        TextBlock shown = new() {
            Foreground = Brushes.Gainsboro,
            FontSize = 12,
            Cursor = new Cursor(StandardCursorType.Ibeam),
        };
        // Guards against re-entry: setting slider.Value raises PropertyChanged, and without the
        // flag Show would write the value back as if the user had dragged.
        var putting = false;
        void Show(float value) {
            putting = true;
            slider.Value = value * scale;
            putting = false;
            shown.Text = part.Unit == NumberUnit.Fraction ? (value * 100f).ToString("0") + " %" : value.ToString("0");
        }
        // A later change to the stored value repaints the slider and readout.
        binding.Put = value => Show((float)value);
        Show((float)binding.Shown);
        slider.PropertyChanged += (_, changed) => {
            if (changed.Property != RangeBase.ValueProperty || putting) return;
            // Quantise while dragging to the unit's step.
            var stepped = FillPartStep(slider.Value, part);
            putting = true;
            slider.Value = stepped * scale;
            putting = false;
            binding.Write(stepped);
            shown.Text = part.Unit == NumberUnit.Fraction ? (stepped * 100f).ToString("0") + " %" : stepped.ToString("0");
            Preview?.Invoke();
        };
        // Typed entry: factors as per cent, rounded and clamped like a
        // slider step.
        var typed = TypedReadout(shown, () => Math.Clamp(
            part.Unit == NumberUnit.Fraction ? (float)binding.Shown * 100f : (float)binding.Shown, (float)slider.Minimum, (float)slider.Maximum)
                .ToString(CultureInfo.InvariantCulture),
            value => {
                // A typed value is rounded and clamped like a drag, then Update rebuilds the
                // sidebar.
                binding.Write(FillPartStep(value, part));
                Update(); }, PercentColumn, null, 0.0001);
        ThinSlider(slider);
        var sliderRow = SliderWithPercent(slider, typed, part.Key);
        var row = Row(LabelOf(part), sliderRow);
        // Rows whose label key is in CloseRowLabels stand close, matching the flag BuildFillRows
        // keeps.
        return CloseRowLabels.Contains(part.LabelKey) ? CloseRow(row) : row;
    }

    // One number box for a property, in the unit's display scale;
    // degrees show a ° sign and take whole degrees only.
    private NumericUpDown NumberField(EditProperty property, out Binding binding) {
        // FieldRange gives finite ends, so the field's minimum and maximum are always real
        // numbers.
        var (min, max, unit) = FieldRange(property);
        var degrees = unit == NumberUnit.Degrees;
        var scale = (decimal)FieldScale(unit);
        // Non-float values become 0; the result is clamped to the range and rounded to whole
        // degrees or to three decimals.
        var bound = binding = Bind(property, value =>
            (float)Math.Round(Math.Clamp(value is float number ? number : 0f, min, max), degrees ? 0 : 3));
        // The "0.0##" format passed here is replaced by the unit's own format on the next line.
        var field = CompactNumeric(min * (double)scale, max * (double)scale,
            Convert.ToDecimal(bound.Shown) * scale, FieldStep(unit), null, "0.0##");
        field.FormatString = degrees ? "0°" : unit == NumberUnit.Plain ? "0.0##" : "0.#";
        if (degrees) {
            // The current culture's format may be read-only, so a cloned copy carries ° as its
            // currency symbol, and Currency parsing lets text like "45°" be read back.
            var format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            format.CurrencySymbol = "°";
            field.NumberFormat = format;
            field.ParsingNumberStyle = NumberStyles.Currency; }
        // Stored changes are shown in display scale, so 0.3 appears as 30 for fractions.
        Attach(bound, field, shown => field.Value = Convert.ToDecimal(shown) * scale);
        field.ValueChanged += (_, args) => {
            if (args.NewValue is not { } entered) return;
            // A fractional degree is replaced by its rounded value and not committed; setting
            // Value raises ValueChanged again with the whole number, which is then committed.
            if (degrees && entered != Math.Round(entered)) {
                field.Value = Math.Round(entered); return; }
            // Dividing by the scale turns the shown value back into the stored one, so 30 % is
            // committed as 0.3.
            Commit(bound, bound.Fit((float)(entered / scale)), true, null); };
        return field;
    }

    // One thumbnail per area fill: the style drawn into a rounded
    // rectangle.
    private static void DrawAreaFillThumb(SKCanvas canvas, string key) {
        // The rounded rectangle is inset one pixel inside the 52×16 thumbnail that BuildFillRows
        // asks for.
        using var path = new SKPath();
        path.AddRoundRect(new SKRect(1f, 1f, 51f, 15f), 2f, 2f);
        AreaFillCatalog.Create(key).Draw(canvas, path,
            new SKColor(0xff, 0xff, 0xff, 0xc0), new SKColor(0x80, 0x80, 0x80, 0x80), 0.17777778f);
    }

    // A style's name: the dictionaries' where they hold the key, the
    // formatted key as the fallback.
    internal static string LineLabel(string key) => StyleName("LineStyle_", key);

    private static string StyleName(string prefix, string key) {
        // An empty key is returned as is, since key[0] would throw.
        if (key == "") return key;
        var name = prefix + key;
        // The fallback capitalises the first letter and turns dashes into spaces: "dash-dot"
        // becomes "Dash dot".
        return Localized(name, char.ToUpperInvariant(key[0]) + key[1..].Replace('-', ' '));
    }

    // The line group: shape row, style choices, thickness, colours, then
    // the remaining toggles each on their own row.
    private void BuildLine() {
        var all = Of(EditGroup.Line);
        // Thickness is split from the other non-colour properties so it gets its own size row.
        var thickness = all.Where(property => !IsColor(property) && property.Key == ThicknessKey).ToList();
        var others = all.Where(property => !IsColor(property) && property.Key != ThicknessKey).ToList();
        var styles = StyleParts(others);

        // All() is true for an empty Members, so with no members the shape row is still added.
        if (Members.All(IsLineShape))
            Into.Children.Add(LineShapeRow());
        if (styles.Count > 0)
            Into.Children.Add(Row(Localized("Style"), StyleRow(styles)));
        // A size row is added only when there is exactly one thickness property and SizeRow
        // returns a control.
        if (thickness is [var size]
            && SizeRow(size, Localized("Thickness")) is { } sizeRow)
            Into.Children.Add(sizeRow);
        AddColorRows(all);
        // Toggles not already part of a style choice.
        foreach (var property in others.Where(property => property.Kind == EditPropertyKind.Toggle)) {
            // The 3D toggle is handed to Line3DIcon instead of getting a row.
            if (property.Key == Line3DKey) { Line3DIcon(property); continue; }
            // Toggles already in a style choice are matched by reference and skipped.
            if (styles.Any(part => part.Property == property)) continue;
            Into.Children.Add(PlainRow(property));
        }
    }
}
