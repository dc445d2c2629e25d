using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Once.Drawing;
using Once.Drawing.Rendering;
using Once.VideoAnalyser.Infrastructure;

namespace Once.VideoAnalyser.UI.Controls;

public partial class DrawingCanvasControl
{
    /// <summary>The highlight look a high-contrast setting asks for: stripes, else the glow.</summary>
    private static LayeredRenderer.HighlightLook LookOf(bool highContrast) =>
        highContrast ? LayeredRenderer.HighlightLook.Stripes : LayeredRenderer.HighlightLook.Highlight;

    /// <summary>Whether the high-contrast highlight is stored as chosen.</summary>
    private static bool StoredHighContrast() =>
        bool.TryParse(AppSettings.Get(HighContrastKey), out bool on) && on;

    /// <summary>
    /// Runs <paramref name="cancel"/> (a drag's cancel, which may restore the document from undo
    /// and so replace its symbols) and returns the symbols that now hold the places the given ones had.
    /// </summary>
    private DrawingSymbol[] CancelDragsHolding(DrawingSymbol[] symbols, Action cancel)
    {
        var before = SymbolsSnapshot();
        var places = symbols.Select(symbol => before.IndexOf(symbol)).Where(index => index >= 0).ToList();
        cancel();
        var after = SymbolsSnapshot();
        return places.Where(index => index < after.Count).Select(index => after[index]).ToArray();
    }

    /// <summary>Cut: the symbols go to the clipboard, then leave the document as one undo step.</summary>
    private async void CutSymbols(DrawingSymbol[] symbols)
    {
        await CopySymbols(symbols);
        DeleteSymbolsFromTimeline(symbols.ToList());
    }

    /// <summary>Whether the symbol belongs to the selected group, which is lit in the full look; other lit symbols (hovered ones) are dimmed.</summary>
    private bool IsGroupMember(DrawingSymbol symbol) => Array.IndexOf(Volatile.Read(ref _selection), symbol) >= 0;
}
