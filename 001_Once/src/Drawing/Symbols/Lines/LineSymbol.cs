using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Effects;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Timeline;
using Once.Drawing.Tracking;
using Once.Drawing.Symbols.Compounds;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;

/// <summary>
/// A straight static line from Start to End. <see cref="Thickness"/> is expressed as a fraction of
/// the destination canvas width, so the line keeps its proportional thickness under any rescale or
/// high-DPI render. <see cref="Fill"/> names the stroke's look (solid, dashed, wavy); the optional
/// <see cref="StartCap"/> and <see cref="EndCap"/> draw caps such as an arrow head on the line's ends.
/// <para>
/// The inherited <see cref="DrawingSymbol.Position"/> is kept at the midpoint of the two endpoints;
/// <see cref="MoveBy"/> moves both endpoints together.
/// </para>
/// </summary>
[DrawingSymbolType("FieldLine")]
public sealed class LineSymbol : StaticSymbol, IEdgePointIterator, IMotionSubjects, IPerspectiveAware, ILineEndpoints, ITrackable
{
    private ILineCap? _drawnStartCap;
    private ILineCap? _drawnEndCap;
    private ILineFill? _drawnFill;

    /// <summary>
    /// The draw thickness of a new straight arrow. It is not the LineSymbol default 0.013333334;
    /// every other LineSymbol keeps that.
    /// </summary>
    public const float NewArrowThickness = 0.0057f;
    private const float WavePreviewSpan = 140f;
    internal const float PreviewThickness = 0.13f;
    /// <summary>The bend amplitude, as a fraction of the endpoint distance: a hint of curvature.</summary>
    internal const float GentleBend = 0.15f;

    /// <summary>Seconds per phase of the shine loop (one sweep out and back is one cycle).</summary>
    private const double ShineLoopSeconds = 2.0;

    /// <summary>
    /// The on-screen offset of an endpoint's track at the given moment; without a moment, the
    /// track's stored offset.
    /// </summary>
    private SkiaSharp.SKPoint DrawnEndOffset(int index, EndpointTrack track, DrawnMoment? moment) =>
        moment == null ? track.Offset : DrawnOffsetAt(
            TrackedTarget.IndexedOffsetKey(index), moment.Now, moment.Pauses, track.Offset);

    /// <summary>The clock DrawMain last rendered at and the moment, for MeetsBox, which isn't handed one.</summary>

    private double _lastRenderClock;

    private DrawnMoment? _lastRenderMoment;

    /// <summary>
    /// The intro draws the line out from its start to its end over one second. After that the line
    /// is static and, once its colour is opaque, a soft shine loops over it.
    /// </summary>
    public override double NaturalIntroSeconds => 1.0;
    

    public override bool IsPlaced( RenderContext ctx )
    {
        double at = this.MotionClockFor( ctx );
        return base.IsPlaced( ctx ) &&
            this.StartTrack.IsPlaced( ctx.FieldMapping, at ) &&
            this.EndTrack.IsPlaced( ctx.FieldMapping, at );
    }
    

    public override void WireProjection( Once.Drawing.Rendering.IFieldProjection map )
    {
        base.WireProjection( map );
        this.StartTrack.WireProjection( map );
        this.EndTrack.WireProjection( map );
    }
    

    public SkiaSharp.SKPoint TrackBoxAnchor => new SkiaSharp.SKPoint( 0.5f, 1 );

    [JsonIgnore, IgnoreDataMember]
    public SkiaSharp.SKPoint TetherPoint { get {
        var box = GetBoundingBox();
        return new( box.MidX, box.MidY );
    } }

    public SkiaSharp.SKSize? TrackRegionSize (float canvasAspect) => null;
    public SkiaSharp.SKPoint TrackProbeAnchor (float regionHeight ) => Position;
    public SkiaSharp.SKPoint OffsetAfterFirstTrack( SkiaSharp.SKRect stored , 
        SkiaSharp.SKPoint measured ) => measured;

    [JsonIgnore, IgnoreDataMember]
    public IReadOnlyList<TrackedTarget> TrackedTargets => [
        this.StartTrack.Target( this._start, 0, this.EndGrab, this.Invalidate ),
        this.EndTrack.Target( this._end, 1, this.EndGrab, this.Invalidate )];
    
    /// <summary>
    /// The endpoint grab target is never under 0.012 of the canvas width, at least 1.5 thicknesses.
    /// </summary>
    private float EndGrab => Math.Max( this._thickness * 1.5f, 0.012f );
    

    public override TimelineWindow? DataExtent( double frameSeconds ) => EndpointTrack
        .TrackedExtent( this.StartTrack, this.EndTrack, frameSeconds );

    public override SkiaSharp.SKPoint VisualRoot( RenderContext ctx )
    {
        double at = this.MotionClockFor( ctx );
        SkiaSharp.SKPoint delta = this.GetAnimationDelta( ctx );
        SkiaSharp.SKPoint start = this.EffectiveEndpoint( 0, delta, at, ctx ),
            end = this.EffectiveEndpoint( 1, delta, at, ctx );
        return ctx.ToAbsolute( new( ( start.X + end.X ) / 2, ( start.Y + end.Y ) / 2 ) );
    }

    private SkiaSharp.SKPoint EffectiveEndpoint( int index, SkiaSharp.SKPoint symbolDelta, double clock, RenderContext ctx ) =>
        index == 0
            ? this.StartTrack.Effective( this._start, symbolDelta, clock,
                this.TargetOffset( 0, ctx, this.StartTrack.Offset ) )
            : this.EndTrack.Effective( this._end, symbolDelta, clock,
                this.TargetOffset( 1, ctx, this.EndTrack.Offset ) );

    private SkiaSharp.SKPoint EffectiveEndpoint( int index, SkiaSharp.SKPoint symbolDelta, double clock ) =>
        index == 0
            ? this.StartTrack.Effective( this._start, symbolDelta, clock,
                this.TargetOffset( 0, clock, this.StartTrack.Offset ) )
            : this.EndTrack.Effective( this._end, symbolDelta, clock,
                this.TargetOffset( 1, clock, this.EndTrack.Offset ) );

    // The inherited Position tie-point (midpoint) drives group transforms, fly-in and selection; the
    // endpoints below are the true geometry, used for collision, handles, and so on.
    private SkiaSharp.SKPoint _start = new( 0.4f, 0.5f );
    private SkiaSharp.SKPoint _end = new( 0.6f, 0.5f );

    /// <summary>The start tie-point's track; a spare animation cancels for the draw.</summary>
    public EndpointTrack StartTrack { get; set; } = new();

    /// <summary>The end tie-point's track; a spare animation cancels for the draw.</summary>
    public EndpointTrack EndTrack { get; set; } = new();
    private SkiaSharp.SKColor _color = new( 192, 0, 0 );
    private SkiaSharp.SKColor _shineColor = SkiaSharp.SKColors.White;
    private SkiaSharp.SKColor _shadowColor = new( 0, 0, 0, 80 );
    private float _thickness = 0.013333334f;

