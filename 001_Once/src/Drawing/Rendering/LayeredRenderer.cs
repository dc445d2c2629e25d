using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Once.Drawing.Animation;
using Once.Drawing.Capabilities;
using Once.Drawing.Effects;
using Once.Drawing.Symbols;
using SkiaSharp;

namespace Once.Drawing.Rendering;

/// <summary>
/// Draws symbols slot by slot — shadow, pre-effects, chroma, main, post-effects — each slot
/// for all symbols before the next. Symbols in their intro/outro (or with reduced opacity)
/// are recorded and drawn wrapped in one alpha layer and one scale about their visual root.
/// </summary>
public static partial class LayeredRenderer
{
    public enum HighlightLook { Highlight, Stripes }

    private const uint AlphaBits = 0xFF000000u;

    /// <summary>Perf-only: accumulated draw milliseconds per symbol type name.</summary>
    public static readonly ConcurrentDictionary<string, double> SymbolMsAccum = new();

    /// <summary>Perf-only: accumulate per-symbol-type draw milliseconds (EditingPerf overlay).</summary>
    public static bool PerfTiming;

    /// <summary>Perf-only: total ms inside the wrap path (SaveLayer + scale), since reset.</summary>
    public static double WrapMsAccum;

    /// <summary>Perf-only: pixel fraction of wrapped symbols' bounds (layer area vs canvas).</summary>
    public static double WrapAreaAccum;

    public static int WrapLayerCount;

    // Slot method names, indexed by slot number.
    private static readonly string[] SlotMethods =
        ["DrawShadow", "DrawPreEffects", "DrawChroma", "DrawMain", "DrawPostEffects"];

    // Whether a symbol type overrides a slot method, cached per (type, slot).
    private static readonly ConcurrentDictionary<(Type, int), bool> _slotOverride = new();

    private const int SlotShadow = 0;
    private const int SlotPre = 1;
    private const int SlotChroma = 2;
    private const int SlotMain = 3;
    private const int SlotPost = 4;

    private const int HighlightAlpha = 56;
    private const int StripesAlpha = 84;

    /// <summary>
    /// Draws the symbols over ctx.BaseImage, all in the same context, slot by slot.
    /// Returns the number of symbols drawn.
    /// </summary>
    public static int Render(
        RenderContext ctx,
        IReadOnlyList<DrawingSymbol> symbols
    )
    {
        var canvas = ctx.Canvas;

        if (ctx.BaseImage != null)
        {
            canvas.SetMatrix(SKMatrix.Identity);
            canvas.DrawBitmap(ctx.BaseImage, 0, 0);
        }

        var list = new List<(DrawingSymbol symbol, EdgeFx? edge)>(symbols.Count);
        foreach (var s in symbols)
        {
            if (s == null) continue;
            WireCapabilities(s, ctx);
            bool renderable = IsRenderable(s, ctx);
            // Visibility is noted for every symbol, including hidden ones, before any hidden
            // symbol is skipped.
            s.NoteVisibility(renderable, ctx.AmbientTime, ctx.Now);
            if (!renderable) continue;
            list.Add((s, ComputeEdgeFx(s, ctx)));
        }

        // Each slot is drawn for all symbols before the next slot starts, so every symbol's shadow
        // lies beneath every other symbol's body.
        foreach (var (symbol, edge) in list)
            WithSymbol(canvas, symbol, ctx, symbol.DrawShadow, SlotShadow, edge);
        foreach (var (symbol, edge) in list)
            WithSymbol(canvas, symbol, ctx, c => symbol.DrawPreEffects(c, chromaKeyed: true), SlotPre, edge);
        foreach (var (symbol, edge) in list)
            WithSymbol(canvas, symbol, ctx, symbol.DrawChroma, SlotChroma, edge);

        // Once any symbol draws under the players, lay the players' alpha mask over those
        // layers before the front passes draw.
        if (ctx.AlphaMask != null && list.Exists(e => DrawsUnderPlayers(e.symbol, ctx)))
        {
            canvas.SetMatrix(SKMatrix.Identity);
            // If the mask already matches the canvas size, it is drawn 1:1. Otherwise it is
            // stretched to fill the canvas.
            if (ctx.AlphaMask.Width == (int)ctx.CanvasSize.Width && ctx.AlphaMask.Height == (int)ctx.CanvasSize.Height)
                canvas.DrawBitmap(ctx.AlphaMask, 0, 0);
            else
                canvas.DrawBitmap(ctx.AlphaMask, new SKRect(0, 0, ctx.CanvasSize.Width, ctx.CanvasSize.Height));
        }

        foreach (var (symbol, edge) in list)
            if (symbol.HasPreEffects(chromaKeyed: false, ctx))
                WithSymbol(canvas, symbol, ctx, c => symbol.DrawPreEffects(c, chromaKeyed: false), SlotPre, edge);
        foreach (var (symbol, edge) in list)
            if (!symbol.EffectiveChroma(ctx) || SlotOverridden(symbol, SlotChroma))
                WithSymbol(canvas, symbol, ctx, symbol.DrawMain, SlotMain, edge);
        foreach (var (symbol, edge) in list)
            WithSymbol(canvas, symbol, ctx, symbol.DrawPostEffects, SlotPost, edge);
        canvas.SetMatrix(SKMatrix.Identity);
        return list.Count;
    }

