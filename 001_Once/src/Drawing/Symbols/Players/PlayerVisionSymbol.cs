using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Symbols.Players;

/// <summary>
/// The vision/gaze indicator: a root point and two rays, each with its own
/// angle and length, enclosing a soft cone with a travelling wave.
/// <para>
/// Angles are in degrees, -180..180 in the properties.
/// </para>
/// </summary>
[DrawingSymbolType("PlayerVision")]
public sealed class PlayerVisionSymbol : TrackableStaticSymbol
{
    public override double NaturalIntroSeconds => 1.0;

    /// <summary>
    /// Used for conversions before the first draw has reported a real aspect.
    /// </summary>
    public const float DefaultAspect = 1280f / 720f;

    private const double WaveLoopSeconds = 1.5;
    private DrawnGaze? _drawnPolar;
    private const byte PreviewConeAlpha = 215;
    private SKColor _lineColor = new(192, 0, 0, 255);
    private SKColor _visionColor = new(255, 255, 255, 255);
    private SKColor _waveColor = new(192, 0, 0, 255);
    private float _lAngle = 2.7f;
    private float _lDist = 0.12f;
    private float _rAngle = -24.2f;
    private float _rDist = 0.11f;

    // The aspect in play during the last draw: pointer drags convert logical
    // offsets into polar fields through this instead of guessing one.
    private float _lastAspect = DefaultAspect;

    public PlayerVisionSymbol()
    {
        // A new symbol starts at the canvas centre.
        Position = new SKPoint(0.5f, 0.5f);
    }

    /// <summary>
    /// The performer's pick point is the eyes, a little above the root the
    /// symbol is laid out around.
    /// </summary>
    public override SKPoint TrackBoxAnchor => new(0.5f, 0.2f);

    // The gaze rays hang off the root and the Angle/Length knobs are the
    // intended way to place them, so Position is a pick point rather than an
    // object the symbol builds around; canvas clicks keep its default.
    public override bool SnapsWhenPlaced => false;

    public SKColor LineColor
    {
        get => _lineColor;
        set => SetField(ref _lineColor, value);
    }

    public SKColor VisionColor
    {
        get => _visionColor;
        set => SetField(ref _visionColor, value);
    }

    public SKColor WaveColor
    {
        get => _waveColor;
        set => SetField(ref _waveColor, value);
    }

    public float LAngle
    {
        get => _lAngle;
        set => SetField(ref _lAngle, value);
    }

    public float LDist
    {
        get => _lDist;
        // Lengths keep a small floor so a ray never collapses onto the root and polar conversion
        // keeps a direction.
        set => SetField(ref _lDist, System.Math.Max(0.005f, value));
    }

    public float RAngle
    {
        get => _rAngle;
        set => SetField(ref _rAngle, value);
    }

    public float RDist
    {
        get => _rDist;
        // This is the same floor as LDist.
        set => SetField(ref _rDist, System.Math.Max(0.005f, value));
    }

    public override IEnumerable<DragValue> DragValues()
    {
        foreach (var dragValue in base.DragValues())
        {
            yield return dragValue;
        }

        // These are the same keys that EffectiveFloat reads in DrawMain, so drag values and
        // animated values refer to the same fields.
        yield return new DragValue("langle",
            () => PropertyValue.Of(LAngle), value => LAngle = value.Float);
        yield return new DragValue("ldist",
            () => PropertyValue.Of(LDist), value => LDist = value.Float);
        yield return new DragValue("rangle",
            () => PropertyValue.Of(RAngle), value => RAngle = value.Float);
        yield return new DragValue("rdist",
            () => PropertyValue.Of(RDist), value => RDist = value.Float);
    }

    // The shape the viewer last saw: the values of the last draw, or the
    // stored values before anything was drawn.
    private DrawnGaze DrawnPolar => _drawnPolar ?? new DrawnGaze(_lAngle, _lDist, _rAngle, _rDist);

    /// Repaints continuously: the ambient wave sweeps the two gaze segments
    /// and without this the renderer would stop after the intro.
    public override bool RequestsRepaint(double clock) => true;

