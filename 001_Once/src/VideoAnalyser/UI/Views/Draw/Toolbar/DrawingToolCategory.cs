/*
 * Holds one toolbar category: its symbol templates and the single design currently configured from
 * them. Load builds a new design from a template, and Swap replaces it through a caller-supplied
 * function. Both raise Loading before the change and CurrentChanged after it. Seed loads the
 * default entry, and Offers reports whether any entry makes a given design.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using Once.Drawing;
using Once.VideoAnalyser.UI.Controls;
using Once.VideoAnalyser.UI.DrawingSymbols;
using Once.VideoAnalyser.UI.DrawingSymbols.Creation;

namespace Once.VideoAnalyser.UI.Views.Draw.Toolbar;


public class DrawingToolCategory
{

    public event System.Action? CurrentChanged;
    public event System.Action? Loading;

    public string Name { get; set; } = "";

    public DrawingSymbols.Creation.CreationArchetype Archetype { get; init; }

    public bool IsConfigurable { get; set; }

    public bool Detects { get; init; }

    // A configured design taken from an Entry's factory.
    public DrawingSymbol? Current { get; private set; }

    public void Load(DrawingSymbols.Creation.SymbolTemplate template)
    {
        // A null template raises no events and keeps Current.
        if (template == null) return;
        Loading?.Invoke();
        Current = template.Create();
        CurrentChanged?.Invoke();
    }
    
    // Replaces Current with its sibling. A sibling of null leaves the current design untouched.
    public void Swap(System.Func<DrawingSymbol, DrawingSymbol> sibling)
    {
        if (Current == null) return;
        Loading?.Invoke();
        var next = sibling(Current);
        // Loading has already fired at this point, so a null sibling raises Loading without a
        // following CurrentChanged.
        if (next == null) return;
        Current = next;
        CurrentChanged?.Invoke();
    }

    /// <summary>
    /// With no entries this returns false.
    /// </summary>
    public bool Offers(DrawingSymbol design)
    {
        foreach (var entry in Entries)
        {
            if (entry.Makes(design)) return true;
        }

        return false;
    }

    public int DefaultIndex { get; set; }

    public IReadOnlyList<DrawingSymbols.Creation.SymbolTemplate> Entries { get; init; } =
        System.Array.Empty<DrawingSymbols.Creation.SymbolTemplate>();

    /// <summary>
    /// DefaultIndex is clamped into range: with 3 entries, 5 selects index 2 and -1 selects index
    /// 0; an empty list gives null.
    /// </summary>
    public SymbolTemplate? DefaultEntry =>
        Entries.Count > 0 ? Entries[System.Math.Clamp(DefaultIndex, 0, Entries.Count - 1)] : null;

    /// <summary>
    /// With no entries Seed does nothing and Current keeps its value.
    /// </summary>
    public void Seed() { var e = DefaultEntry; if (e != null) Load(e); }

    public bool Licensed { get; init; } = true;
}
