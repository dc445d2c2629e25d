using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Symbols.Lines;
using Once.Drawing.Symbols.Magnifier;
using Once.Drawing.Symbols.Text;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;
using SkColor = SkiaSharp.SKColor;
using SkPaint = SkiaSharp.SKPaint;
using SkPaintStyle = SkiaSharp.SKPaintStyle;
using SkSize = SkiaSharp.SKSize;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>Paints the sidebar — per-property controls for the selected drawing and node pickers for a polyline.</summary>
internal sealed partial class SidebarBuilder
{
    /// <returns>The localized name of the line look at <paramref name="key"/>.</returns>
    internal static string LineShapeName(string key)
    {
        var preset = LinePresetOf(key);
        // Keys that are neither a preset nor one of the first three base shapes fall back to the
        // polyline name, and that includes unknown keys.
        return preset != null ? Localized(preset.Name)
            : Localized(Array.IndexOf(LineShapes(), key) switch
            {
                0 => "LineShape_Straight",
                1 => "LineShape_Curved",
                2 => "LineShape_BallFlight",
                _ => "LineShape_Polyline",
            });
    }

    /// <summary>The line and arc arrow looks the design picker lays between the base shapes, as the drawings menu draws them.</summary>
    private static readonly LinePreset[] LinePresets =
    [
        new("FieldLine:dashed", "FieldLine", DashedKey, "arrow", "LineShape_Dashed"),
        new("FieldLine:wavy", "FieldLine", "wavy", "arrow", "LineShape_Wavy"),
        new("FieldLine:plain", "FieldLine", "solid", "none", "LineShape_Plain"),
        new("FieldLine:block", "FieldLine", "solid", "bar", "LineShape_Block"),
        new("ParabolicArrow2:dashed", "ParabolicArrow2", DashedKey, "arrow", "LineShape_CurvedDashed"),
        new("ParabolicArrow2:block", "ParabolicArrow2", "solid", "bar", "LineShape_CurvedBlock"),
    ];

    /// <returns>The preset at <paramref name="key"/>, or <see langword="null"/> when the key is off the picker's list.</returns>
    private static LinePreset? LinePresetOf(string key) =>
        LinePresets.FirstOrDefault(preset => preset.Key == key);

    /// <returns>`LineShapes` with the line and arc arrow presets laid between them, in the design picker's order.</returns>
    internal static string[] LineShapeCells()
    {
        // Built once and cached. The presets sit just after the base shape they belong to: the
        // straight line's variants follow it, the curved arrow's follow it, and ball flight and
        // polyline come last.
        return _lineShapeCells ??= [LineShapes()[0], "FieldLine:dashed", "FieldLine:wavy", "FieldLine:plain", "FieldLine:block",
        LineShapes()[1], "ParabolicArrow2:dashed", "ParabolicArrow2:block", LineShapes()[2],
        LineShapes()[3]];
    }

    /// <returns>The fill and end cap a line or an arc arrow shows at <paramref name="now"/>, an arrow's fill named dashed or solid; <see langword="null"/> for any other drawing.</returns>
    private static (string Fill, string End)? LineLook(DrawingSymbol symbol, TimelineTime now, PauseTimeline? pauses)
    => symbol switch
    {
        LineSymbol line => (line.DrawnValue("fill", now, pauses, line.Fill.Key) as string, line.DrawnValue("endcap", now, pauses, line.EndCap.Key) as string),
        ParabolicArrowSymbol arrow => (arrow.DrawnValue(DashedKey, now, pauses, arrow.IsDashed) is true ? DashedKey : "solid",
            arrow.DrawnValue("endcap", now, pauses, arrow.EndCap.Key) as string),
        _ => null
    };

    /// <returns><paramref name="symbol"/>'s key in the line picker's list at <paramref name="now"/>, its own type key when its look is off the displayed presets.</returns>
    internal static string LineShapeCell(DrawingSymbol symbol, TimelineTime now, PauseTimeline? pauses)
    {
        var own = TypeKey(symbol.GetType());
        // A drawing with no line look, and a line whose fill and end match no preset, both report
        // their own type key.
        return LineLook(symbol, now, pauses) is not { } look
            ? own
            : LinePresets.FirstOrDefault(preset => preset.Shape == own && preset.Fill == look.Fill && preset.End == look.End)?.Key
              ?? own;
    }

