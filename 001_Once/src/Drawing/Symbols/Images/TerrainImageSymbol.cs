using System.Collections.Generic;
using System;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Images;

/// <summary>
/// An image ground-registered onto the field, like a logo painted on the pitch. It keeps the image behaviour and only
/// changes how it is drawn: the corners of its rect are rotated about its center, each mapped through the field
/// projection at video time, and the pixels are warped onto that quad.
///
/// <para>When there is no field mapping, or the center can't be projected, the image draws through the plain image
/// path, unwarped.</para>
///
/// <para>The handles edit a flat box in terrain space, converted to and from the authored space through the same
/// projection the render used.</para>
/// </summary>
[DrawingSymbolType("Image:Terrain")]
public sealed partial class TerrainImageSymbol : ImageSymbol, INeedsTerrain
{
    // The cap passed to the warp's usability guard, so a degenerate projection can't produce a huge quad.
    private const float MaxQuadSpan = 50f; // relative units, × the larger canvas side

    /// <summary>
    /// Shared empty array meaning "mapping failed, nothing drawn", so GetDrawnBox falls back to the
    /// base box while MeetsBox tests an empty polygon.
    /// </summary>
    private static readonly SKPoint[] NoQuad = [];

    // The quad the symbol last drew, relative; null when it drew the flat fallback or hasn't drawn, empty when the
    // mapping failed and nothing was drawn. GetDrawnBox/MeetsBox read the same geometry the render did.
    private SKPoint[]? _quadRel;
    /// <summary>
    /// Holds the map, time, extents and displacement of the last mapped draw, so handles convert
    /// with the same projection the render used.
    /// </summary>
    private FlatAdapter? _adapter; // the quad's inverse — flat ↔ authored — or null when the quad drew flat

    /// <inheritdoc />
    protected override ImageSymbol CreateSibling() => new TerrainImageSymbol();

    /// <inheritdoc />
    protected override SKSize MinSize
    {
        get
        {
            // At least 20 pixels each way on the last canvas, as a fraction of it.
            var a = LastCanvas;
            // The 0.01 floor keeps the minimum at one percent of the canvas when the canvas is
            // large; e.g. 1920 wide gives 20/1920 ≈ 0.0104, and 4000 wide gives 0.01.
            return new SKSize(Math.Max(0.01f, 20f / a.Width), Math.Max(0.01f, 20f / a.Height));
        }
    }

