using System;
using Once.Drawing;
using Once.Drawing.Symbols.Compounds;

namespace Once.VideoAnalyser.UI.DrawingSymbols;

/// <summary>
/// The document half of a drawing's menu: what acts on the document rather than inside one drawing.
/// </summary>
public sealed class SymbolMenuDocument(
    Action<DrawingSymbol> cut,
    Action<DrawingSymbol> copy,
    Action<DrawingSymbol> delete,
    Func<DrawingSymbol, string?> pin,
    Action<DrawingSymbol, string> saveStyle,
    Action<PolyBase, int> deleteNode,
    int? node)
{
    public Action<DrawingSymbol> Cut { get; } = cut;
    public Action<DrawingSymbol> Copy { get; } = copy;
    public Action<DrawingSymbol> Delete { get; } = delete;
    public Func<DrawingSymbol, string?> Pin { get; } = pin;
    public Action<DrawingSymbol, string> SaveStyle { get; } = saveStyle;
    public Action<PolyBase, int> DeleteNode { get; } = deleteNode;
    public int? Node { get; } = node;
}