    /// <returns>The drawing a design button builds as its entry — the brush of the kind in the player's drawings menu, with the preset's fill and end.</returns>
    private static DrawingSymbol PresetEntry(LinePreset preset)
    {
        // A matching entry is taken from the player-movement menu when one has the preset's shape,
        // fill and end and no effects. This way the button shows exactly what the menu draws.
        // Otherwise a bare drawing of that kind is built and given the preset's look.
        var entry = ToolbarCatalog.Build(_ => true).First(category => category.Name == "PlayerMovement")
            .Entries.Select(each => each.Prototype)
            .FirstOrDefault(each => TypeKey(each.GetType()) == preset.Shape && each.Effects.Count == 0 &&
                LineLook(each, default, null) is { } look && look.Fill == preset.Fill && look.End == preset.End);
        if (entry != null)
        {
            return entry;
        }
        var built = DrawingSymbolRegistry.Default.Create(preset.Shape);
        var cap = LineComponentCatalog.PickCap(preset.End);
        switch (built)
        {
            case LineSymbol line:
                line.Fill = LineComponentCatalog.CreateFill(preset.Fill);
                line.EndCap = cap;
                break;
            case ParabolicArrowSymbol arrow:
                // Arc arrows have no fill object; the dashed flag stands in for the preset's fill.
                arrow.IsDashed = preset.Fill == DashedKey;
                arrow.EndCap = cap;
                break;
        }
        return built;
    }

    /// <returns>The drawing a line-shape button turns <paramref name="member"/> into — recut to the preset's kind with the preset's fill and end cap; <see langword="null"/> when it already has that look or the preset does not fit it.</returns>
    private static DrawingSymbol? AsLineCell(DrawingSymbol member, string key, TimelineTime? now, PauseTimeline? pauses)
    {
        // Null when the member already shows this preset, so the picker does not swap in an
        // identical drawing.
        if (LineShapeCell(member, now.GetValueOrDefault(), pauses) == key)
        {
            return null;
        }
        var kind = LinePresetOf(key)?.Shape ?? key;
        DrawingSymbol? next;
        if (TypeKey(member.GetType()) == kind)
        {
            next = member.Clone();
            // A clone keeps the drawing's values, and its pending-edit marks are copied on by hand
            // so edits already marked on the member stay marked on the copy.
            if (member.PendingEditKeys is { Count: > 0 } marked)
            {
                foreach (var track in marked)
                {
                    next.MarkPendingEdit(track);
                }
            }
        }
        else
        {
            next = AsDesign(member, kind, now, pauses);
        }
        var prototype = ToolbarEntry(key);
        switch (next, prototype)
        {
            case (LineSymbol line, LineSymbol entry):
                {
                    line.Fill = entry.Fill.Clone();
                    // The cap is rescaled because the entry was built at its own thickness; the
                    // member keeps its thickness, so the head would otherwise grow or shrink with
                    // it.
                    line.EndCap = CapAtEntryLength(entry.EndCap, entry.Thickness, line.Thickness);
                    break;
                }
            case (ParabolicArrowSymbol arrow, ParabolicArrowSymbol entry):
                {
                    arrow.IsDashed = entry.IsDashed;
                    arrow.EndCap = CapAtEntryLength(entry.EndCap, entry.Thickness, arrow.Thickness);
                    break;
                }
            default:
                // Null when the recut drawing and the preset entry are not the same family, so the
                // preset's look cannot be copied across.
                return null;
        }
        // Fill tracks are dropped after the recut because the fill now comes from the preset
        // entry; an animated fill left on the timeline would override the chosen preset at
        // playback.
        next.Timeline?.RenameTracks(track => IsFillTrack(track) ? "" : null);
        if (next.PendingEditKeys is { Count: > 0 } pending)
        {
            // The list is copied first because clearing a pending edit may change the set being
            // walked.
            foreach (var track in pending.Where(IsFillTrack).ToList())
            {
                next.ClearPendingEdit(track);
            }
        }
        return next;
    }