    /// <summary>
    /// Warps the image onto the field: the rect's corners are rotated about the center in pre-mapped space, mapped
    /// through the field projection at video time, and the image is drawn through the rect-to-quad matrix. Without a
    /// usable mapping it draws as a plain image.
    /// </summary>
    public override void DrawMain(RenderContext ctx)
    {
        var map = ctx.FieldMapping;
        // Records the frame first so the fallback path and the early returns below still see the
        // current canvas.
        NoteFrame(ctx); // before any return
        var centerAbs = CenterAbs(ctx);
        float cw = ctx.CanvasSize.Width, ch = ctx.CanvasSize.Height;
        if (map == null || cw <= 0 || ch <= 0 || !Mappable(ctx, map, centerAbs))
        {
            // Drops the last mapped quad and adapter so bounds, hit tests and handles follow the
            // flat image that is drawn now.
            ClearMapped();
            // unmapped: the plain image path
            base.DrawMain(ctx);
            return;
        }

        var (w, h, _, _) = map.GetTerrainExtents();
        var terrainW = (float)w;
        var terrainH = (float)h;

        // The center is moved into pre-mapped space so the box can be built and rotated there
        // before each corner is projected.
        var centerPre = TerrainMapping.PremapPoint(ctx, map, centerAbs);
        var half = HalfSizePx(ctx); // half of the symbol's drawn size, in pixels
        var rot = EffectiveFloat("rotation", ctx, Rotation);
        NoteDrawnRotation(rot);
        var box4 = new SKRect(centerPre.X - half.X, centerPre.Y - half.Y, centerPre.X + half.X, centerPre.Y + half.Y);
        var raw = new SKPoint[4];
        raw[0] = new SKPoint(box4.Left, box4.Top); raw[1] = new SKPoint(box4.Right, box4.Top);
        raw[2] = new SKPoint(box4.Right, box4.Bottom); raw[3] = new SKPoint(box4.Left, box4.Bottom);
        for (int j = 0; j < 4; j++)
        {
            // Rotating before projection keeps the rotation on the field plane, so the quad shows
            // perspective and not a screen-space spin.
            var r = GizmoMath.RotatePx(raw[j], centerPre, rot); // about the center, before projection
            if (!TerrainMapping.MapPoint(ctx, map, ref r))
            {
                // A single unmappable corner voids the whole quad; the adapter is cleared so
                // handles fall back to the base image.
                _adapter = null; _quadRel = NoQuad;
                return; // unmappable → nothing drawn
            }
            raw[j] = r;
        }

        var disp = GetRenderDisplacement(ctx);
        // The flat center is the pre-mapped center as a fraction of the canvas, e.g. 960,540 on
        // 1920×1080 gives 0.5,0.5.
        _adapter = new FlatAdapter(map, ctx.VideoTime, terrainW, terrainH, disp, new SKPoint(centerPre.X / cw, centerPre.Y / ch));

        // With the cap at 50 × the larger side, a 1920×1080 canvas rejects quads spanning more
        // than 96000 pixels.
        if (!QuadWarp.IsUsableQuad(raw, MaxQuadSpan * Math.Max(cw, ch)))
        {
            _quadRel = NoQuad;
            return;
        }

        // The symbol's own rect in pre-mapping space, mapped onto the quad.
        if (!QuadWarp.TryRectToQuad(box4, raw, out var matrix)) { _quadRel = NoQuad; return; }

        // The quad is cached only once the matrix exists, so the stored geometry always matches
        // what is drawn.
        CacheQuad(raw, cw, ch, disp);

        // Save and RestoreToCount keep the warp matrix from leaking into later symbols on the same
        // canvas.
        int saved = ctx.Canvas.Save();
        ctx.Canvas.Concat(ref matrix);
        DrawImageRect(ctx.Canvas, box4);
        ctx.Canvas.RestoreToCount(saved);
    }

    // A terrain with no extent, or a center the projection can't map back to the terrain, draws the flat fallback.
    private static bool Mappable(RenderContext ctx, IFieldProjection map, SKPoint centerAbs)
    {
        var (w, h, _, _) = map.GetTerrainExtents();
        return w > 0 && h > 0 // no extent → nothing to scale the flat box by
               && map.ScreenToTerrain(ctx.ToRelative(centerAbs), ctx.VideoTime,
                   out _); // the center must project onto the terrain
    }

    // Stores the drawn quad (pixels) as canvas fractions with this pass's displacement taken off,
    // the space GetDrawnBox and MeetsBox test in.
    private void CacheQuad(SKPoint[] raw, float cw, float ch, SKPoint disp)
    {
        var rel = new SKPoint[raw.Length];
        for (int i = 0; i < raw.Length; i++)
            rel[i] = new SKPoint(raw[i].X / cw - disp.X, raw[i].Y / ch - disp.Y);
        _quadRel = rel;
    }

    private void ClearMapped()
    {
        _adapter = null;
        _quadRel = null; // neither the stale quad nor the stale mapping may hold the symbol
    }

    /// <summary>
    /// The bound of a terrain image is its warped quad's box; when no quad was drawn, the base image's box.
    /// </summary>
    public override SKRect GetDrawnBox()
    {
        var pts = _quadRel;
        // Both null (flat fallback) and the empty failure quad use the base box.
        if (pts is not { Length: 4 }) return base.GetDrawnBox();
        var r = new SKRect(pts[0].X, pts[0].Y, pts[0].X, pts[0].Y);
        for (int i = 1; i < 4; i++)
            r = new SKRect(Math.Min(r.Left, pts[i].X), Math.Min(r.Top, pts[i].Y),
                Math.Max(r.Right, pts[i].X), Math.Max(r.Bottom, pts[i].Y));
        return r;
    }

