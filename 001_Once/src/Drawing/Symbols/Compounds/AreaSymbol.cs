using System;
using System.Collections.Generic;
using SkiaSharp;
using Once.Drawing.Editing;
using Once.Drawing.Rendering;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols.Areas;

namespace Once.Drawing.Symbols.Compounds;

/// <summary>
/// A closed field (playing area): a polygon region with nodes at the corners. The region is
/// filled by an <see cref="IAreaFill"/>, such as a solid colour or a two-colour style. Both
/// colours are plain colour properties. On top sits an optional <see cref="IAreaAmbient"/>
/// shine effect. Its own <c>areaambient</c> track holds the effect, and its
/// <see cref="AmbientColor"/> turns it on or off.
/// </summary>
[DrawingSymbolType("FieldArea")]
public sealed class AreaSymbol : NodedPolyBase
{
    private IAreaFill _fill = new SolidAreaFill();
    private SKColor _fillColorA = new(80, 160, 255, 120);
    private SKColor _fillColorB = new(0, 176, 80, 120);
    private IAreaAmbient _ambient = new ShineSweepAreaAmbient();
    // plain colour: alpha <= 1 = ambient off.
    private SKColor _ambientColor = SKColors.White;

    public AreaSymbol()
    {
        SetCenters(new[]
        {
            new SKPoint(0.4f, 0.4f), new SKPoint(ShineSpacingRel, 0.4f),
            new SKPoint(ShineSpacingRel, ShineSpacingRel), new SKPoint(0.4f, ShineSpacingRel)
        });
        IsChromaKeyOn = true;
    }

    /// <summary>The corner-forming joins close the polygon — an area is always a ring.</summary>
    protected override bool ClosedChain => true;

    /// <summary>The interior style (gradient / solid / stripes). Setting swaps the instance
    /// polymorphically.</summary>
    public IAreaFill Fill
    {
        get => _fill;
        set => SetField(ref _fill, value ?? new SolidAreaFill());
    }

    /// <summary>Solid fill colour, or the first gradient/stripe colour.</summary>
    public SKColor FillColorA
    {
        get => _fillColorA;
        set => SetField(ref _fillColorA, value);
    }

    /// <summary>The second gradient/stripe colour (ignored by a solid fill).</summary>
    public SKColor FillColorB
    {
        get => _fillColorB;
        set => SetField(ref _fillColorB, value);
    }

    /// <summary>The interior ambient effect (<see cref="ShineSweepAreaAmbient"/> by default;
    /// <see cref="NoAreaAmbient"/> switches it off). Setting swaps the instance
    /// polymorphically.</summary>
    public IAreaAmbient Ambient
    {
        get => _ambient;
        set => SetField(ref _ambient, value ?? new NoAreaAmbient());
    }

    /// <summary>The shine colour; its alpha switches it on or off (<c>alpha &lt;= 1</c> =
    /// off). Default fully opaque white.</summary>
    public SKColor AmbientColor
    {
        get => _ambientColor;
        set => SetField(ref _ambientColor, value);
    }

    /// <summary>
    /// Designer Shine on/off: alpha &lt;= 1 → <see cref="NoAreaAmbient"/>, otherwise back to
    /// the default <see cref="ShineSweepAreaAmbient"/>.
    /// </summary>
    private void SetAmbientShown(SKColor color)
    {
        AmbientColor = color;
        bool shown = color.Alpha > 1;
        // Only a change in on/off state swaps the effect, so recolouring a shine that is already
        // on keeps the current effect and its settings.
        if (_ambient.Animates != shown)
        {
            Ambient = shown ? new ShineSweepAreaAmbient() : new NoAreaAmbient();
            // Raised separately so the editor rebuilds the effect's own rows after the swap.
            OnPropertyChanged(nameof(Ambient));
        }
    }

