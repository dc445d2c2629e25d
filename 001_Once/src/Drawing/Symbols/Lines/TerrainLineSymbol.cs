using System;
using System.Collections.Generic;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Lines;

/// <summary>
/// A line across the field's terrain at the anchor's position. The anchor is mapped onto the terrain, and the line
/// runs from the terrain's near edge to its far edge at that terrain x, projected back onto the screen, so it moves
/// and tilts with the field. A shade band fades out to one side of it.
///
/// Without a field projection there is no terrain to project onto, and only a cross marks the anchor.
/// </summary>
[DrawingSymbolType("TerrainLine")]
public sealed class TerrainLineSymbol : TrackableStaticSymbol, IFieldMapped, INeedsTerrain, IEdgePointIterator
{
    private IFieldProjection _projection;
    private SKColor _color = new SKColor(255, 0, 0, 255);
    private SKColor _shadowColor = new SKColor(0, 0, 0, 255);
    private float _thickness = 0.0025f;

    public void SetProjection(IFieldProjection projection)
    {
        _projection = projection;
    }

    public override SKPoint TrackBoxAnchor => new SKPoint(0.5f, 1f);

    public IReadOnlyList<SKPoint> GetEdgePoints()
    {
        // Copy the field once so a render that clears or replaces it mid-call cannot split the
        // read; null until a frame has drawn the line.
        var p = _projected;
        if (p is null)
            return [];
        return [p.Top, p.Bottom];
    }

    public IReadOnlyList<SKPoint> GetEdgePoints(RenderContext ctx)
    {
        // Projects afresh for the given frame instead of reading the cached ends, so the result
        // follows the animated anchor at that time.
        if (!TryProjectEndpoints(_projection, ctx, AnimatedAnchor(ctx), out var top, out var bottom, out _))
            return [];
        return [top, bottom];
    }

    public bool EdgesClosed => false;

    /// <summary>
    /// Maps the anchor onto the terrain and projects the terrain's two edges at that terrain x back onto the screen.
    /// </summary>
    private bool TryProjectEndpoints(IFieldProjection map, RenderContext ctx, SKPoint anchor, out SKPoint top,
        out SKPoint bottom, out SKPoint terrain)
    {
        // Every out value is default whenever this returns false, so callers must check the result
        // before using them.
        top = bottom = terrain = default;
        if (map is null)
            return false;

        double time = ctx.VideoTime;
        // Without an offset the animation's own terrain point is used; otherwise the anchor is mapped onto the terrain.
        if (!(EffectiveOffset(ctx) == default && AnimationBase.TerrainPoint(Animation, MotionClockFor(ctx), out terrain))
            && !map.ScreenToTerrain(anchor, time, out terrain))
            return false;

        // Terrain y runs from originY to originY + terrainHeight; both ends share the anchor's
        // terrain x, which is what keeps the line parallel to the terrain's y axis.
        var (_, terrainHeight, _, originY) = map.GetTerrainExtents();
        // Either end failing to project fails the whole line; a half-projected line is never
        // drawn.
        return map.TerrainToScreen(new SKPoint(terrain.X, (float)originY), time, out top)
            && map.TerrainToScreen(new SKPoint(terrain.X, (float)(originY + terrainHeight)), time, out bottom);
    }

    public SKColor Color
    {
        get => _color;
        set => SetField(ref _color, value, nameof(Color));
    }
    public SKColor ShadowColor
    {
        get => _shadowColor;
        set => SetField(ref _shadowColor, value, nameof(ShadowColor));
    }
    public float Thickness
    {
        get => _thickness;
        // Floored at 0.0005 so a zero or negative value still leaves a visible stroke; the width
        // is a fraction of canvas height.
        set => SetField(ref _thickness, Math.Max(0.0005f, value), nameof(Thickness));
    }

    public override double NaturalIntroSeconds => 0.5;

