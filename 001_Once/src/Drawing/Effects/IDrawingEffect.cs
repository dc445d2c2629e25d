using System;
using System.Collections.Generic;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Effects;

/// <summary>An effect attached to a symbol: drawn with it, edited and keyed with it.</summary>
public interface IDrawingEffect
{
    event EventHandler Changed;
    IDrawingEffect Clone();
    bool CanAttach(DrawingSymbol owner);
    bool IsVisibleAt(TimelineTime time);
    void Draw(RenderContext ctx, DrawingSymbol owner);
    void DrawPreview(SKCanvas canvas, SKSize size);
    IEnumerable<EditProperty> GetEditProperties();
    IEnumerable<EditHandle> GetHandles(DrawingSymbol owner);
    IEnumerable<DragValue> DragValues();
    IEnumerable<(SKPoint From, SKPoint To)> GetLeaderLines(DrawingSymbol owner);
    /// <summary>The index of the part hit, or -1.</summary>
    int HitTest(DrawingSymbol owner, SKPoint relativePoint);
    bool HasPlacement { get; }
    void ClearPlacement();
    bool ChromaKeyedAt(RenderContext ctx, DrawingSymbol owner, int fxIndex);
    void NoteVisibility(bool ownerVisible, TimelineTime now, double ambientTime);
    void OwnerNodeInserted(DrawingSymbol owner, int index);
    void OwnerNodeRemoved(DrawingSymbol owner, int index);
}

/// <summary>Marks an effect drawn beneath its symbol.</summary>
public interface IPreDrawEffect
{
}

/// <summary>Marks an effect drawn above its symbol.</summary>
public interface IPostDrawEffect
{
}