    public ILineFill Fill { get; set; } = new SolidFill();
    public ILineCap   StartCap { get; set; } = new NoCap();
    public ILineCap   EndCap   { get; set; } = new NoCap();

    private bool _line3D = true;
    public IPerspective Perspective { get; set; } = CameraPerspective.Default;

    private float _lastAspect = 16 / 9f;

    public LineSymbol()
    {
        this.SyncAnchor();
    }

    public SkiaSharp.SKPoint Start
    {
        get => this._start;
        set
        {
            // Position follows Start and End only when the value really changed.
            if ( this.SetField( ref this._start, value ) )
                this.SyncAnchor();
        }
    }

    public SkiaSharp.SKPoint End
    {
        get => this._end;
        set
        {
            if ( this.SetField( ref this._end, value ) )
                this.SyncAnchor();
        }
    }

    public SkiaSharp.SKColor Color
    {
        get => this._color;
        set => this.SetField( ref this._color, value );
    }

    public SkiaSharp.SKColor ShineColor
    {
        get => this._shineColor;
        set => this.SetField( ref this._shineColor, value );
    }

    public SkiaSharp.SKColor ShadowColor
    {
        get => this._shadowColor;
        set => this.SetField( ref this._shadowColor, value );
    }

    public float Thickness
    {
        get => this._thickness;
        // Thickness is never below 0.0005, so a line never disappears or turns negative when
        // scaled.
        set => this.SetField( ref this._thickness, Math.Max( 0.0005f, value ) );
    }

    public bool Line3D
    {
        get => this._line3D;
        set => this.SetField( ref this._line3D, value );
    }
    

    public void EndsDrawn ()
    {}

    public void ScaleMeasures( float factor )
    {
        this.Thickness *= factor;
    }

    private void SyncAnchor()
    {
        this.Position = new( (this._start.X + this._end.X) / 2, (this._start.Y + this._end.Y) / 2 );
    }

    public override bool RequestsRepaint( double clock ) => true;

    public override void DrawMain( RenderContext ctx )
    {
        ClockFor( ctx );
        // A zero-height canvas keeps the previous aspect rather than dividing by zero.
        if ( ctx.CanvasSize.Height > 0 )
            this._lastAspect = ctx.CanvasSize.Width / ctx.CanvasSize.Height;
        double at = this.MotionClockFor( ctx );
        this._lastRenderClock = at;
        // The clock and moment are kept for MeetsBox, handles and snap lines, which get no render
        // context and must agree with the last draw.
        this._lastRenderMoment = new( ctx.Now, ctx.Pauses );
        double ambientTime = this.AmbientAnimationTime( ctx );
        // 828 is the reference canvas height that shadow and shine sizes are tuned to.
        float canvasScale = ctx.CanvasSize.Height / 828f;
        SkiaSharp.SKPoint delta = this.GetAnimationDelta( ctx );
        SkiaSharp.SKPoint start = ToGroundPoint( ctx, this.EffectiveEndpoint( 0, delta, at, ctx ) ),
            end = ToGroundPoint( ctx, this.EffectiveEndpoint( 1, delta, at, ctx ) );
        SkiaSharp.SKColor color = this.EffectiveColor( "color", ctx, this.Color ),
            shine = this.EffectiveColor( "shine", ctx, this.ShineColor );
        float thicknessPx = this.EffectiveFloat( "thickness", ctx, this.Thickness ) * ctx.CanvasSize.Width;
        ILineCap start_cap = LineComponentCatalog.DrawnCap( this, "startcap", ctx, this.StartCap );
        ILineCap end_cap = LineComponentCatalog.DrawnCap( this, "endcap", ctx, this.EndCap );
        
        // The caps and fill as keyed at this moment; handles and hit tests read them back.
        ILineFill drawn_fill = LineComponentCatalog.DrawnFill( this , "fill" , ctx , this.Fill );
        this._drawnStartCap = start_cap;
        this._drawnEndCap = end_cap;
        this._drawnFill = drawn_fill;
        bool line3d = this.EffectiveBool( "line3d", ctx, this.Line3D );
        // An alpha of 0 or 1 counts as invisible, and no shine is drawn on an invisible line.
        bool opaque = color.Alpha > 1;
        double progress = this.IntroProgress( ctx );
        bool drawing = progress < 1;

        // During the intro the end is moved toward the start along the line; the caps' insets are
        // passed in so GrownLength can allow for them.
        if ( drawing )
        {
            float eased = Easing.InOutCubic( (float) progress );
            float length = (start - end).Length;
            float grownLength = LineMath.GrownLength( length, eased, 
                start_cap.Inset( thicknessPx ) + end_cap.Inset( thicknessPx ) );
            SkiaSharp.SKPoint direction = LineMath.UnitDirection( start, end );
            end = new SKPoint( start.X + (direction.X * grownLength), start.Y + (direction.Y * grownLength) );
        }

        var outline = this.BuildOutline( start, end, thicknessPx, start_cap, end_cap, drawn_fill );
        try
        {
            if ( line3d )
                LineRenderer.Draw3D( ctx.Canvas, outline, color, this._shadowColor, canvasScale );
            else
                LineRenderer.DrawFlat( ctx.Canvas, outline, color,
                    SkiaSharp.SKColors.Transparent, thicknessPx / 4f );

            if ( opaque && shine.Alpha > 1 )
                this.DrawShine( ctx, outline, start, end, ambientTime, drawing, canvasScale, shine );
        }
        finally
        {
            // The outline is disposed even if drawing throws.
            outline?.Dispose();
        }
    }

    private SkiaSharp.SKPath BuildOutline(
        SKPoint start, SKPoint end, float thicknessPx,
        ILineCap startCap, ILineCap endCap, ILineFill fill )
    {
        // Pull each end back past its cap before stroking the centerline: the cap is filled
        // on top, so it keeps its full size while the stroke ends tucked underneath, never
        // sticking out past the cap's base. A cap whose Inset is 0 (the default) leaves the
        // endpoint where it was, so plain lines render unchanged.
        SkiaSharp.SKPoint direction = LineMath.UnitDirection( start, end );
        float startInset = startCap.Inset( thicknessPx ),
            endInset = endCap.Inset( thicknessPx );
        SkiaSharp.SKPoint strokeStart = new( start.X + direction.X * startInset, 
            start.Y + direction.Y * startInset );
        SkiaSharp.SKPoint strokeEnd = new( end.X - direction.X * endInset, 
            end.Y - direction.Y * endInset );
        using var paint = new SkiaSharp.SKPaint
        {
            IsAntialias = true,
            Style = SkiaSharp.SKPaintStyle.Stroke,
            StrokeWidth = thicknessPx,
            StrokeMiter = 5f,
            StrokeCap = SkiaSharp.SKStrokeCap.Square,
        };

        using var dash = fill is DashedFill
            ? SkiaSharp.SKPathEffect.CreateDash(
                [thicknessPx, thicknessPx * 2f], 0f)
            : null;
        if ( dash != null )
            paint.PathEffect = dash;

        // The stroke space runs between the caps (their insets pull it this short).
        float brush_inset = startInset + endInset;
        var outline = new SkiaSharp.SKPath();
        // With no insets, a zero-length line still strokes a square dot; with caps, the stroke is
        // skipped once the caps would overlap, leaving only the caps.
        if ( brush_inset == 0 || (end - start).Length > brush_inset )
        {
            using var centerline = new SkiaSharp.SKPath();
            if ( fill is WavyFill )
            {
                // The wavy fill strokes a sine along the line.
                using var wave = WavyFill.BuildWavePath( strokeStart, strokeEnd );
                centerline.AddPath( wave );
            }
            else
            {
                centerline.MoveTo( strokeStart );
                centerline.LineTo( strokeEnd );
            }
            using var stroked = paint.GetFillPath( centerline );
            if ( stroked != null )
                outline.AddPath( stroked );
        }

        // The caps go on after the stroke, flush with the true ends, each hugging its own end.
        CapGeometry.Append( outline, startCap, start, new( -direction.X, -direction.Y ), thicknessPx );
        CapGeometry.Append( outline, endCap, end, direction, thicknessPx );
        return outline;
    }