    /// <summary>Scaled so its head keeps the drawing's entries width over a cut of a different thickness.</summary>
    private static ILineCap CapAtEntryLength(ILineCap cap, float entryThickness, float thickness)
    {
        var clone = cap.Clone();
        if (clone is BarCap bar && entryThickness > 0 && thickness > 0)
        {
            // The half-length scales by the ratio of the two thicknesses, so a drawn head of the
            // same width results. Example: factor 3 on an entry of thickness 2, moved to thickness
            // 4, becomes 3 * 2 / 4 = 1.5. A zero thickness on either side leaves the factor as it
            // was, which keeps the division away from zero.
            bar.HalfLengthFactor = bar.HalfLengthFactor * entryThickness / thickness;
        }
        return clone;
    }

    /// <returns>The drawing a button for <paramref name="key"/> stands for — a preset's entry, the drawings menu's prototype of that kind, or a new one — built once per key.</returns>
    internal static DrawingSymbol ToolbarEntry(string key)
    {
        // The cache is locked because entries may be asked for from more than one thread. Every
        // key gets built once and then reused.
        lock (_toolbarEntries)
        {
            if (_toolbarEntries.TryGetValue(key, out var entry))
            {
                return entry;
            }
            if (LinePresetOf(key) is { } preset)
            {
                return _toolbarEntries[key] = PresetEntry(preset);
            }
            if (ToolbarCatalog.Build(_ => true).SelectMany(category => category.Entries).FirstOrDefault(each => TypeKey(each.Prototype.GetType()) == key) is { } matched)
            {
                return _toolbarEntries[key] = matched.Prototype;
            }
            return _toolbarEntries[key] = DrawingSymbolRegistry.Default.Create(key);
        }
    }

    /// <returns>A button thumb of the drawing at <paramref name="key"/> — its menu entry drawn on a dark square.</returns>
    private static Bitmap? ToolbarThumb(string key, int side)
    {
        // Thumbs are cached per key and side, so the same design at two sizes gets two bitmaps.
        return Thumb(_toolbarThumbs, $"{key}@{side}", key, side, side, canvas =>
            {
                canvas.Clear(new SkColor(40, 40, 40));
                ToolbarEntry(key).DrawPreview(canvas, new SkSize(side, side));
            });
    }

    /// <returns>The type keys of the drawings menu's text kinds, in the menu's order.</returns>
    internal static IReadOnlyList<string> TextDesigns()
    {
        return _textDesigns ??= ToolbarCatalog.Build(_ => true).First(category => category.Name == TextCategory).Entries
            .Select(entry => TypeKey(entry.Prototype.GetType())).OfType<string>().ToArray();
    }

    /// <returns>The kinds the design picker offers for <paramref name="symbol"/> — the text kinds <paramref name="offered"/> allows, its row of disc designs, the magnifier shapes or the line shapes; empty when there is none to choose.</returns>
    internal static IReadOnlyList<string> DesignChoices(DrawingSymbol symbol, Func<string, bool>? offered = null)
    => TypeKey(symbol.GetType()) switch
    {
        var own when symbol is TextBaseSymbol && own != null && TextDesigns().Contains(own) =>
            TextDesigns().Where(key => key == own || offered?.Invoke(key) != false).ToArray() is { Length: > 1 } designs ? designs : Array.Empty<string>(),
        var own when symbol is TrackedDiscSymbol && own != null => DiscDesignRows().FirstOrDefault(row => row.Contains(own)) ?? Array.Empty<string>(),
        var own when symbol is MagnifierSymbol && own != null && MagnifierShapes().Contains(own) => MagnifierShapes(),
        _ when IsLineShape(symbol) => LineShapes(),
        _ => Array.Empty<string>()
    };

