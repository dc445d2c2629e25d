using System.Collections.Generic;
using System;
using Once.Drawing.Animation;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;
namespace Once.Drawing.Symbols.Freehand;

/// <summary>
/// A hand-drawn stroke — one continuous path through relative points. Its reveal travels <b>along the curve</b>: the
/// path is cut at a progress fraction of it, so the hand seems to trace it.
///
/// <para>Its tether is its <b>centroid</b>, and it is moved from there.</para>
/// </summary>
[DrawingSymbolType("Freehand2D")]
public sealed class FreehandSymbol : TrackableStaticSymbol
{
    private readonly List<SKPoint> _points = [];
    /// <summary>
    /// A snapshot published on every change, so readers and rendering never see the list while it
    /// is being edited.
    /// </summary>
    private SKPoint[] _stroke = [];
    private SKColor _color = new SKColor(255, 0, 0);

    /// <summary>The stroke's points, relative to <c>Position</c>.</summary>
    public IReadOnlyList<SKPoint> Points
    {
        get => _stroke;
        set => SetPoints(value);
    }

    /// <summary>Replaces the stroke; the points are relative to <c>Position</c>.</summary>
    public void SetPoints(IEnumerable<SKPoint> points)
    {
        _points.Clear();
        _points.AddRange(points);
        Publish();
    }

    /// <summary>Appends one point of a stroke being drawn by hand.</summary>
    public void AddPoint(SKPoint point)
    {
        var origin = Position;
        // Stored relative to Position, so moving the symbol moves every point with it.
        _points.Add(new SKPoint(point.X - origin.X, point.Y - origin.Y));
        Publish();
    }

    /// <summary>
    /// Re-anchors the stroke at its <b>centroid</b>: new points relative to it, <c>Position</c> moved by the same
    /// offset so the stroke stays where it is.
    /// </summary>
    public void RootAtCentroid()
    {
        // An empty stroke has no centroid; CentroidOffset would divide by zero.
        if (_stroke.Length == 0) return;
        {
            // Only a static symbol: with a tracked animation Position is not a free parameter.
            if (Animation is not StaticAnimation) return;
            var delta = CentroidOffset();
            var position = Position;
            // Position moves by the offset and each point moves back by it, so absolute positions
            // stay the same.
            Position = new SKPoint(position.X + delta.X, position.Y + delta.Y);
            for (int i = 0; i < _points.Count; i++)
                _points[i] = new SKPoint(_points[i].X - delta.X, _points[i].Y - delta.Y);
            Publish();
        }
    }

    private void Publish()
    {
        _stroke = _points.ToArray();
        OnPropertyChanged(nameof(Points));
    }

    /// <summary>Stroke colour.</summary>
    public SKColor Color { get => _color; set => SetField(ref _color, value); }

    /// <summary>Stroke width in design pixels, scaled by the canvas height.</summary>
    public float Thickness { get => _thickness; set => SetField(ref _thickness, Math.Max(0.5f, value)); }
    private float _thickness = 6f;

    // The reveal takes one second.
    public override double NaturalIntroSeconds => 1.0;
    public override bool SnapsWhenPlaced => false;