    /// <summary>
    /// Loops a soft highlight over the line: it starts over the start, slides to the end and
    /// glides back, dimming toward the turns. Not shown during the intro.
    /// </summary>
    private void DrawShine( 
        RenderContext ctx, 
        SKPath outline, 
        SkiaSharp.SKPoint start, 
        SKPoint end,
        double ambientSeconds, 
        bool inIntro, 
        float canvasScale, 
        SkiaSharp.SKColor shineColor )
    {
        float position = 0f, 
            alpha = 0f;
        // The shine waits LoopDelaySeconds after the intro, then repeats every ShineLoopSeconds.
        if ( !inIntro && ambientSeconds >= LoopDelaySeconds )
        {
            float phase = LoopPhase( ambientSeconds, ShineLoopSeconds );
            position = Easing.InOutCubic( phase );
            // Brightness rises linearly to full at mid phase and falls back, never under 0.3 of
            // the shine's alpha.
            float eased = phase < 0.5f ? 2f * phase : 1f - 2f * (phase - 0.5f),
                dim = Math.Max( 0.3f, eased );
            alpha = dim;
        }

        if ( alpha <= 0f )
            return;

        SkiaSharp.SKPoint point = new( 
            start.X + (end.X - start.X) * position, 
            start.Y + (end.Y - start.Y) * position );
        // Worked example: a shine alpha of 255 at dim 0.3 gives a gradient alpha of 76.
        byte gradientAlpha = (byte) (shineColor.Alpha * alpha);
        var shader = SkiaSharp.SKShader.CreateRadialGradient(
            point, 
            20f * canvasScale, 
            [shineColor.WithAlpha( gradientAlpha ), 
                shineColor.WithAlpha( 0 )],
            [0.2f, 1f], 
            SkiaSharp.SKShaderTileMode.Clamp );
        try
        {
            using var paint = new SkiaSharp.SKPaint
            {
                IsAntialias = true,
                Style = SkiaSharp.SKPaintStyle.Fill,
                Shader = shader,
            };
            ctx.Canvas.DrawPath( outline, paint );
        }
        finally
        {
            shader?.Dispose();
        }
    }

    public override void DrawPreview( SkiaSharp.SKCanvas canvas, SkiaSharp.SKSize size )
    {
        SkiaSharp.SKPoint from = new( size.Width * 0.22f, size.Height * 0.78f ),
            to = new( size.Width * 0.78f, size.Height * 0.22f );
        // A wavy fill or a bar end is drawn at the arrow preview's scale.
        float thick = PreviewStroke( size, this._thickness );
        // Wavy and bar-ended lines are drawn by the arrow-matched preview so their thumbnails line
        // up with straight arrows.
        if ( this.Fill is WavyFill || this.EndCap is BarCap )
        {
            this.DrawArrowMatchedPreview( canvas, size, from, to, thick );
            return;
        }
        using var centerline = new SkiaSharp.SKPath();
        centerline.MoveTo( from );
        centerline.LineTo( to );
        using var shape = LineRenderer.BuildOutline(
            centerline, thick, this.Fill, this.StartCap, this.EndCap,
            SkiaSharp.SKStrokeJoin.Miter, false, size.Height / WavePreviewSpan );
        var fit = Preview.FitPath( shape, size, 0.08f );
        LineRenderer.DrawFlat( canvas, shape, this._color,
            new SkiaSharp.SKColor( 255, 255, 255, 60 ), thick * fit.ScaleX / 4f );
        SkiaSharp.SKPoint shine_at = fit.MapPoint( new (
            (from.X + to.X) / 2f, (from.Y + to.Y) / 2f ) );
        LineRenderer.DrawShine( canvas, shape, shine_at, thick * fit.ScaleX, this._shineColor, 0.8f );
    }

    /// <summary>
    /// Previews a wavy or bar-ended line fitted like a straight arrow's preview, so the
    /// thumbnails of both match in scale.
    /// </summary>
    private void DrawArrowMatchedPreview( 
        SkiaSharp.SKCanvas canvas, 
        SkiaSharp.SKSize size,
        SKPoint from, 
        SKPoint to, 
        float thick )
    {
        using var straight = new SkiaSharp.SKPath();
        straight.MoveTo( from );
        straight.LineTo( to );
        using var shape = LineRenderer.BuildOutline( 
            straight, thick, new SolidFill(), new NoCap(), ArrowCap.NewArrowHead(),
            SkiaSharp.SKStrokeJoin.Miter, false, 1f );
        ILineCap end = this.EndCap is BarCap bar
           ? PreviewBar( bar )
           : this.EndCap;
        using var centerline = this.Fill is WavyFill
            ? PreviewWave( from, to, thick, this.EndCap.Inset( thick ) )
            : TrimmedEnd( straight, PreviewBarSetBack * thick );
        DrawPreviewOutline( canvas, size, centerline, thick,
            this.Fill is WavyFill ? new SolidFill() : this.Fill, this.StartCap, end, this._color,
            this._shineColor, shape, null );
    }

    /// <summary>
    /// The preview's wave: a sine of two and a half periods along the line, shortened by the
    /// end cap's inset and tapering off toward the end, finishing on the tip.
    /// </summary>
    private static SkiaSharp.SKPath PreviewWave( SkiaSharp.SKPoint from, SkiaSharp.SKPoint to, float thick, float head )
    {
        const float amplitude = 0.95f;
        SkiaSharp.SKPoint direction = LineMath.UnitDirection( from, to ),
            side = new( -direction.Y, direction.X );
        float span = Math.Max( 0f, (to - from).Length - head );
        float strength = amplitude * thick;
        var starter = new SkiaSharp.SKPath();
        const int steps = 80;
        for ( int i = 0; i <= steps; i++ )
        {
            float t = (float) i / steps;
            // The wave tapers off over the last 12% so it meets the tip.
            float ramp = t > 0.88f ? ( 1f - t ) / 0.12f : 1f;
            // 5π over t in 0..1 gives two and a half periods.
            float offset = strength * ramp * MathF.Sin( MathF.PI * 5f * t );
            SkiaSharp.SKPoint point = new( from.X + direction.X * span * t + side.X * offset,
                from.Y + direction.Y * span * t + side.Y * offset );
            if ( i == 0 )
                starter.MoveTo( point );
            else
                starter.LineTo( point );
        }
        // The last sample lies short of the tip by the head length; this segment runs straight
        // onto the tip.
        starter.LineTo( to );
        return starter;
    }

