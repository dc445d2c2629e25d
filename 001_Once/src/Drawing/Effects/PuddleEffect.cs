/*
 * Draws a soft light curtain and then a glowing pool under each active subject of a motion-subject
 * owner, and records where the pools landed so hit tests can find them. DrawCore and DrawEdged
 * both feed DrawPools, which resolves colour and size, then walks the subjects. For each subject
 * it sweeps the curtain during the first half of the intro and grows the pool in the second half,
 * with the growth curve from PoolRadius. It ends by publishing an immutable DrawnPools snapshot,
 * which HitTest reads and OnDrawSkipped or an invisible colour clears.
 */
using System;
using System.Collections.Generic;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Symbols;
using Once.Drawing.Symbols.Compounds;
using Once.Drawing.Timeline;
using SkiaSharp;

namespace Once.Drawing.Effects;

/// <summary>
/// Applies to <see cref="IMotionSubjects"/> owners and draws one light and colour pool
/// per subject. A soft curtain sweeps down from the light over the first half of
/// the intro. The pool then grows at the subject's ground contact point until the
/// intro ends. A pool needs a position to rest on, so it attaches only to a point
/// node or a polyline node and never to a free shape.
/// </summary>
[DrawingEffectType("puddle", "Puddle")]
public sealed class PuddleEffect : DrawingEffectBase, IPreDrawEffect
{
    /// <summary>
    /// Bounds for RadiusScale: the edit property and DrawPools clamp the stored value into 0.5 to 4
    /// rather than rejecting it.
    /// </summary>
    public const float MinRadiusScale = 0.5f;
    public const float MaxRadiusScale = 4f;

    private const float FramesPerSecond = 30f;
    /// <summary>
    /// Intro frame, at 30 per second, where the curtain lands and the pool starts growing, so half
    /// a second into the intro.
    /// </summary>
    private const float CurtainLandFrame = 15f;

    /// <summary>
    /// A skipped draw leaves no pools on screen, so clearing the snapshot keeps HitTest from
    /// reporting stale ones.
    /// </summary>
    protected override void OnDrawSkipped(RenderContext ctx, DrawingSymbol owner)
        => _drawn = null;

    public SKColor Color { get => _color; set => SetField(ref _color, value); }
    public float RadiusScale { get => _radiusScale; set => SetField(ref _radiusScale, value); }

    private SKColor _color = SKColors.White;
    private float _radiusScale = 2f;

    // Rebuilt on every draw (thread-safe snapshot) so HitTest stays parallel
    // to the live subject list.
    private volatile DrawnPools? _drawn;

    /// <summary>
    /// Centres are the subjects' relative positions, and radii are fractions of canvas width, so
    /// HitTest can rescale them to any canvas size.
    /// </summary>
    private sealed record DrawnPools(SKPoint[] Centers, float[] RadiiRel, SKSize Canvas);

    public override double NaturalIntroSeconds => 1;

    public override double? DefaultWindowSeconds => 4;

    /// <summary>Pool radius: grows once the curtain has landed and shrinks with the outro.</summary>
    public static float PoolRadius(
        float subjectRadius, float scale, float introFrame, float outroRemaining)
    {
        // The curve stays at 0 until frame 15 and reaches 1 at frame 30. For example, frame 22.5
        // feeds (22.5 - 15) / 15 = 0.5 into the easing, and the result is multiplied by the outro
        // fraction clamped to 0..1.
        float curtain = Easing.OutCubic(
            Math.Clamp((introFrame - CurtainLandFrame) / CurtainLandFrame, 0f, 1f));
        return subjectRadius * scale * curtain * Math.Clamp(outroRemaining, 0f, 1f);
    }

    /// <summary>
    /// Attachment needs subjects to iterate and a node or polyline body to rest on.
    /// </summary>
    public override bool CanAttach(DrawingSymbol owner)
        => owner is IMotionSubjects && (owner is INodeBody || owner is NodedPolyBase);

    public override IDrawingEffect Clone()
    {
        // Copies the raw fields, so an out-of-range RadiusScale carries over unclamped, and
        // CopyBaseTo brings along the shared base state.
        var copy = new PuddleEffect { _color = _color, _radiusScale = _radiusScale };
        CopyBaseTo(copy);
        return copy;
    }

    protected override void DrawCore(RenderContext ctx, DrawingSymbol owner)
        => DrawPools(ctx, owner, 1f, 1f);

    protected override void DrawEdged(RenderContext ctx, DrawingSymbol owner,
        float alpha, float scale) => DrawPools(ctx, owner, alpha, scale);

