using System.Collections.Generic;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;

/// <summary>The actions the document offers on a symbol (shown beside the symbol's own).</summary>
public interface IDocumentActions
{
    IEnumerable<ActionEditProperty> ActionsFor(DrawingSymbol symbol);
}

/// <summary>A symbol made of a chain of edge points (the ends and bends of a line or area).</summary>
public interface IEdgePointIterator
{
    bool EdgesClosed { get; }
    IReadOnlyList<SKPoint> GetEdgePoints();
    IReadOnlyList<SKPoint> GetEdgePoints(RenderContext ctx);
}
