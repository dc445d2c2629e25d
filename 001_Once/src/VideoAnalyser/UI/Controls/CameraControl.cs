namespace Once.VideoAnalyser.UI.Controls;

using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;

using Once.Drawing.Rendering;

using SkiaSharp;

/// <summary>
/// A joystick for the camera. A wedge of the view opens from a pivot, and a stick runs from the
/// pivot to a dot. Dragging the dot sets the tilt (the angle of the stick, up to thirty degrees
/// either side) and the perspective (how far out the dot is). The drag snaps to square-on and to
/// the default perspective when near them, and below <see cref="TopDownDegrees"/> the camera looks
/// straight down without tilt.
/// </summary>
sealed class CameraControl : Control
{
  /// <summary>How close the tilt has to come to square-on to snap there (see <see cref="Settled"/>).</summary>
  public const float TiltSnapDegrees = 3f;

  /// <summary>How close the perspective has to come to the default to snap there (see <see cref="Settled"/>).</summary>
  public const float PerspectiveSnapDegrees = 3f;

  /// <summary>Below this perspective the camera looks straight down, without tilt.</summary>
  public const float TopDownDegrees = 10f;

  /// <summary>The pivot's height, as a share of the side.</summary>
  public const float PivotShare = 0.72f;

  /// <summary>The reach of the drag from the pivot, as a share of the side; full reach is the greatest perspective.</summary>
  public const float RadiusShare = 0.64f;

  /// <summary>The disc at the pivot, squashed with the perspective.</summary>
  private const float DiscShare = 0.16f;

  /// <summary>The rim drawn round the disc.</summary>
  private const float RimShare = 0.20f;

  /// <summary>The radius of the knob and the pivot's spot, as a share of the side.</summary>
  private const float KnobShare = 0.033333335f;

  /// <summary>The size of the two little marks above the knob.</summary>
  private const float BendShare = 0.30f;

  private const float RimStroke = 0.025f;

  private const float LineStroke = 0.0125f;

  private const float ThinStroke = 0.01f;

  private const float ArcStroke = 0.016666668f;

  /// <summary>How far from square-on the marks above the knob reach.</summary>
  private const float ArcHalfSweep = 20f;

  /// <summary>The gap either side of square-on between the marks above the knob.</summary>
  private const float ArcHalfGap = 12f;

  /// <summary>The fallback when there is no size to be had (see <see cref="MeasureOverride"/>).</summary>
  private const double FallbackSide = 120;

  private Drag _drag;

  private Vector _grab;

  private Palette _colours = Palette.Default;

  private Once.Drawing.Rendering.CameraPerspective _camera = Once.Drawing.Rendering.CameraPerspective.Default;

  private Once.Drawing.Rendering.CameraPerspective _dot = Once.Drawing.Rendering.CameraPerspective.Default;

  public Palette Colours {
    get {
      return _colours;
    }
    set {
      if (_colours == value) {
        return;
      }

      _colours = value;
      InvalidateVisual();
    }
  }

  public Once.Drawing.Rendering.CameraPerspective Camera {
    get {
      return _camera;
    }
    set {
      // While a drag is on, the drag owns the camera. Values set from outside, including echoes of
      // Changed, are dropped so they cannot pull the knob away from the pointer.
      if (_camera == value || _drag == Drag.Camera) {
        return;
      }

      _camera = value;
      // Setting from outside also moves the drawn knob, since there is no raw drag point to show.
      _dot = value;
      InvalidateVisual();
    }
  }

  /// <summary>Raised with the settled camera whenever a drag moves it.</summary>
  public event Action<Once.Drawing.Rendering.CameraPerspective>? Changed;

  /// <summary>
  /// Raised when a drag begins: with the settled point under the knob when the knob itself was
  /// grabbed, otherwise with the current <see cref="Camera"/>.
  /// </summary>
  public event Action<Once.Drawing.Rendering.CameraPerspective>? DragStarted;

  /// <summary>Raised when a drag ends, by release, lost capture or the control being disabled.</summary>
  public event Action? DragEnded;