    /// <summary>
    /// As <see cref="Render(RenderContext, IReadOnlyList{DrawingSymbol})"/>, but each symbol
    /// draws in its own context from <paramref name="contextOf"/>; symbols for which
    /// <paramref name="fullLook"/> answers true skip their intro/outro effect.
    /// </summary>
    public static int Render(
        RenderContext ctx,
        IReadOnlyList<DrawingSymbol> symbols,
        Func<DrawingSymbol, RenderContext> contextOf,
        Func<DrawingSymbol, bool>? fullLook = null)
    {
        var canvas = ctx.Canvas;
        if (ctx.BaseImage != null)
        {
            canvas.SetMatrix(SKMatrix.Identity);
            canvas.DrawBitmap(ctx.BaseImage, 0, 0);
        }

        var list = new List<(DrawingSymbol symbol, RenderContext symCtx, EdgeFx? edge)>(symbols.Count);
        foreach (var s in symbols)
        {
            if (s == null) continue;
            var symCtx = contextOf(s);
            WireCapabilities(s, symCtx);
            bool visible = IsRenderable(s, symCtx);
            s.NoteVisibility(visible, symCtx.AmbientTime, symCtx.Now);
            if (!visible) continue;
            // When fullLook is true, the intro and outro factors are skipped, but opacity still
            // applies.
            list.Add((s, symCtx, ComputeEdgeFx(s, symCtx, fullLook?.Invoke(s) == true)));
        }
        foreach (var (symbol, symCtx, edge) in list)
            WithSymbol(canvas, symbol, symCtx, symbol.DrawShadow, SlotShadow, edge);
        foreach (var (symbol, symCtx, edge) in list)
            WithSymbol(canvas, symbol, symCtx,
                c => symbol.DrawPreEffects(c, chromaKeyed: true), SlotPre, edge);
        foreach (var (symbol, symCtx, edge) in list)
            WithSymbol(canvas, symbol, symCtx, symbol.DrawChroma, SlotChroma, edge);
        // The mask decision uses each symbol's own context, but the mask image and the canvas size
        // come from the shared ctx.
        if (ctx.AlphaMask != null && list.Exists(
                e => DrawsUnderPlayers(e.symbol, e.symCtx)))
        {
            canvas.SetMatrix(SKMatrix.Identity);
            if (ctx.AlphaMask.Width == (int)ctx.CanvasSize.Width
                && ctx.AlphaMask.Height == (int)ctx.CanvasSize.Height)
                canvas.DrawBitmap(ctx.AlphaMask, 0, 0);
            else
                canvas.DrawBitmap(ctx.AlphaMask,
                    new SKRect(0, 0, ctx.CanvasSize.Width, ctx.CanvasSize.Height));
        }
        foreach (var (symbol, symCtx, edge) in list)
            if (symbol.HasPreEffects(chromaKeyed: false, symCtx))
                WithSymbol(canvas, symbol, symCtx,
                    c => symbol.DrawPreEffects(c, chromaKeyed: false), SlotPre, edge);
        foreach (var (symbol, symCtx, edge) in list)
            if (!symbol.EffectiveChroma(symCtx) || SlotOverridden(symbol, SlotChroma))
                WithSymbol(canvas, symbol, symCtx, symbol.DrawMain, SlotMain, edge);
        foreach (var (symbol, symCtx, edge) in list)
            WithSymbol(canvas, symbol, symCtx, symbol.DrawPostEffects, SlotPost, edge);

        canvas.SetMatrix(SKMatrix.Identity);
        return list.Count;
    }

    private static bool IsRenderable(DrawingSymbol symbol, RenderContext ctx) =>
        symbol.IsVisible(ctx);