    /// <summary>
    /// A marquee selects what shows through it: the quad's own interior, not its axis-aligned box.
    /// </summary>
    public override bool MeetsBox(SKRect box)
    {
        var pts = _quadRel;
        // An empty quad is not null, so a failed mapping goes to the polygon test and not the base
        // box.
        return pts == null ? base.MeetsBox(box) : GizmoMath.PolygonMeetsRect(pts, box);
    }

    // ---- the flat quad's own inverse ----

    /// <summary>
    /// The flat box is in <c>[0,1]²</c> over the terrain: scaled by the terrain extents, projected to the screen at the
    /// given time, and the render displacement taken off gives the authored point.
    /// </summary>
    private SKPoint? FlatToAuthored(IFieldProjection map, double time, float terrainW, float terrainH,
        SKPoint displacement, SKPoint flat)
    {
        var local = new SKPoint(flat.X * terrainW, flat.Y * terrainH);
        // Returns null when the terrain point has no screen image at this time; callers decide the
        // fallback.
        return map.TerrainToScreen(local, time, out var forward) ? new SKPoint(forward.X - displacement.X, forward.Y - displacement.Y) : null;
    }

    // Inverse of the forward: authored → add the displacement → back onto the terrain → divided by the extents.
    private SKPoint? AuthoredToFlat(IFieldProjection map, double time, float terrainW, float terrainH,
        SKPoint displacement, SKPoint authored)
    {
        var unProjected = new SKPoint(authored.X + displacement.X, authored.Y + displacement.Y);
        // Divides by the extents; Mappable only lets a quad be drawn when both are positive.
        return map.ScreenToTerrain(unProjected, time, out var local) ? new SKPoint(local.X / terrainW, local.Y / terrainH) : null;
    }

    public override IEnumerable<EditHandle> GetHandles()
    {
        var adapter = _adapter;
        // A terrain image whose flat fallback drew still edits as the screen-anchored image it drew as.
        if (adapter is null)
            return base.GetHandles();
        // Values come from the adapter, not the live context, so edits invert the exact projection
        // of the last draw.
        var (map, time, terrainW, terrainH, disp, flatCenter) = adapter;
        var rot = DrawnRotation;
        var aspect = LastAspect;
        var size = DrawnSize;
        var flatBox = new SKRect(flatCenter.X - size.Width / 2, flatCenter.Y - size.Height / 2,
            flatCenter.X + size.Width / 2, flatCenter.Y + size.Height / 2);
        var commit = BeginBoxEdit();

        return FrameHandles(flatBox, flatCenter, aspect, rot != 0f, null,
            // a flat point → rotated with the image → its authored point
            local => FlatToAuthored(map, time, terrainW, terrainH, disp, GizmoMath.RotateRel(local, flatCenter, rot, aspect)) ?? Position,
            // a press point → the flat point under the pointer
            authoredPoint =>
            {
                if (AuthoredToFlat(map, time, terrainW, terrainH, disp, authoredPoint) is not { } flat) return null;
                return GizmoMath.RotateRel(flat, flatCenter, -rot, aspect); // undoes the image's rotation
            },
            // commit a flat box: its center rotated with the image and projected out, the box kept at its size
            local =>
            {
                var cw = GizmoMath.RotateRel(new SKPoint(local.MidX, local.MidY), flatCenter, rot, aspect);
                if (FlatToAuthored(map, time, terrainW, terrainH, disp, cw) is not { } a) return;
                // Only the center is projected; the committed box keeps the flat width and height
                // and is not re-warped.
                commit(new SKRect(a.X - local.Width / 2, a.Y - local.Height / 2, a.X + local.Width / 2, a.Y + local.Height / 2));
            });
    }

    private sealed record FlatAdapter(
        IFieldProjection Map,
        double Time,
        float TerrainWidth,
        float TerrainHeight,
        SKPoint Displacement,
        SKPoint FlatCenter);
}