    /// <summary>The flat half height of the preview's bar (ArrowCap.NewArrowHead's width).</summary>
    internal static BarCap PreviewBar( BarCap bar ) =>
        new() { HalfLengthFactor = ArrowCap.NewArrowHead().WidthFactor, AngleDegrees = bar.AngleDegrees };

    /// <summary>How far the straight preview line is cut back at its end, in stroke widths.</summary>
    internal static float PreviewBarSetBack => ArrowCap.NewArrowHead().LengthFactor / 2f;

    /// <summary>The centerline cut short by the given length at its end.</summary>
    internal static SkiaSharp.SKPath TrimmedEnd( SkiaSharp.SKPath centerline, float cut )
    {
        using var measure = new SkiaSharp.SKPathMeasure( centerline, false, 1f );
        // A cut longer than the path leaves an empty segment, never a negative one.
        return measure.GetSegment( 0f, Math.Max( 0f, measure.Length - cut ), true ) ?? new();
    }

    /// <summary>
    /// Draws a preview line's outline and its shine, fitted to the preview. With
    /// <paramref name="fitTo"/> the outline is placed by that path's fit instead of its own; the
    /// shine sits at <paramref name="shineAt"/> or else at the centerline's midpoint.
    /// </summary>
    internal static void DrawPreviewOutline(
        SkiaSharp.SKCanvas canvas,
        SkiaSharp.SKSize size,
        SkiaSharp.SKPath centerline,
        float thick,
        ILineFill fill,
        ILineCap startCap,
        ILineCap endCap,
        SkiaSharp.SKColor color,
        SkiaSharp.SKColor shine,
        SkiaSharp.SKPath? fitTo = null,
        SkiaSharp.SKPoint? shineAt = null,
        SkiaSharp.SKStrokeJoin join = SkiaSharp.SKStrokeJoin.Miter )
    {
        using var shape = LineRenderer.BuildOutline( centerline, thick, fill, startCap, endCap, join, false, 1f );
        SkiaSharp.SKMatrix fit;
        if ( fitTo == null )
            fit = Preview.FitPath( shape, size, 0.08f );
        else
        {
            fit = Preview.FitPath( fitTo, size, 0.08f );
            // Only the fitTo branch moves the shape; in the other branch the fit is used only for
            // sizes and the shine point.
            shape.Transform( fit );
        }
        LineRenderer.DrawFlat( canvas, shape, color,
            new SkiaSharp.SKColor( 255, 255, 255, 60 ), thick * fit.ScaleX / 4f );
        SkiaSharp.SKPoint shine_at;
        if ( shineAt.HasValue )
            shine_at = shineAt.Value;
        else
        {
            using var measure = new SkiaSharp.SKPathMeasure( centerline, false, 1f );
            shine_at = measure.GetPosition( measure.Length / 2f );
        }
        LineRenderer.DrawShine( canvas, shape, fit.MapPoint( shine_at ), thick * fit.ScaleX, shine, 0.8f );
    }

    internal static float PreviewStroke( SkiaSharp.SKSize size, float thickness ) =>
        size.Height * PreviewThickness * Math.Clamp(
            thickness / 0.013333334f, 0.4f, 1f );
    

    public override SkiaSharp.SKRect GetBoundingBox()
    {
        // The thickness is in width units but is added to Y too, so the box is padded a little
        // more than needed on a wide canvas.
        float left = Math.Min( this._start.X, this._end.X ) - this._thickness,
            top = Math.Min( this._start.Y, this._end.Y ) - this._thickness,
            right = Math.Max( this._start.X, this._end.X ) + this._thickness,
            bottom = Math.Max( this._start.Y, this._end.Y ) + this._thickness;
        return new( left, top, right, bottom );
    }

    private SkiaSharp.SKPoint AuthoredStart() => this.StartTrack.Authored(
        this._start,
        this._lastRenderClock, this.DrawnEndOffset( 0, this.StartTrack,
        this._lastRenderMoment ),
        this.AnimationDeltaAt( this._lastRenderClock ) );
    

    private SkiaSharp.SKPoint AuthoredEnd() => this.EndTrack.Authored(
        this._end,
        this._lastRenderClock, this.DrawnEndOffset( 1, this.EndTrack, this._lastRenderMoment ),
        this.AnimationDeltaAt( this._lastRenderClock ) );
    

    public override SkiaSharp.SKRect GetDrawnBox()
    {
        // Both endpoints where they were last drawn, widened by the thickness.
        SkiaSharp.SKPoint start = this.AuthoredStart(), end = this.AuthoredEnd();
        return new(
            Math.Min( start.X, end.X ) - this._thickness,
            Math.Min( start.Y, end.Y ) - this._thickness,
            Math.Max( start.X, end.X ) + this._thickness,
            Math.Max( start.Y, end.Y ) + this._thickness );
    }

    public override IEnumerable<SkiaSharp.SKRect> SnapLines()
    {
        // The endpoints and the middle, where they were last drawn.
        SkiaSharp.SKPoint start = this.AuthoredStart(), end = this.AuthoredEnd();
        yield return AsPoint( start );
        yield return AsPoint( end );
        yield return AsPoint( new( (start.X + end.X) / 2, (start.Y + end.Y) / 2 ) );
    }

    public override IReadOnlyList<SkiaSharp.SKRect> PartStaying( EditHandle handle ) =>
        handle.Id switch
        {
            "start" => [AsPoint( this.AuthoredEnd() )],
            "end" => [AsPoint( this.AuthoredStart() )],
            _ => Array.Empty<SkiaSharp.SKRect>(),
        };

    public override bool MeetsBox( SkiaSharp.SKRect box )
    {
        // The endpoints as last drawn, with their tracks and on-screen offsets, at the clock
        // and moment DrawMain last used.
        double at = this._lastRenderClock;
        DrawnMoment? moment = this._lastRenderMoment;
        SkiaSharp.SKPoint delta = this.AnimationDeltaAt( at );
        Span<SkiaSharp.SKPoint> ends =
            [this.StartTrack.Authored(
                this._start, at, this.DrawnEndOffset( 0, this.StartTrack, moment ), delta),
             this.EndTrack.Authored(
            this._end, at, this.DrawnEndOffset( 1, this.EndTrack, moment ), delta)];
        // The line as a chain widened by the grab radius.
        float radius = Math.Max( this._thickness * 1.5f, 0.01f );
        if ( GizmoMath.ChainMeetsRect( ends, false, radius, box ) )
            return true;

        // Otherwise the drawn shape itself: its 3D wall and its arrow heads.
        return this.DrawnShapeMeets( ends[0], ends[1], box );
    }