    /// <summary>
    /// The padded canvas regions in which the symbols may put chroma pixels this frame, from a
    /// one-off offscreen probe the size of the canvas.
    /// </summary>
    public static List<SKRect> ChromaRegions(
        RenderContext ctx, IReadOnlyList<DrawingSymbol> symbols, float padding = 2f)
    {
        using var probe = new ChromaProbe((int)ctx.CanvasSize.Width, (int)ctx.CanvasSize.Height);
        return probe.Regions(ctx, symbols, padding);
    }

    /// <summary>
    /// One offscreen canvas + bitmap, reusable across passes: each symbol is drawn onto the
    /// cleared bitmap and its ink bounds and mask region become padded regions.
    /// </summary>
    public sealed class ChromaProbe : IDisposable
    {
        private readonly SKBitmap _proof;
        private readonly SKCanvas _canvas;

        public ChromaProbe(int width, int height)
        {
            // A zero or negative size is clamped to 1x1 so that the bitmap can still be allocated.
            _proof = new SKBitmap(new SKImageInfo(Math.Max(1, width), Math.Max(1, height),
                SKColorType.Bgra8888, SKAlphaType.Premul));
            _canvas = new SKCanvas(_proof);
        }

        public List<SKRect> Regions(RenderContext ctx, IReadOnlyList<DrawingSymbol> symbols,
            float padding = 2f)
            => Regions(new[] { ctx }, symbols, padding);

        /// <summary>
        /// As <see cref="Regions(RenderContext, IReadOnlyList{DrawingSymbol}, float)"/>, but
        /// pooled across every frame: per symbol, the union of its mask regions and the bounds
        /// of the ink it draws in any frame. Empty when no symbol needs the players mask.
        /// </summary>
        public List<SKRect> Regions(IReadOnlyList<RenderContext> frames,
            IReadOnlyList<DrawingSymbol> symbols, float padding = 2f)
        {
            var regions = new List<SKRect>();
            if (frames == null || frames.Count == 0 || symbols == null) return regions;
            var canvasSize = new SKSize(_proof.Width, _proof.Height);
            for (int fi = 0; fi < frames.Count; fi++)
            {
                var f = frames[fi];
                // Every frame must match the probe's bitmap size, because regions are measured in
                // probe pixels.
                if ((int)f.CanvasSize.Width != _proof.Width || (int)f.CanvasSize.Height != _proof.Height)
                    throw new ArgumentException(
                        "ChromaProbe is " + _proof.Width + "x" + _proof.Height +
                        " but the frame is " + (int)f.CanvasSize.Width + "x" +
                        (int)f.CanvasSize.Height, nameof(frames));
            }
            var candidates = new List<DrawingSymbol>();
            bool needHulls = false;
            foreach (var s in symbols)
            {
                if (s == null) continue;
                bool visibleAnyFace = false;
                foreach (var frame in frames)
                {
                    // Only the projection is wired here. This pass just decides which symbols are
                    // candidates and whether any of them needs the mask.
                    s.WireProjection(frame.FieldMapping);
                    if (IsRenderable(s, frame))
                    {
                        visibleAnyFace = true;
                        if (NeedsPlayersMask(s, frame)) needHulls = true;
                    }
                }
                if (visibleAnyFace) candidates.Add(s);
            }
            // If no visible symbol needs the players mask, no region is reported at all, even for
            // symbols that draw ink.
            if (!needHulls) return regions;

            var canvasRect = new SKRect(0, 0, canvasSize.Width, canvasSize.Height);

            void AddRegion(SKRect bounds)
            {
                bounds.Inflate(padding, padding);
                bounds.Intersect(canvasRect);
                if (bounds.Width > 0f && bounds.Height > 0f)
                    regions.Add(bounds);
            }

            foreach (var s in candidates)
            {
                bool painted = false;
                SKRect? hullUnion = null;
                float rMinX = float.MaxValue, rMinY = float.MaxValue;
                float rMaxX = float.MinValue, rMaxY = float.MinValue;
                // The bitmap is cleared once per symbol, not once per frame, so the ink from all
                // frames pools into one bounding box.
                _canvas.Clear(SKColors.Transparent);
                foreach (var frame in frames)
                {
                    WireCapabilities(s, frame);
                    if (!IsRenderable(s, frame)) continue;
                    var hull = (s as IAlphaAware)?.MaskRegion(frame);
                    if (hull != null) hullUnion = hullUnion == null ? hull : SKRect.Union(hullUnion.Value, hull.Value);
                    bool drawsShadow = SlotMayDraw(s, SlotShadow, frame);
                    bool drawsPre = s.HasPreEffects(chromaKeyed: true, frame);
                    bool drawsChroma = SlotMayDraw(s, SlotChroma, frame);
                    if (drawsShadow || drawsPre || drawsChroma)
                    {
                        int save = _canvas.Save();
                        var matrix = (s as IPerspectiveAware)?.Perspective?.GetMatrix()
                            ?? frame.Perspective?.GetMatrix();
                        if (matrix != null) _canvas.SetMatrix(matrix.Value);
                        // Point ctx at the probe's canvas and size: symbols read ctx.CanvasSize
                        // as their design frame.
                        var probeCtx = frame.WithCanvas(_canvas, canvasSize);
                        probeCtx.BaseImage = null;
                        probeCtx.AlphaMask = null;
                        if (drawsShadow) s.DrawShadow(probeCtx);
                        if (drawsPre) s.DrawPreEffects(probeCtx, chromaKeyed: true);
                        if (drawsChroma) s.DrawChroma(probeCtx);
                        _canvas.RestoreToCount(save);
                        painted = true;
                        // Each visual root is folded into the region, so the scale origin of an
                        // intro or outro stays inside it.
                        var root = s.VisualRoot(probeCtx);
                        if (root.X < rMinX) rMinX = root.X;
                        if (root.X > rMaxX) rMaxX = root.X;
                        if (root.Y < rMinY) rMinY = root.Y;
                        if (root.Y > rMaxY) rMaxY = root.Y;
                    }
                }
                if (hullUnion != null)
                    AddRegion(hullUnion.Value);
                if (painted)
                {
                    // The canvas is flushed so that the drawn pixels are present in the bitmap
                    // before they are scanned.
                    _canvas.Flush();
                    if (InkBounds(_proof, out var ink))
                        AddRegion(new SKRect(
                            Math.Min(ink.Left, rMinX), Math.Min(ink.Top, rMinY),
                            Math.Max(ink.Right + 1, rMaxX), Math.Max(ink.Bottom + 1, rMaxY)));
                }
            }
            return regions;
        }