  /// <summary>
  /// The camera for a point on a control of <paramref name="side"/>: the tilt is the angle from
  /// the pivot, clamped to thirty degrees either side, and the perspective is how far out the
  /// point lies along that angle. <see cref="PointOf"/> is the inverse.
  /// </summary>
  public static Once.Drawing.Rendering.CameraPerspective CameraAt(double x, double y, double side) {
    // With no size there is no geometry to read, so the default camera stands in rather than
    // dividing by zero.
    if (side <= 0) {
      return Once.Drawing.Rendering.CameraPerspective.Default;
    }

    double pivot = side * PivotShare;
    // Both offsets are in units of the drag reach, measured from the pivot. For side 100 the pivot
    // sits at y 72 and the reach is 64, so (50, 8) gives across 0 and down -1.
    double across = (x - side / 2) / (side * RadiusShare);
    double down = (y - pivot) / (side * RadiusShare);
    // Atan2(across, -down) measures from straight up, clockwise positive. A point below the pivot
    // yields up to ±180, which the clamp folds to ±30.
    float tilt = (float)Math.Clamp(Math.Atan2(across, -down) * 180 / Math.PI, -30, 30);

    double angle = tilt * Math.PI / 180;
    // This is the distance along the clamped tilt, not the raw distance, so a point beyond the
    // wedge counts only its share along the edge. In the example, flat is 1 and the perspective is
    // 80; (50, 40) gives 0.5 and 40.
    double flat = across * Math.Sin(angle) - down * Math.Cos(angle);
    // Perspective runs from 0 at the pivot to 80 at full reach, and points below the pivot give 0.
    float perspective = (float)(Math.Clamp(flat, 0, 1) * 80);
    return new CameraPerspective(tilt, perspective);
  }

  /// <summary>
  /// The camera snapped: straight down without tilt below <see cref="TopDownDegrees"/>, otherwise
  /// square-on within <see cref="TiltSnapDegrees"/> and the default perspective within
  /// <see cref="PerspectiveSnapDegrees"/>.
  /// </summary>
  public static Once.Drawing.Rendering.CameraPerspective Settled(Once.Drawing.Rendering.CameraPerspective raw) {
    // The top-down check comes first, so a small perspective loses its tilt even when the tilt is
    // far from zero.
    if (raw.Perspective < TopDownDegrees) {
      return new Once.Drawing.Rendering.CameraPerspective(0, 0);
    }

    float tilt = Math.Abs(raw.Tilt) < TiltSnapDegrees ? 0 : raw.Tilt;
    float perspective = Math.Abs(raw.Perspective - Once.Drawing.Rendering.CameraPerspective.Default.Perspective) < PerspectiveSnapDegrees
        ? Once.Drawing.Rendering.CameraPerspective.Default.Perspective
        : raw.Perspective;
    return new Once.Drawing.Rendering.CameraPerspective(tilt, perspective);
  }

  /// <summary>
  /// <paramref name="from"/> moved by as much as the drag has moved from <paramref name="pressed"/>
  /// to <paramref name="now"/>, clamped to the control's range and flat below
  /// <see cref="TopDownDegrees"/>.
  /// </summary>
  internal static Once.Drawing.Rendering.CameraPerspective Shifted(Once.Drawing.Rendering.CameraPerspective from, Once.Drawing.Rendering.CameraPerspective pressed, Once.Drawing.Rendering.CameraPerspective now) {
    // The drag has not moved, so the starting camera is kept exactly, with no clamping or
    // flattening.
    if (now == pressed) {
      return from;
    }
    // Starting from the pressed point itself, the result is the new point as read, without the
    // clamp to the range.
    if (from == pressed) {
      return now;
    }

    // The offsets add, so starting from tilt 25 and dragging +10 clamps to 30.
    float tilt = Math.Clamp(from.Tilt + now.Tilt - pressed.Tilt, -30f, 30f);
    float perspective = Math.Clamp(from.Perspective + now.Perspective - pressed.Perspective, 0f, 80f);
    return perspective < TopDownDegrees
        ? new Once.Drawing.Rendering.CameraPerspective(0, 0)
        : new Once.Drawing.Rendering.CameraPerspective(tilt, perspective);
  }