    /// <summary>
    /// The drawn shape against the box on the canvas frame: the body swept along its 3D wall,
    /// and the arrow heads.
    /// </summary>
    private unsafe bool DrawnShapeMeets(
        SkiaSharp.SKPoint start, SkiaSharp.SKPoint end, SkiaSharp.SKRect box )
    {
        // Box and endpoints are in relative units; X is scaled by the aspect of the last draw so
        // the thickness, measured against width, stays square against the height.
        float aspect = this._lastAspect,
            thickness = this._thickness * aspect;
        SkiaSharp.SKPoint a = new( start.X * aspect, start.Y ),
            b = new( end.X * aspect, end.Y );
        SkiaSharp.SKRect frame = new( box.Left * aspect, box.Top, box.Right * aspect,
            box.Bottom );
        SkiaSharp.SKPoint dir = LineMath.UnitDirection( a, b ),
            wall = this.Line3D
                ? new( 0f, thickness * ((float) Math.Sqrt( 2 ) - 1) / 2 )
                : SkiaSharp.SKPoint.Empty;
        SkiaSharp.SKPoint half = new( -dir.Y * thickness / 2, dir.X * thickness / 2 );
        Span<SkiaSharp.SKPoint> rect =
            [a + half, b + half, b - half, a - half];
        if ( (this.Line3D && SweptMeets( rect, wall, frame ))
            || HeadMeets( this._drawnStartCap ?? this.StartCap,
                a, new(-dir.X, -dir.Y), thickness, wall, frame )
            || HeadMeets( this._drawnEndCap ?? this.EndCap, b, dir, thickness, wall, frame ) )
            return true;
        return false;
    }

    /// <summary>An arrow head's triangle, swept along the wall, against the box.</summary>
    private static bool HeadMeets(
        ILineCap cap, SkiaSharp.SKPoint tip, SkiaSharp.SKPoint dir, float thick,
        SkiaSharp.SKPoint wall, SkiaSharp.SKRect box )
    {
        if ( cap is not ArrowCap arrow )
            return false;
        float depth = arrow.LengthFactor * thick,
            width = arrow.WidthFactor * thick;
        SkiaSharp.SKPoint goal = new( tip.X - dir.X * depth, tip.Y - dir.Y * depth ),
            side = new( -dir.Y * width, dir.X * width );
        Span<SkiaSharp.SKPoint> triangle = [tip, goal + side, goal - side];
        return SweptMeets( triangle, wall, box );
    }

    // Whether the shape, or any of its edges dragged along the wall offset, meets the box.
    private static bool SweptMeets( ReadOnlySpan<SkiaSharp.SKPoint> shape, SkiaSharp.SKPoint by, SkiaSharp.SKRect box )
    {
        if ( GizmoMath.PolygonMeetsRect( shape, box ) )
            return true;
        // With no wall there is nothing to sweep, and the flat test above is the whole answer.
        if ( by == SkiaSharp.SKPoint.Empty )
            return false;
        Span<SkiaSharp.SKPoint> slab = stackalloc SkiaSharp.SKPoint[4];
        // j trails i by one, wrapping to the last point, so every edge, including the closing one,
        // is swept into a quad.
        for ( int i = 0, j = shape.Length -1 ; i < shape.Length; j = i++ )
        {
            slab[0] = shape[j];
            slab[1] = shape[i];
            slab[2] = shape[i] + by;
            slab[3] = shape[j] + by;
            if ( GizmoMath.PolygonMeetsRect( slab, box ) )
                return true;
        }
        return false;
    }

    public override void HoldAt (
        TimelineTime now, PauseTimeline pauses )
    {
        SkiaSharp.SKPoint delta = this.HeldDelta( now, pauses );
        bool keyed = this.HasDataAt( now, pauses );
        // The animation is dropped before the endpoints are set, so the held positions become the
        // static geometry.
        this.Animation = new StaticAnimation();
        this.Start = this.StartTrack.Hold( this._start, delta,
            now.Video, keyed, this.DrawnOffsetAt(
                TrackedTarget.IndexedOffsetKey( 0 ), now, pauses, this.StartTrack.Offset ) );
        this.End = this.EndTrack.Hold( this._end, delta, now.Video, keyed,
            this.DrawnOffsetAt(
                TrackedTarget.IndexedOffsetKey( 1 ), now, pauses, this.EndTrack.Offset ) );
        // Held endpoints no longer follow their targets.
        this.RemapTargetTracks( _ => null );
        this.Invalidate();
    }
    
    public override void MoveBy( SkiaSharp.SKPoint relativeDelta )
    {
        // Fields are written directly and the anchor synced once, rather than through the setters,
        // which would sync twice.
        this._start = this.StartTrack.MoveBy( this._start, relativeDelta );
        this._end = this.EndTrack.MoveBy( this._end, relativeDelta );
        this.SyncAnchor();
        this.OnPropertyChanged( nameof( this.Start ) );
        this.OnPropertyChanged( nameof( this.End ) );
    }
    
    public IReadOnlyList<SkiaSharp.SKPoint> GetEdgePoints() => [this._start, this._end];

    public override IReadOnlyList<SkiaSharp.SKPoint> QuickEditPoints( RenderContext ctx ) =>
        this.GetEdgePoints(ctx);
    

    public IReadOnlyList<SkiaSharp.SKPoint> GetEdgePoints( 
        RenderContext ctx )
    {
        double at = this.MotionClockFor( ctx );
        SkiaSharp.SKPoint delta = this.GetAnimationDelta( ctx );
        return
        [this.EffectiveEndpoint( 0, delta, at, ctx ), this.EffectiveEndpoint( 1, delta, at, ctx )];
    }
    

    public bool EdgesClosed => false;
    
    // The two endpoints are the motion subjects.
    
    public int SubjectCount => 2;
    
    public SkiaSharp.SKPoint SubjectPosition( int index, double videoTime )
    {
        SkiaSharp.SKPoint at = this.GetEffectivePosition( videoTime ),
            delta = new( at.X - this.Position.X, at.Y - this.Position.Y );
        // Any index other than 0 counts as the end.
        return this.EffectiveEndpoint( index == 0 ? 0 : 1, delta, videoTime );
    }

    public SkiaSharp.SKPoint SubjectPosition( int index, RenderContext ctx ) =>
        this.EffectiveEndpoint( index == 0 ? 0 : 1, this.GetAnimationDelta( ctx ),
            this.MotionClockFor(ctx), ctx );

    public bool SubjectActive( int index, double videoTime, double frameSeconds ) =>
        this.SubjectActive( index, new TimelineTime( videoTime, 0 ), frameSeconds );

    public bool SubjectActive( int index, TimelineTime at, double frameSeconds )
    {
        EndpointTrack track = index == 0 ? this.StartTrack : this.EndTrack;
        // An endpoint is active only inside the resolved window, and only where its own track has
        // a key.
        return this.ResolvedWindow( frameSeconds ) is { } window &&
            window.Contains( at ) && track.KeyedAt( at.Video );
    }

    public bool SubjectHasMotion( int index ) =>
        AnimationBase.Moves( (index == 0 ? this.StartTrack : this.EndTrack).Animation ) ||
        AnimationBase.Moves( this.Animation );