        public void Dispose()
        {
            _canvas.Dispose();
            _proof.Dispose();
        }
    }

    /// <summary>Bounds (inclusive) of the pixels with non-zero alpha; false when there are none.</summary>
    private static bool InkBounds(SKBitmap proof, out SKRectI ink)
    {
        ink = default;
        var px = proof.GetPixelSpan();
        int rowBytes = proof.RowBytes;
        int w = proof.Width, h = proof.Height;
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        var mask = new Vector<uint>(AlphaBits);
        int lanes = Vector<uint>.Count;
        int wSimd = w - w % lanes;
        for (int y = 0; y < h; y++)
        {
            // Rows are read RowBytes apart but only the first w*4 bytes of each row are used, so
            // padding bytes at the end of a row are never taken as ink. Each pixel is Bgra8888, so
            // one uint holds a whole pixel.
            var pixels = MemoryMarshal.Cast<byte, uint>(px.Slice(y * rowBytes, w * 4));
            int lx = -1, rx = -1;
            int x = 0;
            while (x < wSimd)
            {
                // A vector that has no alpha bits set is skipped whole. Only a lane group with a
                // hit is rescanned pixel by pixel to find its leftmost and rightmost ink.
                var hits = new Vector<uint>(pixels.Slice(x, lanes)) & mask;
                if (hits != Vector<uint>.Zero)
                {
                    for (int i = x; i < x + lanes; i++)
                        if ((pixels[i] & AlphaBits) != 0)
                        {
                            if (lx < 0) lx = i;
                            rx = i;
                        }
                }
                x += lanes;
            }
            // These are the tail pixels past the last full vector. When w is smaller than the lane
            // count, wSimd is 0 and this loop scans the whole row.
            for (int i = wSimd; i < w; i++)
                if ((pixels[i] & AlphaBits) != 0)
                {
                    if (lx < 0) lx = i;
                    rx = i;
                }
            if (lx >= 0)
            {
                if (lx < minX) minX = lx;
                if (rx > maxX) maxX = rx;
                if (y < minY) minY = y;
                // Rows are visited top to bottom, so the last row that has ink is always the
                // bottom edge.
                maxY = y;
            }
        }
        if (maxX < 0) return false;
        // The bounds are inclusive. Callers add 1 to Right and Bottom to turn this into a
        // pixel-covering rect, so a single pixel at (3,4) becomes 3,4 to 4,5.
        ink = new SKRectI(minX, minY, maxX, maxY);
        return true;
    }