    /// <summary>
    /// Latitude degrees (-90 = down, 0 = horizontal, 90 = up) and dist, to an
    /// offset relative to the root at the given canvas aspect (width/height).
    /// The vertical scale is dist * aspect, so the same (angle, dist) pair
    /// produces the same on-screen look on any canvas orientation.
    /// </summary>
    public static (float Angle, float Dist) ToPolar(SKPoint relOffset, float aspect)
        => Editing.Polar.ToPolar(relOffset, aspect);

    /// <summary>
    /// The inverse of <see cref="ToPolar"/>: a latitude angle and dist to a
    /// relative offset at the given canvas aspect (width/height).
    /// </summary>
    public static SKPoint FromPolar(float angleDeg, float dist, float aspect)
        => Editing.Polar.FromPolar(angleDeg, dist, aspect);

    /// <summary>
    /// The absolute <see cref="SKPoint"/> for a gaze ray end at the last draw's
    /// aspect, so canvas hit-tests agree with the box and the handles around it.
    /// </summary>
    private SKPoint PointRel(float angleDeg, float dist)
    {
        var offset = FromPolar(angleDeg, dist, _lastAspect);
        return new SKPoint(Position.X + offset.X, Position.Y + offset.Y);
    }

    public override void DrawMain(RenderContext ctx)
    {
        // This is recorded before anything else so hit tests, the box and handle drags convert
        // with the aspect of the frame the viewer sees.
        _lastAspect = ctx.CanvasSize.Width / ctx.CanvasSize.Height;
        // Effective values at the playhead, falling back to the editable fields.
        float angle1 = EffectiveFloat("langle", ctx, LAngle);
        float length1 = EffectiveFloat("ldist", ctx, LDist);
        float angle2 = EffectiveFloat("rangle", ctx, RAngle);
        float length2 = EffectiveFloat("rdist", ctx, RDist);
        // These are the animated values at the playhead, not the fields, so handles and the box
        // sit on the drawn rays.
        _drawnPolar = new DrawnGaze(angle1, length1, angle2, length2);
        var lineColor = EffectiveColor("line", ctx, LineColor);
        var visionColor = EffectiveColor("vision", ctx, VisionColor);
        var waveColor = EffectiveColor("wave", ctx, WaveColor);

        var root = ctx.ToAbsolute(AnimatedAnchor(ctx));
        float width = ctx.CanvasSize.Width;

        // Length is a fraction of the canvas width, converted to pixels.
        var gazeLeft = root + Direction(angle1, length1 * width);
        var gazeRight = root + Direction(angle2, length2 * width);

        // The lines grow straight out of the root instead of fading in over
        // the symbol's natural intro.
        float grow = Easing.InOutCubic((float)IntroProgress(ctx));
        // At intro progress 0 both ends equal the root, and DrawVision then returns early, so the
        // first intro frame draws nothing.
        var lineEndLeft = Lerp(root, gazeLeft, grow);
        var lineEndRight = Lerp(root, gazeRight, grow);

        // The ambient loop owns its own clock: the wave holds at the root
        // during the loop delay, then sweeps.
        double ambient = AmbientAnimationTime(ctx);
        // Phase 0 during the delay holds the wave at the root with full alpha.
        float wavePhase = ambient < LoopDelaySeconds
            ? 0f
            : LoopPhase(ambient, WaveLoopSeconds);

        DrawVision(ctx.Canvas, root, lineEndLeft, lineEndRight, wavePhase, width, ctx.CanvasSize.Height,
            lineColor, visionColor, waveColor);
    }

    /// A static thumbnail: the runner icon, a translucent wedge and the two
    /// rays, with no wave.
    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // The runner icon, anchored at the x = 0 edge and centred vertically.
        const float iconScale = 0.52f;
        // The icon is square with a side of 52% of the thumbnail width, so the wedge starting at
        // 31% overlaps it.
        float iconSide = size.Width * iconScale;
        Preview.DrawRunnerIcon(canvas, new SKRect(
            0, size.Height / 2f - iconSide / 2,
            iconSide, size.Height / 2f + iconSide / 2));