    /// <summary>The (possibly keyed) ambient effect to draw this frame: a keyed key
    /// resolves through <see cref="AreaAmbientCatalog"/>, otherwise the assigned instance.</summary>
    private IAreaAmbient ResolveAreaAmbient(RenderContext ctx)
    {
        string key = EffectiveText("areaambient", ctx, _ambient.Key);
        // An unkeyed frame reuses the assigned instance; only a keyed key that differs builds a
        // fresh effect from the catalog.
        return key == _ambient.Key ? _ambient : AreaAmbientCatalog.Create(key);
    }

    /// <summary>
    /// The (possibly keyed) fill to draw this frame (same shape as
    /// <see cref="ResolveAreaAmbient"/>): a keyed "areafill" key resolves through
    /// <see cref="AreaFillCatalog"/>, and when the fill's own component properties are keyed
    /// they are overlaid onto a fresh instance of the resolved style.
    /// </summary>
    private IAreaFill ResolveAreaFill(RenderContext ctx)
    {
        string key = EffectiveText("areafill", ctx, _fill.Key);
        IAreaFill resolved = key == _fill.Key ? _fill : AreaFillCatalog.Create(key);
        if (!HasKeyedComponentProps("areafill")) return resolved;
        // The overlay writes into a new instance so keyed component values never change the stored
        // fill.
        IAreaFill working = AreaFillCatalog.Create(resolved.Key);
        OverlayComponentProps(resolved.GetEditProperties("areafill", "areafill"),
            working.GetEditProperties("areafill", "areafill"), ctx,
            "areafill", AreaFillCatalog.KeysAcrossKinds);
        return working;
    }

    /// <summary>
    /// An animating ambient always asks the host to repaint; otherwise the area asks for a
    /// repaint while an "areaambient" or "ambientcolor" track still has frames.
    /// </summary>
    public override bool RequestsRepaint(double clock)
    {
        // An animating effect repaints every frame even with an empty timeline.
        if (_ambient.Animates) return true;
        var track = Timeline?.FindTrack("areaambient");
        if (track?.Frames is { Count: > 0 }) return true;
        track = Timeline?.FindTrack("ambientcolor");
        if (track?.Frames is { Count: > 0 }) return true;
        // Colour and effect tracks that hold frames keep the repaint going even when the current
        // effect does not animate.
        return base.RequestsRepaint(clock);
    }

    protected override void DrawInterior(RenderContext ctx, SKPoint[] groundPoints, float thicknessPx,
        float canvasScale, double introNatural, double ambient)
    {
        // Fewer than three points enclose no area, so nothing is filled.
        if (groundPoints.Length < 3) return;

        // The interior appears only once the first node is done.
        double readyAt = FirstNodeDone();
        // The intro clock must pass the first node's completion before any fill shows.
        if (introNatural < readyAt) return;

        SKColor a = EffectiveColor("fillA", ctx, _fillColorA);
        SKColor b = EffectiveColor("fillB", ctx, _fillColorB);

        // The region = the closed polygon through the groundPoints minus every node disc.
        using var region = new SKPath();
        region.MoveTo(groundPoints[0]);
        for (int i = 1; i < groundPoints.Length; i++) region.LineTo(groundPoints[i]);
        region.Close();
        // Node discs are cut out of the path so the fill never paints over the node bodies.
        SubtractNodeDiscs(region, ctx, groundPoints);
        ResolveAreaFill(ctx).Draw(ctx.Canvas, region, a, b, canvasScale);

        // Ambient on top: the (possibly keyed) effect draws on the same interior region;
        // a transparent colour (alpha <= 1) switches it off.
        IAreaAmbient ambientFx = ResolveAreaAmbient(ctx);
        // A keyed effect that does not animate ends the drawing here, before the shine colour is
        // read.
        if (!ambientFx.Animates) return;
        SKColor shine = EffectiveColor("ambientcolor", ctx, _ambientColor);
        // The same alpha <= 1 rule as the designer switch also applies to a keyed colour.
        if (shine.Alpha <= 1) return;
        // onset: the fill is up before the shine starts.
        double fxClock = ambient - LoopDelaySeconds;
        // The shine clock starts LoopDelaySeconds late; with a 0.5 s delay, ambient 0.8 draws at
        // effect time 0.3 and ambient 0.3 draws nothing.
        if (fxClock < 0) return;
        ambientFx.Draw(ctx.Canvas, region, canvasScale, fxClock, shine);
    }

