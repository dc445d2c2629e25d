using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.Threading;
using Nornevia;
using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using SkiaSharp;

namespace Once.VideoAnalyser.UI.Controls;

/// <summary>
/// The image control for markup drawing. Overlays the drawing canvas on top
/// of an image (typically a field frame), renders the open sheet's drawings
/// for the current moment, and owns the draw-gesture machine plus the
/// selection/transform interaction.
///
/// The drawings themselves load into <c>ViewModel.DrawingMarkup</c>; this
/// control renders them and updates them when gestures commit.
/// </summary>
public partial class DrawingCanvasControl : UserControl
{
    /// <summary>
    /// Phases of the two-click polyline gesture (plain PolyShape preview).
    /// </summary>
    private enum PolyPhase { Idle, PendingFirst, Attached }

    /// <summary>
    /// Phases of the move-to-create gesture (Symbol nodes). One drag creates
    /// a node whose bounds come exactly from the drag: PressedRoot over an
    /// unclaimed pitch point grabs the pitch root, DragBox then drags out the
    /// bounding box (a plain drag commits a one-point node, shift-drag a
    /// two-point node whose bounds are the drag rectangle - a line node),
    /// letting go commits (with the footprint induced from the keyed nodes),
    /// and Place puts something down: a marker stamps on a single click,
    /// while an animated node - a line, a richer asset, a background panel -
    /// keeps an unclaimed Root epicenter and can be deployed onto the pitch
    /// before its box is dragged out. Escape abandons a gesture; a fresh
    /// press abandons whatever is stale.
    /// </summary>
    private enum MoveCreatePhase { Idle, PressedRoot, DragBox, Place }

    /// <summary>
    /// Phases of the two-point drag line-shape gesture (PolyShape-shaped
    ///<see cref="LineShape"/> nodes, §6.2.1).
    /// </summary>
    private enum DragLinePhase { Idle, Pressed, Dragging }

    /// <summary>
    /// Phases of the freehand gesture. <see cref="FreehandPhase.Pressed"/> is
    /// the pre-threshold state that lets a press without movement still commit
    /// a dot, as a bare-click of the click-vs-gesture rule;
    /// <see cref="FreehandPhase.Drawing"/> is a stroke draw with the same
    /// threshold and expiry rules as <c>ArrowSymbol</c>.
    /// </summary>
    private enum FreehandPhase { Idle, Pressed, Drawing }
    /// <summary>
    /// Where the timeline sits: not shown, in its own window, or docked into the layout.
    /// </summary>
    internal enum TimelinePlace { Closed, Window, Docked }
}

/// <summary>
/// A custom Skia draw operation wrapping a draw callback. Unlike wrapping
/// it in <c>DrawingContext.Custom</c>, the callback runs on every render -
/// which the transform gizmos need, since their handles are only
/// transparent (still hit-testable) and so never look "dirty".
/// </summary>
internal class CustomDrawOp : ICustomDrawOperation
{
    /// <summary>
    /// Bounds is the rect Avalonia uses to place and cull the operation; the callback draws in the
    /// canvas coordinates the lease hands over.
    /// </summary>
    public CustomDrawOp(Rect bounds, Action<SKCanvas> drawToCanvas)
    {
        Bounds = bounds;
        DrawToCanvas = drawToCanvas;
    }

    public Action<SKCanvas> DrawToCanvas;

    public Rect Bounds { get; }

    /// <summary>
    /// Always reports a hit, so any point inside Bounds counts for the renderer's hit testing,
    /// including transparent handle areas.
    /// </summary>
    public bool HitTest(Point p) => true;
    /// <summary>
    /// Never equal to a previous operation, so the scene is never treated as unchanged and the
    /// callback runs on every render.
    /// </summary>
    public bool Equals(ICustomDrawOperation other) => false;

    public void Render(ImmediateDrawingContext context)
    {
        // The public field may be cleared after construction; a null callback just draws nothing.
        if (DrawToCanvas == null) { return; }
        // Without the Skia lease feature (a non-Skia backend) there is no SKCanvas, so the frame
        // draws nothing instead of throwing.
        var leaseFeature = context.PlatformImpl.GetFeature<ISkiaSharpApiLeaseFeature>();
        if (leaseFeature == null) { return; }
        // The lease must be disposed before the render pass goes on; the canvas is only valid
        // while it is held.
        using (var lease = leaseFeature.Lease())
            DrawToCanvas(lease.SkCanvas);
    }

    public void Dispose() { }
}
