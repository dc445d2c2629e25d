using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input.Platform;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Text;
using Once.Drawing.Timeline;
using SkiaSharp;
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

    /// <summary>Copies the selection to the clipboard.</summary>
    internal void CopySelectionNew() => _ = CopySymbols(_selection);

    /// <summary>Cuts the selection: copied, then deleted as one undo step.</summary>
    internal void CutSelectionNew()
    {
        if (_selection.Length == 0 || !CanEdit) return;
        CutSymbols(_selection);
    }

    /// <summary>Selects every drawing shown at the playhead.</summary>
    internal void SelectVisibleNew() => SetSelection(VisibleNew().ToArray());

    /// <summary>
    /// Pastes the drawings the clipboard holds in the drawing format; each paste at the same moment
    /// lands a nudge further on, so repeated pastes do not cover each other. Returns false when the
    /// clipboard holds no drawings.
    /// </summary>
    internal async Task<bool> PasteSymbolsNew(IClipboard clipboard)
    {
        var symbols = SymbolJson.DeserializeClipboard(await clipboard.TryGetValueAsync(SymbolsFormat));
        if (symbols is not { Count: > 0 } || !CanEdit) return false;
        var now = NewNowTime();
        _pasteStreak = _pasteStreakAt.Equals(now) ? _pasteStreak + 1 : 1;
        _pasteStreakAt = now;
        var nudge = new SKPoint(PasteNudge * _pasteStreak, PasteNudge * _pasteStreak);
        var before = _undo.Capture();
        lock (_newPipelineLock)
        {
            foreach (var symbol in symbols)
            {
                symbol.MoveBySilent(nudge);
                _newPipelineSymbols.Add(symbol);
            }
        }
        foreach (var symbol in symbols) _pauses.HostPasted(symbol);
        _undo.Push("paste", before);
        SetSelection(symbols.ToArray());
        EnsureFieldMapping(symbols);
        _sidebar.Update();
        InvalidateVisual();
        NewLog.Info($"PASTE {symbols.Count} symbol(s), nudge {_pasteStreak}");
        return true;
    }

    /// <summary>Pastes text as a text drawing, at the given place or the middle.</summary>
    internal void PasteTextNew(string text, SKPoint? at)
    {
        if (string.IsNullOrWhiteSpace(text) || !CanEdit) return;
        var symbol = new TextSymbol { Text = text.Trim() };
        if (at is { } place) symbol.Position = place;
        AddInteractive(symbol);
    }
}
