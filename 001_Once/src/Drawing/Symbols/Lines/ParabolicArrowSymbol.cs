/*
 * Draws an arrow along a quadratic curve that passes through an apex point, with a start and an
 * end cap taken from the line component catalog. While Through is unset, the apex is recomputed
 * from Start and End on each read; once assigned, it stays where it was put, and EndsDrawn pins it
 * after the endpoints are first drawn. The base class turns the apex into a Bézier control point
 * through ApexPoint and DerivedControl. DrawMain merges the grown body slice and both caps into
 * one fill path, renders it in 3D or flat, and overlays the shine. It also caches the caps it
 * drew, which GetHandles reads for the cap handles.
 */
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;
/// <summary>
/// An arrow whose body follows a quadratic curve from its start through
/// a draggable apex (<c>Through</c>) to its end.
/// </summary>
[DrawingSymbolType("ParabolicArrow2")]
public sealed class ParabolicArrowSymbol : ParabolicBaseSymbol
{
    public ILineCap StartCap { get; set; } = new NoCap();
    public ILineCap EndCap { get; set; } = new ArrowCap();
    private SKPoint _through;
    /// <summary>
    /// While false, _through is ignored and every read of Through falls back to DefaultThrough.
    /// </summary>
    private bool _throughSet;
    /// <summary>
    /// Caps resolved by the most recent DrawMain call, null until the symbol has been drawn once.
    /// </summary>
    private ILineCap? _drawnStartCap;
    private ILineCap? _drawnEndCap;
    public override void EndsDrawn()
    {
        // Pinning the default apex here means later endpoint drags leave it where it appeared
        // instead of sliding it with the chord.
        if (!_throughSet)
        {
            Through = DefaultThrough();
        }
    }

    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        if (blank is not ParabolicArrowSymbol b)
        {
            return;
        }
        // The flag is copied with the point, so an unset apex in the blank stays unset and keeps
        // following the endpoints.
        _through = b._through;
        _throughSet = b._throughSet;
    }

    public SKPoint Through
    {
        get => _throughSet ? _through : DefaultThrough();
        set
        {
            _through = value;
            _throughSet = true;
            Invalidate();
            OnPropertyChanged(nameof(Through));
        }
    }

    /// <summary>
    /// The base class reads this as the point the curve passes through at its middle, not as a
    /// control point.
    /// </summary>
    protected override SKPoint ApexPoint => Through;

    /// <summary>
    /// The apex default for a fresh or endpoint-moved symbol: the chord
    /// midpoint offset perpendicular to the chord, towards the top of the
    /// canvas for a horizontal chord.
    /// </summary>
    private SKPoint DefaultThrough()
    {
        var mid = new SKPoint((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        float dx = End.X - Start.X, dy = End.Y - Start.Y;
        // Flipping the sign with dx makes a horizontal chord bulge towards smaller Y whichever way
        // it was drawn.
        float sign = dx < 0f ? -0.36f : 0.36f;
        // Example: Start (0,0) and End (1,0) give mid (0.5,0), dx 1, dy 0 and sign 0.36, so the
        // apex is (0.5,-0.36). Swapping the endpoints flips both dx and sign and lands on the same
        // point. The offset is always 0.36 times the chord length.
        return new SKPoint(mid.X + dy * sign, mid.Y - dx * sign);
    }

    public override void MoveBy(SKPoint delta)
    {
        // An unset apex is derived from the endpoints, so base.MoveBy already carries it; only a
        // pinned apex has to be shifted here.
        if (_throughSet)
        {
            _through = new SKPoint(_through.X + delta.X,
                _through.Y + delta.Y);
        }
        base.MoveBy(delta);
    }

    public override IEnumerable<EditHandle> GetHandles()
    {
        // Setters go through the properties so each drag raises change notifications; dragging an
        // endpoint while the apex is unset also moves the default apex.
        yield return new EditHandle(HandleKind.Point, Start,
            d => Start = d, id: "start");
        yield return new EditHandle(HandleKind.Point, End,
            d => End = d, id: "end");
        yield return new EditHandle(HandleKind.Point, Through,
            d => Through = d, id: "through");
        // Cap handle directions are taken from Through, not from the Bézier control point, towards
        // each endpoint.
        foreach (var h in DrawnCapHandles(EndCap, _drawnEndCap, End,
                     LineMath.UnitDirection(Through, End), Thickness,
                     "endcap"))
        {
            yield return h;
        }
        foreach (var h in DrawnCapHandles(StartCap, _drawnStartCap, Start,
                     LineMath.UnitDirection(Through, Start), Thickness,
                     "startcap"))
        {
            yield return h;
        }
    }

    public override IEnumerable<SKRect> SnapLines()
    {
        // Only the endpoints and the apex are offered for snapping, each as a point-sized
        // rectangle.
        yield return DrawingSymbol.AsPoint(Start);
        yield return DrawingSymbol.AsPoint(End);
        yield return DrawingSymbol.AsPoint(Through);
    }

    /// <summary>
    /// While one of the three points is dragged the other two are reported as staying; cap handles
    /// and any other id report nothing.
    /// </summary>
    public override IReadOnlyList<SKRect> PartStaying(EditHandle handle) =>
        handle.Id switch
        {
            "start" =>
            [
                DrawingSymbol.AsPoint(End), DrawingSymbol.AsPoint(Through),
            ],
            "end" =>
            [
                DrawingSymbol.AsPoint(Start), DrawingSymbol.AsPoint(Through),
            ],
            "through" =>
            [
                DrawingSymbol.AsPoint(Start), DrawingSymbol.AsPoint(End),
            ],
            _ => [],
        };

    public override void DrawMain(RenderContext ctx)
    {
        _ = ClockFor(ctx);
        double ambient = AmbientAnimationTime(ctx);
        double introK = IntroProgress(ctx);
        // Passed to Draw3D; it equals 1 on a canvas 828 pixels high.
        float vExag = ctx.CanvasSize.Height / 828f;
        // One animation offset shifts all three points before projection, so the curve moves as a
        // whole; the control is derived from the editor-plane points first and shifted afterwards.
        var anim = GetAnimationDelta(ctx);
        var start = ToGroundPoint(ctx,
            new SKPoint(Start.X + anim.X, Start.Y + anim.Y));
        var end = ToGroundPoint(ctx, new SKPoint(End.X + anim.X, End.Y + anim.Y));
        var through = DerivedControl;
        var control = ToGroundPoint(ctx, new SKPoint(through.X + anim.X,
            through.Y + anim.Y));
        var color = EffectiveColor("color", ctx, Color);
        var shineColor = EffectiveColor("shine", ctx, ShineColor);
        // Thickness is stored as a fraction of canvas width: the default 2/150 on a
        // 1500-pixel-wide canvas gives 20 pixels.
        float thickness = EffectiveFloat("thickness", ctx, Thickness)
            * ctx.CanvasSize.Width;
        var startCap = LineComponentCatalog.DrawnCap(this, "startcap", ctx,
            StartCap);
        var endCap = LineComponentCatalog.DrawnCap(this, "endcap", ctx, EndCap);
        // Cached for GetHandles, so cap handles follow the caps actually drawn in the latest
        // frame.
        _drawnStartCap = startCap;
        _drawnEndCap = endCap;
        bool dashed = EffectiveBool("dashed", ctx, IsDashed);
        bool line3D = EffectiveBool("line3d", ctx, Line3D);
        // The body grows along the curve during the intro.
        float growT = Easing.InOutCubic((float)introK);
        bool anyColor = color.Alpha > 1;
        using var bodyPath = new SKPath();
        bodyPath.MoveTo(start);
        (bodyPath).QuadTo(control, end);
        using var measure = new SKPathMeasure(bodyPath, false);
        float fullLength = measure.Length;
        // A curve whose points practically coincide draws nothing, caps and shine included.
        if (fullLength < 0.001f)
        {
            return;
        }
        float startInset = startCap.Inset(thickness);
        float endInset = endCap.Inset(thickness);
        float drawnLength = LineMath.GrownLength(fullLength, growT,
            startInset + endInset);
        // Butt caps keep each dash at its exact length; a solid body uses square ends.
        using var fillPaint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = thickness,
            StrokeMiter = 5f,
            StrokeCap = dashed ? SKStrokeCap.Butt : SKStrokeCap.Square
        };
        // The body starts 1% of the way along the curve, or at the start cap's inset if that is
        // longer, and stops the end cap's inset short of the advancing tip.
        float bodyLength = Math.Max(fullLength * 0.01f, startInset);
        float bodyEndAt = drawnLength - endInset;
        using var fill = new SKPath();
        // Early in the intro the tip can lie before the body start; then no body is added and only
        // the caps appear.
        if (bodyEndAt > bodyLength)
        {
            using var slice = measure.GetSegment(bodyLength, bodyEndAt, true)
                ?? new SKPath();
            SKPath strokeSource = slice;
            SKPath? dashPath = null;
            if (dashed)
            {
                // Dashes are twice the thickness with gaps of one thickness: at 20 pixels that is
                // 40 on, 20 off.
                dashPath = LineMath.DashPath(slice,
                    thickness * 2f, thickness, 0f);
                strokeSource = dashPath;
            }
            // The stroke becomes fill geometry so body and caps merge into one path and render
            // together.
            using var stroked = fillPaint.GetFillPath(strokeSource);
            if (stroked != null)
            {
                fill.AddPath(stroked);
            }
            dashPath?.Dispose();
        }
        // The end cap rides the advancing tip; the start cap stays at Start.
        CapGeometry.Append(fill, endCap, measure.GetPosition(drawnLength),
            ParabolicBaseSymbol.DirectionAt(measure, drawnLength,
                Math.Min(thickness, drawnLength) * 0.25f), thickness);
        // The end cap looks back a quarter of min(thickness, drawnLength) from the tip; the start
        // cap instead points from the sample one thickness along the curve (or its end, if
        // shorter) towards Start.
        var headPoint = measure.GetPosition(Math.Min(fullLength, thickness));
        CapGeometry.Append(fill, startCap, start,
            LineMath.UnitDirection(headPoint, start), thickness);
        if (line3D)
        {
            LineRenderer.Draw3D(ctx.Canvas, fill, color, ShadowColor, vExag);
        }
        else
        {
            LineRenderer.DrawFlat(ctx.Canvas, fill, color,
                SKColors.Transparent, thickness / 4f);
        }
        // Shine loops once the intro has finished.
        var (shinePos, shineAlpha) = ShinePhase(introK, ambient);
        // Shine is skipped when the shine or body color has alpha of at most 1, or while
        // ShinePhase reports zero alpha.
        if (shineColor.Alpha > 1 && shineAlpha > 0f && anyColor)
        {
            // Example: drawnLength 200, thickness 20 and shinePos 0.5 put the center at (200 − 40)
            // × 0.5 = 80; it never comes closer than one thickness to the start.
            float shineCenter = Math.Max(thickness,
                (drawnLength - thickness * 2f) * shinePos);
            var p = measure.GetPosition(shineCenter);
            byte a = (byte)(shineColor.Alpha * shineAlpha);
            // Full strength out to 20% of a one-thickness radius, fading to transparent; painting
            // the whole fill path with it limits the glow to geometry near p.
            using var shader = SKShader.CreateRadialGradient(p,
                thickness,
                new[] { shineColor.WithAlpha(a), shineColor.WithAlpha(0) },
                new[] { 0.2f, 1f }, SKShaderTileMode.Clamp);
            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Shader = shader
            };
            ctx.Canvas.DrawPath(fill, paint);
        }
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach (var p in base.OwnEditProperties())
        {
            yield return p;
        }
        yield return new EditProperty<string>(EditPropertyKind.ArrowCap,
            "startcap", "Start cap", () => StartCap.Key,
            key =>
            {
                // Picking the same key keeps the current cap and its settings; another key
                // replaces it with a fresh catalog cap.
                if (key == StartCap.Key) return;
                StartCap = LineComponentCatalog.CreateCap(key);
                OnPropertyChanged(nameof(StartCap));
            })
        { LabelKey = "DrawSidebar_StartCap", Group = EditGroup.Line };
        // The current cap's own properties follow its selector, so this part of the list changes
        // with the cap type.
        foreach (var p in StartCap.GetEditProperties("startcap", "Start cap"))
        {
            yield return p;
        }
        yield return new EditProperty<string>(EditPropertyKind.ArrowCap,
            "endcap", "End cap", () => EndCap.Key,
            key =>
            {
                if (key == EndCap.Key) return;
                EndCap = LineComponentCatalog.CreateCap(key);
                OnPropertyChanged(nameof(EndCap));
            })
        { LabelKey = "DrawSidebar_EndCap", Group = EditGroup.Line };
        foreach (var p in EndCap.GetEditProperties("endcap", "End cap"))
        {
            yield return p;
        }
    }

    protected override (ILineCap Start, ILineCap End) PreviewCaps =>
        (StartCap, EndCap);

    public override DrawingSymbol Clone()
    {
        var copy = new ParabolicArrowSymbol
        {
            StartCap = StartCap.Clone(),
            EndCap = EndCap.Clone()
        };
        CopyParabolicStateTo(copy);
        // Copying Through only when pinned keeps an unpinned clone following its own endpoints.
        if (_throughSet)
        {
            copy.Through = _through;
        }
        return copy;
    }
}