    /// <summary>Whether the symbol's slot method (DrawShadow..DrawPostEffects) resolves to anything but
    /// the DrawingSymbol base — reflection once per type per slot, cached.</summary>
    private static bool SlotOverridden(DrawingSymbol symbol, int slot)
    {
        var key = (symbol.GetType(), slot);
        if (_slotOverride.TryGetValue(key, out bool overridden))
            return overridden;
        // The lookup matches the single-argument overload taking RenderContext. DrawPreEffects
        // takes a second argument, so its slot method may not resolve to it.
        var method = key.Item1.GetMethod(SlotMethods[slot], [typeof(RenderContext)]);
        // Any override, even in an intermediate base class, counts as overridden.
        overridden = method.DeclaringType != typeof(DrawingSymbol);
        // Two threads may both compute the same value, and the last write wins harmlessly.
        _slotOverride[key] = overridden;
        return overridden;
    }

    private sealed class EdgeFx {
        public float Alpha = 1f;
        public float Scale = 1f;
        public SKPoint Root;
    }

    private static readonly SKColor HighlightLight = SKColor.Parse("#FFFFFFFF");
    private static readonly SKColor HighlightDark = SKColor.Parse("#FF000000");

    /// <summary>
    /// Intro/outro's leg of the edge effect — a pure function of fractions (0 invisible → 1
    /// settled, 0 gone → 1 present). Returns (alpha factor, size factor): fade scales alpha,
    /// expand/shrink scales size.
    /// </summary>
    public static (float Alpha, float Scale) EdgeFactors(IntroSetting intro, double introProgress,
        OutroSetting outro, double outroRemaining)
    {
        float alpha = 1f, scale = 1f;
        string introStyle = IntroOutroStyles.CanonicalIntro(intro.Style);
        // Only fade and expand affect the intro. Any other style leaves both factors at 1.
        if (introStyle == "fade" || introStyle == "expand")
        {
            float ip = (float)introProgress;
            // A progress of 1 or more leaves the factor unchanged. Values below 0 are passed
            // through unclamped.
            if (ip < 1f)
            {
                if (introStyle == "fade") alpha *= ip; else scale *= ip;
            }
        }
        string outroStyle = IntroOutroStyles.CanonicalOutro(outro.Style);
        if (outroStyle == "fade" || outroStyle == "shrink")
        {
            float op = (float)outroRemaining;
            if (op < 1f)
            {
                // When both legs apply, they multiply. For example, a fade intro at 0.5 with a
                // fade outro at 0.5 gives an alpha of 0.25.
                if (outroStyle == "fade") alpha *= op; else scale *= op;
            }
        }
        return (alpha, scale);
    }

    /// <summary>Whether the symbol may draw anything in the given slot.</summary>
    private static bool SlotMayDraw(DrawingSymbol symbol, int slot, RenderContext ctx) => slot switch
    {
        SlotShadow => SlotOverridden(symbol, SlotShadow),
        SlotPre =>
            SlotOverridden(symbol, SlotPre) || symbol.Effects.Count > 0,
        SlotChroma =>
            SlotOverridden(symbol, SlotChroma) || symbol.EffectiveChroma(ctx),
        SlotPost =>
            SlotOverridden(symbol, SlotPost) || symbol.Effects.Count > 0,
        _ => true
    };

    private static bool DrawsUnderPlayers(DrawingSymbol symbol, RenderContext ctx) =>
        SlotMayDraw(symbol, SlotShadow, ctx)
        || symbol.HasPreEffects(chromaKeyed: true, ctx)
        || SlotMayDraw(symbol, SlotChroma, ctx);

    /// <summary>
    /// Whether the rendered symbol needs the players mask: it draws pre-effects or chroma,
    /// or it has a mask region.
    /// </summary>
    public static bool NeedsPlayersMask(DrawingSymbol symbol, RenderContext ctx)
    {
        if (!IsRenderable(symbol, ctx)) return false;
        if (symbol.HasPreEffects(chromaKeyed: true, ctx) || SlotMayDraw(symbol, SlotChroma, ctx))
            return true;
        return symbol is IAlphaAware alphaAware && alphaAware.MaskRegion(ctx).HasValue;
    }