    public bool SubjectTerrainPosition(
        int index,
        double clock,
        double videoTime,
        Once.Drawing.Rendering.IFieldProjection map,
        out SkiaSharp.SKPoint terrain ) =>
        AnimationBase.TerrainPoint(
            (index == 0 ? this.StartTrack : this.EndTrack).Animation,
            videoTime, out terrain ) ||
            map.ScreenToTerrain( this.SubjectPosition( index, clock ), videoTime, out terrain );

    public bool SubjectTerrainPosition(
        int index,
        RenderContext ctx,
        Once.Drawing.Rendering.IFieldProjection map,
        out SkiaSharp.SKPoint terrain ) =>
        AnimationBase.TerrainPoint(
            (index == 0 ? this.StartTrack : this.EndTrack).Animation,
            ctx.VideoTime, out terrain ) ||
            map.ScreenToTerrain( this.SubjectPosition( index, ctx ), ctx.VideoTime, out terrain );

    public bool SubjectMotionPoint(
        int index,
        double clock,
        double videoTime,
        Once.Drawing.Rendering.IFieldProjection map,
        out SkiaSharp.SKPoint terrain )
    {
        if ( AnimationBase.TerrainPoint(
            (index == 0 ? this.StartTrack : this.EndTrack).Animation, videoTime, out terrain ) )
            return true;

        SkiaSharp.SKPoint at = this.GetEffectivePosition( clock ), delta = new( at.X - this.Position.X,
            at.Y - this.Position.Y );
        SkiaSharp.SKPoint effective = index == 0 ?
            this.StartTrack.Effective( this._start, delta, clock, default ) :
            this.EndTrack.Effective( this._end, delta, clock, default );
        return map.ScreenToTerrain( effective, videoTime, out terrain );
    }

    public float SubjectRadius( int index ) => 0.02f;
    
    public override IEnumerable<DragValue> DragValues()
    {
        foreach ( var pair in base.DragValues() )
            yield return pair;
        
        if ( this.StartTrack.IsTracked )
            yield return new( TrackedTarget.IndexedOffsetKey( 0 ),
                () => PropertyValue.Of( this.StartTrack.Offset ), value =>
                {
                    this.StartTrack.Offset = value.Point;
                    this.Invalidate();
                } );
        
        if ( this.EndTrack.IsTracked )
            yield return new( TrackedTarget.IndexedOffsetKey( 1 ),
                () => PropertyValue.Of( this.EndTrack.Offset ), value =>
                {
                    this.EndTrack.Offset = value.Point;
                    this.Invalidate();
                } );
    }
    
    public override IEnumerable<EditProperty> GetGeometryProperties()
    {
        foreach ( var pair in base.GetGeometryProperties() )
            yield return pair;
        
        // Tracked endpoints add their offset controls.
        if ( this.StartTrack.IsTracked )
            yield return new EditProperty<SkiaSharp.SKPoint>( 
                EditPropertyKind.Geometry,
                TrackedTarget.IndexedOffsetKey( 0 ),
                "Offset #0",
                () => this.StartTrack.Offset,
                value =>
                {
                    this.StartTrack.Offset = value;
                    this.Invalidate();
                } );
        
        if ( this.EndTrack.IsTracked )
            yield return new EditProperty<SkiaSharp.SKPoint>( 
                EditPropertyKind.Geometry,
                TrackedTarget.IndexedOffsetKey( 1 ),
                "Offset #1",
                () => this.EndTrack.Offset,
                value =>
                {
                    this.EndTrack.Offset = value;
                    this.Invalidate();
                } );
    }

    public override IEnumerable<EditHandle> GetHandles()
    {
        // Both endpoint handles sit where the endpoints were last drawn: the animated delta
        // at the clock plus the on-screen offset.
        SkiaSharp.SKPoint delta = this.AnimationDeltaAt( this._lastRenderClock );
        yield return this.StartTrack.Handle( this._start, p => this.Start = p, "start",
            this._lastRenderClock, this.DrawnEndOffset( 0, this.StartTrack, this._lastRenderMoment ),
            delta, this.Invalidate );
        yield return this.EndTrack.Handle( this._end, p => this.End = p, "end", this._lastRenderClock,
            this.DrawnEndOffset( 1, this.EndTrack, this._lastRenderMoment ), delta, this.Invalidate );

        // The cap and fill handles settle on the endpoints as drawn.
        SkiaSharp.SKPoint start = this.AuthoredStart(), end = this.AuthoredEnd();
        SkiaSharp.SKPoint direction = LineMath.UnitDirection( start, end );
        SkiaSharp.SKPoint outward = new( -direction.X, -direction.Y );
        // Each cap, then the fill, adds the handles its current shape exposes; every id is
        // namespaced with the end it belongs to.
        foreach ( EditHandle handle in
            this.DrawnCapHandles( this.StartCap, this._drawnStartCap, start, outward,
                this._thickness, "startcap" ) )
            yield return handle;
        foreach ( EditHandle handle in
            this.DrawnCapHandles( this.EndCap, this._drawnEndCap, end, direction,
                this._thickness, "endcap" ) )
            yield return handle;
        // When the keyed fill is the authored fill, or nothing was drawn yet, only the authored
        // handles are shown.
        if ( this._drawnFill == null || this._drawnFill == (object)this.Fill ) {
            foreach ( EditHandle handle in PairDrawnComponentHandles(
                ToList( this.Fill.GetHandles( start, end, this._thickness ) ) ,
                    null , "fill" ) )
                yield return handle;
        }
        else if ( this._drawnFill.Key == this.Fill.Key ) {
            foreach ( EditHandle handle in PairDrawnComponentHandles( 
                ToList( this.Fill.GetHandles( start, end, this._thickness ) ) ,
                    ToList( this._drawnFill.GetHandles( start, end, this._thickness ) ), "fill" ) )
                yield return handle;
        }
    }

    private static List<EditHandle> ToList( IEnumerable<EditHandle> handles ) => new( handles );
    

    /// <summary>
    /// The line's colour, shine, thickness, line style, 3D and cap properties.
    /// </summary>
    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        foreach ( EditProperty camera in CameraPerspective.EditProperties( this ) )
            yield return camera;

        yield return new ColorEditProperty(
            "color",
            "Color",
            () => this.Color,
            color => this.Color = color )
        {
            LabelKey = "Toolbar_Label_Color",
            Group = EditGroup.Line
        };
        yield return new ColorEditProperty(
            "shine",
            "Shine",
            () => this.ShineColor,
            color => this.ShineColor = color )
        {
            LabelKey = "Toolbar_Label_ShineColor",
            Group = EditGroup.Line
        };
        yield return new EditProperty<float>(
            EditPropertyKind.Thickness,
            "thickness",
            "Thickness",
            () => this.Thickness,
            value => this.Thickness = value )
        {
            LabelKey = "DrawSidebar_Thickness",
            Group = EditGroup.Line
        };
        yield return new EditProperty<string>(
            EditPropertyKind.LineStyle,
            "fill",
            "Line style",
            () => this.Fill.Key,
            key =>
            {
                this.Fill = LineComponentCatalog.CreateFill( key );
                OnPropertyChanged(nameof( this.Fill ) );
            } )
        {
            LabelKey = "DrawSidebar_LineStyle",
            Group = EditGroup.Line
        };
        foreach ( EditProperty pattern in this.Fill.GetEditProperties( "fill", "Line style" ) )
            yield return pattern;

