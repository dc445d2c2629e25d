using System;
using System.Collections.Generic;
using Once.Drawing.Editing;
using SkiaSharp;

namespace Once.Drawing.Symbols;

/// <summary>The camera matrix and canvas size a node body was last drawn through.</summary>
public sealed record NodeView(SKMatrix Camera, SKSize Canvas);

/// <summary>A symbol that can stand as a node of a compound (a body at each stop).</summary>
public interface INodeBody
{
    /// <summary>The property keys that belong to the body, not to the compound.</summary>
    IReadOnlyCollection<string> BodyPropertyKeys { get; }
    void PlaceAsNode(SKPoint centerRel, float sizeRel);
    bool NodeMeets(SKRect deltaBox, float sizeRel, SKPoint centerRel, NodeView view);
    SKSize NodeHalfExtent(float sizeRel, SKPoint centerRel, NodeView view);
    EditHandle NodeSizeHandle(SKPoint centerRel, float sizeRel, NodeView view, Action<float> apply, string id);
}