  /// <summary>Where <paramref name="camera"/> is as a point on <paramref name="side"/>: the inverse of <see cref="CameraAt"/>.</summary>
  public static (double X, double Y) PointOf(Once.Drawing.Rendering.CameraPerspective camera, double side) {
    double pivot = side * PivotShare;
    double angle = camera.Tilt * Math.PI / 180;
    // This is the inverse of the 80 scale in CameraAt. Tilt and perspective within range give back
    // the same point, but clamped or snapped values do not.
    double reach = camera.Perspective / 80f;
    return (
        side / 2 + Math.Sin(angle) * reach * (side * RadiusShare),
        pivot - Math.Cos(angle) * reach * (side * RadiusShare)
    );
  }

  protected override Size MeasureOverride(Size availableSize) {
    // Square, as big as the smaller side offered; with no finite size, take the width if there
    // is one and the fallback otherwise.
    double side = Math.Min(availableSize.Width, availableSize.Height);
    if (double.IsInfinity(side) || double.IsNaN(side)) {
      side = double.IsFinite(availableSize.Width) ? availableSize.Width : FallbackSide;
    }

    return new Size(side, side);
  }

  private double Side => Math.Min(Bounds.Width, Bounds.Height);

  protected override void OnPointerPressed(PointerPressedEventArgs e) {
    // Only a left press that starts a drag captures the pointer. Moves and the release then keep
    // arriving even off the control.
    if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !PressCamera(e.GetPosition(this))) {
      return;
    }