    /// <returns><paramref name="member"/> rebuilt as the design at <paramref name="key"/>, its pending edits kept; <see langword="null"/> when it already is that design or cannot become it.</returns>
    internal static DrawingSymbol? AsDesign(DrawingSymbol member, string key, TimelineTime? now = default, PauseTimeline? pauses = null)
    {
        // A preset key goes through the preset path. So does a line's own type key while the line
        // currently shows a preset, because leaving a preset for the plain kind still has to reset
        // the fill and end cap, even though the type does not change.
        if (IsLineShape(member) && (LinePresetOf(key) != null || (key == TypeKey(member.GetType()) && LinePresetOf(LineShapeCell(member, now.GetValueOrDefault(), pauses)) != null)))
        {
            return AsLineCell(member, key, now, pauses);
        }
        // The same design is not rebuilt; null tells the caller there is nothing to swap.
        if (TypeKey(member.GetType()) == key)
        {
            return null;
        }
        var registry = DrawingSymbolRegistry.Default;
        if (IsLineShape(member) && LineShapes().Contains(key))
        {
            var design = registry.Create(key);
            // A tracked drawing turned into a kind that cannot track is first held at the current
            // time, so it keeps the position it shows now rather than its untracked base position.
            // This applies only when a time is given and at least one target is tracked.
            if (now is { } held && design is not ITrackable)
            {
                if (member is ITrackable air && air.TrackedTargets.Any(target => target.IsTracked))
                {
                    var anchored = member.Clone();
                    if (member.PendingEditKeys is { Count: > 0 } pendingKeys)
                    {
                        foreach (var track in pendingKeys)
                        {
                            anchored.MarkPendingEdit(track);
                        }
                    }
                    // The hold is applied to a clone so the member passed in is left untouched.
                    anchored.HoldAt(held, pauses);
                    member = anchored;
                }
            }
            DrawingSymbol? next = member switch
            {
                LineSymbol line => line.ToShape(design),
                ParabolicBaseSymbol parabolic => parabolic.ToShape(design),
                PolylineArrowSymbol polyline => polyline.ToShape(design),
                _ => null
            };
            if (next != null)
            {
                // The chroma track and its pending mark are dropped, and chroma keying is taken
                // from the target kind's menu entry, so the new shape starts with that entry's
                // keying rather than the old shape's.
                next.Timeline?.RenameTracks(track => track == "chroma" ? "" : null);
                next.ClearPendingEdit("chroma");
                next.IsChromaKeyOn = ToolbarEntry(key).IsChromaKeyOn;
            }
            return next;
        }
        DrawingSymbol? rebuilt = member switch
        {
            TrackedDiscSymbol disc => disc.ToDesign((TrackedDiscSymbol) registry.Create(key)),
            MagnifierSymbol magnifier => magnifier.ToShape((MagnifierSymbol) registry.Create(key)),
            TextBaseSymbol text when registry.Create(key) is TextBaseSymbol designText => text.ToDesign(designText),
            _ => null
        };
        if (rebuilt != null && member.PendingEditKeys is { Count: > 0 } pending)
        {
            foreach (var track in pending)
            {
                rebuilt.MarkPendingEdit(track);
            }
        }
        return rebuilt;
    }

    /// <returns>Whether the node template or any placed body is a circle body.</returns>
    internal static bool HasCircles(NodedPolyBase noded)
        => noded.NodeTemplate is INodeBody || noded.Bodies.Any(body => body.Symbol is INodeBody);

    // The node template's design radius, 0.04 when there is none.
    internal static float NodeDesignSize(NodedPolyBase noded)
        => noded.NodeTemplate != null && DesignSize(noded.NodeTemplate.GetType(), RadiusKey) is { } size && size > 0
            ? size
            : 0.04f;

    private bool ShowsCirclesSize(NodedPolyBase noded) =>
        !IsGroup && !OnStyle && noded.Nodes.Count > 0 && HasCircles(noded);