    /// <summary>Whether any of the symbols, each in its own context, needs the players mask.</summary>
    public static bool NeedsPlayersMask(
        IReadOnlyList<DrawingSymbol> symbols, Func<DrawingSymbol, RenderContext> contextOf)
    {
        foreach (var s in symbols)
        {
            if (s == null) continue;
            var ctx = contextOf(s);
            if (ctx != null && NeedsPlayersMask(s, ctx))
                return true;
        }
        return false;
    }

    /// <summary>
    /// The symbol's edge effect (intro/outro unless <paramref name="fullLook"/>, times its
    /// opacity and <paramref name="alpha"/>); null when it draws fully opaque at full size.
    /// </summary>
    private static EdgeFx? ComputeEdgeFx(DrawingSymbol symbol, RenderContext ctx,
        bool fullLook = false, float alpha = 1f)
    {
        float scale = 1f;
        if (!fullLook)
        {
            string introStyle = IntroOutroStyles.CanonicalIntro(symbol.Intro.Style);
            string outroStyle = IntroOutroStyles.CanonicalOutro(symbol.Outro.Style);
            double introProgress = introStyle == "fade" || introStyle == "expand"
                ? symbol.RawIntroProgress(ctx) : 1d;
            double outroRemaining = outroStyle == "fade" || outroStyle == "shrink"
                ? symbol.OutroRemaining(ctx) : 1d;
            var (edgeAlpha, edgeScale) = EdgeFactors(symbol.Intro, introProgress, symbol.Outro, outroRemaining);
            alpha *= edgeAlpha;
            scale = edgeScale;
        }
        // Opacity is clamped to the range 0..1 and multiplies the edge and caller alpha. For
        // example, an intro fade of 0.5 times an opacity of 0.8 gives 0.4.
        alpha *= Math.Clamp(symbol.EffectiveFloat("opacity", ctx, (float)symbol.GlobalOpacity), 0f, 1f);
        // A null result means the direct, unwrapped path is taken. A scale above 1 with full alpha
        // also takes this path.
        if (alpha >= 1f && scale >= 1f)
            return null;
        return new EdgeFx { Alpha = alpha, Scale = scale, Root = symbol.VisualRoot(ctx) };
    }

    private static void WireCapabilities(DrawingSymbol symbol, RenderContext ctx)
    {
        if (symbol is IAlphaAware alphaAware)
            alphaAware.SetAlphaMask(ctx.AlphaMask);
        if (symbol is IBackgroundAware backgroundAware)
            backgroundAware.SetBackground(ctx.BaseImage);
        if (symbol is IFieldMapped fieldMapped)
            fieldMapped.SetProjection(ctx.FieldMapping);
        // WireProjection runs for every symbol, including those that are not IFieldMapped.
        symbol.WireProjection(ctx.FieldMapping);
    }

    private static void WithSymbol(SKCanvas canvas, DrawingSymbol symbol, RenderContext ctx,
        Action<RenderContext> layer, int slot, EdgeFx? edge = null)
    {
        if (!PerfTiming)
        {
            WithSymbolCore(canvas, symbol, ctx, layer, slot, edge);
            return;
        }
        long start = Stopwatch.GetTimestamp();
        WithSymbolCore(canvas, symbol, ctx, layer, slot, edge);
        // Timing per type name accumulates across calls until something resets SymbolMsAccum.
        double ms = Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        string key = symbol.GetType().Name;
        SymbolMsAccum.TryGetValue(key, out double total);
        // The read and the write are separate steps, so concurrent callers can lose an increment.
        SymbolMsAccum[key] = total + ms;
    }

    private static void WithSymbolCore(SKCanvas canvas, DrawingSymbol symbol, RenderContext ctx,
        Action<RenderContext> layer, int slot, EdgeFx? edge)
    {
        var perspective = (symbol as IPerspectiveAware)?.Perspective ?? ctx.Perspective;
        var matrix = perspective == null ? SKMatrix.Identity : perspective.GetMatrix();
        // The unwrapped path draws every slot even when SlotMayDraw is false. Only wrapped symbols
        // are filtered, which avoids recording empty pictures.
        if (edge == null)
        {
            int save = canvas.Save();
            // SetMatrix replaces any matrix already on the canvas rather than concatenating with
            // it.
            canvas.SetMatrix(matrix);
            layer(ctx);
            canvas.RestoreToCount(save);
            return;
        }
        if (!SlotMayDraw(symbol, slot, ctx))
            return;
        long start = Stopwatch.GetTimestamp();
        DrawWrapped(ctx, matrix, edge.Alpha, edge.Scale, edge.Root, layer);
        if (PerfTiming)
            WrapMsAccum += Stopwatch.GetElapsedTime(start).TotalMilliseconds;
    }