    public override void DrawMain(RenderContext ctx)
    {
        var w = ctx.CanvasSize.Width;
        var h = ctx.CanvasSize.Height;
        var color = EffectiveColor("color", ctx, Color);
        var shadow = EffectiveColor("shadow", ctx, ShadowColor);
        float thickness = EffectiveFloat("thickness", ctx, Thickness);

        var anchor = AnimatedAnchor(ctx);
        // Cleared before projecting so a failed projection leaves no stale ends for hit tests and
        // the bounding box.
        _projected = null;
        var map = _projection;
        if (TryProjectEndpoints(map, ctx, anchor, out var top, out var bottom, out var terrain))
        {
            _projected = new ProjectedEnds(top, bottom, GetRenderDisplacement(ctx));
            // The intro grows the line out from the anchor's terrain point towards both ends.
            float g = (float)IntroProgress(ctx);
            // If the terrain point cannot be projected back, the raw anchor is used as the growth
            // origin instead.
            if (!map.TerrainToScreen(terrain, ctx.VideoTime, out var anchorPx))
                anchorPx = anchor;
            // Lerp from the anchor towards each end by g, then scale from normalized to pixels; at
            // g = 0.5 each end sits halfway out.
            var pt = new SKPoint((anchorPx.X + (top.X - anchorPx.X) * g) * w, (anchorPx.Y + (top.Y - anchorPx.Y) * g) * h);
            var pb = new SKPoint((anchorPx.X + (bottom.X - anchorPx.X) * g) * w, (anchorPx.Y + (bottom.Y - anchorPx.Y) * g) * h);
            // The shade fades in over the first half of the intro.
            if (shadow.Alpha > 0 && g > 0)
            {
                var (terrainWidth, terrainHeight, originX, originY) = map.GetTerrainExtents();
                DrawShadeBand(ctx, map, terrain, terrainWidth, terrainHeight, originX, originY,
                    pt, pb, Math.Min(1f, g * 2f), shadow);
            }

            using var paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = thickness * h,
                Color = color,
            };
            ctx.Canvas.DrawLine(pt, pb, paint);
        }
        else
        {
            // No terrain to project onto: the intro has not begun, and a cross marks the anchor.
            IntroNotBegun();
            // The cross's arms are 2% of canvas height, so it scales with the view while its
            // stroke stays 2 px.
            var c = ctx.ToAbsolute(anchor);
            float arm = 0.02f * h;
            using var a = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 2f, Color = color };
            ctx.Canvas.DrawLine(c.X - arm, c.Y, c.X + arm, c.Y, a);
            ctx.Canvas.DrawLine(c.X, c.Y - arm, c.X, c.Y + arm, a);
        }
    }

    /// <summary>
    /// Paints the shade beside the line as a gradient: a band from the line to a parallel terrain line a fifth of
    /// <paramref name="terrainWidth"/> away, towards the nearer side edge. The vertex colors fade from the shade's
    /// alpha at the line to transparent at the outer edge.
    /// </summary>
    private static void DrawShadeBand(RenderContext ctx, IFieldProjection map, SKPoint terrain, double terrainWidth,
        double terrainHeight, double originX, double originY, SKPoint topPx, SKPoint bottomPx, float fade, SKColor shadowColor)
    {
        // The band extends towards the nearer side: an anchor left of the terrain's middle shades
        // further left, otherwise right, by 0.2 × terrainWidth.
        double outerX = terrain.X < originX + terrainWidth * 0.5 ? terrain.X - 0.2 * terrainWidth : terrain.X + 0.2 * terrainWidth;
        // Clamp to the terrain so the band does not reach past its edge.
        outerX = Math.Clamp(outerX, originX, originX + terrainWidth);
        // If either outer end cannot be projected, no shade is drawn but the line still is.
        if (!map.TerrainToScreen(new SKPoint((float)outerX, (float)originY), ctx.VideoTime, out var outerTop)
            || !map.TerrainToScreen(new SKPoint((float)outerX, (float)(originY + terrainHeight)), ctx.VideoTime, out var outerBottom))
            return;

        float outerXPx = ctx.CanvasSize.Width;
        float h = ctx.CanvasSize.Height;
        // Peak alpha is 150 scaled by the shade's own alpha and the fade, e.g. alpha 255 and fade
        // 0.5 give 75.
        byte full = (byte)(150f * (shadowColor.Alpha / 255f) * fade);
        var pointsArray = new[]
        {
            topPx, bottomPx,
            new SKPoint(outerBottom.X * outerXPx, outerBottom.Y * h),
            new SKPoint(outerTop.X * outerXPx, outerTop.Y * h),
        };
        var colorsArray = new[]
        {
            shadowColor.WithAlpha(full), shadowColor.WithAlpha(full),
            shadowColor.WithAlpha(0), shadowColor.WithAlpha(0),
        };
        // Two triangles over the quad top, bottom, outerBottom, outerTop; the order of the points
        // array must match these indices.
        ushort[] trianglesArray = [0, 1, 2, 0, 2, 3];
        using var shadePaint = new SKPaint { IsAntialias = true, Color = SKColors.White };
        using var band = SKVertices.CreateCopy(SKVertexMode.Triangles, pointsArray, null, colorsArray, trianglesArray);
        // Modulate with a white paint leaves the vertex colors as they are, so the gradient comes
        // from the per-vertex alpha alone.
        ctx.Canvas.DrawVertices(band, SKBlendMode.Modulate, shadePaint);
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        int save = canvas.Save();
        canvas.ClipRect(new SKRect(0, 0, size.Width, size.Height));
        using (var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Preview.Px(size, 3f),
            Color = _color,
        })
            canvas.DrawLine(size.Width * 0.13f, size.Height * 0.21f, size.Width * 0.6f, size.Height * 0.88f, paint);

        using (var outline = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Preview.Px(size, 1.5f),
            Color = SKColors.White,
        })
        using (var cross = new SKPath())
        {
            cross.MoveTo(size.Width * 0.98f, size.Height * 0.79f);
            cross.LineTo(size.Width * 0.41f, size.Height * 0.20f);
            cross.LineTo(size.Width * -0.50f, size.Height * 0.22f);
            cross.LineTo(size.Width * 0.00f, size.Height * 1.03f);
            cross.Close();
            canvas.DrawPath(cross, outline);
        }

        canvas.RestoreToCount(save);
    }

    // --- Tracked geometry ------------------------------------------------------------------------

    /// <summary>
    /// The endpoints' last rendered screen positions, with the animated displacement they were rendered under.
    /// </summary>
    private ProjectedEnds _projected;

    private sealed record ProjectedEnds(SKPoint Top, SKPoint Bottom, SKPoint Displacement)
    {
        /// <summary>Where each end is stored: the rendered point with the animated offset taken out.</summary>
        public SKPoint AuthoredTop => new(Top.X - Displacement.X, Top.Y - Displacement.Y);
        public SKPoint AuthoredBottom => new(Bottom.X - Displacement.X, Bottom.Y - Displacement.Y);
    }

    public override SKRect GetBoundingBox()
    {
        var p = _projected;
        if (p is not null)
        {
            // Both ends, so the select frame wraps the whole visible line.
            var a = p.AuthoredTop;
            var b = p.AuthoredBottom;
            var r = new SKRect(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
            // Pads by 0.01 so a perfectly vertical or horizontal line still yields a box with
            // area.
            r.Inflate(0.01f, 0.01f);
            return r;
        }
        // Fallback before the first frame renders: stored position ±0.02.
        return new SKRect(Position.X - 0.02f, Position.Y - 0.02f, Position.X + 0.02f, Position.Y + 0.02f);
    }

    public override bool MeetsBox(SKRect box)
    {
        var p = _projected;
        return p is null
            ? GizmoMath.ChainMeetsRect([Position], false, 0.03f, box)
            : GizmoMath.ChainMeetsRect([p.AuthoredTop, p.AuthoredBottom], false, 0.015f, box);
    }

    /// <summary>One anchor: the whole picked line moves by what the handle moves.</summary>
    public override IEnumerable<EditHandle> GetHandles()
    {
        var grabbed = Position;
        // Captured per handle instance, so applied resets for every new GetHandles call, meaning
        // every drag.
        var applied = new SKPoint(0, 0);
        yield return new EditHandle(HandleKind.Move, grabbed, dragged =>
        {
            // What is applied is the drag's total displacement less what has already been moved.
            var total = new SKPoint(dragged.X - grabbed.X, dragged.Y - grabbed.Y);
            // Applying only the increment keeps repeated callbacks from the same drag from moving
            // the symbol more than once.
            MoveBy(new SKPoint(total.X - applied.X, total.Y - applied.Y));
            applied = total;
        }, "anchor");
    }

    /// <inheritdoc/>
    /// <remarks>
    /// The stored position, so the gizmo sits where the handle can actually be grabbed.
    /// </remarks>
    public override SKPoint TetherPoint => Position;

    public override IReadOnlyList<SKPoint> QuickEditPoints(RenderContext ctx) =>
        [AnimatedAnchor(ctx)];

    protected override IEnumerable<EditProperty> OwnEditProperties()
    {
        yield return new ColorEditProperty("color", "Color", () => Color, color => Color = color)
        {
            LabelKey = "Toolbar_Label_Color",
            Group = EditGroup.Line,
        };
        yield return new ColorEditProperty("shadow", "Shade", () => ShadowColor, color => ShadowColor = color)
        {
            LabelKey = "DrawSidebar_Shade",
            Group = EditGroup.Line,
        };
        yield return new EditProperty<float>(EditPropertyKind.Thickness, "thickness", "Thickness", () => Thickness, value => Thickness = value)
        {
            LabelKey = "DrawSidebar_Thickness",
            Group = EditGroup.Line,
        };
    }

    public override DrawingSymbol Clone()
    {
        // Property setters run here, so Thickness passes through the same floor as user edits.
        var clone = new TerrainLineSymbol { Color = Color, ShadowColor = ShadowColor, Thickness = Thickness };
        CopyBaseTo(clone);
        CopyTrackingTo(clone);
        return clone;
    }
}