    private void DrawPools(RenderContext ctx, DrawingSymbol owner,
        float edgeAlpha, float edgeScale)
    {
        if (owner is not IMotionSubjects subjects)
            return;

        // The effect's index on the owner keys the animated "color" and "radius" overrides, which
        // fall back to the stored fields.
        int byId = owner.EffectIndexOf(this);
        var color = ResolveColor(ctx, owner, byId, "color", _color);
        const float radiusLo = 0.5f, radiusHi = 4.0f;
        float scale = Math.Clamp(ResolveFloat(ctx, owner, byId, "radius", _radiusScale), radiusLo, radiusHi);
        // A nearly transparent colour draws nothing, and clearing the snapshot stops hits on
        // invisible pools.
        if (color.Alpha <= 1) { _drawn = null; return; }
        double now = owner.MotionClockFor(ctx);
        float introFrame = (float)(NaturalIntroTime(ctx, owner) * FramesPerSecond);
        float outro = (float)owner.OutroRemaining(ctx);
        float w = ctx.CanvasSize.Width;

        int count = subjects.SubjectCount;
        var centers = new List<SKPoint>(count);
        var radialRels = new List<float>(count);

        for (int i = 0; i < count; i++)
        {
            // Inactive subjects are skipped entirely, so they get neither a curtain nor a pool nor
            // a hit-test entry.
            if (!subjects.SubjectActive(i, new TimelineTime(now, ctx.Now.Pause), ctx.FrameSeconds))
                continue;
            var pos = subjects.SubjectPosition(i, ctx);
            float r = subjects.SubjectRadius(i);
            // Subject radius is relative to canvas width. For example, r = 0.02, scale 2, width
            // 1000 and edge scale 1 give a 40 px half-width.
            float radiusPx = r * scale * w * edgeScale;

            // The pool sits on the subject's ground contact point.
            var ground = ctx.ToGround(pos);

            // Curtain phase: a soft panel sweeping down from the light to the
            // subject, until it lands at mid-intro.
            float curtainLand = Easing.OutCubic(
                Math.Clamp((introFrame - CurtainLandFrame) / CurtainLandFrame, 0f, 1f));
            // The curtain is drawn only until it has landed, which is intro frame 30 and after.
            if (curtainLand < 1f)
            {
                // Before ToGround, during frames 0 to 15 the foot edge sits at y = 0 while the
                // light edge drops from 0 to pos.Y. During frames 15 to 30 the light edge stays at
                // pos.Y while the foot edge descends toward it.
                float curtainDrop = Easing.InCubic(Math.Clamp(introFrame / CurtainLandFrame, 0f, 1f));
                var lightPt = ctx.ToGround(new SKPoint(pos.X, pos.Y * curtainDrop));
                var footPt = ctx.ToGround(new SKPoint(pos.X, pos.Y * curtainLand));
                using var curtain = new SKPath();
                curtain.MoveTo(lightPt.X - radiusPx, lightPt.Y);
                curtain.LineTo(lightPt.X + radiusPx, lightPt.Y);
                curtain.LineTo(footPt.X + radiusPx, footPt.Y);
                curtain.LineTo(footPt.X - radiusPx, footPt.Y);
                curtain.Close();
                using var curtainMask = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 25);
                using var curtainPaint = new SKPaint
                {
                    Style = SKPaintStyle.StrokeAndFill,
                    Color = color.WithAlpha((byte)(0.29411766f * color.Alpha * edgeAlpha)),
                    StrokeWidth = Math.Max(1f, radiusPx / 20f),
                    MaskFilter = curtainMask,
                };
                var curtainBounds = curtain.Bounds;
                // The bounds grow beyond the path by the stroke width plus a margin, so the
                // 25-radius blur is not clipped at the panel's edges.
                curtainBounds.Inflate(radiusPx / 20f + 75, radiusPx / 20f + 75);
                SoftBlur.Draw(ctx.Canvas, curtainBounds, 25, c => c.DrawPath(curtain, curtainPaint));
            }

            float poolPx = PoolRadius(r, scale, introFrame, outro) * w * edgeScale;

            // Pools under half a pixel are neither drawn nor recorded for hit testing, so they
            // can't be clicked before they become visible.
            if (poolPx > 0.5f)
            {
                float poolFade = Easing.InCubic(
                    Math.Clamp((introFrame - CurtainLandFrame) / CurtainLandFrame, 0f, 1f))
                    * edgeAlpha;
                if (poolFade > 0f)
                {
                    // With alpha 255 the gradient steps are 150, 90 and 60, then fade to 0 at the
                    // rim.
                    var mid = color.WithAlpha((byte)(0.5882353f * color.Alpha * poolFade));
                    var third = color.WithAlpha((byte)(0.3529412f * color.Alpha * poolFade));
                    var two = color.WithAlpha((byte)(0.23529412f * color.Alpha * poolFade));
                    using var gradient = SKShader.CreateRadialGradient(
                        ground,
                        poolPx,
                        new[] { mid, third, two, color.WithAlpha(0) },
                        new[] { 0.1f, 0.55f, 0.65f, 1f },
                        SKShaderTileMode.Clamp);
                    using var mask = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 10);
                    // IsAntialias: a just-appeared pool can be a sub-pixel disc,
                    // and aliased circle edges would stair-step the fade-in.
                    using var poolPaint = new SKPaint
                    {
                        IsAntialias = true,
                        Style = SKPaintStyle.Fill,
                        Shader = gradient,
                        MaskFilter = mask,
                    };
                    var discBounds = new SKRect(
                        ground.X - poolPx,
                        ground.Y - poolPx,
                        ground.X + poolPx,
                        ground.Y + poolPx);
                    // The disc bounds are enlarged by 30 px on each side to leave room for the
                    // 10-radius blur.
                    discBounds.Inflate(FramesPerSecond, FramesPerSecond);
                    SoftBlur.Draw(ctx.Canvas, discBounds, 10, c => c.DrawCircle(ground, poolPx, poolPaint));
                    // The recorded centre is the subject position, not the ground point, and the
                    // radius is stored as a fraction of width.
                    centers.Add(pos);
                    radialRels.Add(poolPx / w);
                }
            }
        }
        // A fresh array record is swapped in whole through the volatile field, so a concurrent
        // HitTest sees either the old set or the new one.
        _drawn = centers.Count > 0 ? new DrawnPools(centers.ToArray(), radialRels.ToArray(), ctx.CanvasSize) : null;
    }

    /// <summary>
    /// Hits a pool by its drawn footprint, topmost first; -1 when none is hit.
    /// </summary>
    public override int HitTest(DrawingSymbol owner, SKPoint relativePoint)
    {
        // Copying the reference to a local keeps one snapshot in use for the whole loop, even if a
        // draw replaces it meanwhile.
        var drawn = _drawn;
        if (drawn is null) return -1;
        // Pools are walked in reverse because later entries are drawn over earlier ones.
        for (int i = drawn.Centers.Length - 1; i >= 0; i--)
        {
            float dx = (relativePoint.X - drawn.Centers[i].X) * drawn.Canvas.Width;
            float dy = (relativePoint.Y - drawn.Centers[i].Y) * drawn.Canvas.Height;
            // Both axes are scaled to pixels, and the radius uses width as it was stored. For
            // example, on a 1000×500 canvas, centre (0.5, 0.5), radius 0.05 and point (0.53, 0.5)
            // give dx = 30 ≤ 50, which is a hit.
            float radius = drawn.RadiiRel[i] * drawn.Canvas.Width;
            if (dx * dx + dy * dy <= radius * radius)
                return i;
        }
        return -1;
    }

    public override IEnumerable<EditProperty> GetEditProperties()
    {
        yield return new ColorEditProperty("color", "Light color", () => Color, v => Color = v)
            { LabelKey = "DrawSidebar_LightColor" };
        // Reads and writes clamp to 0.5 to 4, so the editor never shows or stores an out-of-range
        // pool size.
        yield return new NumberEditProperty("radius", "Pool size",
            () => Math.Clamp(RadiusScale, 0.5f, 4.0f),
            v => RadiusScale = Math.Clamp(v, 0.5f, 4.0f),
            min: 0.5f, max: 4.0f)
        { LabelKey = "DrawSidebar_PoolSize" };
        yield return ChromaProperty();
    }

    public override void DrawPreview(SKCanvas canvas, SKSize size)
    {
        // The preview is a static pair of flattened ovals below centre. The outer one is 3r by r
        // at alpha 90, and the inner one is 1.6r by 0.54r at alpha 170, in the configured colour.
        var centre = new SKPoint(size.Width / 2f, size.Height * 0.58f);
        float r = size.Width * 0.30f;
        using var paint = new SKPaint { IsAntialias = true };

        paint.Color = _color.WithAlpha(90);
        paint.Style = SKPaintStyle.Fill;
        canvas.DrawOval(new SKRect(centre.X - r * 1.5f, centre.Y - r * 0.5f, centre.X + r * 1.5f, centre.Y + r * 0.5f), paint);
        paint.Color = _color.WithAlpha(170);
        canvas.DrawOval(new SKRect(centre.X - r * 0.8f, centre.Y - r * 0.27f, centre.X + r * 0.8f, centre.Y + r * 0.27f), paint);
    }
}