    /// <summary>
    /// Records <paramref name="draw"/> under <paramref name="recordMatrix"/> and plays it back
    /// onto ctx.Canvas as one layer at <paramref name="alpha"/>, scaled by
    /// <paramref name="scale"/> about <paramref name="root"/>.
    /// </summary>
    public static void DrawWrapped(RenderContext ctx, SKMatrix recordMatrix, float alpha, float scale,
        SKPoint root, Action<RenderContext> draw)
    {
        var canvas = ctx.Canvas;
        var canvasRect = new SKRect(0, 0, ctx.CanvasSize.Width, ctx.CanvasSize.Height);
        // A scale of 0 or below, or of 1 and above, counts as unscaled here. Only a scale strictly
        // between 0 and 1 enlarges the recording area and concatenates the scale about the root.
        bool scaled = scale > 0f && scale < 1f;
        var scaleMatrix = scaled ? SKMatrix.CreateScale(scale, scale, root.X, root.Y) : SKMatrix.Identity;
        // A scaled-down symbol may come from beyond the canvas: record the area that maps onto it.
        var recordBounds = scaled
            ? SKMatrix.CreateScale(1f / scale, 1f / scale, root.X, root.Y).MapRect(canvasRect)
            : canvasRect;
        using var recorder = new SKPictureRecorder();
        var recordCanvas = recorder.BeginRecording(recordBounds, true);
        recordCanvas.SetMatrix(recordMatrix);
        draw(ctx.WithCanvas(recordCanvas));
        using var picture = recorder.EndRecording();
        // If the recording holds no operations, nothing is drawn and no layer is saved, so the
        // canvas state is left untouched.
        if (picture.ApproximateOperationCount <= 0)
            return;
        int save = canvas.Save();
        canvas.SetMatrix(SKMatrix.Identity);
        if (alpha < 1f)
        {
            // The layer is clipped to the part of the scaled picture that lies on the canvas. If
            // that part is empty or lies off the canvas, the whole canvas is used.
            var layerBounds = scaleMatrix.MapRect(picture.CullRect);
            if (layerBounds.IsEmpty || !layerBounds.IntersectsWith(canvasRect))
                layerBounds = canvasRect;
            else
                layerBounds.Intersect(canvasRect);
            if (PerfTiming)
            {
                WrapAreaAccum += layerBounds.Width * layerBounds.Height / (canvasRect.Width * canvasRect.Height);
                WrapLayerCount++;
            }
            // The paint alpha is truncated to a byte. For example, alpha 0.5 gives 127, and it
            // multiplies the whole layer once, so overlapping strokes do not darken each other.
            using var layerPaint = new SKPaint { Color = SKColors.White.WithAlpha((byte)(alpha * 255f)) };
            canvas.SaveLayer(layerBounds, layerPaint);
        }
        // A scale of 0 or below reaches this branch, and the scale is applied directly rather than
        // through scaleMatrix.
        if (scale < 1f)
        {
            var concat = scaled ? scaleMatrix : SKMatrix.CreateScale(scale, scale, root.X, root.Y);
            canvas.Concat(concat);
        }
        canvas.DrawPicture(picture);
        // This single restore pops both the saved layer and the scale concat.
        canvas.RestoreToCount(save);
    }

    /// <summary>Draws one symbol, all slots, onto ctx.Canvas at the given alpha.</summary>
    public static void DrawSymbol(RenderContext ctx, DrawingSymbol symbol, float alpha)
    {
        // The same canvas serves as both the keyed target and the front target, so all slots stack
        // onto ctx.Canvas.
        DrawSlots(ctx.Canvas, ctx.Canvas,
            new[] { (symbol, ctx, ComputeEdgeFx(symbol, ctx, false, alpha)) });
    }

    /// <summary>Draws one symbol highlighted in the given look.</summary>
    public static void DrawHighlight(RenderContext ctx, DrawingSymbol symbol, HighlightLook look,
        float alpha = 1f)
    {
        DrawLit(ctx, new[] { (symbol, ctx, ComputeEdgeFx(symbol, ctx, false, alpha)) }, look);
    }