        yield return new EditProperty<bool>(
            EditPropertyKind.Toggle,
            "line3d",
            "3D line",
            () => this.Line3D,
            value => this.Line3D = value )
        {
            LabelKey = "DrawSidebar_3DLine",
            Group = EditGroup.Line
        };
        

        yield return new EditProperty<string>(
            EditPropertyKind.ArrowCap,
            "startcap",
            "Start cap",
            () => this.StartCap.Key,
            key =>
            {
                // Choosing the same cap again keeps its settings instead of replacing it with a
                // fresh one.
                if ( key == this.StartCap.Key )
                    return;
                
                this.StartCap = LineComponentCatalog.CreateCap( key );
                OnPropertyChanged(nameof( this.StartCap ) );
            } )
        {
            LabelKey = "DrawSidebar_StartCap",
            Group = EditGroup.Line
        };
        foreach ( EditProperty caps in
            this.StartCap.GetEditProperties( "startcap", "Start cap" ) )
            yield return caps;
        

        yield return new EditProperty<string>(
            EditPropertyKind.ArrowCap,
            "endcap",
            "End cap",
            () => this.EndCap.Key,
            key =>
            {
                if ( key == this.EndCap.Key )
                    return;
                
                this.EndCap = LineComponentCatalog.CreateCap( key );
                OnPropertyChanged(nameof( this.EndCap ) );
            } )
        {
            LabelKey = "DrawSidebar_EndCap",
            Group = EditGroup.Line
        };
        foreach ( EditProperty caps in
            this.EndCap.GetEditProperties( "endcap", "End cap" ) )
            yield return caps;
    }
    

    protected override void ResetPlacement( DrawingSymbol blank )
    {
        base.ResetPlacement( blank );
        if ( blank is not LineSymbol line )
            return;
        
        this._start = line._start;
        this._end = line._end;
        // The tracks are cloned so this line and the blank never share one.
        this.StartTrack = line.StartTrack.Clone();
        this.EndTrack = line.EndTrack.Clone();
        this.SyncAnchor();
    }
    

    /// <summary>
    /// Lays this line's shape out onto a blank of another line type: endpoints, colours,
    /// thickness, fill, the 3D and caps switches and the tracks, with the blank's timeline keys
    /// and pending edits renamed for its own property names.
    /// </summary>
    public DrawingSymbol ToShape( DrawingSymbol blank )
    {
        // Base state is copied first, so the blank's timeline and pending edits exist before
        // LayShape renames them.
        this.CopyBaseTo( blank );
        return LayShape( this, blank, this._start, this._end, this.StartTrack,
            this.EndTrack, this.Color, this.ShineColor, this.Thickness, this.Fill,
            this.Line3D, this.StartCap, this.EndCap, this.Perspective, "color", "fill", 1 );
    }

    /// <summary>The new draw thickness of an arrow-family shape, for the rescale in
    /// <see cref="LayShape"/>.</summary>
    private static float NewThicknessOf( DrawingSymbol shape ) =>
        shape is ParabolicFlightArrowSymbol
            ? 0.008226829f
            : shape is PolylineArrowSymbol
                ? NewPolylineThickness
                : NewArrowThickness;

    /// <summary>
    /// The draw thickness of a new polyline arrow.
    /// </summary>
    private const float NewPolylineThickness = 0.005f;

    /// <inheritdoc cref="ToShape(DrawingSymbol)"/>
    internal static DrawingSymbol LayShape(
        DrawingSymbol source,
        DrawingSymbol blank,
        SkiaSharp.SKPoint start,
        SkiaSharp.SKPoint end,
        EndpointTrack? startTrack,
        EndpointTrack? endTrack,
        SkiaSharp.SKColor color,
        SkiaSharp.SKColor shine,
        float thickness,
        ILineFill pattern,
        bool line3D,
        ILineCap startCap,
        ILineCap endCap,
        IPerspective perspective,
        string colorKey,
        string patternKey,
        int endPoint )
    {
        // A null start cap becomes no cap, while a null end cap becomes a new arrow head, so a
        // converted shape still points somewhere by default.
        ILineCap StartCap() => startCap?.Clone() ?? new NoCap();

        ILineCap EndCap() => endCap?.Clone() ?? ArrowCap.NewArrowHead();

        // Between the flight family and the other shapes the thickness is rescaled by the
        // ratio of their new draw thicknesses.
        bool rescaled = source is ParabolicFlightArrowSymbol
            != blank is ParabolicFlightArrowSymbol;
        float fromNew = NewThicknessOf( source ),
            toNew = NewThicknessOf( blank );
        float Thickness( float value )
        {
            return rescaled 
                ? value / fromNew * toNew 
                : value;
        }
        thickness = Thickness( thickness );

        if ( blank is LineSymbol blankLine )
        {
            blankLine.Color = color;
            blankLine.ShineColor = shine;
            blankLine.Thickness = thickness;
            blankLine.Line3D = line3D;
            blankLine.Perspective = perspective;
            blankLine.Fill = pattern.Clone();
            blankLine.StartCap = StartCap();
            blankLine.EndCap = EndCap();
            blankLine.StartTrack = startTrack?.Clone() ?? new EndpointTrack();
            blankLine.EndTrack = endTrack?.Clone() ?? new EndpointTrack();
            blankLine.Start = start;
            blankLine.End = end;
        }
        else if ( blank is ParabolicBaseSymbol parabola )
        {
            parabola.Color = color;
            parabola.ShineColor = shine;
            parabola.Thickness=thickness;
            parabola.Line3D = line3D;
            parabola.Perspective = perspective;
            parabola.IsDashed = pattern is DashedFill;
            parabola.Start = start;
            parabola.End = end;
            if ( parabola is ParabolicArrowSymbol plain )
            {
                plain.StartCap = StartCap();
                plain.EndCap = EndCap();
                // Lines drawn right to left bend the other way, so the curve always bulges to the
                // same screen side as a left-to-right line would.
                float bend = end.X < start.X ? -GentleBend : GentleBend;
                plain.Through = new( (start.X + end.X) / 2 + (end.Y - start.Y) * bend,
                    (start.Y + end.Y) / 2 - (end.X - start.X) * bend );
            }
            else if ( parabola is ParabolicFlightArrowSymbol flight )
            {
                flight.StartTrack = startTrack?.Clone() ?? new EndpointTrack();
                flight.EndTrack = endTrack?.Clone() ?? new EndpointTrack();
                flight.EndCap = source is ParabolicFlightArrowSymbol farSource
                    ? (ArrowCap) farSource.EndCap.Clone()
                    : ParabolicFlightArrowSymbol.NewFlightHead();
            }
        }
        else if ( blank is PolylineArrowSymbol polyline )
        {
            // One segment between the two endpoints, each carrying its track.
            polyline.SetNodes( [Node( start, startTrack ), Node( end, endTrack )] );
            polyline.LineColor = color;
            polyline.ShineColor = shine;
            polyline.Thickness = thickness;
            polyline.Line3D = line3D;
            polyline.Perspective = perspective;
            polyline.LineFill = pattern.Clone();
            polyline.StartCap = StartCap();
            polyline.EndCap = EndCap();
        }

        bool tracks = blank is LineSymbol or ParabolicFlightArrowSymbol or PolylineArrowSymbol;
        bool fromFlight = source is ParabolicFlightArrowSymbol,
            toFlight = blank is ParabolicFlightArrowSymbol;
        string toColor = blank is PolylineArrowSymbol
            ? "line"
            : "color";
        // The blank's pattern key: a text style on line-like shapes, a dashed switch otherwise.
        string toPattern = blank is LineSymbol
            ? "fill"
            : blank is PolylineArrowSymbol
                ? "linefill"
                : "dashed";
        // Text styles ("fill", "linefill") and the dashed switch hold different value kinds, so a
        // pattern key that crosses between them must be converted, not just renamed.
        bool fromText = patternKey != "dashed", toText = toPattern != "dashed";

        // The blank's name for a key: null keeps it, "" orphans it.
        string? RenameKey( string key )
        {
            if ( key == colorKey )
                return key == toColor ? null : toColor;
            if ( key == patternKey )
                return fromText == toText ? (key == toPattern ? null : toPattern) : "";
            if ( key.StartsWith( patternKey + "-", StringComparison.Ordinal ) )
                return toText
                    ? patternKey == toPattern ? null : toPattern + key[patternKey.Length..]
                    : "";
            // Cap keys move between shapes of the same family; into the flight family only
            // its end cap length and width do.
            if ( CapKey( key ) )
                return fromFlight != toFlight
                    || (toFlight && key is not ("endcap-len" or "endcap-wid"))
                    ? ""
                    : null;
            if ( key == "height" )
                return toFlight ? null : "";
            // Offsets of the two endpoints move onto the blank's start and end.
            if ( TrackedTarget.TryParseIndexedOffsetKey( key, out int index ) )
                return tracks && (index == 0 || index == endPoint) 
                    ? (index != endPoint || endPoint == 1 
                        ? null
                        : TrackedTarget.IndexedOffsetKey( 1 )) 
                    : "";
            return null;
        }

        // The timeline's tracks take the blank's key names; a pattern crossing between a
        // text style and a dashed switch is converted frame by frame.
        PropertyTimeline? timeline = blank.Timeline;
        if ( timeline != null )
        {
            // The pattern track is looked up before the rename, because the rename orphans it when
            // the kind changes.
            PropertyTrack? converting = fromText != toText
                ? timeline.FindTrack( patternKey ) : null;
            timeline.RenameTracks( RenameKey );
            if ( converting != null )
            {
                // Bool frames become "dashed" or "solid"; text frames become true only for
                // "dashed", so any other style turns solid.
                PropertyTrack wrote = timeline.GetOrCreateTrack(
                    toPattern, toText ? PropertyValueKind.Text : PropertyValueKind.Bool );
                foreach ( PropertyKeyFrame frame in converting.Frames )
                    wrote.AddOrUpdate( frame.Time, toText
                        ? PropertyValue.Of( frame.Value.Bool ? "dashed" : "solid" )
                        : PropertyValue.Of( frame.Value.Text == "dashed" ),
                        frame.Interpolation, frame.Source );
            }
            // Rescaled keyed thicknesses keep the same 0.0005 floor the Thickness setter enforces.
            if ( rescaled && timeline.FindTrack( "thickness" )
                    is { } strokeTrack )
                foreach ( PropertyKeyFrame frame in strokeTrack.Frames )
                    frame.Value = PropertyValue.Of(
                        Math.Max( 0.0005f, Thickness( frame.Value.Float ) ) );
            // Onto a polyline arrow, keyed thicknesses are clamped to its range.
            if ( blank is PolylineArrowSymbol && timeline.FindTrack( 
                "thickness" ) is { } arrowStroke )
                foreach ( PropertyKeyFrame frame in arrowStroke.Frames )
                    frame.Value = PropertyValue.Of(
                        Math.Clamp( frame.Value.Float, 0.0005f, 0.05f ) );
        }

        // Edits the source had pending cross to the blank under its key names; effect keys go
        // by their index among the source effects the blank can take.
        var pending = source.PendingEditKeys;
        if ( pending is { Count: > 0 } )
        {
            IReadOnlyList<IDrawingEffect> sourceFx = source.Effects;
            // A source effect that can't attach takes no index, so the listing below
            // doesn't orphan the ones that can.
            int?[] index = new int?[sourceFx.Count];
            int applicable = 0;
            for ( int i = 0; i < sourceFx.Count; i++ )
                index[i] = !sourceFx[i].CanAttach( blank ) ? null : applicable++;
            foreach ( string key in pending )
            {
                string? target;
                if ( !DrawingSymbol.TryParseFxKey( key, out int fxIndex, out string ownKey ) )
                    target = key == patternKey && fromText != toText ? toPattern : RenameKey( key );
                else if ( fxIndex >= index.Length )
                    target = null;
                else if ( index[fxIndex] is int at )
                    target = at == fxIndex ? null : "fx:" + at + ":" + ownKey;
                else
                    target = "";
                // Orphaned keys are dropped; null means the key keeps its own name.
                if ( target != "" )
                    blank.MarkPendingEdit( target ?? key );
            }
        }

        return blank;
    }
    
    public override DrawingSymbol Clone()
    {
        // Endpoint fields are set directly, so the anchor is synced once after.
        var clone = new LineSymbol
        {
            _start = this._start,
            _end = this._end,
            Color = this.Color,
            ShineColor = this.ShineColor,
            ShadowColor = this.ShadowColor,
            Thickness = this.Thickness,
            Fill = this.Fill.Clone(),
            StartCap = this.StartCap.Clone(),
            EndCap = this.EndCap.Clone(),
            Line3D = this.Line3D,
            StartTrack = this.StartTrack.Clone(),
            EndTrack = this.EndTrack.Clone(),
            Perspective = this.Perspective,
        };
        clone.SyncAnchor();
        // Base state is copied after the line's own, so it is not overwritten.
        this.CopyBaseTo( clone );
        return clone;
    }

    /// <summary>
    /// The polyline node an endpoint becomes, carrying its track's animation, offset and region.
    /// </summary>
    internal static PolyNode Node( SkiaSharp.SKPoint at, EndpointTrack? track ) => new()
    {
        Center = at,
        Animation = track?.Animation.Clone() ?? new StaticAnimation(),
        Offset = track?.Offset ?? default,
        Region = track?.Region,
    };

    // Whether a timeline or edit key belongs to the start or the end cap.
    internal static bool CapKey( string key ) =>
        key is "startcap" or "endcap" ||
        key.StartsWith( "startcap-", StringComparison.Ordinal ) ||
        key.StartsWith( "endcap-", StringComparison.Ordinal );

    /// <summary>The timeline moment a frame was drawn at.</summary>
    private sealed record DrawnMoment( TimelineTime Now, PauseTimeline Pauses );
}
