/*
 * Draws a text block inside a rounded box, flat on the screen or warped onto the field's terrain
 * mapping when LayOnTerrain is set and the field is mapped. DrawMain reads each styled value
 * through the Effective* lookups for the current context and measures the lines to size the box.
 * It then draws the fill, the shine and the text path, and restores the canvas. Last, it caches
 * the outline, the bounds, the gizmo anchors and the flat-space scale data for editing.
 * TerrainTextSymbol and Text3DSymbol reuse this path by overriding LayOnTerrain and Extrude.
 */
using System;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using SkiaSharp;

namespace Once.Drawing.Symbols.Text;

/// Text symbol. The heavy lifting is in <see cref="TextBaseSymbol"/>.
[DrawingSymbolType("SimpleText2D")]
public class TextSymbol : TextBaseSymbol
{
    public override void DrawMain(RenderContext ctx)
    {
        ClockFor(ctx);
        var canvasScale = TextBaseSymbol.CanvasScale(ctx);
        var introScale = IntroScale(ctx);
        // The stored size is independent of the canvas and becomes pixels through canvasScale: 22
        // at scale 2 draws at 44.
        var rawFontSize = EffectiveFloat("fontSize", ctx, FontSize);
        var fontSize = rawFontSize * canvasScale;
        var color = EffectiveColor("color", ctx, Color);
        var fill = EffectiveColor("fill", ctx, FillColor);
        var shine = EffectiveColor("shine", ctx, ShineColor);
        var lineSpacing = EffectiveFloat("lineSpacing", ctx, (float)LineSpacing);

        using var font = MakeFont(ctx, fontSize);

        var display = DisplayText(ctx);
        // An empty string with an almost clear fill (alpha below 10) would draw nothing at all, so
        // a placeholder word gives the symbol visible glyphs. With a visible fill, the empty box
        // still shows.
        if (string.IsNullOrEmpty(display) && fill.Alpha < 10) display = "Text"; // empty symbol — stays visible
        var lines = TextBaseSymbol.SplitLines(display);
        // Padding grows with the font: 8 px at size 22, 16 px at size 44.
        var padding = 8f * fontSize / 22f;
        var lineHeight = TextBaseSymbol.LineHeightPx(fontSize, lineSpacing);
        var block = TextBaseSymbol.MeasureBlock(lines, font, fontSize, lineHeight, padding);
        var totalHeight = block.Y - lineHeight / 2f;
        var anchorAbs = AnchorAbs(ctx);
        // Here box is the block's top-left point, not a rectangle; the rectangle is rebuilt from
        // it after the optional premap.
        var box = PlaceBox(anchorAbs, new SKSize(block.X + padding, totalHeight));
        var animated = AnimatedAnchor(ctx);

        // Terrain mapping premaps the anchor and warps the rounded box
        // and each line's path (whose glyphs follow the curve). 
        var layOnTerrain = LayOnTerrain && FieldMapped(ctx);
        // mapping stays null off terrain, and AddMapped receives that null together with
        // layOnTerrain false.
        var mapping = layOnTerrain ? ctx.FieldMapping : null;
        if (layOnTerrain)
        {
            // Moves the anchor point into the terrain's local frame, so boxRect and the line paths
            // below are built in that frame.
            box = PremapAnchor(ctx, mapping!, box);
        }

        var boxRect = new SKRect(box.X, box.Y, box.X + block.X + padding, box.Y + totalHeight);
        var ang = EffectiveFloat("rotation", ctx, Rotation);
        var boxCenter = new SKPoint(boxRect.MidX, boxRect.MidY);
        // Rotation must happen in the terrain's local frame (the one the
        // premapped anchor is expressed in), before the glyph-following
        // warp — lines fade in along the canvas axis, which is local.
        var localRot = layOnTerrain && ang != 0
            ? SKMatrix.CreateRotationDegrees(ang, boxCenter.X, boxCenter.Y)
            : SKMatrix.CreateIdentity();
        using (var boxPath = new SKPath())
        {
            boxPath.AddRoundRect(boxRect, 7 * canvasScale, 7 * canvasScale);
            if (layOnTerrain && ang != 0) boxPath.Transform(localRot);

            // MapCurve may return a new path. The using below disposes only that new instance and
            // leaves boxPath to its own using.
            var warpedBox = layOnTerrain
                ? TerrainMapping.MapCurve(ctx, mapping!, boxPath, 100)
                : boxPath;
            using (warpedBox != boxPath ? warpedBox : null)
            {
                // On terrain the bounds of the warped outline are already in device space. Flat
                // bounds stay unrotated here and are rotated at caching time.
                var spanRect = layOnTerrain ? warpedBox.Bounds : boxRect;
                // anchorLocal is the box corner turned with the box. anchorDev is that corner in
                // device space and is the pivot for the intro scale.
                var anchorLocal = ang != 0 ? TextBaseSymbol.RotateAround(box, boxCenter, ang) : box;
                var anchorDev = anchorLocal;
                if (layOnTerrain)
                {
                    TerrainMapping.MapPoint(ctx, mapping!, ref anchorDev);
                }

                // Saved so that RestoreToCount removes both the rotation and the intro scale
                // before the caching steps.
                var save = ctx.Canvas.Save();
                // Non-terrain rotation stays continuous with the outline
                // edits' path rotation; the terrain-following shapes
                // carry orientation through each point's warp instead.
                if (!layOnTerrain && ang != 0)
                    ctx.Canvas.RotateDegrees(ang, boxCenter.X, boxCenter.Y);
                // The intro shrinks the drawing about the device anchor and also fades the alphas
                // below: introScale 0.5 turns a fill alpha of 200 into 100.
                if (introScale < 1f)
                    ctx.Canvas.Scale(introScale, introScale, anchorDev.X, anchorDev.Y);

                using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
                var fillAlpha = (byte)Math.Clamp(fill.Alpha * introScale, 0, 255);
                if (fillAlpha > 0)
                {
                    paint.Color = fill.WithAlpha(fillAlpha);
                    ctx.Canvas.DrawPath(warpedBox, paint);
                }

                DrawShine(ctx, box, introScale, boxRect, warpedBox, shine, layOnTerrain);

                if (TextBaseSymbol.Visible(color))
                {
                    paint.Color = color.WithAlpha((byte)Math.Clamp(color.Alpha * introScale, 0, 255));
                    // Without a visible fill the glyphs are stroked rather than filled.
                    paint.Style = TextBaseSymbol.Visible(fill) ? SKPaintStyle.Fill : SKPaintStyle.Stroke;
                    using (var textPath = new SKPath())
                    {
                        for (var i = 0; i < lines.Length; i++)
                        {
                            // Line i sits (i + 1) line heights below the top: with lineHeight 30,
                            // baselines fall at 30, 60 and so on.
                            var baseline = box.Y + lineHeight * (i + 1);
                            using var line = BuildTextLinePath(ctx, lines[i], font, baseline, box, padding, boxRect);
                            // Rotation slants everything, so it happens
                            // in the terrain's local frame — after the
                            // curve warp the hosting path slants instead.
                            if (layOnTerrain && ang != 0) line.Transform(localRot);
                            // Appends each line to one combined path, mapped onto the terrain when
                            // layOnTerrain, so that extrusion or a single draw call covers all
                            // lines.
                            TextBaseSymbol.AddMapped(textPath, ctx, mapping, line, layOnTerrain, 100);
                        }
                        if (Extrude) TextBaseSymbol.DrawTextWall(ctx.Canvas, textPath, paint.Color, canvasScale);
                        else ctx.Canvas.DrawPath(textPath, paint);
                    }
                }

                ctx.Canvas.RestoreToCount(save);

                // An outline is cached only for the warped shape; flat boxes pass null.
                CacheRenderedOutline(ctx, layOnTerrain ? warpedBox : null);
                CacheRenderedBox(ctx, layOnTerrain ? spanRect : TextBaseSymbol.RotatedAabb(spanRect, ang));
                // The top handle sits 3% of the canvas height above the box: 32.4 px on a
                // 1080-high canvas.
                var topCenter = new SKPoint(boxRect.MidX, boxRect.Top - 0.03f * ctx.CanvasSize.Height);
                var bottomRight = new SKPoint(boxRect.Right, boxRect.Bottom);
                if (ang != 0)
                {
                    topCenter = TextBaseSymbol.RotateAround(topCenter, boxCenter, ang);
                    bottomRight = TextBaseSymbol.RotateAround(bottomRight, boxCenter, ang);
                }
                // gizmoCorner keeps the unmapped local corner for CacheScaleFlatSpace, while
                // bottomRight may be mapped to device space below.
                var gizmoCorner = bottomRight;
                var gizmoPivot = boxCenter;
                if (layOnTerrain)
                {
                    TerrainMapping.MapPoint(ctx, mapping!, ref topCenter);
                    TerrainMapping.MapPoint(ctx, mapping!, ref bottomRight);
                    TerrainMapping.MapPoint(ctx, mapping!, ref gizmoPivot);
                }

                CacheGizmoAnchors(ctx, anchorDev, gizmoPivot, topCenter, bottomRight, layOnTerrain);
                CacheScaleFlatSpace(ctx, layOnTerrain ? mapping : null, anchorLocal, gizmoCorner, box, animated);
            }
        }
    }

    public override DrawingSymbol Clone()
    {
        // Creates the concrete type first, then copies the shared text state onto it.
        var clone = new TextSymbol();
        CopyTextStateTo(clone);
        return clone;
    }
}