        // Two rays from the eye, cut off at the right edge of the thumbnail,
        // with a wedge between them at the preview cone's translucency.
        var eye = new SKPoint(size.Width * 0.31f, size.Height * 0.37f);
        var farLower = new SKPoint(size.Width * 0.97f, size.Height * 0.67f);
        var farUpper = new SKPoint(size.Width * 0.97f, size.Height * 0.07f);

        // The wedge is filled before the rays are stroked so the rays stay on top.
        using (var wedge = new SKPath())
        {
            wedge.MoveTo(eye);
            wedge.LineTo(farLower);
            wedge.LineTo(farUpper);
            wedge.Close();
            using var fill = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Color = VisionColor.WithAlpha((byte)(PreviewConeAlpha * VisionColor.Alpha / 255)),
            };
            canvas.DrawPath(wedge, fill);

            using var path = new SKPath();
            path.MoveTo(farLower);
            path.LineTo(eye);
            path.LineTo(farUpper);
            using var stroke = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                Color = LineColor,
                StrokeWidth = Preview.Px(size, 1.6f),
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
            };
            canvas.DrawPath(path, stroke);
        }
    }

    private void DrawVision(SKCanvas canvas, SKPoint root, SKPoint gazeLeft, SKPoint gazeRight, float wavePhase,
        float canvasWidth, float canvasHeight, SKColor lineColor, SKColor visionColor, SKColor waveColor)
    {
        // A frame where both sides are too short has nothing to draw.
        if ((gazeLeft - root).Length < 0.5f && (gazeRight - root).Length < 0.5f)
        {
            return;
        }

        // Glows and strokes scale with the canvas against the design sizes.
        float heightScale = canvasHeight / 828f;
        float widthScale = canvasWidth / 150f * 0.75f;

        using var outline = new SKPath();
        outline.MoveTo(root);
        outline.LineTo(gazeLeft);
        outline.LineTo(gazeRight);
        outline.Close();

        // Each line's color comes from a radial gradient centred on its middle.
        var leftMid = Lerp(root, gazeLeft, 0.5f);
        var rightMid = Lerp(root, gazeRight, 0.5f);

        byte lineAlpha = lineColor.Alpha;
        using var leftShader = SKShader.CreateRadialGradient(
            leftMid, System.Math.Max(1f, (gazeLeft - root).Length / 2f),
            [lineColor.WithAlpha(lineAlpha), lineColor.WithAlpha(0)],
            [0.3f, 8.7f], SKShaderTileMode.Decal);
        using var leftStroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = widthScale / 2,
            StrokeMiter = 5,
            StrokeCap = SKStrokeCap.Round,
            Color = lineColor,
            Shader = leftShader,
        };
        using var rightShader = SKShader.CreateRadialGradient(
            rightMid, System.Math.Max(1f, (gazeRight - root).Length / 2f),
            [lineColor.WithAlpha(lineAlpha), lineColor.WithAlpha(0)],
            [0.3f, 8.7f], SKShaderTileMode.Decal);
        using var rightStroke = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = widthScale / 2,
            StrokeMiter = 5,
            StrokeCap = SKStrokeCap.Round,
            Color = lineColor,
            Shader = rightShader,
        };
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10 * heightScale);
        using var mist = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.StrokeAndFill,
            Color = visionColor.WithAlpha((byte)(70 * (visionColor.Alpha / 255f))),
            MaskFilter = blur,
        };
        using var wave = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = widthScale,
            Color = waveColor.WithAlpha((byte)(250 * (1 - wavePhase) * (waveColor.Alpha / 255f))),
            MaskFilter = blur,
        };
        using var anchorGlowShader = SKShader.CreateRadialGradient(
            root, 80 * heightScale,
            [new SKColor(255, 255, 255, 0), new SKColor(255, 255, 255, 255)],
            [0.2f, 1f], SKShaderTileMode.Decal);
        using var anchorGlow = new SKPaint
        {
            Style = SKPaintStyle.StrokeAndFill,
            BlendMode = SKBlendMode.Modulate,
            Shader = anchorGlowShader,
        };

        // The vision wedge fades from white to clear, starting on the side of
        // the gaze midpoint nearer the root and running toward the midpoint.
        var gazeMidpoint = Lerp(gazeLeft, gazeRight, 0.5f);
        float visionRadius = (gazeMidpoint - root).Length / 2;
        float visionAngle = System.MathF.Atan2(gazeRight.Y - gazeLeft.Y, gazeRight.X - gazeLeft.X);
        var perpendicularA = gazeMidpoint + Direction(visionAngle * 180 / System.MathF.PI + 90, visionRadius);
        var perpendicularB = gazeMidpoint + Direction(visionAngle * 180 / System.MathF.PI - 90, visionRadius);
        // The gradient starts on the perpendicular side nearer the root, so the wedge stays opaque
        // near the root and clears toward the ray ends.
        var gradientStart = (perpendicularA - root).Length < (perpendicularB - root).Length
            ? perpendicularA
            : perpendicularB;

        // Below half a pixel the gradient would have no length, so no shader is made.
        using var wedgeShader = visionRadius < 0.5f
            ? null
            : SKShader.CreateLinearGradient(
                gradientStart,
                gazeMidpoint,
                [
                    new SKColor(255, 255, 255, 255),
                    new SKColor(255, 255, 255, 0),
                ],
                [0.1f, 0.9f],
                SKShaderTileMode.Clamp);
        using var wedgePaint = new SKPaint
        {
            IsAntialias = true,
            BlendMode = SKBlendMode.Modulate,
            Shader = wedgeShader,
        };

        // The whole decoration is drawn onto its own layer over a padded box
        // around the outline, and composited back onto the canvas at the end.
        var lineBox = outline.Bounds;
        // The padding covers the blur spread and the stroke width, so the soft edges are not cut
        // off at the layer bounds.
        float boxPadding = 40 * heightScale + System.Math.Max(leftStroke.StrokeWidth, rightStroke.StrokeWidth);
        lineBox.Inflate(boxPadding, boxPadding);
        // The glow and the wedge use Modulate. On their own layer they only darken or clear the
        // decoration, never the video frame underneath.
        int decorationLayer = canvas.SaveLayer(lineBox, null);

        // The gaze lines.
        canvas.DrawLine(root, gazeLeft, leftStroke);
        canvas.DrawLine(root, gazeRight, rightStroke);

        // The clip comes after the lines so the strokes, including their round caps, are not
        // trimmed. Everything after it is confined to the triangle.
        canvas.ClipPath(outline, SKClipOperation.Intersect, antialias: false);
        var bounds = outline.Bounds;
        bounds.Inflate(30 * heightScale, 30 * heightScale);

        SoftBlur.Draw(canvas, bounds, 10 * heightScale, c => c.DrawPath(outline, mist));
        // The wave travels from the root out toward the ray ends, drawn after
        // the mist as a single curved packet.
        {
            var waveLeft = Lerp(root, gazeLeft, wavePhase);
            var waveRight = Lerp(root, gazeRight, wavePhase);
            // The control point runs 0.2 ahead of the wave's ends, so the packet bows outward.
            // Near phase 1 the lerp extrapolates past the ray ends, which Lerp allows.
            float bend = wavePhase + 0.2f;
            var waveMid = Lerp(
                Lerp(root, gazeLeft, bend),
                Lerp(root, gazeRight, bend),
                0.5f);
            using var wavePath = new SKPath();
            wavePath.MoveTo(waveLeft);
            wavePath.QuadTo(waveMid, waveRight);
            var waveBounds = wavePath.Bounds;
            waveBounds.Inflate(widthScale + 30 * heightScale, widthScale + 30 * heightScale);
            SoftBlur.Draw(canvas, waveBounds, 10 * heightScale, c => c.DrawPath(wavePath, wave));
        }
        // The modulating glow is clear at its centre and opaque from the outside in. This wipes
        // the decoration right at the root and fades it back in outward.
        canvas.DrawCircle(root, 80 * heightScale, anchorGlow);
        // Without a shader, the paint's plain color would modulate the whole layer, so the wedge
        // pass is skipped.
        if (wedgeShader != null)
        {
            canvas.DrawPaint(wedgePaint);
        }

        canvas.RestoreToCount(decorationLayer);
    }

    private static SKPoint Direction(float angleDeg, float length)
    {
        // Screen y grows downward, so positive angles turn clockwise on screen.
        double radians = angleDeg * System.Math.PI / 180.0;
        return new SKPoint(
            (float)(System.Math.Cos(radians) * length),
            (float)(System.Math.Sin(radians) * length));
    }

    /// <summary>
    /// t is not clamped: values outside 0..1 extrapolate along the line.
    /// </summary>
    private static SKPoint Lerp(SKPoint a, SKPoint b, float t)
        => new(a.X * (1 - t) + b.X * t, a.Y * (1 - t) + b.Y * t);

    // ---- Gizmo ------------------------------------------------------------
    //
    // The box spans the root (Position) and both ray ends as last drawn, at
    // the last draw's aspect.

    public override SKRect GetBoundingBox()
    {
        var (leftAngle, leftDist, rightAngle, rightDist) = DrawnPolar;
        var gazeLeft = PointRel(leftAngle, leftDist);
        var gazeRight = PointRel(rightAngle, rightDist);

        return new SKRect(
            System.Math.Min(Position.X, System.Math.Min(gazeLeft.X, gazeRight.X)),
            System.Math.Min(Position.Y, System.Math.Min(gazeLeft.Y, gazeRight.Y)),
            System.Math.Max(Position.X, System.Math.Max(gazeLeft.X, gazeRight.X)),
            System.Math.Max(Position.Y, System.Math.Max(gazeLeft.Y, gazeRight.Y)));
    }

    public override bool MeetsBox(SKRect box)
    {
        // The root point first, with a small tolerance, then the gaze triangle.
        ReadOnlySpan<SKPoint> rootPoints = stackalloc SKPoint[] { Position };
        // A small tolerance lets a box that only touches the root still select the symbol when the
        // rays are short.
        if (GizmoMath.ChainMeetsRect(rootPoints, false, 0.02f, box))
        {
            return true;
        }

        var (leftAngle, leftDist, rightAngle, rightDist) = DrawnPolar;
        var gazeLeft = PointRel(leftAngle, leftDist);
        var gazeRight = PointRel(rightAngle, rightDist);
        ReadOnlySpan<SKPoint> shape = stackalloc SKPoint[] { Position, gazeLeft, gazeRight };
        // The triangle test catches boxes that touch the cone without containing any vertex.
        return GizmoMath.PolygonMeetsRect(shape, box);
    }

    public override IEnumerable<EditHandle> GetHandles()
    {
        // The shape is read once here, so each drag callback starts from the shape at the start of
        // the gesture instead of compounding its own earlier writes.
        var (leftAngle, leftDist, rightAngle, rightDist) = DrawnPolar;

        // Each ray tip moves its own ray independently.
        yield return new EditHandle(HandleKind.Point, PointRel(leftAngle, leftDist), dragged =>
        {
            // The drag offset is converted at the last drawn aspect, the same one PointRel used to
            // place the handle, so a handle does not jump when grabbed.
            var (angle, dist) = ToPolar(new SKPoint(dragged.X - Position.X, dragged.Y - Position.Y), _lastAspect);

            LAngle = angle;
            LDist = dist;
        }, "lpoint");

        yield return new EditHandle(HandleKind.Point, PointRel(rightAngle, rightDist), dragged =>
        {
            var (angle, dist) = ToPolar(new SKPoint(dragged.X - Position.X, dragged.Y - Position.Y), _lastAspect);

            RAngle = angle;
            RDist = dist;
        }, "rpoint");

        // The aim handle sits midway between the drawn ray ends.
        var aim = Lerp(PointRel(leftAngle, leftDist), PointRel(rightAngle, rightDist), 0.5f);
        yield return new EditHandle(HandleKind.Rotate, aim, dragged =>
            DragAim(dragged, leftAngle, leftDist, rightAngle, rightDist), "aim");

        // The root handle moves the whole symbol, both rays with it.
        var rootStart = Position;
        var rootApplied = default(SKPoint);
        yield return new EditHandle(HandleKind.Move, Position, dragged =>
        {
            var dragOffset = new SKPoint(dragged.X - rootStart.X, dragged.Y - rootStart.Y);

            // MoveBy is relative, so only the part of the drag not yet applied is passed on.
            // rootApplied holds what earlier callbacks already moved. For example, drag offsets of
            // 0.10 and then 0.15 give MoveBy(0.10) and then MoveBy(0.05).
            MoveBy(new SKPoint(dragOffset.X - rootApplied.X, dragOffset.Y - rootApplied.Y));
            rootApplied = dragOffset;
        }, "root");
    }

    /// <summary>
    /// Aim: turns both rays by the change of the aim point's bearing around
    /// the root and scales their lengths by the change of its distance. With
    /// symmetric resize each ray keeps its sideways offset from the new axis.
    /// </summary>
    private void DragAim(SKPoint dragged, float leftAngle0, float leftDist0, float rightAngle0, float rightDist0)
    {
        float aspect = _lastAspect;
        // The aim point is the midpoint of the two ray ends in offset space, turned back into
        // polar form. That gives the bearing and distance the drag is compared against.
        var (lat0, mag0) = ToPolar(Lerp(FromPolar(leftAngle0, leftDist0, aspect),
            FromPolar(rightAngle0, rightDist0, aspect), 0.5f), aspect);
        var (latD, magD) = ToPolar(new SKPoint(dragged.X - Position.X, dragged.Y - Position.Y), aspect);

        // A zero-length aim or drag has no bearing, and mag0 is the divisor below, so the gesture
        // is ignored.
        if (mag0 < 1e-5f || magD < 1e-5f)
        {
            return;
        }

        // Wrapped into -180..180 so a drag across the back of the circle turns the rays the short
        // way. For example, lat0 = 170 and latD = -170 give -340, which wraps to 20.
        float latShift = DeltaDeg(latD - lat0);
        float magRatio = magD / mag0;

        if (EditGestures.SymmetricResize)
        {
            float oppositeFor75 = MathF.Sin(75f * MathF.PI / 180);
            float left01 = MathF.Abs(MathF.Sin((leftAngle0 - lat0) * MathF.PI / 180));
            float right01 = MathF.Abs(MathF.Sin((rightAngle0 - lat0) * MathF.PI / 180));
            // The scale never shrinks so far that a ray would have to open
            // beyond 75 degrees off the axis to keep its sideways offset.
            magRatio = MathF.Max(magRatio, MathF.Max(left01, right01) / oppositeFor75);

            // The signed sideways offset of each ray from the old axis. With the new length,
            // asin(offset / length) gives the angle that keeps this offset. For example, dist 0.1
            // at 30 degrees off the axis gives an offset of 0.05. Doubled to 0.2, the ray sits
            // asin(0.25) ≈ 14.5 degrees off the new axis.
            float leftPerp = leftDist0 * MathF.Sin((leftAngle0 - lat0) * MathF.PI / 180);
            float rightPerp = rightDist0 * MathF.Sin((rightAngle0 - lat0) * MathF.PI / 180);
            float axis = lat0 + latShift;
            // This is the same floor the length setters apply. It also keeps the divisor below
            // from reaching zero.
            float left = System.Math.Max(0.005f, leftDist0 * magRatio);
            float right = System.Math.Max(0.005f, rightDist0 * magRatio);

            // The clamp keeps asin inside its domain when rounding pushes the ratio just past ±1.
            LAngle = axis + MathF.Asin(System.Math.Clamp(leftPerp / left, -1f, 1f)) * 180f / MathF.PI;
            RAngle = axis + MathF.Asin(System.Math.Clamp(rightPerp / right, -1f, 1f)) * 180f / MathF.PI;
            LDist = left;
            RDist = right;
            return;
        }

        // Without symmetric resize the rays turn rigidly and scale uniformly, so the cone keeps
        // its opening angle.
        LAngle = leftAngle0 + latShift;
        RAngle = rightAngle0 + latShift;
        LDist = leftDist0 * magRatio;
        RDist = rightDist0 * magRatio;
    }

    private static float DeltaDeg(float degrees)
    {
        // Loops rather than a modulo, so any finite input ends within -180..180. For example, 540
        // becomes 180.
        while (degrees > 180)
        {
            degrees -= 360;
        }

        while (degrees < -180)
        {
            degrees += 360;
        }

        return degrees;
    }

    // ---- Editing ----------------------------------------------------------

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new ColorEditProperty(
            "line",
            "Line",
            () => LineColor,
            value => LineColor = value,
            null)
        {
            LabelKey = "Toolbar_Label_LineColor",
            Group = EditGroup.Appearance,
        };

        yield return new ColorEditProperty(
            "vision",
            "Vision",
            () => VisionColor,
            value => VisionColor = value,
            null)
        {
            LabelKey = "Toolbar_Label_VisionColor",
            Group = EditGroup.Appearance,
        };

        yield return new ColorEditProperty(
            "wave",
            "Wave",
            () => WaveColor,
            value => WaveColor = value,
            null)
        {
            LabelKey = "Toolbar_Label_WaveColor",
            Group = EditGroup.Appearance,
        };

        yield return new NumberEditProperty(
            "langle",
            "Angle 1",
            () => LAngle, value => LAngle = value,
            -180, 180, null)
        {
            Unit = NumberUnit.Degrees,
            LabelKey = "DrawSidebar_Angle1",
            Group = EditGroup.Advanced,
            Placement = true,
        };

        yield return new NumberEditProperty(
            "ldist",
            "Length 1",
            () => LDist, value => LDist = value,
            0.005f, float.PositiveInfinity, null)
        {
            LabelKey = "DrawSidebar_Length1",
            Group = EditGroup.Advanced,
            Placement = true,
        };

        yield return new NumberEditProperty(
            "rangle",
            "Angle 2",
            () => RAngle, value => RAngle = value,
            -180, 180, null)
        {
            Unit = NumberUnit.Degrees,
            LabelKey = "DrawSidebar_Angle2",
            Group = EditGroup.Advanced,
            Placement = true,
        };

        yield return new NumberEditProperty(
            "rdist",
            "Length 2",
            () => RDist, value => RDist = value,
            0.005f, float.PositiveInfinity, null)
        {
            LabelKey = "DrawSidebar_Length2",
            Group = EditGroup.Advanced,
            Placement = true,
        };
    }

    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);

        // A blank of another type leaves the rays as they are; only the base placement is reset.
        if (blank is not PlayerVisionSymbol b)
        {
            return;
        }

        LAngle = b.LAngle;
        LDist = b.LDist;
        RAngle = b.RAngle;
        RDist = b.RDist;
    }

    public override DrawingSymbol Clone()
    {
        var copy = new PlayerVisionSymbol
        {
            LineColor = LineColor,
            VisionColor = VisionColor,
            WaveColor = WaveColor,
            LAngle = LAngle,
            LDist = LDist,
            RAngle = RAngle,
            RDist = RDist,
        };

        // The base and tracking state are copied after the initializer, so anything they set is
        // not overwritten by it.
        CopyBaseTo(copy);
        CopyTrackingTo(copy);
        return copy;
    }

    /// <summary>
    /// The angles and lengths of the last draw, so the box, hit tests and
    /// handles match what the viewer sees.
    /// </summary>
    private sealed record DrawnGaze(float LAngle, float LDist, float RAngle, float RDist);
}