    /// <inheritdoc />
    public override void DrawMain(RenderContext ctx)
    {
        var stroke = _stroke;
        // A single point gives no segment to stroke, so fewer than two points draw nothing.
        if (stroke.Length < 2) return;

        var color = EffectiveColor("color", ctx, Color);
        var thickness = EffectiveFloat("thickness", ctx, Thickness);
        var anchor = AnimatedAnchor(ctx);
        // the path — cut at the progress fraction, so the hand seems to trace it
        using var path = new SKPath();
        path.MoveTo(ctx.ToAbsolute(new SKPoint(stroke[0].X + anchor.X, stroke[0].Y + anchor.Y)));
        // Progress is spread over segments, not length; e.g. 5 points at 0.5 progress gives 2.0,
        // so two full segments are drawn.
        float upto = (float)IntroProgress(ctx) * (stroke.Length - 1);
        int whole = Math.Min((int)upto, stroke.Length - 1);
        for (int i = 1; i <= whole; i++) path.LineTo(ctx.ToAbsolute(new SKPoint(stroke[i].X + anchor.X, stroke[i].Y + anchor.Y)));
        // ...plus the partial part of the next
        if (whole < stroke.Length - 1 && upto > whole)
        {
            var seg0 = stroke[whole];
            var seg1 = stroke[whole + 1];
            float f = upto - whole;
            path.LineTo(ctx.ToAbsolute(new SKPoint(
                seg0.X + (seg1.X - seg0.X) * f + anchor.X, seg0.Y + (seg1.Y - seg0.Y) * f + anchor.Y)));
        }

        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = thickness * ctx.CanvasSize.Height / 828f,
            Color = color
        };
        ctx.Canvas.DrawPath(path, paint);
    }

    /// <inheritdoc />
    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        using var paint = new SKPaint
        {
            IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = Preview.Px(size, 2f), Color = _color
        };
        // a wavy line, not the finished stroke — a preview says what the VERB does, not what a drawing looks like
        using var path = new SKPath();
        path.MoveTo(size.Width * 0.1f, size.Height * 0.65f);
        for (int i = 1; i <= 7; i++)
            path.LineTo(size.Width * (0.1f + i * 0.8f / 7f), size.Height * (i % 2 == 1 ? 0.35f : 0.65f));
        canvas.DrawPath(path, paint);
    }

    // The box around the stroke wherever its anchor sits; a marquee hits the stroke itself.
    public override SKRect GetBoundingBox()
    {
        var stroke = _stroke;
        var pos = Position;
        if (stroke.Length == 0) return new SKRect(pos.X, pos.Y, pos.X, pos.Y);
        float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
        foreach (var p in stroke)
        {
            left = Math.Min(left, p.X);
            top = Math.Min(top, p.Y);
            right = Math.Max(right, p.X);
            bottom = Math.Max(bottom, p.Y);
        }

        return new SKRect(pos.X + left, pos.Y + top, pos.X + right, pos.Y + bottom);
    }

    public override bool MeetsBox(SKRect box)
    {
        // Twice the thickness, relative to the 828 design height, with a floor of 0.01 so thin
        // strokes stay hittable.
        float strokeRel = Math.Max(0.01f, _thickness * 2 / 828f); // relative to height
        var a = Position;
        // Moves the box into the stroke's Position-relative space rather than offsetting every
        // point.
        box.Offset(-a.X, -a.Y);
        return GizmoMath.ChainMeetsRect(_stroke, false, strokeRel, box);
    }

    private SKPoint CentroidOffset()
    {
        var s = _stroke;
        float dx = 0, dy = 0;
        foreach (var p in s)
        {
            dx += p.X;
            dy += p.Y;
        }

        return new SKPoint(dx / s.Length, dy / s.Length);
    }

    private SKPoint Centroid()
    {
        var c = CentroidOffset();
        var p = Position;
        return new SKPoint(p.X + c.X, p.Y + c.Y);
    }

    public override SKPoint TetherPoint => _stroke.Length == 0 ? Position : Centroid();

    public override IEnumerable<EditHandle> GetHandles()
    {
        // One centroid handle, dragging the stroke as a whole.
        if (_stroke.Length == 0) yield break;
        var grabbed = Centroid();
        // Accumulated offset, so each drag call applies only the new delta; passing the whole
        // offset again would move the stroke too far.
        SKPoint applied = default; // the offset already applied
        yield return new EditHandle(HandleKind.Move, grabbed,
            dragged =>
            {
                // Move by what the drag adds beyond the offset already applied.
                var offset = new SKPoint(dragged.X - grabbed.X, dragged.Y - grabbed.Y);
                MoveBy(new SKPoint(offset.X - applied.X, offset.Y - applied.Y));
                applied = offset;
            });
    }

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new ColorEditProperty("color", "Color", () => Color, v => Color = v) { LabelKey = "Toolbar_Label_Color", Group = EditGroup.Line };
        yield return new NumberEditProperty("thickness", "Thickness", () => Thickness, v => Thickness = v, 1, 30)
        { LabelKey = "DrawSidebar_Thickness", Group = EditGroup.Line };
    }

    protected override void ResetPlacement(DrawingSymbol blank)
    {
        base.ResetPlacement(blank);
        if (blank is FreehandSymbol freehand) SetPoints(freehand.Points);
    }

    public override DrawingSymbol Clone()
    {
        var copy = new FreehandSymbol { Color = Color, Thickness = Thickness };
        // The points are copied from the snapshot; they are relative, so the copied base placement
        // puts them in place.
        copy.SetPoints(_stroke);
        CopyBaseTo(copy);
        CopyTrackingTo(copy);
        return copy;
    }
}