    e.Pointer.Capture(this);
    e.Handled = true;
  }

  protected override void OnPointerMoved(PointerEventArgs e) {
    if (_drag == Drag.None) {
      return;
    }

    Read(e.GetPosition(this));
    e.Handled = true;
  }

  protected override void OnPointerReleased(PointerReleasedEventArgs e) {
    if (_drag == Drag.None) {
      // No drag of its own: only let go of a capture this control still holds.
      if (e.Pointer.Captured == this) {
        e.Pointer.Capture(null);
      }

      return;
    }

    // The release point is read before ending, so the last position still takes effect and fires
    // Changed.
    Read(e.GetPosition(this));
    EndDrag();
    e.Pointer.Capture(null);
    e.Handled = true;
  }

  protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e) {
    // Losing capture mid-drag ends the drag the same way a release does, so DragEnded is still
    // raised.
    EndDrag();
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
    base.OnPropertyChanged(change);
    if (change.Property != InputElement.IsEffectivelyEnabledProperty) {
      return;
    }

    // A control disabled mid-drag would otherwise keep a drag it can no longer finish.
    if (!IsEffectivelyEnabled) {
      EndDrag();
    }

    InvalidateVisual();
  }

  /// <summary>
  /// Starts a drag at <paramref name="position"/>, keeping the offset to the knob when it lands
  /// within <see cref="KnobRadius"/>; <c>false</c> if a drag is already on. Fires
  /// <see cref="DragStarted"/> before the first <see cref="Read"/>.
  /// </summary>
  internal bool PressCamera(Point position) {
    // A second press while dragging is refused, so DragStarted is never raised twice without a
    // DragEnded between.
    if (_drag != Drag.None) {
      return false;
    }

    _drag = Drag.Camera;
    (double X, double Y) at = PointOf(Drawn(_camera), Side);
    Point dot = new(at.X, at.Y);
    Vector grab = (Vector)(dot - position);
    bool handle = Math.Sqrt(grab.X * grab.X + grab.Y * grab.Y) <= KnobRadius(Side);
    // Grabbing the knob keeps the pointer's offset to it, so the knob does not jump under the
    // pointer. A press elsewhere moves the dot straight to the pointer.
    _grab = handle ? grab : default;
    DragStarted?.Invoke(handle ? Settled(CameraAt(dot.X, dot.Y, Side)) : _camera);
    Read(position);
    return true;
  }

  /// <summary>Where the dot is drawn and grabbed: settled once it is past <see cref="TopDownDegrees"/>, as is below it.</summary>
  private static Once.Drawing.Rendering.CameraPerspective Drawn(Once.Drawing.Rendering.CameraPerspective dot) {
    return dot.Perspective >= TopDownDegrees ? Settled(dot) : dot;
  }

  private static float KnobRadius(double side) {
    // The knob never shrinks below 4 pixels, so it stays grabbable on small controls. For side
    // 120, 120 × 1/30 gives exactly 4.
    return Math.Max(4, (float)side * KnobShare);
  }

  internal void EndDrag() {
    if (_drag == Drag.None) {
      return;
    }

    _drag = Drag.None;
    // The drawn dot falls back from the raw pointer point to the settled camera, so the knob jumps
    // to any snap on release.
    _dot = _camera;
    DragEnded?.Invoke();
    InvalidateVisual();
  }

  /// <summary>
  /// Ends a drag as <see cref="EndDrag"/> does, but without raising <see cref="DragEnded"/>.
  /// </summary>
  internal void CancelDrag() {
    if (_drag == Drag.None) {
      return;
    }

    // Cleared the same way as EndDrag, so a later press can start.
    _drag = Drag.None;
    _dot = _camera;
    InvalidateVisual();
  }

  internal void Read(Point position) {
    if (_drag != Drag.Camera) {
      return;
    }

    // Adding the grab offset reads where the knob centre would be, not where the pointer is.
    position += _grab;
    CameraPerspective raw = CameraAt(position.X, position.Y, Side);
    CameraPerspective snapped = Settled(raw);
    // The raw point is kept for drawing, so the knob follows the pointer smoothly while the camera
    // itself snaps.
    _dot = raw;
    // Changed fires only when the settled camera really changes, not on every move.
    if (snapped != _camera) {
      _camera = snapped;
      Changed?.Invoke(snapped);
    }

    InvalidateVisual();
  }

  public override void Render(DrawingContext context) {
    // Filling the whole bounds, even transparently, makes every point hit-testable for presses.
    context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
    float side = (float)Side;
    if (side <= 0) {
      return;
    }

    // These are copied into locals because the draw operation runs later and must not see state
    // changed after this call.
    CameraPerspective camera = _camera;
    CameraPerspective drawn = _dot;
    Palette colours = _colours;
    bool dragging = _drag == Drag.Camera; // while the grab is on, the snapped marks light up (see Paint)
    bool enabled = IsEffectivelyEnabled;
    context.Custom(new TimelineDrawOperation(
        new Rect(0, 0, side, side),
        canvas => {
          using SKPaint group = new() { Color = SKColors.White.WithAlpha(0x66) };
          // When disabled, everything is drawn into one layer and composited at alpha 0x66, so
          // overlapping parts fade as a whole instead of showing through each other.
          if (!enabled) {
            _ = canvas.SaveLayer(group);
          }

          Paint(canvas, side, camera, drawn, dragging, colours);
          if (!enabled) {
            canvas.Restore();
          }
        }
    ));
  }

  /// <summary>The colours to draw in.</summary>
  public sealed record Palette(SKColor Slice, SKColor Line, SKColor Stick, SKColor Disc, SKColor Root, SKColor Dot, SKColor SnappedTilt, SKColor SnappedPerspective) {
    public static readonly Palette Default = new(
        SKColor.Parse("#14FFFFFF"),
        SKColor.Parse("#A0808080"),
        SKColor.Parse("#60808080"),
        SKColor.Parse("#A0696969"),
        SKColor.Parse("#A0A0A0"),
        SKColor.Parse("#23D186"),
        SKColor.Parse("#43A047"),
        SKColor.Parse("#E53935")
    );
  }

  /// <summary>
  /// The wedge of the view, the disc at the pivot squashed and turned with the camera, the
  /// top-down and default perspective arcs, the square-on line, the stick, the pivot and the
  /// knob, and two little marks above the knob unless the camera looks straight down. While
  /// <paramref name="dragging"/>, the default arc and the square-on line light up when the
  /// camera has snapped to them.
  /// </summary>
  internal static void Paint(SKCanvas canvas, float side, Once.Drawing.Rendering.CameraPerspective camera, Once.Drawing.Rendering.CameraPerspective dot, bool dragging, Palette colours) {
    float radius = side * RadiusShare;
    SKPoint pivot = new(side / 2, side * PivotShare);
    bool topDown = camera.Perspective < TopDownDegrees;
    // The highlights show only while dragging. The square-on line is not lit when top-down,
    // because the tilt there is forced to 0.
    bool tilted = dragging && !topDown && camera.Tilt == 0;
    bool perspectived = dragging && camera.Perspective == CameraPerspective.Default.Perspective;
    using SKPaint pen = new() { IsAntialias = true };

    // The slice: the wedge of the view, thirty degrees either side of straight up.
    pen.Style = SKPaintStyle.Fill;
    pen.Color = colours.Slice;
    SKRect at = new(pivot.X - radius, pivot.Y - radius, pivot.X + radius, pivot.Y + radius);
    // Starting at -120 and sweeping 60 covers -90 ± 30, straight up ± 30 degrees, which matches
    // the tilt clamp.
    canvas.DrawArc(at, -120f, 60f, true, pen);

    // The disc at the pivot and its rim, turned with the tilt and squashed with the perspective.
    canvas.Save();
    canvas.Translate(pivot);
    // The rotation about the pivot follows the settled camera, not the raw dot.
    canvas.RotateDegrees(camera.Tilt);
    float squash = camera.Squash;
    float disc = side * DiscShare;
    pen.Color = colours.Disc;
    canvas.DrawOval(new SKRect(-disc, -disc * squash, disc, disc * squash), pen);
    pen.Style = SKPaintStyle.Stroke;
    pen.StrokeWidth = Math.Max(2, side * RimStroke);
    pen.Color = colours.Dot;
    float rim = side * RimShare;
    canvas.DrawOval(new SKRect(-rim, -rim * squash, rim, rim * squash), pen);
    canvas.Restore();

    // The top-down arc, the default perspective arc and the square-on line.
    float topDownRadius = radius * TopDownDegrees / 80f;
    pen.StrokeWidth = Math.Max(1, side * ThinStroke);
    pen.Color = colours.Line;
    canvas.DrawArc(new SKRect(pivot.X - topDownRadius, pivot.Y - topDownRadius, pivot.X + topDownRadius, pivot.Y + topDownRadius), -120f, 60f, false, pen);
    float defaultRadius = radius * CameraPerspective.Default.Perspective / 80f;
    pen.StrokeWidth = Math.Max(1.5f, side * LineStroke);
    pen.Color = perspectived ? colours.SnappedPerspective : colours.Line;
    canvas.DrawArc(new SKRect(pivot.X - defaultRadius, pivot.Y - defaultRadius, pivot.X + defaultRadius, pivot.Y + defaultRadius), -120f, 60f, false, pen);
    pen.Color = tilted ? colours.SnappedTilt : colours.Line;
    canvas.DrawLine(pivot.X, pivot.Y, pivot.X, pivot.Y - radius, pen);

    // The stick from the pivot to the dot.
    CameraPerspective drawn = Drawn(dot);
    (double X, double Y) tip = PointOf(drawn, side);
    SKPoint handle = new((float)tip.X, (float)tip.Y);
    pen.StrokeWidth = Math.Max(2, side * RimStroke);
    pen.Color = colours.Stick;
    canvas.DrawLine(pivot, handle, pen);

    // The spot at the pivot and the knob on the dot, the same size.
    pen.Style = SKPaintStyle.Fill;
    float spot = KnobRadius(side);
    pen.Color = colours.Root;
    canvas.DrawCircle(pivot, spot, pen);
    pen.Color = colours.Dot;
    canvas.DrawCircle(handle, spot, pen);

    // Looking straight down has no tilt to show, so the marks are left out.
    if (topDown) {
      return;
    }

    // The two little marks above the knob, turned with its tilt.
    float bend = side * BendShare;
    canvas.Save();
    canvas.Translate(handle);
    canvas.RotateDegrees(drawn.Tilt);
    pen.Style = SKPaintStyle.Stroke;
    pen.StrokeWidth = Math.Max(2, side * ArcStroke);
    pen.StrokeCap = SKStrokeCap.Round;
    SKRect marks = new(-bend, 0, bend, 2 * bend);
    // The two arcs run from -110 to -102 and from -78 to -70 degrees, leaving a 24 degree gap
    // centred on straight up relative to the knob.
    canvas.DrawArc(marks, -90 - ArcHalfSweep, ArcHalfSweep - ArcHalfGap, false, pen);
    canvas.DrawArc(marks, -90 + ArcHalfGap, ArcHalfSweep - ArcHalfGap, false, pen);
    canvas.Restore();
  }

  private enum Drag
  {
    None,
    Camera,
  }
}
