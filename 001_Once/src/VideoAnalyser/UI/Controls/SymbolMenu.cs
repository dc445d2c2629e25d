using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Once.Drawing;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Symbols.Compounds;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The right-button menu of a drawing: its own actions, the tracking lines, then the document
/// entries (cut, copy, delete, save style, delete node).
/// </summary>
internal static class SymbolMenu
{
    /// <summary>The lines of the menu for <paramref name="symbol"/>, in the order they show.</summary>
    public static List<SymbolMenuEntry> Items(DrawingSymbol symbol, DrawingSymbol[] members, List<SymbolMenuEntry> trackingLines,
        SymbolMenuDocument document, bool canEdit, Func<IDrawingEffect, bool> canEffect)
    {
        var items = new List<SymbolMenuEntry>();
        // The drawing's own actions change it, so they are offered only while editing is allowed.
        if (canEdit)
        {
            foreach (var action in OwnActions(symbol, canEffect))
                items.Add(new SymbolMenuEntry(action, null));
        }
        items.AddRange(trackingLines);
        items.Add(DocumentEntry("cut", "Cut", "ProjectExplorer_ContextMenu_Cut", "CutIcon", () => document.Cut(symbol), canEdit));
        items.Add(DocumentEntry("copy", "Copy", "ProjectExplorer_ContextMenu_Copy", "CopyIcon", () => document.Copy(symbol), true));
        items.Add(DocumentEntry("delete", "Delete", "ProjectExplorer_ContextMenu_Delete", "DeleteIcon", () => document.Delete(symbol), canEdit));
        // Saving the style needs a toolbar category that takes this kind of drawing.
        if (members.Length == 1 && document.Pin(symbol) is { } category)
            items.Add(DocumentEntry("saveStyle", "Save style", "DrawSidebar_SaveStyle", "PinIcon", () => document.SaveStyle(symbol, category), true));
        if (document.Node is int node && symbol is PolyBase poly)
            items.Add(DocumentEntry("deleteNode", "Delete point", "DrawSidebar_DeletePoint", "DeleteIcon", () => document.DeleteNode(poly, node), canEdit));
        return items;
    }

    /// <summary>The member's own action under the key of <paramref name="action"/>, or null when it has none.</summary>
    public static ActionEditProperty? OwnItem(DrawingSymbol member, ActionEditProperty action) =>
        OwnActions(member, _ => true).FirstOrDefault(own => own.Key == action.Key);

    /// <summary>The name of the toolbar category that holds drawings of this one's type, or null.</summary>
    public static string? PinCategory(DrawingSymbol symbol, IEnumerable<DrawingToolCategory>? categories) =>
        categories?.FirstOrDefault(category => category.Current?.GetType() == symbol.GetType())?.Name;

    /// <summary>A context menu with one item per entry; choosing one runs <paramref name="run"/> with it.</summary>
    public static ContextMenu Build(IEnumerable<SymbolMenuEntry> entries, Action<SymbolMenuEntry> run)
    {
        var menu = new ContextMenu();
        var items = new List<MenuItem>();
        foreach (var entry in entries)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(new TextBlock { Text = SidebarBuilder.LabelOf(entry.Action), VerticalAlignment = VerticalAlignment.Center });
            if (entry.IsSwitch)
                header.Children.Add(new TextBlock { Text = entry.SwitchOn ? "●" : "○", VerticalAlignment = VerticalAlignment.Center });
            var item = new MenuItem { Header = header, IsEnabled = entry.Enabled, Tag = entry.Action.Key };
            if (entry.Icon is not null)
                item.Icon = new ImageControl { Source = entry.Icon, Width = 16, Height = 16 };
            var chosen = entry;
            item.Click += (_, _) =>
            {
                menu.Close();
                run(chosen);
            };
            items.Add(item);
        }
        menu.ItemsSource = items;
        return menu;
    }

    private static SymbolMenuEntry DocumentEntry(string key, string name, string labelKey, string icon, Action run, bool enabled) =>
        new(new ActionEditProperty(key, name, run) { LabelKey = labelKey }, icon, fromDocument: true, enabled: enabled);

    private static IEnumerable<ActionEditProperty> OwnActions(DrawingSymbol symbol, Func<IDrawingEffect, bool> canEffect)
    {
        foreach (var property in symbol.GetEditProperties())
            if (property is ActionEditProperty action) yield return action;
        // An effect's actions are offered only where the licence allows that effect.
        for (int i = 0; i < symbol.Effects.Count; i++)
            if (canEffect(symbol.Effects[i]))
                foreach (var property in symbol.Effects[i].GetEditProperties())
                    if (property is ActionEditProperty action)
                        yield return new ActionEditProperty($"fx:{i}:{action.Key}", action.Name, action.Run) { LabelKey = action.LabelKey };
    }
}
