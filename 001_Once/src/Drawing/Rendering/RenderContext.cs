using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>
/// Provides information to a drawing, about the state of the screen, such as current base image, if modulating, etc.
/// </summary>
public sealed class RenderContext
{
    /// <summary>
    /// The fps the project plays at. Defaults to 30.
    /// </summary>
    public double FrameRate { get; set; } = 30.0;

    /// <summary>
    /// Whether the live editing playhead is being followed. Defaults to true.
    /// </summary>
    public bool PlayheadLive { get; set; } = true;

    /// <summary>
    /// The earliest point on the shared timeline where anything may appear, in seconds —
    /// <see cref="double.NegativeInfinity"/> in an unbounded context.
    /// </summary>
    public double IntroFloor { get; set; } = double.NegativeInfinity;

    /// <summary>
    /// The likewise latest point where anything may appear — <see cref="double.PositiveInfinity"/>
    /// in an unbounded context.
    /// </summary>
    public double OutroCeiling { get; set; } = double.PositiveInfinity;

    /// <summary>
    /// How distances read. Defaults to metric.
    /// </summary>
    public MeasureUnits Units { get; set; } = MeasureUnits.Metric;

    public RenderContext(SKCanvas canvas, SKSize canvasSize)
    {
        Canvas = canvas;
        CanvasSize = canvasSize;
    }

    /// <summary>
    /// The canvas a drawing should draw on.
    /// </summary>
    public SKCanvas Canvas { get; private set; }

    /// <summary>
    /// The size the relative coordinate space maps onto. May differ from
    /// <c>Canvas.LocalClipBounds</c>.
    /// </summary>
    public SKSize CanvasSize { get; private set; }

    /// <summary>
    /// A zero or negative frame rate falls back to 30 fps, so the frame step is never infinite or
    /// negative.
    /// </summary>
    public double FrameSeconds => 1.0 / (FrameRate > 0 ? FrameRate : 30.0);
    public double VideoTime { get; set; }
    public double SceneTime { get; set; }
    public double AmbientTime { get; set; }
    public bool TimelinePreviewMode { get; set; }

    /// <summary>
    /// Intro and ambient clock overrides for a nested scene; null when there is no nested scene.
    /// </summary>
    public double? IntroClockOverride { get; set; }
    public double? AmbientClockOverride { get; set; }

    /// <summary>
    /// A copy for drawing a nested scene at another point on its clock, with both clock overrides set.
    /// </summary>
    public RenderContext WithNested(double introSeconds, double ambientSeconds)
    {
        // The clone is shallow: the canvas, bitmaps, mapping, perspective and pauses are shared
        // with the original, and only the overrides differ.
        var nested = (RenderContext)MemberwiseClone();
        nested.IntroClockOverride = introSeconds;
        nested.AmbientClockOverride = ambientSeconds;
        return nested;
    }

    /// <summary>Where the playhead is: scene seconds plus the operator's pause — what a drawing animates by.</summary>
    public Once.Drawing.Timeline.TimelineTime Now => new(VideoTime, PauseElapsed);

    /// <summary>
    /// The moment a drawing's motion resolves against: <see cref="VideoTime"/> unless the context
    /// carries non-empty pauses, in which case <see cref="Now"/> is converted through them.
    /// </summary>
    public double PresentationTime => Pauses is { IsEmpty: false } pauses
        ? pauses.ToPresentation(Now)
        : VideoTime;

    public Once.Drawing.Timeline.PauseTimeline? Pauses { get; set; }
    public double PauseElapsed { get; set; }

    /// <summary>
    /// Complete bitmap to be used as the background for any affected symbol.
    /// If an issue arises - this must be null.
    /// </summary>
    public SKBitmap? BaseImage { get; set; }

    /// <summary>
    /// Optional alpha mask; null when there is none.
    /// </summary>
    public SKBitmap? AlphaMask { get; set; }

    /// <summary>Non-null when the current play is modulating via projection.</summary>
    public IFieldProjection? FieldMapping { get; set; }

    /// <summary>
    /// The perspective in force, if any.
    /// </summary>
    public IPerspective? Perspective { get; set; }


    /// <summary>
    /// Returns a copy of the render context where the canvas has been exchanged.
    /// </summary>
    public RenderContext WithCanvas(SKCanvas canvas)
    {
        // Shallow copy: everything but the canvas stays shared, including CanvasSize, so relative
        // coordinates still scale to the old size.
        var copy = (RenderContext)MemberwiseClone();
        copy.Canvas = canvas;
        return copy;
    }

    /// <summary>
    /// Returns a copy whose canvas <i>and</i> logical size are exchanged.
    /// </summary>
    public RenderContext WithCanvas(SKCanvas canvas, SKSize size)
    {
        // Use this overload when the new canvas has a different logical size, or relative points
        // would scale wrongly.
        var copy = (RenderContext)MemberwiseClone();
        copy.Canvas = canvas;
        copy.CanvasSize = size;
        return copy;
    }

    /// <summary>
    /// Relative coordinates are fractions of CanvasSize; for example (0.5, 0.25) on 1920x1080 gives
    /// (960, 270).
    /// </summary>
    public SKPoint ToAbsolute(SKPoint relative)
    {
        return new SKPoint(relative.X * CanvasSize.Width, relative.Y * CanvasSize.Height);
    }

    public SKPoint ToRelative(SKPoint absolute)
    {
        // A zero dimension yields 0 instead of dividing by zero to infinity or NaN.
        return new SKPoint(
            CanvasSize.Width == 0 ? 0f : absolute.X / CanvasSize.Width,
            CanvasSize.Height == 0 ? 0f : absolute.Y / CanvasSize.Height);
    }

    /// <summary>
    /// The relative point through <see cref="ToAbsolute"/>, pulled back through the inverse of the
    /// canvas's current total matrix; unchanged when there is no canvas or the matrix cannot be
    /// inverted.
    /// </summary>
    public SKPoint ToGround(SKPoint relative)
    {
        var absolute = ToAbsolute(relative);
        // Undoes whatever transform is currently on the canvas, so the result is in the
        // untransformed drawing space.
        return Canvas == null || !Canvas.TotalMatrix.TryInvert(out var canvasToGround)
            ? absolute
            : canvasToGround.MapPoint(absolute);
    }
}