    /// <summary>Rect overlap of a solid filled shape: a box strictly inside the chain still
    /// picks the shape.</summary>
    protected override bool InteriorMeetsBox(ReadOnlySpan<SKPoint> points, SKRect box) =>
        GizmoMath.PolygonMeetsRect(points, box);

    protected override IEnumerable<EditProperty> DesignEditProperties()
    {
        yield return new ColorEditProperty("fillA", "Fill", () => FillColorA, v => FillColorA = v)
        {
            LabelKey = "Toolbar_Label_FillColor1", Group = EditGroup.Fill
        };
        yield return new EnumEditProperty("areafill", "Fill style", () => Fill.Key,
            key => { if (key != Fill.Key) { Fill = AreaFillCatalog.Create(key); OnPropertyChanged(nameof(Fill)); } },
            AreaFillCatalog.Keys, orderedKeys: true, valueLabelCatalog: true)
        {
            LabelKey = "DrawSidebar_FillStyle", Group = EditGroup.Fill,
            KeysAcrossKinds = AreaFillCatalog.KeysAcrossKinds
        };
        // The second gradient/stripe colour only makes sense for the two-colour fills, so a
        // solid fill shows only "Fill".
        if (Fill is not SolidAreaFill)
        {
            yield return new ColorEditProperty("fillB", "Fill 2", () => FillColorB, v => FillColorB = v)
            {
                LabelKey = "Toolbar_Label_FillColor2", Group = EditGroup.Fill
            };
            yield return new ActionEditProperty("swapfill", "⇄ Swap fill colors", () =>
            {
                // Both values are read before either setter runs; assigning straight across would
                // lose the first colour.
                SKColor w = FillColorB;
                SKColor c = FillColorA;
                FillColorA = w;
                FillColorB = c;
            })
            {
                // Lists both keys because a single action changes two properties.
                AffectedKeys = new[] { "fillA", "fillB" }, LabelKey = "DrawSidebar_SwapFillColors",
                Group = EditGroup.Fill
            };
        }
        // Shine colour: alpha <= 1 switches the ambient off (track key "ambientcolor").
        yield return new ColorEditProperty("ambientcolor", "Shine", () => AmbientColor,
            SetAmbientShown)
        {
            LabelKey = "DrawSidebar_Color_Shine", Group = EditGroup.Fill
        };

        // The selected fill style's own properties …
        foreach (EditProperty p in Fill.GetEditProperties("areafill", "Fill style"))
            yield return p;

        // … then the ambient effect picker and the selected effect's own properties.
        yield return new EnumEditProperty("areaambient", "Ambient", () => Ambient.Key,
            key => { Ambient = AreaAmbientCatalog.Create(key); OnPropertyChanged(nameof(Ambient)); },
            AreaAmbientCatalog.Keys, orderedKeys: true, valueLabelCatalog: true)
        {
            LabelKey = "DrawSidebar_Ambient", Group = EditGroup.Fill
        };
        foreach (EditProperty p in Ambient.GetEditProperties("areaambient", "Ambient"))
            yield return p;
    }

    protected override void DrawPreviewInterior(SKCanvas canvas, SKPath region, SKSize size)
        => _fill.Draw(canvas, region, _fillColorA, _fillColorB, size.Height / 200f);

    public override DrawingSymbol Clone()
    {
        var copy = new AreaSymbol();
        // Shared node state is copied first and the area's own fields after it.
        CopyNodedStateTo(copy);
        // Fill and effect are cloned so the copy can be edited without touching the original's
        // instances.
        copy._fill = _fill.Clone();
        copy._fillColorA = _fillColorA;
        copy._fillColorB = _fillColorB;
        copy._ambient = _ambient.Clone();
        copy._ambientColor = _ambientColor;
        return copy;
    }
}