    /// <summary>The node rows — the node picker, the circles' size bar, then the node colors and the rest.</summary>
    private void BuildNode()
    {
        if (Symbol is not NodedPolyBase noded)
        {
            return;
        }
        // The node picker needs the noded category to be licensed, and it is left out for groups.
        var licensed = CategoryTable().TryGetValue((noded.GetType(), true), out var category) && IsCategoryLicensed(category);
        if (!IsGroup && licensed)
        {
            AddPolyNodePicker(noded);
        }
        if (ShowsCirclesSize(noded) && CirclesSizeRow(noded) is { } spacing)
        {
            // The same hint is set on the row and on each of its labels, so hovering over a label
            // shows it too.
            var note = Localized("NodeShiftHint");
            Avalonia.Controls.ToolTip.SetTip(spacing, note);
            foreach (var label in spacing.Children.OfType<TextBlock>())
            {
                Avalonia.Controls.ToolTip.SetTip(label, note);
            }
            Into.Children.Add(spacing);
        }
        var offers = Of(EditGroup.Node);
        AddColorRows(offers);
        foreach (var each in offers.Where(property => !IsColor(property)))
        {
            Into.Children.Add(PlainRow(each));
        }
    }

    /// <summary>The appearance rows — the design picker, the size bar, the colors, then the rest.</summary>
    private void BuildAppearance()
    {
        var offers = Of(EditGroup.Appearance);
        // Line and text drawings are excluded here and get no design grid in this group.
        IReadOnlyList<string> choices = IsLineShape(Symbol) || Symbol is TextBaseSymbol
            ? Array.Empty<string>() : DesignChoices(Symbol);
        // The design grid is shown only when every selected member offers the same choices. Mixed
        // selections get no grid, since one key could not apply to all of them.
        if (Members.Skip(1).Any(member => !DesignChoices(member).SequenceEqual(choices)))
        {
            choices = Array.Empty<string>();
        }
        if (choices.Count > 0)
        {
            Into.Children.Add(DesignGrid(choices, TypeKey(Symbol.GetType()), 5, DesignRow,
                key => ThumbFace(DesignThumb(key, DesignSide, DesignSide), key),
                key => Symbol is TrackedDiscSymbol ? DesignName(key)
                : key ?? "",
                key => { if (key != null && Current != null) SwapDesign(member => AsDesign(member, key, default)); }));
        }
        var size = offers.FirstOrDefault(property => property.Key == RadiusKey);
        if (size != null && !OnStyle && SizeRow(size, Localized("Size")) is { } sized)
        {
            Into.Children.Add(sized);
        }
        AddColorRows(offers);
        // The radius was already given its own size row above, so it is skipped here.
        foreach (var each in offers.Where(property => !IsColor(property) && property.Key != RadiusKey))
        {
            Control? row = SizeKeys.Contains(each.Key) ? SizeRow(each, Localized("Size"))
                : each.Key == ZoomKey ? ZoomRow(each) : PlainRow(each);
            if (row != null)
            {
                Into.Children.Add(row);
            }
        }
    }

    private static Control ThumbFace(Bitmap? thumb, string name) =>
        thumb != null ? new Image { Source = thumb, Width = DesignSide, Height = DesignSide } : new TextBlock { Text = name, Foreground = Brushes.White };

    /// <returns>A thumb of the design at <paramref name="key"/> — its preview on a dark square of <paramref name="width"/> by <paramref name="height"/>, or a faint ring when there is no design.</returns>
    private static Bitmap? DesignThumb(string? key, int width = 32, int height = 32)
    {
        // A null key is cached under "no design" and drawn as a faint ring at 0.3 of the shorter
        // side. On a 32×32 square that is a radius of 9.6 around (16, 16).
        return Thumb(_nodeThumbs, $"{key}@{width}x{height}", key ?? "no design", width, height, canvas =>
            {
                canvas.Clear(new SkColor(40, 40, 40));
                if (key != null)
                {
                    DrawingSymbolRegistry.Default.Create(key).DrawPreview(canvas, new SkSize(width, height));
                    return;
                }
                using var glyph = new SkPaint
                {
                    IsAntialias = true, Style = SkPaintStyle.Stroke, StrokeWidth = 1.5f,
                    Color = new SkColor(255, 255, 255, 128)
                };
                canvas.DrawCircle(width / 2f, height / 2f, Math.Min(width, height) * 0.3f, glyph);
            });
    }

    private static IEnumerable<string> CategoryKeys(string name) => ToolbarCatalog.Build(_ => true)
        .First(category => category.Name == name).Entries.Select(entry => TypeKey(entry.Prototype.GetType()))
        .OfType<string>().Distinct();
}