    /// <summary>Draws the renderable symbols highlighted, each in its own context. Returns
    /// the number drawn.</summary>
    public static int DrawHighlight(RenderContext ctx, IReadOnlyList<(DrawingSymbol, RenderContext)> lit,
        HighlightLook look, Func<DrawingSymbol, bool>? fullLook = null)
    {
        var list = new List<(DrawingSymbol symbol, RenderContext symCtx, EdgeFx? edge)>(lit.Count);
        foreach (var (symbol, symCtx) in lit)
        {
            WireCapabilities(symbol, symCtx);
            bool visible = IsRenderable(symbol, symCtx);
            symbol.NoteVisibility(visible, symCtx.AmbientTime, symCtx.Now);
            if (!visible) continue;
            list.Add((symbol, symCtx, ComputeEdgeFx(symbol, symCtx, fullLook?.Invoke(symbol) == true)));
        }
        DrawLit(ctx, list, look);
        return list.Count;
    }

    /// <summary>
    /// Draws the symbols, all slots, into one layer and tints only their pixels in the look:
    /// a light wash, or light and dark diagonal stripes.
    /// </summary>
    private static void DrawLit(RenderContext ctx,
        IReadOnlyList<(DrawingSymbol symbol, RenderContext ctx, EdgeFx? edge)> list, HighlightLook look)
    {
        var canvas = ctx.Canvas;
        var bounds = new SKRect(0, 0, ctx.CanvasSize.Width, ctx.CanvasSize.Height);
        int save = canvas.Save();
        canvas.SetMatrix(SKMatrix.Identity);
        canvas.SaveLayer(bounds, null);
        DrawSlots(canvas, canvas, list);
        canvas.SetMatrix(SKMatrix.Identity);
        // SrcATop keeps the tint on the symbols' own pixels.
        using var paint = new SKPaint { BlendMode = SKBlendMode.SrcATop, IsAntialias = true };
        if (look == HighlightLook.Highlight)
        {
            paint.Color = HighlightLight.WithAlpha(HighlightAlpha);
            canvas.DrawRect(bounds, paint);
        }
        else
        {
            const float band = 6f;
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = band;
            int n = 0;
            for (float x = -bounds.Height; x < bounds.Width; x += band, n++)
            {
                paint.Color = (n % 2 == 0 ? HighlightLight : HighlightDark).WithAlpha(StripesAlpha);
                canvas.DrawLine(x, bounds.Height, x + bounds.Height, 0, paint);
            }
        }
        canvas.RestoreToCount(save);
    }

    /// <summary>
    /// Draws the under-player slots (shadow, pre-effects, chroma) onto <paramref name="keyed"/>
    /// and the front slots (late pre-effects, main, post-effects) onto <paramref name="front"/>.
    /// </summary>
    private static void DrawSlots(SKCanvas keyed, SKCanvas front,
        IReadOnlyList<(DrawingSymbol symbol, RenderContext ctx, EdgeFx? edge)> symbols)
    {
        var list = new List<(DrawingSymbol symbol, RenderContext ctx, RenderContext keyedCtx,
            RenderContext frontCtx, EdgeFx? edge)>(symbols.Count);
        foreach (var (symbol, ctx, edge) in symbols)
            list.Add((symbol, ctx, ctx.WithCanvas(keyed), ctx.WithCanvas(front), edge));

        foreach (var (symbol, _, keyedCtx, _, edge) in list)
            WithSymbolCore(keyed, symbol, keyedCtx, symbol.DrawShadow, SlotShadow, edge);
        foreach (var (symbol, _, keyedCtx, _, edge) in list)
            WithSymbolCore(keyed, symbol, keyedCtx,
                c => symbol.DrawPreEffects(c, chromaKeyed: true), SlotPre, edge);
        foreach (var (symbol, _, keyedCtx, _, edge) in list)
            WithSymbolCore(keyed, symbol, keyedCtx, symbol.DrawChroma, SlotChroma, edge);
        foreach (var (symbol, ctx, _, frontCtx, edge) in list)
            if (symbol.HasPreEffects(chromaKeyed: false, ctx))
                WithSymbolCore(front, symbol, frontCtx,
                    c => symbol.DrawPreEffects(c, chromaKeyed: false), SlotPre, edge);
        foreach (var (symbol, ctx, _, frontCtx, edge) in list)
            if (!symbol.EffectiveChroma(ctx) || SlotOverridden(symbol, SlotChroma))
                WithSymbolCore(front, symbol, frontCtx, symbol.DrawMain, SlotMain, edge);
        foreach (var (symbol, _, _, frontCtx, edge) in list)
            WithSymbolCore(front, symbol, frontCtx, symbol.DrawPostEffects, SlotPost, edge);
    }
}
